using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Documentos encontrados nos arquivos fiscais (tabela docfisclink; chave DocFisc + DocKey + DocPart).
    /// </summary>
    public class clsDataDocFiscLink : clsAbsEngineer
    {
        public clsDataDocFiscLink() : base() { }
        public clsDataDocFiscLink(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>
        /// A ligação do documento ao arquivo fiscal num dos registros informados (vazios são
        /// ignorados), ou null.
        /// </summary>
        public Task<DocFiscLink> funcGetItemByDocTypeDocKeyDocPart(DocFiscal pclsFisc, string pDocKey, string pDocPart1, string pDocPart2 = "", string pDocPart3 = "")
        {
            Dictionary<string, object> varParams = clsDataSqlList.funcParams();
            varParams["DocFisc"] = pclsFisc?.DocId ?? "";
            varParams["DocKey"] = pDocKey ?? "";
            string varIn = clsDataSqlList.funcIn("docpart", new[] { pDocPart1, pDocPart2, pDocPart3 }, varParams, "part");
            return funcGetItemAsync<DocFiscLink>("docfisc = @DocFisc AND dockey = @DocKey AND " + varIn, varParams);
        }

        /// <summary>
        /// As ligações do documento, no mesmo registro e situação, em arquivos fiscais da mesma
        /// filial, tipo e período (o próprio arquivo incluído).
        /// </summary>
        public Task<List<DocFiscLink>> funcGetListAsync(DocFiscal pclsFisc, string pDocKey, string pDocPart, string pDocStat)
        {
            return funcGetListAsync<DocFiscLink>("filial = @Filial AND doctype = @DocType AND docdate = @DocDate AND dockey = @DocKey AND docpart = @DocPart AND docstat = @DocStat",
                new { Filial = pclsFisc?.Filial ?? "", DocType = pclsFisc?.DocType ?? "", DocDate = pclsFisc?.DocDate ?? "", DocKey = pDocKey ?? "", DocPart = pDocPart ?? "", DocStat = pDocStat ?? "" });
        }

        /// <summary>Apaga as ligações do arquivo fiscal.</summary>
        public Task<int> funcDeleteAsyncByDocFisc(string pDocFisc)
        {
            return funcDeleteByWhereAsync<DocFiscLink>("docfisc = @DocFisc", new { DocFisc = pDocFisc ?? "" });
        }

        /// <summary>Quantas ligações têm os arquivos fiscais da lista.</summary>
        public async Task<long> funcGetTotalAsync(List<DocFiscal> pDocFiscalList)
        {
            long varTotal = 0;
            foreach (DocFiscal varItem in pDocFiscalList ?? new List<DocFiscal>())
                varTotal += await funcGetTotalAsync<DocFiscLink>("docfisc = @DocFisc", new { DocFisc = varItem.DocId ?? "" });
            return varTotal;
        }

        /// <summary>Apaga as ligações dos arquivos fiscais da lista.</summary>
        public async Task<int> funcReleaseAsync(List<DocFiscal> pDocFiscalList)
        {
            int varTotal = 0;
            foreach (DocFiscal varItem in pDocFiscalList ?? new List<DocFiscal>()) varTotal += await funcDeleteAsyncByDocFisc(varItem.DocId);
            return varTotal;
        }
    }
}
