/*
 * Sends the sample XML from an SMTP sender channel to the mailbox of its own user, then turns the
 * same channel object into a POP3 receiver and runs the receive until the document is stored. A
 * unique subject is set on the channel, and the receive action is DELE. Delivery to the mailbox
 * takes time, so the receive is retried in a loop with a pause between runs.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// E-mail channels against postfix/dovecot on 127.0.0.1: the SMTP sender mails the document's XML
    /// as an attachment to a mailbox of its own, the POP3 receiver reads that mailbox and saves the
    /// document.
    /// </summary>
    [Collection("datadocs-program-dba")]
    public class clsPop3ChannelTest
    {
        /// <summary>
        /// The file name given to the sample XML and the key the stored document is looked up by.
        /// </summary>
        private const string _Key = "35240112345678000195550010000012341000012345";

        [Fact]
        public async Task SmtpSenderMailsTheXml_Pop3ReceiverStoresIt()
        {
            string varWork = clsTestServer.funcUseTempProgram();
            await new clsDataFilial().funcInsertAsync(new FilialView { CNPJ = "98765432000110", Nome = "DESTINATARIO TESTE SA" });
            string varXml = Path.Combine(varWork, _Key + ".xml");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "pdf", "data", "nfeProc.xml"), varXml);
            // This user is both the login and the target mailbox, so the sender mails to the same
            // mailbox the receiver reads.
            string varUser = clsTestServer.funcGet("FISCALIO_TEST_POP3_USER");
            Channel varChannel = new Channel
            {
                ID = Guid.NewGuid().ToString("N"), Proposal = "SENDER", TypeInt = "EMAIL", Email_Protocol = "SMTP",
                Email_ServerOut = clsTestServer.funcGet("FISCALIO_TEST_SMTP_HOST"), Email_PortOut = clsTestServer.funcGet("FISCALIO_TEST_SMTP_PORT"),
                Email_ServerIn = clsTestServer.funcGet("FISCALIO_TEST_SMTP_HOST"), Email_PortIn = clsTestServer.funcGet("FISCALIO_TEST_POP3_PORT"),
                Email_UserId = varUser, Email_Password = clsTestServer.funcGet("FISCALIO_TEST_MAIL_PASSWORD"), Email_MailBox = varUser,
                Email_Subject = Guid.NewGuid().ToString("N"), Email_ActionIn = "DELE", DocOutFisXmlFile = "X", ForAllCompanies = "X", DocIn = "X", NFeDoc = "X",
            };
            clsReturn varReturn = await new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService()).funcExecuteAsync(new TaskAction { Filial = "" }, varXml);
            Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());

            // The same channel object is reused, so the receiver logs in with the sender's
            // credentials and reads its mailbox.
            varChannel.Proposal = "RECEIV";
            varChannel.Email_Protocol = "POP3";
            intInterfaceType varReceive = new clsInterfaceFactory().funcGetClass(new Configuration(), varChannel, new clsTraceService());
            Assert.IsType<clsReceiverByEmail>(varReceive);
            // Without storage space nothing would be saved; the flag is reset in finally because
            // it is process-wide.
            clsFunction.HasStorageSpace = true;
            try
            {
                // At most 40 runs, 250 ms apart, which is about 10 seconds plus the run time; the
                // loop stops as soon as the document is found.
                for (int varTry = 0; varTry < 40 && await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key) == null; varTry++)
                {
                    varReturn = await varReceive.funcExecuteAsync(new TaskAction { DocType = "EMAIL-ENTRADA", Filial = "" }, "");
                    // Each run must finish without error even before the mail arrives.
                    Assert.False(varReturn.HasError, varReturn.funcGetAllMessageResult());
                    await Task.Delay(250);
                }
            }
            finally
            {
                clsFunction.HasStorageSpace = false;
            }
            // Fails if no run stored the document within the tries.
            Assert.NotNull(await new clsDataDoc().funcGetItemByKeyAsync("98765432000110", _Key));
        }
    }
}
