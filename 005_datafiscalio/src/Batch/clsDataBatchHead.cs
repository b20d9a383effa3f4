using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Lotes de processamento (tabela batchhead; chave BthId).
    /// </summary>
    public class clsDataBatchHead : clsAbsEngineer
    {
        /// <summary>
        /// Quem atende o lote: Fiscal = o servidor da API (BatchHead.ApiServer "X");
        /// NGROK = as tarefas internas do serviço (ApiServer vazio).
        /// </summary>
        public enum enApiServer { Fiscal, NGROK }

        /// <summary>
        /// Como o lote é executado: SYNCHRONOUS = pelos itens do lote (sem BthTasker);
        /// ASYNCHRONOUS = pelas tarefas de um executor (BthTasker preenchido).
        /// </summary>
        public enum enTaskType { SYNCHRONOUS, ASYNCHRONOUS }

        /// <summary>Lote em aberto: nem terminado (FIN...) nem parado (STOPPED).</summary>
        private const string _OpenWhere = "(bthstatus IS NULL OR (bthstatus NOT LIKE 'FIN%' AND bthstatus <> 'STOPPED'))";

        public clsDataBatchHead() : base() { }
        public clsDataBatchHead(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O lote, ou null.</summary>
        public Task<BatchHead> funcGetItemByKeyAsync(string pBthId)
        {
            return funcGetItemAsync<BatchHead>("bthid = @BthId", new { BthId = pBthId ?? "" });
        }

        /// <summary>O lote com o GUID, ou null.</summary>
        public Task<BatchHead> funcGetItemByGuidAsync(string pBthGuid)
        {
            return funcGetItemAsync<BatchHead>("bthguid = @BthGuid", new { BthGuid = pBthGuid ?? "" });
        }

        /// <summary>Os lotes em aberto atendidos pelo servidor informado.</summary>
        public Task<List<BatchHead>> funcGetListOpenAsync(enApiServer pApiServer)
        {
            return funcGetListAsync<BatchHead>(_OpenWhere + " AND " + funcGetApiServerWhere(pApiServer), new { X = "X" });
        }

        /// <summary>Os lotes em aberto executados da forma informada.</summary>
        public Task<List<BatchHead>> funcGetListOpenAsync(enTaskType pTaskType)
        {
            string varWhere = pTaskType == enTaskType.SYNCHRONOUS ? "(bthtasker IS NULL OR bthtasker = '')" : "(bthtasker IS NOT NULL AND bthtasker <> '')";
            return funcGetListAsync<BatchHead>(_OpenWhere + " AND " + varWhere);
        }

        /// <summary>Os lotes terminados com erro (FINERROR) atendidos pelo servidor informado.</summary>
        public Task<List<BatchHead>> funcGetFinishedErrorAsync(enApiServer pApiServer)
        {
            return funcGetListAsync<BatchHead>("bthstatus = @Status AND " + funcGetApiServerWhere(pApiServer), new { Status = "FINERROR", X = "X" });
        }

        /// <summary>Gera o BthId (GUID) quando vem vazio e insere o lote.</summary>
        public Task<BatchHead> funcInsertAsync(BatchHead pclsBatchHead)
        {
            if (string.IsNullOrEmpty(pclsBatchHead.BthId)) pclsBatchHead.BthId = System.Guid.NewGuid().ToString().ToUpper();
            return funcInsertAsync<BatchHead>(pclsBatchHead);
        }

        /// <summary>
        /// Apaga os lotes dos itens informados que já não têm itens, até pLimit lotes
        /// (0 = todos); devolve os lotes apagados.
        /// </summary>
        public async Task<int> funcReleaseAsync(List<BatchItem> pBatchItemList, int pLimit)
        {
            int varTotal = 0;
            clsDataBatchItem varclsDataItem = _clsDatabase == null ? new clsDataBatchItem() : new clsDataBatchItem(_clsDatabase);
            foreach (string varBthId in (pBatchItemList ?? new List<BatchItem>()).Select(r => r.BtiBatch).Where(r => !string.IsNullOrEmpty(r)).Distinct())
            {
                if (pLimit > 0 && varTotal >= pLimit) break;
                if (await varclsDataItem.funcGetTotalByBatchAsync(varBthId) > 0) continue;
                varTotal += await funcDeleteByWhereAsync<BatchHead>("bthid = @BthId", new { BthId = varBthId });
            }
            return varTotal;
        }

        private static string funcGetApiServerWhere(enApiServer pApiServer)
        {
            return pApiServer == enApiServer.Fiscal ? "apiserver = @X" : "(apiserver IS NULL OR apiserver = '')";
        }
    }
}
