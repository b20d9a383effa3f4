/*
 * Does for table subprocstep what clsDataSubProcDfe does for subprocdfe: for each run in the list
 * it runs a count or a delete filtered on SubProcId and adds up the results.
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
    /// The rows of process runs in table subprocstep.
    /// </summary>
    public class clsDataSubProcStep : clsAbsEngineer
    {
        public clsDataSubProcStep() : base() { }
        public clsDataSubProcStep(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>How many rows belong to the runs.</summary>
        public async Task<long> funcGetTotalAsync(List<SubProc> pList)
        {
            long varTotal = 0;
            // A null list is treated as empty, so the total is 0; the anonymous object takes its
            // member name SubProcId from the property, and that name fills @SubProcId.
            foreach (SubProc varItem in pList ?? new List<SubProc>()) varTotal += await funcGetTotalAsync<SubProcStep>("subprocid = @SubProcId", new { varItem.SubProcId });
            return varTotal;
        }

        public async Task<int> funcReleaseAsync(List<SubProc> pList)
        {
            int varTotal = 0;
            foreach (SubProc varItem in pList ?? new List<SubProc>()) varTotal += await funcDeleteByWhereAsync<SubProcStep>("subprocid = @SubProcId", new { varItem.SubProcId });
            return varTotal;
        }
    }
}
