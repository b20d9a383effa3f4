/*
 * Base for the document validators: it maps each validation failure to a four-digit code string,
 * gives the same codes as a quoted list for SQL, and turns a stored code back into a Portuguese
 * status text. Derived checks call funcGetCode to record an error, so the enum, funcGetCode,
 * funcGetSqlInList and the description chain must all list the same nine codes. The shared
 * _clsHelper reads elements from the XML being validated.
 */
using System;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public abstract class clsAbsValidator
    {
        #region ATTRIBUTES

        /// <summary>
        /// Each validator instance creates its own helper; derived checks use it to fetch a child
        /// element's value by parent and child tag name.
        /// </summary>
        protected clsXmlHelper _clsHelper = new clsXmlHelper();

        /// <summary>
        /// Each member's number is the numeric part of its code: XML_WITHOUT_CERTIFICATE is 50, and
        /// funcGetCode turns it into "0050".
        /// </summary>
        public enum enErrorType
        {
            XML_WITHOUT_PROTOCOL = 10,
            XML_WITHOUT_SIGNATURE = 20,
            XML_DISAGREE_SIGNATURE = 30,
            XML_WITHOUT_ISSUERTAG = 40,
            XML_WITHOUT_CERTIFICATE = 50,
            CERTIFICATE_NOT_READABLE = 60,
            CERTIFICATE_WITHOUT_IDNT = 70,
            ISSUER_NOTEQUAL_XMLCERT = 80,
            DIGVAL_NOT_EQUAL_GOVXML = 90,
        }

        #endregion ATTRIBUTES

        #region FUNTIONS

        /// <summary>
        /// Compares the value with every member in turn, so a value outside the nine members, for
        /// example a cast (enErrorType)15, matches nothing and returns an empty string.
        /// </summary>
        public string funcGetCode(enErrorType pErrorType)
        {
            string varCodModel = string.Empty;
            if (pErrorType.Equals(enErrorType.XML_WITHOUT_PROTOCOL))
            {
                varCodModel = "0010";
            }

            if (pErrorType.Equals(enErrorType.XML_WITHOUT_SIGNATURE))
            {
                varCodModel = "0020";
            }

            if (pErrorType.Equals(enErrorType.XML_DISAGREE_SIGNATURE))
            {
                varCodModel = "0030";
            }

            if (pErrorType.Equals(enErrorType.XML_WITHOUT_ISSUERTAG))
            {
                varCodModel = "0040";
            }

            if (pErrorType.Equals(enErrorType.XML_WITHOUT_CERTIFICATE))
            {
                varCodModel = "0050";
            }

            if (pErrorType.Equals(enErrorType.CERTIFICATE_NOT_READABLE))
            {
                varCodModel = "0060";
            }

            if (pErrorType.Equals(enErrorType.CERTIFICATE_WITHOUT_IDNT))
            {
                varCodModel = "0070";
            }

            if (pErrorType.Equals(enErrorType.ISSUER_NOTEQUAL_XMLCERT))
            {
                varCodModel = "0080";
            }

            if (pErrorType.Equals(enErrorType.DIGVAL_NOT_EQUAL_GOVXML))
            {
                varCodModel = "0090";
            }
            return varCodModel;

        }

        /// <summary>
        /// Gives the same nine codes, each single-quoted, comma-separated and padded with spaces,
        /// ready to go between the parentheses of an SQL IN clause. A code added to funcGetCode
        /// must be added here too.
        /// </summary>
        public string funcGetSqlInList()
        {
            return " '0010', '0020', '0030', '0040', '0050', '0060', '0070', '0080', '0090' ";
        }

        /// <summary>
        /// Copies the three fields that the description depends on into a new Document. The
        /// normalising writes in the Document overload then change the copy and not the item.
        /// </summary>
        public string funcGetDesc(DocDocItem pclsDocItem)
        {
            Document varclsDoc = new Document();
            varclsDoc.HasXml = pclsDocItem.HasXml;
            varclsDoc.XmlError = pclsDocItem.XmlError;
            varclsDoc.FisIoApi = pclsDocItem.FisIoApi;
            return funcGetDesc(varclsDoc);
        }

        /// <summary>
        /// The order of checks decides the text. No HasXml gives an empty result, an empty XmlError
        /// means the XML is legally valid, and a non-empty FisIoApi gives the economic warning
        /// whatever the code. Only after these is XmlError matched. Example: XmlError "0020" with
        /// FisIoApi empty gives the missing-signature alert; with FisIoApi set, it gives the
        /// economic warning.
        /// </summary>
        public string funcGetDesc(Document pclsDoc)
        {
            if (pclsDoc == null)
            {
                return string.Empty;
            }

            // Both fields go through clsFunction.funcGetValue with an empty default and are
            // written back onto the given document before the checks below read them.
            pclsDoc.XmlError = clsFunction.funcGetValue(pclsDoc.XmlError, "");
            pclsDoc.FisIoApi = clsFunction.funcGetValue(pclsDoc.FisIoApi, "");

            var varReturn = string.Empty;
            if (clsFunction.IsEmpty(pclsDoc.HasXml))
            {
                varReturn = string.Empty;
            }
            else if (clsFunction.IsEmpty(pclsDoc.XmlError))
            {
                varReturn = "Ótimo! Xml com validade jurídica";
            }
            else if (!clsFunction.IsEmpty(pclsDoc.FisIoApi))
            {
                varReturn = "Aviso! Xml econômico (sem validade jurídica) para escrituração e/ou análises";
            }
            else if (pclsDoc.XmlError.Equals("0010"))
            {
                varReturn = "Alerta! XML sem protocolo de autorização";
            }
            else if (pclsDoc.XmlError.Equals("0020"))
            {
                varReturn = "Alerta! XML sem assinatura digital";
            }
            else if (pclsDoc.XmlError.Equals("0030"))
            {
                varReturn = "Alerta! XML em desacordo com a assinatura digital";
            }
            else if (pclsDoc.XmlError.Equals("0040"))
            {
                varReturn = "Alerta! XML sem tag de emissor <emit>";
            }
            else if (pclsDoc.XmlError.Equals("0050"))
            {
                varReturn = "Alerta! XML sem certificado digital do emissor";
            }
            else if (pclsDoc.XmlError.Equals("0060"))
            {
                varReturn = "Alerta! Não foi possível ler o certificado digital do emissor";
            }
            else if (pclsDoc.XmlError.Equals("0070"))
            {
                varReturn = "Alerta! XML assinado com certificado digital sem CNPJ/CPF";
            }
            else if (pclsDoc.XmlError.Equals("0080"))
            {
                varReturn = "Alerta! Emissor do XML diferente do emissor do Certificado Digital";
            }
            else if (pclsDoc.XmlError.Equals("0090"))
            {
                varReturn = "Alerta! [Digest Value] diferente entre XML e SEFAZ";
            }

            return varReturn;
        }

        #endregion FUNTIONS
    }
}
