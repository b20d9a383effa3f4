// Stand-in for Limilabs.Mail.Headers (MailAddress, MailBox) of Limilabs Mail.dll: an address of a
// message, turned into MimeKit's MailboxAddress when the message is built.
using MimeKit;

namespace Limilabs.Mail.Headers
{
    public abstract class MailAddress
    {
        internal abstract InternetAddress funcToMimeKit();
    }

    public class MailBox : MailAddress
    {
        internal string Address;

        public MailBox(string address) { Address = address; }

        internal override InternetAddress funcToMimeKit() { return MailboxAddress.Parse(Address); }
    }
}
