/*
 * Drives clsFtpWinScp, the object clsFtpFactory returns for protocol WCP-SFTP, through one ordered
 * sequence against a live SFTP server: upload, a refused upload, listing, download, move, two
 * deletes, a receiving channel run and a reconnect. Each step depends on the ones before it.
 * Listing and download need the upload, the deletes need the move, and the last check needs the
 * static _FtpClient session that the earlier calls left open. Local temporary files are removed as
 * the test goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
    /// clsFtpWinScp (channel protocol WCP-SFTP) against the real OpenSSH SFTP server on 127.0.0.1:
    /// upload, list, download, move into Processados and delete.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsFtpWinScpChannelTest
    {
        [Fact]
        public async Task SftpChannel_SendsListsReceivesMovesAndDeletes()
        {
            clsTestServer.funcUseTempProgram();
            string varUser = clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER");
            Channel varChannel = new Channel
            {
                ID = Guid.NewGuid().ToString("N"),
                Ftp_Protocol = "WCP-SFTP",
                Ftp_Server = clsTestServer.funcGet("FISCALIO_TEST_SFTP_HOST"),
                Ftp_Port = clsTestServer.funcGet("FISCALIO_TEST_SFTP_PORT"),
                Ftp_UserId = varUser,
                Ftp_Password = clsTestServer.funcGet("FISCALIO_TEST_SFTP_PASSWORD"),
            };
            intFtpType varFtp = new clsFtpFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService());
            Assert.IsType<clsFtpWinScp>(varFtp);

            string varFolder = "/home/" + varUser;
            // A GUID in the name keeps this upload apart from any other file in the shared home
            // folder.
            string varLocalFile = Path.Combine(Path.GetTempPath(), "NFe" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(varLocalFile, "<nfeProc><NFe/></nfeProc>");
            string varName = Path.GetFileName(varLocalFile);

            // The file is sent under its own name. The local path and the file argument are the
            // same file here.
            clsReturn varReturn = await varFtp.funcSendFileAsync(varFolder, varLocalFile, varLocalFile, "", "XML");
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            // a folder the user may not write into: the server refuses the upload, and the send is an error
            Assert.True((await varFtp.funcSendFileAsync("/", varLocalFile, varLocalFile, "", "XML")).HasError);
            varReturn = await varFtp.funcGetFileListAsync(varFolder);
            Assert.Contains(varName, varReturn.GetObject<List<string>>("Object"));

            string varLocalDir = Path.Combine(Path.GetTempPath(), "ftp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(varLocalDir);
            // The download goes to a new local folder under the same name, so comparing the two
            // texts proves the round trip.
            varReturn = await varFtp.funcReceiveFileAsync(varFolder, Path.Combine(varLocalDir, varName));
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.Equal(File.ReadAllText(varLocalFile), File.ReadAllText(Path.Combine(varLocalDir, varName)));

            // The move lands in the folder's Processados, which the listing (the folder's files only)
            // no longer sees; the file is deleted there, not in the folder.
            varReturn = await varFtp.funcMoveFileAsync(varFolder, varName, "Processados");
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            varReturn = await varFtp.funcGetFileListAsync(varFolder);
            Assert.DoesNotContain(varName, varReturn.GetObject<List<string>>("Object"));
            // After the move the file no longer exists in the folder itself, so deleting it there
            // must fail.
            varReturn = await varFtp.funcDeleteFileAsync(varFolder, varName);
            Assert.True(varReturn.HasError);
            // The move put the file into the subfolder named by its third argument, directly below
            // the folder.
            varReturn = await varFtp.funcDeleteFileAsync(varFolder + "/Processados", varName);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            File.Delete(varLocalFile);
            Directory.Delete(varLocalDir, true);

            // The receiver files a non-fiscal file into Zalsaria_Invalidos, not into Processados.
            File.WriteAllText(varLocalFile, "<pedido/>");
            // A fresh input folder means its Zalsaria_Invalidos can only receive files from this
            // run.
            string varFolderIn = varFolder + "/in" + Guid.NewGuid().ToString("N");
            // The folder is created over FTP on the FTP port, which relies on that server sharing
            // the user's home with the SFTP server.
            using (FluentFTP.FtpClient varClient = new FluentFTP.FtpClient(varChannel.Ftp_Server, clsTestServer.funcGetPort("FISCALIO_TEST_FTP_PORT"), varUser, varChannel.Ftp_Password)) { varClient.CreateDirectory(varFolderIn); }
            Assert.False((await varFtp.funcSendFileAsync(varFolderIn, varLocalFile, varLocalFile, "", "XML")).HasError);
            // Ftp_Protocol stays WCP-SFTP, so the receiving channel talks to the SFTP port.
            varChannel.TypeInt = "FTP";
            varChannel.Proposal = "RECEIV";
            varChannel.Ftp_FolderIn = varFolderIn;
            varChannel.Ftp_ActionIn = "MOVE";
            clsFunction.HasStorageSpace = true;
            // The run's result is not checked: only where the file ended up matters.
            try { await new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService()).funcExecuteAsync(new TaskAction { DocType = "FTP-ENTRADA", Filial = "" }, ""); }
            finally { clsFunction.HasStorageSpace = false; }
            varReturn = await varFtp.funcGetFileListAsync(varFolderIn + "/Zalsaria_Invalidos");
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            Assert.Contains(varName, varReturn.GetObject<List<string>>("Object"));
            File.Delete(varLocalFile);

            // a request on another connection (the same server by its name) closes the buffered session first
            Assert.False((await varFtp.funcGetFileListAsync(varFolder)).HasError);
            // The private static field holds the session still open for the original server name
            // after the listing above.
            WinSCP.Session varSession = (WinSCP.Session)typeof(clsFtpWinScp).GetField("_FtpClient", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            varChannel.Ftp_Server = "localhost";
            Assert.False((await varFtp.funcGetFileListAsync(varFolder)).HasError);
            // Opened is false: the old session was closed before the request for "localhost"
            // opened another.
            Assert.False(varSession.Opened);
        }
    }
}
