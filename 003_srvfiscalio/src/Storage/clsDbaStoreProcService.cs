/*
 * Sizes and deletes SubProc data for a date range: SubProc rows are selected by the dates
 * formatted as yyyy-MM-dd, and their SubProcDfe and SubProcStep rows are reached only through the
 * selected list. The three data-access objects are fields shared by both methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace srv.fiscal.io.Storage
{
    public class clsDbaStoreProcService : clsAbsDbaStoreService
    {
        private data.fiscal.io.clsDataSubProc varclsDataSubProc = new data.fiscal.io.clsDataSubProc();
        private data.fiscal.io.clsDataSubProcDfe varclsDataSubProcDFe = new data.fiscal.io.clsDataSubProcDfe();
        private data.fiscal.io.clsDataSubProcStep varclsDataSubProcStep = new data.fiscal.io.clsDataSubProcStep();

        public clsDbaStoreProcService(List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel> pTableList) { _TableList = pTableList; }

        public async Task<List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel>> funcSimulateAsync(DateTime pDateStart, DateTime pDateEndOf)
        {
            string varDateStart = pDateStart.ToString("yyyy-MM-dd");
            string varDateEndOf = pDateEndOf.ToString("yyyy-MM-dd");

            int varQueryLimit = await data.fiscal.io.clsDataGeral.funcGetQueryLimitAsync();

            List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel> varret = new List<data.fiscal.io.clsAbsEngineer.clsDbaTableRowSizeModel>();

            long varDataSubProcTotal = await varclsDataSubProc.funcGetTotalAsync(varDateStart, varDateEndOf);
            varret.Add(funcCalculate<data.fiscal.io.SubProc>(varDataSubProcTotal));

            // A zero total would make the sample size zero and the divisions below fail, so both
            // dependent tables get zero-row entries and the result keeps three entries in the same
            // order.
            if (varDataSubProcTotal <= 0)
            {
                varret.Add(funcCalculate<data.fiscal.io.SubProcDfe>(0));
                varret.Add(funcCalculate<data.fiscal.io.SubProcStep>(0));

                return varret;
            }

            // The sample is the smaller of the total and the query limit; counts for the sample
            // are scaled by total/sample, e.g. 400 steps over a sample of 100 out of 250
            // sub-processes gives 400 * 250 / 100 = 1,000, with integer division truncating any
            // fraction.
            long varQueryTotal = (varDataSubProcTotal < varQueryLimit ? varDataSubProcTotal : varQueryLimit);

            List<data.fiscal.io.SubProc> varSubProcList = await varclsDataSubProc.funcGetListAsync(varDateStart, varDateEndOf, varQueryTotal);

            long varDataSubProcDfeTotal = await varclsDataSubProcDFe.funcGetTotalAsync(varSubProcList);
            long varDataSubProcDfeSimulateTotal = (varDataSubProcDfeTotal * varDataSubProcTotal) / varQueryTotal;
            varret.Add(funcCalculate<data.fiscal.io.SubProcDfe>(varDataSubProcDfeSimulateTotal));

            long varDataSubProcStepTotal = await varclsDataSubProcStep.funcGetTotalAsync(varSubProcList);
            long varDataSubProcStepSimulateTotal = (varDataSubProcStepTotal * varDataSubProcTotal) / varQueryTotal;
            varret.Add(funcCalculate<data.fiscal.io.SubProcStep>(varDataSubProcStepSimulateTotal));

            return varret;
        }

        public async Task<bool> funcReleaseAsync(DateTime pDateStart, DateTime pDateEndOf)
        {
            string varDateStart = pDateStart.ToString("yyyy-MM-dd");
            string varDateEndOf = pDateEndOf.ToString("yyyy-MM-dd");

            int varQueryLimit = await data.fiscal.io.clsDataGeral.funcGetQueryLimitAsync();

            bool varExitLoop = false;
            // Batches repeat until a fetch returns nothing, so each pass must remove the fetched
            // SubProc rows from the range the query matches.
            while (!varExitLoop)
            {
                List<data.fiscal.io.SubProc> varSubProcList = await varclsDataSubProc.funcGetListAsync(varDateStart, varDateEndOf, varQueryLimit);
                if (varSubProcList.Count <= 0)
                {
                    varExitLoop = true;

                    break;
                }

                // Dependent Dfe and step rows are released before the SubProc rows they belong to.
                await varclsDataSubProcDFe.funcReleaseAsync(varSubProcList);
                await varclsDataSubProcStep.funcReleaseAsync(varSubProcList);

                await varclsDataSubProc.funcReleaseAsync(varSubProcList);
            }

            return true;
        }
    }
}
