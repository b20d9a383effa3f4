/*
 * Verifies the XML digital signature of a fiscal document and, for models other than NFSe, checks
 * that the signed digest matches the one in the authorisation protocol. It copies the element
 * holding the first Signature into a whitespace-preserving document. The signature passes when any
 * embedded X509 certificate validates any Signature found there; otherwise it records "0020" or
 * "0030". The digest comparison then records "0090" on a mismatch, and each failure adds one ERROR
 * value and returns at once.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCheckSignature : clsAbsValidator, intValidator
    {
        #region METHODS

        public util.fiscal.io.clsReturn funcExecute(data.fiscal.io.Document pclsDocument, XmlDocument pXmlDoc)
        {
            util.fiscal.io.clsReturn rReturn = new util.fiscal.io.clsReturn();
            try
            {
                var varIsError = false;
                // Models for which clsFunction.funcGetDocType returns nothing are skipped with an
                // empty result.
                if (clsFunction.IsEmpty(clsFunction.funcGetDocType(pclsDocument.Model, true)))
                {
                    return rReturn;
                }

                // Signature elements are found anywhere in the document by tag name; if there are
                // none, the result is code "0020".
                XmlNodeList varSignatureList = pXmlDoc.GetElementsByTagName("Signature");
                if (varSignatureList == null)
                {
                    varIsError = true;
                }
                else if (varSignatureList.Count == 0)
                {
                    varIsError = true;
                }

                if (varIsError)
                {
                    string verrorCode2 = funcGetCode(enErrorType.XML_WITHOUT_SIGNATURE);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode2));
                    return rReturn;
                }

                // Whitespace must be kept because the signed content is digested as written, and
                // reformatting it would change the digest and fail verification. Only the parent
                // of the first Signature is loaded, so references are resolved within that
                // element.
                var varXmlDoc = new System.Xml.XmlDocument
                {
                    PreserveWhitespace = true
                };
                varXmlDoc.LoadXml(varSignatureList.Item(0).ParentNode.OuterXml);
                varSignatureList = varXmlDoc.GetElementsByTagName("Signature");
                if (varSignatureList == null)
                {
                    varIsError = true;
                }
                else if (varSignatureList.Count == 0)
                {
                    varIsError = true;
                }

                if (varIsError)
                {
                    string verrorCode2 = funcGetCode(enErrorType.XML_WITHOUT_SIGNATURE);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode2));
                    return rReturn;
                }

                bool varValid = false;
                // Only one signature has to verify: the loops stop at the first certificate for
                // which CheckSignature succeeds. A signature whose KeyInfo holds no X509
                // certificate leaves varValid false.
                foreach (XmlNode varItem in varSignatureList)
                {
                    var varSignedXml = new SignedXml(varXmlDoc);
                    var varSignedElement = (XmlElement)varItem;
                    try
                    {
                        // If SignedXml cannot parse a Signature element, the check ends with both
                        // the exception message and code "0030".
                        varSignedXml.LoadXml(varSignedElement);
                    }
                    catch (Exception ex)
                    {
                        rReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex, "CERTIFICATE"));
                        string verrorCode2 = funcGetCode(enErrorType.XML_DISAGREE_SIGNATURE);
                        rReturn.AddValue(new clsValue("ERROR", verrorCode2));
                        return rReturn;
                    }

                    var varKeyInfoEnumerator = varSignedXml.KeyInfo.GetEnumerator();
                    while (varKeyInfoEnumerator.MoveNext())
                    {
                        var varKeyInfoX509Data = varKeyInfoEnumerator.Current as KeyInfoX509Data;
                        if (varKeyInfoX509Data != null)
                        {
                            if (varKeyInfoX509Data.Certificates.Count > 0)
                            {
                                foreach (X509Certificate2 varX509 in varKeyInfoX509Data.Certificates)
                                {
                                    // Passing true checks the signature value and references
                                    // against the certificate's key only, without validating the
                                    // certificate or its chain.
                                    varValid = varSignedXml.CheckSignature(varX509, true);
                                    if (varValid)
                                    {
                                        break;
                                    }
                                }

                                if (varValid)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (varValid)
                    {
                        break;
                    }
                }

                if (!varValid)
                {
                    string verrorCode3 = funcGetCode(clsAbsValidator.enErrorType.XML_DISAGREE_SIGNATURE);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode3));
                    return rReturn;
                }

                // NFSe documents stop here, so the digest comparison below applies only to other
                // models.
                if (clsFunction.funcIsNFSe(pclsDocument.Model))
                {
                    return rReturn;
                }

                // Missing values become empty strings. A document with neither digVal nor
                // DigestValue therefore passes, while one with only a DigestValue gets code
                // "0090". DigestValue is read through _clsHelper with an empty parent name.
                string sProtDig = _clsHelper.Get(pXmlDoc, "infProt", "digVal", clsXmlHelper.enReturn.Value);
                if (clsFunction.IsEmpty(sProtDig))
                {
                    sProtDig = string.Empty;
                }

                string sDigVal = _clsHelper.Get(pXmlDoc, "", "DigestValue", clsXmlHelper.enReturn.Value);
                if (clsFunction.IsEmpty(sDigVal))
                {
                    sDigVal = string.Empty;
                }

                if (!sProtDig.Equals(sDigVal))
                {
                    string verrorCode3 = funcGetCode(clsAbsValidator.enErrorType.DIGVAL_NOT_EQUAL_GOVXML);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode3));
                    return rReturn;
                }
            }
            catch (Exception ex)
            {
                // When clsFunction.IsAdmin is set, the exception propagates unchanged; otherwise
                // it becomes an E/9999 message tagged CERTIFICATE.
                if (clsFunction.IsAdmin)
                {
                    throw;
                }

                rReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex, "CERTIFICATE"));
            }
            return rReturn;
        }

        #endregion METHODS
    }
}
