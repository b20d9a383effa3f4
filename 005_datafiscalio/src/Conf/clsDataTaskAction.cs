using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// The task queue (table taskaction). The funcGetSql* builders give the filters clsTaskManager
    /// joins and passes to funcGetByFilterAsync; the values they name travel as parameters kept by
    /// this object.
    /// </summary>
    public class clsDataTaskAction : clsAbsEngineer
    {
        /// <summary>
        /// Which tasks a process runs: ALL, DFE (tax-authority jobs), INTEGRATION (channels, ERP
        /// links, extensions) or SYSTEM (licence, backup, database and clean-up jobs).
        /// </summary>
        public enum enProcType { ALL, DFE, INTEGRATION, SYSTEM }

        /// <summary>The actions of the DFE and INTEGRATION process types; SYSTEM is all the others.</summary>
        private static readonly string[] _DFeActions = { "CONSULTA-PROTOCOLO", "CONSULTA-STATUS-COMPLETA", "CONFIRM-OPERATION", "CIENCIA+DOWNLOAD", "CIENCIA-OPERACAO", "DOWNLOAD-XML-WBS", "DOWNLOAD-XML-AUT", "CONSULTA-NSU-FALTANTE", "BUSCA-DOCS-90-DIAS", "SCAN-DOCS-SAIDA", "BAIXA-DOCS-PASSADO", "BATCH-REQUEST-DATA", "BATCH-RESPONSE-DATA", "CONSULTA-SISCOMEX", "RELOAD_DOC_EVENT" };
        private static readonly string[] _IntegrationActions = { "INTEGRAÇÃO", "CONEXÃO", "EXTENSION", "TAREFA-CUSTOMIZADA" };
        /// <summary>The document scans (left out where a fiscal server runs them).</summary>
        private static readonly string[] _DFeScanActions = { "BUSCA-DOCS-90-DIAS", "SCAN-DOCS-SAIDA" };

        /// <summary>Values of the filters built by this object, by parameter name.</summary>
        private readonly ConcurrentDictionary<string, object> _SqlParams = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public clsDataTaskAction() : base() { }
        public clsDataTaskAction(intDatabase pclsDatabase) : base(pclsDatabase) { }

        #region SQL BUILDERS
        /// <summary>A parameter for the value (the same value gets the same name) and its "@name".</summary>
        private string funcAddParam(string pValue)
        {
            pValue = pValue ?? string.Empty;
            string varName;
            using (MD5 varMd5 = MD5.Create())
            {
                varName = "tp" + BitConverter.ToString(varMd5.ComputeHash(Encoding.UTF8.GetBytes(pValue))).Replace("-", "").Substring(0, 16);
            }
            _SqlParams[varName] = pValue;
            return "@" + varName;
        }

        private string funcGetSqlIn(string pField, IEnumerable<string> pValues)
        {
            return pField + " IN (" + string.Join(", ", pValues.Select(funcAddParam)) + ")";
        }

        private string funcGetSqlProcType(enProcType pProcType)
        {
            switch (pProcType)
            {
                case enProcType.DFE: return " AND " + funcGetSqlIn("action", _DFeActions);
                case enProcType.INTEGRATION: return " AND " + funcGetSqlIn("action", _IntegrationActions);
                case enProcType.SYSTEM: return " AND NOT " + funcGetSqlIn("action", _DFeActions.Concat(_IntegrationActions));
                default: return string.Empty;
            }
        }

        /// <summary>Not finished (the due time is added by the caller).</summary>
        private static string funcGetSqlPending()
        {
            return "(finished IS NULL OR finished = '')";
        }

        /// <summary>
        /// Pending tasks the fiscal server runs: those named to no machine (empty or "."), or to this
        /// machine, of the given process type.
        /// </summary>
        public string funcGetSqlPendServer(enProcType pProcType = enProcType.ALL)
        {
            return funcGetSqlPending()
                + " AND (machine IS NULL OR machine = '' OR machine = '.' OR machine = " + funcAddParam(Environment.MachineName) + ")"
                + funcGetSqlProcType(pProcType);
        }

        /// <summary>Pending server tasks of one action, document type and key ("run now").</summary>
        public string funcGetSqlPendServer(string pAction, string pDocType, string pDocKey)
        {
            string varSql = funcGetSqlPendServer(enProcType.ALL) + " AND action = " + funcAddParam(pAction);
            if (!clsFunction.IsEmpty(pDocType)) varSql += " AND doctype = " + funcAddParam(pDocType);
            if (!clsFunction.IsEmpty(pDocKey)) varSql += " AND dockey = " + funcAddParam(pDocKey);
            return varSql;
        }

        /// <summary>
        /// Pending tasks this machine runs as a desktop or local service: the tasks named to it and,
        /// when no fiscal server exists, also those named to no machine.
        /// </summary>
        public string funcGetSqlPendLocal(enProcType pProcType, bool pHasFiscalServer)
        {
            string varMachine = "machine = " + funcAddParam(Environment.MachineName);
            if (!pHasFiscalServer) varMachine = "(" + varMachine + " OR machine IS NULL OR machine = '' OR machine = '.')";
            return funcGetSqlPending() + " AND " + varMachine + funcGetSqlProcType(pProcType);
        }

        /// <summary>Only the tasks of the branch (empty: the tasks of no branch).</summary>
        public string funcGetSqlStrByFilial(string pFilial)
        {
            if (clsFunction.IsEmpty(pFilial)) return " AND (filial IS NULL OR filial = '')";
            return " AND filial = " + funcAddParam(pFilial);
        }

        /// <summary>Leaves out the document scans (BUSCA-DOCS-90-DIAS, SCAN-DOCS-SAIDA).</summary>
        public string funcGetSqlStrRemoveDFeScan()
        {
            return " AND NOT " + funcGetSqlIn("action", _DFeScanActions);
        }

        /// <summary>A page of the tasks matching a filter built by the funcGetSql* members.</summary>
        public Task<List<TaskAction>> funcGetByFilterAsync(string pWhere, string pOrderBy, int pPageSize, long pStart)
        {
            return funcGetListAsync<TaskAction>(pWhere, new Dictionary<string, object>(_SqlParams), pOrderBy, pPageSize, pStart);
        }
        #endregion

        #region READ
        public Task<TaskAction> funcGetItemByKeyAsync(string pTaskId)
        {
            return funcGetItemAsync<TaskAction>("taskid = @TaskId", new { TaskId = pTaskId ?? string.Empty });
        }

        /// <summary>
        /// The filter of a branch, action, document type and key, and (when not null) channel and
        /// machine; an empty value matches an empty or null column.
        /// </summary>
        private static string funcGetSqlKey(string pChannel, string pMachine)
        {
            return "COALESCE(filial, '') = @Filial AND action = @Action AND COALESCE(doctype, '') = @DocType AND COALESCE(dockey, '') = @DocKey"
                + (pChannel == null ? "" : " AND COALESCE(channel, '') = @Channel")
                + (pMachine == null ? "" : " AND COALESCE(machine, '') = @Machine");
        }

        /// <summary>The task of a branch, action, document type and key; channel and machine are compared only when given.</summary>
        public Task<TaskAction> funcGetItemByKeyAsync(string pFilial, string pAction, string pDocType, string pDocKey, string pChannel = null, string pMachine = null)
        {
            return funcGetItemAsync<TaskAction>(funcGetSqlKey(pChannel, pMachine),
                new { Filial = pFilial ?? "", Action = pAction ?? "", DocType = pDocType ?? "", DocKey = pDocKey ?? "", Channel = pChannel ?? "", Machine = pMachine ?? "" });
        }

        public Task<TaskAction> funcGetItemByActionDocTypeChannelAsync(string pAction, string pDocType, string pChannel)
        {
            return funcGetItemAsync<TaskAction>("action = @Action AND COALESCE(doctype, '') = @DocType AND COALESCE(channel, '') = @Channel",
                new { Action = pAction ?? "", DocType = pDocType ?? "", Channel = pChannel ?? "" });
        }

        public Task<List<TaskAction>> funcGetListByActionDocTypeChannelAsync(string pAction, string pDocType, string pChannel)
        {
            return funcGetListAsync<TaskAction>("action = @Action AND COALESCE(doctype, '') = @DocType AND COALESCE(channel, '') = @Channel",
                new { Action = pAction ?? "", DocType = pDocType ?? "", Channel = pChannel ?? "" });
        }

        /// <summary>The tasks held for a certificate (WaitCert) of the branches of a CNPJ root.</summary>
        public Task<List<TaskAction>> funcGetListWaitCertAsync(string pCnpjRoot)
        {
            return funcGetListAsync<TaskAction>("waitcert = 'X' AND filial LIKE @Root", new { Root = (pCnpjRoot ?? "") + "%" });
        }

        public Task<List<TaskAction>> funcGetListByFullSqlAsync(string pSql)
        {
            return funcGetListByFullSqlAsync<TaskAction>(pSql);
        }

        /// <summary>
        /// The totals of a batch's tasks (clsBatchService reads them as it reads the batch items):
        /// all, pending (not finished), running, with error and finished.
        /// </summary>
        public async Task<AbsBatchDFe.clsStatus> funcGetTotalAsync(string pBatchNum)
        {
            List<TaskAction> varList = await funcGetListAsync<TaskAction>("batchnum = @BatchNum", new { BatchNum = pBatchNum ?? "" });
            return new AbsBatchDFe.clsStatus { TotGeral = varList.Count, TotPendt = varList.Count(r => string.IsNullOrEmpty(r.Finished)),
                TotRunnr = varList.Count(r => !string.IsNullOrEmpty(r.Running)), TotError = varList.Count(r => !string.IsNullOrEmpty(r.HasError)),
                TotFinis = varList.Count(r => !string.IsNullOrEmpty(r.Finished)) };
        }
        #endregion

        #region WRITE
        /// <summary>
        /// Keeps a copy of the task as it is now: clsTaskRunner gives the task it then changes and
        /// writes, so the copy is what the next funcUpdateAsync compares with.
        /// </summary>
        public new void funcSetBuffer(object pclsObject)
        {
            TaskAction varclsTask = pclsObject as TaskAction;
            base.funcSetBuffer(varclsTask != null ? varclsTask.GetClone() : pclsObject);
        }

        /// <summary>Inserts the task; an empty TaskId gets a new one, an empty DtRecord and NextRun now (due at once).</summary>
        public Task<TaskAction> funcInsertAsync(TaskAction pclsTaskAction)
        {
            if (clsFunction.IsEmpty(pclsTaskAction.TaskId)) pclsTaskAction.TaskId = Guid.NewGuid().ToString().ToUpper();
            if (clsFunction.IsEmpty(pclsTaskAction.DtRecord)) pclsTaskAction.DtRecord = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            if (clsFunction.IsEmpty(pclsTaskAction.NextRun)) pclsTaskAction.NextRun = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            return funcInsertAsync<TaskAction>(pclsTaskAction);
        }

        /// <summary>
        /// Marks the tasks as running in the database only: the objects keep their Running, so
        /// clsTaskRunner still writes the start of each run (Running, and HasError/Message cleared).
        /// </summary>
        public async Task<int> funcSetAsRunningAsync(List<TaskAction> pTaskActionList)
        {
            int varTotal = 0;
            foreach (TaskAction varItem in pTaskActionList ?? new List<TaskAction>())
            {
                varTotal += await funcExecuteSqlAsync<TaskAction>("UPDATE taskaction SET running = 'X' WHERE taskid = @TaskId", new { varItem.TaskId });
            }
            return varTotal;
        }

        /// <summary>Deletes the tasks of an action and document type (and key, when given).</summary>
        public Task<int> funcDeleteAsync(string pAction, string pDocType, string pDocKey = null)
        {
            return funcDeleteByWhereAsync<TaskAction>("action = @Action AND COALESCE(doctype, '') = @DocType" + (pDocKey == null ? "" : " AND COALESCE(dockey, '') = @DocKey"),
                new { Action = pAction ?? "", DocType = pDocType ?? "", DocKey = pDocKey ?? "" });
        }

        public Task<int> funcDeleteByChannelAsync(string pChannel)
        {
            return funcDeleteByWhereAsync<TaskAction>("channel = @Channel", new { Channel = pChannel ?? "" });
        }

        /// <summary>Deletes the tasks whose DocKey is the key of one of the documents or events (objects with a Chave property).</summary>
        public async Task<int> funcReleaseAsync<T>(IEnumerable<T> pList)
        {
            int varTotal = 0;
            foreach (T varItem in pList ?? Enumerable.Empty<T>())
            {
                object varKey = varItem?.GetType().GetProperty("Chave")?.GetValue(varItem);
                if (clsFunction.IsEmpty(Convert.ToString(varKey))) continue;
                varTotal += await funcDeleteByWhereAsync<TaskAction>("dockey = @DocKey", new { DocKey = Convert.ToString(varKey) });
            }
            return varTotal;
        }
        #endregion
    }
}
