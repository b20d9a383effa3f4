/*
 * Builds SQL for documents whose docstatus row holds the sender pending status,
 * clsAbsAnalizer.consNFE_SENDERT_PENDENCY. The total and list conditions both end with that fixed
 * status comparison, so the WHERE fragment always has content and the select appends it unguarded.
 * funcGetSqlStrResume returns the count and sum SELECT joined to docstatus. It adds a Filial match
 * when the feature type mentions LOCK.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabDocNFePendSND : clsSrvAbsTabData, intSqlHandler
	{
        public clsSrvTabDocNFePendSND()
        {
            // Ties this table to the clsFeatureService report constant for sender pending
            // documents.
            _FeatExtIdent = clsFeatureService.consReportDocNFePendSND;
        }

        //Return a string with the condition part of SQL string Ex. (parDoc.Chave = docLink.DocKey)
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Totals are narrowed only by Filial, InscEst and the fixed status. The search, date,
            // model and other list filters do not change them.
            string strWhere = string.Empty;
            strWhere += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            // The status value is placed between single quotes. The trailing " AND " matches the
            // separator that funcClearEnd trims two lines on.
            strWhere += "docstatus.Status = '" + clsAbsAnalizer.consNFE_SENDERT_PENDENCY + "' AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        //Return a string with the condition part of SQL string
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The filter chain follows the other pending report classes and uses the model filter
            // rather than the CTe only one.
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
            // Added after every optional filter, so the trimmed result always ends with the status
            // test.
            strWhere += "docstatus.Status = '" + clsAbsAnalizer.consNFE_SENDERT_PENDENCY + "' AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        // Return a string with the resume total part of SQL string
        public override string funcGetSqlStrResume(string pFeatType)
        {
            string strSQL = string.Empty;
            // clsFunction.Contains decides the branch. A match adds document.Filial =
            // docstatus.Filial to the join key.
            if (clsFunction.Contains(pFeatType, "LOCK"))
            {
                // Quant counts document keys and Value sums document.valor across the joined rows.
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                strSQL += " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                strSQL += " AND document.Chave  = docstatus.Chave ";
            }
            else
            {
                // Joining on Chave alone means several docstatus rows for one key each add to
                // Quant and Value.
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value  ";
                strSQL += " from document INNER JOIN docstatus ON document.Chave = docstatus.Chave ";
            }

            return strSQL;
        }

        // Return a string with the SQL
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The status test is always present, so "WHERE " can be written without checking for
            // an empty fragment.
            string strWhere = await funcGetSqlConditionListAsync(pclsDataFilter);
            // The inner join drops documents without a docstatus row and brings docstatus into
            // scope for the status test.
            string strSQL = " Select document.* from document INNER JOIN docstatus ";
            strSQL += " ON document.Chave = docstatus.Chave WHERE " + strWhere;
            string strGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strSQL += strGroupBy;
            return strSQL;
        }
	}
}
