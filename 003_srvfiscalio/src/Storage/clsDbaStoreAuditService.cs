/*
 * Estimates and frees the storage used by the fiscal documents of a month range and by their
 * audit, link and binary-audit rows. funcSimulateAsync counts DocFiscal rows directly,
 * extrapolates audit and link counts from a sample of documents, and hands each count to
 * funcCalculate. funcReleaseAsync removes the same data batch by batch, dependents first and
 * documents last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io.Storage
{
	public class clsDbaStoreAuditService : clsAbsDbaStoreService
	{
		private clsDataDocFiscal varclsDataDocFiscal = new clsDataDocFiscal();
		private clsDataDocAudit varclsDataDocAudit = new clsDataDocAudit();
		private clsDataDocFiscLink varclsDataDocFiscLink = new clsDataDocFiscLink();
		private clsDataDocBinary varclsDataDocBinary = new clsDataDocBinary();

		public clsDbaStoreAuditService(List<clsAbsEngineer.clsDbaTableRowSizeModel> pTableList)
		{
			this._TableList = pTableList;
		}

		public async Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcSimulateAsync(DateTime pDateStart, DateTime pDateEndOf)
		{
			// Dates become year.month strings, so days are ignored and the range covers whole
			// months.
			string varDateStart = pDateStart.ToString("yyyy.MM");
			string varDateEndOf = pDateEndOf.ToString("yyyy.MM");

			List<clsAbsEngineer.clsDbaTableRowSizeModel> regTableList = new List<clsAbsEngineer.clsDbaTableRowSizeModel>();;

			int varQueryLimit = await clsDataGeral.funcGetQueryLimitAsync();

			long pregTotal = await this.varclsDataDocFiscal.funcGetTotalAsync(varDateStart, varDateEndOf);

			clsAbsEngineer.clsDbaTableRowSizeModel regClsDbaTableRowSizeModel = null;

			regClsDbaTableRowSizeModel = funcCalculate<DocFiscal>(pregTotal);

			regTableList.Add(regClsDbaTableRowSizeModel);

			// With no documents, only the DocFiscal entry and a zero DocFiscLink entry are
			// returned, with no DocAudit entry; returning here also avoids dividing by a zero
			// sample size.
			if (pregTotal <= 0)
			{
				regTableList.Add(funcCalculate<DocFiscLink>(0));

				return regTableList;
			}


			// The sample is the smaller of the total and the query limit; for example, 10000
			// documents with a limit of 500 give a sample of 500.
			long pregSampleLimit = pregTotal < varQueryLimit ? pregTotal : varQueryLimit;


			var varDocFiscalList = await this.varclsDataDocFiscal.funcGetListAsync(varDateStart, varDateEndOf, pregSampleLimit);

			long pregSampleLimitAux = (await this.varclsDataDocAudit.funcGetTotalAsync(varDocFiscalList));
			// Sample counts are scaled to all documents: 1200 audit rows for 500 sampled documents
			// out of 10000 give 1200 * 10000 / 500 = 24000. Multiplying first keeps integer
			// division from losing the fraction early, and the division needs a positive query
			// limit.
			long pregTotalAux = pregSampleLimitAux * pregTotal / pregSampleLimit;
			
			regClsDbaTableRowSizeModel = funcCalculate<DocAudit>(pregTotalAux);
			regTableList.Add(regClsDbaTableRowSizeModel);


			// The link table is estimated the same way from the same sample.
			pregSampleLimitAux = (await this.varclsDataDocFiscLink.funcGetTotalAsync(varDocFiscalList));
			pregTotalAux = pregSampleLimitAux * pregTotal / pregSampleLimit;
			
			regClsDbaTableRowSizeModel = funcCalculate<DocFiscLink>(pregTotalAux);
			regTableList.Add(regClsDbaTableRowSizeModel);

			return regTableList;
		}

		public async Task<bool> funcReleaseAsync(DateTime pDateStart, DateTime pDateEndOf)
		{
			string varDateStart = pDateStart.ToString("yyyy.MM");
			string varDateEndOf = pDateEndOf.ToString("yyyy.MM");

			int varQueryLimit = await clsDataGeral.funcGetQueryLimitAsync();

			bool varExitLoop = false;
			// Each pass takes up to the query limit of documents, and the loop ends only on an
			// empty batch, so it relies on the release calls removing each batch from what
			// funcGetListAsync returns.
			while (!varExitLoop)
			{
				List<DocFiscal> varDocFiscalList = await this.varclsDataDocFiscal.funcGetListAsync(varDateStart, varDateEndOf, varQueryLimit);
				
				if (varDocFiscalList.Count <= 0)
				{
					varExitLoop = true;
					break;
				}

					
    			// Rows tied to the documents are released before the DocFiscal rows themselves.
    			await this.varclsDataDocAudit.funcReleaseAsync(varDocFiscalList);
    			await this.varclsDataDocFiscLink.funcReleaseAsync(varDocFiscalList);
    			await this.varclsDataDocBinary.funcReleaseAuditAsync(varDocFiscalList);
					
    			await this.varclsDataDocFiscal.funcReleaseAsync(varDocFiscalList);
			}

			// Returns true whenever no exception escapes; failures in the data calls propagate to
			// the caller.
			return true;
		}
	}
}
