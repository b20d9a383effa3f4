/*
 * Lists every process step row, with no filter or order, through the list helper inherited from
 * clsAbsEngineer; both constructors only hand the database, if one is given, to the base.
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
    /// The steps of processes (table procstep).
    /// </summary>
    public class clsDataProcStep : clsAbsEngineer
    {
        public clsDataProcStep() : base() { }
        public clsDataProcStep(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<ProcStep>> funcGetListAsync() { return funcGetListAsync<ProcStep>(); }
    }
}
