/*
 * Starts the program's own API as a receiving channel on this machine, over HTTP or raw socket,
 * then sends the copied NF-e XML into it through a sending channel of the same type. Each test
 * then checks three things: the document is stored under the destination CNPJ, the send reported
 * no error, and a direct EDI Conemb query for the key returns the handler's warning.
 * clsFunction.HasStorageSpace is switched on only around the send and the query, and a finally
 * block switches it back off. The socket test also posts a company as UTF-8 JSON in two separate
 * writes and checks that the accented name comes back and is stored unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using srv.fiscal.io.Integration.ApiServer;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The web-API and socket senders deliver the document's XML into the program's own API (an
    /// APIWEB / APISOC receiving channel of this machine), which stores it; asked then for the EDI
    /// Conemb of this NF-e, the API answers with the handler's warning (a return with no "Object").
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsApiSenderChannelTest
    {
        /// <summary>
        /// Names the copied XML file, and is the key the stored document is looked up by and the
        /// EDI Conemb query asks for.
        /// </summary>
        private const string _Key = "35240112345678000195550010000012341000012345";
        /// <summary>
        /// Checked with Contains, so the answer may wrap this text in other content.
        /// </summary>
        private const string _Warning = "EDI Conemb deve ser gerado a partir de XML de CTe.";

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
        /// once, so the port is only known to be free at that moment.
        /// </summary>
        private static int funcFreePort()
        {
            TcpListener varFree = new TcpListener(IPAddress.Loopback, 0);
            varFree.Start();
            int varPort = ((IPEndPoint)varFree.LocalEndpoint).Port;
            varFree.Stop();
            return varPort;
        }

        /// <summary>
        /// Switches to a fresh temporary program and inserts company 98765432000110, the CNPJ the
        /// later document lookups use. It then copies the sample nfeProc.xml into the work folder
        /// under the key's name and returns that path to hand to the sender.
        /// </summary>
        private static async Task<string> funcNewProgramAsync()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            string varXml = Path.Combine(varWork, _Key + ".xml");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varXml);
            return varXml;
        }

        private static Channel funcNewChannel(string pProposal, string pTypeInt)
        {
            // Receiver and sender share these flags and differ only in Proposal and TypeInt; a new
            // GUID per call keeps the channels of one test apart.
            return new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = pProposal, TypeInt = pTypeInt, DocOutFisXmlFile = "X", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X" };
        }

        [Fact]
        public async Task WebApiSender_PostsTheXmlIntoTheProgramsOwnApi_WhichAnswersItsEdiConembWithTheWarning()
        {
            string varXml = await funcNewProgramAsync();
            Channel varServer = funcNewChannel("RECEIV", "APIWEB");
            // The receiver binds to the machine name, not loopback, with a port picked by
            // funcFreePort.
            varServer.HttpSrvIn_IPAddress = Environment.MachineName;
            varServer.HttpSrvIn_Port = funcFreePort().ToString();
            // Executing the receiving channel with an empty task is what starts its listener; only
            // the absence of an error is checked here.
            Assert.False((await new clsInterfaceFactory().funcGetClass(new Configuration(), varServer, new clsTraceService()).funcExecuteAsync(new TaskAction(), "")).HasError);
            // The listener is one per process: when another test started it, its port is used.
            HttpListener varListener = (HttpListener)typeof(clsWebApiServer).GetField("varHttpServer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string varPort = varListener.Prefixes.First().Split(':').Last().TrimEnd('/');

            Channel varSender = funcNewChannel("SENDER", "APIWEB");
            // The sender posts to the /XML route on loopback at the port read back from the
            // listener, not the one picked above.
            varSender.HttpSrvOut_Address = "http://127.0.0.1:" + varPort + "/XML";
            clsFunction.HasStorageSpace = true;
            clsReturn varReturn;
            HttpResponseMessage varResponse;
            try
            {
                // The sender gets an empty Filial and the XML path as its input.
                varReturn = await new clsInterfaceFactory().funcGetClass(new Configuration(), varSender, new clsTraceService()).funcExecuteAsync(new TaskAction { Filial = "" }, varXml);
                // Queried right after the send, with a fresh client that has a 30-second limit.
                varResponse = await new HttpClient { Timeout = TimeSpan.FromSeconds(30) }.GetAsync("http://127.0.0.1:" + varPort + "/DOC/EDICONEMB/" + _Key);
            }
            finally
            {
                // Reset in finally so the remaining tests of the collection see storage switched
                // off even when the send throws.
                clsFunction.HasStorageSpace = false;
            }
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
            // The warning arrives as a 400 answer, whose body carries the handler's text.
            Assert.Equal(HttpStatusCode.BadRequest, varResponse.StatusCode);
            Assert.Contains(_Warning, await varResponse.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SocketSender_SendsTheXmlIntoTheProgramsOwnSocketApi_WhichAnswersItsEdiConembWithTheWarning()
        {
            string varXml = await funcNewProgramAsync();
            Channel varServer = funcNewChannel("RECEIV", "APISOC");
            varServer.SockSrvIn_IPAddress = Environment.MachineName;
            varServer.SockSrvIn_Port = funcFreePort().ToString();
            // Executing the receiving channel starts the socket listener on the free port set
            // above.
            Assert.False((await new clsInterfaceFactory().funcGetClass(new Configuration(), varServer, new clsTraceService()).funcExecuteAsync(new TaskAction(), "")).HasError);

            Channel varSender = funcNewChannel("SENDER", "APISOC");
            varSender.SockSrvOut_IPAddress = Environment.MachineName;
            // Unlike the web test, no running listener is looked up: the sender targets the
            // receiver channel's own port.
            varSender.SockSrvOut_Port = varServer.SockSrvIn_Port;
            clsFunction.HasStorageSpace = true;
            clsReturn varReturn;
            string varAnswer;
            try
            {
                varReturn = await new clsInterfaceFactory().funcGetClass(new Configuration(), varSender, new clsTraceService()).funcExecuteAsync(new TaskAction { Filial = "" }, varXml);
                using (TcpClient varClient = new TcpClient(AddressFamily.InterNetwork) { ReceiveTimeout = 30000 })
                {
                    // Connects to the last IPv4 address the machine name resolves to, matching the
                    // machine-name binding of the receiver. Last throws if the name has no IPv4
                    // address.
                    varClient.Connect(Dns.GetHostEntry(Environment.MachineName).AddressList.Last(r => r.AddressFamily == AddressFamily.InterNetwork), int.Parse(varServer.SockSrvIn_Port));
                    // The request is the route text alone, prefixed with the method "/GET", in
                    // ASCII and with no terminator.
                    byte[] varRequest = System.Text.Encoding.ASCII.GetBytes("/GET/DOC/EDICONEMB/" + _Key);
                    varClient.GetStream().Write(varRequest, 0, varRequest.Length);
                    // ReadToEnd returns only when the server closes the connection; the 30-second
                    // ReceiveTimeout bounds a server that never does.
                    varAnswer = new StreamReader(varClient.GetStream()).ReadToEnd();
                }
                // A client posting its JSON in UTF-8, in two parts a moment apart: the accented name of the company is stored as sent.
                await new clsDataCertContent().funcInsertAsync(new CertContent { Serial = "0A1B2C", Password = "" });
                using (TcpClient varClient = new TcpClient(AddressFamily.InterNetwork) { ReceiveTimeout = 30000 })
                {
                    varClient.Connect(Dns.GetHostEntry(Environment.MachineName).AddressList.Last(r => r.AddressFamily == AddressFamily.InterNetwork), int.Parse(varServer.SockSrvIn_Port));
                    // In the socket API the route travels inside the JSON, as its "Socket" field.
                    byte[] varRequest = System.Text.Encoding.UTF8.GetBytes("{\"Socket\":\"/POST/COMPANY\",\"CNPJ\":\"98765432000110\",\"Nome\":\"CONSTRUÇÃO SÃO JOSÉ LTDA\",\"Estado\":\"SP\",\"Certificado\":\"0A1B2C\",\"Environment\":\"1\"}");
                    // The first 40 bytes end inside the CNPJ value, after "987654", before any
                    // accented letter. The server has to join both reads before it can parse the
                    // JSON.
                    varClient.GetStream().Write(varRequest, 0, 40);
                    // The half-second pause makes the two parts arrive as separate reads.
                    await Task.Delay(500);
                    varClient.GetStream().Write(varRequest, 40, varRequest.Length - 40);
                    // the answer, the company as stored, carries the name as sent
                    Assert.Contains("CONSTRUÇÃO SÃO JOSÉ LTDA", new StreamReader(varClient.GetStream()).ReadToEnd());
                }
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
            // Asserted after finally so the storage flag is already reset when an assert fails.
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
            Assert.Contains(_Warning, varAnswer);
            Assert.Equal("CONSTRUÇÃO SÃO JOSÉ LTDA", (await new clsDataFilial().funcGetItemByKeyAsync("98765432000110")).Nome);
        }
    }
}
