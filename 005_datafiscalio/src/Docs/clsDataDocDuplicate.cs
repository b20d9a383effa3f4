using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Duplicatas dos documentos (tabela docduplicate; chave Chave + nDup).
    /// </summary>
    public class clsDataDocDuplicate : clsAbsDataDocPart<DocDuplicate>
    {
        public clsDataDocDuplicate() : base("chave") { }
        public clsDataDocDuplicate(intDatabase pclsDatabase) : base("chave", pclsDatabase) { }

        /// <summary>A duplicata do documento, ou null.</summary>
        public Task<DocDuplicate> funcGetItemByKeyAsync(string pChave, string pDup)
        {
            return funcGetItemAsync<DocDuplicate>("chave = @Chave AND ndup = @Dup", new { Chave = pChave ?? "", Dup = pDup ?? "" });
        }
    }
}
