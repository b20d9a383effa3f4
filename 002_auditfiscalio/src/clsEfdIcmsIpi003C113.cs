/*
 * Audits one C113 line of an EFD ICMS/IPI file against the fiscal document stored under the line's
 * access key, and only for NF-e or NFC-e models. funcExecuteAsync records the line position,
 * parses the fields by position with funcGetDocLine, and loads the document through the base
 * class's funcAbsCheckDocExistAsync. If a header comes back, it runs the number, series and date
 * comparison, the base class duplicate, operation/emitter and inbound-manifest checks, and its own
 * outbound check, then saves the document link. Each step's clsReturn is merged into one result,
 * which the caller receives; funcIsMine routes lines whose part code is "C113" here.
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
    /// Auditoria do bloco C113
    /// </summary>
    public class clsEfdIcmsIpi003C113 : clsAbsEfdIcmsIpiRoles, intValRole
    {
        /// <summary>
        /// Part code shared by funcIsMine, for routing, and funcGetProposal, for the progress
        /// message.
        /// </summary>
        protected override string funcObjPart()
        {
            return "C113";
        }
        /// <summary>
        /// Returns the position stored by the most recent funcExecuteAsync call, as text.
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
                // Stored first, so funcLinePos already returns this line's position while every
                // later step of this call runs.
                _LinePos = pLinePos.ToString();

                clsEfdIcmsIpi003C113DocLine varDocLine = funcGetDocLine(pDocLine);

                bool varIsNF = false;// se é NF-e ou NFC-e
                if (clsFunction.funcIsNFe(varDocLine.DocModel))
                {
                    varIsNF = true;
                }
                else if (clsFunction.funcIsNFCe(varDocLine.DocModel))
                {
                    varIsNF = true;
                }
                else
                {
                    varIsNF = false;
                }

                // Lines of any other model end here with an empty result, which records no
                // finding.
                if (!varIsNF)
                {
                    return varclsReturnFunc;
                }

                // The existence check's result becomes the returned object, so its findings and
                // the "DocHeader" and "ItemList" objects it carries are kept; later results are
                // merged into it with AddRange.
                varclsReturnFunc = await funcAbsCheckDocExistAsync(pclsFisc, varDocLine.DocKey);

                Document varclsDoc = varclsReturnFunc.GetObject<Document>("DocHeader");
                // Without a header there is no document to compare, so the existence result is
                // returned by itself.
                if (varclsDoc == null)
                {
                    return varclsReturnFunc;
                }

                List<DocItem> varclsItemList = varclsReturnFunc.GetObject<List<DocItem>>("ItemList");
                if (varclsItemList == null)
                {
                    varclsItemList = new List<DocItem>();
                }

                varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, string.Empty, varDocLine));

                varclsReturnFunc.AddRange(await funcCheckDocValuesAsync(pclsFisc, varclsDoc, varDocLine));

                varclsReturnFunc.AddRange(await funcAbsCheckDocDuplicateAsync(pclsFisc, varclsDoc, "", varDocLine));

                // IndOper and IndEmit come from fields 2 and 3 of the line.
                varclsReturnFunc.AddRange(await funcAbsCheckDocOperEmitAsync(pclsFisc, varclsDoc, varDocLine.IndOper, varDocLine.IndEmit, varDocLine));

                varclsReturnFunc.AddRange(await funcAbsCheckDocInManifestAsync(pclsFisc, varclsDoc, varDocLine));

                varclsReturnFunc.AddRange(await funcCheckDocOutManifestAsync(pclsFisc, varclsDoc, varDocLine));

                // funcGetDocLine reads no situation code for C113, so an empty string is passed
                // where the C800 audit passes DocSitua.
                varclsReturnFunc.AddRange(await funcAbsSaveDocLinkAsync(pclsFisc, varclsDoc, string.Empty));
            }
            catch (Exception ex)
            {
                // A thrown exception is recorded in the result instead of propagating, and
                // findings merged before it are kept.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        public string funcGetProposal()
        {
            return "Validando conteúdo do Bloco " + this.funcObjPart() + " ...";
        }
        /// <summary>
        /// Exact, case-sensitive match against "C113".
        /// </summary>
        public bool funcIsMine(string pDocPart)
        {
            return pDocPart.Equals(this.funcObjPart());
        }
        /// <summary>
        /// The number and series are compared after both sides are zero-padded to the same widths,
        /// 9 and 3. Example: a stored Num "123" becomes "000000123", which matches a line number
        /// "123" padded in funcGetDocLine.
        /// </summary>
        private async Task<clsReturn> funcCheckDocValuesAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi003C113DocLine pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varDocNum = clsFunction.funcGetValue(pclsDoc.Num, string.Empty).PadLeft(9, '0');
                if (!clsFunction.IsEqual(pDocLine.DocNum, varDocNum))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DOCNUM", pDocLine.DocNum, varDocNum, pDocLine, pclsDoc, false));
                }

                string varDocSerie = clsFunction.funcGetValue(pclsDoc.Serie, string.Empty).PadLeft(3, '0');
                if (!clsFunction.IsEqual(pDocLine.DocSerie, varDocSerie))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-SERIE", pDocLine.DocSerie, varDocSerie, pDocLine, pclsDoc, false));
                }

                // The date is compared only when HasXml is non-empty; the two checks above run
                // either way.
                if (clsFunction.IsEmpty(pclsDoc.HasXml))
                {
                    return varclsReturnFunc;
                }

                // Both dates are formatted as yyyy-MM-dd, so values written in different formats
                // still compare equal when they name the same day; the line date is parsed with
                // clsAuditGeral and the stored one with clsFunction.
                string varDtEmissao = clsAuditGeral.funcGetDate(pDocLine.DocDate).ToString("yyyy-MM-dd");
                string varDtEmissaoXml = clsFunction.funcGetDate(pclsDoc.DtEmi).ToString("yyyy-MM-dd");
                if (!clsFunction.IsEqual(varDtEmissao, varDtEmissaoXml))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "FISC-ERROR-DTEMIT", varDtEmissao, varDtEmissaoXml, pDocLine, pclsDoc, false));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Applies only to documents whose Emitida field is non-empty, and reports a
        /// DOC-REFR-WHT-MAIN finding when no link recorded for part C100 exists under the stored
        /// key.
        /// </summary>
        private async Task<clsReturn> funcCheckDocOutManifestAsync(DocFiscal pclsFisc, Document pclsDoc, clsEfdIcmsIpi003C113DocLine pDocLine)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsFunction.IsEmpty(pclsDoc.Emitida))
                {
                    return varclsReturnFunc;
                }

                // Verificar se o documento se refere ao C100
                var varDocFiscLinkItem = await varclsDataDocFiscLink.funcGetItemByDocTypeDocKeyDocPart(pclsFisc, pclsDoc.Chave, "C100", "", "");

                if (varDocFiscLinkItem == null)
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pDocLine.DocKey, "DOC-REFR-WHT-MAIN", string.Empty, string.Empty, pDocLine, pclsDoc, true));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Reads fields 2 to 6 and 8 to 10 by position; field 7 is not read.
        /// </summary>
        private clsEfdIcmsIpi003C113DocLine funcGetDocLine(string pLine)
        {
            clsEfdIcmsIpi003C113DocLine varrclsEfdIcmsIpi003C113DocLine = new clsEfdIcmsIpi003C113DocLine
            {
                IndOper = clsAuditGeral.funcGetValue(pLine, 2),
                IndEmit = clsAuditGeral.funcGetValue(pLine, 3),
                CodPart = clsAuditGeral.funcGetValue(pLine, 4),
                DocModel = clsAuditGeral.funcGetValue(pLine, 5),
                DocSerie = clsAuditGeral.funcGetValue(pLine, 6)
            };

            // Padded to width 3 so it lines up with the stored series padded in
            // funcCheckDocValuesAsync; "1" becomes "001".
            varrclsEfdIcmsIpi003C113DocLine.DocSerie = varrclsEfdIcmsIpi003C113DocLine.DocSerie.PadLeft(3, '0');

            varrclsEfdIcmsIpi003C113DocLine.DocNum = clsAuditGeral.funcGetValue(pLine, 8);
            // Padded to width 9 for the same reason as the series.
            varrclsEfdIcmsIpi003C113DocLine.DocNum = varrclsEfdIcmsIpi003C113DocLine.DocNum.PadLeft(9, '0');

            varrclsEfdIcmsIpi003C113DocLine.DocDate = clsAuditGeral.funcGetValue(pLine, 9);
            varrclsEfdIcmsIpi003C113DocLine.DocKey = clsAuditGeral.funcGetValue(pLine, 10);

            return varrclsEfdIcmsIpi003C113DocLine;
        }

        /// <summary>
        /// Empty until the first funcExecuteAsync call sets it.
        /// </summary>
        private string _LinePos = string.Empty;
    }
}
