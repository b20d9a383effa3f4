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
        /// inbound channel tasks and the main tasks, then, until cancelled, the due tasks of each
        /// company this process serves and of no company, and the guardian check. The main tasks
        /// are registered again when the work load is due (clsSrvGeral.funcIsTimeToSyncWorkLoad).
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
                        funcLog(pLogger, "Canais de entrada", await new clsChannelManager().funcSyncInboundAsync());
                        funcLog(pLogger, "Tarefas principais", await varclsTaskManager.funcCreateMainTasksAsync(true));
                        clsDataTaskAction varclsData = new clsDataTaskAction();
                        foreach (TaskAction varclsTask in await varclsData.funcGetByFilterAsync(varclsData.funcGetSqlPendServer(), "NextRun ASC", 2000, 0))
                        {
                            pLogger.Info("Tarefa registrada: " + varclsTask.Action + " " + varclsTask.DocType + " " + varclsTask.Filial + " " + varclsTask.Channel + " (próxima execução: " + varclsTask.NextRun + ")");
                        }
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
