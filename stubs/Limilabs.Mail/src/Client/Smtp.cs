// Stand-in for Limilabs.Client.SMTP (Smtp and its Configuration) of Limilabs Mail.dll, handed on to
// MailKit's SmtpClient.
using Limilabs.Mail;
using MailKit;
using MailKit.Net.Smtp;
using MimeKit;

namespace Limilabs.Client.SMTP
{
    public class Smtp : ClientBase
    {
        private readonly clsSmtpClient _Client;

        public SmtpConfiguration Configuration { get; } = new SmtpConfiguration();

        public Smtp()
        {
            _Client = new clsSmtpClient(this);
            funcInit();
        }

        internal override MailService funcGetService() { return _Client; }
        internal override int DefaultPort { get { return 25; } }
        internal override int DefaultSSLPort { get { return 465; } }

        /// <summary>Logs in with the best method the server offers for a user name and password.</summary>
        public void UseBestLogin(string user, string password) { funcLogin(user, password); }

        /// <summary>Logs in with SASL XOAUTH2 and an OAuth 2.0 access token.</summary>
        public void LoginOAUTH2(string user, string accessToken) { funcLoginOAuth2(user, accessToken); }

        /// <summary>
        /// Sends the message to its To, Cc and Bcc recipients. A recipient the server refuses
        /// stops the sending unless Configuration.AllowPartialSending is set; with it the others
        /// still get the message, and it fails only when the server takes none.
        /// </summary>
        public void SendMessage(IMail mail)
        {
            funcRun(() => _Client.Send(((clsMailMessage)mail).Message));
        }

        private class clsSmtpClient : SmtpClient
        {
            private readonly Smtp _Owner;
            internal clsSmtpClient(Smtp pOwner) { _Owner = pOwner; }

            protected override void OnRecipientNotAccepted(MimeMessage message, MailboxAddress mailbox, SmtpResponse response)
            {
                if (!_Owner.Configuration.AllowPartialSending)
                    base.OnRecipientNotAccepted(message, mailbox, response);
            }
        }
    }

    public class SmtpConfiguration
    {
        public bool AllowPartialSending { get; set; }
    }
}
