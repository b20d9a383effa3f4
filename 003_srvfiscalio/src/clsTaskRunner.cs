/*
 * Runs one stored scheduled task: it marks the task record as running, picks a clsTaskFunction
 * operation from the task's Action (and for some actions its DocType or DocKey), and then reads
 * the control flags the operation left in the result's Values. From those flags it sets the task's
 * message, error mark, retry counter and next run time, and then updates, finishes or deletes the
 * record. funcExecuteAsync is the entry point and calls funcExecuteFunctionAsync and then
 * funcHandleTaskResult, which calls funcFinishTaskActionAsync and funcHandleBatchStatusAsync. The
 * methods share one clsDataTaskAction instance, which is given the task through funcSetBuffer
 * before it is written. Exceptions are added to the returned clsReturn rather than thrown.
 */
using data.fiscal.io;
using srv.fiscal.io.DFeData;
using System;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsTaskRunner
    {
        /// <summary>
        /// Optional: it is only called with ?., so a null tracer just skips the run trace.
        /// </summary>
        private clsTraceService _clsTracer;
        private Configuration _clsConfig;
        /// <summary>
        /// Looks up the batch header named by a task's BatchNum in funcHandleBatchStatusAsync.
        /// </summary>
        private clsDataBatchHead _clsDataBatch = new clsDataBatchHead();
        /// <summary>
        /// Store for task records, shared by every method here. It writes the running mark at the
        /// start of a run and the final update or delete afterwards.
        /// </summary>
        private clsDataTaskAction _clsDataTaskAction = new clsDataTaskAction();
        /// <summary>
        /// Used here only for the channel ad hoc sync; funcHandleBatchStatusAsync creates its own
        /// clsBatchService for the batch item and percentage calls.
        /// </summary>
        private clsBatchService _clsBatchService = new clsBatchService();

        public clsTaskRunner(Configuration pclsConfig, clsTraceService pclsTracer)
        {
            this._clsConfig = pclsConfig;
            this._clsTracer = pclsTracer;
        }

        /// <summary>
        /// Marks the task running, executes it, applies its result to the record and traces the
        /// outcome. Every exception ends up in the returned clsReturn, so callers only need to
        /// check it for errors.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varOldRunning = clsFunction.funcGetValue(pclsTaskAction.Running, "");
                _clsDataTaskAction.funcSetBuffer(pclsTaskAction);

                // Times is the retry limit that funcHandleTaskResult compares with Counter. With
                // the default of 3, a failing task with no Frequency or WaitMint is updated after
                // its first two runs and finished once the counter reaches 3.
                if (clsFunction.IsEmpty(pclsTaskAction.Times))
                {
                    pclsTaskAction.Times = "3";
                }

                pclsTaskAction.Running = "X";
                // The previous run's error mark and message are cleared, so the record written
                // while running shows neither.
                pclsTaskAction.HasError = pclsTaskAction.Message = string.Empty;

                if (clsFunction.IsEmpty(varOldRunning))
                {
                    await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                }

                // Order matters: funcHandleTaskResult reads the flags the executed function put
                // into Values and then persists the record, so it must run after execution.
                varclsReturnFunc = await this.funcExecuteFunctionAsync(pclsTaskAction);
                varclsReturnFunc = await funcHandleTaskResult(pclsTaskAction, varclsReturnFunc);
                // Each run and its result go to the trace (logger TaskRunner).
                _clsTracer?.funcTrace(varclsReturnFunc.HasError ? NLog.LogLevel.Error : NLog.LogLevel.Info, "TaskRunner", pclsTaskAction.Action + " " + pclsTaskAction.DocType + " " + pclsTaskAction.Filial,
                    clsFunction.funcGetValue(varclsReturnFunc.funcGetAllMessageResult(), "OK") + " (próxima execução: " + clsFunction.funcGetValue(pclsTaskAction.NextRun, "nenhuma") + ")", "funcExecuteAsync");
                // By now funcHandleTaskResult has consumed the control flags in Values and the
                // trace has been written.
                varclsReturnFunc.ClearValues();
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            // In admin mode the result, including any captured exception, is also passed to
            // clsSoftErrorService under the name "Internal".
            if (clsFunction.IsAdmin)
            {
                new clsSoftErrorService().funcCreateAsync("Internal", varclsReturnFunc);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Applies one run's result to the task and persists it. It reads six flags from the result
        /// Values, and a flag counts as set when its value is non-empty. It then decides the
        /// message, counter, next run time and whether the record is deleted, finished or updated,
        /// and finally syncs the task's batch. Any exception is added first, and the original
        /// result is appended after it.
        /// </summary>
        private async Task<clsReturn> funcHandleTaskResult(TaskAction pclsTaskAction, clsReturn pclsReturnData)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeMessage varclsDFeMessage = new clsDFeMessage();

            try
            {
                try
                {
                    // Values carrying document objects are dropped before the flags are read (a text
                    // value is kept in ObjDoc too, so text values stay). A failure here is ignored
                    // except in admin mode, where it propagates to the outer catch.
                    pclsReturnData.Values.RemoveAll(r => r.ObjDoc != null && !(r.ObjDoc is string));
                }
                catch { if (clsFunction.IsAdmin) throw; }

                // The task is given to the store again before any of the writes below.
                this._clsDataTaskAction.funcSetBuffer(pclsTaskAction);

                string varStartPosit = pclsReturnData.GetValue("START_POSIT");
                string varBusyService = pclsReturnData.GetValue("TASK_BUSYSR");
                string varWaitIime = pclsReturnData.GetValue("TASK_WAITIM");
                string varKeepActive = pclsReturnData.GetValue("TASK_KEPTAC");
                string varFinishTask = pclsReturnData.GetValue("TASK_FINISH");
                string varDeleteTask = pclsReturnData.GetValue("TASK_DELETE");

                // A new resume position is taken only when the function reported one; otherwise
                // the stored StartPosit is kept for the next run.
                if (!clsFunction.IsEmpty(varStartPosit))
                {
                    pclsTaskAction.StartPosit = varStartPosit;
                }

                // The running mark is cleared. LastRun is stored as local time with its UTC
                // offset, the same format used for NextRun and DtRecord.
                pclsTaskAction.Running = "";
                pclsTaskAction.LastRun = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");

                // The record gets one message: the first error, otherwise the first warning,
                // otherwise the first message. HasError is set to "X" only in the error case.
                if (pclsReturnData.HasError)
                {
                    pclsTaskAction.HasError = "X";
                    pclsTaskAction.Message = pclsReturnData.FirstErrorMessage();
                }
                else if (pclsReturnData.HasWarning)
                {
                    pclsTaskAction.Message = pclsReturnData.FirstWarningMessage();
                }
                else
                {
                    pclsTaskAction.Message = pclsReturnData.FirstMessage();
                }

                // WaitCert is reset on every run. When the chosen message is one that
                // clsDFeMessage treats as waiting for a certificate, a task without Frequency is
                // forced to stay active. Its delete and finish flags are dropped, so it reruns in
                // 5 minutes and its counter is not incremented.
                pclsTaskAction.WaitCert = string.Empty;
                if (varclsDFeMessage.funcIsWaitCert(pclsTaskAction.Message))
                {
                    pclsTaskAction.WaitCert = "X";
                    if(clsFunction.IsEmpty(pclsTaskAction.Frequency))
                    {
                        varKeepActive = "X";
                        varDeleteTask = "";
                        varFinishTask = "";
                    }
                }

                int varCounter = 0;
                // Messages gets an empty list if it is null, so the ForEach and Count below can
                // run.
                if (pclsReturnData.Messages == null)
                {
                    pclsReturnData.Messages = new System.Collections.Generic.List<clsMessage>();
                }

                // Each wait-for-certificate message is downgraded to a warning and counted.
                pclsReturnData.Messages.ForEach(m =>
                {
                    if (varclsDFeMessage.funcIsWaitCert(m.Message))
                    {
                        m.Type = "W";
                        pclsReturnData.HasWarning = true;
                        varCounter += 1;
                    }
                });
                if (pclsReturnData.Messages.Count == varCounter)
                {
                    pclsReturnData.HasError = false;
                }

                // HasError is recomputed from the message types, so after the downgrade it stays
                // true only if an "E" message remains. The task's HasError field was already set
                // above from the original flag; this line changes only the returned result.
                pclsReturnData.HasError = pclsReturnData.Messages.Any(r => clsFunction.IsEqual(r.Type, "E"));
                // DtRecord is stamped on the first handled run and kept afterwards. It is the age
                // reference for the 30-day rule below.
                if (clsFunction.IsEmpty(pclsTaskAction.DtRecord))
                {
                    pclsTaskAction.DtRecord = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
                }

                DateTime varDtRecord = clsFunction.funcGetDateTime(pclsTaskAction.DtRecord);
                // A one-off task (no Frequency) whose record is older than 30 days is finished
                // whatever the result. For example, with DtRecord 31 days ago, varFinishTask
                // becomes "X".
                if (System.DateTime.Now.Subtract(varDtRecord).TotalDays > 30 && clsFunction.IsEmpty(pclsTaskAction.Frequency))
                {
                    varFinishTask = "X";
                }

                // Busy-service and keep-active reruns do not use up retries. Any other run
                // increments Counter, so an empty Counter becomes "1".
                if (clsFunction.IsEmpty(varBusyService) && clsFunction.IsEmpty(varKeepActive))
                {
                    pclsTaskAction.Counter = (funcGetCounter(pclsTaskAction.Counter) + 1).ToString();
                }

                // A Frequency or WaitMint of "0" is treated as not set.
                string varFrequency = clsFunction.funcGetValue(pclsTaskAction.Frequency, "");
                string varFreqType = clsFunction.funcGetValue(pclsTaskAction.FreqType, "");
                varFrequency = varFrequency.Equals("0") ? string.Empty : varFrequency;
                string varWaitMint = clsFunction.funcGetValue(pclsTaskAction.WaitMint, "");
                varWaitMint = varWaitMint.Equals("0") ? string.Empty : varWaitMint;

                // For a failed task with a WaitMint, the wait grows with the counter: above 5 it
                // becomes 30 minutes, above 10 it becomes 60, above 20 it becomes 360, above 30 it
                // becomes 720 and above 60 it becomes 1440. At 5 or below the configured WaitMint
                // is kept. For example, with WaitMint "15" and Counter "12", the next run is 60
                // minutes out.
                if (!clsFunction.IsEmpty(varWaitMint) && !clsFunction.IsEmpty(pclsTaskAction.HasError))
                {
                    if(clsFunction.funcConvStrToLong(pclsTaskAction.Counter) > 60)
                    {
                        varWaitMint = (60*24).ToString();
                    }
                    else if (clsFunction.funcConvStrToLong(pclsTaskAction.Counter) > 30)
                    {
                        varWaitMint = (60 * 12).ToString();
                    }
                    else if (clsFunction.funcConvStrToLong(pclsTaskAction.Counter) > 20)
                    {
                        varWaitMint = (60 * 6).ToString();
                    }
                    else if (clsFunction.funcConvStrToLong(pclsTaskAction.Counter) > 10)
                    {
                        varWaitMint = 60.ToString();
                    }
                    else if (clsFunction.funcConvStrToLong(pclsTaskAction.Counter) > 5)
                    {
                        varWaitMint = 30.ToString();
                    }
                }

                // The next run is chosen in priority order. Busy or keep-active runs come back in
                // 5 minutes. A custom task with a Frequency steps from its planned time. Other
                // tasks with a Frequency run that many minutes from now, then WaitMint minutes
                // from now. With neither, the task runs one day later.
                if (!clsFunction.IsEmpty(varBusyService))
                {
                    pclsTaskAction.NextRun = System.DateTime.Now.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:sszzz");
                }
                else if (!clsFunction.IsEmpty(varKeepActive))
                {
                    pclsTaskAction.NextRun = System.DateTime.Now.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:sszzz");
                }
                else if (!clsFunction.IsEmpty(varFrequency) && clsFunction.IsEqual(pclsTaskAction.Action, "TAREFA-CUSTOMIZADA"))
                {
                    DateTime varDateBase;
                    // At this point NextRun still holds the time this run was planned for, so
                    // custom schedules stay anchored to their planned times. If the task ran more
                    // than one period late, the result can still lie in the past. An unparsable
                    // NextRun falls back to now.
                    if(!DateTime.TryParse(pclsTaskAction.NextRun, out varDateBase))
                    {
                        varDateBase = DateTime.Now;
                    }
                    pclsTaskAction.NextRun = funcCalculateNextRun(varDateBase, varFrequency, varFreqType).ToString("yyyy-MM-ddTHH:mm:sszzz");
                }
                else if (!clsFunction.IsEmpty(varFrequency))
                {
                    // A non-numeric Frequency throws here. The outer catch records it, and none of
                    // the store writes below run for this task.
                    double V = System.Convert.ToDouble(varFrequency);
                    pclsTaskAction.NextRun = System.DateTime.Now.AddMinutes(V).ToString("yyyy-MM-ddTHH:mm:sszzz");
                }
                else if (!clsFunction.IsEmpty(varWaitMint))
                {
                    double varMinutos = System.Convert.ToDouble(varWaitMint);
                    pclsTaskAction.NextRun = System.DateTime.Now.AddMinutes(varMinutos).ToString("yyyy-MM-ddTHH:mm:sszzz");
                }
                else
                {
                    pclsTaskAction.NextRun = System.DateTime.Now.AddDays(1).ToString("yyyy-MM-ddTHH:mm:sszzz");
                }

                // Periodic tasks never build up a counter, so the Times comparison below is made
                // with 0 for them.
                if (!clsFunction.IsEmpty(varFrequency))
                {
                    pclsTaskAction.Counter = string.Empty;
                }

                pclsTaskAction.NextAction = clsFunction.funcGetValue(pclsTaskAction.NextAction, "");
                int varnCounter = clsFunction.funcConvStrToInt(pclsTaskAction.Counter);
                int varnTimes = clsFunction.funcConvStrToInt(pclsTaskAction.Times);

                // The outcome is chosen in priority order. A delete flag comes first, then a
                // finish flag, then keep-active or busy (update). A wait-time flag finishes the
                // task once Counter reaches Times and otherwise updates it. Next come Frequency
                // (update) and the retry limit (finish), then errors (update), and a plain success
                // finishes the task. For example, with Times "3" and repeated errors, runs 1 and 2
                // update and run 3 finishes.
                if (!clsFunction.IsEmpty(varDeleteTask))
                {
                    await _clsDataTaskAction.funcDeleteAsync(pclsTaskAction);
                }
                else if (!clsFunction.IsEmpty(varFinishTask))
                {
                    await funcFinishTaskActionAsync(pclsTaskAction);
                }
                else if (!clsFunction.IsEmpty(varKeepActive))
                {
                    await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                }
                else if (!clsFunction.IsEmpty(varBusyService))
                {
                    await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                }
                else if (!clsFunction.IsEmpty(varWaitIime))
                {
                    if (varnCounter >= varnTimes)
                    {
                        await funcFinishTaskActionAsync(pclsTaskAction);
                    }
                    else
                    {
                        await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                    }
                }
                else if (!clsFunction.IsEmpty(varFrequency))
                {
                    await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                }
                else if (varnCounter >= varnTimes)
                {
                    await this.funcFinishTaskActionAsync(pclsTaskAction);
                }
                else if (!clsFunction.IsEmpty(pclsTaskAction.HasError))
                {
                    // For these two actions, an error message that clsDFeMessage marks as final
                    // ends the task instead of retrying it.
                    if (clsFunction.IsEqual(pclsTaskAction.Action, "CONSULTA-STATUS-COMPLETA") || clsFunction.IsEqual(pclsTaskAction.Action, "DOWNLOAD-XML-AUT"))
                    {
                        if (varclsDFeMessage.funcIsToFinish(pclsTaskAction.Message))
                        {
                            await funcFinishTaskActionAsync(pclsTaskAction);
                        }
                        else
                        {
                            await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                        }
                    }
                    else
                    {
                        await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                    }
                }
                else if (!clsFunction.IsEmpty(pclsTaskAction.HasError))
                {
                    await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                }
                else
                {
                    await funcFinishTaskActionAsync(pclsTaskAction);
                }

                // The batch sync runs after every outcome, including when the record was deleted.
                await funcHandleBatchStatusAsync(pclsTaskAction);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }
            varclsReturnFunc.AddRange(pclsReturnData);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Only tasks that have a BatchNum whose header exists are synced. The batch item is synced
        /// from the task only when the header has no BthTasker. Then the batch percentage is
        /// recalculated and the channel ad hoc task is synced. The returned task is the same object
        /// that was passed in.
        /// </summary>
        private async Task<TaskAction> funcHandleBatchStatusAsync(TaskAction pclsTaskAction)
        {
            clsBatchService varclsService = new clsBatchService();
            if (clsFunction.IsEmpty(pclsTaskAction.BatchNum))
            {
                return pclsTaskAction;
            }

            BatchHead varBatchHeader = await this._clsDataBatch.funcGetItemByKeyAsync(pclsTaskAction.BatchNum);
            if (varBatchHeader == null)
            {
                return pclsTaskAction;
            }

            if (clsFunction.IsEmpty(varBatchHeader.BthTasker))
            {
                await varclsService.funcSyncBatchItemAsync(pclsTaskAction);
            }

            await varclsService.funcDefinePercAsync(varBatchHeader, false);
            await _clsBatchService.funcSyncChannelAdhocTask(pclsTaskAction);

            return pclsTaskAction;
        }

        private async Task<TaskAction> funcFinishTaskActionAsync(TaskAction pclsTaskAction)
        {
            pclsTaskAction.Message = pclsTaskAction.Message;
            pclsTaskAction.NextRun = string.Empty;
            pclsTaskAction.Finished = "X";

            if (clsFunction.IsEqual(pclsTaskAction.NextAction, "DELONSUCESS"))
            {
                if (clsFunction.IsEmpty(pclsTaskAction.HasError))
                    await _clsDataTaskAction.funcDeleteAsync(pclsTaskAction);
                else
                    await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
            }
            else if (clsFunction.IsEqual(pclsTaskAction.NextAction, "FINISH"))
                await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
            else
                await _clsDataTaskAction.funcDeleteAsync(pclsTaskAction);

            return pclsTaskAction;
        }

        /// <summary>
        /// For the listed Action and DocType pairs, a set Frequency is moved into WaitMint and
        /// cleared, and the record is saved. This happens before every dispatch, but after the
        /// first conversion Frequency is empty and no further write occurs. From then on these
        /// tasks follow the WaitMint, counter and finish rules in funcHandleTaskResult instead of
        /// the Frequency rules.
        /// </summary>
        private async Task<TaskAction> funcFixTaskActionAsync(TaskAction pclsTaskAction)
        {
            bool varHasFix = false;

            if (clsFunction.IsEqual(pclsTaskAction.Action, "SEND-DATA") && clsFunction.IsEqual(pclsTaskAction.DocType, "BATCHSCAN"))
            {
                varHasFix = true;
            }
            else if (clsFunction.IsEqual(pclsTaskAction.Action, "CIENCIA+DOWNLOAD"))
            {
                varHasFix = true;
            }
            else if (clsFunction.IsEqual(pclsTaskAction.Action, "CIENCIA-EMISSAO"))
            {
                varHasFix = true;
            }
            else if (clsFunction.IsEqual(pclsTaskAction.Action, "MONITOR") && clsFunction.IsEqual(pclsTaskAction.DocType, "ACTIVE"))
            {
                varHasFix = true;
            }
            else if (clsFunction.IsEqual(pclsTaskAction.Action, "BAIXA-DOCS-PASSADO"))
            {
                varHasFix = true;
            }
            else if (clsFunction.IsEqual(pclsTaskAction.Action, "CONSULTA-NSU-FALTANTE"))
            {
                varHasFix = true;
            }
            else if (clsFunction.IsEqual(pclsTaskAction.Action, "CONSULTA-NSU-SEQUENCIAL"))
            {
                varHasFix = true;
            }
            else
            {
                varHasFix = false;
            }

            if (!varHasFix)
            {
                return pclsTaskAction;
            }

            if (!clsFunction.IsEmpty(pclsTaskAction.Frequency))
            {
                pclsTaskAction.WaitMint = pclsTaskAction.Frequency;
                pclsTaskAction.Frequency = string.Empty;
                await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
            }

            return pclsTaskAction;
        }

        /// <summary>
        /// Chooses the clsTaskFunction operation for the task. The branches are tested in order and
        /// the first match wins. Most use Equals, which is case-sensitive and throws on a null
        /// Action; that exception is caught below.
        /// </summary>
        private async Task<clsReturn> funcExecuteFunctionAsync(data.fiscal.io.TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsTaskFunction varclsTaskFunction = new clsTaskFunction(_clsTracer);
                // The Frequency-to-WaitMint adjustment happens before dispatch, so it also affects
                // how funcHandleTaskResult schedules this same run.
                pclsTaskAction = await funcFixTaskActionAsync(pclsTaskAction);

                if (pclsTaskAction.Action.Equals("CONSULTA-PROTOCOLO") || pclsTaskAction.Action.Equals("CONSULTA-STATUS-COMPLETA"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcConsultaDocStatusAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CONFIRM-OPERATION"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcConfirmacaoOperacaoAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CIENCIA+DOWNLOAD"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcCienciaDownloadXmlAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CIENCIA-OPERACAO"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcCienciaOperacaoXmlAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Contains("DOWNLOAD-XML"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcDownloadXmlAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CONSULTA-NSU-FALTANTE"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcConsultaNsuNumberAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("BUSCA-DOCS-90-DIAS"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcBuscaDoc90DiasAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("SCAN-DOCS-SAIDA"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcScanDFeOutScanAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("BAIXA-DOCS-PASSADO"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcGetDocsFromFiscalApiAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("RELOAD_DOC_EVENT") && pclsTaskAction.DocType.Equals("2019-06-11"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcReloadDocEventStatusAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("MIGRATION") && pclsTaskAction.DocType.Equals("TABLE"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcTableMigrationAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("MIGRATION") && pclsTaskAction.DocType.Equals("FOLDER"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcFolderMigrationAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CONEXÃO"))
                {
                    // This operation receives only the task's Channel, not the whole task.
                    varclsReturnFunc = await varclsTaskFunction.funcConectivityAsync(pclsTaskAction.Channel);
                }
                else if (pclsTaskAction.Action.Equals("INTEGRAÇÃO"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcIntegrationAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("EXTENSION"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcExtensionAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("BACKUP") && pclsTaskAction.DocType.Equals("DATABASE"))
                {
                    // For a database backup, DocKey "USERDATA" selects the user profile data
                    // backup; any other DocKey runs the local database backup.
                    if(clsFunction.IsEqual(pclsTaskAction.DocKey, "USERDATA"))
                    {
                        varclsReturnFunc = await varclsTaskFunction.funcBackupSlfProfileUserDataAsync(pclsTaskAction);
                    }
                    else
                    {
                        varclsReturnFunc = await varclsTaskFunction.funcBackupDatabaseLocalDbaAsync();
                    }
                }
                else if (pclsTaskAction.Action.Equals("REINDEX") && pclsTaskAction.DocType.Equals("DATABASE"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcDatabaseReindexTablesAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("SHRINKDATABASE") && pclsTaskAction.DocType.Equals("DATABASE"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcDatabaseShrinksAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CLOUDSYNC") && pclsTaskAction.DocType.Equals("DATABASE"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcCloudSyncUserDataAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CLOUDSYNC") && pclsTaskAction.DocType.Equals("OBJECT"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funCloudSyncObjectDataAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CALCULATE") && pclsTaskAction.DocType.Equals("DATABASE"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcCalculateDbaSizeAsync();
                }
                else if (pclsTaskAction.Action.Equals("BATCH-REQUEST-DATA"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcBatchWorkRequestXmlAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("BATCH-RESPONSE-DATA"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcBatchWorkResponseXmlAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("CLEARBOT") && pclsTaskAction.DocType.Equals("TEMPORARY"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcClearTemporaryFilesAsync(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "CONSULTA-SISCOMEX", true) &&
                         clsFunction.IsEqual(pclsTaskAction.DocType, "API-DUE-DATA", "SITE-NFE-DATA", true))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcSiscomexGetNFeDataAsync(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "CONSULTA-SISCOMEX", true) &&
                         clsFunction.IsEqual(pclsTaskAction.DocType, "DUE-DATA", true))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcSiscomexGetDueDataAsync(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "CONSULTA-SISCOMEX", true) &&
                         clsFunction.IsEqual(pclsTaskAction.DocType, "SITE-DUE-RANGE", true))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcSiscomexGetDueRangeScanAsync(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "CONSULTA-SISCOMEX", true) &&
                         clsFunction.IsEqual(pclsTaskAction.DocType, "SITE-NFE-STATUS", true))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcSiscomexGetNFeDueListAsync(pclsTaskAction);
                }
                else if (pclsTaskAction.Action.Equals("SOFTWARE") && pclsTaskAction.DocType.Equals("LICENSE"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funSoftwareLicenseSyncAsync(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "FIX-DATA-TABLE-DOC-04"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcFixDataTableDoc04Async();
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "FIX-DATA-TABLE-DOC-NFSe-01"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcDeleteDocNFSeWithFilialIncorrectAsync();
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "FIX-DATA-TABLE-DOCFISCLINK-01"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcFixDataTableDocFiscLink01Async(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "FIX-DATA-TABLE-DOCFISCLINK-02"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcFixDataTableDocFiscLink02Async();
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "FIX-DATA-TABLE-EVENT790700-01"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcFixDataTableEvent790700_Old01Async(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "FIX-DATA-TABLE-SCANOUTHEAD-01"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcFixDataTableScanOutHead_Old01Async(pclsTaskAction);
                }
                else if (clsFunction.IsEqual(pclsTaskAction.Action, "SOFTWARE-UPDATE", "SYNCRONIZE", "MONITOR", false))
                {
                    await _clsDataTaskAction.funcDeleteAsync(pclsTaskAction);
                    varclsReturnFunc.Values.Add(new clsValue("TASK_DELETE", "X"));
                }
                else if (pclsTaskAction.Action.Equals("TAREFA-CUSTOMIZADA"))
                {
                    varclsReturnFunc = await varclsTaskFunction.funcTaskCustomAsync(pclsTaskAction);
                }
                else
                {
                    string errorDetails = "Nenhuma função identificada para a TaskAction ";
                    errorDetails += pclsTaskAction.Action + " / " + pclsTaskAction.DocType + " / " + pclsTaskAction.DocKey;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", errorDetails, null, ""));
                    varclsReturnFunc.Values.Add(new clsValue("TASK_DELETE", "X"));
                }

            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        /// <summary>
        /// An empty counter counts as 0. Convert.ToInt32 throws on non-numeric text, and the catch
        /// in funcHandleTaskResult records that exception.
        /// </summary>
        private int funcGetCounter(string pCounter)
        {
            if (clsFunction.IsEmpty(pCounter))
            {
                return 0;
            }

            return Convert.ToInt32(pCounter);
        }

        /// <summary>
        /// Adds the Frequency to the base date in the unit given by FreqType, compared after
        /// ToUpper. For example, "2" with "HORA" from 10:00 gives 12:00, and "2" with "SEMANAL"
        /// adds 14 days. For "MENSAL" the fraction is dropped, so "1.5" adds one month. Any other
        /// FreqType, including empty, counts in minutes.
        /// </summary>
        private DateTime funcCalculateNextRun(DateTime pBaseDate, string pFrequency, string pFreqType)
        {
            double V = Convert.ToDouble(pFrequency);
            switch (pFreqType.ToUpper())
            {
                case "MINUTO":
                    return pBaseDate.AddMinutes(V);
                case "HORA":
                    return pBaseDate.AddHours(V);
                case "DIA":
                    return pBaseDate.AddDays(V);
                case "SEMANAL":
                    return pBaseDate.AddDays(V * 7);
                case "MENSAL":
                    return pBaseDate.AddMonths((int)V);
                default:
                    return pBaseDate.AddMinutes(V);
            }
        }

    }
}
