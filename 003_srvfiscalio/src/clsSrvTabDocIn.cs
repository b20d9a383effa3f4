/*
 * Builds a document list query with a caller-chosen column list and no fixed status or event
 * clause. The totals and resume methods return empty strings. The list condition uses
 * funcGetDocFilterByOwnerInBoundSql and funcGetDocsByTercEmitterSqlAsync where the report handlers
 * use OwnerInOut and Emitter. funcGetSqlStrSelectAsync adds a LEFT JOIN to docfisclink only when
 * the docfisclink filter returns text, and writes WHERE only when it has something to put after
 * it.
 */
namespace srv.fiscal.io
{
    using data.fiscal.io;
    using data.fiscal.io;
    using System;
    using System.Threading.Tasks;
    using util.fiscal.io;

    /// <summary>
    /// clsSrvTabDocIn
    /// </summary>
    public class clsSrvTabDocIn : clsSrvAbsTabData, intSqlHandler
    {
        /// <summary>
        /// Inserted verbatim between Select and FROM. The default ' * ' returns every document
        /// column, and a caller can pass a narrower column list through the constructor.
        /// </summary>
        private String _SqlFields = " * ";
        /// <summary>
        /// _FeatExtIdent is set to empty here, while the report handlers set a clsFeatureService
        /// constant.
        /// </summary>
        public clsSrvTabDocIn(String pSqlFields = " * ") { _FeatExtIdent = string.Empty; _SqlFields = pSqlFields; }

        /// <summary>
        /// Make a SQL condition to return the count and sum of the total values of the table document
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Returns an empty condition, so this handler adds no totals filter.
            return string.Empty;
        }

        /// <summary>
        /// Make a SQL query to return list
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        /// <returns>String SQL condition</returns>
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // No closing clause is appended here. When every fragment is empty the result is
            // empty, and funcGetSqlStrSelectAsync checks for that case.
            String strSqlCond = string.Empty;

            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByOwnerInBoundSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocsByTercEmitterSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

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
            // Returns an empty resume text for every feature type.
            return string.Empty;
        }

        /// <summary>
        /// Make a SQL query SELECT
        /// </summary>
        /// <param name="pclsDataFilter">Potential Filter User</param>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            String varFinalSQL = "Select " + this._SqlFields + " FROM document ";

            var strCondList = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Computed apart from the list condition, because its presence decides whether the
            // docfisclink join is added below.
            var varDocEntradasSql = clsSqlFilter.funcGetDocFilterByDocFiscLinkSql(pclsDataFilter);

            if (clsFunction.IsEmpty(varDocEntradasSql))
            {
                // With no link filter, WHERE is written only when the condition has text. An
                // unfiltered call yields "Select  *  FROM document " followed by the group-by
                // text.
                if (!clsFunction.IsEmpty(strCondList))
                    varFinalSQL += " WHERE " + strCondList;
            }// Fim do IsNullOrEmp

            else
            {
                // LEFT JOIN keeps documents that have no docfisclink row. They are removed only if
                // the link filter text excludes them.
                varFinalSQL += " LEFT JOIN docfisclink ";

                varFinalSQL += " ON ( document.chave = docfisclink.docKey ";
                varFinalSQL += " and document.filial = docfisclink.filial ) ";

                // The link fragment comes first and the combined text is trimmed again. If
                // strCondList is empty and that fragment ends in ' AND ', the separator is
                // removed.
                varFinalSQL += " WHERE " + clsFunction.funcClearEnd(varDocEntradasSql + strCondList, " AND ");
            }// Fim doIfElse

            // The group-by text is appended after either branch, so it follows the WHERE body when
            // there is one and the FROM or join text when there is not.
            var strGroupBySql = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            varFinalSQL += strGroupBySql;

            return varFinalSQL;
        }

    }// Final class clsSrvTabDocIn
}
