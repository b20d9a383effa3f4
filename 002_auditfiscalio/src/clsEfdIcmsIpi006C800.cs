/*
 * Audits one C800 line of an EFD ICMS/IPI file, and only for the CF-e SAT model, against the
 * stored document under its access key. funcExecuteAsync parses the fields by position, loads the
 * document through the base class, and runs the duplicate and status checks using the line's
 * situation code. Cancelled situations (02, 03) and denied ones (04, 05) stop there. All other
 * lines go on to compare number, date, totals, recipient and ICMS, run the inbound-manifest check,
 * and save the document link with the situation. Every step's clsReturn is merged into the single
 * result that is returned, and funcIsMine routes lines whose part code is "C800".
 */
namespace audit.fiscal.io
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using data.fiscal.io;
    using model.audit.fiscal.io;
    using util.fiscal.io;

    /// <summary>
    /// Auditoria do bloco C800 
    /// </summary>
    public class clsEfdIcmsIpi006C800 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        protected override string funcObjPart()
        {
            return "C800";
        }
        /// <summary>
        /// Returns the position set by the latest funcExecuteAsync call, as text.
        /// </summary>
        protected override string funcLinePos()
        {
            return _LinePos;
        }
        public async Task<clsReturn> funcExecuteAsync(DocFiscal pclsFisc, string pDocLine, long pLinePos)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                _LinePos = pLinePos.ToString();

                clsEfdIcmsIpi006C800DocLine varDocLine = funcGetDocLine(pDocLine);
                // Lines of any other model return an empty result without any lookup.
                if (!clsFunction.funcIsCFeSat(varDocLine.DocModel))
                {
                    return varclsReturnFunc;
                }

                // The existence result is kept as the return object, so the "DocHeader" and
                // "ItemList" objects it carries can be read from it.
                varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);
                Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");
                if (varclsDoc == null)
                {
                    return varclsReturnFunc;
                }

                List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
                if (varclsItemList == null)
                {
                    varclsItemList = new List<DocItem>();
                }

                // Each call's result is added to varclsReturnFunc, so an error caught in any step
                // reaches the caller; findings travel through funcAddAuditAsync instead.
                varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, varDocLine.DocSitua, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsCheckDocStatusAsync(pclsFisc, varclsDoc, varDocLine.DocSitua, varDocLine));

                // CFeSat CANCELADOS (02 e 03)
                /*
                02   Cancelado
                03	 Cancelado por Inutilização
                 */

                if (clsFunction.IsEqual(varDocLine.DocSitua, "02", "03", false))
                {
                    // The duplicate and status results already merged are returned, without value
                    // comparison or link saving.
                    return varclsReturnFunc;
                }

                // CFe-SAT DENEGADOS (4 e 5)
                // 4 Denegado
                // 5 Denegado por Inutilização
                if (clsFunction.IsEqual(varDocLine.DocSitua, "04", "05", false))
                {
                    return varclsReturnFunc;
                }

                // The item list is passed so the Simples Nacional ICMS amount can be derived from
                // the items.
                varclsReturnFunc.AddRange(await funcCheckDocValuesAsync(pclsFisc, varclsDoc, varclsItemList, varDocLine));
                varclsReturnFunc.AddRange(await funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));

                varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, varDocLine.DocSitua));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        public string funcGetProposal()
        {
            return "Validando conteúdo do Bloco " + this.funcObjPart() + " ...";
        }
        public bool funcIsMine(string pDocPart)
        {
            return pDocPart.Equals(this.funcObjPart());
        }
        private async Task<clsReturn> funcCheckDocValuesAsync(DocFiscal pclsFisc, Document pclsDoc, List<DocItem> pclsItemList, clsEfdIcmsIpi006C800DocLine pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Stored number padded to width 6, the same width funcGetDocLine applies to the
                // line, so "45" and "000045" match.
                string varDocNum = clsFunction.funcGetValue(pclsDoc.Num, string.Empty).PadLeft(6, '0');
                if (!clsFunction.IsEqual(pDocLine.DocNum, varDocNum))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc, false));
                }

                // Without XML data only the number is compared; every check below needs HasXml to
                // be non-empty.
                if (clsFunction.IsEmpty(pclsDoc.HasXml))
                {
                    return varclsReturnFunc;
                }

                string varDtEmissao = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
                string varDtEmissaoXml = clsFunction.funcGetDate(pclsDoc.DtEmi).ToString("yyyy-MM-dd");
                if (!clsFunction.IsEqual(varDtEmissao, varDtEmissaoXml))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varDtEmissao, varDtEmissaoXml, pDocLine, pclsDoc, false));
                }

                // Monetary fields are text on both sides and are compared numerically with
                // IsEqualDouble.
                if (!clsFunction.IsEqualDouble(pDocLine.DocValue, pclsDoc.Valor))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCVAL", pDocLine.DocValue, pclsDoc.Valor, pDocLine, pclsDoc, false));
                }

                if (!clsFunction.IsEqualDouble(pDocLine.DestinId, pclsDoc.DestinID))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DESTINID", pDocLine.DestinId, pclsDoc.DestinID, pDocLine, pclsDoc, false));
                }

                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrMerc, pclsDoc.VlrTotProd))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRPROD", pDocLine.DocVlrMerc, pclsDoc.VlrTotProd, pDocLine, pclsDoc, false));
                }

                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrDesc, pclsDoc.VlrTotDesc))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRDESC", pDocLine.DocVlrDesc, pclsDoc.VlrTotDesc, pDocLine, pclsDoc, false));
                }

                if (!clsFunction.IsEqualDouble(pDocLine.DocVlrOutr, pclsDoc.VlrTotOutro))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLROTRS", pDocLine.DocVlrOutr, pclsDoc.VlrTotOutro, pDocLine, pclsDoc, false));
                }

                // Derives the Simples Nacional ICMS value from the header and items, as a third
                // accepted amount for the check below.
                clsSimplesIcms varSimplesIcms = funcSimplesIcmsData(pclsDoc, pclsItemList);

                // The line's ICMS passes if it equals any one of three amounts. Example: line
                // "10.00", ValorICMS "0", ValorICMSOutraUF "10.00" matches the second, so no
                // finding is recorded.
                if (!(clsFunction.IsEqualDouble(pDocLine.DocVlrIcms, pclsDoc.ValorICMS) ||
                      clsFunction.IsEqualDouble(pDocLine.DocVlrIcms, pclsDoc.ValorICMSOutraUF) ||
                      clsFunction.IsEqualDouble(pDocLine.DocVlrIcms, varSimplesIcms.IcmsValor)))
                {
                    // The expected value reported is ValorICMS when non-empty, else
                    // ValorICMSOutraUF, and the Simples value when the Simples indicator is set
                    // and both are empty.
                    string varICMSVal = (!clsFunction.IsEmpty(pclsDoc.ValorICMS) ? pclsDoc.ValorICMS : pclsDoc.ValorICMSOutraUF);
                    if (!clsFunction.IsEmpty(pclsDoc.IndSimplesNac) && clsFunction.IsEmpty(varICMSVal))
                    {
                        varICMSVal = varSimplesIcms.IcmsValor;
                    }

                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-VLRICMS", pDocLine.DocVlrIcms, varICMSVal, pDocLine, pclsDoc, false));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Field positions read: model 2, situation 3, number 4, date 5, value 6, recipient 9,
        /// NumSrSat 10, key 11, discount 12, goods 13, other 14, ICMS 15; fields 7 and 8 are not
        /// read.
        /// </summary>
        private clsEfdIcmsIpi006C800DocLine funcGetDocLine(string pLine)
        {
            clsEfdIcmsIpi006C800DocLine varrclsEfdIcmsIpi006C800DocLine = new clsEfdIcmsIpi006C800DocLine
            {
                DocModel = clsAuditGeral.funcGetValue(pLine, 2),
                DocSitua = clsAuditGeral.funcGetValue(pLine, 3),
                DocNum = clsAuditGeral.funcGetValue(pLine, 4)
            };

            // Ajustar a String para o tamanho 6 (seis)
            varrclsEfdIcmsIpi006C800DocLine.DocNum = varrclsEfdIcmsIpi006C800DocLine.DocNum.PadLeft(6, '0');

            varrclsEfdIcmsIpi006C800DocLine.DocDate = clsAuditGeral.funcGetValue(pLine, 5);

            varrclsEfdIcmsIpi006C800DocLine.DocValue = clsAuditGeral.funcGetValue(pLine, 6);
            varrclsEfdIcmsIpi006C800DocLine.DestinId = clsAuditGeral.funcGetValue(pLine, 9);
            varrclsEfdIcmsIpi006C800DocLine.NumSrSat = clsAuditGeral.funcGetValue(pLine, 10);
            varrclsEfdIcmsIpi006C800DocLine.DocKey = clsAuditGeral.funcGetValue(pLine, 11);
            varrclsEfdIcmsIpi006C800DocLine.DocVlrMerc = clsAuditGeral.funcGetValue(pLine, 13);
            varrclsEfdIcmsIpi006C800DocLine.DocVlrDesc = clsAuditGeral.funcGetValue(pLine, 12);
            varrclsEfdIcmsIpi006C800DocLine.DocVlrOutr = clsAuditGeral.funcGetValue(pLine, 14);
            varrclsEfdIcmsIpi006C800DocLine.DocVlrIcms = clsAuditGeral.funcGetValue(pLine, 15);

            return varrclsEfdIcmsIpi006C800DocLine;
        }

        /// <summary>
        /// Empty until the first funcExecuteAsync call stores a position.
        /// </summary>
        private string _LinePos = string.Empty;
    }
}
