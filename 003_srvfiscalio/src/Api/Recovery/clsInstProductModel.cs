namespace srv.fiscal.io.Api.Recovery
{
    /// <summary>
    /// Links an institution and a product to one signature; all three ids are strings as received.
    /// </summary>
    public class clsInstProductModel
    {
        /// <summary>
        /// Id Institution.
        /// </summary>
        public string InsId { get; set; }
        /// <summary>
        /// Id Product.
        /// </summary>
        public string ProdId { get; set; }
        /// <summary>
        /// Id Signature.
        /// </summary>
        public string SigId { get; set; }
    }
}
