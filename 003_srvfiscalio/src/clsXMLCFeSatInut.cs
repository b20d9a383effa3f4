/*
 * Stores the configuration and reload flag in inherited base fields through its constructor, and
 * declares an asynchronous funcDownload that takes a Chave and a folder path and returns a
 * clsReturn.
 */
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Renci.SshNet.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace srv.fiscal.io
{
    public class clsXMLCFeSatInut : clsAbsXmlObject, intXmlObject
    {
        public clsXMLCFeSatInut(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        public async Task<clsReturn> funcDownload(string pChave, string pFolderPath)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            return varclsReturnFunc;
        }
    }
}
