/*
 * Builds SQL over the dueheader table. The condition is made of the DueHeader filial, search term
 * and DtAut fragments from clsSqlFilter, the field list can be chosen by the caller, and group-by
 * text comes from funcDueHeaderDocGroupBySqlAsync. The total and summary builders return
 * string.Empty.
 */
using System;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabExpDueControl : clsSrvAbsTabData, intSqlHandler
    {
        private string _SqlFields = " * ";

        #region Constructors

        /// <summary>
        /// Only constructor. The field list is placed verbatim between Select and FROM; the default
        /// " * " gives "Select  *  FROM dueheader ".
        /// </summary>
        public clsSrvTabExpDueControl(string pSqlFields = " * ")
        {
            _FeatExtIdent = string.Empty;
            _SqlFields = pSqlFields;
        }

        #endregion

        public async override Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            return string.Empty;
        }

        #region Métodos

        public async override Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            string varTempSql = string.Empty;

            varTempSql += await clsSqlFilter.funcGetDueHeaderFilterByFilialSqlAsync(pclsDataFilter);
            varTempSql += await clsSqlFilter.funcGetDueHeaderFilterBySearchTermSqlAsync(pclsDataFilter);
            varTempSql += clsSqlFilter.funcGetDueHeaderFilterByDtAutSql(pclsDataFilter);
            // The fragments are passed through funcClearEnd with " AND " before they are returned.
            varTempSql = clsFunction.funcClearEnd(varTempSql, " AND ");
            return varTempSql;
        }

        public override string funcGetSqlStrResume(string pFeatType)
        {
            return string.Empty;
        }

        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            string varFinalSQL = "Select " + _SqlFields + " FROM dueheader ";
            string varclsSqlWhereClause = await funcGetSqlConditionListAsync(pclsDataFilter);
            varFinalSQL += " WHERE " + varclsSqlWhereClause;
            // The group-by text is appended right after the condition, with no separator added.
            varFinalSQL += await clsSqlFilter.funcDueHeaderDocGroupBySqlAsync(pclsDataFilter);
            return varFinalSQL;
        }

        #endregion
    }
}
