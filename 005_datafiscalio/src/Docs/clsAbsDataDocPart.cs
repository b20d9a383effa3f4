using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Base das tabelas ligadas a documentos pela chave de acesso (itens, eventos, ligações,
    /// situações...): contar e apagar as linhas de uma lista de documentos, como fazem as
    /// rotinas de liberação de espaço (Storage).
    /// </summary>
    public abstract class clsAbsDataDocPart<T> : clsAbsEngineer
    {
        /// <summary>Coluna da tabela com a chave do documento.</summary>
        private readonly string _DocKeyColumn;
        /// <summary>Chaves por comando (limite de parâmetros do SQLite).</summary>
        private const int _ChunkSize = 500;

        protected clsAbsDataDocPart(string pDocKeyColumn) : base() { _DocKeyColumn = pDocKeyColumn; }
        protected clsAbsDataDocPart(string pDocKeyColumn, intDatabase pclsDatabase) : base(pclsDatabase) { _DocKeyColumn = pDocKeyColumn; }

        private static IEnumerable<List<string>> funcChunks(IEnumerable<string> pKeyList)
        {
            List<string> varList = (pKeyList ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
            for (int i = 0; i < varList.Count; i += _ChunkSize) yield return varList.Skip(i).Take(_ChunkSize).ToList();
        }

        /// <summary>Quantas linhas têm uma das chaves.</summary>
        public async Task<long> funcGetTotalByKeyListAsync(IEnumerable<string> pKeyList)
        {
            long varTotal = 0;
            foreach (List<string> varChunk in funcChunks(pKeyList))
            {
                Dictionary<string, object> varParams = clsDataSqlList.funcParams();
                varTotal += await funcGetTotalAsync<T>(clsDataSqlList.funcIn(_DocKeyColumn, varChunk, varParams), varParams);
            }
            return varTotal;
        }

        /// <summary>As linhas com uma das chaves.</summary>
        public async Task<List<T>> funcGetListByKeyListAsync(IEnumerable<string> pKeyList)
        {
            List<T> varList = new List<T>();
            foreach (List<string> varChunk in funcChunks(pKeyList))
            {
                Dictionary<string, object> varParams = clsDataSqlList.funcParams();
                varList.AddRange(await funcGetListAsync<T>(clsDataSqlList.funcIn(_DocKeyColumn, varChunk, varParams), varParams));
            }
            return varList;
        }

        /// <summary>Apaga as linhas com uma das chaves; devolve as linhas apagadas.</summary>
        public async Task<int> funcDeleteByKeyListAsync(IEnumerable<string> pKeyList)
        {
            int varTotal = 0;
            foreach (List<string> varChunk in funcChunks(pKeyList))
            {
                Dictionary<string, object> varParams = clsDataSqlList.funcParams();
                varTotal += await funcDeleteByWhereAsync<T>(clsDataSqlList.funcIn(_DocKeyColumn, varChunk, varParams), varParams);
            }
            return varTotal;
        }

        /// <summary>Quantas linhas pertencem aos documentos da lista.</summary>
        public Task<long> funcGetTotalAsync(List<Document> pDocList)
        {
            return funcGetTotalByKeyListAsync(pDocList?.Select(r => r.Chave));
        }

        /// <summary>Apaga as linhas dos documentos da lista.</summary>
        public Task<int> funcReleaseAsync(List<Document> pDocList)
        {
            return funcDeleteByKeyListAsync(pDocList?.Select(r => r.Chave));
        }
    }
}
