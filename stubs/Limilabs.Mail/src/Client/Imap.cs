// Stand-in for Limilabs.Client.IMAP (Imap, FolderInfo, FolderStatus) of Limilabs Mail.dll, handed on
// to MailKit's ImapClient. UIDs are the IMAP UIDs of the selected folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;

namespace Limilabs.Client.IMAP
{
    public class Imap : ClientBase
    {
        private readonly ImapClient _Client = new ImapClient();
        private IMailFolder _Selected;

        public Imap() { funcInit(); }

        internal override MailService funcGetService() { return _Client; }
        internal override int DefaultPort { get { return 143; } }
        internal override int DefaultSSLPort { get { return 993; } }

        /// <summary>Logs in with the best method the server offers for a user name and password.</summary>
        public void UseBestLogin(string user, string password) { funcLogin(user, password); }

        /// <summary>Logs in with SASL XOAUTH2 and an OAuth 2.0 access token.</summary>
        public void LoginOAUTH2(string user, string accessToken) { funcLoginOAuth2(user, accessToken); }

        /// <summary>The selected folder, or null before any folder is selected.</summary>
        public FolderStatus CurrentFolder
        {
            get { return _Selected == null ? null : new FolderStatus(_Selected.FullName, _Selected.Count); }
        }

        /// <summary>Selects INBOX for reading and writing.</summary>
        public FolderStatus SelectInbox()
        {
            return funcRun(() =>
            {
                _Client.Inbox.Open(FolderAccess.ReadWrite);
                _Selected = _Client.Inbox;
                return new FolderStatus(_Selected.FullName, _Selected.Count);
            });
        }

        /// <summary>UIDs of all messages in the selected folder, oldest first.</summary>
        public List<long> GetAll()
        {
            return funcRun(() => funcGetSelected().Search(SearchQuery.All).Select(u => (long)u.Id).ToList());
        }

        /// <summary>The whole message (headers, body and attachments) as EML bytes.</summary>
        public byte[] GetMessageByUID(long uid)
        {
            return funcRun(() =>
            {
                using (MemoryStream varStream = new MemoryStream())
                {
                    funcGetSelected().GetMessage(new UniqueId((uint)uid)).WriteTo(varStream);
                    return varStream.ToArray();
                }
            });
        }

        /// <summary>Moves the message to the folder; returns its UID there when the server tells it.</summary>
        public long? MoveByUID(long uid, FolderInfo folder)
        {
            return funcRun(() =>
            {
                UniqueId? varNew = funcGetSelected().MoveTo(new UniqueId((uint)uid), _Client.GetFolder(folder.Name));
                return varNew.HasValue ? (long?)varNew.Value.Id : null;
            });
        }

        /// <summary>Copies the message to the folder; returns its UID there when the server tells it.</summary>
        public long? CopyByUID(long uid, FolderInfo folder)
        {
            return funcRun(() =>
            {
                UniqueId? varNew = funcGetSelected().CopyTo(new UniqueId((uint)uid), _Client.GetFolder(folder.Name));
                return varNew.HasValue ? (long?)varNew.Value.Id : null;
            });
        }

        /// <summary>Flags the message \Deleted and expunges it.</summary>
        public void DeleteMessageByUID(long uid)
        {
            funcRun(() =>
            {
                IMailFolder varFolder = funcGetSelected();
                UniqueId varUid = new UniqueId((uint)uid);
                varFolder.AddFlags(varUid, MessageFlags.Deleted, true);
                varFolder.Expunge(new[] { varUid });
            });
        }

        /// <summary>All folders of the personal namespace, at every level, by full name (for example "INBOX.Processados").</summary>
        public List<FolderInfo> GetFolders()
        {
            return funcRun(() =>
            {
                FolderNamespace varNamespace = _Client.PersonalNamespaces.FirstOrDefault() ?? new FolderNamespace('/', string.Empty);
                return _Client.GetFolders(varNamespace, false).Select(f => new FolderInfo(f.FullName)).ToList();
            });
        }

        /// <summary>
        /// Creates the folder by its full name: a name with the server's hierarchy separator
        /// ("Inbox.Processados") is created under its parent folder.
        /// </summary>
        public void CreateFolder(string name)
        {
            funcRun(() =>
            {
                FolderNamespace varNamespace = _Client.PersonalNamespaces.FirstOrDefault() ?? new FolderNamespace('/', string.Empty);
                int varLast = name.LastIndexOf(varNamespace.DirectorySeparator);
                IMailFolder varParent = varLast > 0
                    ? _Client.GetFolder(name.Substring(0, varLast))
                    : _Client.GetFolder(varNamespace);
                varParent.Create(varLast > 0 ? name.Substring(varLast + 1) : name, true);
            });
        }

        private IMailFolder funcGetSelected()
        {
            if (_Selected == null || !_Selected.IsOpen)
                throw new InvalidOperationException("No folder is selected.");
            return _Selected;
        }
    }

    public class FolderInfo
    {
        /// <summary>The full name of the folder, with the server's hierarchy separator.</summary>
        public string Name { get; }
        internal FolderInfo(string pName) { Name = pName; }
    }

    public class FolderStatus
    {
        public string Name { get; }
        public long MessageCount { get; }
        internal FolderStatus(string pName, long pCount) { Name = pName; MessageCount = pCount; }
    }
}
