/*
 * Audits one E113 line against the stored fiscal document it names. The line is split into
 * participant, model, series, number, date and key; SAT CF-e models stop at once, and others are
 * looked up by key. With a stored header, the duplicate check, the value comparison, the inbound
 * and outbound link checks and the link save run in that order, each appending to one clsReturn.
 * The line position is stored in a field first so the funcLinePos override reports it during those
 * steps.
 */
using System;
using System.Collections.Generic;
using data.fiscal.io;
using model.audit.fiscal.io;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public class clsEfdIcmsIpi008E113 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        //====================================================================
        #region "BLOCO E - Apurações do IPI e do ICMS"

        #region "Bloco E113 - Informações Adicionais dos Ajustes da Apuração do ICMS"

        //==============================================
        #region "Função 008.01 - Analisa Documento Fiscal do Reg.E113"
        //==============================================

        //====================================
        private string _LinePos = string.Empty;

        protected override string funcObjPart()
        {
            var varFunc = "E113";
            return varFunc;
        }

        /// <summary>
        /// Returns the current line position as text; empty until the first call.
        /// </summary>
        protected override string funcLinePos()
        {
            var varFunc = _LinePos;
            return varFunc;
        }

        //====================================
        public async System.Threading.Tasks.Task<clsReturn>
            funcExecuteAsync(
                        DocFiscal pclsFisc,
                        string pDocLine,
                        long pLinePos
                        )
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                _LinePos = pLinePos.ToString();

                var varDocLine = funcGetDocLine(pDocLine);

                //cfe sat
                if (clsFunction.funcIsCFeSat(varDocLine.DocModel))
                {
                    // Here a SAT CF-e model is the case that stops, with an empty result; the
                    // model comes from line position 3.
                    return varclsReturnFunc;
                }

                // The result of the lookup becomes the accumulator for every later step.
                varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
                var varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");

                if (varclsDoc is null)
                {
                    // Without a stored header none of the checks can run, so the lookup result is
                    // returned alone.
                    return varclsReturnFunc;
                }

                var varItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
                varItemList = (varItemList is null) ? new List<DocItem>() : varItemList;

                // Each step only appends findings, so the link save at the end runs even after
                // mismatches are reported.
                varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, string.Empty, varDocLine));
                varclsReturnFunc.AddRange(await funcCheckDocValuesAsync(pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange(await funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, string.Empty));

            }
            catch (Exception ex)
            {
                // An exception from any awaited step lands here, skipping the steps after it but
                // keeping earlier results.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //====================================
        public string funcGetProposal()
        {
            // Progress text, e.g. "Validando conteúdo do Bloco E113 ...".
            var varFunc = "Validando conteúdo do Bloco " + funcObjPart() + " ...";
            return varFunc;
        }

        //====================================
        public bool funcIsMine(string pDocPart)
        {
            // Exact, case-sensitive comparison with "E113"; a null argument throws.
            var varFunc = pDocPart.Equals(funcObjPart());
            return varFunc;
        }

        //====================================
        private async System.Threading.Tasks.Task<clsReturn> funcCheckDocValuesAsync(
            DocFiscal pclsFisc,
            Document pclsDoc,
            clsEfdIcmsIpi008E113DocLine pDocLine
            )
        {
            // Compares model, number, series and, when HasXml is set, issue date; each mismatch
            // adds one audit holding the line value and the stored value.
            var varclsReturnFunc = new clsReturn();

            try
            {

                //====================================
                if (!clsFunction.IsEqual(pDocLine.DocModel, pclsDoc.Model))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-MODEL", pDocLine.DocModel, pclsDoc.Model, pDocLine, pclsDoc));
                }

                //====================================
                var varDocNum = clsFunction.funcGetValue(pclsDoc.Num, "").PadLeft(9, '0');

                // The stored number is padded to nine digits like the line's, e.g. stored "123"
                // becomes "000000123" and matches a line number "123".
                if (!clsFunction.IsEqual(pDocLine.DocNum, varDocNum))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc));
                }

                //====================================
                var varDocSerie = clsFunction.funcGetValue(pclsDoc.Serie, "").PadLeft(3, '0');

                // Both sides are three digits here: a stored series "1" becomes "001", as the line
                // series was padded when parsed.
                if (!clsFunction.IsEqual(pDocLine.DocSerie, varDocSerie))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varDocSerie, pDocLine, pclsDoc));
                }

                //====================================
                if (clsFunction.IsEmpty(pclsDoc.HasXml))
                {
                    // With HasXml empty the date comparison is skipped and the findings so far are
                    // returned.
                    return varclsReturnFunc;
                }

                //====================================
                var varDocDate = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
                // Both dates are formatted as yyyy-MM-dd, so only the calendar day is compared and
                // any time part is ignored.
                var varXmDate = clsFunction.funcGetDate(pclsDoc.DtEmi).ToString("yyyy-MM-dd");

                //====================================
                if (!clsFunction.IsEqual(varDocDate, varXmDate))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varDocDate, varXmDate, pDocLine, pclsDoc));
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //====================================
        private async System.Threading.Tasks.Task<clsReturn> funcCheckDocOutManifestAsync(
            DocFiscal pclsFisc,
            Document pclsDoc,
            clsEfdIcmsIpi008E113DocLine pDocLine
            )
        {
            // Only documents with a non-empty Emitida are checked: the link data is asked for an
            // entry under the document's Chave with C100 and D100, and DOC-REFR-WHT-MAIN is raised
            // when nothing is found.
            var varclsReturnFunc = new clsReturn();

            try
            {
                //====================================
                if (clsFunction.IsEmpty(pclsDoc.Emitida))
                {
                    return varclsReturnFunc;
                }

                var varclsDocFiscLink = varclsDataDocFiscLink;

                var varItem = await varclsDocFiscLink.funcGetItemByDocTypeDocKeyDocPart(pclsFisc, pclsDoc.Chave, "C100", "D100");

                if (varItem is null)
                {
                    // Expected and found values are empty because the finding is the missing entry
                    // itself.
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "DOC-REFR-WHT-MAIN", "", "", pDocLine, pclsDoc, true));
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //====================================
        private clsEfdIcmsIpi008E113DocLine funcGetDocLine(string pLine)
        {
            // Positions read for E113: 2 participant, 3 model, 4 series padded to three digits, 6
            // number, 7 date, 10 key.
            var varFunc = new clsEfdIcmsIpi008E113DocLine
            {
                CodPart = clsAuditGeral.funcGetValue(pLine, 2),
                DocModel = clsAuditGeral.funcGetValue(pLine, 3),
                DocSerie = clsAuditGeral.funcGetValue(pLine, 4).PadLeft(3, '0'),
                DocNum = clsAuditGeral.funcGetValue(pLine, 6)
            };

            // Padded to nine digits to match the stored number in funcCheckDocValuesAsync, e.g.
            // "45" becomes "000000045".
            varFunc.DocNum = varFunc.DocNum.PadLeft(9, '0');
            varFunc.DocDate = clsAuditGeral.funcGetValue(pLine, 7);
            varFunc.DocKey = clsAuditGeral.funcGetValue(pLine, 10);

            return varFunc;
        }
        #endregion
        //==============================================

        #endregion

        #endregion
        //====================================================================

    }
}
