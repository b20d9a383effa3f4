using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.dfe
{
    /// <summary>
    /// A distribution request (NFeDistribuicaoDFe) sent to the address of the WebService row, here
    /// a listener on 127.0.0.1 standing for SEFAZ, which answers one retDistDFeInt: the reply is
    /// read, its docZip unpacked and the NF-e saved, and the NSU it skipped is queued.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsDFeWebServiceTest : IDisposable
    {
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-dfews-" + Guid.NewGuid().ToString("N") + ".sqlite");

        public clsDFeWebServiceTest()
        {
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _DbaFile, "", "", "DFEWS-" + Guid.NewGuid().ToString("N"));
            // Import runs only with free storage, the state the storage balance sets.
            clsFunction.HasStorageSpace = true;
        }

        public void Dispose()
        {
            clsDbaFactory.funcSetDba("", "");
            clsFunction.HasStorageSpace = false;
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        private static int funcFreePort()
        {
            TcpListener varListener = new TcpListener(IPAddress.Loopback, 0);
            varListener.Start();
            int varPort = ((IPEndPoint)varListener.LocalEndpoint).Port;
            varListener.Stop();
            return varPort;
        }

        private static string funcGzipBase64(string pText)
        {
            using (MemoryStream varMs = new MemoryStream())
            {
                using (GZipStream varGz = new GZipStream(varMs, CompressionMode.Compress))
                {
                    byte[] varBytes = Encoding.UTF8.GetBytes(pText);
                    varGz.Write(varBytes, 0, varBytes.Length);
                }
                return Convert.ToBase64String(varMs.ToArray());
            }
        }

        [Fact]
        public async Task DistDFe_ReplyIsReadSavedAndGapQueued()
        {
            string varXml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pdf", "data", "nfeProc.xml"));
            varXml = varXml.Substring(varXml.IndexOf("<nfeProc", StringComparison.Ordinal));
            string varChave = Regex.Match(varXml, "Id=\"NFe([0-9]{44})\"").Groups[1].Value;
            string varReply =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" +
                "<nfeDistDFeInteresseResponse xmlns=\"http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe\"><nfeDistDFeInteresseResult>" +
                "<retDistDFeInt versao=\"1.01\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>2</tpAmb><verAplic>1.7.6</verAplic>" +
                "<cStat>138</cStat><xMotivo>Documento localizado</xMotivo><dhResp>2024-01-16T08:00:00-03:00</dhResp>" +
                "<ultNSU>000000000000007</ultNSU><maxNSU>000000000000007</maxNSU><loteDistDFeInt>" +
                "<docZip NSU=\"000000000000007\" schema=\"procNFe_v4.00.xsd\">" + funcGzipBase64(varXml) + "</docZip>" +
                "</loteDistDFeInt></retDistDFeInt></nfeDistDFeInteresseResult></nfeDistDFeInteresseResponse></soap:Body></soap:Envelope>";

            string varUrl = "http://127.0.0.1:" + funcFreePort() + "/ws/NFeDistribuicaoDFe/";
            string varReceived = null;
            using (HttpListener varListener = new HttpListener())
            {
                varListener.Prefixes.Add(varUrl);
                varListener.Start();
                Task varServer = Task.Run(async () =>
                {
                    HttpListenerContext varCtx = await varListener.GetContextAsync();
                    using (StreamReader varReader = new StreamReader(varCtx.Request.InputStream))
                        varReceived = varReader.ReadToEnd();
                    byte[] varBody = Encoding.UTF8.GetBytes(varReply);
                    varCtx.Response.ContentType = "application/soap+xml; charset=utf-8";
                    varCtx.Response.OutputStream.Write(varBody, 0, varBody.Length);
                    varCtx.Response.Close();
                });

                await new clsDataWebService().funcInsertAsync(new WebService { ID = "1", SERVIC = "NFeDistribuicaoDFe", ESTADO = "91", DOCTYP = "NFe", WBSENV = "2", WBSADR = varUrl, WBSIDN = "distr" });
                await new clsDataParameter().funcSetAsync("NOT-USE-DFE-WBS-API", "X");
                FilialView varclsFilial = new FilialView { CNPJ = "98765432000198", Nome = "Destinatária", Estado = "35", Environment = "2" };
                clsDFeWebService varclsService = new clsDFeWebService(varclsFilial, null);

                clsReturn varclsRetWbs = await varclsService.funcGetWebServiceAsync("NFeDistribuicaoDFe", "35", "NFe");
                Assert.False(varclsRetWbs.HasMessage(), varclsRetWbs.FirstMessage());
                WebService varclsWbs = varclsRetWbs.GetObject<WebService>("WebService");

                XmlDocument varDocRequest = new XmlDocument();
                varDocRequest.LoadXml("<distDFeInt versao=\"1.01\" xmlns=\"http://www.portalfiscal.inf.br/nfe\"><tpAmb>2</tpAmb><CNPJ>98765432000198</CNPJ><distNSU><ultNSU>000000000000005</ultNSU></distNSU></distDFeInt>");
                clsReturn varclsRetRequest = await varclsService.funcRequestAsync(varDocRequest, varclsWbs);
                await varServer;
                Assert.False(varclsRetRequest.HasError, varclsRetRequest.FirstErrorMessage());
                Assert.Contains("<ultNSU>000000000000005</ultNSU>", varReceived);

                XmlDocument varDocResponse = varclsRetRequest.GetObject<XmlDocument>("DocResponse");
                clsReturn varclsRetProcess = await varclsService.funcDistInProcessResultAsync(varDocResponse, varclsRetRequest, "NFe", "", varclsFilial.CNPJ);
                clsReturn varclsRetNsu = await varclsService.funcProcessNSUListAsync(varclsRetProcess, "NFe", 5, true);

                Assert.False(varclsRetNsu.HasError, varclsRetNsu.FirstErrorMessage());
                Assert.True(varclsRetNsu.funcHasNumber("138"), varclsRetNsu.FirstMessage());
                Assert.Equal("000000000000007", varclsRetNsu.GetValue("ultNSU"));
                Assert.NotEmpty(await new clsDataDoc().funcGetListByChaveAsync(varChave));
                Assert.NotNull(await new clsDataTaskAction().funcGetItemByKeyAsync(varclsFilial.CNPJ, "CONSULTA-NSU-FALTANTE", "NFe", "6"));
                Assert.Null(await new clsDataTaskAction().funcGetItemByKeyAsync(varclsFilial.CNPJ, "CONSULTA-NSU-FALTANTE", "NFe", "7"));
            }
        }
    }
}
