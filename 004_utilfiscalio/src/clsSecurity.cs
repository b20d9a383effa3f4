namespace util.fiscal.io
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// Criptografia simétrica (AES-256-CBC) das senhas guardadas, dos conteúdos de certificado e da
    /// string de conexão passada na linha de comando do serviço. A chave e o vetor vêm da frase do
    /// programa por PBKDF2 com sal fixo: o mesmo texto dá sempre o mesmo resultado, o que permite achar
    /// a string de conexão criptografada na linha de comando de um serviço instalado.
    /// </summary>
    public class clsSecurity
    {
        private const string consPassPhrase = "fiscal.io/clsSecurity";
        private static readonly byte[] _Salt = Encoding.ASCII.GetBytes("fiscal.io.salt.v1");
        private static byte[] _Key;
        private static byte[] _IV;

        private static Aes funcGetAes()
        {
            lock (_Salt) if (_Key == null)
            {
                using (var varDerive = new Rfc2898DeriveBytes(consPassPhrase, _Salt, 10000))
                {
                    _Key = varDerive.GetBytes(32);
                    _IV = varDerive.GetBytes(16);
                }
            }
            Aes varAes = Aes.Create();
            varAes.Key = _Key;
            varAes.IV = _IV;
            varAes.Mode = CipherMode.CBC;
            varAes.Padding = PaddingMode.PKCS7;
            return varAes;
        }

        private static byte[] funcTransform(byte[] pData, bool pEncrypt)
        {
            using (Aes varAes = funcGetAes())
            using (ICryptoTransform varTransform = pEncrypt ? varAes.CreateEncryptor() : varAes.CreateDecryptor())
            {
                return varTransform.TransformFinalBlock(pData, 0, pData.Length);
            }
        }

        /// <summary>
        /// Criptografa bytes e devolve em Base64 ("" para nulo)
        /// </summary>
        /// <param name="pData">Bytes</param>
        /// <param name="pCompress">true = compacta (GZip) antes de criptografar</param>
        public string funcEncryptBytesSymetric(byte[] pData, bool pCompress = false)
        {
            if (pData == null) return string.Empty;
            byte[] varData = pCompress ? Convert.FromBase64String(clsCompress.funcZipBytesToString(pData)) : pData;
            return Convert.ToBase64String(funcTransform(varData, true));
        }

        /// <summary>
        /// Criptografa um texto (UTF-8) e devolve em Base64 ("" para nulo/vazio)
        /// </summary>
        /// <param name="pText">Texto</param>
        /// <param name="pCompress">true = compacta (GZip) antes de criptografar</param>
        public string funcEncryptTextSymetric(string pText, bool pCompress = false)
        {
            if (string.IsNullOrEmpty(pText)) return string.Empty;
            return funcEncryptBytesSymetric(Encoding.UTF8.GetBytes(pText), pCompress);
        }

        /// <summary>
        /// Descriptografa em bytes o Base64 de funcEncryptBytesSymetric/funcEncryptTextSymetric (vazio para nulo/vazio)
        /// </summary>
        /// <param name="pBase64">Texto criptografado</param>
        /// <param name="pCompress">true = o conteúdo foi compactado antes de criptografar</param>
        private byte[] funcDecryptBytesSymetric(string pBase64, bool pCompress = false)
        {
            if (string.IsNullOrWhiteSpace(pBase64)) return new byte[0];
            byte[] varData = funcTransform(Convert.FromBase64String(pBase64.Trim()), false);
            return pCompress ? clsCompress.funcUnzipStringToBytes(Convert.ToBase64String(varData)) : varData;
        }

        /// <summary>
        /// Descriptografa em texto UTF-8 o Base64 de funcEncryptTextSymetric ("" para nulo/vazio)
        /// </summary>
        public string funcDecryptSymetric(string pBase64, bool pCompress = false)
        {
            return Encoding.UTF8.GetString(funcDecryptBytesSymetric(pBase64, pCompress));
        }
    }
}
