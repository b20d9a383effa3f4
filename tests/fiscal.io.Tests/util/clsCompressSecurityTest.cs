/*
 * Round-trip tests for clsCompress, on text and on bytes including 0 and 255. Also tests
 * clsSecurity's symmetric encryption, which must hide the plain text, give equal ciphertext from a
 * new instance, and decrypt back, with or without the compression flag.
 */
using System.Text;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class clsCompressSecurityTest
    {
        /// <summary>
        /// The sample holds non-ASCII letters and a raw ampersand, so a round-trip must keep the
        /// text exactly.
        /// </summary>
        private const string consXml = "<nfeProc versao=\"4.00\"><NFe><infNFe Id=\"NFe35\"><xNome>Ação & Cia</xNome></infNFe></NFe></nfeProc>";

        [Fact]
        public void Compress_RoundTripsTextAndBytes()
        {
            string varZipped = clsCompress.funcZipTextToString(consXml);
            Assert.NotEqual(consXml, varZipped);
            Assert.Equal(consXml, clsCompress.funcUnzipText(varZipped));

            byte[] varBytes = { 0, 1, 2, 250, 255 };
            Assert.Equal(varBytes, clsCompress.funcUnzipStringToBytes(clsCompress.funcZipBytesToString(varBytes)));
        }

        [Fact]
        public void Security_RoundTripsAndGivesTheSameTextEachTime()
        {
            var varSecurity = new clsSecurity();
            string varConStr = "Data Source=/var/lib/fiscal.io/fiscal.sqlite;Version=3;";

            string varCrypt = varSecurity.funcEncryptTextSymetric(varConStr, false);
            Assert.DoesNotContain("sqlite", varCrypt);
            // Equal output from a second instance shows the encryption gives the same ciphertext
            // for the same input.
            Assert.Equal(varCrypt, new clsSecurity().funcEncryptTextSymetric(varConStr, false));
            Assert.Equal(varConStr, varSecurity.funcDecryptSymetric(varCrypt, false));

            // The true flag is passed to both encrypt and decrypt.
            string varCryptZip = varSecurity.funcEncryptBytesSymetric(Encoding.UTF8.GetBytes(consXml), true);
            Assert.Equal(consXml, varSecurity.funcDecryptSymetric(varCryptZip, true));
        }
    }
}
