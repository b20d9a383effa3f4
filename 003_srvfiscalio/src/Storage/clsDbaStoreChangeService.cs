/*
 * Estimates and frees the object change and sync records of a day range, and empties each table
 * whose name contains _Old. funcSimulateAsync counts both record sets directly, without sampling,
 * and passes each count to funcCalculate. funcReleaseAsync releases both ranges first and then
 * clears the _Old tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using data.fiscal.io;
using util.fiscal.io;



namespace srv.fiscal.io.Storage
{
	public class clsDbaStoreChangeService : clsAbsDbaStoreService
	{
		public clsDbaStoreChangeService(List<clsAbsEngineer.clsDbaTableRowSizeModel> pTableList)
		{
			this._TableList = pTableList;
		}
		private clsDataObjectChange varclsDataObjectChange = new clsDataObjectChange();
		private clsDataObjectSync varclsDataObjectSync = new clsDataObjectSync();

		public async Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcSimulateAsync(DateTime pDateStart, DateTime pDateEndOf)
		{
			// Dates keep the day (yyyy-MM-dd), unlike the month-level audit service.
			string varDateStart = pDateStart.ToString("yyyy-MM-dd");
			string varDateEndOf = pDateEndOf.ToString("yyyy-MM-dd");

			List<clsAbsEngineer.clsDbaTableRowSizeModel> regTableList = new List<clsAbsEngineer.clsDbaTableRowSizeModel>();;


			long pregTotal = await this.varclsDataObjectChange.funcGetTotalAsync(varDateStart, varDateEndOf);
			regTableList.Add(funcCalculate<ObjectChange>(pregTotal));


			pregTotal = await this.varclsDataObjectSync.funcGetTotalAsync(varDateStart, varDateEndOf);
			regTableList.Add(funcCalculate<ObjectSync>(pregTotal));


			return regTableList;
		}

		public async Task<bool> funcReleaseAsync(DateTime pDateStart, DateTime pDateEndOf)
		{
			string varDateStart = pDateStart.ToString("yyyy-MM-dd");
			string varDateEndOf = pDateEndOf.ToString("yyyy-MM-dd");

			await this.varclsDataObjectChange.funcReleaseAsync(varDateStart, varDateEndOf);
			await this.varclsDataObjectSync.funcReleaseAsync(varDateStart, varDateEndOf);

			// The using block disposes the database object even when a delete rethrows.
			using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
			{
				List<clsAbsEngineer.clsDbaTableItemModel> varDbaItemList = await varclsDatabase.funcGetTablesAsync();

				// Only tables whose names contain "_Old" are kept, and the delete below removes
				// all their rows, not just those in the date range.
				varDbaItemList = varDbaItemList.Where(r => util.fiscal.io.clsFunction.Contains(r.TableName, "_Old", true)).ToList();

				foreach (clsAbsEngineer.clsDbaTableItemModel varclsItem in varDbaItemList)
				{
					try
					{
						string varSql = "delete from " + varclsItem.TableName.ToLower();
    					await varclsDatabase.funcExecuteNonQueryAsync(varSql);
					}
					catch( Exception ex )
					{
						// A failure on one table is swallowed so the remaining tables are still
						// cleared, except when IsAdmin is set: then the exception is rethrown and
						// stops the loop.
						if (util.fiscal.io.clsFunction.IsAdmin)
						{
							throw;
						}
					}
				}
			}

			return true;
		}
	}
}
