/*
 * Builds the SQL for the report of documents whose docstatus equals consNFE_RETURN_NFE_PROPR. Each
 * condition method concatenates clsSqlFilter fragments, adds the status clause last and trims the
 * trailing " AND ". The total condition uses filial, state registration and status only. The list
 * condition adds key, search, date, model, direction, emitter, tag, approval, XML, fiscal-entry,
 * manifest and logistic filters. funcGetSqlStrResume gives the SELECT/FROM head for the count and
 * sum, and funcGetSqlStrSelectAsync combines the list condition with a row query and the group-by
 * text.
 */
namespace srv.fiscal.io
{
    using System;
    using System.Data.SqlClient;
    using data.fiscal.io;
    using System.Threading.Tasks;

    public class clsSrvTabDocRetPropr : clsSrvAbsTabData, intSqlHandler
    {

        public clsSrvTabDocRetPropr()
        {
            // Ties this handler to its report feature identifier in the base class.
            _FeatExtIdent = clsFeatureService.consReportDocRetPropr;
        }

        /// <summary>
        /// Narrower than the list condition, so the totals reflect only filial, state registration
        /// and the status.
        /// </summary>
        public async override Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            
            var varStrCond = string.Empty;

            varStrCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            // funcClearEnd removes this final " AND ", so the condition is valid whether or not
            // earlier fragments added anything.
            varStrCond += "docstatus.Status = '" + clsAbsAnalizer.consNFE_RETURN_NFE_PROPR + "' AND ";
            varStrCond = util.fiscal.io.clsFunction.funcClearEnd(varStrCond, " AND ");
           
            return varStrCond;
        }

        /// <summary>
        /// Same filter set as the list condition of the collect-pendency handler; only the status
        /// value differs.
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

            varStrCond += "docstatus.Status = '" + clsAbsAnalizer.consNFE_RETURN_NFE_PROPR + "' AND ";
            varStrCond = util.fiscal.io.clsFunction.funcClearEnd(varStrCond, " AND ");
            
            return varStrCond;
        }

        /// <summary>
        /// Returns the aggregate head without a WHERE clause; "LOCK" in pFeatType adds Filial to
        /// the docstatus join, and otherwise the join is on Chave alone.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType)
        {
            var varStrResult = string.Empty;
            
            if ( util.fiscal.io.clsFunction.Contains(pFeatType, "LOCK") )
            {
                varStrResult = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                varStrResult += " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                varStrResult += " AND  document.Chave = docstatus.Chave ";
            }
            else
            {
                varStrResult = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                varStrResult += " from document INNER JOIN docstatus ON document.Chave = docstatus.Chave ";
            }
            
            return varStrResult;
        }

        /// <summary>
        /// The row query joins docstatus on Chave only, then appends WHERE with the list condition
        /// and the group-by text from clsSqlFilter.
        /// </summary>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            
            var varStrCond = await funcGetSqlConditionListAsync(pclsDataFilter);

            var varStrResult = " Select document.* from document INNER JOIN docstatus ON ";
            varStrResult += " document.Chave = docstatus.Chave WHERE " + varStrCond;

            varStrResult += await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
           
            return varStrResult;
        }
    }
}
