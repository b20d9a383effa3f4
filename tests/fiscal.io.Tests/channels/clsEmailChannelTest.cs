/*
 * Exercises the e-mail channel against mail servers whose hosts, ports and credentials come from
 * clsTestServer.funcGet keys. Each channel gets a random Email_Subject, and mails are matched by
 * the subject "Fiscal.io - " plus that value, so other mail in the same box is ignored. One test
 * sends a file over SMTP, polls the IMAP list until the mail appears, checks the attachment name
 * and moves the mail out of INBOX. The other runs many sends at once, counts the mails that arrive
 * and deletes them in a finally block.
 */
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
        /// <summary>
        /// A channel on the test mailbox of the servers .ci/run starts, with a subject of its own.
        /// </summary>
        private static Channel funcGetChannel()
        {
            // The login user also serves as the mailbox name.
            string varUser = clsTestServer.funcGet("FISCALIO_TEST_MAIL_USER");
            return new Channel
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
        }

        [Fact]
        public async Task SmtpSendsTheFile_ImapListsAndMovesIt()
        {
            clsTestServer.funcUseTempProgram();
            Channel varChannel = funcGetChannel();
            // A random file name, so the attachment checked below can only come from this send.
            string varFilePath = Path.Combine(Path.GetTempPath(), "NFe" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(varFilePath, "<nfeProc><NFe/></nfeProc>");

            varChannel.Email_Protocol = "SMTP";
            // The factory picks the class from Email_Protocol; the same channel object is reused
            // with the protocol switched.
            intEmailType varSmtp = new clsEmailFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), new TaskAction(), null);
            Assert.IsType<clsEmailSmtp>(varSmtp);
            clsReturn varReturn = await varSmtp.funcSendFileAsync("", varFilePath, "XML");
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());

            varChannel.Email_Protocol = "IMAP";
            intEmailType varImap = new clsEmailFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), new TaskAction(), null);
            clsMailInfo varMailInfo = null;
            // Delivery is not immediate, so the list is polled up to 40 times, 250 ms apart, for
            // about 10 seconds.
            for (int varTry = 0; varTry < 40 && varMailInfo == null; varTry++)
            {
                varReturn = await varImap.funcGetMailListAsync();
                Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
                // The list comes back in the return's "Object" entry; the match is on the full
                // subject the sender builds.
                varMailInfo = varReturn.GetObject<List<clsMailInfo>>("Object").FirstOrDefault(r => r.Email.Subject == "Fiscal.io - " + varChannel.Email_Subject);
                if (varMailInfo == null) await Task.Delay(250);
            }
            Assert.NotNull(varMailInfo);
            Assert.Equal(Path.GetFileName(varFilePath), Assert.Single(varMailInfo.Email.Attachments).FileName);

            varReturn = await varImap.funcMoveEmailAsync(varMailInfo, "Processados");
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
            // After the move, listing again must no longer show the mail's UID.
            varReturn = await varImap.funcGetMailListAsync();
            Assert.DoesNotContain(varReturn.GetObject<List<clsMailInfo>>("Object"), r => r.Uid == varMailInfo.Uid);
            await varImap.funcCloseConnectionAsync();
            File.Delete(varFilePath);
        }

        /// <summary>
        /// The SAIDA tasks of a loop run at once (ParallelThreads 10) and every clsEmailSmtp shares one
        /// static client: sends at once on the open client end in time, without error, and each mail
        /// arrives once. The mails are deleted after, also when the test fails.
        /// </summary>
        [Fact]
        public async Task SmtpSendsOfParallelTasks_EndInTime_AndEachMailArrivesOnce()
        {
            clsTestServer.funcUseTempProgram();
            Channel varChannel = funcGetChannel();
            varChannel.Email_Protocol = "SMTP";
            // Each send attaches both sample files in one mail.
            List<string> varFileList = new List<string> { Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), Path.Combine(AppContext.BaseDirectory, "pdf", "data", "cteProc.xml") };
            // Every call builds a new factory and client, so the sharing under test is of the
            // static SMTP client only.
            Func<Task<clsReturn>> funcSend = () => new clsEmailFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), new TaskAction(), null).funcSendFileAsync("", varFileList, "XML, PDF");
            List<clsMailInfo> varMailList = new List<clsMailInfo>();
            try
            {
                // A first task leaves the shared client open; the nine tasks of each next loop find it.
                Assert.False((await funcSend()).HasError);
                // Three loops of nine sends, after the first single send.
                for (int varLoop = 0; varLoop < 3; varLoop++)
                {
                    // Task.Run puts the nine sends on pool threads so they overlap.
                    Task<clsReturn[]> varSends = Task.WhenAll(Enumerable.Range(0, 9).Select(r => Task.Run(funcSend)));
                    // WhenAny with a 30-second delay fails the test when the sends hang instead of
                    // waiting forever.
                    Assert.True(await Task.WhenAny(varSends, Task.Delay(30000)) == varSends, "the sends did not end within 30 s");
                    Assert.All(varSends.Result, r => Assert.False(r.HasError, r.funcGetAllMessageResult()));
                }
            }
            finally
            {
                varChannel.Email_Protocol = "IMAP";
                intEmailType varImap = new clsEmailFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService(), new TaskAction(), null);
                // 28 mails are expected: 1 first send plus 3 loops of 9. Polling stops at that
                // count or after 40 tries.
                for (int varTry = 0; varTry < 40 && varMailList.Count < 28; varTry++)
                {
                    await Task.Delay(250);
                    varMailList = (await varImap.funcGetMailListAsync()).GetObject<List<clsMailInfo>>("Object").Where(r => r.Email.Subject == "Fiscal.io - " + varChannel.Email_Subject).ToList();
                }
                // Every matched mail is deleted, also when a send assert failed above.
                foreach (clsMailInfo varMailInfo in varMailList) await varImap.funcDeleteEmailAsync(varMailInfo);
                await varImap.funcCloseConnectionAsync();
            }
            // Checked after cleanup, so the mails are gone whether or not the count matches.
            Assert.Equal(28, varMailList.Count);
        }
    }
}
