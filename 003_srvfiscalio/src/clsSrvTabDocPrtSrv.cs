/*
 * Builds SQL for documents that have a CTe disagreement event whose ProtRef is empty or null. The
 * list query joins document to event and adds the event columns, using a condition built from the
 * filter plus that event test. The total condition tests docstatus.Status against
 * clsAbsAnalizer.consEVENT_DISAGREE_SERVC. funcGetSqlStrResume joins docstatus when the feature
 * type contains LOCK and event otherwise.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSrvTabDocPrtSrv : clsSrvAbsTabData, intSqlHandler
	{
        public clsSrvTabDocPrtSrv()
        {
            // Ties this table to the clsFeatureService constant for this service report.
            _FeatExtIdent = clsFeatureService.consReportDocPrtSrv;
        }

        //Return a string with the condition part of SQL string Ex. (parDoc.Chave = docLink.DocKey)
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Totals are narrowed by Filial, InscEst and the docstatus status, not by the event
            // test the list uses.
            string strWhere = string.Empty;
            strWhere += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strWhere += "docstatus.Status = '" + clsAbsAnalizer.consEVENT_DISAGREE_SERVC + "' AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        //Return a string with the condition part of SQL string
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // This chain leaves out the AprCan and manifest filters that the other classes apply.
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
            strWhere += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strWhere += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strWhere += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // The outer parentheses keep the OR on the next line inside this term. Without them,
            // "ProtRef IS NULL" would stand against the whole conjunction, and other filters would
            // be bypassed. The event type value comes from _clsDFeCodes.GetCTeDisagree().
            strWhere += "( event.tpEvento = '" + _clsDFeCodes.GetCTeDisagree() + "' AND ";
            // A blank ProtRef and a null ProtRef are both accepted, so events with either count as
            // matching.
            strWhere += "( event.ProtRef = '' OR event.ProtRef IS NULL ) ) AND ";
            strWhere = clsFunction.funcClearEnd(strWhere, " AND ");

            return strWhere;
        }

        // Return a string with the resume total part of SQL string
        public override string funcGetSqlStrResume(string varFeatType)
        {
            string strSQL = string.Empty;
            // This uses String.Contains, which is an ordinal, case-sensitive match, so only an
            // upper-case "LOCK" takes the docstatus branch.
            if (varFeatType.Contains("LOCK"))
            {
                // Quant counts document keys and Value sums document.valor over the joined rows.
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                strSQL += " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                strSQL += " AND document.Chave  = docstatus.Chave ";
            }
            else
            {
                strSQL = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                // A document with several matching event rows adds its valor once per row.
                strSQL += " from document INNER JOIN event ON document.Chave = event.Chave ";
            }

            return strSQL;
        }

        // Return a string with the SQL
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The event test is always appended, so the fragment is never empty and WHERE is
            // written unguarded.
            string strWhere = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Event columns are prefixed Evt so they do not clash with the document columns of the
            // same name from document.*, while tpEvento and nSeqEvento keep their own names.
            string strSQL = " Select document.*, event.tpEvento, event.nSeqEvento, ";
            strSQL += " event.DtAut as EvtDtAut, event.HrAut as EvtHrAut, ";
            strSQL += " event.xJust as EvtxJust, event.xMotivo as EvtxMotivo, ";
            strSQL += " event.xObs as EvtxObs FROM document INNER JOIN ";
            // One row is returned per matching event, so a document with two qualifying events
            // appears twice before grouping.
            strSQL += " event ON document.Chave = event.Chave WHERE " + strWhere;
            string strGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strSQL += strGroupBy;
            return strSQL;
        }
	}
}
