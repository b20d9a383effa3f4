using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Identifiers of branches in external systems (table filialext).
    /// </summary>
    public class clsDataFilialExt : clsAbsEngineer
    {
        public clsDataFilialExt() : base() { }
        public clsDataFilialExt(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<FilialExt>> funcGetListByFilialAsync(string pFilial, string pExtSyst = "")
        {
            if (clsFunction.IsEmpty(pExtSyst)) return funcGetListAsync<FilialExt>("filial = @Filial", new { Filial = pFilial ?? "" });
            return funcGetListAsync<FilialExt>("filial = @Filial AND extsyst = @ExtSyst", new { Filial = pFilial ?? "", ExtSyst = pExtSyst });
        }

        /// <summary>Inserts the identifier, or updates it when its key is there.</summary>
        public Task<FilialExt> funcSyncAsync(FilialExt pclsExt) { return funcSaveAsync(pclsExt); }
    }
}
