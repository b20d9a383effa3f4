/*
 * Counts and deletes the subprocdfe rows of a list of process runs, with one query per run
 * filtered on its SubProcId; a null list is treated as empty and gives zero.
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
    /// The rows of process runs in table subprocdfe.
    /// </summary>
    public class clsDataSubProcDfe : clsAbsEngineer
    {
        public clsDataSubProcDfe() : base() { }
        public clsDataSubProcDfe(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>How many rows belong to the runs.</summary>
        public async Task<long> funcGetTotalAsync(List<SubProc> pList)
        {
            long varTotal = 0;
            // Each run's count is awaited before the next query starts and then added to the
            // total, so runs with 3 rows and 0 rows give 3.
            foreach (SubProc varItem in pList ?? new List<SubProc>()) varTotal += await funcGetTotalAsync<SubProcDfe>("subprocid = @SubProcId", new { varItem.SubProcId });
            return varTotal;
        }

        public async Task<int> funcReleaseAsync(List<SubProc> pList)
        {
            int varTotal = 0;
            foreach (SubProc varItem in pList ?? new List<SubProc>()) varTotal += await funcDeleteByWhereAsync<SubProcDfe>("subprocid = @SubProcId", new { varItem.SubProcId });
            return varTotal;
        }
    }
}
