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
    /// The branches linked to external systems (table extsystfilial).
    /// </summary>
    public class clsDataExtSystFilial : clsAbsEngineer
    {
        public clsDataExtSystFilial() : base() { }
        public clsDataExtSystFilial(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<ExtSystLinkedFilialView> funcGetItemByKeyAsync(string pExtSyst, string pFilial) { return funcGetItemAsync<ExtSystLinkedFilialView>("extsyst = @ExtSyst AND filial = @Filial", new { ExtSyst = pExtSyst ?? "", Filial = pFilial ?? "" }); }
        public Task<List<ExtSystFilial>> funcGetListByFilialAsync(string pFilial) { return funcGetListAsync<ExtSystFilial>("filial = @Filial", new { Filial = pFilial ?? "" }); }
    }
}
