/*
 * Checks that the issuer named by a fiscal document holds the certificate embedded in its XML
 * signature. The issuer identifier comes from the access key, or from EmitID when the key yields
 * nothing; the certificate identifier is its CNPJ, or else its CPF. The first failed step adds one
 * "ERROR" value with a code from clsAbsValidator and returns. An exception instead becomes an
 * E/9999 message tagged CERTIFICATE, with no ERROR value.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCheckIssuerSign : clsAbsValidator, intValidator
    {
        #region METHODS

        public util.fiscal.io.clsReturn funcExecute(data.fiscal.io.Document pclsDocument, XmlDocument pXmlDoc)
        {
            util.fiscal.io.clsReturn rReturn = new util.fiscal.io.clsReturn();
            try
            {
                // NFSe documents get back an empty result with neither values nor messages.
                if (clsFunction.funcIsNFSe(pclsDocument.Model))
                {
                    return rReturn;
                }

                string sEmitStr = string.Empty;
                // A key that clsFunction.funcGetDFeIdent cannot parse is treated like one with no
                // identifier, so the check falls back to EmitID instead of stopping.
                try
                {
                    sEmitStr = clsFunction.funcGetDFeIdent(pclsDocument.Chave);
                }
                catch
                {
                    sEmitStr = string.Empty;
                }

                if (clsFunction.IsEmpty(sEmitStr))
                {
                    sEmitStr = pclsDocument.EmitID;
                }

                sEmitStr = clsFunction.SemFormat(sEmitStr);

                // The certificate is the text of the X509Certificate element under X509Data;
                // without it the result is code "0050".
                string pCertificateStr = _clsHelper.Get(pXmlDoc, "X509Data", "X509Certificate", clsXmlHelper.enReturn.Value);
                if (clsFunction.IsEmpty(pCertificateStr))
                {
                    string verrorCode = funcGetCode(enErrorType.XML_WITHOUT_CERTIFICATE);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode));
                    return rReturn;
                }

                var varclsCert = new clsBaseAssinatura();
                // The certificate text is passed to X509Certificate2 as ASCII bytes; text it
                // cannot parse throws CryptographicException, which the catch below handles.
                var varX509Cert = new X509Certificate2(Encoding.ASCII.GetBytes(pCertificateStr));
                varclsCert.funcGetData(varX509Cert);
                if (varclsCert == null)
                {
                    string verrorCode = funcGetCode(enErrorType.CERTIFICATE_NOT_READABLE);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode));
                    return rReturn;
                }

                string sCertIdent = varclsCert.ECNPJ;
                if (clsFunction.IsEmpty(sCertIdent))
                {
                    sCertIdent = varclsCert.ECPF;
                }

                if (clsFunction.IsEmpty(sCertIdent))
                {
                    string verrorCode = funcGetCode(enErrorType.CERTIFICATE_WITHOUT_IDNT);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode));
                    return rReturn;
                }

                // Both identifiers have now been through clsFunction.SemFormat, so they are
                // compared in the same form.
                sCertIdent = clsFunction.SemFormat(sCertIdent);
                // With a CNPJ certificate, each side longer than 11 characters is cut to its first
                // seven, so identifiers that share those seven characters match. With a CPF, three
                // zeros are prefixed, so an 11-digit CPF becomes 14 characters that must equal the
                // issuer string exactly.
                if (!clsFunction.IsEmpty(varclsCert.ECNPJ))
                {
                    if (sEmitStr.Length > 11)
                    {
                        sEmitStr = sEmitStr.Substring(0, 7);
                    }

                    if (sCertIdent.Length > 11)
                    {
                        sCertIdent = sCertIdent.Substring(0, 7);
                    }
                }
                else
                {
                    sCertIdent = "000" + sCertIdent;
                }

                var varError = false;
                // Any difference left after this normalising gives code "0080".
                if (!sEmitStr.Equals(sCertIdent))
                {
                    varError = true;
                }
                else
                {
                    varError = false;
                }

                if (varError)
                {
                    string verrorCode = funcGetCode(enErrorType.ISSUER_NOTEQUAL_XMLCERT);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode));
                    return rReturn;
                }
            }
            catch (CryptographicException ex2)
            {
                rReturn.AddMessage(new clsMessage("E", "9999", ex2.Message, ex2, "CERTIFICATE"));
            }
            catch (InvalidOperationException ex3)
            {
                rReturn.AddMessage(new clsMessage("E", "9999", ex3.Message, ex3, "CERTIFICATE"));
            }
            catch (Exception ex)
            {
                rReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex, "CERTIFICATE"));
            }
            return rReturn;
        }

        #endregion METHODS
    }
}
