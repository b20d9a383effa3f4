using System;
using System.IO;
using System.Linq;
using WinSCP;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The WinSCP stand-in against the real OpenSSH SFTP server on 127.0.0.1, called the way
    /// clsFtpWinScp connects, sends, lists, receives, moves and deletes (srv ftp classes do not
    /// compile yet in this session).
    /// </summary>
    public class WinScpStandInTest
    {
        [Fact]
        public void SftpUploadsListsDownloadsMovesAndRemoves()
        {
            SessionOptions varSessionOptions = new SessionOptions();
            varSessionOptions.Protocol = Protocol.Sftp;
            varSessionOptions.HostName = clsTestServer.funcGet("FISCALIO_TEST_SFTP_HOST");
            varSessionOptions.PortNumber = clsTestServer.funcGetPort("FISCALIO_TEST_SFTP_PORT");
            varSessionOptions.UserName = clsTestServer.funcGet("FISCALIO_TEST_SFTP_USER");
            varSessionOptions.Password = clsTestServer.funcGet("FISCALIO_TEST_SFTP_PASSWORD");
            varSessionOptions.FtpSecure = FtpSecure.None;

            Session varSession = new Session();
            // Without the scanned host key the session refuses to open, as WinSCP does.
            Assert.Throws<ArgumentException>(() => varSession.Open(varSessionOptions));
            varSessionOptions.SshHostKeyFingerprint = varSession.ScanFingerprint(varSessionOptions, "SHA-256");
            varSession.Open(varSessionOptions);
            Assert.True(varSession.Opened);

            string varFolder = "/home/" + varSessionOptions.UserName + "/in" + Guid.NewGuid().ToString("N");
            string varLocalFile = Path.Combine(Path.GetTempPath(), "NFe" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(varLocalFile, "<nfeProc><NFe/></nfeProc>");
            string varName = Path.GetFileName(varLocalFile);

            Assert.False(varSession.FileExists(varFolder + "/"));
            varSession.CreateDirectory(varFolder + "/");
            varSession.CreateDirectory(varFolder + "/sub/");
            varSession.PutFiles(varLocalFile, varFolder + "/" + varName, false, new TransferOptions { OverwriteMode = OverwriteMode.Overwrite });
            varSession.PutFiles(varLocalFile, varFolder + "/sub/" + varName, false, new TransferOptions { OverwriteMode = OverwriteMode.Overwrite });

            // AllDirectories lists the files of subfolders too, by name only.
            Assert.Equal(new[] { varName, varName }, varSession.EnumerateRemoteFiles(varFolder, string.Empty, EnumerationOptions.AllDirectories).Select(f => f.Name).ToArray());

            string varLocalDir = Path.Combine(Path.GetTempPath(), "ftp" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(varLocalDir);
            varSession.GetFileToDirectory(varFolder + "/" + varName, varLocalDir, false, new TransferOptions { OverwriteMode = OverwriteMode.Overwrite });
            Assert.Equal(File.ReadAllText(varLocalFile), File.ReadAllText(Path.Combine(varLocalDir, varName)));

            varSession.CreateDirectory(varFolder + "/Processados");
            varSession.MoveFile(varFolder + "/" + varName, varFolder + "/Processados/" + varName);
            Assert.False(varSession.FileExists(varFolder + "/" + varName));
            Assert.True(varSession.FileExists(varFolder + "/Processados/" + varName));

            varSession.RemoveFile(varFolder);
            Assert.False(varSession.FileExists(varFolder));
            varSession.Close();
            Assert.False(varSession.Opened);
            File.Delete(varLocalFile);
            Directory.Delete(varLocalDir, true);
        }
    }
}
