/*
 * Reads and counts workproc rows through the base class's filtered list and total helpers, passing
 * each argument as a named @ parameter with null turned into an empty string, and updates a row
 * against the copy read before.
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
    /// The service processes (table workproc).
    /// </summary>
    public class clsDataWorkProc : clsAbsEngineer
    {
        public clsDataWorkProc() : base() { }
        public clsDataWorkProc(intDatabase pclsDatabase) : base(pclsDatabase) { }

        public Task<List<WorkProc>> funcGetListByTypeAsync(string pSrvType) { return funcGetListAsync<WorkProc>("srvtype = @SrvType", new { SrvType = pSrvType ?? "" }); }
        /// <summary>
        /// Counts matching rows instead of loading them; any count above zero means the process
        /// exists, so duplicate idents still give true.
        /// </summary>
        public async Task<bool> funcExistAsync(string pIdent) { return await funcGetTotalAsync<WorkProc>("ident = @Ident", new { Ident = pIdent ?? "" }) > 0; }
        public Task<long> funcGetTotalByTypeAsync(string pSrvType) { return funcGetTotalAsync<WorkProc>("srvtype = @SrvType", new { SrvType = pSrvType ?? "" }); }
        /// <summary>The processes of the type on the machine named pServerName (SrvName).</summary>
        public Task<long> funcGetTotalByServerAsync(string pSrvType, string pServerName) { return funcGetTotalAsync<WorkProc>("srvtype = @SrvType AND srvname = @SrvName", new { SrvType = pSrvType ?? "", SrvName = pServerName ?? "" }); }

        /// <summary>Writes only the columns that differ from the process as read (pclsOld).</summary>
        public async Task<WorkProc> funcUpdateAsync(WorkProc pclsWorkProc, WorkProc pclsOld)
        {
            // The old copy sits on the buffer only for the one update call below and is cleared
            // right after it.
            funcSetBuffer(pclsOld);
            await funcUpdateAsync<WorkProc>(pclsWorkProc);
            funcSetBuffer(null);
            // The same instance passed in is returned.
            return pclsWorkProc;
        }
    }
}
