using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Parceiros (tabela partner; chave ID = CNPJ/CPF).
    /// </summary>
    public class clsDataPartner : clsAbsEngineer
    {
        public clsDataPartner() : base() { }
        public clsDataPartner(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O parceiro com o CNPJ/CPF, ou null.</summary>
        public Task<Partner> funcGetItemByKeyAsync(string pID)
        {
            return funcGetItemAsync<Partner>("id = @ID", new { ID = pID ?? "" });
        }

        /// <summary>Os parceiros cujo CNPJ começa pela raiz (8 dígitos) informada.</summary>
        public Task<List<Partner>> funcGetItemByRootAsync(string pRoot)
        {
            return funcGetListAsync<Partner>("id LIKE @Root", new { Root = (pRoot ?? "") + "%" });
        }
    }

    /// <summary>
    /// Parceiros das filiais (tabela partnerfilial; chave Filial + Partner).
    /// funcInsertAsync vem da base.
    /// </summary>
    public class clsDataPartnerFilial : clsAbsEngineer
    {
        public clsDataPartnerFilial() : base() { }
        public clsDataPartnerFilial(intDatabase pclsDatabase) : base(pclsDatabase) { }
    }
}
