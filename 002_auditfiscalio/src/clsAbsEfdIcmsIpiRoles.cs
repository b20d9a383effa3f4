/*
 * Audits a fiscal bookkeeping record (DocFiscal) against the stored electronic document (Document)
 * and writes one DocAudit row for each mismatch it finds. Derived classes supply the document part
 * and line position through the two abstract methods, and those values tag every row and link
 * written here. Each check method builds its rows through funcAddAuditAsync, which asks the
 * workflow service whether the rule applies, looks up the rule, and inserts the row.
 * funcResetAudit clears a part's earlier rows so a rerun starts from empty, and
 * funcAbsSaveDocLinkAsync records the links that funcAbsCheckDocDuplicateAsync later searches.
 * Exceptions caught inside the methods are added to the returned clsReturn instead of being
 * thrown, so callers must inspect HasError.
 */
using data.fiscal.io;
using srv.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace audit.fiscal.io
{
    /// <summary>
    /// The data-access and service objects below are created once per instance and shared by every
    /// check method, so each derived audit instance works through its own set.
    /// </summary>
    public abstract class clsAbsEfdIcmsIpiRoles
    {
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        //--------------------------------------------------------------------/
        protected clsDataDoc varclsDataDoc = new clsDataDoc();
        /// <summary>
        /// Item reader, used only by funcAbsCheckDocExistAsync and only for documents whose
        /// IndSimplesNac is set.
        /// </summary>
        protected clsDataDocItem varclsDataDocItem = new clsDataDocItem();
        /// <summary>
        /// Audit-row store, used for the bulk delete in funcResetAudit and for each insert in
        /// funcAddAuditAsync.
        /// </summary>
        protected clsDataDocAudit varclsDataDocAudit = new clsDataDocAudit();
        /// <summary>
        /// Link reader used by the duplicate check; funcAbsSaveDocLinkAsync creates its own local
        /// instance rather than using this field.
        /// </summary>
        protected clsDataDocFiscLink varclsDataDocFiscLink = new clsDataDocFiscLink();
        /// <summary>
        /// Rule catalogue that turns a rule code into the AuditRole whose AudType is copied into
        /// each audit row.
        /// </summary>
        protected clsDataAuditRole varclsDataAuditRole = new clsDataAuditRole();
        /// <summary>
        /// Manifest-code classifier used only by funcAbsCheckDocInManifestAsync.
        /// </summary>
        protected clsDFeCodes varclsDFeCodes = new clsDFeCodes();
        /// <summary>
        /// Workflow service that decides, before any row is written, whether a rule applies to a
        /// given pair of fiscal line and document.
        /// </summary>
        protected clsWorkFlowService varclsWorkFlowService = new clsWorkFlowService();

        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        //--------------------------------------------------------------------/
        abstract protected string funcObjPart();
        //--------------------------------------------------------------------/  
        abstract protected string funcLinePos();
        //--------------------------------------------------------------------/
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        public async Task<clsReturn> funcResetAudit(DocFiscal pclsFisc)
        {
            // Deletes every audit row for this DocId and this derived class's part, leaving rows
            // of other parts in place. A failure is returned as an exception entry, not thrown.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Scoping the delete by funcObjPart keeps audits produced by other derived classes
                // for the same fiscal document untouched.
                await varclsDataDocAudit.funcDeleteByDocIdObjPartAsync(
                    pclsFisc.DocId, funcObjPart());
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected async Task<clsReturn> funcAddAuditAsync(
            DocFiscal pclsFisc, string pObjKey, string pAudRole,
            string pFisValue, string pDocValue, object pFisObjLine,
            object pDocObjLine, bool pPosExec = false)
        {
            // Every audit row passes through here, so all check methods share the same skip,
            // lookup and insert rules. The pFisValue/pDocValue pair records what the bookkeeping
            // says versus what the document says; pObjKey becomes DocKey.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The workflow result becomes this method's result, so any values it carries, such
                // as SkipRole, are handed back to the caller together with any later exception.
                varclsReturnFunc = await varclsWorkFlowService
                    .funcCheckEfdIcmsRoleAsync(
                    funcObjPart(), pAudRole, pFisObjLine, pDocObjLine);

                // When the workflow check reports an error, no row is written and the error goes
                // back to the caller.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                // When SkipRole is true, the rule is suppressed for this pair and nothing is
                // inserted.
                if (varclsReturnFunc.GetObject<bool>("SkipRole"))
                {
                    return varclsReturnFunc;
                }

                // A rule code missing from the catalogue raises an exception. The catch below
                // turns it into an error entry, so one unknown code does not stop the caller's
                // other checks.
                AuditRole varclsRole =
                    varclsDataAuditRole.funcGetItemByKey(pAudRole);
                if (varclsRole == null)
                {
                    throw new Exception("Regra não encontrada. " + pAudRole);
                }

                string varEmitida = string.Empty;
                // Contains is a substring test: any key that holds the branch identifier anywhere
                // is marked "X" in Emitida, otherwise the field stays empty.
                if (pObjKey.Contains(pclsFisc.Filial))
                {
                    varEmitida = "X";
                }

                // DocPart and LinePos come from the derived class, StaType from the rule, and the
                // boolean PosExec is stored as text through funcConvBoolToStr.
                var varclsDocAudit = new DocAudit
                {
                    DocId = pclsFisc.DocId,
                    DocPart = funcObjPart(),
                    AudRole = pAudRole,
                    DocKey = pObjKey,
                    StaType = varclsRole.AudType,
                    LinePos = funcLinePos(),
                    PosExec = clsFunction.funcConvBoolToStr(pPosExec),
                    FisValue = pFisValue,
                    DocValue = pDocValue,
                    Emitida = varEmitida,
                };

                // Insertion is the last step, reached only after the skip check and rule lookup
                // have passed.
                await varclsDataDocAudit.funcInsertAsync(varclsDocAudit);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        //--------------------------------------------------------------------/
        protected async Task<clsReturn> funcAbsCheckDocStatusAsync(
            DocFiscal pclsFisc, Document pclsDoc, string DocSitua, object pFisObjLine)
        {
            // Compares the bookkeeping situation code DocSitua with the document's state, read
            // from either its Canceled flag or its cStat code, and records one row when they
            // disagree. Within each group the first matching branch wins. States that agree, or
            // have no branch, record nothing: for example, DocSitua "02" with Canceled "X" matches
            // no branch in its group. Trace: DocSitua "00", Canceled empty, cStat "101" enters the
            // first branch and records DOC-CANC-FISC-APRV with "Aprovado" against "Cancelado".
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // DocSitua "00", "01" or "08" is handled as approved in the bookkeeping, so each
                // branch below records a document state other than approved.
                if (clsFunction.IsEqual(DocSitua, "00", "01", "08", false))
                {
                    // Either the Canceled flag "X" or cStat "101" puts the document in the
                    // cancelled branch, so a document with only one of the two set still matches.
                    if (clsFunction.IsEqual(pclsDoc.Canceled, "X") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "101"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(
                            pclsFisc, pclsDoc.Chave,
                            "DOC-CANC-FISC-APRV",
                            "Aprovado", "Cancelado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "I") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "102"))
                    {
                        // Canceled "I" or cStat "102" is handled as inutilized.
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-INUT-FISC-APRV", "Aprovado",
                            "Inutilizado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "D") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "110") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "301") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "302"))
                    {
                        // Canceled "D", or cStat "110", "301" or "302", is handled as denied.
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-DENE-FISC-APRV", "Aprovado",
                            "Denegado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "R"))
                    {
                        // The rejected state is detected only through Canceled "R"; no cStat value
                        // leads here.
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-REJE-FISC-APRV", "Aprovado",
                            "Rejeitado", pFisObjLine, pclsDoc));
                    }
                }
                else if (clsFunction.IsEqual(DocSitua, "02", "03", false))
                {
                    // In the cancelled group ("02"/"03"), an empty Canceled flag or cStat "100" is
                    // handled as an approved document.
                    if (clsFunction.IsEqual(pclsDoc.Canceled, "") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "100"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-APRV-FISC-CANC", "Cancelado",
                            "Aprovado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "I") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "102"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-INUT-FISC-CANC", "Cancelado",
                            "Inutilizado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "D") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "110") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "301") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "302"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-DENE-FISC-CANC", "Cancelado",
                            "Denegado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "R"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-REJE-FISC-CANC", "Cancelado",
                            "Rejeitado", pFisObjLine, pclsDoc));
                    }
                }
                else if (clsFunction.IsEqual(DocSitua, "04"))
                {
                    // DocSitua "04" is handled as denied in the bookkeeping, so the branches
                    // record approved, inutilized, cancelled or rejected documents against it.
                    if (clsFunction.IsEqual(pclsDoc.Canceled, "") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "100"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-APRV-FISC-DENE", "Denegado",
                            "Aprovado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "I") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "102"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-INUT-FISC-DENE", "Denegado",
                            "Inutilizado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "X") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "101"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-CANC-FISC-DENE",
                            "Denegado", "Cancelado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "R"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-REJE-FISC-DENE", "Denegado",
                            "Rejeitado", pFisObjLine, pclsDoc));
                    }
                }
                else if (clsFunction.IsEqual(DocSitua, "05"))
                {
                    // DocSitua "05" is handled as inutilized in the bookkeeping, and every row
                    // here carries "Inutilizado" as the fiscal value.
                    if (clsFunction.IsEqual(pclsDoc.Canceled, "") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "100"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-APRV-FISC-INUT", "Inutilizado",
                            "Aprovado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "X") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "101"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-CANC-FISC-INUT", "Inutilizado",
                            "Cancelado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "D") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "110") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "301") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "302"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-DENE-FISC-INUT", "Inutilizado",
                            "Denegado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "R"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-REJE-FISC-INUT", "Inutilizado",
                            "Rejeitado", pFisObjLine, pclsDoc));
                    }
                }
                else if (clsFunction.IsEqual(DocSitua, "06"))
                {
                    // DocSitua "06" records the same four rules, with the same values, as the
                    // "00"/"01"/"08" group.
                    if (clsFunction.IsEqual(pclsDoc.Canceled, "X") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "101"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(
                            pclsFisc, pclsDoc.Chave,
                            "DOC-CANC-FISC-APRV",
                            "Aprovado", "Cancelado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "I") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "102"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-INUT-FISC-APRV", "Aprovado",
                            "Inutilizado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "D") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "110") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "301") ||
                        clsFunction.IsEqual(pclsDoc.cStat, "302"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-DENE-FISC-APRV", "Aprovado",
                            "Denegado", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.Canceled, "R"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(pclsFisc, pclsDoc.Chave,
                            "DOC-REJE-FISC-APRV", "Aprovado",
                            "Rejeitado", pFisObjLine, pclsDoc));
                    }

                    // Only for "06", and only when the document has XML, a second check may add
                    // DOC-NORM-FISC-COMP on top of any status row above. It fires for an NFe or
                    // NFCe whose FinNFe is not "2", or for a CTe whose TpDoc is not "1".
                    if (!clsFunction.IsEmpty(pclsDoc.HasXml))
                    {
                        if (clsFunction.funcIsNFe(pclsDoc.Model) &&
                            !clsFunction.IsEqual(pclsDoc.FinNFe, "2"))
                        {
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave,
                                "DOC-NORM-FISC-COMP",
                                "Complementar", "Normal",
                                pFisObjLine, pclsDoc));
                        }
                        else if (clsFunction.funcIsNFCe(pclsDoc.Model) &&
                            !clsFunction.IsEqual(pclsDoc.FinNFe, "2"))
                        {
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave,
                                "DOC-NORM-FISC-COMP",
                                "Complementar", "Normal",
                                pFisObjLine, pclsDoc));
                        }
                        else if (clsFunction.funcIsCTe(pclsDoc.Model) &&
                            !clsFunction.IsEqual(pclsDoc.TpDoc, "1"))
                        {
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave,
                                "DOC-NORM-FISC-COMP",
                                "Complementar", "Normal",
                                pFisObjLine, pclsDoc));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected async Task<clsReturn> funcAbsCheckDocInManifestAsync(
            DocFiscal pclsFisc, Document pclsDoc, object pFisObjLine)
        {
            // Checks the recipient manifest code of third-party documents and records at most one
            // row, with "Regular" as the fiscal value.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // A document with Emitida set is skipped and an empty result is returned, so only
                // documents with an empty Emitida are checked here.
                if (!clsFunction.IsEmpty(pclsDoc.Emitida))
                {
                    return varclsReturnFunc;
                }

                // The classifiers are tried in order (NFe disagree, NFe unknown, CTe disagree),
                // and only the first match records a row.
                if (varclsDFeCodes.IsNFeDisagree(pclsDoc.ManifCode))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pclsDoc.Chave,
                        "DOC-TERC-NFE-DISAGR", "Regular",
                        "Operação não realizada", pFisObjLine, pclsDoc));
                }
                else if (varclsDFeCodes.IsNFeUnknow(pclsDoc.ManifCode))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pclsDoc.Chave,
                        "DOC-TERC-NFE-UNKNOW", "Regular",
                        "Operação desconhecida", pFisObjLine, pclsDoc));
                }
                else if (varclsDFeCodes.IsCTeDisagree(pclsDoc.ManifCode))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pclsDoc.Chave,
                        "DOC-TERC-CTE-DISAGR", "Regular",
                        "Desacordo do Serviço", pFisObjLine, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected async Task<clsReturn> funcAbsCheckDocOperEmitAsync(
            DocFiscal pclsFisc, Document pclsDoc,
            string pIndOper, string pIndEmit, object pFisObjLine)
        {
            // Runs three independent blocks: party roles for CTe/CTe-OS, direction for
            // NFe/NFCe/CFe-SAT, then the issuer indicator. One document can therefore receive one
            // row from its model block plus one from the issuer block.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsFunction.funcIsCTe(pclsDoc.Model) ||
                    clsFunction.funcIsCTeOs(pclsDoc.Model))
                {
                    // The branch is the service taker (TomaID) but the bookkeeping indicator is
                    // not "0", so the fiscal value "1 - Prestação" is recorded against "0 -
                    // Aquisição".
                    if (clsFunction.IsEqual(pclsDoc.TomaID,
                        pclsFisc.Filial) && !clsFunction.IsEqual(pIndOper, "0"))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(
                            pclsFisc, pclsDoc.Chave,
                            "DOC-TOMAD-FISC-PREST", "1 - Prestação",
                            "0 - Aquisição", pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pclsDoc.EmitID,
                        pclsFisc.Filial) && !clsFunction.IsEqual(pIndOper, "1"))
                    {
                        // The branch is the CTe issuer but the indicator is not "1".
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(
                            pclsFisc, pclsDoc.Chave,
                            "DOC-PREST-FISC-TOMAD", "0 - Aquisição",
                            "1 - Prestação", pFisObjLine, pclsDoc));
                    }

                    // The branch is neither taker nor issuer. The two conditions above each need
                    // one of those matches, so this row never joins them.
                    if (!clsFunction.IsEqual(pclsDoc.TomaID,
                        pclsFisc.Filial) && !clsFunction.IsEqual(
                            pclsDoc.EmitID, pclsFisc.Filial))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(
                            pclsFisc, pclsDoc.Chave, "DFE-NOTE-RELATED",
                            string.Empty, string.Empty, pFisObjLine, pclsDoc));
                    }
                }

                if (clsFunction.funcIsNFe(pclsDoc.Model) ||
                    clsFunction.funcIsNFCe(pclsDoc.Model) ||
                    clsFunction.funcIsCFeSat(pclsDoc.Model))
                {
                    // When the branch is neither issuer nor recipient, the document is recorded as
                    // related and the operation indicator is not examined.
                    if (!clsFunction.IsEqual(pclsDoc.EmitID, pclsFisc.Filial) &&
                        !clsFunction.IsEqual(pclsDoc.DestinID, pclsFisc.Filial))
                    {
                        varclsReturnFunc.AddRange(await funcAddAuditAsync(
                            pclsFisc, pclsDoc.Chave, "DFE-NOTE-RELATED",
                            string.Empty, string.Empty, pFisObjLine, pclsDoc));
                    }
                    else if (clsFunction.IsEqual(pIndOper, "1"))
                    {
                        // Indicator "1" (output) on a document the branch did not issue records
                        // DOC-ENTRA-FISC-SAIDA.
                        if (!clsFunction.IsEqual(pclsDoc.EmitID, pclsFisc.Filial))
                        {
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave, "DOC-ENTRA-FISC-SAIDA",
                                "1 - Saida", "0 - Entrada", pFisObjLine, pclsDoc));
                        }
                        else if (clsFunction.IsEqual(pclsDoc.EmitID, pclsFisc.Filial) &&
                            clsFunction.IsEqual(pclsDoc.TpDoc, "0"))
                        {
                            // Indicator "1" on a document the branch did issue is flagged only
                            // when TpDoc is "0". Trace: IndOper "1", EmitID equals Filial, TpDoc
                            // "0" records "1 - Saida" against "0 - Entrada".
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave, "DOC-ENTRA-FISC-SAIDA",
                                "1 - Saida", "0 - Entrada", pFisObjLine, pclsDoc));
                        }
                    }
                    else if (clsFunction.IsEqual(pIndOper, "0"))
                    {
                        // With indicator "0", the branches are tried in order. The four-argument
                        // IsEqual uses the same list form as the DocSitua checks, so this first
                        // one needs DestinID to be neither the branch nor empty.
                        if (clsFunction.IsEqual(pclsDoc.EmitID, pclsFisc.Filial) &&
                            !clsFunction.IsEqual(
                                pclsDoc.DestinID, pclsFisc.Filial, string.Empty, false) &&
                            clsFunction.IsEqual(pclsDoc.TpDoc, "1"))
                        {
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                            pclsFisc, pclsDoc.Chave, "DOC-SAIDA-FISC-ENTRA",
                            "0 - Entrada", "1 - Saída", pFisObjLine, pclsDoc));
                        }
                        else if (clsFunction.IsEqual(pclsDoc.DestinID, pclsFisc.Filial) &&
                            clsFunction.IsEqual(pclsDoc.TpDoc, "0"))
                        {
                            // The branch is the recipient of an entry document. This records
                            // DFE-FORN-ENTRADA even though both values are "0 - Entrada".
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave, "DFE-FORN-ENTRADA",
                                "0 - Entrada", "0 - Entrada", pFisObjLine, pclsDoc));
                        }
                        else if (clsFunction.IsEqual(pclsDoc.EmitID, pclsFisc.Filial) &&
                            clsFunction.IsEqual(pclsDoc.TpDoc, "1"))
                        {
                            // Reached only when the branch issued a TpDoc "1" document whose
                            // DestinID is the branch itself or empty, because the first branch
                            // took every other recipient.
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave, "DOC-SAIDA-FISC-ENTRA",
                                "0 - Entrada", "1 - Saida", pFisObjLine, pclsDoc));
                        }
                        else if (!clsFunction.IsEqual(pclsDoc.EmitID, pclsFisc.Filial) &&
                            !clsFunction.IsEqual(
                                pclsDoc.DestinID, pclsFisc.Filial, string.Empty, false))
                        {
                            // Neither issuer nor recipient matches the branch, with DestinID not
                            // empty either; the document is recorded as related.
                            varclsReturnFunc.AddRange(await funcAddAuditAsync(
                                pclsFisc, pclsDoc.Chave, "DFE-NOTE-RELATED",
                                string.Empty, string.Empty, pFisObjLine, pclsDoc));
                        }
                    }
                }

                // Compares the bookkeeping issuer indicator with the document's Emitida marker.
                // "0" against an empty Emitida records own-issue versus third party; "1" against a
                // set Emitida records the reverse.
                if (clsFunction.IsEmpty(pclsDoc.Emitida) &&
                    clsFunction.IsEqual(pIndEmit, "0"))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pclsDoc.Chave, "DOC-TERCR-FISC-PROPR",
                        "0 - Emissão própria", "1 - Terceiros", pFisObjLine, pclsDoc));
                }
                else if (!clsFunction.IsEmpty(pclsDoc.Emitida) &&
                    clsFunction.IsEqual(pIndEmit, "1"))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pclsDoc.Chave, "DOC-PROPR-FISC-TERCR",
                        "1 - Terceiros", "0 - Emissão própria", pFisObjLine, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected async Task<clsReturn> funcAbsCheckDocExistAsync(
            DocFiscal pclsFisc, string pDocKey)
        {
            // Validates the key, loads the document for the branch, and records rows for a bad
            // check digit, a missing document, an XML error or missing XML. On success it returns
            // the document under "DocHeader" and its items under "ItemList" for later checks.
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeNumService varclsService = new clsDFeNumService();

            try
            {
                // An empty key returns an empty result with no "DocHeader" value, so callers must
                // handle its absence.
                if (string.IsNullOrEmpty(pDocKey))
                {
                    return varclsReturnFunc;
                }

                // A failed check digit is recorded, but the lookup still runs. These rows and the
                // ones below pass null for both line objects to the workflow check.
                if (!varclsService.funcIsDigitOk(pDocKey))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pDocKey, "FISC-ERROR-DOCKEY",
                        string.Empty, string.Empty, null, null));
                }

                var varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(
                    pclsFisc.Filial, pDocKey);
                // Missing document: one row is recorded and the method returns early, again
                // without "DocHeader" or "ItemList".
                if (varclsDoc == null)
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pDocKey, "DOC-NOT-FOUND",
                        string.Empty, string.Empty, null, null));
                    return varclsReturnFunc;
                }

                // An XML error counts only when FisIoApi is empty; a document with FisIoApi set is
                // not flagged here.
                if (!clsFunction.IsEmpty(varclsDoc.XmlError) &&
                    clsFunction.IsEmpty(varclsDoc.FisIoApi))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pDocKey, "DOC-ERROR-XMLJUR",
                        string.Empty, string.Empty, null, null));
                }

                // Missing XML is recorded independently of the XML-error check, so one document
                // can receive both rows.
                if (clsFunction.IsEmpty(varclsDoc.HasXml))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pDocKey, "XML-NOT-FOUND",
                        string.Empty, string.Empty, null, null));
                }

                // Items are loaded only for documents with IndSimplesNac set; otherwise the list
                // stays empty, which matches funcSimplesIcmsData ignoring items for such
                // documents.
                var varclsItemList = new List<DocItem>();
                if (!clsFunction.IsEmpty(varclsDoc.IndSimplesNac))
                {
                    varclsItemList = await varclsDataDocItem
                        .funcGetListByChaveAsync(varclsDoc.Chave);
                }

                // These names are the keys callers use to read the loaded header and item list
                // back out of the result.
                varclsReturnFunc.AddValue(new clsValue(
                    "DocHeader", varclsDoc));
                varclsReturnFunc.AddValue(new clsValue(
                    "ItemList", varclsItemList));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected async Task<clsReturn> funcAbsCheckDocDuplicateAsync(
            DocFiscal pclsFisc, Document pclsDoc,
            string pDocSitua, object pFisObjLine)
        {
            // Looks for existing links of this document key for the same part and situation. A
            // link from this same fiscal document records DOC-DUPLIC-CURRENT; links only from
            // other fiscal documents record DOC-DUPLIC-OTHERS; no links records nothing.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Links saved by funcAbsSaveDocLinkAsync carry the same DocKey, DocPart, DocStat
                // and DocFisc, so whether a line meets its own saved link depends on whether it
                // was saved before this check ran.
                var varclsFiscLinks = await varclsDataDocFiscLink.funcGetListAsync(
                    pclsFisc, pclsDoc.Chave, funcObjPart(), pDocSitua);

                // Matching the current DocId takes precedence; the "others" row is written only
                // when none of the links belong to this fiscal document.
                if (varclsFiscLinks.Any(r => clsFunction
                    .IsEqual(r.DocFisc, pclsFisc.DocId)))
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pclsDoc.Chave, "DOC-DUPLIC-CURRENT",
                        string.Empty, string.Empty, pFisObjLine, pclsDoc));
                }
                else if (varclsFiscLinks.Count > 0)
                {
                    varclsReturnFunc.AddRange(await funcAddAuditAsync(
                        pclsFisc, pclsDoc.Chave, "DOC-DUPLIC-OTHERS",
                        string.Empty, string.Empty, pFisObjLine, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected async Task<clsReturn> funcAbsSaveDocLinkAsync(
            DocFiscal pclsFisc, Document pclsDoc, string pDocSitua)
        {
            // Stores the key-to-fiscal-document link that later duplicate checks search, tagged
            // with this part and the given situation.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // A fresh data object is created for this insert instead of using the shared field
                // of the same name.
                var varclsDataDocFiscLink = new clsDataDocFiscLink();
                // Filial, DocType and DocDate are copied from the fiscal record; DocPart comes
                // from the derived class, as in the audit rows.
                var varclsDocFiscLink = new DocFiscLink
                {
                    DocKey = pclsDoc.Chave,
                    DocFisc = pclsFisc.DocId,
                    Filial = pclsFisc.Filial,
                    DocType = pclsFisc.DocType,
                    DocDate = pclsFisc.DocDate,
                    DocPart = funcObjPart(),
                    DocStat = pDocSitua
                };
                await varclsDataDocFiscLink.funcInsertAsync(varclsDocFiscLink);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected class clsSimplesIcms
        {
            /// <summary>
            /// Both totals stay empty strings when the document is not Simples Nacional, so callers
            /// can tell "not applicable" apart from a computed zero.
            /// </summary>
            public string IcmsBase { get; set; } = string.Empty;
            public string IcmsValor { get; set; } = string.Empty;
        }
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/  
        //--------------------------------------------------------------------/
        protected clsSimplesIcms funcSimplesIcmsData(Document pclsDoc,
            List<DocItem> pclsItemList)
        {
            // Adds up the Simples Nacional ICMS credit and its base over the items and returns
            // both totals as text.
            var varRetuData = new clsSimplesIcms();
            var varIcmsTot = 0.0d;
            var varIcmsVlr = 0.0d;

            // A document with an empty IndSimplesNac returns the empty-string result, whatever the
            // item list holds.
            if (clsFunction.IsEmpty(pclsDoc.IndSimplesNac))
            {
                return varRetuData;
            }

            foreach (var item in pclsItemList)
            {
                // Items whose credit value is zero, negative or unparsable as a positive number
                // are skipped entirely, so they add to neither the value nor the base.
                var varValorIcms = clsFunction.funcConvStrToDouble(item.ICMSCredSnValor, false);
                if (varValorIcms <= 0)
                {
                    continue;
                }

                varIcmsVlr += varValorIcms;
                var varItemArray = clsFunction
                    .funcConvStrToDouble(item.ICMSBase, false);
                // When an item has no positive ICMS base, its product value is used instead.
                // Trace: item A credit 10, base 0, vProd 100; item B credit 0, base 50; the totals
                // are a base of 100 and a value of 10, and B is skipped.
                if (varItemArray <= 0)
                {
                    varItemArray = clsFunction
                        .funcConvStrToDouble(item.vProd, false);
                }
                varIcmsTot += varItemArray;
            }
            // double.ToString() formats with the current culture, so the decimal separator in
            // these strings follows the running thread's culture.
            varRetuData.IcmsBase = varIcmsTot.ToString();
            varRetuData.IcmsValor = varIcmsVlr.ToString();

            return varRetuData;
        }
        //--------------------------------------------------------------------/
        //------------------------------------------------------------------/
    }
}
