/*
 * Reads plugin rows through the inherited helpers: either one row matched on the plguid column,
 * with a null guid sent as an empty string, or the whole table with no filter.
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
    /// The installed extensions (table plugin).
    /// </summary>
    public class clsDataPlugin : clsAbsEngineer
    {
        public clsDataPlugin() : base() { }
        public clsDataPlugin(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<Plugin> funcGetItemByKeyAsync(string pGuid) { return funcGetItemAsync<Plugin>("plguid = @Guid", new { Guid = pGuid ?? "" }); }
        public Task<List<Plugin>> funcGetListAsync() { return funcGetListAsync<Plugin>(); }
    }
}
