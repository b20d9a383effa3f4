/*
 * Builds SQL for documents that docstatus marks with the status
 * clsAbsAnalizer.consNFE_REPEATED_IN_CTES, and returns the status Reason with each listed row.
 * Both condition builders close with that fixed status test, so the WHERE fragment is never empty
 * and the select does not guard it. funcGetSqlStrResume gives the count and sum header joined to
 * docstatus. It matches on Filial too when the feature type contains LOCK.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabDocNFeRptInCTe : clsSrvAbsTabData, intSqlHandler
	{
        public clsSrvTabDocNFeRptInCTe()
        {
            // Ties this table to the clsFeatureService report constant for NFe repeated in CTe.
            _FeatExtIdent = clsFeatureService.consReportDocNFeRptInCTe;
        }

        //Return a string with the condition part of SQL string Ex. (parDoc.Chave = docLink.DocKey)
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Totals use only Filial, InscEst and the fixed status, whatever else the filter
            // holds.
            string strWhere = string.Empty;
            strWhere += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            // The constant goes between single quotes, and the trailing " AND " is trimmed just
            // below.
            strWhere += "docstatus.Status = '" + clsAbsAnalizer.consNFE_REPEATED_IN_CTES + "' AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        //Return a string with the condition part of SQL string
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The filter chain matches the two pending report classes and uses the model filter.
            string strWhere = string.Empty;
            strWhere += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // The status comparison comes after all optional filters, so the fragment always ends
            // with it once trimmed.
            strWhere += "docstatus.Status = '" + clsAbsAnalizer.consNFE_REPEATED_IN_CTES + "' AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        // Return a string with the resume total part of SQL string
        public override string funcGetSqlStrResume(string pFeatType)
        {
            string strSQL = string.Empty;
            // Feature types that clsFunction.Contains finds "LOCK" in add a Filial match to the
            // join.
            if (clsFunction.Contains(pFeatType, "LOCK"))
            {
                // Quant is the row count and Value the sum of document.valor over the join.
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                strSQL += " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                strSQL += " AND  document.Chave = docstatus.Chave ";
            }
            else
            {
                // On Chave alone, a document with two matching docstatus rows counts twice and
                // adds its valor twice.
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                strSQL += " from document INNER JOIN docstatus ON document.Chave = docstatus.Chave ";
            }

            return strSQL;
        }

        // Return a string with the SQL
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The fragment always holds the status test, so the WHERE below is written without a
            // check.
            string strWhere = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Unlike the other status reports, this select also returns docstatus.Reason next to
            // every document column.
            string strSQL = "Select document.*, docstatus.Reason from document INNER JOIN docstatus ";
            strSQL += "ON document.Chave = docstatus.Chave WHERE " + strWhere;
            string strGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strSQL += strGroupBy;
            return strSQL;
        }
	}
}
