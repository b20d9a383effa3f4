using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Itens dos documentos (tabela docitem; chave Chave + nItem).
    /// </summary>
    public class clsDataDocItem : clsAbsDataDocPart<DocItem>
    {
        public clsDataDocItem() : base("chave") { }
        public clsDataDocItem(intDatabase pclsDatabase) : base("chave", pclsDatabase) { }

        /// <summary>O item do documento, ou null.</summary>
        public Task<DocItem> funcGetItemByKeyAsync(string pChave, string pItem)
        {
            return funcGetItemAsync<DocItem>("chave = @Chave AND nitem = @Item", new { Chave = pChave ?? "", Item = pItem ?? "" });
        }

        /// <summary>Os itens do documento, na ordem do número do item.</summary>
        public Task<List<DocItem>> funcGetListByChaveAsync(string pChave)
        {
            return funcGetListAsync<DocItem>("chave = @Chave", new { Chave = pChave ?? "" }, "nitem");
        }

        /// <summary>Quantos itens tem o documento.</summary>
        public Task<long> funcGetTotalByDocKeyAsync(string pChave)
        {
            return funcGetTotalAsync<DocItem>("chave = @Chave", new { Chave = pChave ?? "" });
        }

        /// <summary>Quantos itens do documento, com o número dado, têm a base de ISS dada.</summary>
        public Task<long> funcGetTotalByISSBase(string pChave, string pItem, string pISSBase)
        {
            return funcGetTotalAsync<DocItem>("chave = @Chave AND nitem = @Item AND issqnbase = @Base", new { Chave = pChave ?? "", Item = pItem ?? "", Base = pISSBase ?? "" });
        }

        /// <summary>Apaga os itens do documento.</summary>
        public Task<int> funcDeleteByDocKeyAsync(string pChave)
        {
            return funcDeleteByWhereAsync<DocItem>("chave = @Chave", new { Chave = pChave ?? "" });
        }

        /// <summary>Insere os itens.</summary>
        public Task<int> funcInsertRangeAsync(IEnumerable<DocItem> pList)
        {
            return funcInsertByListAsync(pList);
        }
    }
}
