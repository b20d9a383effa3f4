using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Situações pendentes dos documentos (tabela docstatus; chave Filial + Chave + Status).
    /// </summary>
    public class clsDataDocStatus : clsAbsDataDocPart<DocStatus>
    {
        public clsDataDocStatus() : base("chave") { }
        public clsDataDocStatus(intDatabase pclsDatabase) : base("chave", pclsDatabase) { }

        /// <summary>Apaga as situações do documento (da sua filial).</summary>
        public Task<int> funcDeleteByDocAsync(Document pclsDoc)
        {
            if (pclsDoc == null) return Task.FromResult(0);
            return funcDeleteByWhereAsync<DocStatus>("filial = @Filial AND chave = @Chave", new { Filial = pclsDoc.Filial ?? "", Chave = pclsDoc.Chave ?? "" });
        }

        /// <summary>Apaga uma situação do documento.</summary>
        public Task<int> funcDeleteByStatusAsync(string pFilial, string pChave, string pStatus)
        {
            return funcDeleteByWhereAsync<DocStatus>("filial = @Filial AND chave = @Chave AND status = @Status", new { Filial = pFilial ?? "", Chave = pChave ?? "", Status = pStatus ?? "" });
        }

        /// <summary>Apaga as situações da lista do documento; devolve as linhas apagadas.</summary>
        public Task<int> funcDeleteByStatusListAsync(string pFilial, string pChave, IEnumerable<string> pStatusList)
        {
            Dictionary<string, object> varParams = clsDataSqlList.funcParams();
            varParams["Filial"] = pFilial ?? "";
            varParams["Chave"] = pChave ?? "";
            string varIn = clsDataSqlList.funcIn("status", pStatusList, varParams, "s");
            return funcDeleteByWhereAsync<DocStatus>("filial = @Filial AND chave = @Chave AND " + varIn, varParams);
        }
    }
}
