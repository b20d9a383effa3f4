/*
 * Flags a non-NFSe document whose XML has no authorisation protocol number, recording code "0010"
 * when the nProt value under infProt is empty.
 */
using System;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCheckProtocol : clsAbsValidator, intValidator
    {
        #region METHODS

        public util.fiscal.io.clsReturn funcExecute(data.fiscal.io.Document pclsDocument, System.Xml.XmlDocument pXmlDoc)
        {
            var rReturn = new util.fiscal.io.clsReturn();
            try
            {
                // NFSe documents skip the check and get an empty result.
                if (clsFunction.funcIsNFSe(pclsDocument.Model))
                {
                    return rReturn;
                }

                if (clsFunction.IsEmpty(_clsHelper.Get(pXmlDoc, "infProt", "nProt", clsXmlHelper.enReturn.Value)))
                {
                    string verrorCode = funcGetCode(clsAbsValidator.enErrorType.XML_WITHOUT_PROTOCOL);
                    rReturn.AddValue(new clsValue("ERROR", verrorCode));
                    return rReturn;
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as one from a null document, becomes an E/9999 message with
                // an empty tag and adds no ERROR value.
                rReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return rReturn;
        }

        #endregion METHODS
    }
}
