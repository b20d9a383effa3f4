/*
 * Counts, lists and deletes process run rows by a date range on dtrecord; the count and the list
 * share one filter.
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
    /// The process runs (table subproc).
    /// </summary>
    public class clsDataSubProc : clsAbsEngineer
    {
        public clsDataSubProc() : base() { }
        public clsDataSubProc(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>How many runs were recorded between the dates (yyyy-MM-dd, inclusive).</summary>
        public Task<long> funcGetTotalAsync(string pDateStart, string pDateEndOf) { return funcGetTotalAsync<SubProc>("dtrecord >= @Start AND dtrecord < @End", new { Start = pDateStart ?? "", End = (pDateEndOf ?? "") + "~" }); }
        /// <summary>
        /// The end bound adds "~" to the end date, so a dtrecord that starts with pDateEndOf and
        /// goes on with a time such as "T23:59" still sorts below it when compared as ASCII text;
        /// rows are ordered by dtrecord and pLimit is cast to int.
        /// </summary>
        public Task<List<SubProc>> funcGetListAsync(string pDateStart, string pDateEndOf, long pLimit) { return funcGetListAsync<SubProc>("dtrecord >= @Start AND dtrecord < @End", new { Start = pDateStart ?? "", End = (pDateEndOf ?? "") + "~" }, "dtrecord", (int)pLimit); }
        public Task<int> funcReleaseAsync(List<SubProc> pList) { return funcDeleteByListAsync(pList); }
    }
}
