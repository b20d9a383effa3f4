using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Arquivos fiscais importados (tabela docfiscal; chave DocId).
    /// </summary>
    public class clsDataDocFiscal : clsAbsEngineer
    {
        public clsDataDocFiscal() : base() { }
        public clsDataDocFiscal(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Insere o arquivo fiscal, dando-lhe um DocId novo quando vem vazio.</summary>
        public Task<DocFiscal> funcInsertAsync(DocFiscal pclsDocFiscal)
        {
            if (string.IsNullOrEmpty(pclsDocFiscal.DocId)) pclsDocFiscal.DocId = Guid.NewGuid().ToString().ToUpper();
            return funcInsertAsync<DocFiscal>(pclsDocFiscal);
        }

        /// <summary>O arquivo fiscal com a identificação (tipo|CNPJ|finalidade|período), ou null.</summary>
        public Task<DocFiscal> funcGetItemByDocIdntAsync(string pDocIdnt)
        {
            return funcGetItemAsync<DocFiscal>("docidnt = @DocIdnt", new { DocIdnt = pDocIdnt ?? "" });
        }

        /// <summary>Os arquivos fiscais do período (DocDate "yyyy.MM"), até pLimit (0 = todos).</summary>
        public Task<List<DocFiscal>> funcGetListAsync(string pDateStart, string pDateEndOf, long pLimit)
        {
            return funcGetListAsync<DocFiscal>("docdate >= @DateStart AND docdate <= @DateEndOf", funcGetPeriod(pDateStart, pDateEndOf), "", (int)pLimit);
        }

        /// <summary>Quantos arquivos fiscais há no período.</summary>
        public Task<long> funcGetTotalAsync(string pDateStart, string pDateEndOf)
        {
            return funcGetTotalAsync<DocFiscal>("docdate >= @DateStart AND docdate <= @DateEndOf", funcGetPeriod(pDateStart, pDateEndOf));
        }

        /// <summary>Apaga os arquivos fiscais da lista.</summary>
        public Task<int> funcReleaseAsync(List<DocFiscal> pDocFiscalList)
        {
            return funcDeleteByListAsync(pDocFiscalList ?? new List<DocFiscal>());
        }

        /// <summary>Período em "yyyy.MM" (DocDate guarda o mês) a partir de datas "yyyy.MM.dd".</summary>
        private static object funcGetPeriod(string pDateStart, string pDateEndOf)
        {
            string varStart = pDateStart ?? "";
            string varEndOf = pDateEndOf ?? "";
            return new { DateStart = varStart.Length > 7 ? varStart.Substring(0, 7) : varStart, DateEndOf = varEndOf.Length > 7 ? varEndOf.Substring(0, 7) : varEndOf };
        }
    }
}
