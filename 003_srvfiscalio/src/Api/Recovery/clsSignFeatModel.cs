namespace srv.fiscal.io.Api.Recovery
{
    /// <summary>
    /// Pairs a signature id with a feature id; both are kept as strings, so no numeric format is
    /// enforced here.
    /// </summary>
    public class clsSignFeatModel
    {
        /// <summary>
        /// Id Signature.
        /// </summary>
        public string SigId { get; set; }
        /// <summary>
        /// Id Features.
        /// </summary>
        public string FeatId { get; set; }
    }
}
