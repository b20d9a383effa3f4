/*
 * Builds the SQL text that lists CTe documents from the document table. funcGetSqlStrSelectAsync
 * calls funcGetSqlConditionListAsync to turn the filter into a WHERE fragment. It adds the WHERE
 * keyword only when that fragment is non-empty, then appends the grouping clause from
 * clsSqlFilter. The total and resume builders return empty strings whatever they are given, so
 * this class supplies only the list query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabDocCTe : clsSrvAbsTabData, intSqlHandler
	{
        /// <summary>
        /// Sets _FeatExtIdent to an empty string, where the status report classes alongside it set
        /// a clsFeatureService constant.
        /// </summary>
        public clsSrvTabDocCTe()
        {
            _FeatExtIdent = string.Empty;
        }

        //Return a string with the condition part of SQL string Ex. (parDoc.Chave = docLink.DocKey)
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Ignores the filter and yields no total condition.
            return string.Empty;
        }

        //Return a string with the condition part of SQL string
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Each clsSqlFilter call below adds one condition taken from the filter, and the texts
            // are chained as a single conjunction. funcClearEnd is then given the " AND "
            // separator to trim from the end.
            string strWhere = string.Empty;
            strWhere += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByCTeOnlySqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // If every filter is unset the fragment ends up empty.
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        // Return a string with the resume total part of SQL string
        public override string funcGetSqlStrResume(string pFeatType)
        {
            // No resume query for any feature type.
            return string.Empty;
        }

        // Return a string with the SQL
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            string strWhere = await funcGetSqlConditionListAsync(pclsDataFilter);
            // The ternary leaves out "WHERE" when no filter applies, which leaves just "Select
            // document.* from document ".
            string strSQL = "Select document.* from document " + (string.IsNullOrEmpty(strWhere) ? string.Empty : "WHERE " + strWhere);
            // The grouping clause is appended last, so it follows the WHERE fragment, or follows
            // the FROM directly when there is no fragment.
            string strGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strSQL += strGroupBy;
            return strSQL;
        }
	}
}
