/*
 * Tests clsDFeNumService's access-key check digit and the srv.fiscal.io validators against an NF-e
 * that funcGetSignedNFe signs at run time with a newly made key. The validation test makes altered
 * copies of that one signed document with funcClone, so each case starts from the intact version.
 * It then reads the ERROR value, or XmlError for the digest check, from each validator.
 * clsXmlSamples supplies the unsigned content and reuses NFeKey in its CT-e and event samples.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using data.fiscal.io;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using srv.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.xml
{
    /// <summary>
    /// Access-key check digit and the legal-validity checks (protocol, signature, digest) on an
    /// NF-e signed here with a throwaway certificate, then tampered with.
    /// </summary>
    public class clsXmlValidatorTest
    {
        /// <summary>
        /// Signed by funcGetSignedNFe, listed in the CT-e sample and cancelled in the event sample.
        /// </summary>
        internal const string NFeKey = "35240112345678000195550010000012341000012340";

        [Fact]
        public void DocKey_CheckDigit()
        {
            var varSrv = new clsDFeNumService();
            Assert.True(varSrv.funcIsDigitOk(NFeKey));
            Assert.True(varSrv.funcIsDigitOk("35240112345678000195570010000000771000000774"));
            // wrong digit, and a key one digit short
            Assert.False(varSrv.funcIsDigitOk(NFeKey.Substring(0, 43) + "1"));
            // Substring(1) removes the first character and leaves 43, so the check has to fail on
            // length alone.
            Assert.False(varSrv.funcIsDigitOk(NFeKey.Substring(1)));
            // remainder 0 or 1 gives digit 0
            Assert.Equal(0, varSrv.funcGetDigit(NFeKey.Substring(0, 43)));
        }

        [Fact]
        public void Validators_SignedThenTampered()
        {
            XmlDocument varXml = funcGetSignedNFe(out string varDigest);
            // The validators receive both this Document and the XML; only the key and the model
            // are set here.
            var varDoc = new Document { Chave = NFeKey, Model = "55" };

            // signed, protocol present and its digVal equal to the signature's DigestValue
            Assert.Null(new clsCheckSignature().funcExecute(varDoc, varXml).GetValue("ERROR"));
            Assert.Null(new clsCheckProtocol().funcExecute(varDoc, varXml).GetValue("ERROR"));

            // protocol digVal of another content: 0090
            XmlDocument varOtherDig = funcClone(varXml);
            // digVal sits in protNFe, outside the signed infNFe, so the signature still verifies;
            // the expected code comes from comparing digVal with the signature's DigestValue.
            varOtherDig.GetElementsByTagName("digVal")[0].InnerText = "AAAA";
            Assert.Equal("0090", new clsCheckSignature().funcExecute(varDoc, varOtherDig).GetValue("ERROR"));

            // the stored digest disagrees with the XML's: 0090 on the document; equal: no error
            Assert.Equal("0090", new clsCheckDigestValue().funcCheckDigestValue(new Document { DigVal = "AAAA" }, varDigest).XmlError);
            Assert.True(string.IsNullOrEmpty(new clsCheckDigestValue().funcCheckDigestValue(new Document { DigVal = varDigest }, varDigest).XmlError));

            // a signed value changed: 0030
            XmlDocument varTampered = funcClone(varXml);
            // vNF lies inside the referenced infNFe, so the recomputed digest no longer matches
            // the signed one.
            varTampered.GetElementsByTagName("vNF")[0].InnerText = "999.00";
            Assert.Equal("0030", new clsCheckSignature().funcExecute(varDoc, varTampered).GetValue("ERROR"));

            // no signature: 0020; no protocol: 0010
            XmlDocument varUnsigned = funcClone(varXml);
            XmlNode varSignature = varUnsigned.GetElementsByTagName("Signature")[0];
            varSignature.ParentNode.RemoveChild(varSignature);
            Assert.Equal("0020", new clsCheckSignature().funcExecute(varDoc, varUnsigned).GetValue("ERROR"));
            // This runs on the copy whose Signature is already gone, so the protocol check is
            // expected to report 0010 even with both elements removed.
            XmlNode varProt = varUnsigned.GetElementsByTagName("protNFe")[0];
            varProt.ParentNode.RemoveChild(varProt);
            Assert.Equal("0010", new clsCheckProtocol().funcExecute(varDoc, varUnsigned).GetValue("ERROR"));
        }

        private static XmlDocument funcClone(XmlDocument pXml)
        {
            // Whitespace is kept so that re-parsing reproduces the same nodes the C14N digest was
            // computed over.
            var varXml = new XmlDocument { PreserveWhitespace = true };
            varXml.LoadXml(pXml.OuterXml);
            return varXml;
        }

        /// <summary>
        /// An nfeProc whose infNFe is signed (enveloped, C14N) with a self-signed certificate made
        /// with BouncyCastle (Mono has no CertificateRequest), and whose protNFe carries the digest.
        /// </summary>
        internal static XmlDocument funcGetSignedNFe(out string pDigest)
        {
            var varGen = new RsaKeyPairGenerator();
            // A new 2048-bit RSA key is made on every call; nothing is stored between runs.
            varGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair varKeys = varGen.GenerateKeyPair();
            var varCertGen = new X509V3CertificateGenerator();
            var varName = new X509Name("CN=EMITENTE TESTE LTDA:12345678000195");
            varCertGen.SetSerialNumber(BigInteger.One);
            varCertGen.SetIssuerDN(varName);
            varCertGen.SetSubjectDN(varName);
            // The validity window runs from one day before now to one day after, so the
            // certificate is current whenever the test runs.
            varCertGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            varCertGen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            varCertGen.SetPublicKey(varKeys.Public);
            // The DER bytes give an X509Certificate2 with only the public key; the private key
            // reaches SignedXml separately through DotNetUtilities.ToRSA.
            var varCert = new X509Certificate2(varCertGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", varKeys.Private)).GetEncoded());

            var varXml = new XmlDocument { PreserveWhitespace = true };
            // digVal is rewritten after signing; protNFe is outside the referenced infNFe, so that
            // later write does not change the digest.
            varXml.LoadXml(clsXmlSamples.NFeProc(NFeKey, "{PROT}"));
            var varSigned = new SignedXml(varXml) { SigningKey = DotNetUtilities.ToRSA((RsaPrivateCrtKeyParameters)varKeys.Private) };
            // "#NFe" plus the key matches the infNFe Id attribute that NFeProc writes, which is
            // how SignedXml finds the element to digest.
            var varReference = new Reference("#NFe" + NFeKey);
            varReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            varReference.AddTransform(new XmlDsigC14NTransform());
            varSigned.AddReference(varReference);
            var varKeyInfo = new KeyInfo();
            varKeyInfo.AddClause(new KeyInfoX509Data(varCert));
            varSigned.KeyInfo = varKeyInfo;
            varSigned.ComputeSignature();
            // ImportNode is needed because GetXml returns an element owned by a different
            // XmlDocument; the Signature becomes the last child of NFe, after infNFe.
            varXml.GetElementsByTagName("NFe")[0].AppendChild(varXml.ImportNode(varSigned.GetXml(), true));

            // The DigestValue is copied into digVal, so the protocol and the signature agree, as
            // the first asserts in Validators_SignedThenTampered expect.
            pDigest = varXml.GetElementsByTagName("DigestValue")[0].InnerText;
            varXml.GetElementsByTagName("digVal")[0].InnerText = pDigest;
            return varXml;
        }
    }
}
