using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using util.fiscal.io;

namespace srv.fiscal.io.host
{
    public static partial class Program
    {
        /// <summary>
        /// Seconds between two passes over the due tasks.
        /// </summary>
        public static int LoopSeconds { get; set; } = 60;

        /// <summary>
        /// The document scans funcExecuteByServerAsync(enProcType, filial) leaves out, run by
        /// action and model.
        /// </summary>
        private static readonly string[] _ScanActions = { "BUSCA-DOCS-90-DIAS", "SCAN-DOCS-SAIDA" };
        private static readonly string[] _ScanDocTypes = { "NFe", "NFCe", "CTe", "MDFe", "NFSe", "CFe" };

        static partial void funcStartLoop(ILogger pLogger, string pWorkProc, CancellationToken pCancel)
        {
            _TaskLoop = funcRunAsync(pLogger, pWorkProc, pCancel);
        }

        /// <summary>
        /// What the running service does: the parallel-process and scan-timer settings, the
        /// main-task sync (funcSyncMainTasksAsync), then, until cancelled, the due tasks of each
        /// company this process serves and of no company, and the guardian check. The sync runs
        /// again when the work load is due (clsSrvGeral.funcIsTimeToSyncWorkLoad).
        /// </summary>
        public static async Task funcRunAsync(ILogger pLogger, string pWorkProc, CancellationToken pCancel)
        {
            clsTraceService varclsTracer = new clsTraceService() { Source = "Host" };
            string varLastMainTasks = string.Empty;

            await clsSrvGeral.funcTryToSetParallelProcessAsync();
            await clsSrvGeral.funcDefinenServerTimerScan();

            // Storage balance (clsFunction.HasStorageSpace), as the code computes it.
            await new clsBalanceService().funcGetBalanceAsync(clsBalanceService.consMetStorageOpen);

            while (!pCancel.IsCancellationRequested)
            {
                using (clsTaskManager varclsTaskManager = new clsTaskManager(varclsTracer))
                {
                    if (clsSrvGeral.funcIsTimeToSyncWorkLoad(varLastMainTasks))
                    {
                        await funcSyncMainTasksAsync(pLogger, pWorkProc, varclsTaskManager);
                        varLastMainTasks = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }

                    await new clsBalanceService().funcGetBalanceAsync(clsBalanceService.consMetStorageOpen, false);

                    foreach (string varFilial in await funcGetFilialListAsync(pWorkProc))
                    {
                        if (pCancel.IsCancellationRequested) break;
                        funcLog(pLogger, "Tarefas " + (varFilial == "" ? "sem filial" : varFilial), await varclsTaskManager.funcExecuteByServerAsync(clsDataTaskAction.enProcType.ALL, varFilial));
                    }

                    foreach (string varAction in _ScanActions)
                    {
                        foreach (string varDocType in _ScanDocTypes)
                        {
                            if (pCancel.IsCancellationRequested) break;
                            funcLog(pLogger, varAction + " " + varDocType, await varclsTaskManager.funcExecuteByServerAsync(varAction, varDocType, ""));
                        }
                    }
                }

                funcLog(pLogger, "Guardian", await new clsWorkProcService().funcGuardianCheckAsync(pLogger, "Server", pWorkProc));

                try { await Task.Delay(TimeSpan.FromSeconds(LoopSeconds), pCancel); }
                catch (TaskCanceledException) { }
            }
        }

        /// <summary>
        /// The main-task sync: this process's work process and its companies, the inbound channel
        /// tasks, the CONEXÃO task of each external system, the plug-ins stored in the database
        /// unpacked into Plugins/ (their EXTENSION tasks follow from that list), the main tasks, and
        /// the list of the registered tasks.
        /// </summary>
        public static async Task funcSyncMainTasksAsync(ILogger pLogger, string pWorkProc, clsTaskManager pclsTaskManager)
        {
            funcLog(pLogger, "Processo de trabalho", await funcSetWorkProcAsync(pWorkProc));
            funcLog(pLogger, "Canais de entrada", await new clsChannelManager().funcSyncInboundAsync());
            foreach (ExtSyst varclsExtSyst in await new clsDataExtSyst().funcGetListAsync())
                funcLog(pLogger, "Sistema externo " + varclsExtSyst.ID, await new clsTaskScheduler().funcScheduleConnectivityAsync(varclsExtSyst));
            funcLog(pLogger, "Extensões", await new clsPluginService().funcSyncAsync());
            funcLog(pLogger, "Tarefas principais", await pclsTaskManager.funcCreateMainTasksAsync(true));
            clsDataTaskAction varclsData = new clsDataTaskAction();
            foreach (TaskAction varclsTask in await varclsData.funcGetByFilterAsync(varclsData.funcGetSqlPendServer(), "NextRun ASC", 2000, 0))
            {
                pLogger.Info("Tarefa registrada: " + varclsTask.Action + " " + varclsTask.DocType + " " + varclsTask.Filial + " " + varclsTask.Channel + " (próxima execução: " + varclsTask.NextRun + ")");
            }
        }

        /// <summary>
        /// The workproc row of type Server named pWorkProc on this machine: registered where there
        /// is none, numbered as the code numbers work processes (funcGetNextAsync), and moved to this
        /// machine where it names another; then each company with no existing work process gets one
        /// (funcDefineWorkProcAsync). A local database has no fiscal server (funcInstall refuses it)
        /// and a process named by no /WORKPROC= serves every company.
        /// </summary>
        private static async Task<clsReturn> funcSetWorkProcAsync(string pWorkProc)
        {
            clsReturn varclsReturn = new clsReturn();
            clsWorkProcService varclsWorkProcService = new clsWorkProcService();
            clsDataWorkProc varclsDataWorkProc = new clsDataWorkProc();
            if (clsFunction.IsEmpty(pWorkProc) || new clsDbaFactory().funcIsLocalDba()) return varclsReturn;

            WorkProc varclsWorkProc = (await varclsDataWorkProc.funcGetListByTypeAsync("Server")).FirstOrDefault(r => clsFunction.IsEqual(r.Name, pWorkProc, true));
            if (varclsWorkProc == null)
            {
                varclsWorkProc = new WorkProc { Ident = await varclsWorkProcService.funcGetNextAsync("Server"), Name = pWorkProc, SrvType = "Server", SrvName = Environment.MachineName, SrvAddr = clsFunction.funcGetInternalIp() };
                await varclsDataWorkProc.funcInsertAsync(varclsWorkProc);
                varclsReturn.AddMessage(new clsMessage("S", "0000", "Registrado " + varclsWorkProc.Name + " (" + varclsWorkProc.Ident + ") em " + varclsWorkProc.SrvName));
            }
            else if (!varclsWorkProcService.funcIsCurrentMachine(varclsWorkProc))
            {
                WorkProc varclsOld = varclsWorkProc.GetClone();
                varclsWorkProc.SrvName = Environment.MachineName;
                varclsWorkProc.SrvAddr = clsFunction.funcGetInternalIp();
                await varclsDataWorkProc.funcUpdateAsync(varclsWorkProc, varclsOld);
            }
            await varclsWorkProcService.funcResetBufferAsync();

            foreach (FilialView varclsFilial in await new clsDataFilial().funcGetListAsync())
            {
                await varclsWorkProcService.funcDefineWorkProcAsync("Server", varclsFilial);
            }
            return varclsReturn;
        }

        /// <summary>
        /// The companies of this process (WorkProcIdent of its WORKPROC), or all when it names
        /// none, and "" for the tasks of no company.
        /// </summary>
        private static async Task<List<string>> funcGetFilialListAsync(string pWorkProc)
        {
            WorkProc varclsWorkProc = clsFunction.IsEmpty(pWorkProc) ? null : (await new clsDataWorkProc().funcGetListByTypeAsync("Server")).FirstOrDefault(r => clsFunction.IsEqual(r.Name, pWorkProc, true));
            List<FilialView> varList = varclsWorkProc == null ? await new clsDataFilial().funcGetListAsync(false) : await new clsDataFilial().funcGetListByWorkProcAsync("Server", varclsWorkProc.Ident);
            return varList.Select(r => r.CNPJ).Where(r => !clsFunction.IsEmpty(r)).Distinct().Concat(new[] { "" }).ToList();
        }

        private static void funcLog(ILogger pLogger, string pStep, clsReturn pclsReturn)
        {
            if (pclsReturn == null) return;
            foreach (clsMessage varMessage in pclsReturn.Messages)
            {
                pLogger.Log(clsFunction.IsEqual(varMessage.Type, "E") ? LogLevel.Error : LogLevel.Info, pStep + ": " + varMessage.Message);
            }
        }
    }
}
