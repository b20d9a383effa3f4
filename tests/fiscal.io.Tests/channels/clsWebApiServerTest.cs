using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io.Integration.ApiServer;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The program's own HTTP API (clsWebApiServer) started for a channel of this machine, answering
    /// on 127.0.0.1: the welcome route, and a route it does not know as a 400 with the error.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsWebApiServerTest
    {
        [Fact]
        public async Task HttpServer_AnswersWelcome_AndRefusesAnUnknownRoute()
        {
            clsTestServer.funcUseTempProgram();
            TcpListener varFree = new TcpListener(IPAddress.Loopback, 0);
            varFree.Start();
            int varPort = ((IPEndPoint)varFree.LocalEndpoint).Port;
            varFree.Stop();
            // The listener is one per process; its channel also takes in the documents of clsApiSenderChannelTest.
            Channel varChannel = new Channel { ID = Guid.NewGuid().ToString("N"), HttpSrvIn_IPAddress = Environment.MachineName, HttpSrvIn_Port = varPort.ToString(), ForAllCompanies = "X", DocIn = "X", NFeDoc = "X" };

            clsReturn varReturn = await new clsWebApiServer().funcStartServerAsync(new clsTraceService(), varChannel);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());

            using (HttpClient varClient = new HttpClient())
            {
                HttpResponseMessage varResponse = await varClient.GetAsync("http://127.0.0.1:" + varPort + "/");
                Assert.Equal(HttpStatusCode.OK, varResponse.StatusCode);
                Assert.StartsWith("Seja bem vindo ao Fiscal.io Server", await varResponse.Content.ReadAsStringAsync());

                varResponse = await varClient.PostAsync("http://127.0.0.1:" + varPort + "/NADA", new StringContent("{}"));
                Assert.Equal(HttpStatusCode.BadRequest, varResponse.StatusCode);
                Assert.Contains("Solicitação e/ou conteúdo inválido.", await varResponse.Content.ReadAsStringAsync());

                // the standard DELETE method reaches the tag route's handler
                varResponse = await varClient.SendAsync(new HttpRequestMessage(HttpMethod.Delete, "http://127.0.0.1:" + varPort + "/DOC/TAG") { Content = new StringContent("{}") });
                Assert.Contains("Documento não encontrado.", await varResponse.Content.ReadAsStringAsync());
            }
        }
    }
}
