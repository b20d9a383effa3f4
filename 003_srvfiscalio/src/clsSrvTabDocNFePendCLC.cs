/*
 * Builds the SQL for the report of documents whose docstatus equals consNFE_COLLECT_PENDENCY. Each
 * condition method concatenates filter fragments from clsSqlFilter, adds the status clause last
 * and trims the trailing " AND ". The total condition applies only filial, state registration and
 * status. The list condition adds key, search term, date, model, direction, emitter, tag,
 * approval, XML, fiscal-entry, manifest and logistic filters. funcGetSqlStrResume gives the
 * SELECT/FROM head for count and sum totals, and funcGetSqlStrSelectAsync assembles the full row
 * query from the list condition.
 */
namespace srv.fiscal.io
{
    using System;
    using System.Data.SqlClient;
    using data.fiscal.io;
    using System.Threading.Tasks;

    public class clsSrvTabDocNFePendCLC : clsSrvAbsTabData, intSqlHandler
    {

        public clsSrvTabDocNFePendCLC()
        {
            // Ties this handler to its report feature identifier in the base class.
            _FeatExtIdent = clsFeatureService.consReportDocNFePendCLC;
        }

        /// <summary>
        /// Narrower than the list condition, so counts computed with it ignore search, date and
        /// other list filters.
        /// </summary>
        public async override Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {

            var varStrCond = string.Empty;

            varStrCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            // The literal ends with " AND " like a joinable fragment; funcClearEnd strips the last
            // " AND " so the WHERE text does not end with a dangling operator.
            varStrCond += "docstatus.Status = '" + clsAbsAnalizer.consNFE_COLLECT_PENDENCY + "' AND ";
            varStrCond = util.fiscal.io.clsFunction.funcClearEnd(varStrCond, " AND ");

            return varStrCond;
        }

        /// <summary>
        /// Fragment order only affects the text; all fragments are joined by AND, so the result
        /// does not depend on it.
        /// </summary>
        public async override Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
           
            var varStrCond = string.Empty;

            varStrCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            varStrCond += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);

            varStrCond += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);

            varStrCond += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);

            varStrCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);

            varStrCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);

            varStrCond += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            varStrCond += "docstatus.Status = '" + clsAbsAnalizer.consNFE_COLLECT_PENDENCY + "' AND ";
            varStrCond = util.fiscal.io.clsFunction.funcClearEnd(varStrCond, " AND ");

            return varStrCond;
        }

        /// <summary>
        /// Returns only the head of an aggregate query (count of keys, sum of valor) with no WHERE
        /// clause. A pFeatType containing "LOCK" joins docstatus on both Filial and Chave; any
        /// other value joins on Chave alone.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType)
        {
            var varStrResult = string.Empty;

            if ( util.fiscal.io.clsFunction.Contains(pFeatType, "LOCK") )
            {
                varStrResult = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                varStrResult += " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                varStrResult += " AND document.Chave  = docstatus.Chave ";
            }
            else
            {
                varStrResult = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                varStrResult += " from document INNER JOIN docstatus ON document.Chave = docstatus.Chave ";
            }
            
            return varStrResult;
        }

        /// <summary>
        /// Example: with no active filters the condition reduces to the status clause, giving
        /// "Select document.* ... WHERE docstatus.Status = '...'" followed by whatever
        /// funcGetDocGroupBySqlAsync returns. This query joins docstatus on Chave only, as the
        /// non-LOCK resume does.
        /// </summary>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            
            var varStrCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            var varStrResult = "Select document.* from document ";
            
            varStrResult += "INNER JOIN DocStatus";
            varStrResult += " ON document.Chave = docstatus.Chave WHERE " + varStrCond;

            varStrResult += await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);

            return varStrResult;
        }
    }
}
