/*
 * Pulls Brazilian electronic fiscal document keys (44-character keys) from the entry (sf1) and
 * exit (sf2) tables of an external relational database, then hands each key to funcProcessDocAsync
 * as an ExtDocModel. funcExecuteAsync opens the connection, resolves the list of filiais, and runs
 * the inbound and/or outbound pass depending on which of DFeDocIn and DFeDocOut are configured,
 * closing the connection at the end. Each pass works per filial, reads rows in pages of 1000
 * ordered by r_e_c_n_o_, and converts them one by one. Unless a single document is requested,
 * progress is kept as a date pointer stored under "CNPJ-SF1" or "CNPJ-SF2", so the next run starts
 * from that date instead of the default window of 90 days back. Errors are gathered into clsReturn
 * objects and traced rather than thrown.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using NLog;
using srv.fiscal.io.Connect;
using System;
using System.Collections.Generic;
using System.Linq;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Connector for the TOTVS Protheus tables; varclsExtSyst, varclsTracer and _ConType are
    /// inherited fields that every method reads, so the constructor must set them before any
    /// execute call.
    /// </summary>
    public class clsTotvsProtheusService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "TOTVS : Protheus";
        public const string CONNECTION_ID = "PROC-TOTVS-PROTHEUS";

        public clsTotvsProtheusService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;
            // Label built as "SysType - DbaType" and appended to "Conexão via " in every trace
            // line, so log entries can be told apart per connector and database type.
            this._ConType = this.varclsExtSyst.SysType + " - " + this.varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Capability flag: always false here, telling callers this connector does not synchronise
        /// filiais.
        /// </summary>
        public bool funcHasFilialSync()
        {
            return false;
        }

        /// <summary>
        /// Always true, but the query-uppercasing decision below reads
        /// varclsExtSyst.CaseSensitiveCollation and the database type, not this method.
        /// </summary>
        public bool funcHasCaseSensitiveCollation()
        {
            return true;
        }

        /// <summary>
        /// Always true, declaring that table names carry a prefix; the sf1/sf2 names are built from
        /// the company code in the by-filial methods.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        #region Funcion to Execute

        #region Async

        /// <summary>
        /// Processes only the given documents, looking each one up by its key instead of scanning
        /// by date, so no pointer is read for filtering or written back.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            FilialView varclsFilial = new FilialView();
            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                // The factory picks the database implementation from varclsExtSyst; the opened
                // connection is shared by every query of this run and closed at the end.
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // On an open failure the error result is returned at once; the finally block still
                // writes the end trace line.
                if (varclsReturnFunc.HasError) return varclsReturnFunc;
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                List<FilialView> varFilialList = new List<FilialView>();
                // The filial list is rebuilt only when a document's Filial differs from the CNPJ
                // of the last resolved filial, so consecutive documents of the same filial reuse
                // one lookup; a list sorted by filial needs the fewest lookups.
                foreach (Document varclsDoc in pDocList)
                {
                    // Guards against funcGetFilialAsync having left varclsFilial null on the
                    // previous document, so the CNPJ comparison below has an object to read.
                    if (varclsFilial == null) varclsFilial = new FilialView();
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await this.funcGetFilialListAsync(varclsFilial);
                    }

                    // Inbound and outbound passes run independently per document; their messages
                    // are merged into one result, and an error in one does not stop the other.
                    if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn)) varclsReturnFunc.AddRange(await this.funcGetInbBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut)) varclsReturnFunc.AddRange(await this.funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                }

                // Close messages are added to the run result instead of replacing it, so earlier
                // errors survive.
                clsReturn varclsReturnClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnClose);
            }
            catch (Exception ex)
            {
                // Any exception from opening, filial lookup or the passes ends the run with a
                // single code "9999" error message carrying the exception.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string function = "Erro na Integração via  " + this._ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", function, ex, ""));
            }
            finally
            {
                // Runs on every exit path, including the early return after a failed open.
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full scan entry point: same sequence as the document overload, but with no document
        /// filter, so each filial is read from its saved date pointer onward.
        /// </summary>
        public async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) return varclsReturnFunc;
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Passing null, rather than a specific filial, asks funcGetFilialListAsync for the
                // list this scan works on.
                List<FilialView> varFilialList = await this.funcGetFilialListAsync(null);
                if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn)) varclsReturnFunc.AddRange(await this.funcGetInbBoundAsync(varclsDatabase, varFilialList));
                if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut)) varclsReturnFunc.AddRange(await this.funcGetOutBoundAsync(varclsDatabase, varFilialList));
                clsReturn varclsReturnClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnClose);
            }
            catch (Exception ex)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string function = "Erro na Integração via  " + this._ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", function, ex, ""));
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        #endregion Async

        #region InBound Funcs
        /// <summary>
        /// Runs the inbound pass for each filial in turn; an error in one filial is recorded but
        /// the loop continues with the next, and only an exception stops the loop.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInbBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await this.funcGetInbBoundByFilialAsync(pclsDatabase, varFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varMessagem = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varMessagem, "funcGetInbBoundAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the sf1 query for one filial, pages through the results 1000 rows at a time and
        /// converts each page; a filial with no ExtIdent is skipped with an empty, error-free
        /// result.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInbBoundByFilialAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Processando empresa " + pclsFilial.CNPJ + " : " + pclsFilial.Nome, "funcGetInbBoundByFilialAsync");
                if (clsFunction.IsEmpty(pclsFilial.ExtIdent))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Empresa sem identificador externo", "funcGetInbBoundByFilialAsync");
                    return varclsReturnFunc;
                }

                // ExtIdent holds the company code in its first two characters and the filial code
                // after them; for example "0103" gives company "01" and filial "03".
                string codEmp = clsFunction.funcSubString(pclsFilial.ExtIdent, 0, 2);
                // The company code is padded to three characters with '0', so company "01" gives
                // table "sf1010" and a one-character code "5" gives "sf150".
                string varTableName = "sf1" + codEmp.PadRight(3, '0');
                // A configured TableSufixName replaces the built name entirely; it may hold
                // #INOUT# and #EMP# placeholders, which are filled on the next lines.
                if (!clsFunction.IsEmpty(this.varclsExtSyst.TableSufixName)) varTableName = this.varclsExtSyst.TableSufixName;
                // #INOUT# becomes "1" for the entry table (the outbound pass uses "2"), and #EMP#
                // becomes the two-character company code, so a template "SF#INOUT##EMP#0" yields
                // "SF1010" for company "01".
                if (clsFunction.Contains(varTableName, "#INOUT#")) varTableName = varTableName.Replace("#INOUT#", "1");
                if (clsFunction.Contains(varTableName, "#EMP#")) varTableName = varTableName.Replace("#EMP#", codEmp);
                string varFilial = clsFunction.funcSubString(pclsFilial.ExtIdent, 2, 99);
                // The pointer is a date string saved under the filial CNPJ plus "-SF1"; empty
                // means no previous run, so the query window falls back to 90 days before now.
                string varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + "SF1");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Procurando de documentos de entrada", "funcGetInbBoundByFilialAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL", "funcGetInbBoundByFilialAsync");
                DateTime varDateIni = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr)) varDateIni = clsFunction.funcGetDate(varPointerStr);
                // Values inserted into the SQL text go through funcSqlEscape so quotes in the
                // filial code or document key cannot end the literal.
                string varSqlTemplate = " f1_filial = '" + funcSqlEscape(varFilial) + "'";
                // With a single requested document, the query matches its key exactly and ignores
                // the date window; otherwise it takes every row digitised on or after the start
                // date that has a key.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND f1_chvnfe = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // The start date is written as yyyyMMdd for comparison against the f1_dtdigit
                    // column; since the test is >=, rows on the pointer date itself are read again
                    // on the next run.
                    varSqlTemplate += " AND f1_dtdigit >= '" + varDateIni.ToString("yyyyMMdd") + "'";
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "f1_chvnfe");
                }
                // The status column must be non-empty in both modes; the outbound query has no
                // such condition.
                varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "f1_status");
                // Rows count as live only when the deletion column is blank or null.
                varSqlTemplate += " AND ( d_e_l_e_t_ = '' OR d_e_l_e_t_ IS NULL )";
                // Ordering by r_e_c_n_o_ keeps the row order stable between pages, which the
                // offset-based paging below depends on.
                string varSqlOrder = " r_e_c_n_o_ ASC ";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Registro Inicial : " + varPointerStr, "funcGetInbBoundByFilialAsync");
                bool varExitLoop = false;
                int varStartPosit = 0;
                // Each pass asks for the next 1000 rows starting at varStartPosit; the loop ends
                // on a null or empty page, or as soon as a page returns an error.
                while (varExitLoop == false)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetInbBoundByFilialAsync");
                    // The page SQL is generated for the sf1table class and then patched by text
                    // replacement, so it must contain " sf1table " and " * " with spaces around
                    // them; without a match the replacement silently does nothing.
                    string varSqlCmd = pclsDatabase.funcGetSqlPage<sf1table>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    varSqlCmd = varSqlCmd.Replace(" sf1table ", " " + varTableName + " ");
                    // The star is swapped for an explicit column list whose names match the
                    // sf1table properties the rows map to.
                    varSqlCmd = varSqlCmd.Replace(" * ", " r_e_c_n_o_, f1_filial, f1_chvnfe, f1_dtdigit, f1_dtlanc, d_e_l_e_t_ ");
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlCmd, "funcGetInbBoundByFilialAsync");

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Get Documents from Database", "funcGetInbBoundByFilialAsync");
                    // For SQL Server, or when the external system is flagged with a case-sensitive
                    // collation, the whole command is uppercased, which also uppercases the filial
                    // code, key and date literals inside it.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true) || clsFunction.IsEqual(this.varclsExtSyst.CaseSensitiveCollation, "true", true)) varSqlCmd = varSqlCmd.ToUpper();
                    IEnumerable<sf1table> varDocList = await pclsDatabase.funcQueryAsync<sf1table>(varSqlCmd);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // An empty page ends the loop; for example with 2500 matching rows, pages
                    // start at 0, 1000 and 2000, and the read at 3000 returns nothing.
                    if ((varDocList.Count() <= 0))
                    {
                        varExitLoop = true;
                        break;
                    }

                    IEnumerable<sf1table> varDocListToOk = varDocList;
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process Document List", "funcGetInbBoundByFilialAsync");
                    // Any error while converting the page stops paging for this filial; the error
                    // is kept and the pointer keeps the last value saved for it.
                    clsReturn varclsTmpReturn = await funcGetInBoundListItemAsync(pclsDatabase, pclsFilial, varDocListToOk, pclsDoc);
                    if (varclsTmpReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsTmpReturn);
                        break;
                    }
                    // The offset advances by the rows actually returned, so a short last page is
                    // followed by one more empty read before the loop exits.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessagem = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varMessagem, "funcGetInbBoundByFilialAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Converts one page of sf1 rows into ExtDocModel records and advances the SF1 pointer; it
        /// returns on the first error, so later rows of the page are left for a later run.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInBoundListItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, IEnumerable<sf1table> pDocList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string codEmp = clsFunction.funcSubString(pclsFilial.ExtIdent, 0, 2);
                int varCounter = 0;
                string varPointerStr = String.Empty;
                foreach (sf1table varItem in pDocList)
                {
                    try
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");
                        // Every 100 rows the pointer is checkpointed with the date of the row just
                        // before this one: counter values 1 to 100 cover rows 1 to 100, and row
                        // 101 sees 100, saves row 100's date, then restarts the count at 1.
                        if ((varCounter >= 100) && (!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + "SF1", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;
                        // The pointer takes this row's digitisation date before the key checks, so
                        // rows skipped below for a bad key still move it forward.
                        varPointerStr = this.funcConvBdDateToFiscalFormat(varItem.f1_dtdigit);
                        // The key is stripped of special characters and spaces first; anything
                        // empty or shorter than 44 characters is then skipped without an error.
                        varItem.f1_chvnfe = clsFunction.funcClearSpecialCaracter(varItem.f1_chvnfe).Trim();
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process DocKey " + varItem.f1_chvnfe, "funcGetInBoundListItemAsync");
                        if (clsFunction.IsEmpty(varItem.f1_chvnfe)) continue;
                        if (varItem.f1_chvnfe.Length < 44) continue;
                        // Entry date comes from f1_dtlanc and registration date from f1_dtdigit,
                        // both in yyyy.MM.dd or empty; the record number is passed as the document
                        // number.
                        ExtDocModel varModel = new ExtDocModel
                        {
                            Chave = varItem.f1_chvnfe,
                            DtEntFisc = this.funcConvBdDateToFiscalFormat(varItem.f1_dtlanc),
                            DtRegFisc = this.funcConvBdDateToFiscalFormat(varItem.f1_dtdigit),
                            UsRegFisc = string.Empty,
                            DcNumFisc = varItem.r_e_c_n_o_.ToString()
                        };
                        // Only failed results are merged; messages from successful calls are
                        // dropped.
                        clsReturn varclsTmpReturn = await this.funcProcessDocAsync(pclsFilial, varModel, pclsDoc);
                        if (varclsTmpReturn.HasError) varclsReturnFunc.AddRange(varclsTmpReturn);
                    }
                    catch (Exception ex)
                    {
                        // The failing row is serialised to JSON in the message so the exact record
                        // can be found.
                        string varMessagem = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessagem, ex, ""));
                    }
                    // Stopping here skips the final pointer save below, so the next run resumes
                    // from the last 100-row checkpoint.
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;
                }
                // After a full page the pointer moves to the last row's date; in single-document
                // mode it is never written.
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                {
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + "SF1", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessagem = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varMessagem, "funcGetInBoundListItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Row shape for the sf1 query; property names match the column list substituted into the
        /// SQL.
        /// </summary>
        private class sf1table
        {
            public long r_e_c_n_o_ { get; set; }
            public string f1_filial { get; set; }
            public string f1_chvnfe { get; set; }
            public string f1_dtdigit { get; set; } // Sim é data
            public string f1_dtlanc { get; set; } // Sim é data
            public string d_e_l_e_t_ { get; set; }
        }

        #endregion InBound Funcs

        #region OutBoud Funcs

        /// <summary>
        /// Outbound counterpart of funcGetInbBoundAsync: runs every filial, recording errors
        /// without stopping the loop.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await this.funcGetOutBoundByFilialAsync(pclsDatabase, varFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varMessagem = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varMessagem, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same flow as the inbound by-filial method but on the exit table: prefix "sf2", #INOUT#
        /// set to "2", pointer key "CNPJ-SF2", and the date window on f2_emissao.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetOutBoundByFilialAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Processando empresa " + pclsFilial.CNPJ + " : " + pclsFilial.Nome, "funcGetOutBoundByFilialAsync");
                if (clsFunction.IsEmpty(pclsFilial.ExtIdent))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Empresa sem identificador externo", "funcGetOutBoundByFilialAsync");
                    return varclsReturnFunc;
                }

                string codEmp = clsFunction.funcSubString(pclsFilial.ExtIdent, 0, 2);
                string varTableName = "sf2" + codEmp.PadRight(3, '0');
                if (!clsFunction.IsEmpty(this.varclsExtSyst.TableSufixName)) varTableName = this.varclsExtSyst.TableSufixName;
                if (clsFunction.Contains(varTableName, "#INOUT#")) varTableName = varTableName.Replace("#INOUT#", "2");
                if (clsFunction.Contains(varTableName, "#EMP#")) varTableName = varTableName.Replace("#EMP#", codEmp);
                string varFilial = clsFunction.funcSubString(pclsFilial.ExtIdent, 2, 99);
                // Outbound progress is stored separately from inbound, so both tables of one
                // filial advance on their own.
                string varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + "SF2");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Procurando de documentos de entrada", "funcGetOutBoundByFilialAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL", "funcGetOutBoundByFilialAsync");
                DateTime varDateIni = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr)) varDateIni = clsFunction.funcGetDate(varPointerStr);
                string varSqlTemplate = " f2_filial = '" + funcSqlEscape(varFilial) + "'";
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND f2_chvnfe = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Exit documents are windowed by issue date, formatted as yyyyMMdd like the
                    // inbound filter.
                    varSqlTemplate += " AND f2_emissao >= '" + varDateIni.ToString("yyyyMMdd") + "'";
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "f2_chvnfe");
                }
                // Unlike the entry query there is no status filter; only the key (in scan mode)
                // and deletion conditions apply.
                varSqlTemplate += " AND ( d_e_l_e_t_ = '' OR d_e_l_e_t_ IS NULL )";
                string varSqlOrder = " r_e_c_n_o_ ASC ";
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Registro Inicial : " + varPointerStr, "funcGetOutBoundByFilialAsync");
                bool varExitLoop = false;
                int varStartPosit = 0;
                while (varExitLoop == false)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetOutBoundByFilialAsync");
                    string varSqlCmd = pclsDatabase.funcGetSqlPage<sf2table>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    varSqlCmd = varSqlCmd.Replace(" sf2table ", " " + varTableName + " ");
                    varSqlCmd = varSqlCmd.Replace(" * ", " r_e_c_n_o_, f2_filial, f2_chvnfe, f2_emissao, f2_dtlanc, d_e_l_e_t_ ");
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlCmd, "funcGetOutBoundByFilialAsync");

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Get Documents from Database", "funcGetOutBoundByFilialAsync");
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true) || clsFunction.IsEqual(this.varclsExtSyst.CaseSensitiveCollation, "true", true)) varSqlCmd = varSqlCmd.ToUpper();
                    IEnumerable<sf2table> varDocList = await pclsDatabase.funcQueryAsync<sf2table>(varSqlCmd);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if ((varDocList.Count() <= 0))
                    {
                        varExitLoop = true;
                        break;
                    }

                    IEnumerable<sf2table> varDocListToOk = varDocList;
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process Document List", "funcGetOutBoundByFilialAsync");
                    clsReturn varclsTmpReturn = await this.funcGetOutBoundListItemAsync(pclsDatabase, pclsFilial, varDocListToOk, pclsDoc);
                    if (varclsTmpReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsTmpReturn);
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
                string varMessagem = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varMessagem, "funcGetOutBoundByFilialAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Converts one page of sf2 rows with the same 100-row checkpointing, key checks and
        /// stop-on-first-error rule as the inbound version.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetOutBoundListItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, IEnumerable<sf2table> pDocList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string codEmp = clsFunction.funcSubString(pclsFilial.ExtIdent, 0, 2);
                int varCounter = 0;
                string varPointerStr = String.Empty;
                foreach (sf2table varItem in pDocList)
                {
                    try
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundListItemAsync");
                        // Checkpoint after every 100 rows under "CNPJ-SF2", using the issue date
                        // of the previous row.
                        if ((varCounter >= 100) && (!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + "SF2", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;
                        // The pointer follows f2_emissao, the same column the query window filters
                        // on.
                        varPointerStr = this.funcConvBdDateToFiscalFormat(varItem.f2_emissao);
                        varItem.f2_chvnfe = clsFunction.funcClearSpecialCaracter(varItem.f2_chvnfe).Trim();
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process Document List", "funcGetOutBoundListItemAsync");
                        if (clsFunction.IsEmpty(varItem.f2_chvnfe)) continue;
                        if (varItem.f2_chvnfe.Length < 44) continue;
                        // Both fiscal dates are taken from the issue date, since the exit table
                        // has no separate digitisation date in this query.
                        ExtDocModel varModel = new ExtDocModel
                        {
                            Chave = varItem.f2_chvnfe,
                            DtEntFisc = this.funcConvBdDateToFiscalFormat(varItem.f2_emissao),
                            DtRegFisc = this.funcConvBdDateToFiscalFormat(varItem.f2_emissao),
                            UsRegFisc = string.Empty,
                            DcNumFisc = varItem.r_e_c_n_o_.ToString()
                        };
                        clsReturn varclsTmpReturn = await this.funcProcessDocAsync(pclsFilial, varModel, pclsDoc);
                        if (varclsTmpReturn.HasError) varclsReturnFunc.AddRange(varclsTmpReturn);
                    }
                    catch (Exception ex)
                    {
                        string varMessagem = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessagem, ex, ""));
                    }
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;
                }
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                {
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + "SF2", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessagem = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varMessagem, "funcGetOutBoundListItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Row shape for the sf2 query; property names match the substituted column list.
        /// </summary>
        private class sf2table
        {
            public long r_e_c_n_o_ { get; set; }
            public string f2_filial { get; set; }
            public string f2_chvnfe { get; set; }
            public string f2_emissao { get; set; } // Sim é data
            public string f2_dtlanc { get; set; } // Sim é data
            public string d_e_l_e_t_ { get; set; }
        }

        #endregion OutBoud Funcs

        #region Tools

        /// <summary>
        /// Turns a database date string into yyyy.MM.dd by parsing it with clsFunction.funcGetDate;
        /// empty input gives an empty string.
        /// </summary>
        private string funcConvBdDateToFiscalFormat(string pBdDate)
        {
            string varRetorno = string.Empty;
            if (clsFunction.IsEmpty(pBdDate)) { varRetorno = string.Empty; }
            else { varRetorno = clsFunction.funcGetDate(pBdDate).ToString("yyyy.MM.dd"); }
            // A parsed value equal to this literal also yields an empty string, so it is never
            // saved as a pointer or a fiscal date.
            if (clsFunction.IsEqual(varRetorno, "1999.01.01")) varRetorno = string.Empty;
            return varRetorno;
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a SQL string literal, for example a'b
        /// becomes a''b.
        /// </summary>
        private static string funcSqlEscape(string pValue)
        {
            // Null passes through unchanged, so the concatenation around it receives null.
            if (pValue == null) return pValue;
            return pValue.Replace("'", "''");
        }

        #endregion Tools

        #endregion Funcion to Execute
    }
}
