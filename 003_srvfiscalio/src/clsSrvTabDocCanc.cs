/*
 * Builds SQL for a document report that matches two things: docstatus.Status equal to
 * clsAbsAnalizer.consEVENT_DOCUMENT_CANCL for totals, and event.tpEvento equal to
 * _clsDFeCodes.GetCancelEvent() for the list. The totals condition uses only the Filial and
 * InscEst filters, while the list condition applies the wider clsSqlFilter set.
 * funcGetSqlStrSelectAsync builds the list condition first, joins document to event, selects event
 * columns under Evt aliases, and appends group-by text. Every condition ends with the class's own
 * clause and is then trimmed of its last ' AND '.
 */
namespace srv.fiscal.io {
    using data.fiscal.io;

    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using util.fiscal.io;
    using data.fiscal.io;

    /// <summary>
    /// clsSrvTabDocCanc
    /// </summary>
    public class clsSrvTabDocCanc : clsSrvAbsTabData, intSqlHandler
    {
        /// <summary>
        /// Stores consReportDocCanc in the inherited _FeatExtIdent field.
        /// </summary>
        public clsSrvTabDocCanc() { _FeatExtIdent = clsFeatureService.consReportDocCanc; }

        /// <summary>
        /// Make a SQL condition to return the count and sum of the total values of the table document
        /// </summary>
        /// <param name="pclsDataFilter">Standard parameters filter</param>
        public override async Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter)
        {
            String strSqlCond = string.Empty;

            // The totals body is the Filial and InscEst fragments followed by the status test.
            strSqlCond += await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            // The status test is always appended, so the trimmed totals body is never empty.
            strSqlCond += "docstatus.Status = '" + clsAbsAnalizer.consEVENT_DOCUMENT_CANCL + "' AND ";

            // Drops the final ' AND ', so the body ends at the quoted status constant.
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
            // Unlike the CCe list, funcGetDocFilterByAprCanSql is not applied between the tag and
            // HasXml filters. Whatever that filter holds has no effect on this list.
            strSqlCond += clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            strSqlCond += clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            strSqlCond += await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // The leading space only adds whitespace. The clause ends in ' AND ' like the others,
            // so the trim below still applies.
            strSqlCond += " event.tpEvento = '" + _clsDFeCodes.GetCancelEvent() + "' AND ";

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

            // A LOCK feature type joins docstatus on Filial and Chave. Any other value joins event
            // on Chave alone.
            if (clsFunction.Contains(pFeatType, "LOCK"))
            {
                strSqlStrRes = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";

                strSqlStrRes += " from document INNER JOIN docstatus ON ";
                // This branch's text ends right after docstatus.Chave with no trailing space,
                // unlike the other branch.
                strSqlStrRes += " document.Filial = docstatus.Filial AND  document.Chave = docstatus.Chave";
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
            // The trimmed list condition is needed first, because it becomes the WHERE body of the
            // SELECT built below.
            String strCondList = await funcGetSqlConditionListAsync(pclsDataFilter);

            // Event columns are renamed with an Evt prefix. This keeps them separate from any
            // document.* column of the same name.
            String strFinalSQL = " Select document.*, event.tpEvento, event.nSeqEvento, ";
            strFinalSQL += " event.DtAut as EvtDtAut,  event.HrAut as EvtHrAut, ";
            strFinalSQL += " event.xJust as EvtxJust,  event.xMotivo as EvtxMotivo, ";
            strFinalSQL += " event.xObs as EvtxObs  FROM document INNER JOIN event ON ";
            strFinalSQL += " document.Chave = event.Chave WHERE " + strCondList;

            // Group-by text from clsSqlFilter, with false as its second argument, is appended
            // after the WHERE body.
            var strGroupBySql = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            strFinalSQL += strGroupBySql;

            return strFinalSQL;
        }

    }// Final class clsSrvTabDocCanc
}
