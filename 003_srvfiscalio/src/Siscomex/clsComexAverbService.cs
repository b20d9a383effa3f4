/*
 * Schedules background tasks for export documents and works out how much of each document has been
 * averbed, storing the result on its items and documents. The three scheduling methods each check
 * for empty input, a parameter value or branch settings, then pass document keys (Chave) to
 * clsTaskScheduler and collect its errors in a clsReturn. The balance methods load all documents
 * that share a key and sum the qItem of the Event790700 records for each item. They write
 * ComexQtdAverb on each DocItem and a one-letter ComexAverbStat on each Document. Once a document
 * is completed or exceeded, its NF-e DU-E list scan task is deleted, and the scan scheduler
 * refuses to schedule such documents. Every method catches exceptions into the returned clsReturn
 * instead of throwing.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Siscomex
{
    //
    // Atualizar estado agregado com base nos itens de documentos.
    //
    public class clsComexAverbService
    {
        /// <summary>
        /// The data-access objects and the task scheduler are created with the service and shared
        /// by all of its methods; the service keeps no other state.
        /// </summary>
        private clsDataDoc _clsDataDoc = new clsDataDoc();
        private clsDataDocItem _clsDataDocItem = new clsDataDocItem();
        private clsDataParameter _clsDataParam = new clsDataParameter();
        private clsDataEvent790700 _clsDataEvt790700 = new clsDataEvent790700();
        private clsTaskScheduler _clsTaskScheduler = new clsTaskScheduler();

        //
        // Agendar tarefa para tentar baixar a NF-e no SEFAZ
        //
        public async Task<clsReturn> funcScheduleTaskToDownNFeOnSefazAsync(List<Document> pDocList, string pBatchNum)
        {
            // Returns an empty clsReturn without setting ActionDone when the list is null or empty
            // or the Export-Siscomex-DowAutoNFe parameter is empty. ActionDone is set only after
            // the loop runs to its end.
            var varclsReturnFunc = new clsReturn();
            try
            {
                if (pDocList == null)
                {
                    return varclsReturnFunc;
                }
                if (pDocList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                // The parameter acts only as an on/off switch: any non-empty value turns
                // scheduling on.
                string varDowAutoNFe = await _clsDataParam.funcGetAsync("Export-Siscomex-DowAutoNFe");
                if (clsFunction.IsEmpty(varDowAutoNFe))
                {
                    return varclsReturnFunc;
                }

                // Holds the keys already scheduled in this call, so documents that share a key get
                // one task. A key is added only after its task is created without error, so a
                // later document with the same key tries the scheduling again.
                List<string> varTaskNFeListDone = new List<string>();
                foreach (Document varclsDoc in pDocList)
                {
                    if (clsFunction.IsEmpty(varDowAutoNFe))
                    {
                        break;
                    }
                    if (varTaskNFeListDone.Contains(varclsDoc.Chave))
                    {
                        continue;
                    }
                    // A document is skipped when it has XML and no XML error. Documents with no
                    // XML, or whose XML carries an error, are scheduled.
                    if (!clsFunction.IsEmpty(varclsDoc.HasXml))
                    {
                        if (clsFunction.IsEmpty(varclsDoc.XmlError))
                        {
                            continue;
                        }
                    }
                    var varReturn = await _clsTaskScheduler.funcAddTaskToDownloadWithoutManAsync(
                            varclsDoc.Filial,
                            varclsDoc.Chave,
                            pBatchNum);
                    // Scheduler errors are merged into the result and the loop moves on to the
                    // next document, so one failure does not stop the batch.
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        continue;
                    }

                    varTaskNFeListDone.Add(varclsDoc.Chave);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //
        // Agendar tarefa para tentar baixar DU-E no Portal Unico
        //
        public async Task<clsReturn> funcScheduleTaskToQueryDueOnComexAsync(List<Document> pDocList, List<Event790700> pEvtList, string pBatchNum)
        {
            // Needs both a non-empty document list and a non-empty event list. The DU-E numbers
            // taken from the events only decide whether to go on; they are not passed to the
            // scheduler.
            var varclsReturnFunc = new clsReturn();
            try
            {
                if (pDocList == null)
                {
                    return varclsReturnFunc;
                }
                if (pDocList.Count <= 0)
                {
                    return varclsReturnFunc;
                }
                if (pEvtList == null)
                {
                    return varclsReturnFunc;
                }
                if (pEvtList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                var varDueList = pEvtList.Select(r => r.nDue).Distinct().ToList();
                if (varDueList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                // As with the NF-e download, any non-empty Export-Siscomex-QueryDue value turns
                // the scheduling on.
                string varQueryDue = await _clsDataParam.funcGetAsync("Export-Siscomex-QueryDue");
                if (clsFunction.IsEmpty(varQueryDue))
                {
                    return varclsReturnFunc;
                }

                foreach (Document varclsDoc in pDocList)
                {
                    // Documents whose branch is not found are skipped.
                    var varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial);
                    if (varclsFilial == null)
                    {
                        continue;
                    }

                    // One task per document: the task reads every DU-E the portal links to the
                    // document's key.
                    var varReturn = await _clsTaskScheduler.funcAddTaskToSiscomexQueryDueAsync(varclsFilial, varclsDoc.Chave, pBatchNum);
                    // Unlike the NF-e download, documents that share a key are not deduplicated
                    // here, and ActionDone is not set.
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //
        // Agendar tarefa para tentar baixar DUE-E no Script
        //
        public async Task<clsReturn> funcScheduleTaskToQueryNFeOnComexAsync(List<FilialView> pclsFilialList, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                if (pclsFilialList.Count <= 0)
                {
                    return varclsReturnFunc;
                }
                if (pclsDoc == null)
                {
                    return varclsReturnFunc;
                }
                // Documents that are fully averbed, or averbed above their quantity, get no scan;
                // funcDoBalanceAsync deletes their scan tasks once they reach these states.
                if (pclsDoc.IsAverbCompleted())
                {
                    return varclsReturnFunc;
                }
                if (pclsDoc.IsAverbExceeded())
                {
                    return varclsReturnFunc;
                }

                // Adds one scan task for each branch whose ComexScanNFe is non-empty, all for the
                // same document key; branches with an empty value are skipped.
                foreach (FilialView varclsFilial in pclsFilialList)
                {
                    if (clsFunction.IsEmpty(varclsFilial.ComexScanNFe))
                    {
                        continue;
                    }

                    await _clsTaskScheduler.funcAddTaskToSiscomexNFeDueListScanAsync(varclsFilial, pclsDoc.Chave);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //
        // Efetuar a verificação do balanço para todos os documentos com aquela chave de acesso.
        //
        public async Task<clsReturn> funcDoBalanceAsync(string pDocKey, bool pCheckCfopList)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                // An empty key returns an empty result without reading the database.
                if (clsFunction.IsEmpty(pDocKey))
                {
                    return varclsReturnFunc;
                }

                // Balancing covers every stored document that shares the key, so the status is
                // recomputed for all of them, not just one.
                List<Document> varDocList = await _clsDataDoc.funcGetListByChaveAsync(pDocKey);
                if (varDocList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcDoBalanceAsync(varDocList, pCheckCfopList);
            }
            catch(Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //
        // Efetuar a verificação do balanço para todos os documentos com aquela chave de acesso.
        //
        public async Task<clsReturn> funcDoBalanceAsync(Document pclsDoc, bool pCheckCfopList)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsDoc == null)
                {
                    return varclsReturnFunc;
                }

                // Works like the key overload but takes the key from the given document. The
                // document object is not used further; its stored copies are reloaded.
                List<Document> varDocList = await _clsDataDoc.funcGetListByChaveAsync(pclsDoc.Chave);
                if (varDocList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcDoBalanceAsync(varDocList, pCheckCfopList);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        //
        // Efetuar a verificação do balanço para todos os documentos informados, preenchendo o 'ComexAverbStat' do documento:
        //
        // S - Em averbação
        // C - Averbado total
        // P - Averbado parcial
        // E - Averbado a mais (exportado)
        //
        public async Task<clsReturn> funcDoBalanceAsync(List<Document> pclsDocList, bool pCheckCfopList)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsDocList == null)
                {
                    return varclsReturnFunc;
                }
                if (pclsDocList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                // A working copy of the input; without CFOP checking, every input document is in
                // scope.
                List<Document> varDocScopeList = pclsDocList.ToList();

                // With CFOP checking, only documents whose CFOP list shares at least one code with
                // the configured list stay in scope. An empty configured list, or no match, ends
                // the call with nothing updated.
                if (pCheckCfopList)
                {
                    varDocScopeList.Clear();
                    
                    var varConfigCfopList = await clsComexCodes.funcGetConfigCfopListAsync();
                    if (varConfigCfopList.Count <= 0)
                    {
                        return varclsReturnFunc;
                    }

                    foreach (Document varclsDoc in pclsDocList)
                    {
                        var varDocCfopList = clsComexCodes.funcGetDocCfopList(varclsDoc.CFOPList);
                        if (varConfigCfopList.Count > 0 && varConfigCfopList.Intersect(varDocCfopList).Any())
                        {
                            varDocScopeList.Add(varclsDoc);
                        }
                    }

                    if (varDocScopeList.Count <= 0)
                    {
                        return varclsReturnFunc;
                    }
                }

                
                // Keys come from every input document, not only the ones in scope. Items of a key
                // with no document in scope still get ComexQtdAverb written, but no document
                // status changes, because the search list is drawn from the scope list.
                List<string> varDocKeyList = new List<string>();
                foreach (Document varclsDoc in pclsDocList)
                {
                    varDocKeyList.Add(varclsDoc.Chave);
                }
                varDocKeyList = varDocKeyList.Distinct().ToList();

                foreach (string varDocKey in varDocKeyList)
                {
                    // A deferred query over the scope list; both loops below enumerate it, and it
                    // reads the list again each time.
                    var varclsDocSearchList = varDocScopeList.Where(r => clsFunction.IsEqual(r.Chave, varDocKey));

                    // A null item or event list is treated as empty, which leaves both totals at
                    // zero and the status at S.
                    var varclsDocItemList = await _clsDataDocItem.funcGetListByChaveAsync(varDocKey);
                    if (varclsDocItemList == null)
                    {
                        varclsDocItemList = new List<DocItem>();
                    }

                    var varclsDocAverbList = await _clsDataEvt790700.funcGetListByChaveAsync(varDocKey);
                    if (varclsDocAverbList == null)
                    {
                        varclsDocAverbList = new List<Event790700>();
                    }

                    // Totals across all items of the key: the documented quantity comes from qTrib
                    // and the averbed quantity from the matching events.
                    decimal varTotalDocItem = 0M;
                    decimal varTotalAverbItem = 0M;

                    foreach (DocItem varclsDocItem in varclsDocItemList)
                    {
                        _clsDataDocItem.funcSetBuffer(varclsDocItem);

                        // Events are matched to an item by nItem, and their qItem strings are
                        // converted and summed. For example, events of 4 and 6 for item 1 give
                        // ComexQtdAverb 10.
                        var varclsAverbSearchList = varclsDocAverbList.Where(
                            r => clsFunction.IsEqualInt(r.nItem, varclsDocItem.nItem));

                        decimal varAverbQtdItem = 0M;
                        foreach (Event790700 varclsAverbSearch in varclsAverbSearchList)
                        {
                            if (clsFunction.IsEqual(varclsAverbSearch.motAlteracao, "3"))
                            {
                                varAverbQtdItem += clsFunction.funcConvStrToDec(varclsAverbSearch.qItem);
                            }
                            else
                            {
                                varAverbQtdItem += clsFunction.funcConvStrToDec(varclsAverbSearch.qItem);
                            }
                        }

                        // The per-item sum is stored as text and saved before the loop moves on,
                        // whether or not the document status changes.
                        varclsDocItem.ComexQtdAverb = varAverbQtdItem.ToString();

                        varTotalAverbItem += varAverbQtdItem;
                        varTotalDocItem += clsFunction.funcConvStrToDec(varclsDocItem.qTrib);

                        await _clsDataDocItem.funcUpdateAsync(varclsDocItem);
                    }

                    foreach (Document roItem in varclsDocSearchList)
                    {
                        _clsDataDoc.funcSetBuffer(roItem);

                        // The status comes from the two key totals. For example, items with qTrib
                        // 10 and 5 give 15: averbed 0 gives S, 15 gives C, 12 gives P and 20 gives
                        // E. A negative averbed total also gives S.
                        if (varTotalAverbItem <= 0M)
                        {
                            roItem.ComexAverbStat = "S";
                        }
                        else if (varTotalDocItem == varTotalAverbItem)
                        {
                            roItem.ComexAverbStat = "C";
                        }
                        else if (varTotalDocItem > varTotalAverbItem)
                        {
                            roItem.ComexAverbStat = "P";
                        }
                        else if (varTotalDocItem < varTotalAverbItem)
                        {
                            roItem.ComexAverbStat = "E";
                        }

                        await _clsDataDoc.funcUpdateAsync(roItem);
                    }

                    // Runs after each status is set and saved. Documents now reported as completed
                    // or exceeded have their scan task deleted by branch and key.
                    foreach (Document varclsDocSearch in varclsDocSearchList)
                    {
                        if (varclsDocSearch.IsAverbCompleted()
                            || varclsDocSearch.IsAverbExceeded())
                        {
                            await _clsTaskScheduler.funcDeleteTaskToSiscomexNFeDueListScanAsync(varclsDocSearch.Filial, varclsDocSearch.Chave);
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
    }
}
