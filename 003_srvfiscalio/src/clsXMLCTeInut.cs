using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Stores CTe number-voiding records the same way as clsXMLNFeInut, counting them as
    /// CTeDocOut/CTeDocInb.
    /// </summary>
    public class clsXMLCTeInut : clsXMLNFeInut, intXmlObject
    {
        public clsXMLCTeInut(Configuration pclsConfig, bool pReload) : base(pclsConfig, pReload)
        {
            _DocPrefix = "CTe";
        }
    }
}
