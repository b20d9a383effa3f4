using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Limilabs.Client.IMAP;
using Limilabs.Client.SMTP;
using Limilabs.Mail;
using Limilabs.Mail.Headers;
using Limilabs.Mail.MIME;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The Limilabs Mail stand-in against the real postfix/dovecot on 127.0.0.1, called the way
    /// clsEmailSmtp sends files and clsEmailImap lists, reads and moves mail (srv email classes do
    /// not compile yet in this session).
    /// </summary>
    public class MailStandInTest
    {
        [Fact]
        public void SmtpSendsAnAttachmentThatImapReadsAndMoves()
        {
            string varUser = clsTestServer.funcGet("FISCALIO_TEST_MAIL_USER");
            string varPassword = clsTestServer.funcGet("FISCALIO_TEST_MAIL_PASSWORD");
            string varSubject = "Fiscal.io - Arquivo XML " + Guid.NewGuid().ToString("N");
            string varFilePath = Path.Combine(Path.GetTempPath(), "NFe" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(varFilePath, "<nfeProc><NFe/></nfeProc>");

            // clsEmailSmtp: connect without SSL/TLS, log in, build the message and send it.
            Smtp varSmtp = new Smtp();
            varSmtp.Connect(clsTestServer.funcGet("FISCALIO_TEST_SMTP_HOST"), clsTestServer.funcGetPort("FISCALIO_TEST_SMTP_PORT"));
            varSmtp.UseBestLogin(varUser, varPassword);
            varSmtp.Configuration.AllowPartialSending = true;
            MailBuilder varMailBuilder = new MailBuilder();
            varMailBuilder.Subject = varSubject;
            varMailBuilder.Text = "Arquivo(s) enviado(s) pelo Fiscal.io Monitor.";
            varMailBuilder.AddAttachment(varFilePath);
            varMailBuilder.From.Add(new MailBox(varUser));
            varMailBuilder.To.Add(new MailBox(varUser));
            varSmtp.SendMessage(varMailBuilder.Create());
            varSmtp.Close();
            Assert.False(varSmtp.Connected);

            // clsEmailImap: select INBOX, read every message in full, find ours.
            Imap varImap = new Imap();
            varImap.Connect(clsTestServer.funcGet("FISCALIO_TEST_IMAP_HOST"), clsTestServer.funcGetPort("FISCALIO_TEST_IMAP_PORT"));
            varImap.UseBestLogin(varUser, varPassword);
            long varUid = 0;
            IMail varEmail = null;
            for (int varTry = 0; varTry < 40 && varEmail == null; varTry++)
            {
                varImap.SelectInbox();
                foreach (long varUidKey in varImap.GetAll())
                {
                    IMail varItem = new MailBuilder().CreateFromEml(varImap.GetMessageByUID(varUidKey));
                    if (varItem.Subject == varSubject) { varUid = varUidKey; varEmail = varItem; }
                }
                if (varEmail == null) Thread.Sleep(250);
            }
            Assert.NotNull(varEmail);
            MimeData varAttached = Assert.Single(varEmail.Attachments);
            Assert.Equal(Path.GetFileName(varFilePath), varAttached.FileName);
            Assert.Equal(new FileInfo(varFilePath).Length, varAttached.Size);
            Assert.Equal(File.ReadAllText(varFilePath), new StreamReader(varAttached.GetMemoryStream()).ReadToEnd());

            // clsAbsEmail.funcGetMailFolder / clsEmailImap.funcMoveEmailAsync: find or create the
            // folder, then move the message there out of INBOX.
            List<FolderInfo> varList = varImap.GetFolders();
            FolderInfo varFolderInfo = varList.FirstOrDefault(r => r.Name.Equals("Inbox.Processados", StringComparison.OrdinalIgnoreCase));
            if (varFolderInfo == null)
            {
                varImap.CreateFolder("Inbox.Processados");
                varFolderInfo = varImap.GetFolders().First(r => r.Name.Equals("Inbox.Processados", StringComparison.OrdinalIgnoreCase));
            }
            varImap.SelectInbox();
            varImap.MoveByUID(varUid, varFolderInfo);
            Assert.DoesNotContain(varUid, varImap.GetAll());
            varImap.Close();
            File.Delete(varFilePath);
        }
    }
}
