namespace srv.fiscal.io.Api.Recovery
{
    /// <summary>
    /// Holds the e-mail login of a signature within one institution; the password is stored as
    /// plain string text in this model.
    /// </summary>
    public class clsSignInstEmailModel
    {
        /// <summary>
        /// Id Signature.
        /// </summary>
        public string SigId { get; set; }
        /// <summary>
        /// Id Institution.
        /// </summary>
        public string InsId { get; set; }
        /// <summary>
        /// Signature e-mail.
        /// </summary>
        public string SigEmail { get; set; }
        /// <summary>
        /// Signature password.
        /// </summary>
        public string SigPaswd { get; set; }
    }
}
