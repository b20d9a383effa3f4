using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Ligações entre documentos (tabela doclink; chave DocKey + RefKey).
    /// </summary>
    public class clsDataDocLink : clsAbsDataDocPart<DocLink>
    {
        public clsDataDocLink() : base("dockey") { }
        public clsDataDocLink(intDatabase pclsDatabase) : base("dockey", pclsDatabase) { }

        /// <summary>Os documentos referenciados pelo documento.</summary>
        public Task<List<DocLink>> funcGetListByDocKeyAsync(string pDocKey)
        {
            return funcGetListAsync<DocLink>("dockey = @DocKey", new { DocKey = pDocKey ?? "" });
        }

        /// <summary>Os documentos que referenciam o documento.</summary>
        public Task<List<DocLink>> funcGetListRefKeyAsync(string pRefKey)
        {
            return funcGetListAsync<DocLink>("refkey = @RefKey", new { RefKey = pRefKey ?? "" });
        }
    }
}
