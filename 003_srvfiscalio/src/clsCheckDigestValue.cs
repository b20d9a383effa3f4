/*
 * Compares the digest value stored on a document with one the caller supplies, and sets XmlError
 * to "0090" when they differ; an empty stored value is filled in instead of compared.
 */
using data.fiscal.io;
using System;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCheckDigestValue : clsAbsValidator
    {
        #region METHOD

        /// <summary>
        /// An empty supplied digest leaves the document untouched, and a match keeps any earlier
        /// XmlError. An exception, such as one from a null document, is swallowed and the argument
        /// returned, unless clsFunction.IsAdmin is set, in which case it propagates.
        /// </summary>
        public Document funcCheckDigestValue(Document pclsDocument, string pDigestValue)
        {
            var varclsCodeSat = new clsDFeCodes();
            try
            {
                if (string.IsNullOrEmpty(pDigestValue))
                {
                    return pclsDocument;
                }

                if (string.IsNullOrEmpty(pclsDocument.DigVal))
                {
                    pclsDocument.DigVal = pDigestValue;
                    return pclsDocument;
                }

                if (string.IsNullOrEmpty(pclsDocument.DigVal))
                {
                    return pclsDocument;
                }

                if (!pclsDocument.DigVal.Equals(pDigestValue))
                {
                    pclsDocument.XmlError = funcGetCode(enErrorType.DIGVAL_NOT_EQUAL_GOVXML);
                }
            }
            catch
            {
                if (clsFunction.IsAdmin)
                {
                    throw;
                }
            }
            return pclsDocument;
        }

        #endregion METHOD
    }
}
