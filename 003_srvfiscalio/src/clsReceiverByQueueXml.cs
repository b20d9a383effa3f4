/*
 * Pulls pending XML documents for the channel's Email_UserId from the Api.Fiscal.io queue,
 * processes each one and posts a per-document status back. funcExecuteAsync reads the window limit
 * from the QUEXML-PARALLEL-THREADS parameter and hands it to funcGetApiListAsync. That method
 * reads once from pointer 0, then keeps launching windows whose sequence pointers are spaced 1000
 * apart until a window reports no further LastSeq. Each window, in funcGetApiListItemAsync,
 * fetches a list, runs funcProcessListAsync (which decompresses and processes items under a
 * semaphore through funcProcessItemAsync), posts the done list and returns the last NSeq. The
 * static _TaskRunning collection and the shared lock object coordinate the concurrent windows.
 */
using data.fiscal.io;
using NLog;
using srv.fiscal.io.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsReceiverByQueueXml :  clsAbsInterface
    {
        /// <summary>
        /// Used for both the queue read and the done post; built with a null argument and shared by
        /// every window this instance runs at the same time.
        /// </summary>
        clsClientService _clsClientService = new clsClientService(null);

        util.fiscal.io.clsFileManager _clsFileManager = new clsFileManager();
        /// <summary>
        /// Read on every funcExecuteAsync call, so a changed window-limit parameter takes effect on
        /// the next execution.
        /// </summary>
        data.fiscal.io.clsDataParameter _clsDataParam = new clsDataParameter();

        /// <summary>
        /// Receiver By QueueXml
        /// </summary>
        /// <param name="pclsConfig"></param>
        /// <param name="pclsChannel"></param>
        /// <param name="pclsTracer"></param>
        public clsReceiverByQueueXml(
            data.fiscal.io.Configuration pclsConfig, 
            data.fiscal.io.Channel pclsChannel, 
            clsTraceService pclsTracer) 
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTracer;
        }

        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //
                // Obtendo NParal if change config
                //
                string varclsReturnParam = await _clsDataParam.funcGetAsync("QUEXML-PARALLEL-THREADS", true, true, false);
                // A value that converts to zero or less falls back to 5 concurrent windows.
                int varthreads = clsFunction.funcConvStrToInt(varclsReturnParam);
                if (varthreads <= 0)
                {
                    varthreads = 5;
                }

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "-> Inicio --------------------------------------------------- ",
                    "funcExecuteAsync"
                );

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Guid a Processar : " + varclsChannel.Email_UserId,
                    "funcExecuteAsync"
                );

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Obtendo lista de documentos da Api.Fiscal.io ...",
                    "funcExecuteAsync"
                );

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Email " + varclsChannel.Email_UserId + " ...",
                    "funcExecuteAsync"
                );
                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Install " + varclsConfig.InstallId + " ...",
                    "funcExecuteAsync"
                );
                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Contact " + varclsConfig.ContactId + " ...",
                    "funcExecuteAsync"
                );

                // The merged result of the whole queue walk replaces the empty return, so errors
                // and warnings from any window reach the caller from here.
                varclsReturnFunc = await funcGetApiListAsync(varthreads);

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(
                    LogLevel.Error,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "-> Erro " + ex.Message + " - " + ex.StackTrace,
                    "funcExecuteAsync"
                );

                string varMsg = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                // Failures in the parameter read or the walk itself become an E/9999 message
                // instead of propagating.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "-> Fim ------------------------------------------------------- ",
                    "funcExecuteAsync"
                );
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Armazenar as tarefas em execução
        /// </summary>
        private static SynchronizedCollection<Int64> _TaskRunning = new SynchronizedCollection<Int64>();

        /// <summary>
        /// Obter Lista de <Seq> para <paralelismo>
        /// </summary>
        /// <param name="pSeqNum"></param>
        /// <param name="pIsFirst"></param>
        /// <param name="pMaxWorkSize"></param>
        /// <returns></returns>
        private List<Int64> funcGetSeqList(Int64 pSeqNum, bool pIsFirst, int pMaxWorkSize)
        {
            // Builds pMaxWorkSize starting pointers spaced 1000 apart; with pIsFirst the run
            // starts one step past pSeqNum, so the previous list's last pointer is not repeated.
            // Example: (5000, false, 3) gives 5000, 6000, 7000; (7000, true, 3) gives 8000, 9000,
            // 10000. A pMaxWorkSize of zero or less yields an empty list.
            List<Int64> retList = new List<Int64>();

            Int64 varSeq = pSeqNum;

            if (pIsFirst)
            {
                varSeq = varSeq + 1000;
            }

            for ( int i = 0; i < pMaxWorkSize; i++)
            {
                retList.Add(varSeq);

                varSeq += 1000;
            }

            return retList;
        }


        /// <summary>
        /// Obter uma lista de resposta com base nos parametros da task
        /// </summary>
        /// <returns></returns>
        private async Task<clsReturn> funcGetApiListAsync(int pParallelThreads)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Controle de Paralelis e o número máximo de thread em execução no momento
                int varMaxWrkSize = pParallelThreads;

                // The first read from pointer 0 runs inline with the full window limit and decides
                // whether anything is queued; an error, a missing LastSeq or one that converts to
                // zero or less ends the walk with that first result.
                clsReturn varReturn = await funcGetApiListItemAsync(0, varMaxWrkSize);
                varclsReturnFunc = varReturn;
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
               
                string varLastSeq = varclsReturnFunc.GetValue("LastSeq");
                if (clsFunction.IsEmpty(varLastSeq))
                {
                    return varclsReturnFunc;
                }

                long varLastSeqHeadNum = clsFunction.funcConvStrToLong(varLastSeq);
                if (varLastSeqHeadNum <= 0)
                {
                    return varclsReturnFunc;
                }

                List<Int64> varSeqList = new List<long>();
                List<Task> varTasks = new List<Task>();
                // varLastSeqHeadNum only decides when the walk stops. The continuations below
                // capture it, raise it when a window reports a higher LastSeq and set it to zero
                // or less when a window reports none, which ends this loop; the pointers
                // themselves advance from the previous list, not from this value.
                while (Interlocked.Read(ref varLastSeqHeadNum) > 0)
                {
                    //---------------------------------------------------
                    // Atualizando Queue
                    //---------------------------------------------------
                    if (varSeqList.Count<= 0)
                    {
                        // Only the first pass starts at the head pointer itself. For example, head
                        // 3000 with limit 5 gives 3000 to 7000, and every later pass continues
                        // from the previous list's last pointer (8000 to 12000). Pointers keep
                        // growing until the head drops to zero or less.
                        varSeqList = funcGetSeqList(varLastSeqHeadNum, false, varMaxWrkSize);
                    }
                    else
                    {
                        Int64 varSeqLast = varSeqList.LastOrDefault();
                        varSeqList = funcGetSeqList(varSeqLast, true, varMaxWrkSize);
                    }

                    //---------------------------------------------------
                    // Preenchendo Executor
                    //---------------------------------------------------
                    foreach (Int64 varclsSeqItem in varSeqList)
                    {
                        // _TaskRunning is static, so a pointer still being read by any window in
                        // the process, including one started by another instance, is skipped
                        // rather than fetched twice.
                        if (_TaskRunning.Contains(varclsSeqItem))
                        {
                            continue;
                        }

                        // Polls every 5 seconds until the number of running windows, counted
                        // across all instances in the process, drops below the limit; slots are
                        // freed in the finally block of funcGetApiListItemAsync.
                        while (_TaskRunning.Count >= varMaxWrkSize)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(5));
                        }
                        // Registered before the window starts, so the next pass of the loop
                        // already sees the pointer as running.
                        _TaskRunning.Add(varclsSeqItem);

                        // Not awaited. Windows run in the background with 1 document at a time
                        // each, and their results reach varclsReturnFunc only through this
                        // continuation. The method waits for every window before it returns.
                        varTasks.Add(funcGetApiListItemAsync(varclsSeqItem, 1).ContinueWith(varTask =>
                        {
                            // The lock serializes merges from windows that finish together,
                            // because varclsReturnFunc and the head check-and-set are shared by
                            // all of them.
                            lock (varObjLock)
                            {
                                // The continuation runs only after the window has finished, and
                                // funcGetApiListItemAsync catches its own exceptions, so Result
                                // yields its clsReturn here.
                                clsReturn varReturnItem = varTask.Result;
                                varclsReturnFunc.AddRange(varReturnItem.Messages);

                                // Example: with head 5000, a window returning LastSeq 5800 raises
                                // the head to 5800. A window that hit an error or an empty list
                                // has no LastSeq; if that converts to zero or less, the head is
                                // set to it and the outer loop stops. A positive value at or below
                                // the head leaves the head unchanged.
                                long varLastSeqItem = clsFunction.funcConvStrToLong(varReturnItem.GetValue("LastSeq"));
                                if (varLastSeqItem > varLastSeqHeadNum)
                                {
                                    Interlocked.Exchange(ref varLastSeqHeadNum, varLastSeqItem);
                                }
                                else if (varLastSeqItem <= 0)
                                {
                                    Interlocked.Exchange(ref varLastSeqHeadNum, varLastSeqItem);
                                }
                            }
                        }));
                    }
                }

                // Windows launched before the loop ended are awaited here, so their messages are
                // merged before the result is returned.
                await Task.WhenAll(varTasks);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(
                   LogLevel.Error,
                   varclsChannel,
                   "Integração via Api.Fiscal.io",
                   "-> Erro " + ex.Message + " - " + ex.StackTrace,
                   "funcGetApiListAsync"
                );

                string varMsg = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                // An exception anywhere in the walk adds an E/9999 message to whatever has already
                // been merged.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));

            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Obtem pares de 1000 documentos para paralelismo progressivo a cada coleta
        /// </summary>
        /// <param name="pLastSeq"></param>
        /// <param name="pThreads"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetApiListItemAsync(Int64 pLastSeq, int pThreads)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varUserMessage = string.Empty;

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    string.Format("--> Ponteiro {0} ...", pLastSeq),
                    "funcGetApiListItemAsync"
                );
                // Reads the undone queue for the channel's user starting at pLastSeq. On error,
                // the result is traced and returned without a LastSeq, which the walk treats as
                // the end of the queue.
                varclsReturnFunc = await _clsClientService.funcGetQueueXmlUnDoneAsync(varclsChannel.Email_UserId, pLastSeq);
                if (varclsReturnFunc.HasError)
                {
                    varclsTracer.funcTrace(
                        LogLevel.Error,
                        varclsChannel,
                        "Integração via Api.Fiscal.io",
                        varclsReturnFunc.funcGetAllMessageResult(true),
                        "funcGetApiListItemAsync"
                    );
                }
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Obtendo conteudo retornado pela Api.fiscal.io ...",
                    "funcGetApiListItemAsync"
                );
                // The list arrives as an untyped object under the key Object; a null model, a null
                // list and an empty list each produce a warning and an early return without
                // LastSeq.
                SrvQueueXmlModel varclsObjList = (SrvQueueXmlModel)varclsReturnFunc.GetObject("Object");
                if (varclsObjList == null)
                {
                    varUserMessage = "varclsObject<SrvQueueXmlModel> foi retornado como nulo.";
                }
                else if (varclsObjList.FileList == null)
                {
                    varUserMessage = "varclsObject<SrvQueueXmlModel>.FileList foi retornado como nulo.";
                }
                else if (varclsObjList.FileList.Count <= 0)
                {
                    varUserMessage = "varclsObject<SrvQueueXmlModel>.FileList foi retornado como vazio.";
                }

                if (!clsFunction.IsEmpty(varUserMessage))
                {
                    varclsTracer.funcTrace(
                       LogLevel.Info,
                       varclsChannel,
                       "Integração via Api.Fiscal.io",
                       varUserMessage + "." + varclsReturnFunc.funcGetAllMessageResult(true),
                       "funcGetApiListItemAsync"
                    );
                    varclsReturnFunc.AddWarn(varUserMessage);
                    return varclsReturnFunc;
                }

                SrvQueueXmlModelItem varLast = varclsObjList.FileList.FirstOrDefault();
                if (varLast == null)
                {
                    varLast = new SrvQueueXmlModelItem();
                }

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Processando lista de documentos ...",
                    "funcGetApiListItemAsync"
                );
                // Processing errors are merged into the result but do not stop the post, so the
                // done list is still sent with a status for each processed document.
                clsReturn varclsReturnList = await funcProcessListAsync(varclsObjList, pThreads);
                if (varclsReturnList.HasError)
                {
                    varclsTracer.funcTrace(
                        LogLevel.Error,
                        varclsChannel,
                        "Integração via Api.Fiscal.io",
                         varclsReturnList.funcGetAllMessageResult(true),
                        "funcGetApiListItemAsync"
                    );
                    varclsReturnFunc.AddRange(varclsReturnList);
                }

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Obtendo conteudo retornado do processamento ...",
                    "funcGetApiListItemAsync"
                );
                // ObjModel is added by funcProcessListAsync only after all items have been
                // processed; if that method caught an exception first, the key was never added.
                SrvQueueXmlDoneModel varclsObjDone = varclsReturnList.GetObject<SrvQueueXmlDoneModel>("ObjModel");

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Retornando processados para Api.fiscal.io ...",
                    "funcGetApiListItemAsync"
                );
                // Post failures are merged as messages; LastSeq is still set below, so the walk
                // continues past this window.
                clsReturn varclsReturnPost = await _clsClientService.funcPostQueueXmlDoneAsync(varclsObjDone);
                if (varclsReturnPost.HasError)
                {
                    varclsTracer.funcTrace(
                        LogLevel.Error,
                        varclsChannel,
                        "Integração via Api.Fiscal.io",
                         varclsReturnPost.funcGetAllMessageResult(true),
                        "funcGetApiListItemAsync"
                    );
                    varclsReturnFunc.AddRange(varclsReturnPost);
                }

                // LastSeq is the NSeq of the last list entry in the order the API returned them; a
                // null NSeq is stored as empty text.
                varLast = varclsObjList.FileList.LastOrDefault();
                if (varLast == null)
                {
                    return varclsReturnFunc;
                }
                varclsReturnFunc.AddValue("LastSeq", varLast.NSeq ?? "");

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(
                    LogLevel.Error,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "-> Erro " + ex.Message + " - " + ex.StackTrace,
                    "funcGetApiListItemAsync"
                );

                string varMsg = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));

            }
            finally
            {
                // Runs on every exit, including the early returns, so the pointer's slot under the
                // shared limit is released. For the initial read at 0 nothing was registered, and
                // the removal has no effect.
                _TaskRunning.Remove(pLastSeq);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processar lista
        /// </summary>
        /// <param name="pObject"></param>
        /// <param name="pThreads"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcProcessListAsync(SrvQueueXmlModel pObject, int pThreads)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //
                // Obtendo NParal if change config
                //
                int varthreads = clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
                if (!varclsConfig.IsParallel() || varthreads <= 0)
                {
                    varthreads = 1;
                }


                // The done model carries the list's Guid and collects one SrvQueueXml per item,
                // added in completion order rather than list order.
                SrvQueueXmlDoneModel varModelHeader = new SrvQueueXmlDoneModel
                {
                    Guid = pObject.Guid,
                    DoneList = new List<SrvQueueXml>()
                };

                //Criar as threads para processar os itens em paralelo respeitando o maxcourses
                SemaphoreSlim semaphore = new SemaphoreSlim(varthreads);
                // Every item's task is created at once; the semaphore lets at most varthreads of
                // them past WaitAsync, and the finally block releases the slot after each item.
                await Task.WhenAll(pObject.FileList.Select(async varObjItem =>
                {
                    try
                    {
                        await semaphore.WaitAsync();

                        clsMessage varclsMessage = null;
                        // funcProcessItemAsync returns failures as messages instead of throwing,
                        // so one failing document does not cancel the others.
                        clsReturn varclsReturn = await funcProcessItemAsync(varObjItem);
                        if (varclsReturn.HasError)
                        {
                            // An error takes precedence over a warning; the summary names the NSeq
                            // and file name and is followed by the item's own messages.
                            varclsMessage = new clsMessage("E", "9999", "Erro na QueSec = " + varObjItem.NSeq + " : " + varObjItem.FileName);
                        }
                        else if (varclsReturn.HasWarning)
                        {
                            varclsMessage = new clsMessage("W", "9999", "Aviso na QueSec = " + varObjItem.NSeq + " : " + varObjItem.FileName);
                        }

                        if (varclsMessage != null)
                        {
                            // varclsReturnFunc and the done list are shared by all item tasks, so
                            // each change to them takes the shared lock.
                            lock (varObjLock)
                            {
                                varclsReturnFunc.AddMessage(varclsMessage);
                            }

                            lock (varObjLock)
                            {
                                varclsReturnFunc.AddRange(varclsReturn.Messages);
                            }
                        }

                        // Status comes from funcGetProcessTypeCode over the item's result; the
                        // text of an item with neither error nor warning is cleared, so only
                        // problem items send their messages back.
                        SrvQueueXml varModelDetail = new SrvQueueXml
                        {
                            NSeq = varObjItem.NSeq,
                            Status = funcGetProcessTypeCode(varclsReturn),
                            Message = funcProcessMessages(varclsReturn.Messages)
                        };
                        if (varclsMessage == null)
                        {
                            varModelDetail.Message = string.Empty;
                        }
                        lock (varObjLock)
                        {
                            varModelHeader.DoneList.Add(varModelDetail);
                        }
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }));
                // Read back by funcGetApiListItemAsync and posted to the API as the done list.
                varclsReturnFunc.AddValue("ObjModel", varModelHeader);


            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(
                  LogLevel.Error,
                  varclsChannel,
                  "Integração via Api.Fiscal.io",
                  "-> Erro " + ex.Message + " - " + ex.StackTrace,
                  "funcProcessListAsync"
               );

                string varMsg = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Retornar as mensaagem que foram criadas no processamente do documento
        /// </summary>
        /// <param name="pMessages"></param>
        /// <returns></returns>
        private string funcProcessMessages(List<clsMessage> pMessages)
        {
            // Joins the non-null, non-empty message texts with a space after each, then passes the
            // text through clsFunction.funcSubString with 254; for example, messages A, empty and
            // B give "A B " before that step.
            string varMessageResult = "";
            foreach(clsMessage varMessage in pMessages)
            {
                if (varMessage == null) continue;

                if (clsFunction.IsEmpty(varMessage.Message)) continue;

                varMessageResult = varMessageResult + varMessage.Message + " ";
            }
            varMessageResult = clsFunction.funcSubString(varMessageResult, 254);

            return varMessageResult;
        }

        /// <summary>
        /// Processar itens da lista
        /// </summary>
        /// <param name="pclsObject"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcProcessItemAsync(SrvQueueXmlModelItem pclsObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Documento : " + pclsObject.NSeq + "/" + pclsObject.GZip,
                    "funcProcessItemAsync"
                );
                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Convertendo Gzip em MemoryStream",
                    "funcProcessItemAsync"
                );
                // The item's GZip field is turned into bytes by
                // clsCompress.funcUnzipStringToBytes, and those bytes are handed to file
                // processing through a MemoryStream.
                byte[] varByteArray = clsCompress.funcUnzipStringToBytes(pclsObject.GZip);
                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Api.Fiscal.io",
                    "--> Documento : " + pclsObject.NSeq + "/" + pclsObject.GZip,
                    "funcProcessItemAsync"
                );
                // The stream is disposed only after funcProcessFileAsync has completed, because
                // the await sits inside the using block.
                using (var varclsStream = new System.IO.MemoryStream(varByteArray))
                {
                    varclsReturnFunc = await funcProcessFileAsync(varclsStream, pclsObject.FileName);
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(
                   LogLevel.Error,
                   varclsChannel,
                   "Integração via Api.Fiscal.io",
                   "-> Erro " + ex.Message + " - " + ex.StackTrace,
                   "funcProcessItemAsync"
                );

                string varMsg = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                // A failed decode or failed file processing becomes an E/9999 message, which
                // funcProcessListAsync reports as an error for this NSeq.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));
            }

            return varclsReturnFunc;
        }
    }
}
