using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// A folder channel over temporary folders and a temporary SQLite database: the sender copies a
    /// document's XML to its output folder; the receiver reads that folder, saves the document for the
    /// company it belongs to and moves the file into the result folder. With the storage full the
    /// file is not imported and goes to the error folder. With KEEP the channel's tasks store what
    /// they copied into the sync folder and leave the source in place.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsFolderChannelTest
    {
        private const string _Key = "35240112345678000195550010000012341000012345";

        [Fact]
        public async Task FolderChannel_SendsTheXml_AndReceivesItIntoTheDatabase()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            string varXml = Path.Combine(varWork, _Key + ".xml");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varXml);
            string varFolder = Path.Combine(varWork, "troca");
            Directory.CreateDirectory(varFolder);
            Configuration varConfig = new Configuration();

            Channel varSender = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "SENDER", TypeInt = "FOLDER", Folder_FolderOut = varFolder, DocOutFisXmlFile = "X" };
            intInterfaceType varSend = new clsInterfaceFactory().funcGetClass(varConfig, varSender, new clsTraceService());
            Assert.IsType<clsSenderByFolder>(varSend);
            clsReturn varReturn = await varSend.funcExecuteAsync(new TaskAction { Filial = "" }, varXml);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.True(File.Exists(Path.Combine(varFolder, _Key + ".xml")));

            Channel varReceiver = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "FOLDER", Folder_FolderIn = varFolder, Folder_ActionIn = "MOVE", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X" };
            intInterfaceType varReceive = new clsInterfaceFactory().funcGetClass(varConfig, varReceiver, new clsTraceService());
            Assert.IsType<clsReceiverByFolder>(varReceive);
            TaskAction varTask = new TaskAction { DocType = "PASTA-ENTRADA", Filial = "" };

            // Storage full (the flag clsBalanceService keeps): nothing is saved, the file goes to the error folder.
            clsFunction.HasStorageSpace = false;
            await varReceive.funcExecuteAsync(varTask, "");
            Assert.True(File.Exists(Path.Combine(varFolder, "Zalsaria_Com_Erro", _Key + ".xml")));
            Assert.Null(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));

            await varSend.funcExecuteAsync(new TaskAction { Filial = "" }, varXml);
            clsFunction.HasStorageSpace = true;
            try
            {
                varReturn = await varReceive.funcExecuteAsync(varTask, "");
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.True(File.Exists(Path.Combine(varFolder, "Zalsaria_Processados", _Key + ".xml")));
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
        }

        [Fact]
        public async Task FolderReceiver_MovesAFileWhoseNameIsInTheResultFolderAlready()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            string varFolder = Path.Combine(varWork, "entrada"), varXml = Path.Combine(varFolder, _Key + ".xml");
            Directory.CreateDirectory(Path.Combine(varFolder, "Zalsaria_Processados"));
            // The same file name was received and moved before.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), Path.Combine(varFolder, "Zalsaria_Processados", _Key + ".xml"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varXml);
            Channel varReceiver = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "FOLDER", Folder_FolderIn = varFolder, Folder_ActionIn = "MOVE", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X" };
            intInterfaceType varReceive = new clsInterfaceFactory().funcGetClass(new Configuration(), varReceiver, new clsTraceService());

            clsFunction.HasStorageSpace = true;
            clsReturn varReturn;
            try
            {
                varReturn = await varReceive.funcExecuteAsync(new TaskAction { DocType = "PASTA-ENTRADA", Filial = "" }, "");
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
            // The file leaves the input folder, so the next run does not read it again.
            Assert.False(File.Exists(varXml));
            Assert.True(File.Exists(Path.Combine(varFolder, "Zalsaria_Processados", _Key + ".xml")));
        }

        [Fact]
        public async Task FolderChannelWithKeep_StoresWhatItCopies_AndASecondRunImportsNothing()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            string varFolder = Path.Combine(varWork, "entrada"), varXml = Path.Combine(varFolder, _Key + ".xml");
            Directory.CreateDirectory(varFolder);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varXml);
            Channel varChannel = new Channel { ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "FOLDER", Folder_FolderIn = varFolder, Folder_ActionIn = "KEEP", Frequency = "1", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X" };
            await new clsDataChannel().funcInsertAsync(varChannel);
            await new clsChannelManager().funcSyncInboundAsync();
            List<TaskAction> varTasks = await new clsDataTaskAction().funcGetListAsync<TaskAction>("channel = @Channel", new { Channel = varChannel.ID }, "doctype");

            clsFunction.HasStorageSpace = true;
            try
            {
                // Each task of the channel as the runner runs it (PASTA-ENTRADA-01 copies, -02
                // imports), twice; the document stored by the first pass is removed, so only a new
                // import would bring it back.
                foreach (TaskAction varTask in varTasks)
                {
                    clsReturn varReturn = await new clsTaskRunner(new Configuration(), new clsTraceService()).funcExecuteAsync(varTask);
                    Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
                }
                Document varDoc = await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key);
                Assert.NotNull(varDoc);
                Assert.True(File.Exists(varXml));
                Assert.False(File.Exists(Path.Combine(new clsFileManager().funcGetChannelSyncFolder(varChannel.ID), _Key + ".xml")));

                await new clsDataDoc().funcDeleteAsync(varDoc);
                foreach (TaskAction varTask in varTasks)
                    await new clsTaskRunner(new Configuration(), new clsTraceService()).funcExecuteAsync(varTask);
                Assert.Null(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
        }
    }
}
