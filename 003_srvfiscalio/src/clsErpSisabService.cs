/*
 * Reads branch, invoice-header and freight-document rows from an external ERP database through one
 * intDatabase connection, and turns each eligible row into a Connect.ExtDocModel that is handed to
 * funcProcessDocAsync for its branch. The parameterless funcExecuteAsync first copies the ERP
 * branch table into local filial records, then scans every listed branch by an emission-date
 * window. The list overload instead looks up each given Document by its access key. For each
 * branch the inbound pass reads tb_nota_cab and then tb_conhecimento_frete, and the outbound pass
 * does the same; each table is read in pages of 1000 rows and each row is filtered on key,
 * operation and user. In date-window mode, progress is kept in stored pointers: the last branch
 * code for the company sync, and per branch CNPJ the last emission date of each of four streams,
 * so a later run resumes there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace srv.fiscal.io
{
    public class clsErpSisabService : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// Name and identifier of this connector as public constants; nothing in this class reads
        /// them.
        /// </summary>
        public const string CONNECTION_NAME = "ERP Sisab";
        public const string CONNECTION_ID = "ERP-Sisab";

        // ###########################################################################
        public clsErpSisabService(data.fiscal.io.ExtSyst pclsExtSyst, util.fiscal.io.clsTraceService pclsTracer)
        {
            // Keeps the external-system settings and the tracer; every query below takes its table
            // prefix, direction flags and company scope from varclsExtSyst, and every trace call
            // passes it along.
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;

            // _ConType labels every trace line, e.g. SysType X and DbaType ORACLE give "X -
            // ORACLE"; reading pclsExtSyst here means a null settings object fails during
            // construction.
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        // ###########################################################################
        public bool funcHasInOutSync()
        {
            // Constant answer to the connector interface: both directions are synced, matching the
            // inbound and outbound passes in funcExecuteAsync.
            return true;
        }

        // ###########################################################################
        public bool funcHasTablePrefixName()
        {
            // Constant answer: table names are built as varclsExtSyst.TableSufixName followed by
            // the base table name, as every query below does.
            return true;
        }

        // ###########################################################################
        private class tb_filial
        {
            /// <summary>
            /// Branch row; the class name itself is the table's base name, so renaming this class
            /// changes the table queried. num_cgc becomes the local CNPJ and cod_filial becomes
            /// ExtIdent.
            /// </summary>
            public int cod_filial { get; set; }
            public string desc_filial { get; set; }
            public string cod_estado { get; set; }
            public string num_cgc { get; set; }
            public string desc_incricao { get; set; }
        }

        // ###########################################################################
        private class tb_nota_cab
        {
            /// <summary>
            /// Invoice header row read by both directions: rows with ind_entrada_saida 'E' feed the
            /// inbound pass and 'S' the outbound pass. dt_emissao drives the date window, the sort
            /// order and the resume pointer, and the class name is the table's base name.
            /// </summary>
            public string desc_chave_acesso { get; set; }
            public DateTime dt_emissao { get; set; }
            public DateTime dt_recebimento { get; set; }
            public int cod_usuario { get; set; }
            public int cod_filial { get; set; }
            public int num_nota { get; set; }
            public string ind_entrada_saida { get; set; }
            public int cod_operacao { get; set; }
        }

        // ###########################################################################
        private class tb_conhecimento_frete
        {
            /// <summary>
            /// Freight document row; its queries never filter on ind_entrada_saida, so the inbound
            /// and outbound passes read the same rows and differ only by the operation's ind_emite
            /// flag and by their separate pointers. dt_emissao_conhecimento plays the role that
            /// dt_emissao plays for invoices.
            /// </summary>
            public string desc_chave_acesso { get; set; }
            public DateTime dt_recebimento { get; set; }
            public DateTime dt_emissao_conhecimento { get; set; }
            public int cod_usuario { get; set; }
            public int cod_filial { get; set; }
            public int num_frete { get; set; }
            public string ind_entrada_saida { get; set; }
            public int cod_operacao { get; set; }
        }

        // ###########################################################################
        private class tb_operacao
        {
            /// <summary>
            /// Operation row whose ind_emite decides direction: inbound lists keep only 'N',
            /// outbound lists only 'F'. Its table name is a literal in funcGetCodOperacaoAsync, not
            /// taken from the class name.
            /// </summary>
            public int cod_operacao { get; set; }
            public string ind_emite { get; set; }
        }

        // ###########################################################################
        private class tb_usuario
        {
            /// <summary>
            /// User row; nome becomes UsRegFisc on each forwarded document, and a row whose user is
            /// not found is skipped.
            /// </summary>
            public int cod_usuario { get; set; }
            public string nome { get; set; }
        }

        // ###########################################################################
        private static string funcEscapeSql(string pValue)
        {
            // Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. A'B
            // becomes A''B; null becomes an empty string. Only the document access key goes
            // through it; integer codes and ExtIdent are concatenated as they are.
            return (pValue ?? string.Empty).Replace("'", "''");
        }

        // ##########################################################################
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(List<data.fiscal.io.Document> pDocList)
        {
            // Collector returned on every path: the early exit, a failed open, the error path and
            // normal completion.
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            // Starts as an empty view so the CNPJ comparison in the loop has an object to read on
            // the first document; afterwards it caches the branch of the previous document.
            data.fiscal.io.FilialView varclsFilial = new data.fiscal.io.FilialView();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // Neither direction configured means there is nothing to do; returning inside try
                // still runs the finally block, so the log shows a start and an end with no
                // database work.
                if (util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) &&
                    util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                data.fiscal.io.clsDbaFactory clsDbaFactory = new data.fiscal.io.clsDbaFactory();
                // The factory picks the database implementation from the settings; this one
                // connection serves every query of the run.
                data.fiscal.io.intDatabase varclsDatabase = await clsDbaFactory.funcGetClassAsync(varclsExtSyst);

                // A failed open is returned as is, and funcCloseAsync is not reached on this path.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync() as util.fiscal.io.clsReturn;
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Branch list reused across documents until a document names a different branch.
                List<data.fiscal.io.FilialView> varFilialList = new List<data.fiscal.io.FilialView>();

                foreach (data.fiscal.io.Document varclsDoc in pDocList)
                {
                    // Rebuilds the cache when the previous lookup left it null, so the comparison
                    // below does not dereference null.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new data.fiscal.io.FilialView();
                    }
                    // Lookups run only when the branch differs from the previous document's: for
                    // documents of branches A, A, B, A the branch and its list are fetched three
                    // times, so input grouped by branch needs fewer queries.
                    if (!util.fiscal.io.clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        // Resolves the branch by CNPJ, then its branch list; that list feeds both
                        // passes for this document and the following ones of the same branch.
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Each document is searched inbound and then outbound, in the invoice and
                    // freight tables of every listed branch; because a document is passed, no
                    // pointer is written.
                    if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                // Close results join the return; close runs only when the loop finishes without an
                // exception.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                // Any exception above is logged with its stack trace and turned into one error
                // message with code 9999 instead of propagating to the caller.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full run: there is no early exit on empty direction flags, because the company sync
        /// below runs regardless, and no document is passed, so every table is scanned by date
        /// window with pointers saved.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync()
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                data.fiscal.io.clsDbaFactory clsDbaFactory = new data.fiscal.io.clsDbaFactory();
                data.fiscal.io.intDatabase varclsDatabase = await clsDbaFactory.funcGetClassAsync(varclsExtSyst);

                util.fiscal.io.clsReturn varclsReturnAux;
                varclsReturnFunc = await varclsDatabase.funcOpenAsync() as util.fiscal.io.clsReturn;
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Company sync runs before the branch list is read; its errors are merged but do
                // not stop the document passes.
                varclsReturnAux = await funcGetCompaniesAsync(varclsDatabase);
                varclsReturnFunc.AddRange(varclsReturnAux);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Called with null here, whereas the document overload passes the resolved branch.
                List<data.fiscal.io.FilialView> varFilialList = await funcGetFilialListAsync(null);

                if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    // A null document selects date-window mode in every table method and enables
                    // pointer saves in the list methods.
                    varclsReturnAux = await funcGetInBoundAsync(varclsDatabase, varFilialList, null);
                    varclsReturnFunc.AddRange(varclsReturnAux);
                }

                if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsReturnAux = await funcGetOutBoundAsync(varclsDatabase, varFilialList, null);
                    varclsReturnFunc.AddRange(varclsReturnAux);
                }

                // Close only on the normal path, as in the document overload.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetCompaniesAsync(data.fiscal.io.intDatabase pclsDatabase)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                int varCounter = 0;
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Resume point for the company sync, stored as text: the cod_filial of the last
                // branch handled by an earlier run.
                string varPointerStr = await funcGetFilialPointerAsync();
                // Numeric form used in the WHERE clause; the text form is what gets written back.
                int varPositFilial = util.fiscal.io.clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                // Configured prefix plus the lower-cased class name, i.e. prefix plus tb_filial.
                string varTableName = varclsExtSyst.TableSufixName + nameof(tb_filial).ToLower();
                // Inclusive lower bound, so the branch in the pointer is read again next run:
                // pointer 57 selects cod_filial 57, 58 and so on. The ascending order is what
                // makes the last handled code a valid resume point.
                string varSql = "SELECT * FROM " + varTableName + " WHERE cod_filial >= " + varPositFilial.ToString();
                varSql += " ORDER BY cod_filial ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                IEnumerable<tb_filial> varCompanyList = await pclsDatabase.funcQueryAsync<tb_filial>(varSql);
                foreach (tb_filial varItem in varCompanyList)
                {
                    try
                    {
                        bool varNewCompany = false;

                        // The cleaned, trimmed CNPJ is the key for both the ExtSystFilial check
                        // and the local filial lookup, so both see the same form.
                        varItem.num_cgc = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varItem.num_cgc).Trim();
                        varItem.desc_filial = util.fiscal.io.clsFunction.funcGetValue(varItem.desc_filial, "");
                        varItem.cod_estado = util.fiscal.io.clsFunction.funcGetValue(varItem.cod_estado, "").Trim();

                        // Rows without a CNPJ are skipped before counting and never move the
                        // pointer.
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.num_cgc))
                        {
                            continue;
                        }

                        // Checkpoint every 100 counted rows: before the 101st counted row the
                        // pointer, the cod_filial of the last saved branch, is written, so an
                        // abort later loses at most that batch. Rows past the CNPJ check count
                        // even when skipped later, and an empty pointer is never written.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;

                        // With ForAllCompanies empty, only branches registered for this external
                        // system under its ID and this CNPJ are synced; the rest are skipped
                        // without error.
                        if (util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            data.fiscal.io.ExtSystFilial varclsExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.num_cgc);
                            if (varclsExtSystFilial == null) { continue; }
                        }

                        // Existing local branch is looked up by the cleaned CNPJ.
                        data.fiscal.io.FilialView varclsFilial =
                            await _clsDataFilial.funcGetItemByKeyAsync(varItem.num_cgc, false);

                        // Unknown branch: a new record is prepared and must get the state whose
                        // sigla matches the ERP's cod_estado. If no state matches, the row is
                        // skipped and funcSaveFilialExtByExtSystAsync is not called for it.
                        if (varclsFilial == null)
                        {
                            varclsFilial =
                                await _clsDataFilial.funcNewFilialAsync(null);

                            data.fiscal.io.Estado varEstado =
                                await _clsDataEstado.funcGetItemBySiglaAsync(varItem.cod_estado);
                            if (varEstado == null) { continue; }
                            varclsFilial.Estado = varEstado.Code;
                            varNewCompany = true;
                        }
                        else
                        {
                            varNewCompany = false;
                        }

                        // Name, CNPJ and ERP code are written on new and existing records alike;
                        // ExtIdent is what the document queries later compare against cod_filial.
                        varclsFilial.CNPJ = varItem.num_cgc;
                        varclsFilial.Nome = varItem.desc_filial;
                        varclsFilial.ExtIdent = varItem.cod_filial.ToString();

                        // The flag tells the save whether the record is new; the returned record
                        // replaces the local one.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varNewCompany);

                        // The pointer advances only after a successful save, so a skipped or
                        // failing row is never the stored resume point by itself.
                        varPointerStr = varItem.cod_filial.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The failing ERP row is serialized to JSON into the message so the log
                        // shows which record broke.
                        string varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // The first error ends the sync at once and skips the final pointer save
                    // below, so the next run resumes from the last checkpoint.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Final save of the last branch handled in this run.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                // An exception outside a row, such as a failed query, becomes an error on the
                // result.
                varclsReturnFunc.AddException(ex);
            }

            // Errors are traced here with all collected messages before the result goes back to
            // funcExecuteAsync.
            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetInBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<data.fiscal.io.FilialView> pFilialList, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Per branch, invoice table first and then freight table; errors are merged but
                // stop neither the freight pass nor the remaining branches.
                foreach (data.fiscal.io.FilialView varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsItem, pclsDoc));
                    varclsReturnFunc.AddRange(await funcGetCTeTableInAsync(pclsDatabase, varclsItem, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetDFeTableInAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Inbound invoice resume date for this branch, stored under the CNPJ followed by
                // -ENTRADAS.
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");
                // Without a stored pointer the inbound window starts 90 days back; otherwise it
                // starts at the stored emission date.
                DateTime dtBase = DateTime.Now.AddDays(-90);
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                {
                    dtBase = util.fiscal.io.clsFunction.funcGetDate(varPointerStr);
                }

                // Every query is limited to the ERP branch code saved in ExtIdent by the company
                // sync.
                string varSqlTemplate = " cod_filial = " + pclsFilial.ExtIdent + " ";
                // Single-document mode replaces the date window with an exact key match. The
                // stored key carries a "CTe" prefix for model 57 and an "NFe" prefix for any other
                // model (the NF-e layout, also that of the NFC-e).
                if (pclsDoc != null)
                {
                    if (pclsDoc.Model != "57")
                    {
                        varSqlTemplate += " AND desc_chave_acesso = 'NFe" + funcEscapeSql(pclsDoc.Chave) + "' ";
                    }
                    else
                    {
                        varSqlTemplate += " AND desc_chave_acesso = 'CTe" + funcEscapeSql(pclsDoc.Chave) + "' ";
                    }
                }
                else
                {
                    // Date filter spelled per database type; each form compares by day only, so
                    // rows dated on the pointer's own day are read again on the next run.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        // Oracle: both sides are YYYY-MM-DD text, which sorts in the same order as
                        // the dates, so a string comparison selects the same range.
                        varSqlTemplate += string.Format(" AND to_char(dt_emissao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", dtBase);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") ||
                        util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        // SQLSERVER and SQLSRVLOC both cast the literal to Date.
                        varSqlTemplate += string.Format(" AND dt_emissao >= cast('{0:yyyy-MM-dd}' as Date)", dtBase);
                    }
                    else
                    {
                        // Any other database type gets a plain quoted literal and relies on its
                        // own conversion.
                        varSqlTemplate += string.Format(" AND dt_emissao >= '{0:yyyy-MM-dd}'", dtBase);
                    }

                    // The non-empty condition on the key is added only in date-window mode;
                    // single-document mode already matches an exact key.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "desc_chave_acesso");
                }
                // Direction filter applies in both modes: 'E' rows here, 'S' rows in the outbound
                // invoice method.
                varSqlTemplate += " AND ind_entrada_saida = 'E'";

                // Ascending emission date is what lets the last row of each batch serve as the
                // resume date.
                string varSqlOrder = " dt_emissao ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetDFeTableInAsync");

                bool varExitLoop = false;
                // Row offset for paging; the template is built once, so pointers saved during the
                // loop do not move this run's window.
                int varStartPosit = 0;
                string varTableName = varclsExtSyst.TableSufixName + nameof(tb_nota_cab).ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");
                    // One page of at most 1000 rows at the current offset: 2,350 matching rows are
                    // read at offsets 0, 1000 and 2000 (1000, 1000 and 350 rows), and the query at
                    // offset 2350 returns nothing and ends the loop.
                    string varSqlSelect = pclsDatabase.funcGetSqlPage<tb_nota_cab>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetDFeTableInAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableInAsync");
                    // For SQLSERVER the whole statement is upper-cased, literals included, so the
                    // NFe prefix becomes NFE; SQLSRVLOC statements are left as built.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlSelect = varSqlSelect.ToUpper();
                    }
                    IEnumerable<tb_nota_cab> varDocList = await pclsDatabase.funcQueryAsync<tb_nota_cab>(varSqlSelect);

                    // A null or empty page is the normal end of the scan.
                    if (varDocList == null) { varExitLoop = true; break; }
                    if (varDocList.Count() <= 0) { varExitLoop = true; break; }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableInAsync");
                    // Rows are filtered and forwarded one page at a time, each page with its own
                    // checkpoint counter.
                    util.fiscal.io.clsReturn varclsReturnAux = await funcGetInBoundListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    // An error from a page stops this table: later pages are not read and that
                    // page's final pointer save did not happen.
                    if (varclsReturnAux.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnAux);
                        break;
                    }

                    // Offset moves by the rows actually returned.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetCTeTableInAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Inbound freight resume date, stored under the CNPJ followed by -CTe-ENTRADAS,
                // separate from the invoice pointer.
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-CTe-ENTRADAS");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de CTes de entrada", "funcGetCTeTableInAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetCTeTableInAsync");
                // Same 90-day default as the inbound invoice pass.
                DateTime dtBase = DateTime.Now.AddDays(-90);
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                {
                    dtBase = util.fiscal.io.clsFunction.funcGetDate(varPointerStr);
                }

                string varSqlTemplate = " cod_filial = " + pclsFilial.ExtIdent + " ";
                // In single-document mode the key is always matched with the CTe prefix whatever
                // the document's model, so an NF-e key simply finds no freight row.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND desc_chave_acesso = 'CTe" + funcEscapeSql(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Same dialect split as the invoice table, applied to dt_emissao_conhecimento.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dt_emissao_conhecimento, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", dtBase);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") ||
                        util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dt_emissao_conhecimento >= cast('{0:yyyy-MM-dd}' as Date)", dtBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dt_emissao_conhecimento >= '{0:yyyy-MM-dd}'", dtBase);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "desc_chave_acesso");
                }

                // No direction clause precedes this: both freight passes read every row of the
                // branch in the window and direction is decided per row by the operation flag.
                string varSqlOrder = " dt_emissao_conhecimento ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetCTeTableInAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;
                // Configured prefix plus tb_conhecimento_frete.
                string varTableName = varclsExtSyst.TableSufixName + nameof(tb_conhecimento_frete).ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetCTeTableInAsync");
                    string varSqlSelect = pclsDatabase.funcGetSqlPage<tb_conhecimento_frete>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetCTeTableInAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetCTeTableInAsync");
                    // Same upper-casing rule as the invoice table, SQLSERVER only.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlSelect = varSqlSelect.ToUpper();
                    }
                    IEnumerable<tb_conhecimento_frete> varDocList = await pclsDatabase.funcQueryAsync<tb_conhecimento_frete>(varSqlSelect);

                    if (varDocList == null) { varExitLoop = true; break; }
                    if (varDocList.Count() <= 0) { varExitLoop = true; break; }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetCTeTableInAsync");
                    // Freight pages go to the freight list method, which saves the -CTe-ENTRADAS
                    // pointer.
                    util.fiscal.io.clsReturn varclsReturnAux = await funcGetCTeInBoundListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varclsReturnAux.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnAux);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCTeTableInAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetInBoundListItemAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<tb_nota_cab> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Counter and last date are local, so checkpoints restart with every page handed
                // in by funcGetDFeTableInAsync.
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (tb_nota_cab varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");
                        // Checkpoint once 100 rows are counted, saving the previous row's date
                        // first. With 250 rows the pointer is written before rows 101 and 201
                        // (dates of rows 100 and 200) and once after the loop (row 250).
                        // Single-document calls never write it.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;
                        // The pointer takes this row's date before the key, operation and user
                        // checks, so skipped rows still advance it.
                        varPointerStr = varItem.dt_emissao.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.desc_chave_acesso, "funcGetInBoundListItemAsync");
                        // A missing key or one shorter than 44 characters skips the row; the
                        // length counts the stored value, prefix included.
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.desc_chave_acesso)) { continue; }
                        if (varItem.desc_chave_acesso.Length < 44) { continue; }

                        // One operation query per row, so a full page costs up to 1000 of them; an
                        // unknown code skips the row.
                        tb_operacao varCodOperacao = await funcGetCodOperacaoAsync(pclsDatabase, varItem.cod_operacao);
                        if (varCodOperacao == null) { continue; }
                        // The lookup already filters on this code, so the comparison normally
                        // holds; inbound keeps only operations whose ind_emite is exactly 'N', and
                        // null or any other value skips the row.
                        if (varCodOperacao.cod_operacao == varItem.cod_operacao)
                        {
                            if (!object.Equals(varCodOperacao.ind_emite, "N")) { continue; }
                        }

                        // One user query per row as well; a row without a matching user is
                        // skipped.
                        tb_usuario varUserName = await funcGetUserNameAsync(pclsDatabase, varItem.cod_usuario);
                        if (varUserName == null) { continue; }

                        // The key keeps only digits and spaces, so NFe plus 44 digits becomes the
                        // 44 digits. Dates use yyyy.MM.dd, entry from dt_recebimento and
                        // registration from dt_emissao, and the document number comes from
                        // num_nota.
                        Connect.ExtDocModel varExtDocModel = new Connect.ExtDocModel()
                        {
                            Chave = System.Text.RegularExpressions.Regex.Replace(varItem.desc_chave_acesso, "[^0-9 ]", ""),
                            DtEntFisc = varItem.dt_recebimento.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dt_emissao.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUserName.nome,
                            DcNumFisc = varItem.num_nota.ToString(),
                        };

                        // Hands the document and its branch to funcProcessDocAsync, along with the
                        // passed document, which is null in date-window mode.
                        util.fiscal.io.clsReturn varclsReturnAux = await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        // Only error results are kept; a successful result is dropped.
                        if (varclsReturnAux.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnAux);
                        }
                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // Any error, from processing or an exception, ends the page at once and skips
                    // the final save, so the next run restarts at the last checkpoint and reads
                    // the failing row again.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Saves the last row's date after a page ends without error, in date-window mode
                // only.
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundListItemAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetCTeInBoundListItemAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<tb_conhecimento_frete> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Same checkpoint scheme as the invoice list, on the -CTe-ENTRADAS key with
                // dt_emissao_conhecimento dates.
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (tb_conhecimento_frete varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetCTeInBoundListItemAsync");
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-CTe-ENTRADAS", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;
                        // As for invoices, the date is taken before any skip check, so skipped
                        // freight rows advance the pointer too.
                        varPointerStr = varItem.dt_emissao_conhecimento.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.desc_chave_acesso, "funcGetCTeInBoundListItemAsync");
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.desc_chave_acesso)) { continue; }
                        // Same 44-character minimum on the raw stored key.
                        if (varItem.desc_chave_acesso.Length < 44) { continue; }

                        tb_operacao varCodOperacao = await funcGetCodOperacaoAsync(pclsDatabase, varItem.cod_operacao);
                        if (varCodOperacao == null) { continue; }
                        // Same 'N' rule as the inbound invoice list.
                        if (varCodOperacao.cod_operacao == varItem.cod_operacao)
                        {
                            if (!object.Equals(varCodOperacao.ind_emite, "N")) { continue; }
                        }

                        tb_usuario varUserName = await funcGetUserNameAsync(pclsDatabase, varItem.cod_usuario);
                        if (varUserName == null) { continue; }

                        // Freight rows map num_frete to the document number and
                        // dt_emissao_conhecimento to the registration date; the key loses its CTe
                        // prefix through the same digit filter.
                        Connect.ExtDocModel varExtDocModel = new Connect.ExtDocModel()
                        {
                            Chave = System.Text.RegularExpressions.Regex.Replace(varItem.desc_chave_acesso, "[^0-9 ]", ""),
                            DtEntFisc = varItem.dt_recebimento.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dt_emissao_conhecimento.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUserName.nome,
                            DcNumFisc = varItem.num_frete.ToString(),
                        };

                        util.fiscal.io.clsReturn varclsReturnAux = await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        if (varclsReturnAux.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnAux);
                        }
                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // First error ends the page without the final save, as in the invoice list.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Final -CTe-ENTRADAS save for the page, date-window mode only.
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-CTe-ENTRADAS", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCTeInBoundListItemAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetOutBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<data.fiscal.io.FilialView> pFilialList, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Same order as the inbound pass: invoice table, then freight table per branch,
                // with errors merged without stopping the other branches.
                foreach (data.fiscal.io.FilialView varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsItem, pclsDoc));
                    varclsReturnFunc.AddRange(await funcGetCTeTableOutAsync(pclsDatabase, varclsItem, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetDFeTableOutAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Outbound invoice resume date, stored under the CNPJ followed by -SAIDAS.
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida", "funcGetDFeTableOutAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");
                // Without a pointer the outbound window starts today rather than 90 days back, so
                // a branch's first outbound run skips earlier documents.
                DateTime dtBase = DateTime.Now;
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                {
                    dtBase = util.fiscal.io.clsFunction.funcGetDate(varPointerStr);
                }

                string varSqlTemplate = " cod_filial = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // Single-document mode: CTe prefix for model 57, NFe for any other model, as
                    // on the inbound side.
                    if (pclsDoc.Model != "57")
                    {
                        varSqlTemplate += " AND desc_chave_acesso = 'NFe" + funcEscapeSql(pclsDoc.Chave) + "' ";
                    }
                    else
                    {
                        varSqlTemplate += " AND desc_chave_acesso = 'CTe" + funcEscapeSql(pclsDoc.Chave) + "' ";
                    }
                }
                else
                {
                    // Same dialect split as the inbound invoice query.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dt_emissao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", dtBase);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") ||
                        util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dt_emissao >= cast('{0:yyyy-MM-dd}' as Date)", dtBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dt_emissao >= '{0:yyyy-MM-dd}'", dtBase);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "desc_chave_acesso");
                }
                // Outbound invoices are the 'S' rows, in both modes.
                varSqlTemplate += " AND ind_entrada_saida = 'S'";

                string varSqlOrder = " dt_emissao ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetDFeTableOutAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;
                string varTableName = varclsExtSyst.TableSufixName + nameof(tb_nota_cab).ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");
                    string varSqlSelect = pclsDatabase.funcGetSqlPage<tb_nota_cab>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetDFeTableOutAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableOutAsync");
                    // Same SQLSERVER-only upper-casing as the other table methods.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlSelect = varSqlSelect.ToUpper();
                    }
                    IEnumerable<tb_nota_cab> varDocList = await pclsDatabase.funcQueryAsync<tb_nota_cab>(varSqlSelect);

                    if (varDocList == null) { varExitLoop = true; break; }
                    if (varDocList.Count() <= 0) { varExitLoop = true; break; }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableOutAsync");
                    // Outbound invoice pages go to funcGetOutBoundListAsync, which saves the
                    // -SAIDAS pointer.
                    util.fiscal.io.clsReturn varclsReturnAux = await funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varclsReturnAux.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnAux);
                        break;
                    }

                    // Offset moves by the rows returned, ending when a page comes back empty.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetDFeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetCTeTableOutAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Outbound freight resume date under the CNPJ followed by -CTe-SAIDAS.
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-CTe-SAIDAS");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de CTes de saida", "funcGetCTeTableOutAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetCTeTableOutAsync");
                // Like the outbound invoice pass, the default start is today.
                DateTime dtBase = DateTime.Now;
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                {
                    dtBase = util.fiscal.io.clsFunction.funcGetDate(varPointerStr);
                }

                string varSqlTemplate = " cod_filial = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // CTe prefix in single-document mode whatever the model, as in the inbound
                    // freight pass.
                    varSqlTemplate += " AND desc_chave_acesso = 'CTe" + funcEscapeSql(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Same dialect split on dt_emissao_conhecimento, with no direction clause
                    // afterwards.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dt_emissao_conhecimento, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", dtBase);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") ||
                        util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dt_emissao_conhecimento >= cast('{0:yyyy-MM-dd}' as Date)", dtBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dt_emissao_conhecimento >= '{0:yyyy-MM-dd}'", dtBase);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "desc_chave_acesso");
                }

                string varSqlOrder = " dt_emissao_conhecimento ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetCTeTableOutAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;
                string varTableName = varclsExtSyst.TableSufixName + nameof(tb_conhecimento_frete).ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetCTeTableOutAsync");
                    string varSqlSelect = pclsDatabase.funcGetSqlPage<tb_conhecimento_frete>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetCTeTableOutAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetCTeTableOutAsync");
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlSelect = varSqlSelect.ToUpper();
                    }
                    IEnumerable<tb_conhecimento_frete> varDocList = await pclsDatabase.funcQueryAsync<tb_conhecimento_frete>(varSqlSelect);

                    if (varDocList == null) { varExitLoop = true; break; }
                    if (varDocList.Count() <= 0) { varExitLoop = true; break; }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetCTeTableOutAsync");
                    // Outbound freight pages go to funcGetCTeOutBoundListAsync.
                    util.fiscal.io.clsReturn varclsReturnAux = await funcGetCTeOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varclsReturnAux.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnAux);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCTeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetOutBoundListAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<tb_nota_cab> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Local counter and pointer, restarted for each page passed in.
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (tb_nota_cab varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundListAsync");
                        // Checkpoint every 100 counted rows on the -SAIDAS key, skipped in
                        // single-document mode.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;
                        // Date recorded before the skip checks, so skipped rows still advance the
                        // pointer.
                        varPointerStr = varItem.dt_emissao.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.desc_chave_acesso, "funcGetOutBoundListAsync");
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.desc_chave_acesso)) { continue; }
                        if (varItem.desc_chave_acesso.Length < 44) { continue; }

                        tb_operacao varCodOperacao = await funcGetCodOperacaoAsync(pclsDatabase, varItem.cod_operacao);
                        if (varCodOperacao == null) { continue; }
                        if (varCodOperacao.cod_operacao == varItem.cod_operacao)
                        {
                            // Outbound keeps only operations whose ind_emite is exactly 'F'; the
                            // inbound lists look for 'N', so an operation with any other flag is
                            // forwarded by neither direction.
                            if (!object.Equals(varCodOperacao.ind_emite, "F")) { continue; }
                        }

                        tb_usuario varUserName = await funcGetUserNameAsync(pclsDatabase, varItem.cod_usuario);
                        if (varUserName == null) { continue; }

                        // Same mapping as the inbound invoice list: digit-only key, yyyy.MM.dd
                        // dates, num_nota as the number.
                        Connect.ExtDocModel varExtDocModel = new Connect.ExtDocModel()
                        {
                            Chave = System.Text.RegularExpressions.Regex.Replace(varItem.desc_chave_acesso, "[^0-9 ]", ""),
                            DtEntFisc = varItem.dt_recebimento.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dt_emissao.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUserName.nome,
                            DcNumFisc = varItem.num_nota.ToString(),
                        };

                        util.fiscal.io.clsReturn varclsReturnAux = await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        if (varclsReturnAux.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnAux);
                        }
                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // First error ends the page and skips the final save.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Final -SAIDAS save, date-window mode only.
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundListAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<util.fiscal.io.clsReturn> funcGetCTeOutBoundListAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<tb_conhecimento_frete> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (tb_conhecimento_frete varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetCTeOutBoundListAsync");
                        // Checkpoint every 100 counted rows on the -CTe-SAIDAS key.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-CTe-SAIDAS", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;
                        varPointerStr = varItem.dt_emissao_conhecimento.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.desc_chave_acesso, "funcGetCTeOutBoundListAsync");
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.desc_chave_acesso)) { continue; }
                        if (varItem.desc_chave_acesso.Length < 44) { continue; }

                        tb_operacao varCodOperacao = await funcGetCodOperacaoAsync(pclsDatabase, varItem.cod_operacao);
                        if (varCodOperacao == null) { continue; }
                        if (varCodOperacao.cod_operacao == varItem.cod_operacao)
                        {
                            // Freight rows are outbound only when their operation's ind_emite is
                            // exactly 'F'.
                            if (!object.Equals(varCodOperacao.ind_emite, "F")) { continue; }
                        }

                        tb_usuario varUserName = await funcGetUserNameAsync(pclsDatabase, varItem.cod_usuario);
                        if (varUserName == null) { continue; }

                        // Freight mapping: num_frete as the number and dt_emissao_conhecimento as
                        // the registration date.
                        Connect.ExtDocModel varExtDocModel = new Connect.ExtDocModel()
                        {
                            Chave = System.Text.RegularExpressions.Regex.Replace(varItem.desc_chave_acesso, "[^0-9 ]", ""),
                            DtEntFisc = varItem.dt_recebimento.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dt_emissao_conhecimento.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUserName.nome,
                            DcNumFisc = varItem.num_frete.ToString(),
                        };

                        util.fiscal.io.clsReturn varclsReturnAux = await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        if (varclsReturnAux.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnAux);
                        }
                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Final -CTe-SAIDAS save, date-window mode only.
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-CTe-SAIDAS", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCTeOutBoundListAsync");
            }

            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<tb_operacao> funcGetCodOperacaoAsync(data.fiscal.io.intDatabase pclsDatabase, int pCodOperacao)
        {
            // Returns the first operation row with this code, or null when none exists; every list
            // method skips the row on null.
            tb_operacao varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Procurando cod_operacao {pCodOperacao}", "funcGetCodOperacaoAsync");
            string varTableName = varclsExtSyst.TableSufixName + "tb_operacao";
            // The integer code is written straight into the text, e.g. code 12 gives WHERE
            // cod_operacao = 12.
            string varSql = $"SELECT * FROM {varTableName} WHERE cod_operacao = {pCodOperacao}";
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCodOperacaoAsync");

            IEnumerable<tb_operacao> varCompanyList = await pclsDatabase.funcQueryAsync<tb_operacao>(varSql);
            // A null query result is treated as no rows.
            if (varCompanyList == null) { varCompanyList = new List<tb_operacao>(); };
            if (varCompanyList.Count() <= 0)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuário não encontrado.", "funcGetCodOperacaoAsync");
                return varclsReturnFunc;
            }

            // If several rows share the code, the first one returned decides the flag.
            varclsReturnFunc = varCompanyList.FirstOrDefault();

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuario encontrado: " + varclsReturnFunc.ind_emite, "funcGetCodOperacaoAsync");
            return varclsReturnFunc;
        }

        // ##########################################################################
        private async Task<tb_usuario> funcGetUserNameAsync(data.fiscal.io.intDatabase pclsDatabase, int pUserId)
        {
            // Returns the first user row with this code, or null when none exists; callers use
            // only nome.
            tb_usuario varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Procurando User Name {pUserId}", "funcGetUserNameAsync");
            string varTableName = varclsExtSyst.TableSufixName + "tb_usuario";
            // Table name is the configured prefix plus the literal tb_usuario, not the class name.
            string varSql = $"SELECT * FROM {varTableName} WHERE cod_usuario = {pUserId}";
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetUserNameAsync");

            IEnumerable<tb_usuario> varCompanyList = await pclsDatabase.funcQueryAsync<tb_usuario>(varSql);
            // A null query result is treated as no rows.
            if (varCompanyList == null) { varCompanyList = new List<tb_usuario>(); }
            if (varCompanyList.Count() <= 0)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuário não encontrado.", "funcGetUserNameAsync");
                return varclsReturnFunc;
            }

            // With duplicate user codes, the first row returned supplies the name.
            varclsReturnFunc = varCompanyList.FirstOrDefault();

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuario encontrado: " + varclsReturnFunc.nome, "funcGetUserNameAsync");
            return varclsReturnFunc;
        }
    }
}
