/*
 * Reads external system rows through the helpers inherited from clsAbsEngineer: either one row by
 * its id, with a null id matched as an empty string, or every row of the table with no filter.
 */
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
    /// The external systems (table extsyst).
    /// </summary>
    public class clsDataExtSyst : clsAbsEngineer
    {
        public clsDataExtSyst() : base() { }
        public clsDataExtSyst(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<ExtSyst> funcGetItemByKeyAsync(string pID) { return funcGetItemAsync<ExtSyst>("id = @ID", new { ID = pID ?? "" }); }
        public Task<List<ExtSyst>> funcGetListAsync() { return funcGetListAsync<ExtSyst>(); }
    }
}
