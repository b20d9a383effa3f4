/*
 * Has only a constructor, which copies the configuration and reload flag into inherited base
 * fields.
 */
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json.Linq;

namespace srv.fiscal.io
{
    public class clsXMLCFeSatRsEvt : clsAbsXmlObject, intXmlObject
    {
        public clsXMLCFeSatRsEvt(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }
    }
}
