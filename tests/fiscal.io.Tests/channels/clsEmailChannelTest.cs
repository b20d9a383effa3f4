using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io.email;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The e-mail channel classes against the real postfix/dovecot on 127.0.0.1: clsEmailSmtp sends a
    /// file as an attachment, clsEmailImap lists the mailbox, finds it and moves it out of INBOX.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsEmailChannelTest
    {
        [Fact]
        public async Task SmtpSendsTheFile_ImapListsAndMovesIt()
        {
            clsTestServer.funcUseTempProgram();
            string varUser = clsTestServer.funcGet("FISCALIO_TEST_MAIL_USER");
            Channel varChannel = new Channel
            {
                ID = Guid.NewGuid().ToString("N"),
                Email_ServerOut = clsTestServer.funcGet("FISCALIO_TEST_SMTP_HOST"),
                Email_PortOut = clsTestServer.funcGet("FISCALIO_TEST_SMTP_PORT"),
                Email_ServerIn = clsTestServer.funcGet("FISCALIO_TEST_IMAP_HOST"),
                Email_PortIn = clsTestServer.funcGet("FISCALIO_TEST_IMAP_PORT"),
                Email_UserId = varUser,
                Email_Password = clsTestServer.funcGet("FISCALIO_TEST_MAIL_PASSWORD"),
                Email_MailBox = varUser,
                Email_Subject = Guid.NewGuid().ToString("N"),
            };
            string varFilePath = Path.Combine(Path.GetTempPath(), "NFe" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(varFilePath, "<nfeProc><NFe/></nfeProc>");

            varChannel.Email_Protocol = "SMTP";
            intEmailType varSmtp = new clsEmailFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), new TaskAction(), null);
            Assert.IsType<clsEmailSmtp>(varSmtp);
            clsReturn varReturn = await varSmtp.funcSendFileAsync("", varFilePath, "XML");
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());

            varChannel.Email_Protocol = "IMAP";
            intEmailType varImap = new clsEmailFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), new TaskAction(), null);
            clsMailInfo varMailInfo = null;
            for (int varTry = 0; varTry < 40 && varMailInfo == null; varTry++)
            {
                varReturn = await varImap.funcGetMailListAsync();
                Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
                varMailInfo = varReturn.GetObject<List<clsMailInfo>>("Object").FirstOrDefault(r => r.Email.Subject == "Fiscal.io - " + varChannel.Email_Subject);
                if (varMailInfo == null) await Task.Delay(250);
            }
            Assert.NotNull(varMailInfo);
            Assert.Equal(Path.GetFileName(varFilePath), Assert.Single(varMailInfo.Email.Attachments).FileName);

            varReturn = await varImap.funcMoveEmailAsync(varMailInfo, "Processados");
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            varReturn = await varImap.funcGetMailListAsync();
            Assert.DoesNotContain(varReturn.GetObject<List<clsMailInfo>>("Object"), r => r.Uid == varMailInfo.Uid);
            await varImap.funcCloseConnectionAsync();
            File.Delete(varFilePath);
        }
    }
}
