// Stand-in for Limilabs.Client.POP3.Pop3 of Limilabs Mail.dll, handed on to MailKit's Pop3Client.
// UIDs are the server's UIDL strings.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Pop3;

namespace Limilabs.Client.POP3
{
    public class Pop3 : ClientBase
    {
        private readonly Pop3Client _Client = new Pop3Client();

        public Pop3() { funcInit(); }

        internal override MailService funcGetService() { return _Client; }
        internal override int DefaultPort { get { return 110; } }
        internal override int DefaultSSLPort { get { return 995; } }

        /// <summary>Logs in with the user name and password.</summary>
        public void Login(string user, string password) { funcLogin(user, password); }

        /// <summary>UIDs (UIDL) of all messages in the mailbox.</summary>
        public List<string> GetAll()
        {
            return funcRun(() => _Client.GetMessageUids().ToList());
        }

        /// <summary>The whole message as EML bytes, as the server keeps it.</summary>
        public byte[] GetMessageByUID(string uid)
        {
            return funcRun(() =>
            {
                using (Stream varStream = _Client.GetStream(funcGetIndex(uid)))
                using (MemoryStream varCopy = new MemoryStream())
                {
                    varStream.CopyTo(varCopy);
                    return varCopy.ToArray();
                }
            });
        }

        /// <summary>Marks the message for deletion; the server deletes it when Close logs out.</summary>
        public void DeleteMessageByUID(string uid)
        {
            funcRun(() => _Client.DeleteMessage(funcGetIndex(uid)));
        }

        private int funcGetIndex(string pUid)
        {
            int varIndex = _Client.GetMessageUids().IndexOf(pUid);
            if (varIndex < 0) throw new ServerException("No message with UID " + pUid + ".", null);
            return varIndex;
        }
    }
}
