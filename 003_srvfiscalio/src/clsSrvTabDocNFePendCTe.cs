/*
 * Builds SQL for documents whose docstatus row holds the transport pending status. Every condition
 * this class produces, for totals and for the list, ends with a fixed docstatus.Status comparison
 * against clsAbsAnalizer.consNFE_TRANSPORT_PENDEN. Because of that, the fragment is never empty,
 * and funcGetSqlStrSelectAsync writes WHERE without a check. funcGetSqlStrResume supplies only the
 * count and sum SELECT with its docstatus join, and the status test sits in the total condition.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabDocNFePendCTe : clsSrvAbsTabData, intSqlHandler
	{
        public clsSrvTabDocNFePendCTe()
        {
            // Ties this table to the clsFeatureService report constant for NFe transport pending.
            _FeatExtIdent = clsFeatureService.consReportDocNFePendCTe;
        }

        //Return a string with the condition part of SQL string Ex. (parDoc.Chave = docLink.DocKey)
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The total condition uses only the Filial and InscEst filters plus the fixed status,
            // so the other list filters do not change the totals.
            string strWhere = string.Empty;
            strWhere += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            // The constant is spliced in between single quotes. The literal ends in " AND " like
            // the filter texts, so the next line trims it.
            strWhere += "docstatus.Status = '" + clsAbsAnalizer.consNFE_TRANSPORT_PENDEN + "' AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        //Return a string with the condition part of SQL string
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The list condition uses the model filter, where the CTe list classes use the CTe
            // only filter.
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
            // Appended last, so the status test is always present and the trimmed fragment is
            // never empty.
            strWhere += "docstatus.Status = '" + clsAbsAnalizer.consNFE_TRANSPORT_PENDEN + "' AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        // Return a string with the resume total part of SQL string
        public override string funcGetSqlStrResume(string pFeatType)
        {
            string strSQL = string.Empty;
            // Any feature type containing "LOCK", as clsFunction.Contains judges it, also matches
            // document and docstatus on Filial as well as Chave.
            if (clsFunction.Contains(pFeatType, "LOCK"))
            {
                // The aliases Quant and Value name the document count and the sum of
                // document.valor over the joined rows.
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                strSQL += " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial AND  ";
                strSQL += " document.Chave  = docstatus.Chave ";
            }
            else
            {
                // Without LOCK the join matches on Chave alone, so a Chave with docstatus rows in
                // several Filial values counts once per matching row.
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                strSQL += " from document INNER JOIN docstatus ON document.Chave = docstatus.Chave ";
            }
            
            return strSQL;
        }

        // Return a string with the SQL
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // No IsNullOrEmpty guard is needed before WHERE, because the status condition is
            // always in the fragment.
            string strWhere = await funcGetSqlConditionListAsync(pclsDataFilter);
            // The INNER JOIN limits the list to documents that have a docstatus row, and it brings
            // docstatus into scope for the status test.
            string strSQL = " Select document.* from document INNER JOIN docstatus ON ";
            strSQL += " document.Chave = docstatus.Chave WHERE " + strWhere;
            string strGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strSQL += strGroupBy;
            return strSQL;
        }
	}
}
