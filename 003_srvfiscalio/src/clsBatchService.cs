/*
 * Keeps batch heads and their document-key items in step with the task scheduler and a remote DFe
 * key service. A head is found or created per CNPJ, install, contact and action, and its guid is
 * remembered in the parameter table so later callers reuse the same head. Items are upserted per
 * batch id and document key, and their status is driven from task results. After items change,
 * funcDefinePercAsync recounts totals, derives percent and status, saves the head and drops ad hoc
 * channels of finished batches; posting reads PLANNED and PLANERR items in small pages. Two static
 * semaphores shared by every instance serialize posting and head creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Each instance owns its data-access and scheduler helpers, created with the object and reused
    /// by every method; only the two semaphores are static, so they coordinate callers across all
    /// instances in the process.
    /// </summary>
    public class clsBatchService
    {
        /// <summary>
        /// funcSincronizeAsync and funcReprocessAsync declare a local batch-head helper with this
        /// same name, so inside those methods the local one is used instead of this field.
        /// </summary>
        private clsDataBatchHead varclsDataBatch = new clsDataBatchHead();
        private clsDataBatchItem varclsDataItem = new clsDataBatchItem();
        private clsDataTaskAction varclsDataTask = new clsDataTaskAction();
        private clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();
        private clsDataParameter varclsDataParam = new clsDataParameter();
        private clsDataSyncService varclsDataSync = new clsDataSyncService();
        private clsDataConfig varclsDataConfig = new clsDataConfig();
        private clsDataChannel varclsDataChannel = new clsDataChannel();
        /// <summary>
        /// Count 1 of 1 makes this a process-wide mutex for posting batches. SemaphoreSlim is not
        /// reentrant, so code already holding it must not wait on it again; the list overload of
        /// funcPostBatchAsync therefore calls the single-batch overload with pLockOnRun false.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim
                                varSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// A separate mutex for head lookup and creation, so posting and head creation do not block
        /// each other.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim
                                varSemaphoreHead = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// For every open head of the SYNCHRONOUS task type, recounts and saves its totals through
        /// funcDefinePercAsync, then deletes the head when the recounted item total is zero or
        /// below. The first exception ends the loop and is recorded in the returned result; heads
        /// handled before it stay as written.
        /// </summary>
        public async Task<clsReturn> funcSincronizeAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataBatchHead varclsDataBatch = new clsDataBatchHead();
            try
            {
                List<BatchHead> varBatchList = await varclsDataBatch.funcGetListOpenAsync(clsDataBatchHead.enTaskType.SYNCHRONOUS);
                foreach (BatchHead varclsBatch in varBatchList)
                {
                    // Reloads the head by id, so the object deleted below carries the fresh totals
                    // rather than the values from the open-list query.
                    BatchHead varclsBatchMTD = await funcDefinePercAsync(varclsBatch.BthId);
                    // BthItems was just rewritten from item or task totals; for example a total of
                    // "0" converts to 0 and the head is removed.
                    if (clsFunction.funcConvStrToLong(varclsBatchMTD.BthItems) <= 0)
                    {
                        await varclsDataBatch.funcDeleteAsync(varclsBatchMTD);
                    }
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Prepares the payload used by funcPostBatchAsync: pushes the branch's certificate record
        /// (when a certificate is found) and the branch itself through the sync service, then
        /// copies identity and queue fields from the head into a DFeKeyListModel stored under the
        /// value name "Object". Any sync error is returned at once and no model is added, so
        /// callers must check HasError before reading the object.
        /// </summary>
        public async Task<clsReturn> funcGetBatchModelAsync(FilialView pclsFilial, BatchHead pclsBatch)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataCertificate varclsDataCert = new clsDataCertificate();
            clsWorkProcService varclsWorkProc = new clsWorkProcService();
            try
            {
                Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
                System.Security.Cryptography.X509Certificates.X509Certificate2 varclsCert = await clsSrvGeral.funcGetCertificateAsync(pclsFilial, false, false);
                string varCertType = string.Empty;
                if (varclsCert != null)
                {
                    Certificate varclsCertificate = await varclsDataCert.funcGetItemByKeyAsync(varclsCert.SerialNumber);
                    // The certificate sync result replaces the return object; when no certificate
                    // is found this step is skipped and the fresh, error-free result carries on to
                    // the filial sync.
                    varclsReturnFunc = await varclsDataSync.funcSendItemNowAsync(varclsCertificate, false);
                    if (varclsCertificate != null) { varCertType = clsFunction.funcGetValue(varclsCertificate.CrtType, ""); }
                }
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                if (clsFunction.IsEmpty(varCertType)) { varCertType = "A3"; }
                // The filial sync result replaces the return again, so only an error from this
                // call or from the certificate call above stops the method here.
                varclsReturnFunc = await varclsDataSync.funcSendItemNowAsync(pclsFilial, false);
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                // DFeKeyList starts empty; funcPostBatchAsync swaps in a new list for each page
                // before posting, so the rest of the model is reused across pages.
                DFeKeyListModel varDFeKeyModel = new DFeKeyListModel() { 
                    BtdGuid = pclsBatch.BthGuid,
                    BtdExtId = pclsBatch.BthId,
                    BtdAction = pclsBatch.BthAction,
                    BtdInsId = pclsBatch.BthInstall,
                    BtdCntId = pclsBatch.BthContact,
                    BtdFilial = pclsBatch.BthFilial,
                    BtdQueSrv = pclsBatch.BtdQueSrv,
                    BtdQueUsr = pclsBatch.BtdQueUsr,
                    DFeKeyList = new List<DFeKeyItemModel>()
                };
                /*  Verifica se o cliente é APP-ONE, se sim, troca o BtdInsId e BtdCntId pelo do Api.Fiscal.io
                 *  Apenas o cliente SIMPLES irá usar os dados do Api.Fiscal.io e o da tabela de configuração */
                if (!await varclsWorkProc.funcHasFiscalServerAsync())
                {
                    // Without a fiscal server the install and contact always come from the local
                    // configuration, whatever the head holds.
                    varDFeKeyModel.BtdInsId = varclsConfig.InstallId;
                    varDFeKeyModel.BtdCntId = varclsConfig.ContactId;
                }
                else
                {
                    // With a fiscal server the head's pair is kept, but if either value is empty
                    // both are replaced together, so the model never mixes a head install with a
                    // configuration contact. Example: head install empty and contact "C1" both
                    // become the configuration's InstallId and ContactId.
                    if (clsFunction.IsEmpty(varDFeKeyModel.BtdInsId) || clsFunction.IsEmpty(varDFeKeyModel.BtdCntId))
                    {
                        varDFeKeyModel.BtdInsId = varclsConfig.InstallId;
                        varDFeKeyModel.BtdCntId = varclsConfig.ContactId;
                    }
                }
                // ActionDone marks that the object is present; funcPostBatchAsync reads it back
                // with GetObject("Object") and casts it to DFeKeyListModel.
                varclsReturnFunc.AddValue(new clsValue("Object", varDFeKeyModel));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Decides the ApiServer flag for newly created heads: the two actions named below are run
        /// by the local task scheduler, and every other value, including an empty or unknown
        /// action, counts as an API-server action.
        /// </summary>
        public bool funcIsApiServer(string pAction)
        {
            //  Ações especiais da ARIA usada pelos TaskRunners internos
            //  Não deve ser usada no WebRequest (TaskSchedulerRequest)
            if (clsFunction.IsEqual(pAction, "CIENCIA+DOWNLOAD")) { return false; }
            if (clsFunction.IsEqual(pAction, "CONSULTA-PROTOCOLO")) { return false; }

            return true;
        }

        /// <summary>
        /// Registers one document key in a batch. The two locally scheduled actions are first
        /// handed to the task scheduler, and when it reports done or an error the item is not
        /// stored. Otherwise the item keyed by batch id and document key is inserted or updated,
        /// with its status chosen so that open work is left alone and finished or failed work can
        /// be planned again.
        /// </summary>
        public async Task<clsReturn> funcAddItemAsync(BatchHead pclsBatch, string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //  Cadastro da BatchItem que será sincronizada com API
                string varBthNumber = clsFunction.funcGetValue(pclsBatch.BthId);
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsBatch.BthFilial, false);
                // An unknown filial ends the call with an empty result: no error and ActionDone
                // false.
                if (varclsFilial == null) { return varclsReturnFunc; }

                if (clsFunction.IsEqual(pclsBatch.BthAction, "CIENCIA+DOWNLOAD"))
                {
                    varclsReturnFunc = await varclsTaskScheduler.funcAddTaskToCienciaDownloadAsync(varclsFilial, pDocKey, varBthNumber);
                }
                else if (clsFunction.IsEqual(pclsBatch.BthAction, "CONSULTA-PROTOCOLO"))
                {
                    varclsReturnFunc = await varclsTaskScheduler.funcTaskStatusQueryWebServiceAsync(varclsFilial, pDocKey, varBthNumber, false);
                }
                // For any other action the result is still the fresh one here, so execution always
                // reaches the upsert; for the two scheduled actions it continues only when the
                // scheduler returned neither done nor an error.
                if (varclsReturnFunc.ActionDone || varclsReturnFunc.HasError) { return varclsReturnFunc; }
                bool varIsNew = false;

                BatchItem varclsBatchItem = await varclsDataItem.funcGetItemByKeyAsync(varBthNumber, pDocKey);
                if (varclsBatchItem == null) { varclsBatchItem = new BatchItem(); varIsNew = true; }
                varclsBatchItem.BtiBatch = varBthNumber;
                varclsBatchItem.BtiDocKey = pDocKey;
                // These resets happen before the status checks, but this method writes them only
                // when it reaches the insert or update at the end; an open item returns first and
                // is not written.
                varclsBatchItem.BtiReScan = string.Empty;
                varclsBatchItem.BtiHasVal = "Y";
                if (clsFunction.IsEmpty(varclsBatchItem.BtiStatus))
                {
                    // A new item, or one with no status yet, starts as PLANNED with its message
                    // cleared.
                    varclsBatchItem.BtiStatus = "PLANNED";
                    varclsBatchItem.BtiMessage = string.Empty;
                }
                else
                {
                    //  Caso não tenha sido finalizado, não devemos atualizar o status e nem a mensagem
                    if (varclsBatchItem.IsOpen()) 
                    { 
                        // Open items are reported as done without any write, so adding a key again
                        // while its item IsOpen does not reset its status or message.
                        varclsReturnFunc.ActionDone = true; 
                        return varclsReturnFunc; 
                    }
                    /*  Se o Status da Nota estiver como erro e for clicado para reescanear nota, está
                     *  setado todo mundo DFeNotFound para FINERROR. Agora devemos alterar para Planned
                     *  para que o botão "Consultar situação na SEFAz" funcione */
                    if (clsFunction.IsEqual(varclsBatchItem.BtiStatus, "FINERROR"))
                    {
                        // Only FINERROR is moved back to PLANNED here; other finished statuses
                        // keep their value unless the full-status branch below replans them.
                        varclsBatchItem.BtiStatus = "PLANNED";
                    }

                    /*  Quando forçar um ReScan na getBatchScanAPI, usa o mesmo BatchHead que a 
                     *  BatchScan, alterando apenas o BtiReScan para X, porém devemos planejar
                     *  a nova atualização dos itens, pois a alteração do ReScan na tabela de 
                     *  item só vai surtir efeito quando a bagulho for finalizado o anterior */
                    if (clsFunction.IsEqual(pclsBatch.BthAction, "CONSULTA-STATUS-COMPLETA", true))
                    {
                        // For CONSULTA-STATUS-COMPLETA any item that IsFinished is replanned, so a
                        // rescan on an existing batch head queues its items again.
                        if (varclsBatchItem.IsFinished())
                        {
                            varclsBatchItem.BtiStatus = "PLANNED";
                        }
                    }
                }
                // Insert or update is chosen by whether the key lookup above found a row, not by
                // the status logic.
                if (varIsNew)
                {
                    varclsBatchItem = await varclsDataItem.funcInsertAsync(varclsBatchItem);
                }
                else
                {
                    varclsBatchItem = await varclsDataItem.funcUpdateAsync(varclsBatchItem);
                }
                // Set only after a successful insert or update; an exception from either skips it
                // and is recorded instead.
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Collects, for each filial, the head whose guid is remembered in the parameter table for
        /// the action matching tpEvento. Filials with no stored guid, or whose guid finds no head,
        /// add nothing, so the result can be shorter than pFilialList or empty; nothing is created
        /// here.
        /// </summary>
        public async Task<List<BatchHead>> funcGetBatchListAsync(List<FilialView> pFilialList, string tpEvento)
        {
            List<BatchHead> varBatchList = new List<BatchHead>();
            // The event code is turned into the action name used in the parameter key, for example
            // "757575" gives "DOWNLOAD-XML-AUT".
            clsObjectType varObjType = funcGetBatchTypeByEvent(tpEvento);
            //  Buscando lista de batchGuid de todos os Filiais
            foreach (FilialView varclsFil in pFilialList)
            {
                //  Caso não exista BatchGuid, devemos criar um vazio aqui, 
                //  pois id de existir depois vai ficar desatualizado.
                string varBthGuidKey = await funcGetUserBatchKeyAsync(varclsFil, varObjType.Value);
                // This is the same "BatchGuid-" key that funcGetBatchHeadOneAsync writes after
                // creating a system head, which is how this lookup finds those heads.
                string varBthGuid = await varclsDataParam.funcGetAsync(varBthGuidKey, false);
                if (!clsFunction.IsEmpty(varBthGuid))
                {
                    BatchHead varclsBatchHead = await varclsDataBatch.funcGetItemByGuidAsync(varBthGuid);
                    if (varclsBatchHead != null)
                    {
                        varBatchList.Add(varclsBatchHead);
                    }
                }
            }
            return varBatchList;
        }

        /// <summary>
        /// Returns the remembered heads of one filial for the two event codes supplied by
        /// clsDFeCodes, download heads first and status heads after them.
        /// </summary>
        public async Task<List<BatchHead>> funcGetBatchListAsync(FilialView pFilial)
        {
            List<BatchHead> varBatchList = new List<BatchHead>();
            List<FilialView> varFilialList = new List<FilialView>() { pFilial };
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            List<BatchHead> varBatchDowXML = await funcGetBatchListAsync(varFilialList, varclsDFeCodes.GetEvtDownloadXmlFull());
            varBatchList.AddRange(varBatchDowXML);

            List<BatchHead> varBatchConStatus = await funcGetBatchListAsync(varFilialList, varclsDFeCodes.GetEvtConsStatusFull());
            varBatchList.AddRange(varBatchConStatus);

            return varBatchList;
        }

        /// <summary>
        /// Schedules a request task for every remembered head of the filial, recounting each head
        /// first and skipping finished ones. Only errors from the iterations are merged into the
        /// result; ActionDone is never set.
        /// </summary>
        public async Task<clsReturn> funcPlanTaskRequestAsync(FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                List<BatchHead> varBatchList = await funcGetBatchListAsync(pclsFilial);
                foreach (BatchHead varclsBatch in varBatchList)
                {
                    clsReturn varOnIterate = await funcPlanTaskRequestAsync(varclsBatch, true);
                    if (varOnIterate.HasError)
                    {
                        varclsReturnFunc.AddRange(varOnIterate);
                    }
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Same per-head planning for an explicit list; pSetPercent is passed through, so with
        /// false the heads are scheduled without recounting or checking whether they are finished.
        /// </summary>
        public async Task<clsReturn> funcPlanTaskRequestAsync(List<BatchHead> pclsBatchList, bool pSetPercent)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (BatchHead varclsBatch in pclsBatchList)
                {
                    clsReturn varOnIterate = await funcPlanTaskRequestAsync(varclsBatch, pSetPercent);
                    if (varOnIterate.HasError) { varclsReturnFunc.AddRange(varOnIterate); }
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Only heads with a non-empty ApiServer are scheduled here; heads handled by the local
        /// scheduler go through the item-list overload instead.
        /// </summary>
        public async Task<clsReturn> funcPlanTaskRequestAsync(BatchHead pclsBatch, bool pSetPercent)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (clsFunction.IsEmpty(pclsBatch.ApiServer)) { return varclsReturnFunc; }
                if (pSetPercent)
                {
                    // The recount also saves the head and may delete its ad hoc channels when it
                    // reaches a FIN status, so the finished check below sees fresh totals.
                    pclsBatch = await funcDefinePercAsync(pclsBatch);
                }
                if (pSetPercent)
                {
                    if (pclsBatch.IsFinished()) { return varclsReturnFunc; }
                }
                // The scheduler's returned result is not inspected; only an exception reaches the
                // caller as an error.
                await varclsTaskScheduler.funcAddTaskToBatchRequestActionAsync(pclsBatch, 250);
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Schedules a response task for an API-server head unless it is already finished. Unlike
        /// the request path it uses the head's current status without recounting, so a caller
        /// wanting a fresh decision runs funcDefinePercAsync first.
        /// </summary>
        public async Task<clsReturn> funcPlanTaskResponseAsync(BatchHead pclsBatch)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (clsFunction.IsEmpty(pclsBatch.ApiServer)) { return varclsReturnFunc; }
                if (pclsBatch.IsFinished()) { return varclsReturnFunc; }
                await varclsTaskScheduler.funcAddTaskToBatchResponseActionAsync(pclsBatch, 250);
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// The reverse guard of the other overloads: this one proceeds only for heads whose
        /// ApiServer is empty and plans each given item through funcPlanTaskAsync. An empty list
        /// yields ActionDone true; any item error keeps ActionDone false while the remaining items
        /// are still planned.
        /// </summary>
        public async Task<clsReturn> funcPlanTaskRequestAsync(BatchHead pclsBatch, List<BatchItem> pclsObjList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (!clsFunction.IsEmpty(pclsBatch.ApiServer)) { return varclsReturnFunc; }
                foreach (BatchItem varclsDFeItem in pclsObjList)
                {
                    clsReturn varOnIterate = await funcPlanTaskAsync(pclsBatch, varclsDFeItem);
                    if (varOnIterate.HasError) { varclsReturnFunc.AddRange(varOnIterate); }
                }
                if (!varclsReturnFunc.HasError) { varclsReturnFunc.ActionDone = true; }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Schedules one document key with the local task scheduler according to the head's action.
        /// Matching uses string.Equals, an exact ordinal comparison; an action matching neither
        /// branch schedules nothing yet still reports ActionDone.
        /// </summary>
        public async Task<clsReturn> funcPlanTaskAsync(BatchHead pclsBatch, BatchItem pclsDFeItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsBatch.BthFilial);
                if (varclsFilial == null) { return varclsReturnFunc; }
                string varBthAction = clsFunction.funcGetValue(pclsBatch.BthAction);
                string varBthNumber = clsFunction.funcGetValue(pclsBatch.BthId);
                if (varBthAction.Equals("CIENCIA+DOWNLOAD"))
                {
                    varclsReturnFunc = await varclsTaskScheduler.funcAddTaskToCienciaDownloadAsync(varclsFilial, pclsDFeItem.BtiDocKey, varBthNumber);
                }
                else if (varBthAction.Equals("CONSULTA-PROTOCOLO"))
                {
                    varclsReturnFunc = await varclsTaskScheduler.funcTaskStatusQueryWebServiceAsync(varclsFilial, pclsDFeItem.BtiDocKey, varBthNumber, false);
                }
                // A scheduler error is returned as is; otherwise the result, whether from the
                // scheduler or the fresh one, is marked done.
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies the state of a task onto its batch item. The item is found by BatchNum and
        /// DocKey, its head by the item's BtiBatch, and the update happens only when the head's
        /// action equals the task's action; any missing piece returns an empty result without
        /// error.
        /// </summary>
        public async Task<clsReturn> funcSyncBatchItemAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsTaskAction == null) { return varclsReturnFunc; }
                if (clsFunction.IsEmpty(pclsTaskAction.BatchNum)) { return varclsReturnFunc; }
                BatchItem varclsBatchItem = await varclsDataItem.funcGetItemByKeyAsync(pclsTaskAction.BatchNum, pclsTaskAction.DocKey);
                if (varclsBatchItem == null) { return varclsReturnFunc; }
                BatchHead varclsBatchHead = await varclsDataBatch.funcGetItemByKeyAsync(varclsBatchItem.BtiBatch);
                if (varclsBatchHead == null) { return varclsReturnFunc; }
                /* Caso o Action seja diferente do Batch não deve atualizar o BatchItem.
                 * Pois pode ser uma consulta em Batch de Consulta simples (949494)
                 * Que está acessando a TaskHandler e dependendo da Key vai setar no clsBatchItem 
                 * a Task errada fazendo com que as notas dele demorem para ser atualizadas. */
                if (!clsFunction.IsEqual(varclsBatchHead.BthAction, pclsTaskAction.Action)) { return varclsReturnFunc; }
                // The task message always overwrites the item message, even when the task is only
                // running.
                varclsBatchItem.BtiMessage = pclsTaskAction.Message;
                /* Task Plan não será alterado pela TaskAction
                 * Task Start não será alterado pela TaskAction
                 * Task Erro será sempre atualizado caso o Status seja PLANNED ou RUNNING */
                if (!clsFunction.IsEmpty(pclsTaskAction.Finished))
                {
                    // Flags are checked in the order Finished, Running, HasError. Example:
                    // Finished and HasError both set give FINRESTR, not PLANERR; HasError alone
                    // gives PLANERR; no flag gives PLANNED.
                    if (clsFunction.IsEmpty(pclsTaskAction.HasError)) { varclsBatchItem.BtiStatus = "FINISHED"; }
                    else { varclsBatchItem.BtiStatus = "FINRESTR"; }
                }
                else if (!clsFunction.IsEmpty(pclsTaskAction.Running))
                {
                    varclsBatchItem.BtiStatus = "RUNNING";
                }
                else if (!clsFunction.IsEmpty(pclsTaskAction.HasError))
                {
                    varclsBatchItem.BtiStatus = "PLANERR";
                }
                else { varclsBatchItem.BtiStatus = "PLANNED"; }
                // The item is written without recounting the head; callers that need new head
                // totals call funcDefinePercAsync afterwards.
                await varclsDataItem.funcUpdateAsync(varclsBatchItem);
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Loads the head by id and runs the recount; an empty id or an unknown head returns null.
        /// </summary>
        public async Task<BatchHead> funcDefinePercAsync(string pBatchId, bool pSetTaskerTotal = false)
        {
            if (string.IsNullOrEmpty(pBatchId)) { return null; }
            var varclsBatchHead = await varclsDataBatch.funcGetItemByKeyAsync(pBatchId);
            if (varclsBatchHead == null) { return varclsBatchHead; }
            varclsBatchHead = await funcDefinePercAsync(varclsBatchHead, pSetTaskerTotal);
            return varclsBatchHead;
        }

        /// <summary>
        /// Recounts a head and saves it. Totals come from the item table when BthTasker is empty
        /// and from the task table otherwise, and pending and error counts come from that same
        /// source. Percent is computed from the new BthItems and BthPendt, status from that percent
        /// and the totals, then the head is updated and channels are cleaned up. The steps keep
        /// this order because each reads what the previous one wrote.
        /// </summary>
        public async Task<BatchHead> funcDefinePercAsync(BatchHead pclsBatchHead, bool pSetTaskerTotal = false)
        {
            if (pclsBatchHead == null) { return null; }
            AbsBatchDFe.clsStatus varclsTotal = new AbsBatchDFe.clsStatus();
            if (clsFunction.IsEmpty(pclsBatchHead.BthTasker))
            {
                varclsTotal = await varclsDataItem.funcGetTotalAsync(pclsBatchHead.BthId);
                // Item-table heads always take the counted total.
                pclsBatchHead.BthItems = varclsTotal.TotGeral.ToString();
            }
            else
            {
                varclsTotal = await varclsDataTask.funcGetTotalAsync(pclsBatchHead.BthId);
                // For task-table heads, a stored total that converts to a negative number is kept
                // unless pSetTaskerTotal forces the counted one; zero or positive stored values
                // are always replaced.
                if (pSetTaskerTotal)
                {
                    pclsBatchHead.BthItems = varclsTotal.TotGeral.ToString();
                }
                else if (clsFunction.funcConvStrToLong(pclsBatchHead.BthItems) >= 0)
                {
                    pclsBatchHead.BthItems = varclsTotal.TotGeral.ToString();
                }
            }
            pclsBatchHead.BthPendt = varclsTotal.TotPendt.ToString();
            pclsBatchHead.BthTotEr = varclsTotal.TotError.ToString();
            // Example: BthItems "40" and BthPendt "10" give 100 - 10/40*100 = 75, stored as "75".
            pclsBatchHead.BthPerc = funcCalcPercent(pclsBatchHead);
            pclsBatchHead = funcSetStatus(pclsBatchHead, varclsTotal);
            // The head is saved before the channel cleanup, so a failure there leaves the new
            // totals in place; funcSyncChannelData catches its own errors and its result is not
            // checked.
            await varclsDataBatch.funcUpdateAsync(pclsBatchHead);

            /* Verificando se o Batch mudou de Status para terminar de validar promessas
             * que estavam pendentes em canais MANIFESTO-ENTRADA */
            await funcSyncChannelData(pclsBatchHead);

            return pclsBatchHead;
        }

        /// <summary>
        /// Posts several heads under one hold of the posting mutex, so no other post can interleave
        /// between them. Each head is posted with pLockOnRun false, since waiting again on the same
        /// non-reentrant semaphore would block forever; only errors are merged into the result.
        /// </summary>
        public async Task<clsReturn> funcPostBatchAsync(List<BatchHead> pclsBatchList, clsDFeKeyService pclsDFeService, bool pIsOnline)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                await varSemaphore.WaitAsync();

                foreach (BatchHead varclsBatch in pclsBatchList)
                {
                    clsReturn varOnIterate = await funcPostBatchAsync(varclsBatch, pclsDFeService, pIsOnline, false);
                    if (varOnIterate.HasError)
                    {
                        varclsReturnFunc.AddRange(varOnIterate);
                    }
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            finally
            {
                varSemaphore.Release();
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Posts every PLANNED or PLANERR item of one head to the DFe key service in pages. With
        /// pLockOnRun true it holds the posting mutex for the whole run and releases it in finally,
        /// including on early returns. The model from funcGetBatchModelAsync is reused for all
        /// pages with only DFeKeyList replaced; an unknown filial returns an empty result and a
        /// model error is returned as is.
        /// </summary>
        public async Task<clsReturn> funcPostBatchAsync(BatchHead pclsBatch, clsDFeKeyService pclsDFeService, bool pIsOnline, bool pLockOnRun = true)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pLockOnRun) { await varSemaphore.WaitAsync(); }
                clsDFeKeyService varclsDFeKeyService = pclsDFeService;
                // A null service is replaced by a new one for this call only.
                if (varclsDFeKeyService == null) { varclsDFeKeyService = new clsDFeKeyService(); }
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsBatch.BthFilial);
                if (varclsFilial == null) { return varclsReturnFunc; }

                varclsReturnFunc = await funcGetBatchModelAsync(varclsFilial, pclsBatch);
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                DFeKeyListModel varDFeKeyModel = (DFeKeyListModel)varclsReturnFunc.GetObject("Object");
                /* Pedir a quantidade de itens que serão lidos por vez. */
                int varPageSize = 10;
                bool varExitLoop = false;
                // Admin or online runs read 5 items per page; any other run reads 10.
                if (clsFunction.IsAdmin) { varPageSize = 5; }
                if (pIsOnline) { varPageSize = 5; }
                /* Percorrer todos os itens de determinado Batch de acordo com o BatchHead.
                 * Percorrer todo o Batch de novo caso possua alguma nota pendente localmente
                 * porém foi planejada no MyTasker, não devemos atualizar novamente. */
                int varLoopSize = clsFunction.funcConvStrToInt(pclsBatch.BthItems);
                // Single quotes in BthId are doubled so the id stays inside the SQL string
                // literal; a null id becomes an empty literal.
                string varSqlStr = " BtiBatch = '" + (pclsBatch.BthId ?? string.Empty).Replace("'", "''") + "'";
                varSqlStr += " AND BtiStatus IN ( 'PLANNED', 'PLANERR' ) ";
                // The same filter is read on every pass, so the loop advances only as posting
                // moves items out of PLANNED and PLANERR. varLoopSize, taken from BthItems, caps
                // the total: with BthItems "12" and pages of 5 it goes to 7, 2 and then -3, and
                // the loop stops after three pages. Because the check follows a post, a non-empty
                // first page is always sent even when BthItems is 0.
                while (!varExitLoop)
                {
                    List<BatchItem> varclsListBatchItem = await varclsDataItem.funcGetByFilterAsync(varSqlStr, "BtiDocKey ASC", varPageSize);
                    if (varclsListBatchItem == null) { varExitLoop = true; break; }
                    if (varclsListBatchItem.Count <= 0) { varExitLoop = true; break; }
                    // A fresh list per page, so keys of the previous page are not posted again
                    // with the next one.
                    varDFeKeyModel.DFeKeyList = new List<DFeKeyItemModel>();
                    foreach (BatchItem item in varclsListBatchItem)
                    {
                        DFeKeyItemModel varDFeKeyItem = new DFeKeyItemModel() { 
                            BtiDocKey = item.BtiDocKey,
                            BtiHasVal = item.BtiHasVal,
                            BtiReScan = item.BtiReScan
                        };
                        varDFeKeyModel.DFeKeyList.Add(varDFeKeyItem);
                        varLoopSize -= 1;
                    }
                    /* Chamar a rota que será responsável por VALIDAR DOCUMENTO
                     * e CRIAR INTEGRADOR PARA CADA UM DOS DOCUMENTOS */
                    clsReturn varOnIterate = await varclsDFeKeyService.funcPostListAsync(varDFeKeyModel, true);
                    // A failed page is recorded and the loop goes on to the next page instead of
                    // stopping.
                    if (varOnIterate.HasError) { varclsReturnFunc.AddRange(varOnIterate); }
                    if (varLoopSize <= 0) { varExitLoop = true; break; }
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            finally
            {
                if (pLockOnRun) { varSemaphore.Release(); }
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs only when the head's status starts with FIN, such as FINISHED, FINERROR or FINRESTR
        /// from funcSetStatus, and then deletes every channel of this batch whose ChannelAdHoc is
        /// not empty; other channels are left alone.
        /// </summary>
        private async Task<clsReturn> funcSyncChannelData(BatchHead pclsBatchHead)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varBthFinished = clsFunction.funcGetValue(pclsBatchHead.BthStatus);
                if (!varBthFinished.StartsWith("FIN")) { return varclsReturnFunc; }

                List<Channel> varclsList = await varclsDataChannel.funcGetListByBatchAsync(pclsBatchHead.BthId);
                if (varclsList == null) { return varclsReturnFunc; }
                if (varclsList.Count == 0) { return varclsReturnFunc; }
                foreach (Channel item in varclsList)
                {
                    if (!string.IsNullOrEmpty(item.ChannelAdHoc))
                    {
                        await varclsDataChannel.funcDeleteAsync(item);
                    }
                }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Deletes the ad hoc channel tied to a finished task. Unfinished tasks and tasks of
        /// DocType PASTA-ENTRADA-01 are ignored; otherwise the channel found by the task's Channel
        /// key with ChannelAdHoc "X" is removed, and a missing channel is not an error.
        /// </summary>
        public async Task<clsReturn> funcSyncChannelAdhocTask(TaskAction pTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (string.IsNullOrEmpty(pTaskAction.Finished))
                {
                    return varclsReturnFunc;
                }
                if (clsFunction.IsEqual(pTaskAction.DocType, "PASTA-ENTRADA-01"))
                {
                    return varclsReturnFunc;
                }
                Channel varclsChannel = await varclsDataChannel.funcGetItemByKeyAndChannelAdHocAsync(pTaskAction.Channel, "X");
                if (varclsChannel == null) { return varclsReturnFunc; }
                await varclsDataChannel.funcDeleteAsync(varclsChannel);
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Percent done from the head's total and pending counts, returned as text. No pending
        /// items always gives 100, even for an empty batch; a conversion exception gives 0.
        /// Example: 3 items with 1 pending give 100 - 33.333... = 66.67 after rounding to two
        /// places.
        /// </summary>
        private string funcCalcPercent(BatchHead pclsBatchHead)
        {
            double varResult = 0;
            try
            {
                /*  Não devemos considerar a quantidade atual, e sim a total de todo o lote
                 *  O item na verdade inicialmente devemos setar para 100 a priori e depois
                 *  calcular a porcentagem a partir do que está planejado e ainda falta ver
                 *  para descobrir qual é porcentagem certa */
                double varBatchItens = clsFunction.funcConvStrToDouble(pclsBatchHead.BthItems);
                double varBatchPendt = clsFunction.funcConvStrToDouble(pclsBatchHead.BthPendt);
                if (varBatchPendt > 0)
                {
                    varResult = 100 - ((varBatchPendt / varBatchItens) * 100);
                }
                else
                {
                    varResult = 100;
                }
                varResult = Math.Round(varResult, 2);
            }
            catch
            {
                varResult = 0;
            }
            return varResult.ToString();
        }

        /// <summary>
        /// Derives the head status from the truncated percent and the totals, leaving STOPPED heads
        /// untouched. Checks run in order, so at 100 percent errors win over restrictions (FINERROR
        /// before FINRESTR), and below 100 any running task or any progress gives RUNNING before
        /// errors are considered. Example: percent "66.67" with no running tasks and 2 errors gives
        /// RUNNING, not PLANERR.
        /// </summary>
        private BatchHead funcSetStatus(BatchHead pclsBatchHead, AbsBatchDFe.clsStatus pclsTotal)
        {
            // BthPerc is written in the thread's culture ("99.5" or "33,33"); funcConvStrToInt reads
            // either and truncates, so a nearly done batch stays below 100 here.
            int varBthPerc = clsFunction.funcConvStrToInt(pclsBatchHead.BthPerc);
            if (clsFunction.IsEqual(pclsBatchHead.BthStatus, "STOPPED")) { return pclsBatchHead; }

            if (varBthPerc >= 100 && pclsTotal.TotError <= 0 && pclsTotal.TotRestr <= 0)
            {
                pclsBatchHead.BthStatus = "FINISHED";
            }
            else if (varBthPerc >= 100 && pclsTotal.TotError > 0)
            {
                pclsBatchHead.BthStatus = "FINERROR";
            }
            else if (varBthPerc >= 100 && pclsTotal.TotRestr > 0)
            {
                pclsBatchHead.BthStatus = "FINRESTR";
            }
            else if (pclsTotal.TotRunnr > 0)
            {
                pclsBatchHead.BthStatus = "RUNNING";
            }
            else if (varBthPerc > 0)
            {
                pclsBatchHead.BthStatus = "RUNNING";
            }
            else if (pclsTotal.TotError > 0)
            {
                // Reached only at 0 percent with nothing running, so PLANERR means errors before
                // any progress.
                pclsBatchHead.BthStatus = "PLANERR";
            }
            else
            {
                pclsBatchHead.BthStatus = "PLANNED";
            }
            return pclsBatchHead;
        }

        /// <summary>
        /// System variants pass true and Normal variants false for pSystemIfNotFound; the overloads
        /// without pBatchKey pass an empty key, so lookup goes straight to the parameter table for
        /// System and straight to creating a new head for Normal.
        /// </summary>
        public async Task<BatchHead> funcGetBatchSystemAsync(FilialView pclsFilial, Event pclsEvent)
        {
            return await funcGetBatchHeadAsync(pclsFilial, pclsEvent, string.Empty, true);
        }

        public async Task<BatchHead> funcGetBatchSystemAsync(FilialView pclsFilial, Event pclsEvent, string pBatchKey)
        {
            return await funcGetBatchHeadAsync(pclsFilial, pclsEvent, pBatchKey, true);
        }

        public async Task<BatchHead> funcGetBatchNormalAsync(FilialView pclsFilial, Event pclsEvent)
        {
            return await funcGetBatchHeadAsync(pclsFilial, pclsEvent, string.Empty, false);
        }

        public async Task<BatchHead> funcGetBatchNormalAsync(FilialView pclsFilial, Event pclsEvent, string pBatchKey)
        {
            return await funcGetBatchHeadAsync(pclsFilial, pclsEvent, pBatchKey, false);
        }

        /// <summary>
        /// Maps the event's tpEvento to an action name and delegates; an event code outside the
        /// known mapping leaves the action at the clsObjectType default.
        /// </summary>
        public async Task<BatchHead> funcGetBatchHeadAsync(FilialView pclsFilial, Event pclsEvent, string pBatchKey, bool pSystemIfNotFound)
        {
            clsObjectType varclsObj = funcGetBatchTypeByEvent(pclsEvent.tpEvento);
            BatchHead varclsBatchHead = await this.funcGetBatchHeadAsync(pclsFilial, varclsObj.Value, pBatchKey, pSystemIfNotFound);
            return varclsBatchHead;
        }

        /// <summary>
        /// BthFilial of heads created through funcGetBatchHeadAsync holds the CNPJ string passed
        /// there, so for those heads this overload builds the same key as the FilialView one.
        /// </summary>
        public async Task<string> funcGetUserBatchKeyAsync(BatchHead pclsBatchHead)
        {
            return await funcGetUserBatchKeyAsync(pclsBatchHead.BthFilial, pclsBatchHead.BthAction);
        }

        public async Task<string> funcGetUserBatchKeyAsync(FilialView pclsFilial, string pAction)
        {
            return await funcGetUserBatchKeyAsync(pclsFilial.CNPJ, pAction);
        }

        public async Task<string> funcGetUserBatchKeyAsync(string pCNPJ, string pAction)
        {
            // Configuration is read on every call, so a changed InstallId or ContactId yields a
            // different key and a guid remembered under the old key is no longer found.
            Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
            return "BatchGuid-" + pCNPJ + "-" + varclsConfig.InstallId + "-" + varclsConfig.ContactId + "-" + pAction;
        }

        public async Task<BatchHead> funcGetBatchHeadAsync(FilialView pclsFilial, string pAction, string pBatchKey, bool pSystemIfNotFound)
        {
            return await funcGetBatchHeadAsync(pclsFilial.CNPJ, pAction, pBatchKey, pSystemIfNotFound);
        }

        public async Task<BatchHead> funcGetBatchHeadAsync(string pclsFilial, string pAction, string pBatchKey, bool pSystemIfNotFound)
        {
            // One caller at a time from the parameter lookup to the insert and the parameter
            // write, so the tasks run in parallel by clsTaskManager join one head.
            await varSemaphoreHead.WaitAsync();
            // funcGetBatchHeadOneAsync does not call this overload again, which matters because
            // the semaphore is not reentrant; the finally releases it also when the lookup or
            // insert throws.
            try { return await funcGetBatchHeadOneAsync(pclsFilial, pAction, pBatchKey, pSystemIfNotFound); }
            finally { varSemaphoreHead.Release(); }
        }

        /// <summary>
        /// Resolves or creates a head. pBatchKey is tried as a guid, then as a head id; if that
        /// gives no guid and pSystemIfNotFound is true, the guid remembered for CNPJ and action is
        /// used. A head that already has a BthId is returned; otherwise a new head is inserted, and
        /// for system heads its guid is written back to the parameter table.
        /// </summary>
        private async Task<BatchHead> funcGetBatchHeadOneAsync(string pclsFilial, string pAction, string pBatchKey, bool pSystemIfNotFound)
        {
            Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
            BatchHead varclsBatchHead = new BatchHead();
            string varParamKey = await funcGetUserBatchKeyAsync(pclsFilial, pAction);
            string varBatchGuid = string.Empty;

            /*  Independente de qual ação, devemos pegar o BatchHead diretamente pelo guid
             *  quando chegar nessa função. Porém, caso não exista/retorne vazio, devemos 
             *  cadastrar um novo BatchHead caso SystemIfNotFound seja true para salvar o 
             *  GuidBatchKey que está como Id do BatchHead */
            if (Guid.TryParse(pBatchKey, out Guid varTstGuid))
            {
                // A key in guid form is looked up only by guid; a missing head becomes a blank one
                // so the later checks can read its fields.
                varclsBatchHead = await varclsDataBatch.funcGetItemByGuidAsync(pBatchKey);
                if (varclsBatchHead == null) { varclsBatchHead = new BatchHead(); }
            }
            /*  Caso a Key não seja Guid, devemos alterar o Key pois as requests 
             *  internas (TaskRequestDFe.aria, etc.) não possuem acesso ao banco
             *  e não possuem como descobrir o BthId atualizado. Desta forma 
             *  faremos a association entre BthGuid <-> BthId na tabela de Params */
            else if (!clsFunction.IsEmpty(pBatchKey))
            {
                // Any other non-empty key is treated as a BthId.
                varclsBatchHead = await varclsDataBatch.funcGetItemByKeyAsync(pBatchKey);
                if (varclsBatchHead == null) { varclsBatchHead = new BatchHead(); }
            }

            /* Caso não seja obtido o BthGuid pelo Key passado como parametro, 
             * tentar buscar na tabela de parametros do banco o BatchGuid 
             * associando o CNPJ/Raiz + Action */
            if(clsFunction.IsEmpty(varclsBatchHead.BthGuid) & pSystemIfNotFound)
            {
                // The guid kept here is reused for a new head below when no head with an id is
                // found, so the parameter and the head share one guid.
                varBatchGuid = await varclsDataParam.funcGetAsync(varParamKey, true);
                varclsBatchHead = await varclsDataBatch.funcGetItemByGuidAsync(varBatchGuid);
                if (varclsBatchHead == null) { varclsBatchHead = new BatchHead(); }
                if (clsFunction.IsEmpty(varclsBatchHead.BthGuid))
                {
                    varclsBatchHead.BthGuid = varBatchGuid;
                }
            }
            
            /* Caso BatchHead já exista via TaskHandlerService ou BatchGuid na tabela Params, os 
             * parametros foram readquiridos e não é preciso se cadastrar um novo, apenas retorna-lo */
            if (!clsFunction.IsEmpty(varclsBatchHead.BthId)) { return varclsBatchHead; }

            // Normal heads, and system heads without a remembered guid, get a new guid in
            // upper-case hyphenated form.
            if (clsFunction.IsEmpty(varBatchGuid)) { varBatchGuid = Guid.NewGuid().ToString().ToUpper(); }
            // An action outside the four known names maps to an empty event code, matches no
            // branch, and the new head then takes the clsObjectType defaults for its action and
            // description.
            clsObjectType varObjAction = funcGetBatchTypeByAction(pAction);
            // This reads the action mapped from pAction, the same value stored on the new head.
            bool varUseApiServer = funcIsApiServer(varObjAction.Value);
            varclsBatchHead = new BatchHead();
            varclsBatchHead.BthAction = varObjAction.Value;
            varclsBatchHead.BthDescrt = varObjAction.Name;
            varclsBatchHead.BthStatus = "PLANNED";
            varclsBatchHead.BthPerc = "0";
            varclsBatchHead.BthFilial = pclsFilial;
            varclsBatchHead.BthGuid = varBatchGuid;
            varclsBatchHead.ApiServer = clsFunction.funcConvBoolToStr(varUseApiServer);
            varclsBatchHead.BthSystem = clsFunction.funcConvBoolToStr(pSystemIfNotFound);
            // The server queue name depends only on the installation; the user queue is set only
            // for system heads and is tied to the head's guid.
            varclsBatchHead.BtdQueSrv = "DFE-RESPONSE-" + varclsConfig.InstallId;
            if (pSystemIfNotFound)
            {
                varclsBatchHead.BtdQueUsr = "DFE-RESPONSE-" + varBatchGuid;
            }
            // Callers receive the head as returned by the data layer's insert.
            varclsBatchHead = await varclsDataBatch.funcInsertAsync(varclsBatchHead);

            if (pSystemIfNotFound)
            {
                // Written after the insert and still under varSemaphoreHead, so a concurrent
                // caller for the same CNPJ and action waits and then finds this guid instead of
                // inserting a second head.
                await varclsDataParam.funcSetAsync(varParamKey, varBatchGuid, false);
            }

            return varclsBatchHead;
        }

        /// <summary>
        /// Action name to event code, the inverse of funcGetBatchTypeByEvent for the four known
        /// actions; any other action gives an empty string.
        /// </summary>
        public string funcGetEventTypeByAction(string pAction)
        {
            string varResult = string.Empty;

            if (clsFunction.IsEqual(pAction, "DOWNLOAD-XML-AUT")) { varResult = "757575"; }
            else if (clsFunction.IsEqual(pAction, "CIENCIA+DOWNLOAD")) { varResult = "959595"; }
            else if (clsFunction.IsEqual(pAction, "CONSULTA-PROTOCOLO")) { varResult = "949494"; }
            else if (clsFunction.IsEqual(pAction, "CONSULTA-STATUS-COMPLETA")) { varResult = "747474"; }

            return varResult;
        }

        public clsObjectType funcGetBatchTypeByAction(string pAction)
        {
            string varEvtType = funcGetEventTypeByAction(pAction);
            return funcGetBatchTypeByEvent(varEvtType);
        }

        /// <summary>
        /// Event code to action value and display name. Both "959595" and "210210" map to
        /// CIENCIA+DOWNLOAD, while funcGetEventTypeByAction maps that action back only to "959595";
        /// an unmatched code returns a clsObjectType with its default fields.
        /// </summary>
        public clsObjectType funcGetBatchTypeByEvent(string pEvtCode)
        {
            clsObjectType varResult = new clsObjectType();

            if (clsFunction.IsEqual(pEvtCode, "757575"))
            {
                varResult.Value = "DOWNLOAD-XML-AUT"; varResult.Name = "Download de XML sem Manifestação";
            }
            else if (clsFunction.IsEqual(pEvtCode, "959595") || pEvtCode.Equals("210210"))
            {
                varResult.Value = "CIENCIA+DOWNLOAD"; varResult.Name = "Download de XML com Manifestação";
            }
            else if (clsFunction.IsEqual(pEvtCode, "949494"))
            {
                varResult.Value = "CONSULTA-PROTOCOLO"; varResult.Name = "Consulta simples";
            }
            else if (clsFunction.IsEqual(pEvtCode, "747474"))
            {
                varResult.Value = "CONSULTA-STATUS-COMPLETA"; varResult.Name = "Consulta completa";
            }
            return varResult;
        }

        /// <summary>
        /// Requeues failed items of finished-with-error NGROK heads. Items with an error qualify
        /// when their message contains one of the two texts below, or otherwise when they are
        /// planned and not finished; qualifying items get BtiReScan "X" and status PLANNED. Changed
        /// items are saved in one call, the head is recounted, and the items are planned through
        /// the local-scheduler overload.
        /// </summary>
        public async Task<clsReturn> funcReprocessAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                /* 1 - Obter todos os BatchHead que tive qualquer tipo de 
                 *     Erro de processamento em ambiente NGROK */
                var varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync();
                var varclsDataBatch = new data.fiscal.io.clsDataBatchHead();
                List<data.fiscal.io.BatchHead> varBatchListToPost = new List<BatchHead>();
                List<data.fiscal.io.BatchHead> varBatchList = await varclsDataBatch.funcGetFinishedErrorAsync(clsDataBatchHead.enApiServer.NGROK);
                // Heads are processed one after another; an exception from any head ends the whole
                // run and is recorded.
                for (int varIndex = 0; varIndex < varBatchList.Count; varIndex++)
                {
                    BatchHead varclsBatch = varBatchList[varIndex];
                    /* 2 - Procurar os Itens deste Batch */
                    List<data.fiscal.io.BatchItem> varclsBatchItemList = await varclsDataItem.funcGetListByBatchAsync(varclsBatch.BthId);
                    List<data.fiscal.io.BatchItem> varclsProcList = new List<BatchItem>();
                    /* 3 - Validar qual Status/Mensagem estão estes erros */
                    foreach (data.fiscal.io.BatchItem varclsBatchItem in varclsBatchItemList)
                    {
                        bool varNeedReprocess = false;
                        if (varclsBatchItem.IsPlan())
                        {
                            varNeedReprocess = true;
                        }
                        // Items without an error are never reprocessed, whatever their status; the
                        // planned check above only matters for items that also have an error.
                        if (!varclsBatchItem.HasError())
                        {
                            varNeedReprocess = false;
                        }
                        else if (clsFunction.Contains(varclsBatchItem.BtiMessage, "sincronizados", true) || clsFunction.Contains(varclsBatchItem.BtiMessage, "não encontrada em Api.Fiscal.io", true))
                        {
                            varNeedReprocess = true;
                        }
                        else if (varclsBatchItem.IsFinished())
                        {
                            varNeedReprocess = false;
                        }
                        if (varNeedReprocess)
                        {
                            // Every item reaching here has an error, so each one gets BtiReScan
                            // "X".
                            if (varclsBatchItem.HasError()) { varclsBatchItem.BtiReScan = "X"; }
                            varclsBatchItem.BtiStatus = "PLANNED";
                            varclsProcList.Add(varclsBatchItem);
                        }
                    }
                    /* 4 - Atualizar todos os Itens, e seus respectivos Batches para Pendente */
                    if (varclsProcList.Count > 0)
                    {
                        // Items are saved before the recount so funcDefinePercAsync sees their new
                        // PLANNED status when it recomputes the head.
                        await varclsDataItem.funcUpdateAsync(varclsProcList);
                        varclsBatch = await funcDefinePercAsync(varclsBatch);
                        varBatchListToPost.Add(varclsBatch);

                        /* 5 - Enviar todos os Itens realocados após envio do XML */
                        clsReturn varReturnPost = await funcPlanTaskRequestAsync(varclsBatch, varclsProcList);
                        // The whole planning result is merged, not only its errors, and the loop
                        // continues with the next head either way; the item-list overload does
                        // nothing for heads whose ApiServer is set.
                        varclsReturnFunc.AddRange(varReturnPost);
                    }
                }
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }
            return varclsReturnFunc;
        }
    }
}
