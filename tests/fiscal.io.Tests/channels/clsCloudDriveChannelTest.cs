using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using srv.fiscal.io.clouddrive;
using stubs.GraphDrive;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// Cloud-drive channels against the Graph stand-in (stubs/GraphDrive on 127.0.0.1:18702, reached
    /// as https://graph.microsoft.com through stubs/TlsFront), signed in by the token cache the
    /// desktop program would have left in the parameter table.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsCloudDriveChannelTest
    {
        private const string _Key = "35240112345678000195550010000012341000012345";

        /// <summary>
        /// Builds a CDRIVE channel with a new client ID that reads from "entrada" with the MOVE
        /// action. It stores a Files.ReadWrite.All token cache for it, built for the stub's folder.
        /// The channel itself is not inserted into the channel table.
        /// </summary>
        private static async Task<Channel> funcSignedInChannelAsync(string pGraph, string pProposal)
        {
            Channel varChannel = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = pProposal, TypeInt = "CDRIVE", CloudDriveClientId = Guid.NewGuid().ToString(), CloudDriveUserIdent = "fiscal@example.com",
                CloudDriveFolderIn = "entrada", CloudDriveActionIn = "MOVE", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X" };
            await new clsDataParameter().funcSetAsync(varChannel.ID + "-OAuth20TokenCache", clsTokenCache.funcMake(pGraph, varChannel.CloudDriveClientId, varChannel.CloudDriveUserIdent, "", "Files.ReadWrite.All", 60));
            return varChannel;
        }

        [Fact]
        public async Task CloudDriveSender_NamesThePdfAfterItself_BesideTheXml()
        {
            string varWork = clsTestServer.funcUseTempProgram(), varGraph = Path.Combine(varWork, "graph");
            string varXml = Path.Combine(varWork, _Key + ".xml"), varPdf = Path.Combine(varWork, _Key + ".pdf");
            File.WriteAllText(varXml, "<nfeProc/>");
            File.WriteAllText(varPdf, "%PDF-1.4");
            // The factory returns the drive client for the channel and task; the last argument is
            // passed as null.
            intCloudDriveType varDrive = new clsCloudDriveFactory().funcGetClass(new Configuration(), await funcSignedInChannelAsync(varGraph, "SENDER"), new clsTraceService(), new TaskAction(), null);
            using (clsGraphDriveServer varServer = new clsGraphDriveServer("http://127.0.0.1:18702/", varGraph))
            {
                varServer.Start();
                // as clsSenderByCloudDrive sends a document: the XML, then its PDF with the XML's path beside it
                clsReturn varReturn = await varDrive.funcSendFileAsync("saida", varXml, varXml, "", "XML");
                Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
                // The PDF is sent with the XML's path as the second argument, and the asserts
                // below expect it to land as <key>.pdf beside the XML.
                Assert.False((await varDrive.funcSendFileAsync("saida", varXml, varPdf, "", "PDF")).HasError);
            }
            Assert.Equal("<nfeProc/>", File.ReadAllText(Path.Combine(varGraph, "drive", "saida", _Key + ".xml")));
            Assert.Equal("%PDF-1.4", File.ReadAllText(Path.Combine(varGraph, "drive", "saida", _Key + ".pdf")));
        }

        [Fact]
        public async Task CloudDriveSenders_InParallel_MakeTheirFolderOnce()
        {
            string varWork = clsTestServer.funcUseTempProgram(), varGraph = Path.Combine(varWork, "graph");
            string varXml = Path.Combine(varWork, _Key + ".xml");
            File.WriteAllText(varXml, "<nfeProc/>");
            Channel varChannel = await funcSignedInChannelAsync(varGraph, "SENDER");
            using (clsGraphDriveServer varServer = new clsGraphDriveServer("http://127.0.0.1:18702/", varGraph))
            {
                varServer.Start();
                // as the SAIDA tasks of several documents run at once, each with its own client
                await Task.WhenAll(Enumerable.Range(0, 8).Select(i => new clsCloudDriveFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), new TaskAction(), null).funcSendFileAsync("saida", varXml, varXml, "", "XML")));
            }
            // Exactly one directory, named saida, must exist under the drive after the concurrent
            // creates.
            Assert.Equal(new[] { "saida" }, Directory.GetDirectories(Path.Combine(varGraph, "drive")).Select(Path.GetFileName));
        }

        [Fact]
        public async Task CloudDriveReceiver_StoresTheXml_MovesItIntoProcessados_AndEndsOnAFileItCannotMove()
        {
            string varWork = clsTestServer.funcUseTempProgram(), varGraph = Path.Combine(varWork, "graph");
            // The destination company the stored document is looked up by.
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            Directory.CreateDirectory(Path.Combine(varGraph, "drive", "entrada"));
            // One receive interface runs both passes.
            intInterfaceType varReceive = new clsInterfaceFactory().funcGetClass(new Configuration(), await funcSignedInChannelAsync(varGraph, "RECEIV"), new clsTraceService());
            clsFunction.HasStorageSpace = true;
            try
            {
                using (clsGraphDriveServer varServer = new clsGraphDriveServer("http://127.0.0.1:18702/", varGraph))
                {
                    varServer.Start();
                    for (int i = 0; i < 2; i++)
                    {
                        // File.Copy without overwrite succeeds on the second pass only because the
                        // first pass moved the file out of entrada.
                        File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), Path.Combine(varGraph, "drive", "entrada", _Key + ".xml"));
                        Task<clsReturn> varRun = varReceive.funcExecuteAsync(new TaskAction { DocType = "CDRIVE-ENTRADA", Filial = "" }, "");
                        // Assert.Same fails when the 60-second delay finishes first, so a hung run
                        // fails the test rather than blocking it.
                        Assert.Same(varRun, await Task.WhenAny(varRun, Task.Delay(60000)));
                        // the second time the name is already in Zalsaria_Processados: the drive refuses the move (409), the run ends with it
                        if (i == 0) Assert.False(varRun.Result.HasError, varRun.Result.funcGetAllMessageResult());
                        else Assert.Contains("409", varRun.Result.funcGetAllMessageResult());
                    }
                }
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
            // The first pass's move left the file in entrada/Zalsaria_Processados.
            Assert.True(File.Exists(Path.Combine(varGraph, "drive", "entrada", "Zalsaria_Processados", _Key + ".xml")));
        }

        [Fact]
        public async Task CloudDriveChannelWithoutTokenCache_IsNotSignedIn_AfterAnotherChannelsConnection()
        {
            string varWork = clsTestServer.funcUseTempProgram(), varGraph = Path.Combine(varWork, "graph");
            Channel varSignedIn = await funcSignedInChannelAsync(varGraph, "RECEIV");
            Directory.CreateDirectory(Path.Combine(varGraph, "drive", "entrada"));
            // This channel has no token cache parameter stored.
            Channel varOther = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "CDRIVE", CloudDriveClientId = Guid.NewGuid().ToString(), CloudDriveUserIdent = "outro@example.com" };
            using (clsGraphDriveServer varServer = new clsGraphDriveServer("http://127.0.0.1:18702/", varGraph))
            {
                varServer.Start();
                // The signed-in channel lists the folder first, so a connection already exists
                // when the other channel asks.
                Assert.False((await new clsCloudDriveFactory().funcGetClass(new Configuration(), varSignedIn, new clsTraceService(), new TaskAction(), null).funcGetFolderListAsync("entrada")).HasError);
                clsReturn varReturn = await new clsCloudDriveFactory().funcGetClass(new Configuration(), varOther, new clsTraceService(), new TaskAction(), null).funcGetFolderListAsync("entrada");
                // The other channel must not reuse the first channel's connection and must get the
                // sign-in error.
                Assert.Contains("Email não autenticado", varReturn.funcGetAllMessageResult());
            }
        }
    }
}
