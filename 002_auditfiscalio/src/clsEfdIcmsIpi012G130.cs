/*
 * Checks one G130 text record that carries an NF-e key against the stored fiscal document with
 * that key. Records whose key fails the NF-e test are skipped with an empty result. Otherwise the
 * document is looked up, then duplicate, value, inbound-manifest and outbound-link checks run in
 * sequence, and the link between record and document is saved last. Each step's clsReturn, with
 * any exception it caught, is merged into the result that began as the existence lookup's. The
 * position of the current line is kept per instance and reaches base-class code through
 * funcLinePos.
 */
using System;
using data.fiscal.io;
using model.audit.fiscal.io;
using util.fiscal.io;
using System.Threading.Tasks;
using System.Collections.Generic;


namespace audit.fiscal.io
{
    public class clsEfdIcmsIpi012G130 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        /// <summary>
        /// Holds the text form of the last position passed to funcExecuteAsync; it is empty until
        /// then.
        /// </summary>
        private string _LinePos = string.Empty;

        public clsEfdIcmsIpi012G130 () {}

        /// <summary>
        /// Record code handled by this class, read by funcIsMine and funcGetProposal.
        /// </summary>
        override protected string funcObjPart () { return "G130"; }


        override protected string funcLinePos () { return _LinePos; }


        /// <summary>
        /// A key rejected by funcIsNFe returns an empty result without any lookup. An accepted key
        /// makes the existence lookup's result the returned object, and later steps need its
        /// "DocHeader" Document.
        /// </summary>
        async public Task<clsReturn> funcExecuteAsync (DocFiscal pclsFisc, String pDocLine, long pLinePos)
        {
            var varclsReturnFunc = new clsReturn ();
            try
            {
                _LinePos = pLinePos.ToString ();
                var varDocLine = funcGetDocLine (pDocLine);
                if (!clsFunction.funcIsNFe (varDocLine.DocKey)) { return varclsReturnFunc; }
                varclsReturnFunc = await funcAbsCheckDocExistAsync (pclsFisc, varDocLine.DocKey);
                var varclsDoc = varclsReturnFunc.GetObject<Document> ("DocHeader");
                // When no stored document matches the key, only the lookup's outcome is returned.
                if (varclsDoc == null) { return varclsReturnFunc; }
                var varclsDocItemList = varclsReturnFunc.GetObject<List<DocItem>> ("ItemList");
                if (varclsDocItemList == null) { varclsDocItemList = new List<DocItem> (); }
                // Each step's result is added to the returned one, so an error caught in any step
                // is returned; audit entries are raised inside each step rather than carried in the
                // result.
                varclsReturnFunc.AddRange (await funcAbsCheckDocDuplicateAsync (pclsFisc, varclsDoc, String.Empty, varDocLine));
                varclsReturnFunc.AddRange (await funcCheckDocValuesAsync (pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange (await funcAbsCheckDocInManifestAsync (pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange (await funcCheckDocOutManifestAsync (pclsFisc, varclsDoc, varDocLine));
                // The link is written after the four checks, with an empty string as the third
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
        /// True only for the exact, case-sensitive text "G130"; a null argument throws.
        /// </summary>
        public bool funcIsMine (String pDocPart)
        {
            return pDocPart.Equals (funcObjPart ());
        }


        /// <summary>
        /// Compares model, number and series, and the issue date only when the document has XML.
        /// Each mismatch adds an audit entry carrying the record value, then the stored value, with
        /// false as the last argument.
        /// </summary>
        async private Task<clsReturn> funcCheckDocValuesAsync (DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi012G130DocLine pDocLine)
        {
            var varclsReturnFunc = new clsReturn ();
            try
            {
                if (!clsFunction.IsEqual (pDocLine.DocModel, pclsDoc.Model))
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "FISC-ERROR-MODEL", pDocLine.DocModel, pclsDoc.Model, pDocLine, pclsDoc, false));
                }
                // Pads the stored number to nine digits, e.g. 880 becomes 000000880, matching the
                // record number padded in funcGetDocLine.
                var varDocNum = clsFunction.funcGetValue (pclsDoc.Num, String.Empty).PadLeft (9, '0');
                if (!clsFunction.IsEqual (pDocLine.DocNum, varDocNum))
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc, false));
                }
                // The stored series is padded to three digits, e.g. 1 becomes 001; the record
                // series is padded the same way when it is read.
                String varDocSerie = clsFunction.funcGetValue (pclsDoc.Serie, String.Empty).PadLeft (3, '0');
                if (!clsFunction.IsEqual (pDocLine.DocSerie, varDocSerie))
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varDocSerie, pDocLine, pclsDoc, false));
                }
                // An empty HasXml ends the checks before the date is compared.
                if (clsFunction.IsEmpty (pclsDoc.HasXml)) { return varclsReturnFunc; }
                // The record date and the stored date are parsed by different helpers. Both are
                // then turned into yyyy-MM-dd text so only the day is compared.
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
        /// Checks only documents with a non-empty Emitida value. A link for the key under part C100
        /// or D100 must exist, and the third part is passed as an empty string. Without one,
        /// DOC-REFR-WHT-MAIN is raised with empty values and true as the last argument.
        /// </summary>
        async private Task<clsReturn> funcCheckDocOutManifestAsync (DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi012G130DocLine pDocLine)
        {
            var varclsReturnFunc = new clsReturn ();
            try
            {
                if (clsFunction.IsEmpty (pclsDoc.Emitida)) { return varclsReturnFunc; }
                if (await varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart (pclsFisc, pclsDoc.Chave, "C100", "D100", String.Empty) == null)
                {
                    varclsReturnFunc.AddRange (await funcAddAuditAsync (pclsFisc, pDocLine.DocKey, "DOC-REFR-WHT-MAIN", String.Empty, String.Empty, pDocLine, pclsDoc, true));
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException (ex); }
            return varclsReturnFunc;
        }


        /// <summary>
        /// The G130 layout starts one position later than the others: IndEmit at 2, CodPart at 3,
        /// DocModel at 4 and DocSerie at 5. DocNum, DocKey and DocDate then follow at 6, 7 and 8.
        /// </summary>
        private clsEfdIcmsIpi012G130DocLine funcGetDocLine (String pLine)
        {
            var varDocLine = new clsEfdIcmsIpi012G130DocLine ();
            varDocLine.IndEmit = clsAuditGeral.funcGetValue (pLine, 2);
            varDocLine.CodPart = clsAuditGeral.funcGetValue (pLine, 3);
            varDocLine.DocModel = clsAuditGeral.funcGetValue (pLine, 4);
            // Pads the series to three characters and the number to nine, without cutting longer
            // values.
            varDocLine.DocSerie = clsAuditGeral.funcGetValue (pLine, 5).PadLeft (3, '0');
            varDocLine.DocNum = clsAuditGeral.funcGetValue (pLine, 6);
            varDocLine.DocNum = varDocLine.DocNum.PadLeft (9, '0');
            varDocLine.DocKey = clsAuditGeral.funcGetValue (pLine, 7);
            varDocLine.DocDate = clsAuditGeral.funcGetValue (pLine, 8);
            return varDocLine;
        }
    }
}
