/*
 * Lists every row of the filialopen table, with no filter, through the inherited list helper;
 * clsDataFilial joins the same table on its CNPJ to fill FilOpen.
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
    /// The branches open for the installation (table filialopen).
    /// </summary>
    public class clsDataFilialOpen : clsAbsEngineer
    {
        public clsDataFilialOpen() : base() { }
        public clsDataFilialOpen(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<FilialOpen>> funcGetListAsync() { return funcGetListAsync<FilialOpen>(); }
    }
}
