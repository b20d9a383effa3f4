// Stand-in for Limilabs.Mail (IMail, MailBuilder) of Limilabs Mail.dll: a message is a MimeKit
// MimeMessage.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Limilabs.Mail.Headers;
using Limilabs.Mail.MIME;
using MimeKit;

namespace Limilabs.Mail
{
    public interface IMail
    {
        string Subject { get; }

        /// <summary>Every part that carries a file: attachments and inline parts with a file name.</summary>
        IList<MimeData> Attachments { get; }
    }

    internal class clsMailMessage : IMail
    {
        internal MimeMessage Message;
        private List<MimeData> _Attachments;

        internal clsMailMessage(MimeMessage pMessage) { Message = pMessage; }

        public string Subject { get { return Message.Subject; } }

        public IList<MimeData> Attachments
        {
            get
            {
                if (_Attachments == null)
                {
                    _Attachments = new List<MimeData>();
                    foreach (MimeEntity varEntity in Message.BodyParts)
                    {
                        MimePart varPart = varEntity as MimePart;
                        if (varPart != null && (varPart.IsAttachment || varPart.FileName != null))
                        {
                            using (MemoryStream varStream = new MemoryStream())
                            {
                                varPart.Content?.DecodeTo(varStream);
                                _Attachments.Add(new MimeData(varPart.FileName, varStream.ToArray()));
                            }
                        }
                        MessagePart varMessagePart = varEntity as MessagePart;
                        if (varMessagePart != null && varMessagePart.Message != null)
                        {
                            using (MemoryStream varStream = new MemoryStream())
                            {
                                varMessagePart.Message.WriteTo(varStream);
                                string varName = varMessagePart.ContentDisposition?.FileName ?? (varMessagePart.Message.Subject + ".eml");
                                _Attachments.Add(new MimeData(varName, varStream.ToArray()));
                            }
                        }
                    }
                }
                return _Attachments;
            }
        }
    }

    public class MailBuilder
    {
        public string Subject { get; set; }

        /// <summary>The plain-text body.</summary>
        public string Text { get; set; }

        public IList<MailBox> From { get; } = new List<MailBox>();
        public IList<MailAddress> To { get; } = new List<MailAddress>();

        /// <summary>Adds the file as an attachment; the file is read now, so a missing file throws here.</summary>
        public MimeData AddAttachment(string path)
        {
            MimeData varData = new MimeData(Path.GetFileName(path), File.ReadAllBytes(path));
            _Data.Add(varData);
            return varData;
        }

        private readonly List<MimeData> _Data = new List<MimeData>();

        /// <summary>Builds the message: sender, recipients, subject, date, message id, text body and attachments.</summary>
        public IMail Create()
        {
            MimeMessage varMessage = new MimeMessage();
            foreach (MailBox varBox in From) varMessage.From.Add(varBox.funcToMimeKit());
            foreach (MailAddress varAddress in To) varMessage.To.Add(varAddress.funcToMimeKit());
            varMessage.Subject = Subject ?? string.Empty;
            varMessage.Date = DateTimeOffset.Now;
            varMessage.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();

            BodyBuilder varBody = new BodyBuilder { TextBody = Text ?? string.Empty };
            foreach (MimeData varData in _Data)
            {
                varBody.Attachments.Add(varData.FileName, varData.funcGetBytes());
            }
            varMessage.Body = varBody.ToMessageBody();
            return new clsMailMessage(varMessage);
        }

        /// <summary>Parses a whole message (EML bytes).</summary>
        public IMail CreateFromEml(byte[] eml)
        {
            return new clsMailMessage(MimeMessage.Load(new MemoryStream(eml)));
        }
    }
}
