namespace util.fiscal.io
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Text;

    /// <summary>
    /// Compactação GZip em Base64, a forma em que a SEFAZ (docZip), a API e os binários guardados
    /// trocam XML, arquivos e bytes. Textos em UTF-8.
    /// </summary>
    public static class clsCompress
    {
        /// <summary>
        /// Compacta bytes em GZip e devolve em Base64 ("" para nulo)
        /// </summary>
        public static string funcZipBytesToString(byte[] pBytes)
        {
            if (pBytes == null) return string.Empty;
            using (var varOutput = new MemoryStream())
            {
                using (var varGzip = new GZipStream(varOutput, CompressionMode.Compress, true))
                {
                    varGzip.Write(pBytes, 0, pBytes.Length);
                }
                return Convert.ToBase64String(varOutput.ToArray());
            }
        }

        /// <summary>
        /// Compacta um texto (UTF-8) em GZip e devolve em Base64 ("" para nulo)
        /// </summary>
        public static string funcZipTextToString(string pText)
        {
            if (pText == null) return string.Empty;
            return funcZipBytesToString(Encoding.UTF8.GetBytes(pText));
        }

        /// <summary>
        /// Compacta o conteúdo de um arquivo em GZip e devolve em Base64
        /// </summary>
        public static string funcZipFileToString(string pFilePath)
        {
            return funcZipBytesToString(File.ReadAllBytes(pFilePath));
        }

        /// <summary>
        /// Descompacta um Base64 de GZip em bytes (vazio para nulo/vazio)
        /// </summary>
        public static byte[] funcUnzipStringToBytes(string pBase64)
        {
            if (string.IsNullOrWhiteSpace(pBase64)) return new byte[0];
            byte[] varZipped = Convert.FromBase64String(pBase64.Trim());
            using (var varInput = new MemoryStream(varZipped))
            using (var varGzip = new GZipStream(varInput, CompressionMode.Decompress))
            using (var varOutput = new MemoryStream())
            {
                varGzip.CopyTo(varOutput);
                return varOutput.ToArray();
            }
        }

        /// <summary>
        /// Descompacta um Base64 de GZip em texto UTF-8 ("" para nulo/vazio)
        /// </summary>
        public static string funcUnzipText(string pBase64)
        {
            byte[] varBytes = funcUnzipStringToBytes(pBase64);
            return varBytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(varBytes);
        }
    }
}
