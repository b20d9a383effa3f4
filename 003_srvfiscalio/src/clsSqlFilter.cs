/*
 * Builds SQL text fragments from a clsAbsDataFilter for report queries over the document,
 * dueheader, partner, docfiscal and batchhead tables. Most methods return either an ORDER BY
 * clause or a WHERE predicate that ends in " AND ". A caller can concatenate several predicates
 * after a WHERE and then drop the last AND, which is what funcGetBatchHeadSqlStr and
 * funcGetDocFiscalItemSqlStr do themselves. Some fragments depend on stored parameters, feature
 * flags or the user's access objects, read through the shared static helper instances, and those
 * methods are async. Most methods return an empty string for a null filter, and an empty string
 * always means "add no condition here".
 */
namespace srv.fiscal.io {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using data.fiscal.io;
    using util.fiscal.io;

    /// <summary>
    /// Stateless apart from the static helpers below, so every method is static and can be called
    /// in any order; each call builds its text from scratch.
    /// </summary>
    public class clsSqlFilter
    {

        /// <summary>
        /// Shared by every call; funcGetDocsByManifestSql reads its manifest code values from this
        /// instance, so the generated ManifCode comparisons follow whatever codes it returns.
        /// </summary>
        private static clsDFeCodes varclsDFeCodes = new clsDFeCodes();
        private static clsDataConfig _clsDataConfig = new clsDataConfig();
        /// <summary>
        /// Shared parameter reader for DisableReportOrderBy, EmitDocInb and the two export
        /// mother-CFOP list keys; the three CFOP-list builders near the end create their own
        /// clsDataParameter instead of using this one.
        /// </summary>
        private static clsDataParameter _clsDataParam = new clsDataParameter();
        private static clsDataAuthGroup _clsDataAuthGroup = new clsDataAuthGroup();
        /// <summary>
        /// Source of the current user's access data: funcGetDocFilterByInscEstSqlAsync reads its
        /// INSCEST-MANAGER object list and funcGetSqlDocModelFilterAsync asks it about each
        /// document model code in turn.
        /// </summary>
        private static clsDataAuthAccess _clsDataAuthAccess = new clsDataAuthAccess();
        /// <summary>
        /// Feature types read from here can change output: a type containing LOCK drops the
        /// ComexAverbStat group in the logistic filter and reduces both document and due header
        /// search-term filters to a number match.
        /// </summary>
        private static clsFeatureService _clsFeatService = new clsFeatureService();

        // Partner

        public static async Task<string> funcGetPartnerGroupBySqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            // A null filter yields no ORDER BY at all, the same as when ordering is disabled.
            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // Any non-empty DisableReportOrderBy value switches ordering off for every grouping;
            // the same guard opens all three ORDER BY builders, so one parameter controls them
            // together.
            if (!clsFunction.IsEmpty(await _clsDataParam.funcGetAsync("DisableReportOrderBy", true, true)))
            {
                return varSqlStr;
            }

            // Only the first true GroupBy flag counts. Date and year-month share the same
            // newest-first order on DatUpdt then HorUpdt, and with no matching flag the result
            // stays empty because this builder has no default branch.
            if (pclsDataFilter.GroupByDate)
            {
                varSqlStr += " ORDER BY DatUpdt DESC, HorUpdt DESC";
            }
            else if (pclsDataFilter.GroupByYearMonth)
            {
                varSqlStr += " ORDER BY DatUpdt DESC, HorUpdt DESC";
            }
            else if (pclsDataFilter.GroupByState)
            {
                // Grouping by state puts CodUf first so the rows of each state sit together,
                // newest first inside each state.
                varSqlStr += " ORDER BY CodUf, DatUpdt DESC, HorUpdt DESC";
            }

            return varSqlStr;

        }

        // Doc

        public static async Task<string> funcGetDocGroupBySqlAsync(clsAbsDataFilter pclsDataFilter, Boolean pByNItem = false)
        {

            // Same null and DisableReportOrderBy guards as the partner builder; because the method
            // returns early when ordering is disabled, the pByNItem suffix is never added on its
            // own.
            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            if (!clsFunction.IsEmpty(await _clsDataParam.funcGetAsync("DisableReportOrderBy", true, true)))
            {
                return varSqlStr;
            }

            // The first set GroupBy flag wins. Each grouping column sorts ascending ahead of DtAut
            // and HrAut descending, and the final else makes newest-first the default, so this
            // builder always returns an ORDER BY once ordering is enabled.
            if (pclsDataFilter.GroupByDate)
            {
                varSqlStr += " ORDER BY document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByYearMonth)
            {
                varSqlStr += " ORDER BY document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByState)
            {
                varSqlStr += " ORDER BY document.cUF ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByPartner)
            {
                varSqlStr += " ORDER BY document.EmitNome ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByModel)
            {
                varSqlStr += " ORDER BY document.Model ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByNatOper)
            {
                varSqlStr += " ORDER BY document.NatOper ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByCFOP)
            {
                varSqlStr += " ORDER BY document.CFOPList ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByTpDoc)
            {
                varSqlStr += " ORDER BY document.TpDoc ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByFilial)
            {
                varSqlStr += " ORDER BY document.Filial ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else if (pclsDataFilter.GroupByTomaIE)
            {
                varSqlStr += " ORDER BY document.TomaIE ASC, document.DtAut DESC, document.HrAut DESC";
            }
            else
            {
                varSqlStr += " ORDER BY document.DtAut DESC, document.HrAut DESC";
            }

            // The suffix names docitem.nItem, so pByNItem must only be true when the caller's
            // query has a docitem alias. Example: GroupByState with pByNItem gives ORDER BY
            // document.cUF ASC, document.DtAut DESC, document.HrAut DESC, docitem.nItem ASC.
            if (pByNItem)
            {
                varSqlStr += ", docitem.nItem ASC";
            }

            return varSqlStr;

        }

        // DueHeader

        public static async Task<string> funcDueHeaderDocGroupBySqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            if (!clsFunction.IsEmpty(await _clsDataParam.funcGetAsync("DisableReportOrderBy", true, true)))
            {
                return varSqlStr;
            }

            // Same pattern over dueheader, with DataDue as the only time key. GroupByState sorts
            // by PaisDestName and GroupByModel by Forma. There are no CFOP or TomaIE branches, so
            // those flags fall through to the default newest-first order.
            if (pclsDataFilter.GroupByDate)
            {
                varSqlStr += " ORDER BY dueheader.DataDue DESC";
            }
            else if (pclsDataFilter.GroupByYearMonth)
            {
                varSqlStr += " ORDER BY dueheader.DataDue DESC";
            }
            else if (pclsDataFilter.GroupByState)
            {
                varSqlStr += " ORDER BY dueheader.PaisDestName ASC, dueheader.DataDue DESC";
            }
            else if (pclsDataFilter.GroupByPartner)
            {
                varSqlStr += " ORDER BY dueheader.ExportaName ASC, dueheader.DataDue DESC";
            }
            else if (pclsDataFilter.GroupByModel)
            {
                varSqlStr += " ORDER BY dueheader.Forma ASC, dueheader.DataDue DESC";
            }
            else if (pclsDataFilter.GroupByNatOper)
            {
                varSqlStr += " ORDER BY dueheader.NatOper ASC, dueheader.DataDue DESC";
            }
            else if (pclsDataFilter.GroupByTpDoc)
            {
                varSqlStr += " ORDER BY dueheader.TipoDoc ASC, dueheader.DataDue DESC";
            }
            else if (pclsDataFilter.GroupByFilial)
            {
                varSqlStr += " ORDER BY dueheader.Filial ASC, dueheader.DataDue DESC";
            }
            else
            {
                varSqlStr += " ORDER BY dueheader.DataDue DESC";
            }

            return varSqlStr;

        }

        // Doc Filters

        public static async Task<string> funcGetDocFilterByDocKeySqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            // Turns the explicit DocKeyList of the filter into a chave IN list.
            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            string varKeyList = string.Empty;

            // Blank keys are skipped, and each remaining key is quoted and followed by a comma.
            // For example, keys A and B build 'A','B', and funcClearEnd is then given the trailing
            // comma to drop.
            foreach (string varDocKey in pclsDataFilter.DocKeyList)
            {
                if (!clsFunction.IsEmpty(varDocKey))
                {
                    varKeyList += "'" + varDocKey + "'" + ",";
                }
            }

            // When no usable key is found, the method returns an empty string, so the result adds
            // no chave restriction at all rather than one that matches nothing.
            if (!clsFunction.IsEmpty(varKeyList))
            {
                varSqlStr += " document.chave IN ( " + clsFunction.funcClearEnd(varKeyList, ",") + " ) AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Restricts documents to the filial CNPJs selected in the filter.
        /// </summary>
        public static async Task<string> funcGetDocFilterByFilialSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            string varFilialList = string.Empty;

            // Null entries are skipped and each CNPJ is quoted into a comma list. An entry whose
            // CNPJ is null still adds '' to the list, because C# string concatenation treats null
            // as empty.
            foreach (FilialView varFilialView in pclsDataFilter.FilialList)
            {
                if (varFilialView == null) { continue; }
                varFilialList += "'" + varFilialView.CNPJ + "'" + ",";
            }

            // An empty selection does not widen the query. It restricts to rows whose Filial is
            // blank or NULL, so callers get only unassigned documents instead of all of them.
            if (!clsFunction.IsEmpty(varFilialList))
            {
                varSqlStr += " document.Filial IN ( " + clsFunction.funcClearEnd(varFilialList, ",") + " ) AND ";

            }
            else
            {
                varSqlStr += " ( document.Filial = '' OR document.Filial IS NULL ) AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Same rule as the document filial filter, applied to dueheader.Filial.
        /// </summary>
        public static async Task<string> funcGetDueHeaderFilterByFilialSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            string varFilialList = string.Empty;

            foreach (FilialView varFilialView in pclsDataFilter.FilialList)
            {
                if (varFilialView == null) { continue; }
                varFilialList += "'" + varFilialView.CNPJ + "'" + ",";
            }

            // As with documents, no selected filial means only due headers with a blank or NULL
            // Filial pass.
            if (!clsFunction.IsEmpty(varFilialList))
            {
                varSqlStr += " dueheader.Filial IN ( " + clsFunction.funcClearEnd(varFilialList, ",") + " ) AND ";
            }
            else
            {
                varSqlStr += " ( dueheader.Filial = '' OR dueheader.Filial IS NULL ) AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Builds a TomaIE restriction from the user's access rights rather than from the filter,
        /// which is only checked for null.
        /// </summary>
        public static async Task<string> funcGetDocFilterByInscEstSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            bool varHasEmptyOrNull = false;

            // The allowed values are the VIEW objects of INSCEST-MANAGER for the current user,
            // read on every call.
            List<string> varObjList = await _clsDataAuthAccess.funcGetAhaObjList("INSCEST-MANAGER", "VIEW");

            // A missing list or an empty list adds no restriction, so a user without any entries
            // sees every TomaIE.
            if (varObjList == null) { return varSqlStr; }

            if (varObjList.Count <= 0) { return varSqlStr; }

            // An entry containing * works as a wildcard and lifts the restriction before any entry
            // is turned into SQL.
            if (varObjList.Any(r => r.Contains("*", nCompare: true)))
            {
                return varSqlStr;
            }

            foreach (string varInscEst in varObjList)
            {

                if (clsFunction.IsEmpty(varInscEst)) { continue; }
                if (varInscEst.Contains("*", nCompare: true)) { continue; }

                // An entry containing vazio or empty stands for a blank TomaIE. It is remembered
                // in a flag instead of becoming a LIKE, so the blank/NULL test is added at most
                // once.
                if (varInscEst.Contains("vazio", "empty", nCompare: true))
                {

                    varHasEmptyOrNull = true;

                }
                else
                {

                    // Each value becomes a suffix match, so a TomaIE passes when it ends with the
                    // value. For example, values 123 and 456 build TomaIE LIKE '%123' OR TomaIE
                    // LIKE '%456' OR, and the trailing OR is then handed to funcClearEnd.
                    varSqlStr += " document.TomaIE LIKE '%" + varInscEst + "' OR ";

                }

            }

            varSqlStr = clsFunction.funcClearEnd(varSqlStr, " OR ");

            // There are four outcomes. LIKE terms alone are wrapped and closed with AND. LIKE
            // terms plus a blank entry are ORed with the blank/NULL test inside one outer pair of
            // parentheses. A blank entry alone gives only the blank/NULL test. No usable entry
            // gives an empty string.
            if (!clsFunction.IsEmpty(varSqlStr))
            {

                varSqlStr = " ( " + varSqlStr + " ) ";

                if (varHasEmptyOrNull)
                {

                    varSqlStr = " ( " + varSqlStr + " OR ( document.TomaIE =  '' OR document.TomaIE IS NULL ) ) AND ";

                }
                else
                {

                    varSqlStr += " AND ";

                }

            }
            else if (varHasEmptyOrNull)
            {

                varSqlStr = " ( document.TomaIE =  '' OR document.TomaIE IS NULL ) AND ";

            }
            else
            {

                varSqlStr = "";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Restricts the docfisclink join to the audit documents chosen in the filter, optionally
        /// also admitting unlinked rows.
        /// </summary>
        public static string funcGetDocFilterByDocFiscLinkSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            string varDocFiscList = string.Empty;

            // Entries are read without a null check, so AuditDocList must not hold null items.
            // Each DocId is quoted and followed by a comma.
            foreach (DocFiscal varDocFisc in pclsDataFilter.AuditDocList)
            {
                varDocFiscList += "'" + varDocFisc.DocId + "'" + ",";
            }

            if (!clsFunction.IsEmpty(varDocFiscList))
            {

                varSqlStr += " docfisclink.docfisc IN ( " + clsFunction.funcClearEnd(varDocFiscList, ",") + " ) ";

                // FilterBySemSpedIcmsIpi widens the IN list so that a blank or NULL docfisc also
                // passes. Without any audit document, it gives only the blank/NULL test. With
                // neither audit documents nor the flag, the method returns an empty string.
                if (pclsDataFilter.FilterBySemSpedIcmsIpi)
                {

                    varSqlStr = " ( ( " + varSqlStr + " ) OR ( docfisclink.docfisc =  '' OR docfisclink.docfisc IS NULL ) ) AND ";

                }
                else
                {

                    varSqlStr += " AND ";

                }

            }
            else if (pclsDataFilter.FilterBySemSpedIcmsIpi)
            {

                varSqlStr += " ( docfisclink.docfisc =  '' OR docfisclink.docfisc IS NULL ) AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Same selection rule as the document filial filter, applied to docfiscal.Filial: no
        /// selection means only blank or NULL Filial rows.
        /// </summary>
        private static string funcGetDocFiscalFilterByFilialSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            string varFilialList = string.Empty;

            foreach (FilialView varFilialView in pclsDataFilter.FilialList)
            {
                if (varFilialView == null) { continue; }
                varFilialList += "'" + varFilialView.CNPJ + "'" + ",";
            }

            if (!clsFunction.IsEmpty(varFilialList))
            {
                varSqlStr += " docfiscal.Filial IN ( " + clsFunction.funcClearEnd(varFilialList, ",") + " ) AND ";
            }
            else
            {
                varSqlStr += " ( docfiscal.Filial = '' OR docfiscal.Filial IS NULL ) AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Same selection rule applied to batchhead.BthFilial, used as the first term of
        /// funcGetBatchHeadSqlStr.
        /// </summary>
        private static string funcGetBatchHeadFilterByFilialSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            string varFilialList = string.Empty;

            foreach (FilialView varFilialView in pclsDataFilter.FilialList)
            {
                if (varFilialView == null) { continue; }
                varFilialList += "'" + varFilialView.CNPJ + "'" + ",";
            }

            if (!clsFunction.IsEmpty(varFilialList))
            {
                varSqlStr += " batchhead.BthFilial IN ( " + clsFunction.funcClearEnd(varFilialList, ",") + " ) AND ";
            }
            else
            {
                varSqlStr += " ( batchhead.BthFilial = '' OR batchhead.BthFilial IS NULL ) AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Returns a complete query, not a fragment: select, filial and batch-type terms, then
        /// newest-first order.
        /// </summary>
        public static string funcGetBatchHeadSqlStr(clsAbsDataFilter pclsDataFilter, string pBatchType)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            // Get basic

            string varSqlStr = "Select batchhead.* from BatchHead WHERE ";

            // The filial builder always adds a term for a non-null filter, because an empty
            // selection still becomes the blank/NULL test; so the WHERE is never left without a
            // condition.
            varSqlStr += funcGetBatchHeadFilterByFilialSql(pclsDataFilter);

            // BatchAut keeps rows with BthSystem 'X' and BatchMan keeps blank or NULL ones; any
            // other pBatchType adds no system term. The comparison goes through IsEqual with
            // nCompare.
            if (clsFunction.IsEqual(pBatchType, "BatchAut", nCompare: true))
            {
                varSqlStr += " ( BthSystem = 'X' ) AND ";
            }
            else if (clsFunction.IsEqual(pBatchType, "BatchMan", nCompare: true))
            {
                varSqlStr += " ( BthSystem = '' OR BthSystem IS NULL ) AND ";
            }

            // Every appended term ends in " AND ", so the last one is handed to funcClearEnd
            // before ORDER BY is attached. Example: BatchMan with one filial f gives ... WHERE
            // batchhead.BthFilial IN ( 'f' ) AND ( BthSystem = '' OR BthSystem IS NULL ) ORDER BY
            // BthDate DESC, BthTime DESC.
            varSqlStr = clsFunction.funcClearEnd(varSqlStr, " AND ");

            // Get Order By

            varSqlStr += " ORDER BY BthDate DESC, BthTime DESC";

            return varSqlStr;

        }

        /// <summary>
        /// Returns a complete docfiscal query whose only condition is the filial term, with rows
        /// ordered newest DocDate first.
        /// </summary>
        public static string funcGetDocFiscalItemSqlStr(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            // Get basic

            string varSqlStr = "Select docfiscal.* from docfiscal WHERE ";

            // As in the batch query, the filial term is always present, and its trailing AND is
            // handed to funcClearEnd right away.
            varSqlStr += funcGetDocFiscalFilterByFilialSql(pclsDataFilter);
            varSqlStr = clsFunction.funcClearEnd(varSqlStr, " AND ");

            // Get Order By

            varSqlStr += " ORDER BY DocDate DESC";

            return varSqlStr;

        }

        /// <summary>
        /// Filial restriction for partner queries, using the partnerfilial alias.
        /// </summary>
        public static string funcGetPartnerFilterByFilialSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;
            string varFilialList = string.Empty;

            foreach (FilialView varFilialView in pclsDataFilter.FilialList)
            {
                if (varFilialView == null) { continue; }
                varFilialList += "'" + varFilialView.CNPJ + "'" + ",";
            }

            // Unlike the other filial builders, an empty selection adds no term here, so every
            // partner stays visible when no filial is chosen.
            if (!clsFunction.IsEmpty(varFilialList))
            {
                varSqlStr += " partnerfilial.Filial IN ( " + clsFunction.funcClearEnd(varFilialList, ",") + " ) AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Date restriction on document, where the filter's DateType names the column.
        /// </summary>
        public static string funcGetDocFilterByDtAutSql(clsAbsDataFilter pclsDataFilter)
        {

            // https://dba.stackexchange.com/questions/41499/how-can-i-create-a-sargable-predicate-with-a-column-that-concatenates-a-year-and

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // DateType is spliced in as a column name, so it must name a column of document. Both
            // dates give BETWEEN, which includes both ends. A single date gives an open-ended >=
            // or <=. No dates give an empty string.
            if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate) && !clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                // Both bounds pass through funcDbaDate and are quoted. For example, begin b and
                // end e give document.<DateType> BETWEEN '<funcDbaDate(b)>' AND '<funcDbaDate(e)>'
                // AND.
                varSqlStr += " document." + pclsDataFilter.DateType + " BETWEEN '" +
                           clsFunction.funcDbaDate(pclsDataFilter.BeginDate) + "' AND '" +
                           clsFunction.funcDbaDate(pclsDataFilter.EndDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate))
            {

                varSqlStr += " document." + pclsDataFilter.DateType + "  >= '" +
                    clsFunction.funcDbaDate(pclsDataFilter.BeginDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                varSqlStr += " document." + pclsDataFilter.DateType + "  <= '" +
                    clsFunction.funcDbaDate(pclsDataFilter.EndDate) + "' AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Same three-way date rule as the document version, applied to due headers.
        /// </summary>
        public static string funcGetDueHeaderFilterByDtAutSql(clsAbsDataFilter pclsDataFilter)
        {

            // https://dba.stackexchange.com/questions/41499/how-can-i-create-a-sargable-predicate-with-a-column-that-concatenates-a-year-and

            if (pclsDataFilter == null) { return string.Empty; }

            // The column is fixed to DataDue, so the filter's DateType has no effect for due
            // headers.
            string varDateType = "DataDue";
            string varSqlStr = string.Empty;

            if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate) && !clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                varSqlStr += " dueheader." + varDateType + " BETWEEN '" +
                           clsFunction.funcDbaDate(pclsDataFilter.BeginDate) + "' AND '" +
                           clsFunction.funcDbaDate(pclsDataFilter.EndDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate))
            {

                varSqlStr += " dueheader." + varDateType + "  >= '" +
                    clsFunction.funcDbaDate(pclsDataFilter.BeginDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                varSqlStr += " dueheader." + varDateType + "  <= '" +
                    clsFunction.funcDbaDate(pclsDataFilter.EndDate) + "' AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Date restriction on docfiscal, compared at month granularity.
        /// </summary>
        private static string funcGetDocFiscalFilterByDataSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate) && !clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                // Each date is normalised with funcDbaDate and parsed back to a DateTime by
                // funcGetDate, so that it can be reformatted.
                DateTime varBeginDate = clsFunction.funcGetDate(clsFunction.funcDbaDate(pclsDataFilter.BeginDate));
                DateTime varEndDate = clsFunction.funcGetDate(clsFunction.funcDbaDate(pclsDataFilter.EndDate));

                // The custom format keeps only year and month joined by a literal dot. A begin and
                // end date in the same month therefore print the same text, and the comparison
                // runs against DocDate as a string.
                varSqlStr += string.Format(" docfiscal.DocDate BETWEEN '{0:yyyy.MM}' AND '{1:yyyy.MM}' AND ", varBeginDate, varEndDate);

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate))
            {

                DateTime varBeginDate = clsFunction.funcGetDate(clsFunction.funcDbaDate(pclsDataFilter.BeginDate));
                varSqlStr += string.Format(" docfiscal.DocDate >= '{0:yyyy.MM}' AND ", varBeginDate);

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                DateTime varEndDate = clsFunction.funcGetDate(clsFunction.funcDbaDate(pclsDataFilter.EndDate));
                varSqlStr += string.Format(" docfiscal.DocDate <= '{0:yyyy.MM}' AND ", varEndDate);

            }

            return varSqlStr;

        }

        private static string funcGetBatchHeadFilterByDataSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // BthDate bounds are formatted with funcParDate rather than funcDbaDate; the BETWEEN,
            // >= and <= choice is otherwise the same as in the other date filters.
            if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate) && !clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                varSqlStr += " batchhead.BthDate BETWEEN '" + clsFunction.funcParDate(pclsDataFilter.BeginDate) + "' AND '" +
                                   clsFunction.funcParDate(pclsDataFilter.EndDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate))
            {

                varSqlStr += " batchhead.BthDate >= '" + clsFunction.funcParDate(pclsDataFilter.BeginDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                varSqlStr += " batchhead.BthDate <= '" + clsFunction.funcParDate(pclsDataFilter.EndDate) + "' AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Callers must pass a non-null filter, because BeginDate is read directly. DatUpdt bounds
        /// use funcParDate.
        /// </summary>
        public static string funcGetPartnerFilterByDatUpdtSql(clsAbsDataFilter pclsDataFilter)
        {

            string varSqlStr = string.Empty;

            // Both dates give an inclusive BETWEEN, one date gives an open-ended comparison, and
            // no dates give an empty string.
            if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate) && !clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                varSqlStr += " partner.DatUpdt BETWEEN '" + clsFunction.funcParDate(pclsDataFilter.BeginDate) + "' AND '" +
                              clsFunction.funcParDate(pclsDataFilter.EndDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.BeginDate))
            {

                varSqlStr += " partner.DatUpdt >= '" + clsFunction.funcParDate(pclsDataFilter.BeginDate) + "' AND ";

            }
            else if (!clsFunction.IsEmpty(pclsDataFilter.EndDate))
            {

                varSqlStr += " partner.DatUpdt <= '" + clsFunction.funcParDate(pclsDataFilter.EndDate) + "' AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Filters documents by whether an XML is present.
        /// </summary>
        public static string funcGetDocFilterByHasXmlSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // The XOR means the filter acts only when exactly one of ComXml and SemXml is set;
            // both set or neither set leave HasXML unrestricted.
            if (pclsDataFilter.FilterByComXml ^ pclsDataFilter.FilterBySemXml)
            {

                if (pclsDataFilter.FilterByComXml)
                {
                    varSqlStr += " ( document.HasXML = 'X' ) AND ";
                }
                else if (pclsDataFilter.FilterBySemXml)
                {
                    varSqlStr += " ( document.HasXML = '' OR document.HasXML IS NULL ) AND ";
                }

            }

            return varSqlStr;

        }

        /// <summary>
        /// Filters documents by the validation result of their XML.
        /// </summary>
        public static string funcGetDocFilterByXmlStaSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // Only one of XmlErr and XmlVld may be set, as with the other paired flags. Either
            // way, the document must first have HasXML 'X'.
            if (pclsDataFilter.FilterByXmlErr ^ pclsDataFilter.FilterByXmlVld)
            {

                varSqlStr += " ( document.HasXML = 'X' ) AND ";

                if (pclsDataFilter.FilterByXmlErr)
                {
                    // A new clsValidatorService is created on each call to produce the IN list
                    // text for the error case; the valid case instead requires a blank or NULL
                    // XmlError.
                    varSqlStr += " ( document.XmlError IN ( " + new clsValidatorService().funcGetSqlInList() + " ) ) AND ";
                }
                else if (pclsDataFilter.FilterByXmlVld)
                {
                    varSqlStr += " ( document.XmlError = '' OR document.XmlError IS NULL ) AND ";
                }

            }

            return varSqlStr;

        }

        /// <summary>
        /// Produces the same text as funcGetDocFilterByHasXmlSql for the same ComXml and SemXml
        /// flags.
        /// </summary>
        public static string funcGetDocFilterByXmlSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            if (pclsDataFilter.FilterByComXml ^ pclsDataFilter.FilterBySemXml)
            {

                if (pclsDataFilter.FilterByComXml)
                {
                    varSqlStr += " ( document.HasXML = 'X' ) AND ";
                }
                else if (pclsDataFilter.FilterBySemXml)
                {
                    varSqlStr += " ( document.HasXML = '' OR document.HasXML IS NULL ) AND ";
                }

            }

            return varSqlStr;

        }

        /// <summary>
        /// Filters documents by whether a fiscal registration date exists.
        /// </summary>
        public static string funcGetDocFilterByHasLancFiscSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // Exactly one of ComLancFisc and SemLancFisc must be set. Com requires a DtRegFisc
            // that is neither blank nor NULL; Sem requires a blank or NULL one.
            if (pclsDataFilter.FilterByComLancFisc ^ pclsDataFilter.FilterBySemLancFisc)
            {

                if (pclsDataFilter.FilterByComLancFisc)
                {
                    varSqlStr += " ( document.DtRegFisc <> '' AND document.DtRegFisc IS NOT NULL ) AND ";
                }
                else if (pclsDataFilter.FilterBySemLancFisc)
                {
                    varSqlStr += " ( document.DtRegFisc = '' OR document.DtRegFisc IS NULL ) AND ";
                }

            }

            return varSqlStr;

        }

        /// <summary>
        /// Returns the Emitida = 'X' test for any non-null filter and ignores its flags;
        /// funcGetDocFilterByEmitterSqlAsync decides when it applies.
        /// </summary>
        public static string funcGetDocsByTomaEmitterSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // For example, any non-null filter gives ( document.Emitida = 'X' ) AND.
            varSqlStr += " ( document.Emitida = 'X' ) AND ";

            return varSqlStr;

        }

        /// <summary>
        /// Builds the condition for documents issued by third parties, optionally admitting own
        /// documents of the listed models.
        /// </summary>
        public static async Task<string> funcGetDocsByTercEmitterSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            // Only whether EmitDocInb is empty matters. Its value is never parsed, so the model
            // list in the SQL below stays fixed at 55, 65 and 59.
            string varEmitDocInboundModelList = await _clsDataParam.funcGetAsync("EmitDocInb", true, true, false);

            string varSqlStr = string.Empty;

            // An empty parameter keeps only documents with a blank or NULL Emitida.
            if (clsFunction.IsEmpty(varEmitDocInboundModelList))
            {

                varSqlStr += " ( document.Emitida = '' OR document.Emitida IS NULL) AND ";

            }
            else
            {

                varSqlStr += " (  ";

                // The grouping reads as (tpDoc '0' AND model in the list AND Emitida 'X') OR
                // Emitida blank/NULL. With the parameter set, documents marked with Emitida 'X' of
                // those models and tpDoc '0' therefore pass alongside third-party ones.
                varSqlStr +=
                        "   ( ( document.tpDoc = '0' ) AND " +
                        "     ( document.model IN ( '55', '65', '59' ) AND " +
                        "     ( document.Emitida = 'X' ) ) " +
                        "   OR " +
                        "     ( document.Emitida = '' OR document.Emitida IS NULL) " +
                        "   ) ";

                varSqlStr += " ) AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Filters documents by manifest code; every checked flag adds one alternative.
        /// </summary>
        public static string funcGetDocsByManifestSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // All alternatives are ORed. FilterByWhtManifest admits documents with no ManifCode
            // yet, alongside any specific codes chosen below.
            if (pclsDataFilter.FilterByWhtManifest)
            {

                varSqlStr += " document.ManifCode = '' OR document.ManifCode IS NULL OR";

            }

            // NFe

            if (pclsDataFilter.FilterByNFeConfirm)
            {

                // The compared code values come from the shared clsDFeCodes instance; the NFSe and
                // CTe branches below follow the same pattern.
                varSqlStr += " document.ManifCode = '" + varclsDFeCodes.GetNFeConfirm() + "' OR";

            }

            if (pclsDataFilter.FilterByNFeUnknow)
            {

                varSqlStr += " document.ManifCode = '" + varclsDFeCodes.GetNFeUnknow() + "' OR";

            }

            if (pclsDataFilter.FilterByNFeDisagree)
            {

                varSqlStr += " document.ManifCode = '" + varclsDFeCodes.GetNFeDisagree() + "' OR";

            }

            if (pclsDataFilter.FilterByNFeAcknow)
            {

                varSqlStr += " document.ManifCode = '" + varclsDFeCodes.GetNFeAcknow() + "' OR";

            }

            // CTe

            if (pclsDataFilter.FilterByCTeDisagree)
            {

                varSqlStr += " document.ManifCode = '" + varclsDFeCodes.GetCTeDisagree() + "' OR";

            }

            // NFSe

            if (pclsDataFilter.FilterByNFSeConfirm)
            {

                varSqlStr += " document.ManifCode = '" + varclsDFeCodes.GetNFSeConfirm() + "' OR";

            }

            if (pclsDataFilter.FilterByNFSeDisagree)
            {

                varSqlStr += " document.ManifCode = '" + varclsDFeCodes.GetNFSeDisagree() + "' OR";

            }

            // No checked flag gives an empty string, so the manifest code is left unrestricted.
            if (!clsFunction.IsEmpty(varSqlStr))
            {

                // The items end in "OR" without a trailing space, so funcClearEnd is given "OR".
                // For example, Wht plus NFeConfirm gives ( ManifCode = '' OR ManifCode IS NULL OR
                // ManifCode = '<confirm code>' ) AND.
                varSqlStr = " ( " + clsFunction.funcClearEnd(varSqlStr, "OR") + " ) AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Combines six groups of logistic and comex flags into one predicate.
        /// </summary>
        public static async Task<string> funcGetDocsByLogisticSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr01 = string.Empty;

            // Within a group, the checked options are ORed. Each non-empty group is wrapped and
            // closed with AND, so a document must meet at least one option of every group that has
            // something checked.
            if (pclsDataFilter.FilterByOperIntMun)
            {

                // These options match on the first character of CFOPList. The second group below
                // uses the 2 and 6 prefixes, and import uses the 3 prefix.
                varSqlStr01 += " ( document.CFOPList LIKE '1%' OR document.CFOPList LIKE '5%' ) OR ";

            }

            if (pclsDataFilter.FilterByOperIntEst)
            {

                varSqlStr01 += " ( document.CFOPList LIKE '2%' OR document.CFOPList LIKE '6%' ) OR ";

            }

            if (pclsDataFilter.FilterByOperExpDir)
            {

                // The CFOPs come from a comma-separated parameter, with empty pieces removed by
                // Split. Each non-blank entry, trimmed, becomes a contains match anywhere in
                // CFOPList.
                string[] varExpDirCfopList = (await _clsDataParam.funcGetAsync("Exp-Dir-NFe-Mae-Cfop-List", true, true)).Split(
                    new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var varExpDirCfop in varExpDirCfopList)
                {
                    if (!clsFunction.IsEmpty(varExpDirCfop))
                    {
                        varSqlStr01 += " ( document.CFOPList LIKE '%" + varExpDirCfop.Trim() + "%' ) OR ";
                    }
                }

            }

            if (pclsDataFilter.FilterByOperExpInd)
            {

                string[] varExpIndCfopList = (await _clsDataParam.funcGetAsync("Exp-Ind-NFe-Mae-Cfop-List", true, true)).Split(
                    new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var varExpIndCfop in varExpIndCfopList)
                {
                    if (!clsFunction.IsEmpty(varExpIndCfop))
                    {
                        varSqlStr01 += " ( document.CFOPList LIKE '%" + varExpIndCfop.Trim() + "%' ) OR ";
                    }
                }

            }

            if (pclsDataFilter.FilterByOperImport)
            {

                varSqlStr01 += " ( document.CFOPList LIKE '3%' ) OR ";

            }

            // Requires both a non-blank CodISuf and a VlrICMSDeson that is not '0', blank or NULL.
            if (pclsDataFilter.FilterByOperSuframa)
            {

                varSqlStr01 += " ( ( document.CodISuf IS NOT NULL AND document.CodISuf <> '' ) AND ";
                // VlrICMSDeson has no table prefix, so the column must resolve without ambiguity
                // in the caller's query.
                varSqlStr01 += " ( VlrICMSDeson <> '0' AND VlrICMSDeson <> '' AND VlrICMSDeson IS NOT NULL ) ) OR ";

            }

            if (!clsFunction.IsEmpty(varSqlStr01))
            {
                varSqlStr01 = "( " + clsFunction.funcClearEnd(varSqlStr01, " OR ") + " ) AND ";
            }

            string varSqlStr02 = string.Empty;

            // Checking both Com and Sem in a pair ORs the two tests, which admits every document;
            // checking neither omits the group entirely. The same holds for the MDFe and both Suf
            // pairs.
            if (pclsDataFilter.FilterByComCTeDoc)
            {

                varSqlStr02 += " ( document.HasCTeEvent = 'X' )  OR ";

            }

            if (pclsDataFilter.FilterBySemCTeDoc)
            {

                varSqlStr02 += " ( document.HasCTeEvent = '' OR document.HasCTeEvent IS NULL  ) OR ";

            }

            if (!clsFunction.IsEmpty(varSqlStr02))
            {
                varSqlStr02 = "( " + clsFunction.funcClearEnd(varSqlStr02, " OR ") + " ) AND ";
            }

            string varSqlStr03 = string.Empty;

            if (pclsDataFilter.FilterByComMDFeDoc)
            {

                varSqlStr03 += " ( document.HasMDFeEvent = 'X' ) OR ";

            }

            if (pclsDataFilter.FilterBySemMDFeDoc)
            {

                varSqlStr03 += " ( document.HasMDFeEvent = '' OR document.HasMDFeEvent IS NULL ) OR ";

            }

            if (!clsFunction.IsEmpty(varSqlStr03))
            {
                varSqlStr03 = "( " + clsFunction.funcClearEnd(varSqlStr03, " OR ") + " ) AND ";
            }

            string varSqlStr04 = string.Empty;

            if (pclsDataFilter.FilterByComSufVistDoc)
            {

                varSqlStr04 += " ( document.HasSufVistEvent = 'X' ) OR ";

            }

            if (pclsDataFilter.FilterBySemSufVistDoc)
            {

                varSqlStr04 += " ( document.HasSufVistEvent = ''  OR document.HasSufVistEvent IS NULL ) OR ";

            }

            if (!clsFunction.IsEmpty(varSqlStr04))
            {
                varSqlStr04 = "( " + clsFunction.funcClearEnd(varSqlStr04, " OR ") + " ) AND ";
            }

            string varSqlStr05 = string.Empty;

            if (pclsDataFilter.FilterByComSufInteDoc)
            {

                varSqlStr05 += " ( document.HasSufInteEvent = 'X' ) OR ";

            }

            if (pclsDataFilter.FilterBySemSufInteDoc)
            {

                varSqlStr05 += " ( document.HasSufInteEvent = '' OR document.HasSufInteEvent IS NULL ) OR ";

            }

            if (!clsFunction.IsEmpty(varSqlStr05))
            {
                varSqlStr05 = "( " + clsFunction.funcClearEnd(varSqlStr05, " OR ") + " ) AND ";
            }

            string varSqlStr06 = string.Empty;

            // Each ComexAverbStat letter S, P, C and E maps to one flag, and they are ORed like
            // the other groups.
            if (pclsDataFilter.FilterByComexAverbSemR)
            {

                varSqlStr06 += " ( document.ComexAverbStat = 'S' ) OR ";

            }

            if (pclsDataFilter.FilterByComexAverbParc)
            {

                varSqlStr06 += " ( document.ComexAverbStat = 'P' ) OR ";

            }

            if (pclsDataFilter.FilterByComexAverbDone)
            {

                varSqlStr06 += " ( document.ComexAverbStat = 'C' ) OR ";

            }

            if (pclsDataFilter.FilterByComexAverbExcs)
            {

                varSqlStr06 += " ( document.ComexAverbStat = 'E' ) OR ";

            }

            if (!clsFunction.IsEmpty(varSqlStr06))
            {
                varSqlStr06 = "( " + clsFunction.funcClearEnd(varSqlStr06, " OR ") + " ) AND ";
            }

            // When the feature type for consReportDocNFeAverConf contains LOCK, the already built
            // comex group is discarded, so those four flags have no effect.
            if (clsFunction.Contains(await _clsFeatService.funcGetFeatTypeAsync(
                clsFeatureService.consReportDocNFeAverConf, true), "LOCK"))
            {
                varSqlStr06 = string.Empty;
            }

            // The groups are joined in a fixed order. Each group already ends in " AND ", so the
            // result can be appended directly to other predicates.
            return varSqlStr01 + varSqlStr02 + varSqlStr03 + varSqlStr04 + varSqlStr05 + varSqlStr06;

        }

        /// <summary>
        /// Chooses between the own-emitter and third-party-emitter builders.
        /// </summary>
        public static async Task<string> funcGetDocFilterByEmitterSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // With exactly one of TomaEmitter and TercEmitter set, the matching builder is used;
            // both set or neither set give no emitter term.
            if (pclsDataFilter.FilterByTomaEmitter ^ pclsDataFilter.FilterByTercEmitter)
            {
                if (pclsDataFilter.FilterByTomaEmitter)
                {
                    varSqlStr += funcGetDocsByTomaEmitterSql(pclsDataFilter);
                }
                else if (pclsDataFilter.FilterByTercEmitter)
                {
                    varSqlStr += await funcGetDocsByTercEmitterSqlAsync(pclsDataFilter);
                }

            }

            return varSqlStr;

        }

        /// <summary>
        /// Builds an OR list over the TAG column from the filter's TaggerList.
        /// </summary>
        public static string funcGetDocFilterByTagSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // Entries are read without a null check, so TaggerList must not hold null tags.
            foreach (Tag varTag in pclsDataFilter.TaggerList)
            {

                string varTagCode = clsFunction.funcGetValue(varTag.Code, "");

                // A code of empty, NULL or null stands for untagged documents. The blank/NULL test
                // is added once, guarded by looking for NULL in the text built so far.
                if (clsFunction.IsEqual(varTag.Code, "", "NULL", "null", nCompare: false))
                {
                    if (!clsFunction.Contains(varSqlStr, "NULL"))
                    {
                        varSqlStr += " document.TAG = '' OR document.TAG IS NULL OR";
                    }
                }
                else
                {
                    // Every other code is compared exactly. For example, codes A and empty give (
                    // TAG = 'A' OR TAG = '' OR TAG IS NULL ) AND.
                    varSqlStr += " document.TAG = '" + varTag.Code + "' OR";
                }

            }

            // An empty TaggerList leaves the string empty, so no tag restriction is added.
            if (!clsFunction.IsEmpty(varSqlStr))
            {

                varSqlStr = " ( " + clsFunction.funcClearEnd(varSqlStr, "OR") + " ) AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Chooses between "the filial is the TomaID" and "a third party is the TomaID".
        /// </summary>
        public static string funcGetDocFilterByOwnerInBoundSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // Only one of TomaOwner and TercOwner may be set; both set or neither set give no
            // owner term.
            if (pclsDataFilter.FilterByTomaOwner ^ pclsDataFilter.FilterByTercOwner)
            {

                if (pclsDataFilter.FilterByTomaOwner)
                {
                    varSqlStr += funcGetDocByFilialIsTomadorSql(pclsDataFilter);
                }
                else if (pclsDataFilter.FilterByTercOwner)
                {
                    varSqlStr += funcGetDocByTercrIsTomadorSql(pclsDataFilter);
                }

            }

            return varSqlStr;

        }

        /// <summary>
        /// IN with a single column compares TomaID to the same row's Filial, so the row passes when
        /// the two are equal.
        /// </summary>
        public static string funcGetDocByFilialIsTomadorSql(clsAbsDataFilter pclsDataFilter)
        {
            if (pclsDataFilter == null) { return string.Empty; }
            return string.Empty +
                " document.TomaID IN ( document.Filial ) AND ";
        }

        /// <summary>
        /// This is the complement: TomaID differs from Filial, or is blank or NULL. If Filial is
        /// NULL and TomaID is not blank, NOT IN evaluates to unknown and the row is excluded.
        /// </summary>
        public static string funcGetDocByTercrIsTomadorSql(clsAbsDataFilter pclsDataFilter)
        {
            if (pclsDataFilter == null) { return string.Empty; }
            return string.Empty +
                " ( document.TomaID NOT IN ( document.Filial ) OR ( document.TomaID = '' OR document.TomaID IS NULL ) ) AND ";
        }

        /// <summary>
        /// Produces the same text as funcGetDocFilterByOwnerInBoundSql for the same flags.
        /// </summary>
        public static string funcGetDocFilterByOwnerInOutSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            if (pclsDataFilter.FilterByTomaOwner ^ pclsDataFilter.FilterByTercOwner)
            {

                if (pclsDataFilter.FilterByTomaOwner)
                {
                    varSqlStr += funcGetDocByFilialIsTomadorSql(pclsDataFilter);
                }
                else if (pclsDataFilter.FilterByTercOwner)
                {
                    varSqlStr += funcGetDocByTercrIsTomadorSql(pclsDataFilter);
                }

            }

            return varSqlStr;

        }

        /// <summary>
        /// Turns (model code, checked) pairs into a Model predicate that respects the
        /// ACCESS-DOCMODEL VIEW right of each code; pDocModelList must not be null.
        /// </summary>
        private static async Task<string> funcGetSqlDocModelFilterAsync(List<Tuple<string, bool>> pDocModelList)
        {

            string varModelAccessList = string.Empty;
            string varModelLockedList = string.Empty;

            // An empty list also counts as "none checked" because 0 equals 0. Its loop adds
            // nothing, so the method returns an empty string.
            var varDocModelCount = pDocModelList.Count;
            var varNoneCheckedCount = pDocModelList.Where(varDocModel => varDocModel.Item2 == false).Count();
            // With nothing checked, every model is sorted only by access, so the checkbox state
            // cannot hide a permitted model.
            var varNoneCheckedDocModel = (varNoneCheckedCount == varDocModelCount);

            foreach (Tuple<string, bool> varDocModel in pDocModelList)
            {

                // One access query is made per model code, awaited in sequence.
                bool varDocModelAccess = await _clsDataAuthAccess.funcHasAccessAsync("ACCESS-DOCMODEL", "VIEW", varDocModel.Item1);

                // Definimos acesso se nenhum está marcado (nCheck=nAccess)
                if (varNoneCheckedDocModel && varDocModelAccess)
                {
                    // The leading space and trailing comma of each entry are removed later by
                    // funcClearEnd and Trim.
                    varModelAccessList += " '" + varDocModel.Item1 + "',";
                }
                else if (varNoneCheckedDocModel)
                {
                    varModelLockedList += " '" + varDocModel.Item1 + "',";
                }
                else if (varDocModelAccess && varDocModel.Item2)
                {
                    // Once anything is checked, a checked model goes to the access list or the
                    // locked list according to its right, and unchecked models are left out of
                    // both.
                    varModelAccessList += " '" + varDocModel.Item1 + "',";
                }
                else if (!varDocModelAccess && varDocModel.Item2)
                {
                    varModelLockedList += " '" + varDocModel.Item1 + "',";
                }

            }

            varModelAccessList = clsFunction.funcClearEnd(varModelAccessList, ",").Trim();
            varModelLockedList = clsFunction.funcClearEnd(varModelLockedList, ",").Trim();

            string varSqlStr = string.Empty;

            // The access list wins, so only those models pass. Example: NFe and CTe checked with
            // access only to 55 gives document.Model IN (  '55' ) AND.
            if (!clsFunction.IsEmpty(varModelAccessList))
            {
                varSqlStr = " document.Model IN (  " + varModelAccessList + " ) AND ";
            }
            else if (!clsFunction.IsEmpty(varModelLockedList))
            {
                varSqlStr = " document.Model NOT IN (  " + varModelLockedList + " ) AND ";
                if (clsFunction.IsEmpty(varModelAccessList))
                {
                    // Reached only when every relevant model is locked. The ( 1 = 2 ) term makes
                    // the whole predicate false, so no document passes.
                    varSqlStr += " ( 1 = 2 ) AND ";
                }
            }

            return varSqlStr;

        }

        /// <summary>
        /// Limits results to models 55, 65 and 59, treating other checked models as a request for
        /// nothing.
        /// </summary>
        public static async Task<string> funcGetDocFilterByNFeNFCeCFeSatOnlySqlAsync(clsAbsDataFilter pclsDataFilter)
        {
            string varSqlStr = string.Empty;

            if (pclsDataFilter == null) { return varSqlStr; }

            // These are the three target models, run through the access logic.
            List<Tuple<string, bool>> varDocModelList = new List<Tuple<string, bool>>() {
                    new Tuple<string, bool>("55", pclsDataFilter.FilterByNFe),
                    new Tuple<string, bool>("65", pclsDataFilter.FilterByNFCe),
                    new Tuple<string, bool>("59", pclsDataFilter.FilterByCFeSat) };

            // This list is used only to detect that the user checked some other model.
            List<Tuple<string, bool>> varDocModelList000 = new List<Tuple<string, bool>>() {
                    new Tuple<string, bool>("57", pclsDataFilter.FilterByCTe),
                    new Tuple<string, bool>("67", pclsDataFilter.FilterByCTeOs),
                    new Tuple<string, bool>("58", pclsDataFilter.FilterByMDFe),
                    new Tuple<string, bool>("95", pclsDataFilter.FilterByNFSe)};

            // If any of 55, 65 or 59 is checked, access decides among them. If only other models
            // are checked, ( 1 = 2 ) returns nothing. If nothing is checked, the three go through
            // the none-checked access path.
            if (varDocModelList.Any(r => r.Item2))
            {
                varSqlStr = await funcGetSqlDocModelFilterAsync(varDocModelList);
            }
            else if (varDocModelList000.Any(r => r.Item2))
            {
                varSqlStr = " ( 1 = 2 ) AND ";
            }
            else
            {
                varSqlStr = await funcGetSqlDocModelFilterAsync(varDocModelList);
            }

            return varSqlStr;
        }

        /// <summary>
        /// With a single entry, an unchecked NFCe counts as none checked, so access alone decides;
        /// the CFeSat and NFSe variants below behave the same way.
        /// </summary>
        public static async Task<string> funcGetDocFilterByNFCeOnlySqlAsync(clsAbsDataFilter pclsDataFilter)
        {
            if (pclsDataFilter == null) { return string.Empty; }

            return
            await funcGetSqlDocModelFilterAsync(new List<Tuple<string, bool>>() {
                    new Tuple<string, bool>("65", pclsDataFilter.FilterByNFCe)
            });

        }

        public static async Task<string> funcGetDocFilterByCFeSatOnlySqlAsync(clsAbsDataFilter pclsDataFilter)
        {
            if (pclsDataFilter == null) { return string.Empty; }

            return
            await funcGetSqlDocModelFilterAsync(new List<Tuple<string, bool>>() {
                    new Tuple<string, bool>("59", pclsDataFilter.FilterByCFeSat)
            });

        }

        /// <summary>
        /// CTe and CTeOs are judged together: if either is checked, only checked ones count; if
        /// neither is, both are judged by access.
        /// </summary>
        public static async Task<string> funcGetDocFilterByCTeOnlySqlAsync(clsAbsDataFilter pclsDataFilter)
        {
            if (pclsDataFilter == null) { return string.Empty; }

            return
            await funcGetSqlDocModelFilterAsync(new List<Tuple<string, bool>>() {
                    new Tuple<string, bool>("57", pclsDataFilter.FilterByCTe),
                    new Tuple<string, bool>("67", pclsDataFilter.FilterByCTeOs)
            });

        }

        public static async Task<string> funcGetDocFilterByNFSeOnlySqlAsync(clsAbsDataFilter pclsDataFilter)
        {
            if (pclsDataFilter == null) { return string.Empty; }

            return
            await funcGetSqlDocModelFilterAsync(new List<Tuple<string, bool>>() {
                    new Tuple<string, bool>("95", pclsDataFilter.FilterByNFSe),
            });

        }

        /// <summary>
        /// All seven models at once: the same access-aware rule as above, across every model flag.
        /// </summary>
        public static async Task<string> funcGetDocFilterByModelSqlAsync(clsAbsDataFilter pclsDataFilter)
        {
            if (pclsDataFilter == null) { return string.Empty; }

            return
            await funcGetSqlDocModelFilterAsync(new List<Tuple<string, bool>>() {
                    new Tuple<string, bool>("55", pclsDataFilter.FilterByNFe),
                    new Tuple<string, bool>("57", pclsDataFilter.FilterByCTe),
                    new Tuple<string, bool>("67", pclsDataFilter.FilterByCTeOs),
                    new Tuple<string, bool>("58", pclsDataFilter.FilterByMDFe),
                    new Tuple<string, bool>("65", pclsDataFilter.FilterByNFCe),
                    new Tuple<string, bool>("59", pclsDataFilter.FilterByCFeSat),
                    new Tuple<string, bool>("95", pclsDataFilter.FilterByNFSe),
            });

        }

        /// <summary>
        /// Filters documents by status through the Canceled column.
        /// </summary>
        public static string funcGetDocFilterByAprCanSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // Each status flag adds one alternative and all are ORed. Approved means blank or
            // NULL, and the other flags match X, I, D and R.
            if (pclsDataFilter.FilterByDocApr)
            {

                varSqlStr += " ( document.Canceled = '' OR document.Canceled IS NULL ) OR";

            }
            if (pclsDataFilter.FilterByDocCan)
            {

                varSqlStr += " ( document.Canceled = 'X' ) OR";

            }
            if (pclsDataFilter.FilterByDocInu)
            {

                varSqlStr += " ( document.Canceled = 'I' ) OR";

            }
            if (pclsDataFilter.FilterByDocDen)
            {

                varSqlStr += " ( document.Canceled = 'D' ) OR";

            }
            if (pclsDataFilter.FilterByDocRej)
            {

                varSqlStr += " ( document.Canceled = 'R' ) OR";

            }

            // No flag set gives an empty string, which leaves every status visible.
            if (!clsFunction.IsEmpty(varSqlStr))
            {
                varSqlStr = " ( " + clsFunction.funcClearEnd(varSqlStr, "OR") + " ) AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Builds a CFOP contains condition from the Exp-Ind-NFe-Reme-Cfop-List parameter.
        /// </summary>
        public static async Task<string> funcGetExpIndRemCfopSqlAsync()
        {

            string varSqlStr = string.Empty;

            var varclsDataParam = new clsDataParameter();
            // The parameter is read through a new clsDataParameter rather than the shared static
            // one.
            string varCfopList = await varclsDataParam.funcGetAsync("Exp-Ind-NFe-Reme-Cfop-List", true, true);

            // A comma means several CFOPs, each ORed as a contains match by funcGetSqlStrLike.
            // Otherwise the whole value is one contains match. An empty value gives LIKE '%%',
            // which matches any non-NULL cfoplist.
            if (varCfopList.Contains(","))
            {
                varSqlStr += funcGetSqlStrLike(varCfopList, "document.cfoplist");
            }
            else
            {
                varSqlStr += "document.cfoplist LIKE '%" + varCfopList + "%' AND ";
            }


            return varSqlStr;

        }

        /// <summary>
        /// Builds a CFOP condition that covers both the direct and the indirect mother lists.
        /// </summary>
        public static async Task<string> funcGetExportBalanceCfopSqlAsync()
        {
            string varSqlStr = string.Empty;

            var varclsDataParam = new clsDataParameter();

            string varStatement = await varclsDataParam.funcGetAsync("Exp-Dir-NFe-Mae-Cfop-List", true, true);
            string varStatementInd = await varclsDataParam.funcGetAsync("Exp-Ind-NFe-Mae-Cfop-List", true, true);

            // Both present gives "dir, ind" with any ",," collapsed; only one present gives that
            // one. For example, A,B and C become "A,B, C", and each piece is trimmed later by
            // funcGetSqlStrLike.
            if (!clsFunction.IsEmpty(varStatement))
            {
                varStatement = clsFunction.IsEmpty(varStatementInd) ? varStatement : (varStatement + ", " + varStatementInd).Replace(",,", ",");
            }
            else
            {
                varStatement = varStatementInd;
            }

            // The same single-value and comma-list split as the other CFOP builders.
            if (varStatement.Contains(","))
            {
                varSqlStr += funcGetSqlStrLike(varStatement, "document.cfoplist");
            }
            else
            {
                varSqlStr += "document.cfoplist LIKE '%" + varStatement + "%' AND ";
            }

            return varSqlStr;
        }

        /// <summary>
        /// Same shape as funcGetExpIndRemCfopSqlAsync, over the direct remittance CFOP list.
        /// </summary>
        public static async Task<string> funcGetExpDirRemCfopSqlAsync()
        {

            string varSqlStr = string.Empty;

            var varclsDataParam = new clsDataParameter();
            // A fresh clsDataParameter is used here as well; the comma test below decides between
            // a single contains match and an OR list.
            string varCfopList = await varclsDataParam.funcGetAsync("Exp-Dir-NFe-Reme-Cfop-List", true, true);

            if (varCfopList.Contains(","))
            {
                varSqlStr += funcGetSqlStrLike(varCfopList, "document.cfoplist");
            }
            else
            {
                varSqlStr += "document.cfoplist LIKE '%" + varCfopList + "%' AND ";
            }

            return varSqlStr;

        }

        /// <summary>
        /// Interprets the free-text search box as one document condition, chosen by prefix and by
        /// the shape of the term.
        /// </summary>
        public static async Task<string> funcGetDocFilterBySearchTermSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            // A null SearchTerm becomes empty through funcGetValue, so the search is left
            // unrestricted.
            string varStrBase = clsFunction.funcGetValue(pclsDataFilter.SearchTerm, "");

            if (clsFunction.IsEmpty(varStrBase)) { return string.Empty; }

            if (varStrBase.StartsWith("sql="))
            {

                varSqlStr = varStrBase.Replace("sql=", "");
                varSqlStr += " AND";

                return varSqlStr;

            }

            // Keeping only digits and spaces, then removing all spaces, detects a key typed with
            // separators. If exactly 44 or 50 digits remain, those digits replace the term, so a
            // key pasted in groups becomes its bare digits.
            var varTypeId = Regex.Replace(varStrBase, "[^0-9 ]", "");

            varTypeId = clsFunction.funcClearAllSpaces(varTypeId);

            // Any other digit count leaves the term as typed, letters and punctuation included.
            if (varTypeId.Length == 44) { varStrBase = varTypeId; }
            else if (varTypeId.Length == 50) { varStrBase = varTypeId; }

            // Single quotes are removed before the term is placed inside quoted SQL text, and an
            // upper-case copy is kept for the prefix checks below.
            string varStrClr = varStrBase.Replace("'", "");
            string varStrUpr = varStrClr.ToUpper();

            Int32 varLength = varStrClr.Length;

            varSqlStr = string.Empty;

            string varFeatExtId = clsFeatureService.consSearchInteligent;

            // Every search increments the usage counter of the search feature before the lock
            // check, so searches made while the feature is locked are counted too.
            await new clsDataParameter().funcAddCounterAsync(varFeatExtId + "-CLICKS", false);

            // When the feature is locked, the only search is a contains match on document.num with
            // leading zeros dropped; for example, 000123 becomes num LIKE '%123%'.
            if (clsFunction.Contains(await _clsFeatService.funcGetFeatTypeAsync(varFeatExtId, true), "LOCK"))
            {

                string varNumFormat = varStrClr.TrimStart(new char[] { '0' });
                varSqlStr = " document.num LIKE '%" + varNumFormat + "%' AND ";

                return varSqlStr;

            }

            // This reads the raw SearchTerm length, not the digit-only form, so the key branch
            // runs only when the typed term itself has 44 or 50 characters.
            if (pclsDataFilter.SearchTerm.Length == 44 || pclsDataFilter.SearchTerm.Length == 50)
            {

                string varDocKeyList = "'" + varStrClr + "',";

                // The term plus every reference key that clsDataDocLink returns for it are matched
                // exactly against chave, so linked documents appear with the searched one.
                foreach (var varDocKey in await new clsDataDocLink().funcGetListRefKeyAsync(varStrClr))
                {

                    varDocKeyList += "'" + varDocKey.DocKey + "'" + ",";

                }

                if (!clsFunction.IsEmpty(varDocKeyList))
                {

                    varSqlStr += " document.chave IN ( " + clsFunction.funcClearEnd(varDocKeyList, ",") + " ) AND ";

                }

            }
            else if (varStrUpr.StartsWith("CHAVE"))
            {

                // Prefixes are tested in order on the upper-case term, and the prefix is removed
                // with or without its colon. A comma switches to an exact IN list; otherwise the
                // term is a contains match.
                string varText = varStrUpr.Replace("CHAVE:", "").Replace("CHAVE", "").Trim();

                // The comma test reads the quote-stripped term, but the list is built from the
                // upper-cased text. Listed values are therefore compared in upper case, and the
                // same holds in the CFOP, SERIE, LOTE and NCM branches.
                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "document.chave");
                }
                else
                {
                    varSqlStr += "document.chave LIKE '%" + varText + "%' AND ";
                }

            }
            else if (Regex.IsMatch(varStrClr, @"^\d+$") && varLength.Equals(14))
            {

                // An all-digit term of length 14 is tried before the CNPJ prefix and is matched
                // exactly against EmitId or TomaId.
                varSqlStr += "( document.EmitId = '" + varStrClr + "'" +
                             " OR document.TomaId = '" + varStrClr + "' ) AND ";

            }
            else if (varStrUpr.StartsWith("CNPJ"))
            {

                string varText = varStrUpr.Replace("CNPJ:", "").Replace("CNPJ", "").Trim();

                varSqlStr += "( document.EmitId LIKE '%" + varText + "%'" +
                             " OR document.TomaId LIKE '%" + varText + "%' ) AND ";

            }
            else if (varStrUpr.StartsWith("IE"))
            {

                // This is a plain prefix check, so any term starting with IE, including ordinary
                // words, lands here once the earlier tests fail.
                string varText = varStrUpr.Replace("IE:", "").Replace("IE", "").Trim();

                varSqlStr += "( document.EmitIE LIKE '%" + varText + "%'" +
                             " OR document.TomaIE LIKE '%" + varText + "%' ) AND ";

            }
            else if (Regex.IsMatch(varStrClr, @"^\d+$") && varLength.Equals(11))
            {

                // The exact match for an 11-digit term is tested only after the CNPJ and IE
                // prefixes.
                varSqlStr += "( document.EmitId = '" + varStrClr + "'" +
                             " OR document.TomaId = '" + varStrClr + "' ) AND ";

            }
            else if (varStrUpr.StartsWith("CPF"))
            {

                string varText = varStrUpr.Replace("CPF:", "").Replace("CPF", "").Trim();

                varSqlStr += "( document.EmitId LIKE '%" + varText + "%'" +
                             " OR document.TomaId LIKE '%" + varText + "%' ) AND ";

            }
            else if (varStrUpr.StartsWith("CFOP"))
            {

                string varText = varStrUpr.Replace("CFOP:", "").Replace("CFOP", "").Trim();

                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "document.cfoplist");
                }
                else
                {
                    varSqlStr += "document.cfoplist LIKE '%" + varText + "%' AND ";
                }

            }
            else if (varStrUpr.StartsWith("SERIE"))
            {

                string varText = varStrUpr.Replace("SERIE:", "").Replace("SERIE", "").Trim();

                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "document.serie");
                }
                else
                {
                    varSqlStr += "document.serie LIKE '%" + varText + "%' AND ";
                }

            }
            else if (varStrUpr.StartsWith("LOTE"))
            {

                string varText = varStrUpr.Replace("LOTE:", "").Replace("LOTE", "").Trim();

                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "document.batchnum");
                }
                else
                {
                    varSqlStr += "document.batchnum LIKE '%" + varText + "%' AND ";
                }

            }
            else if (varStrUpr.StartsWith("LT") && varStrUpr.Length == 8)
            {

                // LT followed by six more characters, eight in total, is matched exactly against
                // batchnum; longer words starting with LT fall through. LOTE is checked before
                // this test.
                varSqlStr += "document.batchnum = '" + varStrUpr + "' AND ";

            }
            else if (varStrUpr.StartsWith("NCM"))
            {

                string varText = varStrUpr.Replace("NCM:", "").Replace("NCM", "").Trim();

                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "document.ncmlist");
                }
                else
                {
                    varSqlStr += "document.ncmlist LIKE '%" + varText + "%' AND ";
                }

            }
            else if ((varStrUpr.StartsWith("COMENTARIO") || varStrUpr.StartsWith("COMENTÁRIO")))
            {

                // Both spellings are removed in turn, with and without the colon, so either prefix
                // form leaves just the note text. Without a comma, that text is matched against
                // UPPER(docnote).
                string varText = varStrUpr.Replace("COMENTÁRIO:", "").Replace("COMENTÁRIO", "").Trim();
                varText = varText.Replace("COMENTARIO:", "").Replace("COMENTARIO", "").Trim();

                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "document.docnote");
                }
                else
                {
                    varSqlStr += " UPPER(document.docnote) LIKE '%" + varText.ToUpper() + "%' AND ";
                }

            }
            else if (Regex.IsMatch(varStrClr, @"^\d+$"))
            {

                // Any other all-digit term is searched as a fragment of the key, the CFOP list,
                // the NCM list, both ids and both IEs.
                varSqlStr += "( document.Chave LIKE '%" + varStrClr + "%'" +
                             " OR  document.CFOPList LIKE '%" + varStrClr + "%'" +
                             " OR  document.NCMList  LIKE '%" + varStrClr + "%'" +
                             " OR  document.EmitId   LIKE '%" + varStrClr + "%'" +
                             " OR  document.TomaId   LIKE '%" + varStrClr + "%'" +
                             " OR  document.EmitIE   LIKE '%" + varStrClr + "%'" +
                             " OR  document.TomaIE   LIKE '%" + varStrClr + "%' ) AND ";

            }
            else if (!Regex.IsMatch(varStrClr, @"^\d+$"))
            {
                // A non-numeric term with commas is read as a list of exact document numbers.
                // Without commas, it is a contains match on EmitNome or TomaNome, both
                // upper-cased.
                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varStrClr, "document.num");
                }
                else
                {
                    varSqlStr += "( UPPER(document.EmitNome) LIKE '%" + varStrClr.ToUpper() + "%'" +
                                 " OR  UPPER(document.TomaNome) LIKE '%" + varStrClr.ToUpper() + "%' ) AND ";
                }
            }

            return varSqlStr;

        }

        /// <summary>
        /// The due header version of the search box, with fewer prefixes and num as the main field.
        /// </summary>
        public static async Task<string> funcGetDueHeaderFilterBySearchTermSqlAsync(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varSqlStr = string.Empty;

            string varStrBase = clsFunction.funcGetValue(pclsDataFilter.SearchTerm, "");

            if (clsFunction.IsEmpty(varStrBase)) { return string.Empty; }

            if (varStrBase.StartsWith("sql="))
            {

                varSqlStr = varStrBase.Replace("sql=", "");
                varSqlStr += " AND";

                return varSqlStr;

            }

            // There is no digit-only key normalisation here; the term is used as typed apart from
            // quote removal.
            string varStrClr = varStrBase.Replace("'", "");
            string varStrUpr = varStrClr.ToUpper();

            Int32 varLength = varStrClr.Length;

            varSqlStr = string.Empty;

            string varFeatExtId = clsFeatureService.consSearchInteligent;

            await new clsDataParameter().funcAddCounterAsync(varFeatExtId + "-CLICKS", false);

            if (clsFunction.Contains(await _clsFeatService.funcGetFeatTypeAsync(varFeatExtId, true), "LOCK"))
            {

                string varNumFormat = varStrClr.TrimStart(new char[] { '0' });
                varSqlStr = " dueheader.num LIKE '%" + varNumFormat + "%' AND ";

                return varSqlStr;

            }

            // A term holding BR, as judged by the Contains extension with nCompare, goes down the
            // key path. The term and its reference keys from clsDataDocLink are matched exactly
            // against dueheader.num.
            if (pclsDataFilter.SearchTerm.Contains("BR", nCompare: true))
            {

                string varDocKeyList = "'" + varStrClr + "',";

                foreach (var varDocKey in await new clsDataDocLink().funcGetListRefKeyAsync(varStrClr))
                {
                    varDocKeyList += "'" + varDocKey.DocKey + "'" + ",";
                }

                if (!clsFunction.IsEmpty(varDocKeyList))
                {
                    varSqlStr += " dueheader.num IN ( " + clsFunction.funcClearEnd(varDocKeyList, ",") + " ) AND ";
                }

            }
            else if (varStrUpr.StartsWith("DUE"))
            {

                // CHAVE:, DUE: and DUE are removed from the upper-case term. A comma makes an
                // exact IN list; otherwise the rest is a contains match on num.
                string varText = varStrUpr.Replace("CHAVE:", "").Replace("DUE:", "").Replace("DUE", "").Trim();

                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "dueheader.num");
                }
                else
                {
                    varSqlStr += "dueheader.num LIKE '%" + varText + "%' AND ";
                }

            }
            else if ((varStrUpr.StartsWith("COMENTARIO") || varStrUpr.StartsWith("COMENTÁRIO")))
            {

                string varText = varStrUpr.Replace("COMENTÁRIO:", "").Replace("COMENTÁRIO", "").Trim();
                varText = varText.Replace("COMENTARIO:", "").Replace("COMENTARIO", "").Trim();

                if (varStrClr.Contains(","))
                {
                    varSqlStr = funcGetSqlStrList(varText, "dueheader.docnotes");
                }
                else
                {
                    varSqlStr += " UPPER(dueheader.docnotes) LIKE '%" + varText.ToUpper() + "%' AND ";
                }

            }
            else if (varStrClr.Contains(","))
            {

                // Any remaining term with commas lists exact numbers using the quote-stripped, not
                // upper-cased, text. Anything else is a contains match on UPPER(num).
                varSqlStr = funcGetSqlStrList(varStrClr, "dueheader.num");

            }
            else
            {

                varSqlStr += "( UPPER(dueheader.num) LIKE '%" + varStrClr.ToUpper() + "%' ) AND ";

            }

            return varSqlStr;

        }

        /// <summary>
        /// Turns a comma-separated value into an exact IN condition on pDocField.
        /// </summary>
        private static string funcGetSqlStrList(string pStrClr, string pDocField)
        {

            string varSqlStr = string.Empty;

            try
            {

                // The value is split on commas with empty pieces dropped, and each piece is
                // trimmed and quoted. For example, "A, B," gives pDocField IN ( 'A' , 'B' ) AND.
                string[] varStrList = pStrClr.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                string varStrListParsed = string.Empty;

                foreach (var varStr in varStrList)
                {
                    varStrListParsed += "'" + varStr.Trim() + "'" + " , ";
                }

                varStrListParsed = clsFunction.funcClearEnd(varStrListParsed, " , ");

                // Input made only of commas yields no pieces, and so an empty string.
                if (!clsFunction.IsEmpty(varStrListParsed))
                {

                    varSqlStr += " " + pDocField + " IN" + " ( " + varStrListParsed + " ) AND ";

                }
                else
                {

                    varSqlStr = string.Empty;

                }


            }
            catch (Exception)
            {

                // Any exception is rethrown for admin users and otherwise swallowed, leaving no
                // condition.
                if (clsFunction.IsAdmin) { throw; }

                varSqlStr = string.Empty;

            }

            return varSqlStr;

        }

        /// <summary>
        /// Turns a comma-separated value into ORed contains matches on pDocField.
        /// </summary>
        private static string funcGetSqlStrLike(string pStrClr, string pDocField)
        {

            string varSqlStr = string.Empty;

            try
            {

                string[] varStrList = pStrClr.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                string varStrListParsed = string.Empty;

                foreach (var varStr in varStrList)
                {
                    // Each trimmed piece becomes pDocField LIKE '%piece%'. For example, "A,B"
                    // gives ( pDocField LIKE '%A%' OR pDocField LIKE '%B%' ) AND once the last OR
                    // has gone through funcClearEnd.
                    varStrListParsed += pDocField + " LIKE " + "'%" + varStr.Trim() + "%'" + " OR ";
                }

                varStrListParsed = clsFunction.funcClearEnd(varStrListParsed, " OR ");

                if (!clsFunction.IsEmpty(varStrListParsed))
                {

                    varSqlStr += " ( " + varStrListParsed + " ) AND ";

                }
                else
                {

                    varSqlStr = string.Empty;

                }


            }
            catch (Exception)
            {

                if (clsFunction.IsAdmin) { throw; }

                varSqlStr = string.Empty;

            }

            return varSqlStr;

        }

        /// <summary>
        /// Interprets the search box for partner queries against Id, Name and NmFant.
        /// </summary>
        public static string funcGetPartnerFilterBySearchTermSql(clsAbsDataFilter pclsDataFilter)
        {

            if (pclsDataFilter == null) { return string.Empty; }

            string varStrBase = clsFunction.funcGetValue(pclsDataFilter.SearchTerm, "");

            if (clsFunction.IsEmpty(varStrBase)) { return string.Empty; }

            // The digit and length checks use the funcClearSpecialCaracter output, while the
            // prefix removal and LIKE text use the quote-stripped upper-case term.
            string varStrClr = clsFunction.funcClearSpecialCaracter(varStrBase);
            string varStrUpr = varStrBase.Replace("'", "").ToUpper();

            Int32 varLength = varStrClr.Length;

            string varSqlStr = string.Empty;

            // Branch order matters: an exact 14-digit Id, then CNPJ forms, an exact 11-digit Id,
            // then CPF forms, then any digit fragment, and finally a name match.
            if (Regex.IsMatch(varStrClr, @"^\d+$") && varLength.Equals(14))
            {

                varSqlStr += "( partner.Id = '" + varStrClr + "' ) AND ";

            }
            else if (varStrUpr.Contains("CNPJ:"))
            {

                // CNPJ: is found anywhere in the term, not only at the start. It is removed, and
                // the rest is a contains match on partner.Id.
                string varText = varStrUpr.Replace("CNPJ:", "").Trim();

                varSqlStr += "( partner.Id LIKE '%" + varText + "%' ) AND ";

            }
            else if (varStrClr.StartsWith("CNPJ"))
            {

                // This prefix test reads the cleaned term, so it fires only when
                // funcClearSpecialCaracter leaves CNPJ at the start of its output; the CPF pair
                // below works the same way.
                string varText = varStrUpr.Replace("CNPJ", "").Trim();

                varSqlStr += "( partner.Id LIKE '%" + varText + "%' ) AND ";

            }
            else if (Regex.IsMatch(varStrClr, @"^\d+$") && varLength.Equals(11))
            {

                varSqlStr += " partner.Id = '" + varStrClr + "' AND ";

            }
            else if (varStrUpr.StartsWith("CPF:"))
            {

                string varText = varStrUpr.Replace("CPF:", "").Trim();

                varSqlStr += "( partner.Id LIKE '%" + varText + "%' ) AND ";

            }
            else if (varStrClr.StartsWith("CPF"))
            {

                string varText = varStrUpr.Replace("CPF", "").Trim();

                varSqlStr += "( partner.Id LIKE '%" + varText + "%' ) AND ";

            }
            else if (Regex.IsMatch(varStrClr, @"^\d+$"))
            {

                // An all-digit term of any other length matches as a fragment of partner.Id.
                varSqlStr += "( partner.Id LIKE '%" + varStrClr + "%' ) AND ";

            }
            else
            {

                // The name match uses the cleaned term as is, without upper-casing, against both
                // Name and NmFant.
                varSqlStr += "( partner.Name LIKE '%" + varStrClr + "%' OR partner.NmFant LIKE '%" + varStrClr + "%' ) AND ";

            }

            return varSqlStr;

        }

    }
}
