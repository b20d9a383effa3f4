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

        /// <summary>The link of the branch to the system, or null (read from extsystfilial; the view has no table of its own).</summary>
        public async Task<ExtSystLinkedFilialView> funcGetItemByKeyAsync(string pExtSyst, string pFilial)
        {
            List<ExtSystLinkedFilialView> varList = await funcRunAsync(typeof(ExtSystFilial), db => db.funcQueryAsync<ExtSystLinkedFilialView>(
                "SELECT * FROM extsystfilial WHERE extsyst = @ExtSyst AND filial = @Filial", new { ExtSyst = pExtSyst ?? "", Filial = pFilial ?? "" }));
            return varList.FirstOrDefault();
        }
        public Task<List<ExtSystFilial>> funcGetListByFilialAsync(string pFilial) { return funcGetListAsync<ExtSystFilial>("filial = @Filial", new { Filial = pFilial ?? "" }); }
    }
}
