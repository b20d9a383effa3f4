/*
 * Builds SQL over the document table from a condition made of filial, search term, DtAut, model
 * and Toma/emitter fragments from clsSqlFilter, with a field list the caller can choose. The total
 * and summary builders return string.Empty.
 */
using System;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabDocJump : clsSrvAbsTabData, intSqlHandler
    {
        private string _SqlFields = " * ";

        /// <summary>
        /// new clsSrvTabDocJump() and Activator.CreateInstance bind to the parameterless
        /// constructor, so this one runs only when an argument is passed, and it leaves the
        /// identifier blank.
        /// </summary>
        public clsSrvTabDocJump(string pSqlFields = " * ")
        {
            _FeatExtIdent = string.Empty;
            _SqlFields = pSqlFields;
        }

        /// <summary>
        /// Keeps _SqlFields at " * " and sets the identifier that IsMe matches, the same constant
        /// clsTabDataSqlHandler maps to TabDocJump.
        /// </summary>
        public clsSrvTabDocJump()
        {
            _FeatExtIdent = clsFeatureService.consReportJumpOut;
        }

        public async override Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            return string.Empty;
        }

        public async override Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            string varTempSql = string.Empty;

            varTempSql += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varTempSql += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);

            varTempSql += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);

            //Filtro se a tomadora está presente ou não na Emitente
            varTempSql += clsSqlFilter.funcGetDocsByTomaEmitterSql(pclsDataFilter);

            // Fragments are joined in this fixed order and passed through funcClearEnd with " AND
            // " before the text is placed after WHERE.
            varTempSql = clsFunction.funcClearEnd(varTempSql, " AND ");
            return varTempSql;
        }

        public override string funcGetSqlStrResume(string pFeatType)
        {
            return string.Empty;
        }

        /// <summary>
        /// No group-by is added here, unlike the other select builders; an empty condition adds
        /// no WHERE.
        /// </summary>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            string varFinalSQL = "Select " + _SqlFields + " FROM document ";
            string varclsSqlWhereClause = await funcGetSqlConditionListAsync(pclsDataFilter);
            if (!string.IsNullOrWhiteSpace(varclsSqlWhereClause))
                varFinalSQL += " WHERE " + varclsSqlWhereClause;
            return varFinalSQL;
        }
    }
}
