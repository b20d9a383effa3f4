using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Achados da auditoria dos arquivos fiscais (tabela docaudit).
    /// </summary>
    public class clsDataDocAudit : clsAbsEngineer
    {
        public clsDataDocAudit() : base() { }
        public clsDataDocAudit(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Apaga os achados do arquivo fiscal.</summary>
        public Task<int> funcDeleteByDocIdAsync(string pDocId)
        {
            return funcDeleteByWhereAsync<DocAudit>("docid = @DocId", new { DocId = pDocId ?? "" });
        }

        /// <summary>Apaga os achados de um registro (DocPart) do arquivo fiscal.</summary>
        public Task<int> funcDeleteByDocIdObjPartAsync(string pDocId, string pDocPart)
        {
            return funcDeleteByWhereAsync<DocAudit>("docid = @DocId AND docpart = @DocPart", new { DocId = pDocId ?? "", DocPart = pDocPart ?? "" });
        }

        /// <summary>Total de achados do arquivo fiscal por tipo (E/W).</summary>
        public async Task<List<DocAuditGroup>> funcGetGroupListByDocAsync(DocFiscal pclsDocFiscal)
        {
            return await funcRunAsync(typeof(DocAudit), db => db.funcQueryAsync<DocAuditGroup>(
                "SELECT statype AS StaType, COUNT(*) AS StTotal FROM docaudit WHERE docid = @DocId GROUP BY statype", new { DocId = pclsDocFiscal?.DocId ?? "" }));
        }

        /// <summary>Quantos achados têm os arquivos fiscais da lista.</summary>
        public async Task<long> funcGetTotalAsync(List<DocFiscal> pDocFiscalList)
        {
            long varTotal = 0;
            foreach (DocFiscal varItem in pDocFiscalList ?? new List<DocFiscal>())
                varTotal += await funcGetTotalAsync<DocAudit>("docid = @DocId", new { DocId = varItem.DocId ?? "" });
            return varTotal;
        }

        /// <summary>Apaga os achados dos arquivos fiscais da lista.</summary>
        public async Task<int> funcReleaseAsync(List<DocFiscal> pDocFiscalList)
        {
            int varTotal = 0;
            foreach (DocFiscal varItem in pDocFiscalList ?? new List<DocFiscal>()) varTotal += await funcDeleteByDocIdAsync(varItem.DocId);
            return varTotal;
        }
    }
}
