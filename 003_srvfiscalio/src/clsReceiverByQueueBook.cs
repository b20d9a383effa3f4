/*
 * Drains a remote queue of pending fiscal document entries for one channel user. funcExecuteAsync
 * repeatedly fetches the undone batch through clsClientService and hands it to
 * funcProcessListAsync. It then posts the sequence numbers of finished entries back as a done
 * model. Each entry goes through funcProcessItemAsync, which resolves the branch and the stored
 * document, copies the bookkeeping fields onto that document, saves it and may schedule an
 * operation confirmation through funcConfirmDocOperationAsync. Results travel as clsReturn objects
 * whose messages are merged upward, and the done model passes between steps under the key
 * "ObjModel".
 */
using Newtonsoft.Json.Linq;
using srv.fiscal.io.Api;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsReceiverByQueueBook
    {
        /// <summary>
        /// Configuration read only for the InstallId and ContactId values written to the trace.
        /// </summary>
        private data.fiscal.io.Configuration varclsConfig;
        /// <summary>
        /// Channel whose Email_UserId identifies the queue to drain; it is also passed to every
        /// trace call.
        /// </summary>
        private data.fiscal.io.Channel varclsChannel;
        private util.fiscal.io.clsTraceService varclsTracer;
        protected object varObjLock = new object();

        /// <summary>
        /// One client instance is created per receiver and reused for both the fetch and the
        /// post-back calls of every pass.
        /// </summary>
        private Api.clsClientService varclsClientService = new Api.clsClientService(null);

        /// <summary>
        /// Stores the injected dependencies as given, without checking them; nothing is fetched
        /// until funcExecuteAsync runs.
        /// </summary>
        public clsReceiverByQueueBook(data.fiscal.io.Configuration pclsConfig, data.fiscal.io.Channel pclsChannel, util.fiscal.io.clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        /// <summary>
        /// Runs fetch, process and post-back passes until one of the break conditions below is
        /// reached, and returns every error and warning gathered across all passes in one
        /// clsReturn. Exceptions raised inside the loop are turned into messages rather than
        /// rethrown.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync()
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "--> Guid a Processar : " + this.varclsChannel.Email_UserId, "funcExecuteAsync");

                var varExitLoop = false;

                while (!varExitLoop)
                {
                    var varUserMessage = string.Empty;

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", "--> Obtendo lista de registros da Api.Fiscal.io ...", "funcExecuteAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", "--> Email " + this.varclsChannel.Email_UserId + " ...", "funcExecuteAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", "--> Install " + this.varclsConfig.InstallId + " ...", "funcExecuteAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", "--> Contact " + this.varclsConfig.ContactId + " ...", "funcExecuteAsync");
                    // The channel's Email_UserId is the only key sent, so each pass asks for
                    // whatever is still undone for that user.
                    var varclsReturnQueueBook = await varclsClientService.funcGetQueueBookUnDoneAsync(this.varclsChannel.Email_UserId);

                    // A failed fetch ends the whole run, because there is no batch to work on; its
                    // messages are merged into the returned result.
                    if (varclsReturnQueueBook.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api.Fiscal.io", varclsReturnQueueBook.funcGetAllMessageResult(true), "funcExecuteAsync");
                        varclsReturnFunc.AddRange(varclsReturnQueueBook);
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "--> Obtendo conteudo retornado pela Api.fiscal.io ...", "funcExecuteAsync");
                    // The explicit cast throws InvalidCastException if a non-null value of another
                    // type is stored under "Object", and that exception is handled by the catch
                    // below.
                    var varclsObject = (Api.SrvQueueBookModel)varclsReturnQueueBook.GetObject("Object");

                    if (varclsObject == null)
                        varUserMessage = "varclsObject<SrvQueueBookModel> foi retornado como nulo.";
                    else if (varclsObject.ItemList == null)
                        varUserMessage = "varclsObject<SrvQueueBookModel>.ItemList foi retornado como nulo.";
                    else if (varclsObject.ItemList.Count <= 0)
                        varUserMessage = "varclsObject<SrvQueueBookModel>.ItemList foi retornado como vazio.";

                    // An empty or missing batch is the normal way the loop ends once the queue has
                    // been drained. It is recorded only as a warning, so a run that found nothing
                    // to do does not report an error.
                    if (!clsFunction.IsEmpty(varUserMessage))
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", varUserMessage + "." + varclsReturnQueueBook.funcGetAllMessageResult(true), "funcExecuteAsync");
                        varclsReturnFunc.AddWarn(varUserMessage);
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "--> Processando lista de registros ...", "funcExecuteAsync");
                    // Per-entry failures do not abort the list. funcProcessListAsync collects
                    // them, and the entries that did finish still come back in the done model.
                    var varclsReturnProcess = await funcProcessListAsync(varclsObject);

                    // Processing errors are recorded. Entries that finished are still posted back
                    // so they are not processed twice, and the loop stops after a failing pass
                    // that finished nothing.
                    if (varclsReturnProcess.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api.Fiscal.io", varclsReturnProcess.funcGetAllMessageResult(true), "funcExecuteAsync");
                        varclsReturnFunc.AddRange(varclsReturnProcess);
                    }

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "--> Obtendo conteudo retornado do processamento ...", "funcExecuteAsync");
                    // The done model is read even after processing errors, so entries finished
                    // before a failure are still posted back.
                    var varclsObjectProcess = varclsReturnProcess.GetObject<srv.fiscal.io.Api.SrvQueueBookDoneModel>("ObjModel");

                    if (varclsObject == null)
                        varUserMessage = "varclsObject<SrvQueueBookDoneModel> foi retornado como nulo.";
                    else if (varclsObject.ItemList == null)
                        varUserMessage = "varclsObject<SrvQueueBookDoneModel>.ItemList foi retornado como nulo.";
                    else if (varclsObject.ItemList.Count <= 0)
                        varUserMessage = "varclsObject<SrvQueueBookDoneModel>.ItemList foi retornado como vazio.";

                    if (!clsFunction.IsEmpty(varUserMessage))
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", varUserMessage + "." + varclsReturnProcess.funcGetAllMessageResult(true), "funcExecuteAsync");
                        varclsReturnFunc.AddWarn(varUserMessage);
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "--> Retornando processados para Api.fiscal.io ...", "funcExecuteAsync");
                    // Posting back marks the listed sequence numbers as handled on the remote
                    // side; the next fetch should then return only the remaining entries.
                    var varclsReturnQueueBookDone = await varclsClientService.funcPostQueueBookDoneAsync(varclsObjectProcess);

                    // A failed post-back stops the loop, so the same batch is not fetched and
                    // processed again within this run.
                    if (varclsReturnQueueBookDone.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api.Fiscal.io", varclsReturnQueueBookDone.funcGetAllMessageResult(true), "funcExecuteAsync");
                        varclsReturnFunc.AddRange(varclsReturnQueueBookDone);
                        varExitLoop = true;
                        break;
                    }

                    // Example: a batch of three where two entries throw and one finishes posts a
                    // DoneList of one NSeq and the loop fetches again. If all three throw, the
                    // DoneList is empty and the loop stops here.
                    if (varclsReturnProcess.HasError && (varclsObjectProcess == null || varclsObjectProcess.DoneList == null || varclsObjectProcess.DoneList.Count <= 0))
                    {
                        varExitLoop = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in a pass ends the loop and is stored as an "E"/"9999" message
                // carrying the exception. The finally block still logs the end marker.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api.Fiscal.io", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varUserMessage = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varUserMessage, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes the entries of one batch in order, one at a time. It builds a done model that
        /// carries the batch Guid and the NSeq of every entry reported as ActionDone.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcProcessListAsync(Api.SrvQueueBookModel pObject)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                // Copying the batch Guid lets the post-back refer to the same batch that was
                // fetched.
                Api.SrvQueueBookDoneModel varModelHeader = new Api.SrvQueueBookDoneModel() { Guid = pObject.Guid };
                varModelHeader.DoneList = new System.Collections.Generic.List<string>();

                foreach (var varObjItem in pObject.ItemList)
                {
                    var varclsReturnItem = await funcProcessItemAsync(varObjItem);

                    // ActionDone, not the absence of errors, decides whether an entry is
                    // acknowledged. Entries skipped with a warning, and entries whose confirmation
                    // scheduling failed, are still marked done.
                    if (varclsReturnItem.ActionDone)
                        varModelHeader.DoneList.Add(varObjItem.NSeq);

                    if (varclsReturnItem.HasError)
                        varclsReturnFunc.AddRange(varclsReturnItem.Messages);
                }

                // This is only reached if the loop finishes. If an exception escapes it,
                // "ObjModel" is never added and the caller receives no done model from this
                // result.
                varclsReturnFunc.AddValue("ObjModel", varModelHeader);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api.Fiscal.io", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessListAsync");
                string varUserMessage = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varUserMessage, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Handles one queue entry. ActionDone is set when the branch or document cannot be found,
        /// or once the document has been synchronised. It stays false only when an exception is
        /// caught, so only that case leaves the entry undone for a later fetch.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcProcessItemAsync(Api.SrvQueueBookModelItem pclsObject)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            data.fiscal.io.clsDataDoc varclsDataDoc = new data.fiscal.io.clsDataDoc();
            data.fiscal.io.clsDataFilial varclsDataFilial = new data.fiscal.io.clsDataFilial();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api.Fiscal.io", "--> Registro : " + pclsObject.NSeq + "/" + pclsObject.Filial + "/" + pclsObject.DocKey, "funcProcessItemAsync");

                // The branch key is normalised with funcClear before the lookup, while the trace
                // line above still shows the raw value received.
                pclsObject.Filial = util.fiscal.io.clsFunction.funcClear(pclsObject.Filial);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> Get Filial Item " + pclsObject.Filial, "funcProcessItemAsync");
                var varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(pclsObject.Filial, false);

                // An unknown branch cannot be processed now or later from this entry, so it is
                // warned about and marked done, which removes it from the queue.
                if (varclsFilial == null)
                {
                    varclsReturnFunc.AddWarn("Filial não encontrada.");
                    varclsReturnFunc.ActionDone = true;
                }

                if (varclsReturnFunc.ActionDone)
                    return varclsReturnFunc;

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> Get Document Item " + varclsFilial.CNPJ + "/" + pclsObject.DocKey, "funcProcessItemAsync");
                var varDocument = await varclsDataDoc.funcGetItemByKeyAsync(varclsFilial.CNPJ, pclsObject.DocKey);

                if (varDocument == null)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> If Not Found try to Add Document in Database", "funcProcessItemAsync");

                    // A missing document is first offered to funcTryAddDocKeyAsync under the
                    // branch CNPJ. It is read again only when that call reports ActionDone.
                    var varclsReturnTryAdd = await clsSrvGeral.funcTryAddDocKeyAsync(varclsFilial.CNPJ, pclsObject.DocKey, "Api.Fiscal.io");

                    if (varclsReturnTryAdd.ActionDone)
                        varDocument = await varclsDataDoc.funcGetItemByKeyAsync(varclsFilial.CNPJ, pclsObject.DocKey);
                }

                // If the document is still absent after the add attempt, the entry is closed with
                // a warning in the same way as an unknown branch.
                if (varDocument == null)
                {
                    varclsReturnFunc.AddWarn("Documento não encontrado.");
                    varclsReturnFunc.ActionDone = true;
                }

                if (varclsReturnFunc.ActionDone)
                    return varclsReturnFunc;

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> Sincronize Document Data", "funcProcessItemAsync");
                // The queue entry's bookkeeping fields are copied onto the stored document, each
                // through funcGetValue with an empty-string default, and saved before the
                // confirmation step. The update therefore persists even if scheduling the
                // confirmation fails.
                varDocument.DtEntFisc = clsFunction.funcGetValue(pclsObject.DateLanc, "");
                varDocument.DtRegFisc = clsFunction.funcGetValue(pclsObject.DateRec, "");
                varDocument.UsRegFisc = clsFunction.funcGetValue(pclsObject.UserRec, "");
                varDocument.DcNumFisc = clsFunction.funcGetValue(pclsObject.DocNum, "");
                await varclsDataDoc.funcUpdateAsync(varDocument);

                var varclsReturnManifest = await funcConfirmDocOperationAsync(varclsFilial, varDocument, pclsObject.Manifest);

                // Confirmation errors are passed upward, but ActionDone is still set below, so a
                // failed scheduling does not keep the entry in the queue.
                if (varclsReturnManifest.HasError)
                    varclsReturnFunc.AddRange(varclsReturnManifest);

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api.Fiscal.io", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessItemAsync");
                string varUserMessage = "Erro na Integração via Api.Fiscal.io. " + ex.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varUserMessage, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Schedules an operation-confirmation task for the document's Chave when funcIsToManifest
        /// accepts the document and the entry's Manifest value. Otherwise it returns an empty
        /// result.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcConfirmDocOperationAsync(data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc, string pIsToConfirm)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();

            try
            {
                // This early return sits inside the try, so the finally block logs the end marker
                // even though no begin marker was written.
                if (!clsSrvGeral.funcIsToManifest(pclsDoc, pIsToConfirm))
                    return varclsReturnFunc;

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> Begin Of Operation Confirm Process", "funcConfirmDocOperationAsync");

                var varTask = await varclsTaskScheduler.funcAddTaskToConfirmOperationAsync(pclsFilial, pclsDoc.Chave, string.Empty, string.Empty, 0, 144);

                // A scheduling failure is returned as messages rather than thrown, so the caller
                // can still mark the entry done.
                if (varTask.HasError)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> Erro ao criar tarefa " + varTask.funcGetAllMessageResult(true), "funcConfirmDocOperationAsync");
                    varclsReturnFunc.AddRange(varTask);
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> Excessão: " + ex.Message + ". " + ex.StackTrace, "funcConfirmDocOperationAsync");
                // Unlike the other methods, this catch records the exception through AddException
                // and traces it at Info level.
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Conexão via Api.Fiscal.io", "--> End Of Operation Confirm Process", "funcConfirmDocOperationAsync");
            }

            return varclsReturnFunc;
        }


    }
}
