/*
 * Sizes and deletes data stored for a date range, starting from DueHeader rows selected by the
 * dates formatted as yyyy.MM.dd. The dependent DueLink, DueItem, DueItemRem, LpcoDueLink,
 * LpcoHeader and DocBinary data is reached only through the selected headers or through lists read
 * from them. The data-access objects are fields shared by both methods, and the constructor stores
 * the row-size list in the inherited _TableList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace srv.fiscal.io.Storage
{
    public class clsDbaStoreComexService : clsAbsDbaStoreService
    {
        /// <summary>
        /// One data-access object per table, created with the service and reused by every call of
        /// both methods.
        /// </summary>
        private data.fiscal.io.clsDataDueHeader varclsDataDueHeader = new data.fiscal.io.clsDataDueHeader();
        private data.fiscal.io.clsDataDueLink varclsDataDueLink = new data.fiscal.io.clsDataDueLink();
        private data.fiscal.io.clsDataDueItem varclsDataDueItem = new data.fiscal.io.clsDataDueItem();
        private data.fiscal.io.clsDataDueItemRem varclsDataDueItemRem = new data.fiscal.io.clsDataDueItemRem();

        private data.fiscal.io.clsDataLpcoDueLink varclsDataLpcoDueLink = new data.fiscal.io.clsDataLpcoDueLink();
        private data.fiscal.io.clsDataLpcoHeader varclsDataLpcoHeader = new data.fiscal.io.clsDataLpcoHeader();

        private data.fiscal.io.clsDataDocBinary varclsDataDocBinary = new data.fiscal.io.clsDataDocBinary();

        public clsDbaStoreComexService(List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel> pTableList) { _TableList = pTableList; }

        public async Task<List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel>> funcSimulateAsync(DateTime pDateStart, DateTime pDateEndOf)
        {
            string varDateStart = pDateStart.ToString("yyyy.MM.dd");
            string varDateEndOf = pDateEndOf.ToString("yyyy.MM.dd");

            List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel> varret = new List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel>();

            // The limit caps only the header sample; the header total is counted over the whole
            // range.
            int varQueryLimit = await data.fiscal.io.clsDataGeral.funcGetQueryLimitAsync();
            long varDataDueHeaderTotal = await varclsDataDueHeader.funcGetTotalAsync(varDateStart, varDateEndOf);

            varret.Add(funcCalculate<data.fiscal.io.DueHeader>(varDataDueHeaderTotal));
            // With no headers the sample size would be zero and the scaling divisions below would
            // divide by zero, so every dependent table gets a zero-row entry instead, keeping the
            // same six entries in the same order as the full path.
            if (varDataDueHeaderTotal <= 0)
            {
                varret.Add(funcCalculate<data.fiscal.io.DueLink>(0));
                varret.Add(funcCalculate<data.fiscal.io.DueItem>(0));
                varret.Add(funcCalculate<data.fiscal.io.DueItemRem>(0));

                varret.Add(funcCalculate<data.fiscal.io.LpcoDueLink>(0));
                varret.Add(funcCalculate<data.fiscal.io.LpcoHeader>(0));

                return varret;
            }

            // The sample is the smaller of the total and the limit, e.g. 10,000 headers with a
            // limit of 1,000 gives a sample of 1,000.
            long varQueryTotal = (varDataDueHeaderTotal < varQueryLimit ? varDataDueHeaderTotal : varQueryLimit);

            List<data.fiscal.io.DueHeader> varDueHeaderList = await varclsDataDueHeader.funcGetListAsync(varDateStart, varDateEndOf, varQueryTotal);

            long varDataDueLinkTotal = await varclsDataDueLink.funcGetTotalAsync(varDueHeaderList);
            // Child rows counted for the sample are scaled by total/sample, multiplying first so
            // integer division truncates only once, e.g. 3,500 links for 1,000 sampled headers out
            // of 10,000 gives 3,500 * 10,000 / 1,000 = 35,000.
            long varDataDueLinkSimulateTotal = (varDataDueLinkTotal * varDataDueHeaderTotal) / varQueryTotal;
            varret.Add(funcCalculate<data.fiscal.io.DueLink>(varDataDueLinkSimulateTotal));

            long varDataDueItemTotal = await varclsDataDueItem.funcGetTotalAsync(varDueHeaderList);
            long varDataDueItemSimulateTotal = (varDataDueItemTotal * varDataDueHeaderTotal) / varQueryTotal;
            varret.Add(funcCalculate<data.fiscal.io.DueItem>(varDataDueItemSimulateTotal));

            long varDataDueItemRemTotal = await varclsDataDueItemRem.funcGetTotalAsync(varDueHeaderList);
            long varDataDueItemRemSimulateTotal = (varDataDueItemRemTotal * varDataDueHeaderTotal) / varQueryTotal;
            varret.Add(funcCalculate<data.fiscal.io.DueItemRem>(varDataDueItemRemSimulateTotal));

            long varDataLpcoDueLinkTotal = await varclsDataLpcoDueLink.funcGetTotalAsync(varDueHeaderList);
            long varDataLpcoDueLinkSimulateTotal = (varDataLpcoDueLinkTotal * varDataDueHeaderTotal) / varQueryTotal;
            varret.Add(funcCalculate<data.fiscal.io.LpcoDueLink>(varDataLpcoDueLinkSimulateTotal));

            List<data.fiscal.io.LpcoDueLink> varLpcoList = await varclsDataLpcoDueLink.funcGetListAsync(varDueHeaderList);
            // Several links can share an LPCO number, so headers are counted as distinct LpcoNum
            // values: links A, A, B count as 2.
            long varDataLpcoHeaderTotal = varLpcoList.Select(r => r.LpcoNum).Distinct().Count();
            long varDataDueLpcoHeaderSimulateTotal = (varDataLpcoHeaderTotal * varDataDueHeaderTotal) / varQueryTotal;          
            varret.Add(funcCalculate<data.fiscal.io.LpcoHeader>(varDataDueLpcoHeaderSimulateTotal));

            return varret;
        }

        public async Task<bool> funcReleaseAsync(DateTime pDateStart, DateTime pDateEndOf)
        {
            string varDateStart = pDateStart.ToString("yyyy.MM.dd");
            string varDateEndOf = pDateEndOf.ToString("yyyy.MM.dd");

            int varQueryLimit = await data.fiscal.io.clsDataGeral.funcGetQueryLimitAsync();

            bool varExitLoop = false;
            // Each pass fetches up to the limit of headers; the loop ends only when a fetch
            // returns none, so each pass must remove the fetched headers from what that query
            // matches.
            while (!varExitLoop)
            {
                List<data.fiscal.io.DueHeader> varDueHeaderList = await varclsDataDueHeader.funcGetListAsync(varDateStart, varDateEndOf, varQueryLimit);
                if (varDueHeaderList.Count <= 0)
                {
                    varExitLoop = true;

                    break;
                }

                // Links are read before anything is released, since their binary documents are
                // released from this list.
                List<data.fiscal.io.DueLink> varDueLinkList = await varclsDataDueLink.funcGetListAsync(varDueHeaderList, 0);

                await varclsDataDocBinary.funcReleaseDueLinkAsync(varDueLinkList, varQueryLimit);

                await varclsDataDueItem.funcReleaseAsync(varDueHeaderList);

                await varclsDataDueItemRem.funcReleaseAsync(varDueHeaderList);

                // LPCO links are read before their release so the LPCO headers they point to can
                // still be released afterwards.
                List<data.fiscal.io.LpcoDueLink> varLpcoList = await varclsDataLpcoDueLink.funcGetListAsync(varDueHeaderList);

                await varclsDataLpcoDueLink.funcReleaseAsync(varDueHeaderList);

                await varclsDataDocBinary.funcReleaseDueHeaderAsync(varDueHeaderList);

                await varclsDataLpcoHeader.funcReleaseAsync(varLpcoList, varQueryLimit);

                // Headers go last, after every dependent row has been released through them.
                await varclsDataDueHeader.funcReleaseAsync(varDueHeaderList);
            }

            // Reached only when no headers remain; an exception from any awaited call leaves the
            // method without a result.
            return true;
        }
    }
}
