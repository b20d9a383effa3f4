/*
 * Registers the service's recurring scheduler tasks and runs the task actions that are due.
 * funcCreateMainTasksAsync adds or removes scheduler entries and gathers any errors into one
 * clsReturn. Each funcExecuteBy* method builds a pending-task SQL filter from clsDataTaskAction
 * and passes it to funcExecuteSqlListAsync. That method reads due rows in pages ordered by NextRun
 * and hands each page to funcExecuteTaskListAsync, which runs the items concurrently up to a
 * thread limit. funcExecuteTaskItemAsync uses the static _TaskRunning set, shared by every
 * instance, to skip a TaskId that is already executing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsTaskManager : IDisposable
    {
        /// <summary>
        /// The tracer is handed to every clsTaskRunner this manager creates, and Dispose sets it to
        /// null.
        /// </summary>
        private clsTraceService _clsTracer;
        private readonly clsTaskScheduler _clsTaskScheduler = new clsTaskScheduler();
        private readonly clsDataTaskAction _clsDataTaskAction = new clsDataTaskAction();
        private readonly clsDataParameter _clsDataParam = new clsDataParameter();
        /// <summary>
        /// This is the number of rows fetched per query. A page with fewer rows than this is
        /// treated as the last one.
        /// </summary>
        private const int _PageSize = 2000;

        /// <summary>
        /// The set is static, so it is shared by all clsTaskManager instances in the process. It
        /// holds the TaskIds that are currently executing. SynchronizedCollection locks each single
        /// Add, Remove or Contains call.
        /// </summary>
        private static readonly System.Collections.Generic.SynchronizedCollection<string> _TaskRunning = new System.Collections.Generic.SynchronizedCollection<string>();

        public clsTaskManager(clsTraceService pclsTracer)
        {
            this._clsTracer = pclsTracer;
        }

        public void Dispose()
        {
            this._clsTracer = null;
        }

        /// <summary>
        /// Each registration result is merged into the return only when it has errors, and a
        /// failure does not stop the later registrations. When pIsService is true, the method
        /// returns before the backup section.
        /// </summary>
        public async Task<clsReturn> funcCreateMainTasksAsync(bool pIsService)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsDataConfig = new clsDataConfig();

            // The database object stays open for the whole call, because the backup section below
            // checks funcIsLocalDba on it.
            using (var varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
            {
                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);

                var varclsRet = await this._clsTaskScheduler.funcAddTaskActionToLicenseSyncAsync();
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                varclsRet = await this._clsTaskScheduler.funcAddTaskToCalculateDbaSizeAsync();
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                varclsRet = await this._clsTaskScheduler.funcAddTaskToBackupDatabaseLocalDbaAsync();
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                varclsRet = await this._clsTaskScheduler.funcAddTaskToReindexDatabaseAsync();
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                varclsRet = await this._clsTaskScheduler.funcAddTaskToCloudSyncObjectsAsync();
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);


                varclsRet = await this._clsTaskScheduler.funcAddTaskToCleanTempFilesAsync();
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);


                // CTE
                varclsRet = await this._clsTaskScheduler.funcAddTaskToFixDataTableAsync("DOC", "04");
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                // SERVICO
                varclsRet = await this._clsTaskScheduler.funcAddTaskToFixDataTableAsync("DOC-NFSe", "01");
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                varclsRet = await this._clsTaskScheduler.funcAddTaskToFixDataTableAsync("DOCFISCLINK", "01");
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                varclsRet = await this._clsTaskScheduler.funcAddTaskToFixDataTableAsync("DOCFISCLINK", "02");
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                // EVENTO CTE E MDFE
                varclsRet = await this._clsTaskScheduler.funcAddTaskToFixDataTableAsync("EVENT790700", "01");
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                varclsRet = await this._clsTaskScheduler.funcAddTaskToFixDataTableAsync("SCANOUTHEAD", "01");
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);


                // REBUILD SCANDOC
                var varclsWorkProcService = new clsWorkProcService();
                var varHasFiscalServer = await varclsWorkProcService.funcHasFiscalServerAsync();
                var varIsFiscalServer = await varclsWorkProcService.funcIsFiscalServerAsync();
                // The scan-doc sync runs only when no fiscal server is configured, or when this
                // machine is the fiscal server. For example, if a fiscal server exists but this
                // machine is not it, the sync is skipped.
                if ( !varHasFiscalServer || varIsFiscalServer )
                {
                    varclsRet = await this._clsTaskScheduler.funcSyncTaskToScanDocAsync(varHasFiscalServer);
                    if (varclsRet.HasError)
                        varclsReturnFunc.AddRange(varclsRet);
                }
                varclsRet = await this._clsTaskScheduler.funcSyncTaskSiscomexAsync();
                if (varclsRet.HasError)
                    varclsReturnFunc.AddRange(varclsRet);

                // PLUGIN
                var varListPlugins = new clsPluginService().funcGetPluginList();
                // Each enabled plugin gets its task added and each disabled plugin gets its task
                // deleted, so the scheduler follows the current plugin flags on every run.
                foreach (var clsPlugin in varListPlugins)
                {
                    if (clsPlugin.IsTaskEnabled)
                        varclsRet = await this._clsTaskScheduler.funcAddTaskToPluginObjectsAsync(clsPlugin);
                    else
                        varclsRet = await this._clsTaskScheduler.funcDeleteTaskToPluginObjectsAsync(clsPlugin);
                    if (varclsRet.HasError)
                        varclsReturnFunc.AddRange(varclsRet);
                }

                // SINCRONIZA LOTE NFe
                new clsBatchService().funcSincronizeAsync();

                // Service callers stop here, so the backup defaults and backup task changes below
                // apply only to non-service callers.
                if (pIsService)
                    return varclsReturnFunc;

                var varclsFeatService = new clsFeatureService();
                var varFeatType = await varclsFeatService.funcGetFeatTypeAsync(clsFeatureService.consFeatBackupOfData, true);

                // With a PAYED feature type, a local database and an empty BackupActive, default
                // backup settings are applied. The returned config replaces varclsConfig, so the
                // branch chain below sees the new BackupActive value.
                if ( (clsFunction.Contains(varFeatType, "PAYED")) && (varclsDatabase.funcIsLocalDba()) && (clsFunction.IsEmpty(varclsConfig.BackupActive)) )
                    varclsConfig = await varclsDataConfig.funcSetDefaultBackupAsync(varclsConfig);

                // The backup branches are checked in order. A non-local database deletes both the
                // database and profile backup tasks. A local database with backup inactive or a
                // LOCK feature deletes the profile backup task. Otherwise a PAYED feature adds it.
                // A local database with backup active and neither flag changes nothing.
                if (!varclsDatabase.funcIsLocalDba())
                {
                    varclsRet = await this._clsTaskScheduler.funcDeleteTaskToBackupDatabaseAndSlfProfileAsync();
                    if (varclsRet.HasError)
                        varclsReturnFunc.AddRange(varclsRet);
                }
                else if (clsFunction.IsEmpty(varclsConfig.BackupActive) || clsFunction.Contains(varFeatType, "LOCK"))
                {
                    varclsRet = await this._clsTaskScheduler.funcDeleteTaskToBackupSlfProfileDataAsync();
                    if (varclsRet.HasError)
                        varclsReturnFunc.AddRange(varclsRet);
                }
                else if (clsFunction.Contains(varFeatType, "PAYED"))
                {
                    varclsRet = await this._clsTaskScheduler.funcAddTaskToBackupSlfProfileUserDataAsync();
                    if (varclsRet.HasError)
                        varclsReturnFunc.AddRange(varclsRet);
                }

                return varclsReturnFunc;
            }
        }

        /// <summary>
        /// The filter comes from the action, document type and key. The BUSCA-DOCS-90-DIAS action
        /// for CFe runs on one thread whatever the configuration says.
        /// </summary>
        public async Task<clsReturn> funcExecuteByServerAsync(string pAction, string pDocType, string pDocKey)
        {
            var varSqlStr = this._clsDataTaskAction.funcGetSqlPendServer(pAction, pDocType, pDocKey);
            var varsSqlParallel = true;
            if ( (clsFunction.IsEqual(pAction, "BUSCA-DOCS-90-DIAS")) && (clsFunction.IsEqual(pDocType, "CFe")) )
                varsSqlParallel = false;

            return await this.funcExecuteSqlListAsync(varSqlStr, varsSqlParallel);
        }

        /// <summary>
        /// The SQL fragments are appended in order: pending server rows, then the filial
        /// restriction, then the DFe scan exclusion. funcExecuteSqlListAsync later appends an AND
        /// NextRun clause, so the combined text must end where an AND condition can follow.
        /// </summary>
        public async Task<clsReturn> funcExecuteByServerAsync(clsDataTaskAction.enProcType pProcType, string pFilial)
        {
            var varSqlStr = this._clsDataTaskAction.funcGetSqlPendServer(pProcType);
            varSqlStr += this._clsDataTaskAction.funcGetSqlStrByFilial(pFilial);
            varSqlStr += this._clsDataTaskAction.funcGetSqlStrRemoveDFeScan();
            return await this.funcExecuteSqlListAsync(varSqlStr);
        }

        /// <summary>
        /// The local pending query depends on whether a fiscal server exists, and only in that case
        /// is the DFe scan exclusion appended.
        /// </summary>
        public async Task<clsReturn> funcExecuteByLocalAsync(clsDataTaskAction.enProcType pProcType)
        {
            var varclsWorkProcService = new clsWorkProcService();
            var varHasFiscalServer = await varclsWorkProcService.funcHasFiscalServerAsync();
            var pSqlStr = this._clsDataTaskAction.funcGetSqlPendLocal(pProcType, varHasFiscalServer);
            if (varHasFiscalServer)
                pSqlStr += this._clsDataTaskAction.funcGetSqlStrRemoveDFeScan();
            return await this.funcExecuteSqlListAsync(pSqlStr);
        }

        public async Task<clsReturn> funcExecuteByLocalServiceAsync(clsDataTaskAction.enProcType pProcType, string pFilial)
        {
            var varclsWorkProcService = new clsWorkProcService();
            var varHasFiscalServer = await varclsWorkProcService.funcHasFiscalServerAsync();
            var varSqlStr = this._clsDataTaskAction.funcGetSqlPendLocal(pProcType, varHasFiscalServer);
            varSqlStr += this._clsDataTaskAction.funcGetSqlStrByFilial(pFilial);
            if (varHasFiscalServer)
                varSqlStr += this._clsDataTaskAction.funcGetSqlStrRemoveDFeScan();
            return await this.funcExecuteSqlListAsync(varSqlStr);
        }

        /// <summary>
        /// The method pages through due task actions, runs each page, and collects every warning
        /// and error into one result. The NextRun cutoff is computed once, at the start of the
        /// call.
        /// </summary>
        private async Task<clsReturn> funcExecuteSqlListAsync(string pSqlStr, bool pParallel = true)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsDataConfig = new clsDataConfig();
            var varSqlOrder = "NextRun ASC";

            // The cutoff uses the local time with its UTC offset, written in the
            // yyyy-MM-ddTHH:mm:sszzz pattern, so the database compares against an offset-qualified
            // timestamp.
            string varSqlStr = string.Format("{0} AND NextRun <= '{1:yyyy-MM-ddTHH:mm:sszzz}'", pSqlStr, DateTime.Now);

            var varStartPos = 0;
            var varExitLoop = false;

            var varErrorCounter = 0;
            try
            {
                var varDenyExecute = false;
                // An invoice lock, or a full storage area below, adds a warning and a TASK_KEPTAC
                // value of X to the result. Execution still continues, because varDenyExecute
                // stays false.
                if (clsFunction.HasInvoiceLocker)
                {
                    varclsReturnFunc.AddWarn("Faturas em atraso. Efetue o pagamento junto Time Financeiro !!!");
                    varclsReturnFunc.Values.Add(new clsValue("TASK_KEPTAC", "X"));
                    varDenyExecute = false;
                }

                if (clsFunction.HasStorageSpace == false)
                {
                    varclsReturnFunc.AddWarn("Limite de armazenamento atingido. Libere espaço ou contrate mais armazenamento !!!");
                    varclsReturnFunc.Values.Add(new clsValue("TASK_KEPTAC", "X"));
                    varDenyExecute = false;
                }

                if (varDenyExecute)
                    return varclsReturnFunc;

                var varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);
                // Worked example: ParallelThreads "4", with IsParallel true and pParallel true,
                // gives 4 threads. A non-parallel config, a parsed value of 0 or less, or
                // pParallel false each give 1.
                var varParallelThreads = clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
                if (!varclsConfig.IsParallel() || varParallelThreads <= 0)
                    varParallelThreads = 1;
                else if (!pParallel)
                    varParallelThreads = 1;
                while (true) 
                {
                    varErrorCounter += 1;
                    var varListTaskAction = new List<TaskAction>();
                    var varclsRetItem = new clsReturn();
                    try
                    {
                        varListTaskAction = await _clsDataTaskAction.funcGetByFilterAsync(varSqlStr, varSqlOrder, _PageSize, varStartPos);
                    }
                    catch (Exception ex)
                    {
                        varclsRetItem.AddException(ex);
                    }

                    // On a failed fetch, the counter also rises at the top of the loop, so each
                    // failure adds two. Starting from zero, the third failure in a row reaches 6
                    // and stops the loop. A database-busy error retries the same page, and any
                    // other error stops at once.
                    if (varclsRetItem.HasError)
                    {
                        varErrorCounter += 1;
                        varclsReturnFunc.AddRange(varclsRetItem);
                        if (varErrorCounter > 5)
                        {
                            varExitLoop = true;
                            break;
                        }
                        else if (clsFunction.funcIsDbaBusy(varclsRetItem))
                        {
                            continue;
                        }

                        varExitLoop = true;
                        break;
                    }

                    // A successful fetch resets the failure counter. A null or empty page means
                    // nothing more is due.
                    varErrorCounter = 0;
                    if (varListTaskAction == null)
                    {
                        varExitLoop = true;
                        break;
                    }
                    else if (varListTaskAction.Count <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }
                                      
                    varclsRetItem = await this.funcExecuteTaskListAsync(varclsConfig, varListTaskAction, varParallelThreads);
                    varclsReturnFunc.AddRange(varclsRetItem);
                    // ActionDone is false when funcExecuteTaskListAsync caught an exception, and
                    // paging stops then.
                    if (!varclsRetItem.ActionDone)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // The offset moves forward by the rows just read. For example, pages of 2000
                    // and then 750 leave the offset at 2750, and the short page ends the loop.
                    varStartPos += varListTaskAction.Count;
                    if (varListTaskAction.Count < _PageSize)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varExitLoop)
                        break;
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The whole list is marked as running before any item starts. Each item then waits on a
        /// semaphore sized pParallelThreads. For example, 2000 items with 4 threads keep at most 4
        /// funcExecuteTaskItemAsync calls running at once. Only results with errors or warnings are
        /// merged. ActionDone is set only when Task.WhenAll completes without an exception reaching
        /// the catch.
        /// </summary>
        public async Task<clsReturn> funcExecuteTaskListAsync(Configuration pclsConfig,List<TaskAction> pTaskActionList, int pParallelThreads)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                await this._clsDataTaskAction.funcSetAsRunningAsync(pTaskActionList);
                var concurrencySemaphore = new SemaphoreSlim(pParallelThreads);
                await Task.WhenAll(
                    pTaskActionList.Select(async (varObjItem) =>
                    {
                        var varclsRet = new clsReturn();
                        try
                        {
                            // WaitAsync sits inside the try, so the finally releases a slot after
                            // each item whether it succeeds or throws.
                            await concurrencySemaphore.WaitAsync();
                            varclsRet = await this.funcExecuteTaskItemAsync(pclsConfig, varObjItem);
                        }
                        finally
                        {
                            concurrencySemaphore.Release();
                        }
                        if ( (varclsRet.HasError) || (varclsRet.HasWarning) )
                            varclsReturnFunc.AddRange(varclsRet);

                        return;
                    }
                    )
                );
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            
            return varclsReturnFunc;
        }

        /// <summary>
        /// The method returns an empty result when the task is not yet due or its TaskId is already
        /// in _TaskRunning. varIsOwner makes sure only the call that added the TaskId removes it,
        /// so a skipped duplicate cannot clear another call's entry.
        /// </summary>
        async Task<clsReturn> funcExecuteTaskItemAsync(Configuration pclsConfig, TaskAction pclsTaskAction)
        {
            var varclsReturnFunc = new clsReturn();
            var varIsOwner = false;
            try
            {
                // ** task is not time to run
                if (!pclsTaskAction.funcIsTimeToRun())
                {
                    return varclsReturnFunc;
                }

                // ** task already running
                if (_TaskRunning.Contains(pclsTaskAction.TaskId))
                {
                    return varclsReturnFunc;
                }

                _TaskRunning.Add(pclsTaskAction.TaskId);
                varIsOwner = true;
                // A new runner is built for each item, using the shared configuration and this
                // manager's tracer. Its result becomes this method's return value.
                var varclsTaskRunner = new clsTaskRunner(pclsConfig, this._clsTracer);
                varclsReturnFunc = await varclsTaskRunner.funcExecuteAsync(pclsTaskAction);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                if (varIsOwner)
                    _TaskRunning.Remove(pclsTaskAction.TaskId);
            }
            return varclsReturnFunc;
        }
    }
}
