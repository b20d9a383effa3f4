/*
 * Reads and writes the SAT device rows of branches through the helpers inherited from
 * clsAbsEngineer, keyed by branch and serial; null keys are matched as empty strings.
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
    /// The CF-e SAT devices of the branches (table satserial).
    /// </summary>
    public class clsDataSatSerial : clsAbsEngineer
    {
        public clsDataSatSerial() : base() { }
        public clsDataSatSerial(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<SatSerial> funcGetItemByKeyAsync(string pFilial, string pSerial) { return funcGetItemAsync<SatSerial>("filial = @Filial AND serial = @Serial", new { Filial = pFilial ?? "", Serial = pSerial ?? "" }); }

        /// <summary>The devices of the branch (pOnlySelected: only those marked Selected).</summary>
        public Task<List<SatSerial>> funcGetListByFilialAsync(string pFilial, bool pOnlySelected = false)
        {
            // The X value is always passed but is only used when pOnlySelected adds the selected
            // filter; with false, every device of the branch is returned whatever its mark.
            return funcGetListAsync<SatSerial>("filial = @Filial" + (pOnlySelected ? " AND selected = @X" : ""), new { Filial = pFilial ?? "", X = "X" });
        }

        public Task<long> funcGetTotalAsync() { return funcGetTotalAsync<SatSerial>(); }
        public Task<SatSerial> funcUpdateAsync(SatSerial pclsSatSerial, bool pReload = true) { return funcUpdateAsync<SatSerial>(pclsSatSerial); }
    }
}
