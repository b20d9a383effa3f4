// Stand-in for Limilabs.Mail.MIME.MimeData of Limilabs Mail.dll: one attachment, its file name and
// decoded content.
using System.IO;

namespace Limilabs.Mail.MIME
{
    public class MimeData
    {
        private readonly byte[] _Data;

        public string FileName { get; }

        /// <summary>Size of the decoded content, in bytes.</summary>
        public int Size { get { return _Data.Length; } }

        internal MimeData(string pFileName, byte[] pData)
        {
            FileName = pFileName;
            _Data = pData ?? new byte[0];
        }

        /// <summary>A new stream over the decoded content, at its start.</summary>
        public MemoryStream GetMemoryStream() { return new MemoryStream(_Data, false); }

        internal byte[] funcGetBytes() { return _Data; }
    }
}
