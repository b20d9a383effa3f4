// Stand-in for the web API of Bling (see clsChannelApisServer): only the routes the program calls.
using System.Net;

namespace stubs.ChannelApis
{
    public class clsBlingApi : clsServiceBase
    {
        public override int funcServe(HttpListenerRequest pRequest, byte[] pBody, out byte[] pOut, out string pContentType)
        {
            pOut = new byte[0];
            pContentType = "application/json; charset=utf-8";
            return 404;
        }
    }
}
