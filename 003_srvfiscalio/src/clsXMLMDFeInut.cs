using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Stores MDFe number-voiding records the same way as clsXMLNFeInut, counting them as
    /// MDFeDocOut/MDFeDocInb.
    /// </summary>
    public class clsXMLMDFeInut : clsXMLNFeInut, intXmlObject
    {
        public clsXMLMDFeInut(Configuration pclsConfig, bool pReload) : base(pclsConfig, pReload)
        {
            _DocPrefix = "MDFe";
        }
    }
}
