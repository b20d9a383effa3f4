using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Stores NFCe number-voiding records the same way as clsXMLNFeInut, counting them as
    /// NFCeDocOut/NFCeDocInb.
    /// </summary>
    public class clsXMLNFCeInut : clsXMLNFeInut, intXmlObject
    {
        public clsXMLNFCeInut(Configuration pclsConfig, bool pReload) : base(pclsConfig, pReload)
        {
            _DocPrefix = "NFCe";
        }
    }
}
