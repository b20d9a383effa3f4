namespace srv.fiscal.io
{
    using data.fiscal.io;
    using data.fiscal.io;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using util.fiscal.io;

    /// <summary>
    /// clsSrvTabDocNFe
    /// </summary>
    public class clsSrvTabDocNFe : clsSrvAbsTabData, intSqlHandler
    {
        private String _SqlFields = " * ";
        /// <summary>
        /// No feature identifier is set for this report. pSqlFields is stored but is never used by
        /// funcGetSqlStrSelectAsync in this class.
        /// </summary>
        public clsSrvTabDocNFe(String pSqlFields = " * ") { _FeatExtIdent = string.Empty; _SqlFields = pSqlFields; }

        /// <summary>
        /// Make a SQL condition to return the count and sum of the total values of the table document
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // This report has no totals query, so it returns an empty condition.
            return string.Empty;
        }

        /// <summary>
        /// Make a SQL query to return list
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        /// <returns>String SQL condition</returns>
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            String strSqlCond = string.Empty;

            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            // This report applies its own model restriction in place of the general model filter
            // that the other reports use.
            strSqlCond += await clsSqlFilter.funcGetDocFilterByNFeNFCeCFeSatOnlySqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // There is no fixed condition here, so if every filter comes back empty the result is
            // empty too, and the query ends in a bare WHERE.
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
            // This report has no totals query, so it returns an empty complement.
            return string.Empty;
        }

        /// <summary>
        /// Make a SQL query SELECT
        /// </summary>
        /// <param name="pclsDataFilter">Potential Filter User</param>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            String strCondList = await funcGetSqlConditionListAsync(pclsDataFilter);

            // Only the document table is queried, so every filter fragment must refer only to
            // document columns.
            String strFinalSQL = "Select document.* from document WHERE " + strCondList;

            var strGroupBySql = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strFinalSQL += strGroupBySql;

            return strFinalSQL;
        }

    }// Final class clsSrvTabDocNFe
}
