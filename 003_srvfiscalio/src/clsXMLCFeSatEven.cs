/*
 * Holds only a constructor, which stores the configuration and reload flag in the inherited base
 * fields.
 */
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace srv.fiscal.io
{
    public class clsXMLCFeSatEven : clsAbsXmlObject, intXmlObject
    {
        public clsXMLCFeSatEven(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }
    }
}
