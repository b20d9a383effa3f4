/*
 * Builds the SQL text for a document report keyed to the constant
 * clsAbsAnalizer.consEVENT_CORRECT_LETTER and the code returned by _clsDFeCodes.GetCCeEvent().
 * funcGetSqlStrResume returns a count-and-sum SELECT with its join, and
 * funcGetSqlConditionTotalAsync returns a condition body that tests docstatus.Status; neither
 * contains the WHERE keyword. The list path is funcGetSqlStrSelectAsync, which calls
 * funcGetSqlConditionListAsync, joins document to event and appends group-by text. Each condition
 * appends clsSqlFilter fragments in a fixed order, then this class's own clause, then trims the
 * trailing separator. The only state the class sets is _FeatExtIdent, in the constructor.
 */
namespace srv.fiscal.io
{
    using data.fiscal.io;
    using data.fiscal.io;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using util.fiscal.io;

    /// <summary>
    /// clsSrvTabDocCCe
    /// </summary>
    public class clsSrvTabDocCCe : clsSrvAbsTabData, intSqlHandler
    {
        /// <summary>
        /// Stores the report feature identifier consReportDocCCe in the inherited _FeatExtIdent
        /// field.
        /// </summary>
        public clsSrvTabDocCCe () { _FeatExtIdent = clsFeatureService.consReportDocCCe; }

        /// <summary>
        /// Make a SQL condition to return the count and sum of the total values of the table document
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            // Totals apply only the Filial and InscEst filters. The other filters that
            // funcGetSqlConditionListAsync applies do not narrow the count or the sum.
            String strSqlCond = string.Empty;

            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            // The status clause goes last and ends in ' AND ' like the literal pieces. Because it
            // is always added, the condition is never empty.
            strSqlCond += "docstatus.Status = '" + clsAbsAnalizer.consEVENT_CORRECT_LETTER + "' AND ";

            // Removes the trailing ' AND ' separator. For example, "... AND docstatus.Status =
            // '<constant>' AND " becomes "... AND docstatus.Status = '<constant>'".
            strSqlCond = clsFunction.funcClearEnd(strSqlCond, " AND ");

            return strSqlCond;
        }

        /// <summary>
        /// Make a SQL query to return list
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        /// <returns>String SQL condition</returns>
        public override async Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The fragments are awaited one at a time and appended in this order, so they run
            // sequentially. The final SQL text keeps this same filter order.
            String strSqlCond = string.Empty;

            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // Keeps only event rows whose tpEvento equals the CCe code. This clause is always
            // present, so funcGetSqlStrSelectAsync can write WHERE before the condition without
            // checking for an empty body.
            strSqlCond += "event.tpEvento = '" + _clsDFeCodes.GetCCeEvent() + "' AND ";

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
            String strSqlStrRes = string.Empty;

            // If the feature type contains LOCK, docstatus is joined on both Filial and Chave.
            // Otherwise the Event table is joined on Chave alone.
            if (clsFunction.Contains(pFeatType, "LOCK"))
            {
                strSqlStrRes = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";

                strSqlStrRes += " FROM document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                strSqlStrRes += " AND document.Chave  = docstatus.Chave ";
            }
            else
            {
                strSqlStrRes = " Select count(document.Chave) as Quant, sum(document.valor) as Value  ";
                strSqlStrRes += " FROM document INNER JOIN Event ON ";
                strSqlStrRes += " document.Chave = Event.Chave ";
            }// Fim do if pFeatType.Contains("LOCK")

            return strSqlStrRes;
        }

        /// <summary>
        /// Make a SQL query SELECT
        /// </summary>
        /// <param name="pclsDataFilter">Potential Filter User</param>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The list condition is built and trimmed before it is placed after WHERE. It must not
            // end in AND, because the group-by text is appended directly after it.
            String strCondList = await funcGetSqlConditionListAsync(pclsDataFilter);

            // Event columns get an Evt prefix. This keeps them distinct from any columns of the
            // same name that document.* brings in.
            String strFinalSQL = " Select document.*, event.tpEvento, event.nSeqEvento, event.DtAut as EvtDtAut,  ";
            strFinalSQL += " event.HrAut as EvtHrAut, event.xJust as EvtxJust, event.xMotivo as EvtxMotivo, ";
            strFinalSQL += " event.xObs as EvtxObs FROM document INNER JOIN event ON  ";
            strFinalSQL += " document.Chave = event.Chave WHERE " + strCondList;

            // The group-by text comes from clsSqlFilter with false as its second argument. It is
            // appended after the WHERE body, so it must stay last.
            var strGroupBySql = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strFinalSQL += strGroupBySql;

            return strFinalSQL;
        }
    
    }// Final class clsSrvTabDocCCe
}// fim do namespace
