/*
 * Tests the FTP channel end to end against a live server whose host, ports and login come from
 * environment variables. Each test first points the program at a fresh temporary database and work
 * folder and uses a remote folder with a new GUID in its name, so runs never see each other's
 * files. The code under test is reached either through clsInterfaceFactory, which builds a sender
 * or receiver from a Channel, or through clsFtpFactory, which builds the bare transfer object. A
 * separate FluentFTP client prepares folders and files and checks the server's state on its own
 * connection. The global clsFunction.HasStorageSpace flag is raised only around receiver runs and
 * put back to false in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using srv.fiscal.io.ftp;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// An FTP channel against the vsftpd on 127.0.0.1: the sender uploads the document's XML into a
    /// folder of its own, the receiver reads that folder, saves the document and moves the file on
    /// the server into Zalsaria_Processados.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsFtpChannelTest
    {
        /// <summary>
        /// The access key of the sample nfeProc.xml. The database lookups succeed only after
        /// importing that file, so the key has to match the one the file carries.
        /// </summary>
        private const string _Key = "35240112345678000195550010000012341000012345";

        /// <summary>
        /// One Channel object plays three roles in turn: XML sender, then receiver, then PDF
        /// sender. Its FolderOut and FolderIn are the same remote path, so the receiver reads
        /// exactly what the upload put there.
        /// </summary>
        [Fact]
        public async Task FtpChannel_SendsTheXml_AndReceivesItIntoTheDatabase()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            // The received document is looked up under this CNPJ afterwards, so a company with it
            // is inserted first for the receiver to save the document for.
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            string varXml = Path.Combine(varWork, _Key + ".xml");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varXml);
            // For example "/home/<user>/ftp" followed by 32 hex digits. It lies inside the test
            // user's home so that both the FTP client and the channel may write there.
            string varFolder = "/home/" + clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER") + "/ftp" + Guid.NewGuid().ToString("N");
            Channel varChannel = new Channel
            {
                ID = Guid.NewGuid().ToString("N"), Proposal = "SENDER", TypeInt = "FTP", Ftp_Protocol = "FTP",
                Ftp_Server = clsTestServer.funcGet("FISCALIO_TEST_FTP_HOST"), Ftp_Port = clsTestServer.funcGet("FISCALIO_TEST_FTP_PORT"),
                Ftp_UserId = clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER"), Ftp_Password = clsTestServer.funcGet("FISCALIO_TEST_SFTP_PASSWORD"),
                Ftp_FolderOut = varFolder, Ftp_FolderIn = varFolder, Ftp_ActionIn = "MOVE", DocOutFisXmlFile = "X", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X",
            };
            // The remote folder is created beforehand with FluentFTP so the upload has a target.
            // The using block closes that connection before the channel opens its own.
            using (FluentFTP.FtpClient varFtp = new FluentFTP.FtpClient(varChannel.Ftp_Server, int.Parse(varChannel.Ftp_Port), varChannel.Ftp_UserId, varChannel.Ftp_Password)) { varFtp.CreateDirectory(varFolder); }
            // Proposal SENDER with TypeInt FTP makes the factory return the FTP sender. The local
            // XML path is the file it uploads, and the task's empty Filial names no company.
            clsReturn varReturn = await new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService()).funcExecuteAsync(new TaskAction { Filial = "" }, varXml);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());

            // Only Proposal changes. Server, credentials and folder stay the same, so the factory
            // now builds the FTP receiver over the folder the upload just went to.
            varChannel.Proposal = "RECEIV";
            intInterfaceType varReceive = new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService());
            Assert.IsType<clsReceiverByFtp>(varReceive);
            // With the flag false the receiver does not import, as the folder test shows. The
            // finally block lowers it again even if the run throws, so later tests start from
            // false.
            clsFunction.HasStorageSpace = true;
            try
            {
                varReturn = await varReceive.funcExecuteAsync(new TaskAction { DocType = "FTP-ENTRADA", Filial = "" }, "");
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
            // A fresh FluentFTP connection confirms the MOVE action: the file now sits in
            // Zalsaria_Processados beneath the input folder.
            using (FluentFTP.FtpClient varFtp = new FluentFTP.FtpClient(varChannel.Ftp_Server, int.Parse(varChannel.Ftp_Port), varChannel.Ftp_UserId, varChannel.Ftp_Password)) { Assert.True(varFtp.FileExists(varFolder + "/Zalsaria_Processados/" + _Key + ".xml")); }

            // a PDF channel handed the document's distribution XML builds no PDF and sends nothing: the PDF is not marked exported
            string varDist = Path.Combine(varWork, _Key + "_DFeDist.xml");
            // The copy has the same content as the XML and differs only in its name, which ends in
            // _DFeDist.xml.
            File.Copy(varXml, varDist);
            varChannel.Proposal = "SENDER";
            // Clearing the XML flag and setting the PDF flag turns the same channel into a PDF
            // sender.
            varChannel.DocOutFisXmlFile = null;
            varChannel.DocOutFisPdfFile = "X";
            // Unlike the earlier tasks, Filial carries the recipient CNPJ here.
            varReturn = await new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService()).funcExecuteAsync(new TaskAction { Filial = "98765432000110" }, varDist);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            // The lookup depends on the receive step above having stored the document. DtExptPdf
            // must still be empty, since no PDF was exported.
            Assert.True(clsFunction.IsEmpty((await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key)).DtExptPdf));
        }

        /// <summary>
        /// The same scenario runs once for plain FTP and once for WCP-SFTP, each with its own input
        /// folder. The protocol name is passed as the assertion message to show which pass failed.
        /// </summary>
        [Fact]
        public async Task FtpAndSftpReceivers_LeaveAFileTheyCannotDownload_InTheInputFolder()
        {
            clsTestServer.funcUseTempProgram();
            foreach (string varProtocol in new[] { "FTP", "WCP-SFTP" })
            {
                string varFolder = "/home/" + clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER") + "/ftpin" + Guid.NewGuid().ToString("N");
                Channel varChannel = new Channel
                {
                    ID = Guid.NewGuid().ToString("N"), Proposal = "RECEIV", TypeInt = "FTP", Ftp_Protocol = varProtocol,
                    Ftp_Server = clsTestServer.funcGet("FISCALIO_TEST_FTP_HOST"), Ftp_Port = clsTestServer.funcGet(varProtocol == "FTP" ? "FISCALIO_TEST_FTP_PORT" : "FISCALIO_TEST_SFTP_PORT"),
                    Ftp_UserId = clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER"), Ftp_Password = clsTestServer.funcGet("FISCALIO_TEST_SFTP_PASSWORD"),
                    Ftp_FolderIn = varFolder, Ftp_ActionIn = "MOVE", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X",
                };
                // FluentFTP speaks FTP, so setup and checks always use the FTP port, even in the
                // WCP-SFTP pass. This relies on both servers seeing the same paths under the
                // user's home.
                using (FluentFTP.FtpClient varFtp = new FluentFTP.FtpClient(varChannel.Ftp_Server, int.Parse(clsTestServer.funcGet("FISCALIO_TEST_FTP_PORT")), varChannel.Ftp_UserId, varChannel.Ftp_Password))
                {
                    varFtp.CreateDirectory(varFolder);
                    varFtp.UploadFile(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varFolder + "/" + _Key + ".xml");
                    // the server lists the file but refuses to send it: the download fails
                    varFtp.Chmod(varFolder + "/" + _Key + ".xml", 0);
                }
                clsFunction.HasStorageSpace = true;
                clsReturn varReturn;
                try
                {
                    varReturn = await new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService()).funcExecuteAsync(new TaskAction { DocType = "FTP-ENTRADA", Filial = "" }, "");
                }
                finally
                {
                    clsFunction.HasStorageSpace = false;
                }
                // A failed download must be reported as an error on the returned clsReturn, not
                // passed over silently.
                Assert.True(varReturn.HasError, varProtocol);
                // the document stays in the input folder for the next run (it was taken for an invalid file and moved away)
                using (FluentFTP.FtpClient varFtp = new FluentFTP.FtpClient(varChannel.Ftp_Server, int.Parse(clsTestServer.funcGet("FISCALIO_TEST_FTP_PORT")), varChannel.Ftp_UserId, varChannel.Ftp_Password))
                {
                    Assert.True(varFtp.FileExists(varFolder + "/" + _Key + ".xml"), varProtocol);
                }
            }
        }

        /// <summary>
        /// Calls the clsFtpFactory transfer object directly, once for FTP and once for SSH. The
        /// local files hold only stub content, because only their names and the listing are
        /// checked.
        /// </summary>
        [Fact]
        public async Task FtpAndSftpSenders_NameThePdfAfterItself_BesideTheXml_AndTheListingHasTheFilesOnly()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            string varXml = Path.Combine(varWork, _Key + ".xml"), varPdf = Path.Combine(varWork, _Key + ".pdf");
            File.WriteAllText(varXml, "<nfeProc/>");
            File.WriteAllText(varPdf, "%PDF-1.4");
            foreach (string varProtocol in new[] { "FTP", "SSH" })
            {
                string varFolder = "/home/" + clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER") + "/pdf" + Guid.NewGuid().ToString("N");
                Channel varChannel = new Channel
                {
                    ID = Guid.NewGuid().ToString("N"), Ftp_Protocol = varProtocol, Ftp_Server = clsTestServer.funcGet("FISCALIO_TEST_FTP_HOST"),
                    Ftp_Port = clsTestServer.funcGet(varProtocol == "FTP" ? "FISCALIO_TEST_FTP_PORT" : "FISCALIO_TEST_SFTP_PORT"),
                    Ftp_UserId = clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER"), Ftp_Password = clsTestServer.funcGet("FISCALIO_TEST_SFTP_PASSWORD"),
                };
                // The result subfolder is created inside the upload folder, so the listing below
                // has a directory beside the files that it must leave out.
                using (FluentFTP.FtpClient varFtp = new FluentFTP.FtpClient(varChannel.Ftp_Server, int.Parse(clsTestServer.funcGet("FISCALIO_TEST_FTP_PORT")), varChannel.Ftp_UserId, varChannel.Ftp_Password)) { varFtp.CreateDirectory(varFolder + "/Zalsaria_Processados"); }
                // Neither Proposal nor TypeInt is set: the factory chooses the transfer class from
                // Ftp_Protocol.
                intFtpType varFtpType = new clsFtpFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService());

                // as clsSenderByFtp sends a document: the XML, then its PDF with the XML's path beside it
                Assert.False((await varFtpType.funcSendFileAsync(varFolder, varXml, varXml, "", "XML")).HasError);
                Assert.False((await varFtpType.funcSendFileAsync(varFolder, varXml, varPdf, "", "PDF")).HasError);
                // The names come back under the key "Object" as bare file names, not paths, as the
                // comparison with _Key + ".pdf" and _Key + ".xml" shows.
                List<string> varNames = (await varFtpType.funcGetFileListAsync(varFolder)).GetObject<List<string>>("Object");
                // the files only: not the result folder beside them (nor "." and "..")
                Assert.Equal(new[] { _Key + ".pdf", _Key + ".xml" }, varNames.OrderBy(n => n));

                // a request on another connection (the same server by its name) disconnects the buffered client first
                object varClient = varFtpType.GetType().GetField("_FtpClient", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // Only the server name changes, to another name for the same machine. That makes
                // the next request count as a different connection, while the listing itself still
                // succeeds.
                varChannel.Ftp_Server = "localhost";
                Assert.False((await varFtpType.funcGetFileListAsync(varFolder)).HasError);
                // The client read earlier from the private static field must end disconnected.
                // Reading IsConnected by reflection on its runtime type makes the check work for
                // the FTP and SSH client types alike.
                Assert.False((bool)varClient.GetType().GetProperty("IsConnected").GetValue(varClient));
            }
        }
    }
}
