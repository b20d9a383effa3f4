/*
 * Checks the cloud API clients against an HttpListener on a free loopback port. The port's address
 * is stored as FiscalApi-Url in a temporary SQLite database. The listener checks the request's
 * method, path and body, and can send back a chosen response. One test leaves the port unbound, so
 * the call must fail with an error that names the route.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.api
{
    /// <summary>
    /// The clients of the product's cloud API reach the base address stored in the parameter
    /// FiscalApi-Url (here a listener of the test on 127.0.0.1), and fail with an error when
    /// nothing answers there.
    /// </summary>
    // Shares the collection of the other tests that set the program database (clsDbaFactory is static).
    [Collection("datadocs-program-dba")]
    public class clsFiscalApiTest : IDisposable
    {
        /// <summary>
        /// A new database file for each test instance, deleted in Dispose.
        /// </summary>
        private readonly string _DbaFile = Path.Combine(Path.GetTempPath(), "fiscalio-api-" + Guid.NewGuid().ToString("N") + ".sqlite");

        public clsFiscalApiTest()
        {
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + _DbaFile, "", "", "API-" + Guid.NewGuid().ToString("N"));
        }

        public void Dispose()
        {
            clsDbaFactory.funcSetDba("", "");
            try { File.Delete(_DbaFile); } catch (IOException) { }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system choose a free port, which is read back and
        /// released. The port is only known free at that moment.
        /// </summary>
        private static int funcFreePort()
        {
            TcpListener varListener = new TcpListener(IPAddress.Loopback, 0);
            varListener.Start();
            int varPort = ((IPEndPoint)varListener.LocalEndpoint).Port;
            varListener.Stop();
            return varPort;
        }

        /// <summary>
        /// One user and one item: an UPD of Filial 11111111000191 with Nome "Empresa", which the
        /// body checks then look for.
        /// </summary>
        private static SrvDataSyncHeaderModel funcModel()
        {
            SrvDataSyncHeaderModel varModel = new SrvDataSyncHeaderModel();
            varModel.UserList.Add(new SrvDataSyncUserModel());
            SrvDataSyncItemModel varItem = new SrvDataSyncItemModel { Action = "UPD", Object = "Filial", ObjKey = "11111111000191" };
            varItem.Content.Add("Nome", "Empresa");
            varModel.ItemList.Add(varItem);
            return varModel;
        }

        [Fact]
        public async Task PostList_ReachesTheConfiguredAddressWithRouteAndBody()
        {
            int varPort = funcFreePort();
            // The address ends in "/" and must match the listener prefix exactly, or HttpListener
            // will not receive the request.
            await new clsDataParameter().funcSetAsync(clsFiscalApi.consApiUrlParam, "http://127.0.0.1:" + varPort + "/");

            using (HttpListener varListener = new HttpListener())
            {
                varListener.Prefixes.Add("http://127.0.0.1:" + varPort + "/");
                varListener.Start();
                // The call is started before GetContextAsync, and awaited only after the response
                // is closed, so the listener can answer it.
                Task<clsReturn> varCall = new clsObjSyncService().funcPostListAsync(funcModel());

                HttpListenerContext varContext = await varListener.GetContextAsync();
                string varBody = new StreamReader(varContext.Request.InputStream).ReadToEnd();
                // An empty 200 reply; the client must then report ActionDone without an error.
                varContext.Response.StatusCode = 200;
                varContext.Response.Close();
                clsReturn varReturn = await varCall;

                Assert.Equal("POST", varContext.Request.HttpMethod);
                Assert.Equal("/v1/datasync/list", varContext.Request.Url.AbsolutePath);
                Assert.Contains("\"ObjKey\":\"11111111000191\"", varBody);
                Assert.Contains("\"Nome\":\"Empresa\"", varBody);
                Assert.False(varReturn.HasError);
                Assert.True(varReturn.ActionDone);
            }
        }

        [Fact]
        public async Task ClientSync_RemovesTheAutoCreatedChannelNoLongerListed()
        {
            int varPort = funcFreePort();
            await new clsDataParameter().funcSetAsync(clsFiscalApi.consApiUrlParam, "http://127.0.0.1:" + varPort + "/");
            // An auto-created receiving channel on this machine that the cloud's reply no longer
            // lists.
            await new clsDataChannel().funcInsertAsync(new Channel { ID = "CH-OLD", Proposal = "RECEIV", TypeInt = "EMAIL", Email_UserId = "old@fiscal.test", IsAutoCreated = "X", Machine = Environment.MachineName });

            using (HttpListener varListener = new HttpListener())
            {
                varListener.Prefixes.Add("http://127.0.0.1:" + varPort + "/");
                varListener.Start();
                // The request path must hold the InstallId and ContactId given here, as the first
                // assertion checks.
                Task<clsReturn> varCall = new srv.fiscal.io.Api.clsClientService(new Configuration { InstallId = "INS-T", ContactId = "CNT-T" }).funcSyncAsync();

                HttpListenerContext varContext = await varListener.GetContextAsync();
                byte[] varBody = System.Text.Encoding.UTF8.GetBytes("[{\"Email\":\"new@fiscal.test\"}]");
                varContext.Response.StatusCode = 200;
                varContext.Response.OutputStream.Write(varBody, 0, varBody.Length);
                varContext.Response.Close();
                clsReturn varReturn = await varCall;

                Assert.Equal("/v1/client/channel/getdata/INS-T/CNT-T", varContext.Request.Url.AbsolutePath);
                Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
                Assert.Null(await new clsDataChannel().funcGetItemByKeyAsync("CH-OLD"));
                Assert.NotNull(await new clsDataChannel().funcGetChannelByDocEmailChannelsAsync("new@fiscal.test"));
            }
        }

        [Fact]
        public async Task PostList_AbsentHostGivesAnError()
        {
            // Nothing listens on the chosen port, so the post fails; its error message must name
            // the route v1/datasync/list.
            await new clsDataParameter().funcSetAsync(clsFiscalApi.consApiUrlParam, "http://127.0.0.1:" + funcFreePort() + "/");

            clsReturn varReturn = await new clsObjSyncService().funcPostListAsync(funcModel());

            Assert.True(varReturn.HasError);
            Assert.False(varReturn.ActionDone);
            Assert.Contains(varReturn.Messages, r => r.Message.Contains("v1/datasync/list"));
        }
    }
}
