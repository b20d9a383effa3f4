/*
 * Builds SQL text for partner and document listings and reports, one class per view, each deriving
 * from clsSrvAbsTabData and implementing intSqlHandler. In every class, funcGetSqlStrSelectAsync
 * first awaits the class's own funcGetSqlConditionListAsync. That method concatenates WHERE
 * fragments that clsSqlFilter produces from the same clsAbsDataFilter, then passes the result to
 * clsFunction.funcClearEnd with " AND ". The select then adds its FROM and JOIN text, an optional
 * docfisclink join, and finally a group and order suffix from clsSqlFilter.
 * funcGetSqlConditionTotalAsync and funcGetSqlStrResume supply a separate condition and a
 * count/sum header; six classes return empty strings for both, and only the return-to-third-party
 * and event790700 classes fill them in. Instances hold little state: a feature constant in
 * _FeatExtIdent, a column list in three classes, and a view type in the indirect-export class,
 * which must be set before its conditions are built; no query is executed here.
 */
using System;
using System.Security;
using System.Windows;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;

using util.fiscal.io;



namespace srv.fiscal.io {
    /// <summary>
    /// Builds the partner listing query. It has no feature constant, an empty total condition and
    /// an empty summary header, so only the list condition and the select carry any SQL.
    /// </summary>
    public class clsSrvTabPartner : clsSrvAbsTabData, intSqlHandler {
        public clsSrvTabPartner() {
            // _FeatExtIdent is inherited from clsSrvAbsTabData; the partner view leaves it empty
            // instead of using a clsFeatureService constant as the report classes do.
            _FeatExtIdent = string.Empty;
        }

        /// <summary>
        /// Nothing is awaited and the result is always an empty string, so the returned task is
        /// already complete; partners never get a total condition.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;

            return varSqlCond;
        }

        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por lançamento
            string varSqlCond = string.Empty;
            // The partner list uses only the search-term and last-update fragments, both from
            // synchronous helpers. No separator is added between them here, so any joining text
            // has to come from the fragments themselves.
            varSqlCond = varSqlCond + clsSqlFilter.funcGetPartnerFilterBySearchTermSql(pclsDataFilter); // Pesquisa
            varSqlCond = varSqlCond + clsSqlFilter.funcGetPartnerFilterByDatUpdtSql(pclsDataFilter);    // Data da ultima alteracao
            // funcClearEnd gets the same " AND " separator used by every condition builder in this
            // file; its result is the entire text placed after WHERE in funcGetSqlStrSelectAsync.
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// Partners have no summary header: the result is empty for any feature type, and the
        /// argument is never read.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType) {
            // Caso contrario monta o resumo padrao
            return string.Empty;
        }

        /// <summary>
        /// Produces the full partner SELECT by awaiting the list condition first and then appending
        /// the partner-specific group and order suffix, which comes from
        /// funcGetPartnerGroupBySqlAsync rather than the document version.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            // WHERE is written unconditionally, so the text returned by
            // funcGetSqlConditionListAsync is the whole filter. Selecting partner.* keeps the
            // result columns limited to the partner table.
            string varSqlViewQuery = "SELECT partner.* FROM partner " + "WHERE " + varSqlCond;
            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetPartnerGroupBySqlAsync(pclsDataFilter);

            // The suffix is concatenated straight onto the condition text, with no space or
            // keyword added here.
            varSqlViewQuery = varSqlViewQuery + varCmdGroupBy;

            return varSqlViewQuery;
        }
    }

    /// <summary>
    /// Builds queries for documents whose docstatus row carries
    /// clsAbsAnalizer.consNFE_RETURN_NFE_TERCR. It supplies both a total condition and a count/sum
    /// header, and its select joins docstatus so the status test inside the condition can refer to
    /// that table.
    /// </summary>
    public class clsSrvTabDocRetTercr : clsSrvAbsTabData, intSqlHandler {
        public clsSrvTabDocRetTercr() {
            // This report's feature constant comes from clsFeatureService and is stored in the
            // inherited _FeatExtIdent.
            _FeatExtIdent = clsFeatureService.consReportDocRetTercr;
        }

        /// <summary>
        /// The total condition is a reduced form of the list condition: only the filial and
        /// state-registration fragments plus the fixed status test. Totals therefore ignore the
        /// key, search, date, model, tag and other list filters.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;
            // The filial and registration fragments are awaited one after the other in this order,
            // and each result is appended before the next call starts.
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            // The status clause is written by hand and ends in " AND ", the same separator passed
            // to funcClearEnd on the next line, so the literal and that call must stay in step. If
            // the filial and registration fragments are both empty, the text before trimming is
            // only this one clause.
            varSqlCond = varSqlCond + "docstatus.Status = '" + clsAbsAnalizer.consNFE_RETURN_NFE_TERCR + "' AND ";
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por lançamento
            string varSqlCond = string.Empty;
            // The list condition stacks every document filter this screen offers on top of the
            // same filial and registration fragments used for totals. Async and sync helpers are
            // mixed, but each result is appended in the written order, which is the order the
            // pieces appear in the WHERE text.
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);                                      // Filial
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);                                     // Inscricao
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);                                      // Chave NFe, CTe e MDFe
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);                                 // Pesquisa
            // The date fragment comes from a synchronous helper, unlike the awaited fragments
            // around it.
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);                                                  // Data do Documento
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);                                       // Modelo (NFe, NFCe, CFe, SAT)
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);                                             // In ou Out da Nota
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);                                    // Emitente
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);                                                    // Por tag
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);                                                 // Canceladas e Analise aprovacao
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);                                                 // Com / Sem XML
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);                                                 // Autorizada ou Pendente na Sefaz
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);                                            // Com / Sem lancamento Fiscal
            // The manifest and logistics fragments are appended like the rest; the logistics one
            // is awaited.
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // Appended last so the status restriction applies whatever the user picked; it is the
            // only piece of this condition not taken from clsSqlFilter.
            varSqlCond = varSqlCond + "docstatus.Status = '" + clsAbsAnalizer.consNFE_RETURN_NFE_TERCR + "' AND ";
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// Returns only the SELECT, FROM and JOIN header, with count(document.Chave) as Quant and
        /// sum(document.valor) as Value; no WHERE is added here. string.Contains is ordinal and
        /// case-sensitive, so a type containing "lock" in lower case takes the else branch, and a
        /// null argument throws.
        /// </summary>
        public override string funcGetSqlStrResume(string varFeatType) {
            string varBaseQuery = string.Empty;

            // For example, "REPORT_LOCK" contains "LOCK" and gets the join on both Filial and
            // Chave, while "REPORT" gets the join on Chave alone.
            if (varFeatType.Contains("LOCK")) {
                varBaseQuery = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                varBaseQuery += " from document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                varBaseQuery += " AND  document.Chave = docstatus.Chave ";
            }
            else {
                varBaseQuery = " Select count(document.Chave) as Quant, sum(document.valor) as Value  ";
                varBaseQuery += " from document INNER JOIN docstatus ON document.Chave = docstatus.Chave ";
            }

            return varBaseQuery;
        }

        /// <summary>
        /// Builds the list query from document rows inner joined to docstatus. That join is what
        /// lets the docstatus.Status test inside the list condition resolve.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            string varSqlViewQuery = " Select document.* from document INNER JOIN docstatus ";
            // This join matches on Chave only, unlike the LOCK summary header, which also matches
            // Filial.
            varSqlViewQuery = varSqlViewQuery + " ON document.Chave = docstatus.Chave WHERE " + varSqlCond;
            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);

            // The document group and order suffix goes after the condition. It is requested with
            // false, the same flag every document select in this file passes.
            varSqlViewQuery = varSqlViewQuery + varCmdGroupBy;

            return varSqlViewQuery;
        }
    }

    /// <summary>
    /// Builds the indirect-export remittance report query. Besides the shared document filters, it
    /// switches the party filter between exporter and importer views, and it restricts rows with a
    /// CFOP fragment from clsSqlFilter.
    /// </summary>
    public class clsSrvTabExpIndRem : clsSrvAbsTabData, intSqlHandler{
        /// <summary>
        /// Set only through funcSetViewType and read in funcGetSqlConditionListAsync, so a view
        /// type has to be assigned before a list condition or select is built on an instance.
        /// </summary>
        private clsObjectType _ViewType;
        public clsSrvTabExpIndRem() {
            _FeatExtIdent = clsFeatureService.consReportDocExpIndRemBal;
        }

        /// <summary>
        /// Only stores the view type and rebuilds nothing, so a change takes effect on the next
        /// condition or select call.
        /// </summary>
        public void funcSetViewType(clsObjectType pViewType) {
            // Tipo de Visualizacao: Importer ou Exporter
            _ViewType = pViewType;
        }

        /// <summary>
        /// This report has no total condition; the task completes at once with an empty string.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;

            return varSqlCond;
        }

        /// <summary>
        /// The party filter depends on _ViewType. "Exporter" adds the third-party emitter fragment
        /// and the filial-as-taker fragment; any other value adds the taker/emitter/recipient
        /// fragment instead. The rest of the list matches the other export classes and ends with
        /// this report's CFOP fragment and the trailing-separator trim.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Indica se o resultado da consulta deve ser exibido por Imporatador ou Importador
            bool varByExport = clsFunction.IsEqual(_ViewType.Value, "Exporter");

            // Condição por lançamento
            string varSqlCond = string.Empty;
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);                                       // Filial
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);                                     // Inscricao
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);                                      // Chave NFe, CTe e MDFe
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            if (varByExport) {
                // In the exporter view, the emitter filter is the third-party variant, and it is
                // awaited, unlike the synchronous taker/emitter helper used in the other branch.
                varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByTercEmitterSqlAsync(pclsDataFilter);                                 // Emitente
                varSqlCond = varSqlCond + clsSqlFilter.funcGetDocByFilialIsTomadorSql(pclsDataFilter);
            }
            else {
                varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByTomaEmitterSql(pclsDataFilter);                                             // Tomador / Emitente / Destinatário
            }

            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);                                                  // Data do Documento
            // The model filter here is the exclusive NFe/NFCe/CFe/SAT fragment, not the general
            // funcGetDocFilterByModelSqlAsync used by the return-to-third-party and general
            // document lists.
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByNFeNFCeCFeSatOnlySqlAsync(pclsDataFilter);                           // Modelo: exclusivo (NFe, NFCe, CFe, SAT)
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);                                                    // Por tag
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);                                                 // Canceladas e Analise aprovacao
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);                                                 // Com / Sem XML
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);                                                 // Autorizada ou Pendente na Sefaz
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);                                            // Com / Sem lancamento Fiscal
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // The CFOP fragment takes no filter argument. It is placed last, so the trim on the
            // next line acts on whatever it ends with.
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetExpIndRemCfopSqlAsync();
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// This report has no summary header; the result is empty for any feature type.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType) {
            // Caso contrario monta o resumo padrao
            return string.Empty;
        }

        /// <summary>
        /// Composes the final query in steps: a base SELECT on document, the list condition, an
        /// optional docfisclink join, a trim of the whole statement, a fixed FinNFe test, then the
        /// group and order suffix.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Consulta inicial
            string varFinalSQL = "Select * from document";
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Verifica se tem a consulta de filtro por cfops de complemento
            string varSqlDocFiscLink = clsSqlFilter.funcGetDocFilterByDocFiscLinkSql(pclsDataFilter);
            // Caso nao existam links
            if (clsFunction.IsEmpty(varSqlDocFiscLink)) {
                // Sem o inner e o status da nota
                varFinalSQL = varFinalSQL + " WHERE " + varSqlCond;
            }
            else {
                // Caso contrario
                varFinalSQL = varFinalSQL + " LEFT JOIN docfisclink ON ";
                // When a link fragment exists, docfisclink is LEFT JOINed on both key and filial.
                // Documents without a matching link row are still returned unless the link
                // fragment itself excludes them.
                varFinalSQL = varFinalSQL + " ( document.chave = docfisclink.docKey and document.filial = docfisclink.filial ) ";
                // The link fragment sits directly before the list condition with nothing in
                // between, so any joining text between them has to come from the link fragment.
                varFinalSQL = varFinalSQL + " WHERE " + varSqlDocFiscLink + varSqlCond;
            }

            // Trims the assembled statement, not just the condition, using the same " AND "
            // separator.
            varFinalSQL = clsFunction.funcClearEnd(varFinalSQL, " AND ");

            // Appended after the trim and before grouping, so every row of this report must have a
            // FinNFe other than '2', whatever filters were chosen.
            varFinalSQL = varFinalSQL + " AND FinNFe <> '2'";

            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            // The group and order suffix stays last, after the FinNFe clause, because it is
            // concatenated onto the end of the WHERE text.
            varFinalSQL = varFinalSQL + varCmdGroupBy;

            return varFinalSQL;
        }
    }

    /// <summary>
    /// Builds the direct-export remittance report. Its condition and select follow the
    /// indirect-export class, but it has no view type, always uses the taker/emitter/recipient
    /// party fragment, and has its own CFOP fragment.
    /// </summary>
    public class clsSrvTabExpDirRem : clsSrvAbsTabData, intSqlHandler {
        public clsSrvTabExpDirRem() {
            _FeatExtIdent = clsFeatureService.consReportDocExpDirRemBal;
        }

        /// <summary>
        /// The total condition is always empty and nothing is awaited.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;

            return varSqlCond;
        }

        /// <summary>
        /// Fragment order matches the importer view of the indirect-export condition; the
        /// difference is that the CFOP restriction comes from funcGetExpDirRemCfopSqlAsync.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por lançamento
            string varSqlCond = string.Empty;
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);                                       // Filial
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);                                     // Inscricao
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);                                      // Chave NFe, CTe e MDFe
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByTomaEmitterSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);                                                  // Data do Documento
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByNFeNFCeCFeSatOnlySqlAsync(pclsDataFilter);                           // Modelo: exclusivo (NFe, NFCe, CFe, SAT)
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);                                                    // Por tag
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);                                                 // Canceladas e Analise aprovacao
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);                                                 // Com / Sem XML
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);                                                 // Autorizada ou Pendente na Sefaz
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);                                            // Com / Sem lancamento Fiscal
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // The direct-export CFOP fragment takes no filter argument and is the last piece
            // before the trim.
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetExpDirRemCfopSqlAsync();
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// This report has no summary header; the result is empty for any feature type.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType) {
            // Caso contrario monta o resumo padrao
            return string.Empty;
        }

        /// <summary>
        /// Follows the same composition as the indirect-export select: base query, list condition,
        /// optional docfisclink join, trim, fixed FinNFe test and the group and order suffix.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Consulta inicial
            string varFinalSQL = "Select * from document";
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Verifica se tem a consulta de filtro por cfops de complemento
            string varSqlDocFiscLink = clsSqlFilter.funcGetDocFilterByDocFiscLinkSql(pclsDataFilter);
            // Caso nao existam links
            if (clsFunction.IsEmpty(varSqlDocFiscLink)) {
                // Sem o inner e o status da nota
                varFinalSQL = varFinalSQL + " WHERE " + varSqlCond;
            }
            else {
                // Caso contrario
                varFinalSQL = varFinalSQL + " LEFT JOIN docfisclink ON ";
                // Joins on both chave and filial; as a LEFT JOIN it keeps documents that have no
                // link row.
                varFinalSQL = varFinalSQL + " ( document.chave = docfisclink.docKey and document.filial = docfisclink.filial ) ";
                // The link fragment and the list condition are concatenated with no separator
                // added between them.
                varFinalSQL = varFinalSQL + " WHERE " + varSqlDocFiscLink + varSqlCond;
            }

            // The trim of the whole statement comes before the FinNFe clause below, as in the
            // other export selects.
            varFinalSQL = clsFunction.funcClearEnd(varFinalSQL, " AND ");

            // Fixed exclusion of FinNFe '2' on every run of this report, added after trimming.
            varFinalSQL = varFinalSQL + " AND FinNFe <> '2'";

            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            // The suffix is added last, after the FinNFe clause.
            varFinalSQL = varFinalSQL + varCmdGroupBy;

            return varFinalSQL;
        }
    }

    /// <summary>
    /// Builds the export balance report. Its select matches the other export selects; its condition
    /// differs, placing the taker/emitter/recipient fragment after the fiscal-entry fragment and
    /// using the export-balance CFOP fragment.
    /// </summary>
    public class clsSrvTabExpBalance : clsSrvAbsTabData, intSqlHandler {
        public clsSrvTabExpBalance() {
            _FeatExtIdent = clsFeatureService.consReportDocExportBalance;
        }

        /// <summary>
        /// The total condition is always empty and nothing is awaited.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;

            return varSqlCond;
        }

        /// <summary>
        /// Uses the same fragments as the direct-export condition in a different order; because
        /// they are plain concatenations, the order decides where each piece sits in the WHERE
        /// text.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por lançamento
            string varSqlCond = string.Empty;
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);                                       // Filial
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);                                     // Inscricao
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);                                      // Chave NFe, CTe e MDFe
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);                                                  // Data do Documento
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByNFeNFCeCFeSatOnlySqlAsync(pclsDataFilter);                           // Modelo: exclusivo (NFe, NFCe, CFe, SAT)
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);                                                    // Por tag
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);                                                 // Canceladas e Analise aprovacao
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);                                                 // Com / Sem XML
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);                                                 // Autorizada ou Pendente na Sefaz
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);                                            // Com / Sem lancamento Fiscal
            // Here the party fragment comes after the fiscal-entry fragment, not right after the
            // search term as in the direct-export condition.
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByTomaEmitterSql(pclsDataFilter);                                                 // Tomador / Emitente / Destinatário
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);

            // The export-balance CFOP fragment is awaited with no filter argument and placed last
            // before the trim.
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetExportBalanceCfopSqlAsync();
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// This report has no summary header; the result is empty for any feature type.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType) {
            // Caso contrario monta o resumo padrao
            return string.Empty;
        }

        /// <summary>
        /// The three export selects build identical text around their conditions, so they differ
        /// only through their own funcGetSqlConditionListAsync.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Consulta inicial
            string varFinalSQL = "Select * from document";
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Verifica se tem a consulta de filtro por cfops de complemento
            string varSqlDocFiscLink = clsSqlFilter.funcGetDocFilterByDocFiscLinkSql(pclsDataFilter);
            // Caso nao existam links
            if (clsFunction.IsEmpty(varSqlDocFiscLink)) {
                // Sem o inner e o status da nota
                varFinalSQL = varFinalSQL + " WHERE " + varSqlCond;
            }
            else {
                // Caso contrario
                varFinalSQL = varFinalSQL + " LEFT JOIN docfisclink ON ";
                // Joins on key and filial and keeps documents that have no link row.
                varFinalSQL = varFinalSQL + " ( document.chave = docfisclink.docKey and document.filial = docfisclink.filial ) ";
                // The link fragment is placed immediately before the condition with no separator.
                varFinalSQL = varFinalSQL + " WHERE " + varSqlDocFiscLink + varSqlCond;
            }

            // Trims the whole statement before the fixed FinNFe clause is appended.
            varFinalSQL = clsFunction.funcClearEnd(varFinalSQL, " AND ");

            // Excludes FinNFe '2' on every run, independent of the screen's filters.
            varFinalSQL = varFinalSQL + " AND FinNFe <> '2'";

            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            varFinalSQL = varFinalSQL + varCmdGroupBy;

            return varFinalSQL;
        }
    }

    /// <summary>
    /// Builds the general document listing with a column list chosen by the caller. It has no
    /// feature constant, total condition or summary header, and its select neither trims the final
    /// text nor adds the FinNFe test used by the export reports.
    /// </summary>
    public class clsSrvTabDocOut : clsSrvAbsTabData, intSqlHandler {
        /// <summary>
        /// This column list is spliced between "Select" and "FROM". Every constructor call
        /// overwrites the initializer, so the effective default comes from the constructor's
        /// parameter default.
        /// </summary>
        private string _SqlFields = " * ";

        /// <summary>
        /// pSqlFields is inserted as written. For example, " Chave, Valor " yields "Select  Chave,
        /// Valor  FROM document ".
        /// </summary>
        public clsSrvTabDocOut(string pSqlFields = " * ") {
            _FeatExtIdent = string.Empty;
            _SqlFields = pSqlFields;
        }

        /// <summary>
        /// The total condition is always empty.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;

            return varSqlCond;
        }

        /// <summary>
        /// Uses the general model fragment and the taker/emitter/recipient party fragment, with no
        /// CFOP fragment and no fixed status clause.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por lançamento
            string varSqlCond = string.Empty;
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByTomaEmitterSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // Applies the same trailing-separator trim as the other condition builders; this is
            // the only trim the general listing applies.
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// This listing has no summary header; the result is empty for any feature type.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType) {
            // Caso contrario monta o resumo padrao
            return string.Empty;
        }

        /// <summary>
        /// Composes the SELECT with the chosen columns, then adds the list condition, an optional
        /// docfisclink join and the group and order suffix.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Consulta inicial
            string varFinalSQL = "Select " + _SqlFields + " FROM document ";
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Verifica se tem a consulta de filtro por cfops de complemento
            string varSqlDocFiscLink = clsSqlFilter.funcGetDocFilterByDocFiscLinkSql(pclsDataFilter);
            // Caso nao existam links
            if (string.IsNullOrEmpty(varSqlDocFiscLink)) {
                // Sem o inner e o status da nota
                varFinalSQL = varFinalSQL + " WHERE " + varSqlCond;
            }
            else {
                // Caso contrario
                varFinalSQL = varFinalSQL + " LEFT JOIN docfisclink ON ";
                // Reached only when the link fragment is neither null nor empty;
                // string.IsNullOrEmpty treats both as no link, so whitespace-only text would come
                // here.
                varFinalSQL = varFinalSQL + " ( document.chave = docfisclink.docKey and document.filial = docfisclink.filial ) ";
                // The link fragment goes directly before the list condition with nothing added
                // between them.
                varFinalSQL = varFinalSQL + " WHERE " + varSqlDocFiscLink + varSqlCond;
            }

            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            // No trim or FinNFe clause comes before the suffix, unlike the export selects.
            varFinalSQL = varFinalSQL + varCmdGroupBy;

            return varFinalSQL;
        }
    }

    /// <summary>
    /// Builds an item-level NFe listing: documents inner joined to docitem, so each result row
    /// pairs a document with one of its items, and documents with no docitem rows are left out.
    /// </summary>
    public class clsSrvTabDocNFeDet : clsSrvAbsTabData, intSqlHandler {
        /// <summary>
        /// Like the general listing, this is the column text placed after "Select"; every
        /// constructor call overwrites it.
        /// </summary>
        private string _SqlFields = " * ";

        /// <summary>
        /// With the default " * ", the result carries columns from both document and docitem.
        /// </summary>
        public clsSrvTabDocNFeDet(string pSqlFields = " * ") {
            _FeatExtIdent = string.Empty;
            _SqlFields = pSqlFields;
        }

        /// <summary>
        /// The total condition is always empty and nothing is awaited.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;

            return varSqlCond;
        }

        /// <summary>
        /// Like the return-to-third-party list, it filters by direction and emitter, but it uses
        /// the exclusive NFe/NFCe/CFe/SAT model fragment instead of the general one.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por lançamento
            string varSqlCond = string.Empty;
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByNFeNFCeCFeSatOnlySqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByAprCanSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // Same trailing-separator trim as the other condition builders.
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// This listing has no summary header; the result is empty for any feature type.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType) {
            // Caso contrario monta o resumo padrao
            return string.Empty;
        }

        /// <summary>
        /// Composes the item query: document joined to docitem on Chave, then the list condition,
        /// an optional link join and the group and order suffix.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Consulta inicial inner para pegar produtos
            string varFinalSQL = "Select " + _SqlFields + " FROM document INNER JOIN docitem ON document.Chave = docitem.Chave";
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Verifica se tem a consulta de filtro por cfops de complemento
            string varSqlDocFiscLink = clsSqlFilter.funcGetDocFilterByDocFiscLinkSql(pclsDataFilter);
            // Caso nao existam links
            if (clsFunction.IsEmpty(varSqlDocFiscLink)) {
                // Sem o inner e o status da nota
                varFinalSQL = varFinalSQL + " WHERE " + varSqlCond;
            }
            else {
                // Caso contrario
                varFinalSQL = varFinalSQL + " LEFT JOIN docfisclink ON ";
                // The link join follows the docitem join; its condition names document.chave and
                // document.filial explicitly, so the match is against the document table's
                // columns.
                varFinalSQL = varFinalSQL + " ( document.chave = docfisclink.docKey and document.filial = docfisclink.filial ) ";
                // The link fragment is placed directly before the condition with no separator.
                varFinalSQL = varFinalSQL + " WHERE " + varSqlDocFiscLink + varSqlCond;
            }

            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            // The suffix is appended to the untrimmed statement, as in the general listing.
            varFinalSQL = varFinalSQL + varCmdGroupBy;

            return varFinalSQL;
        }
    }

    /// <summary>
    /// Builds queries over documents joined to event790700. It has a total condition tied to
    /// clsAbsAnalizer.consEVENT_AVERBA_CONFIRM and a count/sum header.
    /// </summary>
    public class clsSrvTabDocNFeAverConf : clsSrvAbsTabData, intSqlHandler {
        /// <summary>
        /// The parameterless constructor leaves this at " * "; the other constructor overwrites it.
        /// </summary>
        private string _SqlFields = " * ";

        /// <summary>
        /// With both this constructor and the optional-parameter one declared, new
        /// clsSrvTabDocNFeAverConf() binds here, because C# prefers a candidate that needs no
        /// default arguments; both constructors set the same feature constant.
        /// </summary>
        public clsSrvTabDocNFeAverConf() {
            _FeatExtIdent = clsFeatureService.consReportDocNFeAverConf;
        }

        /// <summary>
        /// Chosen only when an argument is passed, for example new clsSrvTabDocNFeAverConf("
        /// document.Chave ").
        /// </summary>
        public clsSrvTabDocNFeAverConf(string pSqlFields = " * ") {
            _FeatExtIdent = clsFeatureService.consReportDocNFeAverConf;
            _SqlFields = pSqlFields;
        }

        /// <summary>
        /// The total condition is the filial and registration fragments plus a docstatus.Status
        /// test against the confirmation constant; the hand-written clause ends in " AND " to match
        /// the trim that follows.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionTotalAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por total
            string varSqlCond;
            varSqlCond = string.Empty;
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);

            varSqlCond = varSqlCond + "docstatus.Status = '" + clsAbsAnalizer.consEVENT_AVERBA_CONFIRM + "' AND ";
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// Uses the same filters as the return-to-third-party list except that there is no
        /// cancel/approval fragment and no fixed status clause; rows are limited instead by the
        /// inner join to event790700 in the select.
        /// </summary>
        public override async System.Threading.Tasks.Task<string> funcGetSqlConditionListAsync(clsAbsDataFilter pclsDataFilter) {
            // Condição por lançamento
            string varSqlCond = string.Empty;
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByFilialSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByInscEstSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByDocKeySqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterBySearchTermSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByDtAutSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByModelSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByOwnerInOutSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocFilterByEmitterSqlAsync(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByTagSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasXmlSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByXmlStaSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocFilterByHasLancFiscSql(pclsDataFilter);
            varSqlCond = varSqlCond + clsSqlFilter.funcGetDocsByManifestSql(pclsDataFilter);
            varSqlCond = varSqlCond + await clsSqlFilter.funcGetDocsByLogisticSqlAsync(pclsDataFilter);
            // Same trailing-separator trim as the other condition builders.
            varSqlCond = clsFunction.funcClearEnd(varSqlCond, " AND ");

            return varSqlCond;
        }

        /// <summary>
        /// Feature types containing LOCK count documents joined to docstatus on Filial and Chave;
        /// all others count documents joined to event790700 on Chave. The test goes through
        /// clsFunction.Contains instead of string.Contains as in the return-to-third-party header.
        /// </summary>
        public override string funcGetSqlStrResume(string pFeatType) {
            string varBaseQuery = string.Empty;

            if (clsFunction.Contains(pFeatType,"LOCK")) {
                varBaseQuery = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                varBaseQuery += " From document INNER JOIN docstatus ON document.Filial = docstatus.Filial ";
                varBaseQuery += " AND document.Chave  = docstatus.Chave ";
            } else {
                varBaseQuery = " Select count(document.Chave) as Quant, sum(document.valor) as Value ";
                // The non-LOCK header joins event790700, the same table the select joins, rather
                // than docstatus.
                varBaseQuery += " from document INNER JOIN event790700 ON document.Chave = event790700.Chave ";
            }

            return varBaseQuery;
        }

        /// <summary>
        /// Starts from document inner joined to event790700, so only documents with at least one
        /// row there are returned, then adds the list condition, an optional link join and the
        /// group and order suffix.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetSqlStrSelectAsync(clsAbsDataFilter pclsDataFilter) {
            // Consulta inicial
            string varFinalSQL = "Select " + _SqlFields + " FROM document INNER JOIN event790700 ON document.Chave = event790700.Chave ";
            // Monta os filtros
            var varSqlCond = await funcGetSqlConditionListAsync(pclsDataFilter);
            // Verifica se tem a consulta de filtro por cfops de complemento
            string varSqlDocFiscLink = clsSqlFilter.funcGetDocFilterByDocFiscLinkSql(pclsDataFilter);
            // Caso nao existam links
            if (clsFunction.IsEmpty(varSqlDocFiscLink)) {
                // Sem o inner e o status da nota
                varFinalSQL = varFinalSQL + " WHERE " + varSqlCond;
            }
            else {
                // Caso contrario
                varFinalSQL = varFinalSQL + " LEFT JOIN docfisclink ON ";
                // The docfisclink LEFT JOIN follows the event790700 join and matches on document
                // key and filial.
                varFinalSQL = varFinalSQL + " ( document.chave = docfisclink.docKey and document.filial = docfisclink.filial ) ";
                // The link fragment is placed directly before the condition with no separator.
                varFinalSQL = varFinalSQL + " WHERE " + varSqlDocFiscLink + varSqlCond;
            }

            // funcao para padronizar o sqlite com Order By
            string varCmdGroupBy = await clsSqlFilter.funcGetDocGroupBySqlAsync(pclsDataFilter, false);
            // The suffix is appended to the untrimmed statement, as in the other non-export
            // selects.
            varFinalSQL = varFinalSQL + varCmdGroupBy;

            return varFinalSQL;
        }
    }
}
