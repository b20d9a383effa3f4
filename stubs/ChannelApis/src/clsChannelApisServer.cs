// Stand-in for the web APIs of Omie, Bling, Mercado Livre and Questor SYN, whose addresses are in the
// code: stubs/TlsFront points their names at this machine and passes each request here by plain HTTP,
// the name in X-Forwarded-Host (a request without it is taken by its Host). The server hands a request to the service of its host name, which answers from
// its own part of the data folder (<data folder>/omie, bling, mlivre, questor).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace stubs.ChannelApis
{
    /// <summary>One outside service: answers the requests of its host names from its folder.</summary>
    public abstract class clsServiceBase
    {
        protected string Folder;

        public void funcSetFolder(string pFolder) { Folder = pFolder; Directory.CreateDirectory(pFolder); }

        /// <summary>Answers one request (its body already read); returns the status and fills the answer.</summary>
        public abstract int funcServe(HttpListenerRequest pRequest, byte[] pBody, out byte[] pOut, out string pContentType);
    }

    public class clsChannelApisServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly Dictionary<string, clsServiceBase> _ServiceList = new Dictionary<string, clsServiceBase>(StringComparer.OrdinalIgnoreCase);

        public clsChannelApisServer(string pAddress, string pFolder)
        {
            _Listener.Prefixes.Add(pAddress.TrimEnd('/') + "/");
            funcAdd(pFolder, "omie", new clsOmieApi(), "app.omie.com.br");
            funcAdd(pFolder, "bling", new clsBlingApi(), "api.bling.com.br", "www.bling.com.br");
            funcAdd(pFolder, "mlivre", new clsMercLivreApi(), "api.mercadolibre.com");
            funcAdd(pFolder, "questor", new clsQuestorApi(), "syn.questor.com.br");
        }

        private void funcAdd(string pFolder, string pSub, clsServiceBase pService, params string[] pHostList)
        {
            pService.funcSetFolder(Path.Combine(pFolder, pSub));
            foreach (string varHost in pHostList) _ServiceList[varHost] = pService;
        }

        public void Start()
        {
            _Listener.Start();
            Task.Run(async () =>
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext varContext;
                    try { varContext = await _Listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() => funcHandle(varContext));
                }
            });
        }

        public void Dispose()
        {
            try { _Listener.Close(); } catch { }
        }

        public static string funcHost(HttpListenerRequest pRequest) => pRequest.Headers["X-Forwarded-Host"] ?? pRequest.Url.Host;

        private void funcHandle(HttpListenerContext pContext)
        {
            int varStatus = 404;
            byte[] varOut = new byte[0];
            string varType = "application/json; charset=utf-8";
            try
            {
                MemoryStream varIn = new MemoryStream();
                pContext.Request.InputStream.CopyTo(varIn);
                if (_ServiceList.TryGetValue(funcHost(pContext.Request), out clsServiceBase varService))
                    varStatus = varService.funcServe(pContext.Request, varIn.ToArray(), out varOut, out varType);
            }
            catch (Exception ex) { varStatus = 500; varOut = Encoding.UTF8.GetBytes(ex.Message); }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {pContext.Request.HttpMethod} {funcHost(pContext.Request)}{pContext.Request.Url.PathAndQuery} -> {varStatus}");
            pContext.Response.StatusCode = varStatus;
            pContext.Response.ContentType = varType;
            pContext.Response.ContentLength64 = varOut.Length;
            pContext.Response.OutputStream.Write(varOut, 0, varOut.Length);
            pContext.Response.Close();
        }
    }
}
