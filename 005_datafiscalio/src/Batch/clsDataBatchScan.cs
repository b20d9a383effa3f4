using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Varreduras por período pedidas à API (tabela batchscan; chave BtsId).
    /// Datas das consultas por período em "yyyy-MM-dd", como as grava a API.
    /// </summary>
    public class clsDataBatchScan : clsAbsEngineer
    {
        /// <summary>Início no período: o fim vale até o último horário do dia ("T99" ordena depois de qualquer hora).</summary>
        private const string _PeriodWhere = "btsbegindate >= @DateStart AND btsbegindate <= @DateEndOf";

        public clsDataBatchScan() : base() { }
        public clsDataBatchScan(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>A varredura, ou null.</summary>
        public Task<BatchScan> funcGetItemByKeyAsync(string pBtsId)
        {
            return funcGetItemAsync<BatchScan>("btsid = @BtsId", new { BtsId = pBtsId ?? "" });
        }

        /// <summary>Todas as varreduras.</summary>
        public Task<List<BatchScan>> funcGetListAsync()
        {
            return funcGetListAsync<BatchScan>("", null);
        }

        /// <summary>Quantas varreduras começam no período.</summary>
        public Task<long> funcGetTotalAsync(string pDateStart, string pDateEndOf)
        {
            return funcGetTotalAsync<BatchScan>(_PeriodWhere, funcGetPeriod(pDateStart, pDateEndOf));
        }

        /// <summary>Apaga as varreduras que começam no período.</summary>
        public Task<int> funcReleaseAsync(string pDateStart, string pDateEndOf)
        {
            return funcDeleteByWhereAsync<BatchScan>(_PeriodWhere, funcGetPeriod(pDateStart, pDateEndOf));
        }

        private static object funcGetPeriod(string pDateStart, string pDateEndOf)
        {
            return new { DateStart = pDateStart ?? "", DateEndOf = (pDateEndOf ?? "") + "T99" };
        }
    }
}
