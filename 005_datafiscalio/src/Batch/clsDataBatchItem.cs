using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Documentos dos lotes (tabela batchitem; chave BtiBatch + BtiDocKey).
    /// </summary>
    public class clsDataBatchItem : clsAbsDataDocPart<BatchItem>
    {
        public clsDataBatchItem() : base("btidockey") { }
        public clsDataBatchItem(intDatabase pclsDatabase) : base("btidockey", pclsDatabase) { }

        /// <summary>O item do lote para o documento, ou null.</summary>
        public Task<BatchItem> funcGetItemByKeyAsync(string pBthId, string pDocKey)
        {
            return funcGetItemAsync<BatchItem>("btibatch = @BthId AND btidockey = @DocKey", new { BthId = pBthId ?? "", DocKey = pDocKey ?? "" });
        }

        /// <summary>Os itens do lote.</summary>
        public Task<List<BatchItem>> funcGetListByBatchAsync(string pBthId)
        {
            return funcGetListAsync<BatchItem>("btibatch = @BthId", new { BthId = pBthId ?? "" }, "btidockey");
        }

        /// <summary>Os itens de lotes dos documentos da lista.</summary>
        public Task<List<BatchItem>> funcGetListAsync(List<Document> pDocList)
        {
            return funcGetListByKeyListAsync(pDocList?.Select(r => r.Chave));
        }

        /// <summary>
        /// Os itens que atendem ao filtro (texto depois de WHERE, já com os valores escapados
        /// pelo chamador), na ordem dada, até pPageSize (0 = todos).
        /// </summary>
        public Task<List<BatchItem>> funcGetByFilterAsync(string pWhere, string pOrderBy, int pPageSize)
        {
            return funcGetListAsync<BatchItem>(pWhere, null, pOrderBy, pPageSize);
        }

        /// <summary>Quantos itens tem o lote.</summary>
        public Task<long> funcGetTotalByBatchAsync(string pBthId)
        {
            return funcGetTotalAsync<BatchItem>("btibatch = @BthId", new { BthId = pBthId ?? "" });
        }

        /// <summary>Os totais dos itens do lote por situação.</summary>
        public async Task<AbsBatchDFe.clsStatus> funcGetTotalAsync(string pBthId)
        {
            List<BatchItem> varList = await funcGetListByBatchAsync(pBthId);
            AbsBatchDFe.clsStatus varStatus = new AbsBatchDFe.clsStatus();
            varStatus.TotGeral = varList.Count;
            varStatus.TotPendt = varList.Count(r => r.IsOpen());
            varStatus.TotRunnr = varList.Count(r => string.Equals(r.BtiStatus, "RUNNING", System.StringComparison.OrdinalIgnoreCase));
            varStatus.TotError = varList.Count(r => string.Equals(r.BtiStatus, "FINERROR", System.StringComparison.OrdinalIgnoreCase) || string.Equals(r.BtiStatus, "PLANERR", System.StringComparison.OrdinalIgnoreCase));
            varStatus.TotRestr = varList.Count(r => string.Equals(r.BtiStatus, "FINRESTR", System.StringComparison.OrdinalIgnoreCase));
            varStatus.TotFinis = varList.Count(r => string.Equals(r.BtiStatus, "FINISHED", System.StringComparison.OrdinalIgnoreCase));
            return varStatus;
        }

        /// <summary>Atualiza cada item da lista.</summary>
        public Task<int> funcUpdateAsync(List<BatchItem> pList)
        {
            return funcUpdateByListAsync(pList);
        }
    }
}
