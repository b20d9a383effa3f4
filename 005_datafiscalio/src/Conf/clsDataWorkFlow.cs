/*
 * Reads workflow rows by id or by work type, and gives a workflow's Content text as a new UTF-8
 * memory stream, with no database call for the stream.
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
    /// The workflows (table workflow).
    /// </summary>
    public class clsDataWorkFlow : clsAbsEngineer
    {
        public clsDataWorkFlow() : base() { }
        public clsDataWorkFlow(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>
        /// A null id or work type is sent as an empty string, so the filter compares with ""
        /// instead of NULL.
        /// </summary>
        public Task<WorkFlow> funcGetItemByKeyAsync(string pID) { return funcGetItemAsync<WorkFlow>("id = @ID", new { ID = pID ?? "" }); }
        public Task<WorkFlow> funcGetItemByWorkTypeAsync(string pWorkType) { return funcGetItemAsync<WorkFlow>("worktype = @WorkType", new { WorkType = pWorkType ?? "" }); }

        /// <summary>The XAML of the workflow as a stream, or null when it has none.</summary>
        public Task<MemoryStream> funcGetStreamAsync(WorkFlow pclsWorkFlow)
        {
            // A null workflow or empty Content gives a completed task holding null, so callers
            // must check for null before reading.
            if (pclsWorkFlow == null || clsFunction.IsEmpty(pclsWorkFlow.Content)) return Task.FromResult<MemoryStream>(null);
            // Each call builds a new stream at position 0 over the UTF-8 bytes, and the caller
            // owns it.
            return Task.FromResult(new MemoryStream(Encoding.UTF8.GetBytes(pclsWorkFlow.Content)));
        }
    }
}
