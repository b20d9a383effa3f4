/*
 * Builds SQL for a document report that matches two things: docstatus.Status equal to
 * clsAbsAnalizer.consEVENT_CONFIRM_RECEIV for totals, and event.tpEvento equal to
 * _clsDFeCodes.GetNFeConfirm() for the list. funcGetSqlStrResume returns a count of keys and a sum
 * of document.valor with a join chosen by the feature type. funcGetSqlStrSelectAsync turns the
 * list condition into a document-to-event SELECT and appends group-by text. Conditions are built
 * by appending fragments in a fixed order, then the class's own clause, then trimming the last '
 * AND '.
 */
namespace srv.fiscal.io {
    using data.fiscal.io;

    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using util.fiscal.io;
    using data.fiscal.io;

    /// <summary>
    /// clsSrvTabDocConf
    /// </summary>
    public class clsSrvTabDocConf : clsSrvAbsTabData, intSqlHandler
    {
        /// <summary>
        /// Stores consReportDocConf in the inherited _FeatExtIdent field.
        /// </summary>
        public clsSrvTabDocConf() { _FeatExtIdent = clsFeatureService.consReportDocConf; }

        /// <summary>
        /// Make a SQL condition to return the count and sum of the total values of the table document
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            String strSqlCond = string.Empty;

            // Totals narrow only by Filial and InscEst before testing the status constant.
            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            // Always appended, so the totals body has at least this clause after trimming.
            strSqlCond += "docstatus.Status = '" + clsAbsAnalizer.consEVENT_CONFIRM_RECEIV + "' AND ";

            // Removes the ' AND ' that the status clause leaves at the end.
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
            String strSqlCond = string.Empty;

            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            // Compared with the CCe list, this list applies neither the AprCan filter nor the
            // manifest filter. The HasLancFisc fragment is followed directly by the logistic one.
            strSqlCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // Matching on the event code is always added, so funcGetSqlStrSelectAsync never writes
            // WHERE with nothing after it.
            strSqlCond += " event.tpEvento = '" + _clsDFeCodes.GetNFeConfirm() + "' AND ";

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

            // A LOCK feature type joins docstatus on both Filial and Chave. Otherwise event is
            // joined by Chave only.
            if (clsFunction.Contains(pFeatType, "LOCK"))
            {
                strSqlStrRes = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";

                strSqlStrRes += " from document INNER JOIN docstatus ON ";
                strSqlStrRes += " document.Filial = docstatus.Filial AND document.Chave = docstatus.Chave";
            }
            else
            {
                strSqlStrRes = "Select count(document.Chave) as Quant, sum(document.valor) as Value ";

                strSqlStrRes += " FROM document INNER JOIN event ON document.Chave = event.Chave ";
            }// Fim do if pFeatType.Contains("LOCK")

            return strSqlStrRes;
        }

        /// <summary>
        /// Make a SQL query SELECT
        /// </summary>
        /// <param name="pclsDataFilter">Potential Filter User</param>
        public async Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter)
        {
            // The list condition is completed and trimmed first, because text is appended after
            // it.
            String strCondList = await funcGetSqlConditionListAsync(pclsDataFilter);

            // The Evt aliases keep the event date, time and text columns apart from the columns
            // returned by document.*.
            String strFinalSQL = " Select document.*, event.tpEvento, event.nSeqEvento, event.DtAut as EvtDtAut, ";
            strFinalSQL += " event.HrAut as EvtHrAut, event.xJust as EvtxJust, event.xMotivo as EvtxMotivo, ";
            strFinalSQL += " event.xObs as EvtxObs  FROM document INNER JOIN event ON  ";
            strFinalSQL += " document.Chave = event.Chave WHERE " + strCondList;

            // Group-by text is appended last, after the WHERE body.
            var strGroupBySql = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strFinalSQL += strGroupBySql;

            return strFinalSQL;
        }

    }// Final class clsSrvTabDocConf
}// fim do namespace
