using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using stubs.ChannelApis;
using stubs.FiscalApi;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The BLING and MLIVRE receiving channels, each task run by clsTaskRunner against the stand-ins
    /// (stubs/ChannelApis on 127.0.0.1:18701 behind the TLS front of stubs/TlsFront/setup.sh, and
    /// stubs/FiscalApi for the channel's token): the documents of the pointer's day are stored and the
    /// pointer moves; once the service no longer takes the token, the task ends with its refusal.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsBlingMercLivreChannelTest
    {
        private const string consKey = "35240112345678000195550010000012341000012345";
        /// <summary>
        /// The NFC-e copy is the same XML with this key swapped in, so the two documents are stored
        /// under distinct keys of one issuer.
        /// </summary>
        private const string consNFCeKey = "35240112345678000195650010000012341000012345";
        /// <summary>
        /// Read once when the class loads; it replaces the sample's 2024-01-15 dates so the
        /// documents fall on the day the pointer advances to.
        /// </summary>
        private static readonly string _Today = DateTime.Now.ToString("yyyy-MM-dd");

        private static void funcWrite(string pFile, string pText)
        {
            // The stub folders do not exist in a fresh work folder, so the directory is created
            // before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(pFile));
            File.WriteAllText(pFile, pText);
        }

        /// <summary>Runs the channel's task twice: with the cloud's token the service takes, then after the service revoked it.</summary>
        private static async Task<clsReturn[]> funcRunTwiceAsync(Channel pclsChannel, string pTokenFile, params string[] pTypes)
        {
            string varWork = clsTestServer.funcUseTempProgram();
            TcpListener varPort = new TcpListener(IPAddress.Loopback, 0);
            varPort.Start();
            // Same free-port trick as elsewhere: port 0 gives an unused loopback port, which is
            // released before the fiscal API stub binds it.
            string varApi = "http://127.0.0.1:" + ((IPEndPoint)varPort.LocalEndpoint).Port + "/";
            varPort.Stop();
            // The fiscal API stub hands out token-a for this channel ID; the channel's user id
            // 123456789 matches the MLIVRE folder name below.
            funcWrite(Path.Combine(varWork, "api", "authtoken", pclsChannel.ID + ".json"), "{\"ClientUserId\":\"123456789\",\"TokenAccess\":\"token-a\"}");
            // The channel API stub accepts the token in this file. Writing token-b to it between
            // the runs makes token-a refused on the second run.
            funcWrite(Path.Combine(varWork, "chan", pTokenFile), "token-a");
            string varNFe = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml")).Replace("2024-01-15", _Today);
            funcWrite(Path.Combine(varWork, "chan", "bling", "nfe", "a.xml"), varNFe);
            // The NFC-e file changes both the key and the model tag, so the document differs from
            // the NF-e in more than its key.
            funcWrite(Path.Combine(varWork, "chan", "bling", "nfce", "b.xml"), varNFe.Replace(consKey, consNFCeKey).Replace("<mod>55</mod>", "<mod>65</mod>"));
            funcWrite(Path.Combine(varWork, "chan", "mlivre", "123456789", "a.xml"), varNFe);

            // Points the program at the fiscal API stub for the channel's token.
            await new clsDataParameter().funcSetAsync(clsFiscalApi.consApiUrlParam, varApi);
            // Issuer 12345678000195 is the CNPJ the tests look the stored documents up by.
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "12345678000195", Nome = "EMITENTE TESTE LTDA" });
            await new clsDataChannel().funcInsertAsync(pclsChannel);
            foreach (string varType in pTypes)
                await new clsDataChannelPointer().funcUpdateAsync(new ChannelPointer { Channel = pclsChannel.ID, DFeType = varType, DFePointer = DateTime.Now.AddDays(-1).ToString("yyyy.MM.dd") });
            // DocType joins the channel type with "-ENTRADA", for example "BLING-ENTRADA".
            TaskAction varTask = new TaskAction { TaskId = Guid.NewGuid().ToString("N"), Action = "INTEGRAÇÃO", DocType = pclsChannel.TypeInt + "-ENTRADA", Channel = pclsChannel.ID, Filial = "" };
            await new clsDataTaskAction().funcInsertAsync(varTask);
            clsReturn[] varReturn = new clsReturn[2];
            using (clsFiscalApiServer varCloud = new clsFiscalApiServer(varApi, Path.Combine(varWork, "api")))
            using (clsChannelApisServer varChannelApis = new clsChannelApisServer("http://127.0.0.1:18701/", Path.Combine(varWork, "chan")))
            {
                varCloud.Start();
                varChannelApis.Start();
                clsFunction.HasStorageSpace = true;
                try
                {
                    varReturn[0] = await new clsTaskRunner(new Configuration(), new clsTraceService()).funcExecuteAsync(varTask);
                    File.WriteAllText(Path.Combine(varWork, "chan", pTokenFile), "token-b");
                    // The same task row runs again; the pointers already stand at today.
                    varReturn[1] = await new clsTaskRunner(new Configuration(), new clsTraceService()).funcExecuteAsync(varTask);
                }
                finally
                {
                    clsFunction.HasStorageSpace = false;
                }
            }
            // The runner marks the task row with "X" after the refused second run.
            Assert.Equal("X", varTask.HasError);
            foreach (string varType in pTypes)
                Assert.Equal(_Today.Replace("-", "."), (await new clsDataChannelPointer().funcGetListByChannelAsync(pclsChannel.ID)).Find(r => r.DFeType == varType).DFePointer);
            return varReturn;
        }

        [Fact]
        public async Task BlingReceiver_StoresTheNFeAndNFCeOfTheDay_ThenReportsTheRefusedToken()
        {
            Channel varChannel = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "BLING", ForAllCompanies = "X", DocOut = "X", NFeDoc = "X", NFCeDoc = "X" };
            // Two pointer types, one per document model, with the token file under bling.
            clsReturn[] varReturn = await funcRunTwiceAsync(varChannel, Path.Combine("bling", "tokens"), "NFeInOut", "NFCeInOut");

            Assert.False(varReturn[0].HasError, varReturn[0].funcGetAllMessageResult());
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("12345678000195", consKey));
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("12345678000195", consNFCeKey));
            Assert.Contains("invalid_token", varReturn[1].funcGetAllMessageResult());
        }

        [Fact]
        public async Task MercLivreReceiver_StoresTheZipOfTheDay_ThenReportsTheRefusedToken()
        {
            Channel varChannel = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "MLIVRE", ForAllCompanies = "X", DocOut = "X", NFeDoc = "X", MLivreUserId = new clsSecurity().funcEncryptTextSymetric("123456789") };
            // A single NFeOut pointer; the token file lies under the user id folder that the
            // encrypted MLivreUserId decrypts to.
            clsReturn[] varReturn = await funcRunTwiceAsync(varChannel, Path.Combine("mlivre", "123456789", "tokens"), "NFeOut");

            Assert.False(varReturn[0].HasError, varReturn[0].funcGetAllMessageResult());
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("12345678000195", consKey));
            // The refusal text differs by channel: UNAUTHORIZED here, invalid_token for BLING.
            Assert.Contains("UNAUTHORIZED", varReturn[1].funcGetAllMessageResult());
        }
    }
}
