/*
 * Imports an NFC-e XML into the document store once per registered branch (filial) that the parser
 * links to it. The parser reads the header, the branch list and the duplicate list, then the
 * items. Each branch gets its own clone of the header, which is filtered by scan period and scope,
 * merged with any stored record, then inserted or updated. Its status and XML are saved, and
 * status queries, interface and analysis tasks follow. The `_Reload` flag passed to both this
 * class and the parser turns off most of these follow-up steps. Every outcome goes into one
 * `clsReturn` built up across the branch loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLNFCeDoc : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Built in the constructor with the same configuration and reload flag as this instance,
        /// so header and item reads follow the same reload mode as the save.
        /// </summary>
        private clsNFeXmlParser _clsDFeParser;

        public clsXMLNFCeDoc(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload    = pReload;

            _clsDFeParser = new clsNFeXmlParser(_clsConfig, pReload);
        }

        #region Funções Publicas

        /// <summary>
        /// Returns early with the parser's own result when the header or item read reports an
        /// error. Otherwise it builds `varclsReturnFunc` with a `ProcType` per skipped branch, the
        /// count flag and optional object for the first saved branch, and messages from failed
        /// follow-up tasks. Any exception is caught and added to the result instead of propagating,
        /// and database writes made before it stay in place.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            bool       varReturnedSaved = false;

            clsDataDoc          varclsDataDoc  = new clsDataDoc();
            clsDataDocItem      varclsDataItem = new clsDataDocItem();

            try
            {
                // The header result carries three named objects, "Object", "ObjFilialList" and
                // "ObjDuplicateList", read back just below.
                clsReturn varclsDFeReturn = await _clsDFeParser.funcReadNFeHeaderAsync(pOptions);

                if (varclsDFeReturn.HasError)
                {
                    return varclsDFeReturn;
                }

                Document varDocHeader = varclsDFeReturn.GetObject<Document>("Object");

                List<FilialView>    varclsFilialList    = varclsDFeReturn.GetObject<List<FilialView>>("ObjFilialList");
                List<DocDuplicate>  varclsDuplicateList = varclsDFeReturn.GetObject<List<DocDuplicate>>("ObjDuplicateList");

                // Tested before the header null check, so a document with no branch list reports
                // enWithoutLink as a warning even when its header could not be read.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));

                    clsMessage varclsMessage = new clsMessage("W", "888", "Documento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");

                    varclsReturnFunc.AddMessage(varclsMessage);

                    return varclsReturnFunc;
                }

                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));

                    clsMessage varclsMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");

                    varclsReturnFunc.AddMessage(varclsMessage);

                    return varclsReturnFunc;
                }

                // Items are parsed from the already validated header plus the raw XML. They are
                // read once and shared by every branch iteration.
                clsReturn varclsItensReturn = _clsDFeParser.funcReadItens(varDocHeader, pOptions.ParXmlObject);

                if (varclsItensReturn.HasError)
                {
                    return varclsItensReturn;
                }

                List<DocItem> varDocItens = varclsItensReturn.GetObject<List<DocItem>>("Object");

                // Keeps the items from being saved more than once. They are saved by the first
                // branch that inserts or replaces its record, and by no branch if all are skipped.
                bool varDocItemIsAdded = false;

                // Upper-casing lets the later "SEFAZ" comparisons match regardless of how the
                // caller spelled the source. A missing source falls back to the empty default.
                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "")
                                                 .ToUpper();

                // Juridical validation runs for non-SEFAZ sources, or for any source when the call
                // comes through the fiscal IO API. It is then triggered either by the explicit
                // option or by a non-empty `DocInXmlJurVal` on the channel. Both branches do the
                // same call.
                if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true) || pOptions.ParFiscIoApi == true)
                {
                    if (pOptions.ParXmlJurVal == true)
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                    else if (pOptions.ParChannel != null && !string.IsNullOrEmpty(pOptions.ParChannel.DocInXmlJurVal))
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                }

                // The event link is applied to the shared header before the loop, so every branch
                // clone already includes it.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);

                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    bool varNewHeader = false;

                    // A fresh clone per branch keeps branch-specific fields such as `Filial` and
                    // `Emitida` from leaking into the next iteration.
                    Document varDocItem = varDocHeader.GetClone();
                    varDocItem.Filial = varFilialItem.CNPJ;

                    // Período de Varredura

                    bool varIsOnScanPeriod = await funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader);

                    // The scan-period check is given the shared header, not the branch clone. A
                    // branch outside the period records the NSU, when one came in, and
                    // `enOutOfEscope`, then moves on to the next branch.
                    if (!varIsOnScanPeriod)
                    {
                        if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                        }

                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    // "X" marks the document as issued by this branch, because the branch CNPJ
                    // equals the emitter ID. Otherwise the flag is cleared, since the clone may
                    // carry a value from the header.
                    if (clsFunction.IsEqual(varDocItem.Filial, varDocItem.EmitID))
                    {
                        varDocItem.Emitida = "X";
                    }
                    else
                    {
                        varDocItem.Emitida = string.Empty;
                    }

                    // Documento no Escopo

                    bool varIsInEscope = await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocItem, 3);

                    // A document outside the channel's scope for this branch is skipped with the
                    // same `enOutOfEscope` code used for the scan period.
                    if (!varIsInEscope)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    Document varDocBuffer = null;
                    bool     varIsToReplace = false;

                    // Documento Existente

                    Document varDoc = await varclsDataDoc.funcGetItemByKeyAsync(varDocItem.Filial, varDocItem.Chave);

                    // No stored record for this branch and key means the document goes down the
                    // insert path.
                    if (varDoc == null)
                    {
                        varNewHeader = true;
                    }
                    else
                    {
                        // A clone of the stored record is taken before any merge. It is later
                        // handed to `funcSetBuffer` as the prior state for the update.
                        varDocBuffer = varDoc.GetClone();

                        // With reload mode passed in, this decides whether the incoming XML
                        // supersedes the stored record. If it does not, the branch reports
                        // `enXmlLoaded` and writes nothing.
                        varIsToReplace = funcIsDocToReplace(varDoc, varDocItem, _Reload);

                        if (!varIsToReplace)
                        {
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));

                            continue;
                        }

                        // Carries stored data into the incoming item before it is written back
                        // with an update.
                        varDocItem = funcSetDocData(varDoc, varDocItem, varIsToReplace);
                    }

                    // Items are saved only when this branch will actually write a header, and only
                    // if no earlier branch has already saved them.
                    if (!varDocItemIsAdded && (varNewHeader || varIsToReplace))
                    {
                        varDocItemIsAdded = await funcSaveDocItensAsync(varDocItens);
                    }

                    varDocItem.HasXml = "X";
                    varDocItem.FisIoApi = clsFunction.funcConvBoolToStr(pOptions.ParFiscIoApi);

                    // Valida Camadas do Documento/Evento

                    if (clsFunction.IsEmpty(varDocItem.Protc) && clsFunction.IsEmpty(varDocItem.XmlError))
                    {
                        // A document with no protocol and no earlier XML error gets error code
                        // "0010", so it is not stored as error-free.
                        varDocItem.XmlError = "0010";
                    }

                    // Load source, date (yyyy.MM.dd) and time (HH:mm:ss) are stamped only on a
                    // normal load. A reload keeps whatever the clone or merge already holds.
                    if (!_Reload)
                    {
                        varDocItem.XmlSource = pOptions.ParDFeSource;
                        varDocItem.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                        varDocItem.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                    }

                    // An explicit batch number in the options takes priority over the channel's
                    // batch number. With neither, the field is left as it is.
                    if (!string.IsNullOrEmpty(pOptions.ParBatchNum))
                    {
                        varDocItem.BatchNum = pOptions.ParBatchNum;
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        varDocItem.BatchNum = pOptions.ParChannel.BatchNum;
                    }

                    // Errors from tag setting are collected but do not stop the save. A returned
                    // document replaces the working item only when it is not null.
                    clsReturn varclsReturn = await funcTagSettingAsync(varDocItem, pOptions.ParChannel);

                    if (varclsReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturn.Messages);
                    }

                    Document varNewItem = varclsReturn.GetObject<Document>("Object");

                    if (varNewItem != null)
                    {
                        varDocItem = varNewItem;
                    }

                    // Set for both paths: null for a new header, the pre-merge clone for an
                    // existing one.
                    varclsDataDoc.funcSetBuffer(varDocBuffer);

                    if (varNewHeader)
                    {
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                    }

                    // Status is saved after the record write, using the final working item.
                    await funcSaveDocStatusAsync(varDocItem);

                    // Salvar o XML do documento

                    if (!_Reload)
                    {
                        // On reload the stored XML file is not rewritten.
                        await funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocItem, false);
                    }

                    // Status queries and download tasks are only scheduled for sources other than
                    // SEFAZ. Without a channel, the web-service query runs unless the caller set
                    // `ParNotStQuery`.
                    if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true))
                    {
                        if (pOptions.ParChannel == null)
                        {
                            if (!_Reload && pOptions.ParNotStQuery == false)
                            {
                                clsReturn varclsReturnCons  = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocItem, pOptions.ParDFeSource, false, 3);

                                if (varclsReturnCons.HasError)
                                {
                                    varclsReturnFunc.AddRange(varclsReturnCons);
                                }
                            }
                        }
                        else
                        {                            
                            // With a channel, an item that has an XML error and a channel with
                            // `DocInNoValDown` set gets a download task by key and batch. An
                            // error-free item with `DocInValdQuery` set gets a status query
                            // instead. Any other case falls through to the web-service query.
                            if (!string.IsNullOrEmpty(varDocItem.XmlError) && !string.IsNullOrEmpty(pOptions.ParChannel.DocInNoValDown))
                            {
                                if (!_Reload)
                                {
                                    clsReturn varclsReturnTask  = await funcAddTaskToDownloadWithoutManAsync(varFilialItem, varDocItem.Chave, varDocItem.BatchNum);

                                    if (varclsReturnTask.HasError)
                                    {
                                        varclsReturnFunc.AddRange(varclsReturnTask);
                                    }
                                }
                            }
                            else if (string.IsNullOrEmpty(varDocItem.XmlError) && !string.IsNullOrEmpty(pOptions.ParChannel.DocInValdQuery))
                            {
                                if (!_Reload)
                                {
                                    clsReturn varclsReturnCons  = await funcTaskStatusQueryWithouManAsync(varFilialItem, varDocItem, varDocItem.BatchNum);

                                    if (varclsReturnCons.HasError)
                                    {
                                        varclsReturnFunc.AddRange(varclsReturnCons);
                                    }
                                }
                            }
                            else
                            {
                                // Fallback branch for a channel with neither setting matching,
                                // handled the same way as the no-channel case.
                                if (!_Reload)
                                {
                                    clsReturn varclsReturnCons  = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocItem, pOptions.ParDFeSource, false, 3);

                                    if (varclsReturnCons.HasError)
                                    {
                                        varclsReturnFunc.AddRange(varclsReturnCons);
                                    }
                                }
                            }
                        }
                    }

                    // Interface

                    if (!_Reload)
                    {
                        // The interface task is queued per saved branch, not only once per
                        // document.
                        clsReturn varclsReturnInter = await funcTaskInterfaceDocAsync(varFilialItem, varDocItem);

                        if (varclsReturnInter.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnInter);
                        }
                    }

                    // Análise XML

                    if (!_Reload)
                    {
                        // XML analysis also runs per saved branch, and its errors are added to the
                        // combined result.
                        clsReturn varclsReturnXml = await funcDocAnalizerAsync(varDocItem);

                        if (varclsReturnXml.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnXml);
                        }
                    }

                    // Only the first branch that reaches this point reports. "NFCeDocOut" is added
                    // when the access key contains that branch's CNPJ, otherwise "NFCeDocInb". The
                    // document object is added only when the caller asked for it.
                    if (varReturnedSaved == false)
                    {
                        if (varDocItem.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFCeDocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFCeDocInb", "1"));
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocItem));
                        }

                        varReturnedSaved = true;
                        varDocBuffer = null;
                    }
                }

                // When every branch was skipped, the result returns here with only its `ProcType`
                // values and any NSU. Duplicates are not touched and no trailing NSU is added.
                if (!varReturnedSaved)
                {
                    return varclsReturnFunc;
                }

                // Duplicidades

                if (varclsDuplicateList != null && varclsDuplicateList.Count > 0)
                {
                    // Duplicates are upserted by key and `nDup`. A missing row is inserted, and an
                    // existing row is updated only when `funcIsEqual` finds a difference.
                    clsDataDocDuplicate varDataDuplicate = new clsDataDocDuplicate();

                    foreach (DocDuplicate varDup in varclsDuplicateList)
                    {
                        DocDuplicate varDupClone = await varDataDuplicate.funcGetItemByKeyAsync(varDup.Chave, varDup.nDup);

                        if (varDupClone == null)
                        {
                            await varDataDuplicate.funcInsertAsync(varDup);
                        }
                        else if (!varDataDuplicate.funcIsEqual(varDup, varDupClone))
                        {
                            await varDataDuplicate.funcUpdateAsync(varDup);
                        }
                    }
                }

                // The NSU is added once more at the end for a saved document. A branch that was
                // out of the scan period may already have added it.
                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception ex)
            {
                // Turns any exception into a result entry, so callers always get a `clsReturn` and
                // must check it for errors.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        #endregion Funções Publicas
    }
}
