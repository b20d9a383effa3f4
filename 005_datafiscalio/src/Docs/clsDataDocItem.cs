using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Itens dos documentos (tabela docitem; chave Chave + nItem).
    /// </summary>
    public class clsDataDocItem : clsAbsDataDocPart<DocItem>
    {
        public clsDataDocItem() : base("chave") { }
        public clsDataDocItem(intDatabase pclsDatabase) : base("chave", pclsDatabase) { }

        /// <summary>O item do documento, ou null; o número do item é comparado como número ("001" = "0001").</summary>
        public async Task<DocItem> funcGetItemByKeyAsync(string pChave, string pItem)
        {
            return (await funcGetListByChaveAsync(pChave)).FirstOrDefault(r => clsFunction.IsEqualInt(r.nItem, pItem));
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
