/*
 * Stores a full NFe XML for every registered branch it belongs to. First, exception rules are
 * applied, and they may replace the XML. Then clsNFeXmlParser reads the header, the branch list,
 * the duplicates and the items. Non-SEFAZ input can also get legal validation. Each branch then
 * gets its own clone of the header: the clone is filtered, items are saved once, and the header is
 * inserted or updated together with its status. Depending on the source and the channel settings,
 * a backup, status-query or download task is queued. After the loop, provided at least one branch
 * was saved, the duplicates are synchronised and the Siscomex balance and scheduling are run.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;

using util.fiscal.io;
using data.fiscal.io;
using srv.fiscal.io.Siscomex;

namespace srv.fiscal.io
{
    public class clsXMLNFeDoc: clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// The parser is built with the same configuration and reload flag as this class, so header
        /// reading follows the same mode.
        /// </summary>
        clsNFeXmlParser _clsDFeParser;
        clsComexAverbService _clsComexService = new clsComexAverbService();

        //#################################################################################
        public clsXMLNFeDoc(data.fiscal.io.Configuration pclsConfig, bool pReload = false)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;

            _clsDFeParser = new clsNFeXmlParser(_clsConfig, pReload);
        }

        //#################################################################################
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            bool varReturnedSaved = false;
            clsDataDoc varclsDataDoc = new clsDataDoc();
            clsDataDocItem varclsDataDocItem = new clsDataDocItem();

            try
            {
                // Exception rules run first. An error is returned unchanged. A result with
                // ActionDone false stops with a warning. Otherwise any replacement XML is written
                // back into the caller's options, and every later step reads that replacement.
                clsReturn varclsReturnException = await funcNFeXmlExceptAsync(pOptions.ParXmlObject);

                if (varclsReturnException.HasError == true)
                {
                    return varclsReturnException;
                }
                else if (varclsReturnException.ActionDone == false)
                {
                    clsMessage varclsMessageProc = new clsMessage("W", "888", "Regras de Excessão ! Doc. não vinculado a empresa cadastrada no Monitor. ", null, "");
                    varclsReturnFunc.AddMessage(varclsMessageProc);
                    return varclsReturnFunc;
                }

                object varObject = varclsReturnException.GetObject("Object");
                if (varObject != null)
                {
                    pOptions.ParXmlObject = (System.Xml.XmlDocument)varObject;
                }

                // Return
                clsReturn varclsReturnReadHeader = await _clsDFeParser.funcReadNFeHeaderAsync(pOptions);

                // An error from reading the header is returned as is, and nothing is saved.
                if (varclsReturnReadHeader.HasError == true)
                {
                    return varclsReturnReadHeader;
                }

                // Return
                data.fiscal.io.Document varDocHeader = (data.fiscal.io.Document)varclsReturnReadHeader.GetObject("Object");
                List<data.fiscal.io.FilialView> varclsFilialList = (List<data.fiscal.io.FilialView>)varclsReturnReadHeader.GetObject("ObjFilialList");
                // The duplicates list can be absent. It is only used after the branch loop, and
                // only when something was saved.
                List<data.fiscal.io.DocDuplicate> varclsDuplicateList = (List<data.fiscal.io.DocDuplicate>)varclsReturnReadHeader.GetObject("ObjDuplicateList");


                // The branch list is checked before the header, exactly as in the summary flow. A
                // missing list is reported as a document without link.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMessageProc = new clsMessage("W", "888", "Documento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessageProc);

                    return varclsReturnFunc;
                }
                else if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varclsMessageProc = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessageProc);

                    return varclsReturnFunc;
                }

                // Return
                clsReturn varclsReturnItens = _clsDFeParser.funcReadItens(varDocHeader, pOptions.ParXmlObject);

                // Items are parsed once from the header and the XML before the loop. A parsing
                // error aborts the whole save.
                if (varclsReturnItens.HasError == true)
                {
                    return varclsReturnItens;
                }

                // Return
                List<DocItem> varDocItens = (List<DocItem>)varclsReturnItens.GetObject("Object");
                // The items are shared by every branch and are meant to be saved only once. This
                // flag records whether that save has succeeded.
                bool varDocItemIsAdded = false;

                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                // Legal validation is applied only when the source is not SEFAZ or the document
                // came through the API. It also needs either ParXmlJurVal or a non-empty
                // DocInXmlJurVal on the channel.
                if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true) || pOptions.ParFiscIoApi == true)
                {
                    if (pOptions.ParXmlJurVal == true)
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        if (!string.IsNullOrEmpty(pOptions.ParChannel.DocInXmlJurVal))
                        {
                            varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                        }
                    }
                }

                // The event link is resolved once on the shared header, before any branch clones
                // it.
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);

                // Loop de Filiais
                foreach (data.fiscal.io.FilialView varFilialItem in varclsFilialList)
                {
                    bool varNewHeader = false;
                    // Each branch gets its own clone, so branch-specific fields and merges stay
                    // isolated.
                    data.fiscal.io.Document varDocItem = varDocHeader.GetClone();

                    varDocItem.Filial = varFilialItem.CNPJ;

                    // Check DFe IsOnScanPeriod
                    bool varDFeInIsOnScanPeriod = await funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader);
                    // The scan period is tested against the shared header. A failing branch is
                    // recorded as out of scope, together with the NSU when one is present.
                    if (varDFeInIsOnScanPeriod == false)
                    {
                        if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                        }

                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    // #################
                    // Este Campo Emitida Marca se o Documento é emitido na Filial Corrente , usado como Filtro no Web
                    // NFe de Saída Própria ?
                    if (clsFunction.IsEqual(varDocItem.Filial, varDocItem.EmitID) == true)
                    {
                        // This test compares the branch exactly with EmitID. The inbound/outbound
                        // flag further down instead checks whether the access key contains the
                        // CNPJ.
                        varDocItem.Emitida = "X";
                    }
                    else
                    {
                        varDocItem.Emitida = string.Empty;
                    }
                    // #################

                    // Return Check Interface
                    bool varCheck = await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocItem);
                    // A branch rejected by the interface check is marked out of scope and skipped.
                    if (varCheck == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    data.fiscal.io.Document varDocBuffer = null;
                    // Declared outside the lookup branch so the item-save condition below can see
                    // whether a replace happened.
                    bool varIsToReplace = false;

                    // The lookup by branch and key decides between insert and update. An existing
                    // record must also pass funcIsDocToReplace, or the branch is reported as
                    // already loaded.
                    data.fiscal.io.Document varDocVerRepeat = await varclsDataDoc.funcGetItemByKeyAsync(varDocItem.Filial, varDocItem.Chave);

                    // Novo Header
                    if (varDocVerRepeat == null)
                    {
                        varNewHeader = true;
                    }
                    else
                    {
                        varDocBuffer = varDocVerRepeat.GetClone();

                        varIsToReplace = funcIsDocToReplace(varDocVerRepeat, varDocItem, _Reload);
                        if (varIsToReplace == false)
                        {
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                            continue;
                        }

                        varDocItem = funcSetDocData(varDocVerRepeat, varDocItem, varIsToReplace);
                    }

                    // Salvar os Itens
                    if (!varDocItemIsAdded && (varNewHeader || varIsToReplace))
                    {
                        // Items are saved for the first branch that inserts or replaces. The flag
                        // takes the save's own return value, so if that value is false, the next
                        // eligible branch tries again.
                        varDocItemIsAdded = await funcSaveDocItensAsync(varDocItens);
                    }

                    // NFe Doc ! Head Saved !
                    varDocItem.HasXml = "X";
                    // HasXml marks that the full XML, not just a summary, is behind this header.
                    // The API flag is stored in its string form.
                    varDocItem.FisIoApi = clsFunction.funcConvBoolToStr(pOptions.ParFiscIoApi);

                    // Sem Status, Inclui Erro
                    if (clsFunction.IsEmpty(varDocItem.Protc) && clsFunction.IsEmpty(varDocItem.XmlError))
                    {
                        // The code is set only when no other error is already recorded. A
                        // non-empty XmlError later decides which channel task is queued.
                        varDocItem.XmlError = "0010"; // Protocolo ou Motivo não informados ou inválidos
                    }

                    // Get XML Settings
                    if (_Reload == false)
                    {
                        // Source and load time are stamped only outside reload. During reload they
                        // stay as the clone or merge left them.
                        varDocItem.XmlSource = pOptions.ParDFeSource;
                        varDocItem.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                        varDocItem.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                    }

                    // Batch number precedence: the explicit option first, otherwise the channel's
                    // batch number.
                    if (!string.IsNullOrEmpty(pOptions.ParBatchNum))
                    {
                        varDocItem.BatchNum = pOptions.ParBatchNum;
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        varDocItem.BatchNum = pOptions.ParChannel.BatchNum;
                    }

                    // Return TagSetting !
                    // Nome que tem que aparecer.
                    clsReturn varclsReturnTagSetting = await funcTagSettingAsync(varDocItem, pOptions.ParChannel);
                    // Tag-setting errors are collected as messages, and a converted document, when
                    // returned, replaces the working copy.
                    if (varclsReturnTagSetting.HasError == true)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTagSetting.Messages);
                    }

                    data.fiscal.io.Document varDocConv = varclsReturnTagSetting.GetObject<data.fiscal.io.Document>("Object");
                    if (varDocConv != null)
                    {
                        varDocItem = varDocConv;
                    }

                    // Excession
                    varclsDataDoc.funcSetBuffer(varDocBuffer);

                    // Save Header
                    if (varNewHeader == true)
                    {
                        // The buffer set just above carries the pre-merge copy for updates and
                        // null for inserts.
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                    }

                    // Save Status Doc !
                    await funcSaveDocStatusAsync(varDocItem);

                    // Xml Backup
                    if (!_Reload)
                    {
                        // The raw XML is backed up per branch, and only outside reload.
                        await funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocItem);
                    }

                    // Protocol Not Valid - Refresh
                    if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true))
                    {
                        // Status refresh applies only to sources other than SEFAZ. Without a
                        // channel, a web-service status query runs unless this is a reload or
                        // ParNotStQuery is set.
                        if (pOptions.ParChannel == null)
                        {
                            if (_Reload == false && pOptions.ParNotStQuery == false)
                            {
                                clsReturn varclsReturnTaskQuery = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocItem, varDFeSource, false, 3);
                                if (varclsReturnTaskQuery.HasError == true)
                                {
                                    varclsReturnFunc.AddRange(varclsReturnTaskQuery);
                                }
                            }
                        }
                        else
                        {
                            // With a channel, a recorded XML error plus DocInNoValDown queues a
                            // download of the key.
                            if (!string.IsNullOrEmpty(varDocItem.XmlError) && !string.IsNullOrEmpty(pOptions.ParChannel.DocInNoValDown))
                            {
                                if (!_Reload)
                                {
                                    clsReturn varclsReturnTaskQuery = await funcAddTaskToDownloadWithoutManAsync(varFilialItem, varDocItem.Chave, varDocItem.BatchNum);
                                    if (varclsReturnTaskQuery.HasError == true)
                                    {
                                        varclsReturnFunc.AddRange(varclsReturnTaskQuery);
                                    }
                                }
                            }
                            else if (string.IsNullOrEmpty(varDocItem.XmlError) && !string.IsNullOrEmpty(pOptions.ParChannel.DocInValdQuery))
                            {
                                if (!_Reload)
                                {
                                    clsReturn varclsReturnTaskQuery = await funcTaskStatusQueryWithouManAsync(varFilialItem, varDocItem, varDocItem.BatchNum);
                                    if (varclsReturnTaskQuery.HasError == true)
                                    {
                                        varclsReturnFunc.AddRange(varclsReturnTaskQuery);
                                    }
                                }
                            }
                            // XML Não Valido e Sem Check de Rotina !
                            else
                            {
                                // Covers the two remaining cases: an error without DocInNoValDown,
                                // and no error without DocInValdQuery. Both fall back to the
                                // web-service status query with the raw source value.
                                if (!_Reload)
                                {
                                    clsReturn varclsReturnTaskQuery = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocItem, pOptions.ParDFeSource, false, 3);
                                    if (varclsReturnTaskQuery.HasError == true)
                                    {
                                        varclsReturnFunc.AddRange(varclsReturnTaskQuery);
                                    }
                                }
                            }
                        }
                    }

                    // Check Interface Doc
                    if (_Reload == false)
                    {
                        // Interface and analyzer task errors are merged into the result, and the
                        // loop goes on.
                        clsReturn varclsReturnTaskInterface = await funcTaskInterfaceDocAsync(varFilialItem, varDocItem, null);
                        if (varclsReturnTaskInterface.HasError == true)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTaskInterface);
                        }
                    }

                    // Doc Analizer
                    if (_Reload == false)
                    {
                        clsReturn varclsReturnTask = await funcDocAnalizerAsync(varDocItem);
                        if (varclsReturnTask.HasError == true)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTask);
                        }
                    }

                    // Retorna as Informações do Doc
                    if (varReturnedSaved == false)
                    {
                        // The direction flag and the optional returned object come only from the
                        // first saved branch. A branch whose CNPJ appears in the key counts as
                        // outbound.
                        if (varDocItem.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFeDocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFeDocInb", "1"));
                        }

                        if (pOptions.ParRetObject == true)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocItem));
                        }

                        varReturnedSaved = true;
                        varDocBuffer = null;
                    }
                } // Fim Loop de Filiais

                // Nada Feito !
                if (varReturnedSaved == false)
                {
                    // No branch was saved, so duplicates, Siscomex steps and the final NSU are all
                    // skipped.
                    return varclsReturnFunc;
                }

                // Apaga os Duplicatas e Inclui os de novo !
                if (varclsDuplicateList != null && varclsDuplicateList.Count > 0)
                {
                    clsDataDocDuplicate varDataDuplicate = new clsDataDocDuplicate();
                    // Each duplicate is looked up by key and installment number. It is inserted
                    // when absent and updated only when funcIsEqual reports a difference. Stored
                    // duplicates that are not in the list are left untouched.
                    foreach (data.fiscal.io.DocDuplicate varDup in varclsDuplicateList)
                    {
                        data.fiscal.io.DocDuplicate varDupDB = await varDataDuplicate.funcGetItemByKeyAsync(varDup.Chave, varDup.nDup);
                        if (varDupDB == null)
                        {
                            await varDataDuplicate.funcInsertAsync(varDup);
                        }
                        else if (varDataDuplicate.funcIsEqual(varDup, varDupDB) == false)
                        {
                            await varDataDuplicate.funcUpdateAsync(varDup);
                        }
                    }
                }

                // Find An Processa Export do SISCOMEX se for o Caso !!
                clsReturn varclsReturnBalance = await _clsComexService.funcDoBalanceAsync(varDocHeader, true);

                // The Siscomex balance is computed from the shared header, not from a branch
                // clone. Its errors are merged into the result without stopping the save.
                if (varclsReturnBalance.HasError == true)
                {
                    varclsReturnFunc.AddRange(varclsReturnBalance);
                }

                // Scheduling receives the full branch list from the header read, including
                // branches that were skipped as out of scope or already loaded.
                clsReturn varclsReturnSchedule = await _clsComexService.funcScheduleTaskToQueryNFeOnComexAsync(varclsFilialList, varDocHeader);

                if (varclsReturnSchedule.HasError == true)
                {
                    varclsReturnFunc.AddRange(varclsReturnSchedule);
                }

                // Registra no Retorno o NSU
                if (!clsFunction.IsEmpty(pOptions.ParNSUGov))
                {
                    // Adds the NSU after a successful save. Values added earlier for skipped
                    // branches stay in the result.
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the data layer, ends up in the result instead
                // of being rethrown.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
