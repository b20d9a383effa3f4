using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// The handlers clsTaskRunner dispatches a TaskAction to. Each one loads what the task names
    /// (company, document, channel, batch) and hands the work on to the service class that does
    /// it, returning that class's clsReturn with the values the runner reads (TASK_DELETE,
    /// TASK_FINISH, START_POSIT, ...).
    /// </summary>
    public class clsTaskFunction
    {
        private clsTraceService _clsTracer;
        private clsBatchService _clsBatchService = new clsBatchService();

        public clsTaskFunction(clsTraceService pclsTracer)
        {
            this._clsTracer = pclsTracer;
        }

        #region Eventos dos documentos

        public async Task<clsReturn> funcConsultaDocStatusAsync(TaskAction pclsTaskAction)
        {
            return await funcExecuteEventAsync(pclsTaskAction, _clsBatchService.funcGetEventTypeByAction(pclsTaskAction.Action));
        }

        public async Task<clsReturn> funcConfirmacaoOperacaoAsync(TaskAction pclsTaskAction)
        {
            return await funcExecuteEventAsync(pclsTaskAction, "210200");
        }

        public async Task<clsReturn> funcCienciaOperacaoXmlAsync(TaskAction pclsTaskAction)
        {
            return await funcExecuteEventAsync(pclsTaskAction, "210210");
        }

        /// <summary>
        /// The acknowledgement goes first; the download runs only when it did not fail.
        /// </summary>
        public async Task<clsReturn> funcCienciaDownloadXmlAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = await funcExecuteEventAsync(pclsTaskAction, "210210");
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }

            return await funcExecuteEventAsync(pclsTaskAction, "959595");
        }

        /// <summary>
        /// DOWNLOAD-XML-WBS downloads from SEFAZ (959595); DOWNLOAD-XML-AUT through the batch
        /// service (757575).
        /// </summary>
        public async Task<clsReturn> funcDownloadXmlAsync(TaskAction pclsTaskAction)
        {
            string varEvtCode = _clsBatchService.funcGetEventTypeByAction(pclsTaskAction.Action);
            return await funcExecuteEventAsync(pclsTaskAction, clsFunction.IsEmpty(varEvtCode) ? "959595" : varEvtCode);
        }

        /// <summary>
        /// Builds the event of the task's document from its template and runs it through
        /// clsEventService, which picks the handler by document model.
        /// </summary>
        private async Task<clsReturn> funcExecuteEventAsync(TaskAction pclsTaskAction, string pTpEvent)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsTaskAction.Filial, false);
                Document varclsDoc = await new clsDataDoc().funcGetItemByKeyAsync(pclsTaskAction.Filial, pclsTaskAction.DocKey);

                if (varclsFilial == null || varclsDoc == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Documento não encontrado : " + pclsTaskAction.Filial + " / " + pclsTaskAction.DocKey, null, ""));
                    return varclsReturnFunc;
                }

                Event varclsEvent = await new clsEventTemplate().GetAsync(varclsFilial, varclsDoc.Chave, pTpEvent, "Sefaz");
                varclsReturnFunc = await new clsEventService().funcExecuteAsync(varclsDoc, varclsEvent);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        #endregion

        #region Busca de documentos

        public async Task<clsReturn> funcConsultaNsuNumberAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsTaskAction.Filial, false);
                intNSUScan varclsScan = new clsNsuScanFactory().funcGetClass(pclsTaskAction.DocType, varclsFilial);
                if (varclsScan == null) { return varclsReturnFunc; }

                varclsReturnFunc = await varclsScan.funcExecuteAsync(pclsTaskAction.BatchNum, pclsTaskAction.DocKey);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcBuscaDoc90DiasAsync(TaskAction pclsTaskAction)
        {
            return await funcDocScanAsync(pclsTaskAction, false);
        }

        public async Task<clsReturn> funcScanDFeOutScanAsync(TaskAction pclsTaskAction)
        {
            return await funcDocScanAsync(pclsTaskAction, true);
        }

        /// <summary>
        /// The task carries the type name ("NFe"); the factory tests the model ("55"). A model the
        /// factory has no scan class for leaves the result empty.
        /// </summary>
        private async Task<clsReturn> funcDocScanAsync(TaskAction pclsTaskAction, bool pOut)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsTaskAction.Filial, false);
                intDocScan varclsScan = await new clsDocScanFactory().funcGetClassAsync(clsFunction.funcGetDocModel(pclsTaskAction.DocType), varclsFilial, pOut);
                if (varclsScan == null) { return varclsReturnFunc; }

                // pOut only chooses the outbound class: its funcExecuteAsync (with the task) is the
                // outgoing scan that reads and stores the keys the server found; the server's own
                // scan is asked by the licence sync (clsDFeDistOutService.funcSyncAsync).
                varclsReturnFunc = await varclsScan.funcExecuteAsync(pclsTaskAction);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcGetDocsFromFiscalApiAsync(TaskAction pclsTaskAction)
        {
            return await new clsDFeListService().funcGetDFeDataAsync(pclsTaskAction.DocKey, pclsTaskAction);
        }

        /// <summary>
        /// Re-reads the stored XMLs of the task's company and saves documents and events again.
        /// </summary>
        public async Task<clsReturn> funcReloadDocEventStatusAsync(TaskAction pclsTaskAction)
        {
            List<Document> varDocList = await new clsDataDoc().funcGetListByFullSqlAsync<Document>("SELECT * FROM document WHERE filial = @Filial AND HASXML = 'X'", new { Filial = pclsTaskAction.Filial });
            return await new clsRebuildService().funcReloadDocsAsync(varDocList, true);
        }

        #endregion

        #region Migração

        /// <summary>
        /// Copies the table named by DocKey from the program's database into the database of the
        /// external system whose ID is the task's BatchNum, resuming from StartPosit.
        /// </summary>
        public async Task<clsReturn> funcTableMigrationAsync(TaskAction pclsTaskAction)
        {
            ExtSyst varclsExtSyst = await new clsDataExtSyst().funcGetItemByKeyAsync(pclsTaskAction.BatchNum);
            using (intDatabase varclsSource = await new clsDbaFactory().funcGetClassAsync())
            using (intDatabase varclsDestin = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst))
            {
                return await new clsTableMigration().funcCopyTableAsync(0, pclsTaskAction.DocKey, varclsSource, varclsDestin, pclsTaskAction);
            }
        }

        /// <summary>
        /// Moves the folder named by DocKey into the file store of the program's database.
        /// </summary>
        public async Task<clsReturn> funcFolderMigrationAsync(TaskAction pclsTaskAction)
        {
            using (intDatabase varclsDestin = await new clsDbaFactory().funcGetClassAsync())
            {
                return await new clsFolderMigration().funcCopyFolderAsync(0, pclsTaskAction.DocKey, varclsDestin, pclsTaskAction);
            }
        }

        #endregion

        #region Canais, conexões e extensões

        /// <summary>
        /// pChannel is the ExtSyst ID the CONEXÃO task carries in its Channel.
        /// </summary>
        public async Task<clsReturn> funcConectivityAsync(string pChannel)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                ExtSyst varclsExtSyst = await new clsDataExtSyst().funcGetItemByKeyAsync(pChannel);
                intConnectType varclsConnect = varclsExtSyst == null ? null : new clsConnectFactory().funcGetClass(varclsExtSyst, _clsTracer);
                if (varclsConnect == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Sistema externo não encontrado : " + pChannel, null, ""));
                    varclsReturnFunc.Values.Add(new clsValue("TASK_DELETE", "X"));
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await varclsConnect.funcExecuteAsync();
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        /// <summary>
        /// A task of a document (it names a company) passes the document's stored XML file to the
        /// channel; a channel task passes no file.
        /// </summary>
        public async Task<clsReturn> funcIntegrationAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
                Channel varclsChannel = await new clsDataChannel().funcGetItemByKeyAsync(pclsTaskAction.Channel);
                intInterfaceType varclsInterface = varclsChannel == null ? null : new clsInterfaceFactory().funcGetClass(varclsConfig, varclsChannel, _clsTracer);
                if (varclsInterface == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Canal não encontrado : " + pclsTaskAction.Channel, null, ""));
                    varclsReturnFunc.Values.Add(new clsValue("TASK_DELETE", "X"));
                    return varclsReturnFunc;
                }

                string varFilePath = string.Empty;
                if (!clsFunction.IsEmpty(pclsTaskAction.Filial))
                {
                    FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsTaskAction.Filial, false);
                    varFilePath = clsDataGeral.funcGetFilePath(varclsConfig, varclsFilial, pclsTaskAction.DocKey, false, "XML");
                }

                varclsReturnFunc = await varclsInterface.funcExecuteAsync(pclsTaskAction, varFilePath);
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcExtensionAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                plugin.fiscal.io.IPlugin varclsPlugin = new clsPluginService().funcGetByGuid(pclsTaskAction.DocKey);
                if (varclsPlugin == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Extensão não encontrada : " + pclsTaskAction.DocKey, null, ""));
                    varclsReturnFunc.Values.Add(new clsValue("TASK_DELETE", "X"));
                    return varclsReturnFunc;
                }

                // The extension runs its task synchronously; its one message becomes the result.
                plugin.fiscal.io.clsRetFunc varRetFunc = await Task.Run(() => varclsPlugin.funcExecuteTask());
                if (varRetFunc != null && !clsFunction.IsEmpty(varRetFunc.Type))
                    varclsReturnFunc.AddMessage(new clsMessage(varRetFunc.Type, varRetFunc.Number, varRetFunc.Message));
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        #endregion

        #region Banco de dados, backup e nuvem

        public async Task<clsReturn> funcBackupSlfProfileUserDataAsync(TaskAction pclsTaskAction)
        {
            return await new clsBackupService().funcExecuteBackupAsync(pclsTaskAction);
        }

        /// <summary>
        /// Copies the local database file (SQLite) into the backup folder, one copy a day.
        /// </summary>
        public async Task<clsReturn> funcBackupDatabaseLocalDbaAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
                {
                    System.Data.Common.DbConnectionStringBuilder varclsCStr = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = new clsDbaFactory().funcGetDbaCStr() };
                    string varDbaFile = varclsCStr.ContainsKey("Data Source") ? varclsCStr["Data Source"].ToString() : string.Empty;
                    if (!varclsDatabase.funcIsLocalDba() || !File.Exists(varDbaFile)) { return varclsReturnFunc; }

                    string varDestin = Path.Combine(new clsFileManager().funcGetFolderPath("Backup"), Path.GetFileNameWithoutExtension(varDbaFile) + "_" + DateTime.Now.ToString("yyyyMMdd") + Path.GetExtension(varDbaFile));
                    File.Copy(varDbaFile, varDestin, true);
                    varclsReturnFunc.ActionDone = true;
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Rebuilds the indexes in the dialect of the database; other types are left as they are.
        /// </summary>
        public async Task<clsReturn> funcDatabaseReindexTablesAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
                {
                    string varDbaType = varclsDatabase.funcGetDbaType();
                    if (clsFunction.IsEqual(varDbaType, "SQLLITE", "POSTGRESQL", false)) { await varclsDatabase.funcExecuteNonQueryAsync("REINDEX" + (varDbaType == "POSTGRESQL" ? " DATABASE " + new clsDbaFactory().funcGetDbaName() : "")); }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSRVLOC", "SQLSERVER", false)) { await varclsDatabase.funcExecuteNonQueryAsync("EXEC sp_MSforeachtable 'ALTER INDEX ALL ON ? REBUILD'"); }
                    varclsReturnFunc.ActionDone = true;
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcDatabaseShrinksAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
                {
                    await varclsDatabase.funcDatabaseShrinkAsync(true);
                    varclsReturnFunc.ActionDone = true;
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcCloudSyncUserDataAsync(TaskAction pclsTaskAction)
        {
            return await new clsCloudSyncService().funcSendToCloudAsync(pclsTaskAction);
        }

        /// <summary>
        /// Sends the pending local changes first, then takes the ones from the cloud.
        /// </summary>
        public async Task<clsReturn> funCloudSyncObjectDataAsync(TaskAction pclsTaskAction)
        {
            clsDataSyncService varclsDataSync = new clsDataSyncService();
            clsReturn varclsReturnFunc = await varclsDataSync.funcSendListAsync(pclsTaskAction);
            varclsReturnFunc.AddRange(await varclsDataSync.funcGetListAsync(pclsTaskAction));
            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcCalculateDbaSizeAsync()
        {
            return await new clsBackupService().funcCalculateDbaSizeAsync();
        }

        /// <summary>
        /// Deletes the files of the temporary folders that are older than one day.
        /// </summary>
        public async Task<clsReturn> funcClearTemporaryFilesAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (string varFolder in new clsFileManager().funcTempFolderList(true).Where(Directory.Exists))
                {
                    foreach (string varFile in Directory.GetFiles(varFolder, "*", SearchOption.AllDirectories))
                    {
                        if (File.GetLastWriteTime(varFile) < DateTime.Now.AddDays(-1))
                        {
                            try { File.Delete(varFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        }
                    }
                }
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return await Task.FromResult(varclsReturnFunc);
        }

        #endregion

        #region Lotes

        public async Task<clsReturn> funcBatchWorkRequestXmlAsync(TaskAction pclsTaskAction)
        {
            BatchHead varclsBatch = await new clsDataBatchHead().funcGetItemByKeyAsync(pclsTaskAction.DocKey);
            if (varclsBatch == null) { return funcTaskDelete("Lote não encontrado : " + pclsTaskAction.DocKey); }

            // Once posted, the results are collected by the batch's response task.
            clsReturn varclsReturnFunc = await _clsBatchService.funcPostBatchAsync(varclsBatch, new clsDFeKeyService(), true);
            if (!varclsReturnFunc.HasError) { varclsReturnFunc.AddRange(await _clsBatchService.funcPlanTaskResponseAsync(varclsBatch)); }
            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcBatchWorkResponseXmlAsync(TaskAction pclsTaskAction)
        {
            BatchHead varclsBatch = await new clsDataBatchHead().funcGetItemByKeyAsync(pclsTaskAction.DocKey);
            if (varclsBatch == null) { return funcTaskDelete("Lote não encontrado : " + pclsTaskAction.DocKey); }

            // Until every item is answered the task waits (WaitMint) and reads again, up to its Times.
            clsReturn varclsReturnFunc = await new clsDFeKeyService().funcGetFromListAsync(varclsBatch);
            if ((await new clsDataBatchHead().funcGetItemByKeyAsync(varclsBatch.BthId))?.IsFinished() == false) { varclsReturnFunc.AddValue("TASK_WAITIM", "X"); }
            return varclsReturnFunc;
        }

        #endregion

        #region Siscomex

        public async Task<clsReturn> funcSiscomexGetNFeDataAsync(TaskAction pclsTaskAction)
        {
            return await funcSiscomexAsync(pclsTaskAction, async (varclsComexApi, varclsFilial) =>
            {
                // The DU-Es the portal links to the NF-e are then read and stored one by one.
                clsReturn varclsReturnFunc = await varclsComexApi.funcGetDataByDocKeyLinkAsync(varclsFilial, pclsTaskAction.DocKey);
                foreach (clsComexApi.clsDueObject varclsDue in varclsReturnFunc.GetObject<List<clsComexApi.clsDueObject>>("Object") ?? new List<clsComexApi.clsDueObject>())
                {
                    varclsReturnFunc.AddRange(await varclsComexApi.funcGetDataByDueKeyLinkAsync(varclsDue.Filial, varclsDue.DueNum, true, false));
                }
                return varclsReturnFunc;
            });
        }

        public async Task<clsReturn> funcSiscomexGetDueDataAsync(TaskAction pclsTaskAction)
        {
            return await funcSiscomexAsync(pclsTaskAction, (varclsComexApi, varclsFilial) => varclsComexApi.funcGetDataByDueKeyLinkAsync(varclsFilial, pclsTaskAction.DocKey, true, false));
        }

        public async Task<clsReturn> funcSiscomexGetDueRangeScanAsync(TaskAction pclsTaskAction)
        {
            return await funcSiscomexAsync(pclsTaskAction, (varclsComexApi, varclsFilial) => varclsComexApi.funcGetDataByDueRangeScanAsync(varclsFilial, true));
        }

        public async Task<clsReturn> funcSiscomexGetNFeDueListAsync(TaskAction pclsTaskAction)
        {
            return await funcSiscomexAsync(pclsTaskAction, (varclsComexApi, varclsFilial) => varclsComexApi.funcGetDataByNFeDueListScanAsync(varclsFilial, pclsTaskAction.DocKey, true));
        }

        /// <summary>
        /// Each task signs in to the portal first, as funcConnectAsync does (the company's certificate;
        /// the portal address from Export-Siscomex-ServerUrl), so no request leaves without a session.
        /// </summary>
        private async Task<clsReturn> funcSiscomexAsync(TaskAction pclsTaskAction, Func<clsComexApi, FilialView, Task<clsReturn>> pWork)
        {
            FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsTaskAction.Filial, false);
            clsComexApi varclsComexApi = new clsComexApi(pclsTaskAction);
            clsReturn varclsReturnFunc = await varclsComexApi.funcConnectAsync(varclsFilial);
            if (!varclsComexApi.IsConnected) { return varclsReturnFunc; }
            return await pWork(varclsComexApi, varclsFilial);
        }

        #endregion

        #region Licença e correções de tabelas

        public async Task<clsReturn> funSoftwareLicenseSyncAsync(TaskAction pclsTaskAction)
        {
            return await new clsMetricService().funcSyncAsync(true);
        }

        /// <summary>
        /// Re-reads the CT-e takers (tomador) of the stored documents.
        /// </summary>
        public async Task<clsReturn> funcFixDataTableDoc04Async()
        {
            return await new clsCmdService().funcFixTomadorAsync("CTe", 1000);
        }

        public async Task<clsReturn> funcDeleteDocNFSeWithFilialIncorrectAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            varclsReturnFunc.ActionDone = await new clsCmdService().funcDeleteDocsWithWrongFilial();
            return varclsReturnFunc;
        }

        /// <summary>
        /// Both versions rebuild the audit tables (docfiscal, docfisclink, docaudit, auditrole).
        /// </summary>
        public async Task<clsReturn> funcFixDataTableDocFiscLink01Async(TaskAction pclsTaskAction)
        {
            return await new clsCmdService().funcFixAuditTablesAsync();
        }

        public async Task<clsReturn> funcFixDataTableDocFiscLink02Async()
        {
            return await new clsCmdService().funcFixAuditTablesAsync();
        }

        /// <summary>
        /// Removes the duplicated 790700 events of the stored documents, a page at a time.
        /// </summary>
        public async Task<clsReturn> funcFixDataTableEvent790700_Old01Async(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            clsCmdService varclsCmdService = new clsCmdService();

            for (int varOffSet = 0; ; varOffSet += 1000)
            {
                List<Document> varDocList = await varclsDataDoc.funcGetListByFullSqlAsync("SELECT * FROM document WHERE HASXML = 'X'", 1000, varOffSet);
                if (varDocList.Count <= 0) { break; }
                await varclsCmdService.funcFixDuplEventAsync(varDocList);
            }

            varclsReturnFunc.ActionDone = true;
            return varclsReturnFunc;
        }

        /// <summary>
        /// Deletes the outbound scan headers that no longer name a company.
        /// </summary>
        public async Task<clsReturn> funcFixDataTableScanOutHead_Old01Async(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
                {
                    // A new database has no scanouthead table yet: it is created first, as every data class does.
                    if (varclsDatabase is clsAbsDatabase varclsAbsDatabase) { await varclsAbsDatabase.funcCheckTableAsync(typeof(ScanOutHead)); }
                    await varclsDatabase.funcExecuteNonQueryAsync("DELETE FROM scanouthead WHERE filial IS NULL OR filial = ''");
                    varclsReturnFunc.ActionDone = true;
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        #endregion

        /// <summary>
        /// A custom task runs its command line (CmdStr) and fails when the command does.
        /// </summary>
        public async Task<clsReturn> funcTaskCustomAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (clsFunction.IsEmpty(pclsTaskAction.CmdStr)) { return varclsReturnFunc; }

                string[] varCmd = pclsTaskAction.CmdStr.Trim().Split(new[] { ' ' }, 2);
                using (System.Diagnostics.Process varProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(varCmd[0], varCmd.Length > 1 ? varCmd[1] : "") { UseShellExecute = false }))
                {
                    await Task.Run(() => varProcess.WaitForExit());
                    if (varProcess.ExitCode != 0)
                    {
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Tarefa customizada terminou com código " + varProcess.ExitCode, null, ""));
                    }
                }
            }
            catch (Exception ex) { varclsReturnFunc.AddException(ex); }

            return varclsReturnFunc;
        }

        private clsReturn funcTaskDelete(string pMessage)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            varclsReturnFunc.AddMessage(new clsMessage("E", "9999", pMessage, null, ""));
            varclsReturnFunc.Values.Add(new clsValue("TASK_DELETE", "X"));
            return varclsReturnFunc;
        }
    }
}
