/*
 * Checks one E240 text record against the stored fiscal document its key points to. The record is
 * split into fields and the document is looked up. Duplicate, value, inbound-manifest and
 * outbound-link checks then run in that order, and the link between record and document is saved
 * last. Each step returns a clsReturn that is merged into the result of the existence lookup, and
 * each step catches its own exceptions and adds them to its result instead of throwing. The line
 * position passed in is kept in an instance field, which the overridden funcLinePos hands to
 * base-class code during the run.
 */
using System;
using data.fiscal.io;
using model.audit.fiscal.io;
using util.fiscal.io;
using System.Threading.Tasks;
using System.Collections.Generic;


namespace audit.fiscal.io
{
    public class clsEfdIcmsIpi009E240 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        /// <summary>
        /// Holds the position, as text, of the line most recently passed to funcExecuteAsync; it is
        /// empty until the first call.
        /// </summary>
        private string _LinePos = string.Empty;

        public clsEfdIcmsIpi009E240 () {}

        /// <summary>
        /// Record code handled by this class; funcIsMine and funcGetProposal both build on it.
        /// </summary>
        override protected string funcObjPart () { return "E240"; }


        override protected string funcLinePos () { return _LinePos; }


        /// <summary>
        /// A record with an empty key ends the run at once with an empty result. Otherwise the
        /// existence lookup's result becomes the returned object, and its "DocHeader" entry must
        /// hold a Document before any later step runs.
        /// </summary>
        async public Task<clsReturn> funcExecuteAsync (DocFiscal pclsFisc, String pDocLine, long pLinePos)
        {
            var varclsReturnFunc = new clsReturn ();
            try
            {
                _LinePos = pLinePos.ToString ();
                var varDocLine = funcGetDocLine (pDocLine);
                if (clsFunction.IsEmpty (varDocLine.DocKey)) { return varclsReturnFunc; }
                varclsReturnFunc = await funcAbsCheckDocExistAsync (pclsFisc, varDocLine.DocKey);
                var varclsDoc = varclsReturnFunc.GetObject<Document> ("DocHeader");
                // With no stored document there is nothing to compare, so only the lookup's own
                // outcome is returned.
                if (varclsDoc == null) { return varclsReturnFunc; }
                var varclsDocItemList = varclsReturnFunc.GetObject<List<DocItem>> ("ItemList");
                if (varclsDocItemList == null) { varclsDocItemList = new List<DocItem> (); }
                // Each step's result is added to the returned one, so an error caught in any step
                // is returned.
                varclsReturnFunc.AddRange (await funcAbsCheckDocDuplicateAsync (pclsFisc, varclsDoc, String.Empty, varDocLine));
                varclsReturnFunc.AddRange (await funcCheckDocValuesAsync (pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange (await funcAbsCheckDocInManifestAsync (pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange (await funcCheckDocOutManifestAsync (pclsFisc, varclsDoc, varDocLine));
                // Runs only after every check has finished, passing an empty string as the third
                // argument.
                varclsReturnFunc.AddRange (await funcAbsSaveDocLinkAsync (pclsFisc, varclsDoc, String.Empty));
            }
            catch (Exception ex) { varclsReturnFunc.AddException (ex); }
            return varclsReturnFunc;
        }


        public String funcGetProposal ()
        {
            return "Validando conteúdo do Bloco " + funcObjPart () + " ...";
        }


        /// <summary>
        /// Compares exactly and case-sensitively with "E240"; a null part throws here.
        /// </summary>
        public bool funcIsMine (String pDocPart)
        {
            return pDocPart.Equals (funcObjPart ());
        }


        /// <summary>
        /// Compares model, number and series, and issue date when the document has XML. Each
        /// mismatch raises one audit entry, with the record value before the stored value and false
        /// as the last argument.
        /// </summary>
        async private Task<clsReturn> funcCheckDocValuesAsync (DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi009E240DocLine pDocLine)
        {
            var varclsReturnFunc = new clsReturn ();
            try
            {
                if (!clsFunction.IsEqual (pDocLine.DocModel, pclsDoc.Model))
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "FISC-ERROR-MODEL", pDocLine.DocModel, pclsDoc.Model, pDocLine, pclsDoc, false));
                }
                // Pads the stored number to nine digits, as funcGetDocLine pads the record's, so
                // 123 and 000000123 compare equal. Longer values are left as they are.
                var varDocNum = clsFunction.funcGetValue (pclsDoc.Num, String.Empty).PadLeft (9, '0');
                if (!clsFunction.IsEqual (pDocLine.DocNum, varDocNum))
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc, false));
                }
                String varDocSerie = clsFunction.funcGetValue (pclsDoc.Serie, String.Empty).PadLeft (3, '0');
                if (!clsFunction.IsEqual (pDocLine.DocSerie, varDocSerie))
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varDocSerie, pDocLine, pclsDoc, false));
                }
                // When HasXml is empty the date check is skipped, and only the three checks above
                // count.
                if (clsFunction.IsEmpty (pclsDoc.HasXml)) { return varclsReturnFunc; }
                // The two dates are read by different parsers. Formatting both as yyyy-MM-dd
                // compares the calendar day and drops any time of day.
                var varLineDate = clsAuditGeral.funcGetDate (pDocLine.DocDate).ToString ("yyyy-MM-dd");
                var varDocDate = clsFunction.funcGetDate (pclsDoc.DtEmi).ToString ("yyyy-MM-dd");
                if (!clsFunction.IsEqual (varLineDate, varDocDate))
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varLineDate, varDocDate, pDocLine, pclsDoc, false));
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException (ex); }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Checks only documents whose Emitida value is not empty. Such a document must have a link
        /// under part C100, D100 or C800 for its key; otherwise a DOC-REFR-WHT-MAIN entry with
        /// empty values and true as the last argument is raised.
        /// </summary>
        async private Task<clsReturn> funcCheckDocOutManifestAsync (DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi009E240DocLine pDocLine)
        {
            var varclsReturnFunc = new clsReturn ();
            try
            {
                if (clsFunction.IsEmpty (pclsDoc.Emitida)) { return varclsReturnFunc; }
                if (await varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart (pclsFisc, pclsDoc.Chave, "C100", "D100", "C800") == null)
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "DOC-REFR-WHT-MAIN", String.Empty, String.Empty, pDocLine, pclsDoc, true));
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException (ex); }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Fills the record fields from positions 2, 3, 4, 6, 7 and 10, in the order CodPart,
        /// DocModel, DocSerie, DocNum, DocDate, DocKey; position 5 is not read.
        /// </summary>
        private clsEfdIcmsIpi009E240DocLine funcGetDocLine (String pLine)
        {
            var varDocLine = new clsEfdIcmsIpi009E240DocLine ();
            varDocLine.CodPart = clsAuditGeral.funcGetValue (pLine, 2);
            varDocLine.DocModel = clsAuditGeral.funcGetValue (pLine, 3);
            // Pads the series to three digits and the number to nine so they line up with the
            // padded stored values in funcCheckDocValuesAsync.
            varDocLine.DocSerie = clsAuditGeral.funcGetValue (pLine, 4).PadLeft (3, '0');
            varDocLine.DocNum = clsAuditGeral.funcGetValue (pLine, 6);
            varDocLine.DocNum = varDocLine.DocNum.PadLeft (9, '0');
            varDocLine.DocDate = clsAuditGeral.funcGetValue (pLine, 7);
            varDocLine.DocKey = clsAuditGeral.funcGetValue (pLine, 10);
            return varDocLine;
        }
    }
}
