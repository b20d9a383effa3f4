/*
 * Builds the SQL for the report of rejected documents. The count condition selects by docstatus
 * equal to consEVENT_DOCUMENT_REJEC. The list condition instead requires both the event type and
 * the document's ManifCode to be one of the two codes from GetNFeDisagree and GetNFeUnknow, so the
 * two conditions select by different columns. Condition fragments are concatenated and the
 * trailing " AND " trimmed. The list query joins the event table and returns event columns next to
 * the document row.
 */
namespace srv.fiscal.io
{
    using System;
    using System.Data.SqlClient;
    using data.fiscal.io;
    using System.Threading.Tasks;

    public class clsSrvTabDocReject : clsSrvAbsTabData, intSqlHandler
    {

        public clsSrvTabDocReject()
        {
            // Ties this handler to its report feature identifier in the base class.
            _FeatExtIdent = clsFeatureService.consReportDocReject;
        }

        /// <summary>
        /// Uses only filial, state registration and docstatus; none of the event filters of the
        /// list condition appear here.
        /// </summary>
        public async override Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {

            var varStrCond = string.Empty;

            varStrCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            varStrCond += "docstatus.Status = '" + clsAbsAnalizer.consEVENT_DOCUMENT_REJEC + "' AND ";
            varStrCond = util.fiscal.io.clsFunction.funcClearEnd(varStrCond, " AND ");

            return varStrCond;
        }

        /// <summary>
        /// Unlike the sibling report handlers, this list condition applies no approval/cancel or
        /// manifest filter and no docstatus check; the event and ManifCode clauses take their
        /// place.
        /// </summary>
        public async override Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {

            var varStrCond = string.Empty;

            varStrCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            varStrCond += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            varStrCond += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);

            varStrCond += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);

            varStrCond += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);

            varStrCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            varStrCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);

            varStrCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);

            varStrCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // Requires the event type to be one of the two codes; a document with events of both
            // types joins once per matching event row.
            varStrCond += " event.tpEvento IN ( '" + _clsDFeCodes.GetNFeDisagree() + "','" + _clsDFeCodes.GetNFeUnknow() + "' ) AND ";
            // Also requires the document's own ManifCode to be one of the same two codes.
            varStrCond += " document.ManifCode IN ( '" + _clsDFeCodes.GetNFeDisagree() + "','" + _clsDFeCodes.GetNFeUnknow() + "' ) AND ";
            varStrCond = util.fiscal.io.clsFunction.funcClearEnd(varStrCond, " AND ");

            return varStrCond;
        }

        /// <summary>
        /// A pFeatType containing "LOCK" joins docstatus on Filial and Chave; any other value joins
        /// the event table on Chave, matching the list query's join.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType)
        {
            var varStrResult = string.Empty;
            
            if ( util.fiscal.io.clsFunction.Contains(pFeatType, "LOCK") )
            {
                varStrResult = " Select count(document.Chave) as Quant, sum(document.valor) as Value  ";
                varStrResult = varStrResult + " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                varStrResult = varStrResult + " AND  document.Chave  = docstatus.Chave ";
            }
            else
            {
                varStrResult = " Select count(document.Chave) as Quant, sum(document.valor) as Value  ";
                varStrResult = varStrResult + " from document INNER JOIN event ON document.Chave = event.Chave ";
            }
            
            return varStrResult;
        }

        /// <summary>
        /// The event columns are aliased with an Evt prefix (EvtDtAut, EvtxJust and so on) so they
        /// do not clash with document columns of the same name in document.*.
        /// </summary>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            var varStrCond = await funcGetSqlConditionListAsync(pclsDataFilter);

            var varStrResult = " Select document.*, event.tpEvento, event.nSeqEvento,  event.DtAut as EvtDtAut, event.HrAut as EvtHrAut,  event.xJust as EvtxJust, event.xMotivo as EvtxMotivo,  event.xObs as EvtxObs FROM document INNER JOIN Event ON  document.Chave = event.Chave WHERE " + varStrCond;
            
            // The grouping text from clsSqlFilter is appended straight after the WHERE condition.
            varStrResult += await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            
            return varStrResult;
        }
    }
}
