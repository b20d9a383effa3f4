/*
 * Builds SQL for a document report limited to two docstatus values,
 * clsAbsAnalizer.consCTE_WITH_NFE_MODELA1 and consCTE_NFE_MODFRETE_ERR. Unlike the handlers that
 * match on event.tpEvento, both the totals condition and the list condition test docstatus.Status.
 * Every query text it returns joins document to docstatus rather than to event.
 * funcGetSqlStrSelectAsync builds the list condition, selects document.* together with
 * docstatus.Reason, and appends the group-by text from clsSqlFilter.
 */
namespace srv.fiscal.io {
    using data.fiscal.io;

    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using util.fiscal.io;
    using data.fiscal.io;

    /// <summary>
    /// clsSrvTabDocCTeError
    /// </summary>
    public class clsSrvTabDocCTeError : clsSrvAbsTabData, intSqlHandler
    {

        /// <summary>
        /// Stores consReportDocCTeError in the inherited _FeatExtIdent, which is the only state
        /// this class sets.
        /// </summary>
        public clsSrvTabDocCTeError() { _FeatExtIdent = clsFeatureService.consReportDocCTeError; }

        /// <summary>
        /// Make a SQL condition to return the count and sum of the total values of the table document
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            String strSqlCond = string.Empty;

            // Only the Filial and InscEst filters come before the status test in the totals
            // condition.
            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            // The IN list is assembled across two statements, with each constant wrapped in single
            // quotes. The result has the shape docstatus.Status IN ( '<first>', '<second>' ) AND.
            strSqlCond += "docstatus.Status IN ( '" + clsAbsAnalizer.consCTE_WITH_NFE_MODELA1;
            strSqlCond += "', '" + clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR + "' ) AND ";

            // Strips the trailing ' AND ' left by the IN clause, so the body ends at the closing
            // parenthesis.
            strSqlCond = clsFunction.funcClearEnd(strSqlCond, " AND ");

            return strSqlCond;
        }

        /// <summary>
        /// Make a SQL query to return list
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        /// <returns>String SQL condition</returns>
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            String strSqlCond = string.Empty;

            // List filters are appended in a fixed order before the status test. Each awaited call
            // completes before the next one starts.
            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);

            strSqlCond += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // This is the same IN test as in the totals condition, only without a space after the
            // comma. Because it is always appended, the WHERE written by funcGetSqlStrSelectAsync
            // never has an empty body.
            strSqlCond += "docstatus.Status IN ( '" + clsAbsAnalizer.consCTE_WITH_NFE_MODELA1;
            strSqlCond += "','" + clsAbsAnalizer.consCTE_NFE_MODFRETE_ERR + "' ) AND ";

            strSqlCond = clsFunction.funcClearEnd(strSqlCond, " AND ");

            return strSqlCond;
        }

        /// <summary>
        /// Make a SQL query of the complement
        /// </summary>
        /// <param name="pFeatType">feature type</param>
        /// <returns>string</returns>
        public override string funcGetSqlStrResume(String pFeatType)
        {
            String strSqlStrRes = string.Empty;

            // With LOCK in the feature type, the join also matches Filial. Otherwise it matches on
            // Chave only, so a document can pair with docstatus rows that share its Chave under
            // any Filial.
            if (clsFunction.Contains(pFeatType, "LOCK"))
            {
                strSqlStrRes = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";

                strSqlStrRes += " FROM document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                strSqlStrRes += " AND document.Chave = docstatus.Chave ";
            }
            else
            {
                strSqlStrRes = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                strSqlStrRes += " FROM document INNER JOIN docstatus ON document.Chave = docstatus.Chave ";
            }// Fim do if pFeatType.Contains("LOCK")

            return strSqlStrRes;
        }

        /// <summary>
        /// Make a SQL query SELECT
        /// </summary>
        /// <param name="pclsDataFilter">Potential Filter User</param>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            String strCondList = await funcGetSqlConditionListAsync(pclsDataFilter);
            // docstatus.Reason is selected next to document.*, so each listed row carries the
            // Reason stored with its status.
            String strFinalSQL = "Select document.*, docstatus.Reason from document INNER JOIN docstatus ";
            strFinalSQL += "ON document.Chave = docstatus.Chave WHERE " + strCondList;

            // The group-by text from clsSqlFilter is appended last, after the status-limited WHERE
            // body.
            var strGroupBySql = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strFinalSQL += strGroupBySql;

            return strFinalSQL;
        }

    }// Final class clsSrvTabDocCTeError
}
