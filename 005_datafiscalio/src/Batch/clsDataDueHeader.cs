using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Declarações Únicas de Exportação (tabela dueheader; chave Filial + Num). O JSON e os
    /// arquivos de cada DU-E ficam na tabela docbinary com o nome GuidJsonBin.
    /// </summary>
    public class clsDataDueHeader : clsAbsDataDocPart<DueHeader>
    {
        public clsDataDueHeader() : base("num") { }
        public clsDataDueHeader(intDatabase pclsDatabase) : base("num", pclsDatabase) { }

        /// <summary>A DU-E da filial com o número, ou null.</summary>
        public Task<DueHeader> funcGetItemByKeyAsync(string pFilial, string pNum)
        {
            return funcGetItemAsync<DueHeader>("filial = @Filial AND num = @Num", new { Filial = pFilial ?? "", Num = pNum ?? "" });
        }

        /// <summary>As DU-E com os números (pOrderByDate: da mais recente para a mais antiga).</summary>
        public async Task<List<DueHeader>> funcGetItemByDueNumListAsync(List<string> pNumList, bool pOrderByDate)
        {
            List<DueHeader> varList = await funcGetListByKeyListAsync(pNumList);
            return pOrderByDate ? varList.OrderByDescending(r => r.DataDue ?? "").ToList() : varList;
        }

        /// <summary>As DU-E registradas no período (DataDue "yyyy.MM.dd"), até pLimit (0 = todas).</summary>
        public Task<List<DueHeader>> funcGetListAsync(string pDateStart, string pDateEndOf, long pLimit)
        {
            return funcGetListAsync<DueHeader>("datadue >= @DateStart AND datadue <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = pDateEndOf ?? "" }, "", (int)pLimit);
        }

        /// <summary>Quantas DU-E foram registradas no período.</summary>
        public Task<long> funcGetTotalAsync(string pDateStart, string pDateEndOf)
        {
            return funcGetTotalAsync<DueHeader>("datadue >= @DateStart AND datadue <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = pDateEndOf ?? "" });
        }

        /// <summary>As DU-E do exportador (filial ou CNPJ/CPF exportador) averbadas no período (DataAverb "yyyy.MM.dd").</summary>
        public Task<List<DueHeader>> funcGetListDtAverbAsync(string pIdent, string pDateStart, string pDateEndOf)
        {
            return funcGetListAsync<DueHeader>("(filial = @Ident OR exportaid = @Ident) AND dataaverb >= @DateStart AND dataaverb <= @DateEndOf",
                new { Ident = pIdent ?? "", DateStart = pDateStart ?? "", DateEndOf = pDateEndOf ?? "" }, "num");
        }

        /// <summary>As DU-E da filial não sincronizadas desde a data informada (ou nunca).</summary>
        public Task<List<DueHeader>> funcGetPendListAsync(string pFilial, DateTime pDatePointer)
        {
            return funcGetListAsync<DueHeader>("filial = @Filial AND (dtlastsync IS NULL OR dtlastsync = '' OR dtlastsync < @Pointer)",
                new { Filial = pFilial ?? "", Pointer = pDatePointer.ToString("yyyy-MM-ddTHH:mm:ss") });
        }

        /// <summary>Atualiza a DU-E; sem pUseBuffer grava todas as colunas (ignora o funcSetBuffer anterior).</summary>
        public Task<DueHeader> funcUpdateAsync(DueHeader pclsDueHeader, bool pUseBuffer)
        {
            if (!pUseBuffer) funcSetBuffer(null);
            return funcUpdateAsync<DueHeader>(pclsDueHeader);
        }

        /// <summary>Guarda o JSON da DU-E com o nome GuidJsonBin.</summary>
        public Task<int> funcSetJsonAsync(string pGuidJsonBin, string pContent)
        {
            return new clsDataDocBinary().funcPutAsync(pGuidJsonBin, Encoding.UTF8.GetBytes(pContent ?? ""));
        }

        /// <summary>Guarda um arquivo da DU-E com o nome informado.</summary>
        public Task<int> funcSetStreamAsync(string pGuidBinary, Stream pStream)
        {
            return new clsDataDocBinary().funcPutAsync(pGuidBinary, pStream);
        }

        /// <summary>Apaga as DU-E da lista.</summary>
        public Task<int> funcReleaseAsync(List<DueHeader> pDueHeaderList)
        {
            return funcDeleteByListAsync(pDueHeaderList ?? new List<DueHeader>());
        }
    }
}
