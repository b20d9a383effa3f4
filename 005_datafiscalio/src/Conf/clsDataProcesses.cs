/*
 * Lists every process row with no filter or order; the generic list helper of clsAbsEngineer does
 * the work, against the database that the chosen constructor passes to the base.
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
    /// The processes (table processes).
    /// </summary>
    public class clsDataProcesses : clsAbsEngineer
    {
        public clsDataProcesses() : base() { }
        public clsDataProcesses(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<Processes>> funcGetListAsync() { return funcGetListAsync<Processes>(); }
    }
}
