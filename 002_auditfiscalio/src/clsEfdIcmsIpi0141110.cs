/*
 * Audits one 1110 line against the stored fiscal document named by its key. The line yields
 * participant, model, series, number, date and key, and only keys passing the NF-e check are
 * looked up. For a found header the duplicate check, the value comparison, the inbound and
 * outbound link checks and the link save follow in that order, all appending to one clsReturn. The
 * line position goes into a field first so the funcLinePos override reports it during those steps.
 */
using System;
using System.Collections.Generic;
using data.fiscal.io;
using model.audit.fiscal.io;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public class clsEfdIcmsIpi0141110 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        //====================================================================
        #region "BLOCO 1 - Outras Informações"

        #region "Bloco 1110 - Operações de Exportação Indireta - Mercadorias de Terceiros"

        //==============================================
        #region "Função 014.01 - Analisa Documento Fiscal do Reg.1110"
        //==============================================

        //====================================
        private string _LinePos = string.Empty;

        protected override string funcObjPart()
        {
            var varFunc = "1110";
            return varFunc;
        }

        /// <summary>
        /// Returns the position stored by funcExecuteAsync; empty until the first call.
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
                // Set before parsing so funcLinePos already reports this line when the later steps
                // run.
                _LinePos = pLinePos.ToString();

                var varDocLine = funcGetDocLine(pDocLine);

                //nfe
                if (!clsFunction.funcIsNFe(varDocLine.DocKey))
                {
                    // A key failing the NF-e check ends processing with an empty result.
                    return varclsReturnFunc;
                }

                // The lookup result becomes the accumulator for all later steps.
                varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
                var varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");

                if (varclsDoc is null)
                {
                    // Without a header the checks are skipped and only the lookup result is
                    // returned.
                    return varclsReturnFunc;
                }

                var varItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
                varItemList = (varItemList is null) ? new List<DocItem>() : varItemList;

                // Findings are only appended, so the final link save runs after mismatches too; an
                // exception jumps to the catch and skips the remaining steps.
                varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, string.Empty, varDocLine));
                varclsReturnFunc.AddRange(await funcCheckDocValuesAsync(pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange(await funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, string.Empty));

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //====================================
        public string funcGetProposal()
        {
            // Progress text, e.g. "Validando conteúdo do Bloco 1110 ...".
            var varFunc = "Validando conteúdo do Bloco " + funcObjPart() + " ...";
            return varFunc;
        }

        //====================================
        public bool funcIsMine(string pDocPart)
        {
            // Exact, case-sensitive match with "1110"; throws on a null argument.
            var varFunc = pDocPart.Equals(funcObjPart());
            return varFunc;
        }

        //====================================
        private async System.Threading.Tasks.Task<clsReturn> funcCheckDocValuesAsync(
            DocFiscal pclsFisc,
            Document pclsDoc,
            clsEfdIcmsIpi0141110DocLine pDocLine
            )
        {
            // Compares model, number, series and, if HasXml is set, issue date; each mismatch
            // becomes an audit with the line value and then the stored value.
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

                // Both numbers are nine digits here: stored "7" becomes "000000007", as the line
                // number was padded when parsed.
                if (!clsFunction.IsEqual(pDocLine.DocNum, varDocNum))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc));
                }

                //====================================
                var varDocSerie = clsFunction.funcGetValue(pclsDoc.Serie, "").PadLeft(3, '0');

                // The series is compared as three digits on both sides, e.g. stored "2" becomes
                // "002".
                if (!clsFunction.IsEqual(pDocLine.DocSerie, varDocSerie))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varDocSerie, pDocLine, pclsDoc));
                }

                //====================================
                if (clsFunction.IsEmpty(pclsDoc.HasXml))
                {
                    // An empty HasXml stops before the date comparison and returns the earlier
                    // findings.
                    return varclsReturnFunc;
                }

                //====================================
                var varDocDate = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
                // Formatting both sides as yyyy-MM-dd means only the day is compared; times are
                // dropped.
                var varXmDate = clsFunction.funcGetDate(pclsDoc.DtEmi).ToString("yyyy-MM-dd");

                //====================================
                if (!clsFunction.IsEqual(varDocDate, varXmDate))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varDocDate, varXmDate, pDocLine, pclsDoc));
                }

            }
            catch (Exception ex)
            {
                // An exception keeps the audits already added and returns them with the error.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //====================================
        private async System.Threading.Tasks.Task<clsReturn> funcCheckDocOutManifestAsync(
            DocFiscal pclsFisc,
            Document pclsDoc,
            clsEfdIcmsIpi0141110DocLine pDocLine
            )
        {
            // Skips documents with an empty Emitida; otherwise searches link data under the
            // document's Chave with C100 and D100 and adds DOC-REFR-WHT-MAIN when nothing matches.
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
                    // There are no values to compare, so expected and found are empty.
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
        private clsEfdIcmsIpi0141110DocLine funcGetDocLine(string pLine)
        {
            // Positions read for 1110: 2 participant, 3 model, 4 series padded to three digits, 5
            // number, 6 date, 7 key.
            var varFunc = new clsEfdIcmsIpi0141110DocLine
            {
                CodPart = clsAuditGeral.funcGetValue(pLine, 2),
                DocModel = clsAuditGeral.funcGetValue(pLine, 3),
                DocSerie = clsAuditGeral.funcGetValue(pLine, 4).PadLeft(3, '0'),
                DocNum = clsAuditGeral.funcGetValue(pLine, 5)
            };

            // Nine-digit padding lines up with the stored number, e.g. "45" gives "000000045".
            varFunc.DocNum = varFunc.DocNum.PadLeft(9, '0');
            varFunc.DocDate = clsAuditGeral.funcGetValue(pLine, 6);
            varFunc.DocKey = clsAuditGeral.funcGetValue(pLine, 7);

            return varFunc;
        }
        #endregion
        //==============================================

        #endregion

        #endregion
        //====================================================================

    }
}
