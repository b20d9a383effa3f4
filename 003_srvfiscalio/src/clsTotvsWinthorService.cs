/*
 * Reads branch rows, inbound invoice rows and outbound invoice rows from an external database
 * configured by varclsExtSyst. It registers the branches in the central system and passes each
 * invoice row that has a key of at least 44 characters to funcProcessDocAsync as an ExtDocModel.
 * The parameterless funcExecuteAsync runs a full sync: open the database, sync branches, load the
 * branch list, then read inbound and outbound rows for each branch from saved date pointers. The
 * overload that takes documents looks up only those keys and leaves the pointers unchanged. Errors
 * are collected in clsReturn objects rather than thrown, and most loops stop at their first error.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using NLog;
using srv.fiscal.io.Connect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Every method reads the external-system configuration and tracer set by the constructor.
    /// Progress pointers are read and written through inherited helpers. Each branch has its own
    /// pointer key for each direction, and the branch table has a separate pointer.
    /// </summary>
    public class clsTotvsWinthorService : clsAbsConnect, intConnectType
    {
        // Constants
        public const string CONNECTION_NAME = "TOTVS : WINTHOR";
        public const string CONNECTION_ID = "PROC-TOTVS-WINTHOR";

        /// <summary>
        /// Construtor da Classe de busca de Documentos
        /// </summary>
        /// <param name="pclsExtSyst">Sistema Externo</param>
        /// <param name="pclsTracer">log Tracer</param>
        public clsTotvsWinthorService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;
            // Used only as a label in trace lines and error messages. With SysType "X" and DbaType
            // "ORACLE" it reads "X - ORACLE".
            this._ConType = this.varclsExtSyst.SysType + " - " + this.varclsExtSyst.DbaType;

        }

        /// <summary>
        /// Fixed to true. It does not depend on which document directions are configured.
        /// </summary>
        public bool funcHasInOutSync()
        {
            return true;
        }

        /// <summary>
        /// Fixed to true. The table-name building below always starts from TableSufixName.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }
        /// <summary>
        /// Targeted run. For each given document it finds the document's branch and searches that
        /// branch's inbound and outbound tables for the document key only. If neither DFeDocIn nor
        /// DFeDocOut is configured, it returns an empty result without opening the database.
        /// Because a Document is passed down, no date filter is applied and no pointer is saved, so
        /// the pointers of the full run stay where they were.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Holds the branch of the previous document. The branch list is reloaded only when the
            // next document's Filial differs from its CNPJ, so consecutive documents of one branch
            // share one lookup.
            FilialView clsFilial = new FilialView();
            try
            {
                // Inicio de Trace
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // Verificar se existe configuracao para o processamento 
                if (util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn) && util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                {
                    // The finally block still writes the end trace on this early return.
                    return varclsReturnFunc;
                }

                // Open Database
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                clsDbaFactory factory = new clsDbaFactory();
                // The factory chooses the database implementation from the external-system
                // configuration. The open result then becomes the method's return object.
                intDatabase varclsDatabase = await factory.funcGetClassAsync(this.varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    // Jumps past the processing and the close. Leaving the try still runs finally,
                    // so the end trace is written.
                    goto funcExit;
                }

                // Obter a Lista de Filiais do Sistema Externo de acordo com o Documento
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                List<FilialView> varFilialList = new List<FilialView>();
                foreach (Document clsDoc in pDocList)
                {
                    // Resets the cached branch when the previous funcGetFilialAsync call yielded
                    // null, so the CNPJ read on the next line cannot throw.
                    if (clsFilial == null)
                    {
                        clsFilial = new FilialView();
                    }

                    if (!util.fiscal.io.clsFunction.IsEqual(clsFilial.CNPJ, clsDoc.Filial))
                    {
                        clsFilial = await srv.fiscal.io.clsSrvGeral.funcGetFilialAsync(clsDoc.Filial);
                        // Receives the resolved branch. The full run passes null here instead.
                        varFilialList = await this.funcGetFilialListAsync(clsFilial);
                    }

                    // Inbound
                    if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn))
                    {
                        // Inbound and outbound both run for each document. Their results are
                        // appended, and an error in one document does not stop the next.
                        varclsReturnFunc.AddRange(await this.funcGetInBoundAsync(varclsDatabase, varFilialList, clsDoc));
                    }

                    // Outbound
                    if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await this.funcGetOutBoundAsync(varclsDatabase, varFilialList, clsDoc));
                    }

                }

                // Close dabase
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());

            }
            catch (Exception ex)
            {
                // Any exception skips the database close above and becomes an error message with
                // code "9999". It is not rethrown, so callers must check HasError.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string message = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", message, ex));
            }
            finally
            {
                // Termino de Trace
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
        // Reached by the failed-open jump and by the normal path. Both return the collected
        // messages.
        funcExit:
            return varclsReturnFunc;
        }
        /// <summary>
        /// Full run. Steps in order: open the database, sync branch records from the branch table,
        /// load the branch list, then read inbound rows and outbound rows for each branch. Each
        /// step starts from its saved pointer.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Inicio de Trace
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // Open Database
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                clsDbaFactory factory = new clsDbaFactory();
                intDatabase varclsDatabase = await factory.funcGetClassAsync(this.varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    goto funcExit;
                }

                // Processar nova estrutura de empresas
                varclsReturnFunc.AddRange(await this.funcGetCompaniesAsync(varclsDatabase));

                // Obter a Lista de Filiais do Sistema Externo
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Errors from the branch sync were appended but not checked, so the invoice steps
                // still run after a branch failure. Passing null asks for the branch list without
                // a document's branch.
                List<FilialView> varFilialList = await this.funcGetFilialListAsync(null);

                // Inbound
                if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn))
                {
                    varclsReturnFunc.AddRange(await this.funcGetInBoundAsync(varclsDatabase, varFilialList, null));
                }

                // Outbound
                if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                {
                    // The null document enables the date filter and pointer saving in the
                    // per-branch readers.
                    varclsReturnFunc.AddRange(await this.funcGetOutBoundAsync(varclsDatabase, varFilialList, null));
                }

                // Close dabase
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string message = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", message, ex));
            }
            finally
            {
                // Termino de Trace
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
        funcExit:
            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads branch rows whose numeric codigo is at or above the saved branch pointer. It keeps
        /// only rows with a non-empty cgc and, unless ForAllCompanies is set, only rows listed for
        /// this external system. Each kept row creates or updates a central FilialView. The pointer
        /// advances to the codigo of each saved row, and the first error ends the loop.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Inicializar Variaveis
                int varCounter = 0;
                string varDbaType = pclsDatabase.funcGetDbaType();
                string varPointerStr = await this.funcGetFilialPointerAsync();
                // The pointer is kept as text. The numeric form feeds the SQL filter, and the text
                // form is what gets saved again.
                int varPointer = clsFunction.funcConvStrToInt(varPointerStr);

                // Log de Inicio
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", $"--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", $"--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                // Cria uma SQL sob demanda
                string varTablePrefix = this.varclsExtSyst.TableSufixName;
                string varTableName = $"{typeof(pcfilial).Name}".ToLower();
                // The "tabela" token in the configured prefix is replaced, case-insensitively, by
                // the lowercase class name. With "dbo.tabela" the result is "dbo.pcfilial".
                string varTableReplace = Regex.Replace(varTablePrefix, "tabela", varTableName, RegexOptions.IgnoreCase);
                if (util.fiscal.io.clsFunction.IsEqual(varTableReplace, varTablePrefix))
                {
                    // When the prefix has no token, Replace returns it unchanged and the class
                    // name is appended. With "dbo." the result is "dbo.pcfilial".
                    varTableReplace = varTablePrefix + varTableName;
                }
                // The text code is compared and ordered as a number against the integer value of
                // the saved pointer, so "10" comes after "9". A missing or unparsable pointer
                // gives whatever funcConvStrToInt returns. Because ">=" is used, the last branch
                // saved is read again on the next run and is saved again as an update.
                string varSql = $"SELECT * FROM {varTableReplace} WHERE CAST(codigo AS INTEGER) >= {varPointer}";
                varSql += " ORDER BY CAST(codigo AS INTEGER) ASC";
                this.varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via { this._ConType}", $"--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                // Executar a consulta
                IEnumerable<pcfilial> varItemList = await pclsDatabase.funcQueryAsync<pcfilial>(varSql);
                foreach (pcfilial varItem in varItemList)
                {
                    // Each row has its own try, so an exception is recorded against that row. The
                    // error check after the label then ends the loop.
                    try
                    {
                        // Control
                        bool varIsAdd = false;

                        // Processar Informações
                        varItem.cgc = clsFunction.funcClearSpecialCaracter(varItem.cgc).Trim();
                        // The cleaned, trimmed cgc is the key for every lookup below and is the
                        // value stored as CNPJ. Razaosocial and uf fall back to empty strings
                        // through funcGetValue.
                        varItem.razaosocial = clsFunction.funcGetValue(varItem.razaosocial, string.Empty);
                        varItem.uf = clsFunction.funcGetValue(varItem.uf, string.Empty).Trim();

                        // Verificar se o CNPJ é valido
                        if (clsFunction.IsEmpty(varItem.cgc))
                        {
                            // Skipped rows do not move the pointer. If the last rows of a run are
                            // skipped, they are read again next time.
                            goto funcder;
                        }

                        // Update filial pointer (prevent lock)
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            // Saves the pointer every 100 counted rows, so a later failure resumes
                            // near this point rather than at the run's start. Trace: when the
                            // counter reaches 100, the next counted row saves the pointer reached
                            // by the rows before it and restarts the count at 1.
                            await this.funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }
                        // The count includes rows that are later skipped for missing configuration
                        // or state, because they pass this line first.
                        varCounter++;

                        // Verificar se deve ignorar integrar a filial
                        if (clsFunction.IsEmpty(this.varclsExtSyst.ForAllCompanies))
                        {
                            // When ForAllCompanies is empty, only branches registered for this
                            // external system ID under that CNPJ are processed. All others are
                            // skipped.
                            ExtSystFilial varclsExtSystFilial = await this._clsDataExtSystFilial.funcGetItemByKeyAsync(this.varclsExtSyst.ID, varItem.cgc);
                            if (varclsExtSystFilial == null)
                            {
                                goto funcder;
                            }
                        }

                        // Verificar se Existe a filial no Sistema Central
                        FilialView varclsFilial = await this._clsDataFilial.funcGetItemByKeyAsync(varItem.cgc);
                        // An unknown CNPJ gets a new filial. It is created only if the uf matches
                        // a known state. Otherwise the row is skipped and nothing is saved.
                        if (varclsFilial == null)
                        {
                            // Obter a Partner para criar uma nova filial 
                            varclsFilial = await this._clsDataFilial.funcNewFilialAsync(null);
                            Estado varclsEstado = await this._clsDataEstado.funcGetItemBySiglaAsync(varItem.uf);
                            if (varclsEstado == null)
                            {
                                goto funcder;
                            }

                            // Atribui as informações de estado
                            varclsFilial.Estado = varclsEstado.Code;

                            // Indica adicionar no sistema fiscal.io
                            varIsAdd = true;
                        }
                        else
                        {
                            // An existing filial keeps its stored state. Only the fields below are
                            // overwritten.
                            varIsAdd = false;
                        }

                        // Atribui campos de influencia
                        varclsFilial.CNPJ = varItem.cgc;
                        // These values are written for both new and existing filials.
                        varclsFilial.Nome = varItem.razaosocial;
                        // ExtIdent keeps the external branch code, and the invoice queries filter
                        // codfilial by it. After the save, the pointer moves to this codigo, so
                        // only rows that saved successfully advance it.
                        varclsFilial.ExtIdent = varItem.codigo.ToString();

                        // Processa a gravação da filial
                        varclsFilial = await this.funcSaveFilialExtByExtSystAsync(varclsFilial, varIsAdd);

                        // Atualiza Ponteiro de Registro
                        varPointerStr = varItem.codigo.ToString();

                    }
                    catch (Exception ex)
                    {
                        // The failing row is serialized into the message to identify it.
                        string message = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", message, ex));
                    }
                // Also the target of every skip. It only checks whether an error has been
                // recorded.
                funcder:
                    // verificar se existe erros
                    if (varclsReturnFunc.HasError)
                    {
                        // Leaving here skips the final pointer save after the loop. The pointer
                        // stays at the last save made every 100 rows, or unchanged if none was
                        // made.
                        goto funcExit;
                    }
                }

                // Do Final update filial pointer
                await this.funcSetFilialPointerAsync(varPointerStr);

            }
            catch (Exception ex)
            {
                // Failures outside the row loop, such as the query or the pointer read, land here.
                varclsReturnFunc.AddException(ex);
            }
        funcExit:
            // Log tracer de término
            if (varclsReturnFunc.HasError)
            {
                // Every collected message is written as one error trace before returning.
                string varMessageReturn = varclsReturnFunc.funcGetAllMessageResult();
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Erro " + varMessageReturn, "funcGetCompaniesAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Calls the inbound reader for each branch. There is no error check between branches, so a
        /// failing branch does not stop the others, and all messages are merged.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Ler o Sistema Externo
                foreach (FilialView pclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await this.funcGetDFeTableInAsync(pclsDatabase, pclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            // Exit from function
            if (varclsReturnFunc.HasError)
            {
                string varMessageReturn = varclsReturnFunc.funcGetAllMessageResult();
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Erro " + varMessageReturn, "funcGetInBoundAsync");
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Reads one branch's inbound table in pages of 1000 rows and hands each page to
        /// funcGetInBoundListItemAsync. In a full run it filters by dtent from the saved date
        /// pointer, which is stored under the CNPJ plus "-ENTRADAS". In a targeted run it filters
        /// by the document key. The loop ends on an empty page or on the first page that returns an
        /// error.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Inicializar Variáveis
                string varDbaType = pclsDatabase.funcGetDbaType();
                // The pointer is text that funcGetDate turns into the start date. The list step
                // saves it in yyyy-MM-dd form.
                string varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS");

                // Log de Início
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", $"--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");

                // With no pointer, inbound looks back 90 days, while outbound starts from today.
                DateTime varStartDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varStartDate = clsFunction.funcGetDate(varPointerStr);
                }

                // Template da Consulta
                string varSqlTemplate = " codfilial = '" + funcSqlEscape(pclsFilial.ExtIdent) + "' ";
                // The template always begins with codfilial equal to the branch's ExtIdent, with
                // quotes doubled. A targeted run then matches the key alone, with no date filter,
                // so a document older than the pointer is still found.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND chavenfe = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Ajusta a consulta sql
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        // Oracle compares dtent as yyyy-MM-dd text. That fixed-width form sorts in
                        // date order, so ">=" on the text matches ">=" on the date part.
                        varSqlTemplate += string.Format(" AND to_char(dtent, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varStartDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        // SQL Server compares against a date cast. The time of day in dtent still
                        // counts as on or after the start day.
                        varSqlTemplate += string.Format(" AND dtent >= cast('{0:yyyy-MM-dd}' as Date)", varStartDate);
                    }
                    else
                    {
                        // Other database types compare against the plain date literal.
                        varSqlTemplate += string.Format(" AND dtent >= '{0:yyyy-MM-dd}'", varStartDate);
                    }
                    // Adds a database-specific condition on chavenfe. It is used only in full
                    // runs.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "chavenfe");
                }
                string varSqlOrder = " dtent ASC, chavenfe ASC";

                // Variáveis de controle
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Data base inicial : " + varPointerStr, "funcGetDFeTableInAsync");
                // The loop ends only when a page comes back null or empty, or when a page reports
                // errors.
                bool varExitLoop = false;
                // Row offset of the next page. It starts at 0 for every branch.
                int varStartPosit = 0;

                // Obter o nome da Tabela
                string varTablePrefix = this.varclsExtSyst.TableSufixName;
                string varTableName = $"{typeof(pcnfent).Name}".ToLower();
                // The same "tabela" token rule as the branch query, applied to pcnfent.
                string varTableExtract = Regex.Replace(varTablePrefix, "tabela", varTableName, RegexOptions.IgnoreCase);
                if (clsFunction.IsEqual(varTableExtract, varTablePrefix))
                {
                    varTableExtract = varTablePrefix + varTableName;
                }

                // Executar a consulta 
                while (!varExitLoop)
                {
                    // Cria uma SQL sob demanda
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");
                    // The query is read in pages of 1000 rows, with varStartPosit as the row
                    // offset. The ORDER BY adds the key after the date, so rows that share a date
                    // keep the same order from one page to the next.
                    string varSqlCommandText = pclsDatabase.funcGetSqlPage<pcnfent>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableExtract);
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Comando SQL de Busca : " + varSqlCommandText, "funcGetDFeTableInAsync");

                    // Obter dados do Banco
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Get Documents from Database", "funcGetDFeTableInAsync");
                    // For SQLSERVER the whole command is uppercased, including the quoted
                    // codfilial and key literals inside it.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlCommandText = varSqlCommandText.ToUpper();
                    }
                    IEnumerable<pcnfent> varDocList = await pclsDatabase.funcQueryAsync<pcnfent>(varSqlCommandText);

                    // Processar lista de documentos
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        goto funcLoop;
                    }
                    // The last partial page is processed, and then one more query returns nothing.
                    // Trace with 2500 rows: offsets 0, 1000 and 2000 return 1000, 1000 and 500
                    // rows, and offset 2500 returns none, which ends the loop.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        goto funcLoop;
                    }

                    // Processar a Lista de Itens
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Process Document List", "funcGetDFeTableInAsync");
                    // The page's rows are processed in order. The pointer is saved inside this
                    // call, not here.
                    clsReturn varclsReturnLst = await this.funcGetInBoundListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);

                    // Verificar se existe erros
                    if (varclsReturnLst.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnLst);
                        // The first failing page ends this branch, so later pages stay unread
                        // until the next run.
                        goto funcExit;
                    }

                    // Atualiza o Ponteiro
                    varStartPosit += varDocList.Count();

                // Label
                funcLoop:
                    if (varExitLoop)
                    {
                        // The offset grows by the rows actually returned, so a page shorter than
                        // 1000 is followed by one final empty read.
                        goto funcExit;
                    }

                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
        funcExit:
            // Exit from function
            if (varclsReturnFunc.HasError)
            {
                string varMessageReturn = varclsReturnFunc.funcGetAllMessageResult();
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Erro " + varMessageReturn, "funcGetDFeTableInAsync");
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Processes one page of inbound rows. For each row it updates the date pointer, skips keys
        /// that are empty or shorter than 44 characters, looks up the entering user's name, builds
        /// an ExtDocModel and sends it to funcProcessDocAsync. The counter and pointer are local,
        /// so each page starts counting from zero. The first error ends the page, and the final
        /// pointer save is skipped.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundListItemAsync(intDatabase pclsDatabase, IEnumerable<pcnfent> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Inicializar Variaveis
                int varCounter = 0;
                // Stays empty until a row is read, so an empty page saves nothing.
                string varPointerStr = string.Empty;

                // Processar lista de documentos
                foreach (pcnfent varItem in pDocList)
                {
                    try
                    {
                        // Tracer informativo
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");

                        // Update filial pointer (prevent lock)
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            // Full runs only. Every 100 rows it saves the date of the previous
                            // row. Trace for 250 rows: saves happen before rows 101 and 201, and
                            // after the loop the date of row 250 is saved.
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                            varCounter = 0;
                        }
                        // The date is taken before the key checks, so rows with bad keys still
                        // advance the pointer. Rows arrive in ascending dtent order, so the
                        // pointer never moves back within a page. The next run's ">=" reads the
                        // pointer's whole day again.
                        varCounter++;

                        // Atualiza a data de busca
                        varPointerStr = varItem.dtent.ToString("yyyy-MM-dd");

                        // Tracer informativo
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Process DocKey " + varItem.chavenfe, "funcGetInBoundListItemAsync");

                        // Verificar chave invalida
                        if (clsFunction.IsEmpty(varItem.chavenfe))
                        {
                            // A row with an empty key is skipped without a message.
                            continue;
                        }

                        // Ignorar chave com tamanho invalido
                        if (varItem.chavenfe.Length < 44)
                        {
                            // Keys shorter than 44 characters are skipped. Longer keys pass
                            // unchanged.
                            continue;
                        }

                        // Obter o nome do usuario
                        pcempr varclsUserName = await this.funcGetUserNameAsync(pclsDatabase, varItem.codfunclanc);

                        // Criar o Objeto para processar o documento
                        ExtDocModel varclsExtDocModel = new ExtDocModel()
                        {
                            Chave = varItem.chavenfe,
                            DtEntFisc = varItem.dtent.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtent.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsUserName?.nome,
                            DcNumFisc = varItem.numnota.ToString()
                        };

                        // Processa o Documento
                        clsReturn varclsReturnLst = await this.funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);

                        // Verficar erros
                        if (varclsReturnLst.HasError)
                        {
                            // Processing errors are collected, and the check after the catch then
                            // ends the page.
                            varclsReturnFunc.AddRange(varclsReturnLst);
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", message, ex));
                    }
                    // verificar se existe erros
                    if (varclsReturnFunc.HasError)
                    {
                        // Skips the final pointer save. The stored pointer stays at the last save
                        // made every 100 rows.
                        goto funcExit;
                    }
                }

                // Do final do documentos processados atualiza o pointer
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    // The date of the last row read is saved for the next full run. Targeted runs
                    // never write it.
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
        funcExit:
            // Log tracer de término
            if (varclsReturnFunc.HasError)
            {
                string varMessageReturn = varclsReturnFunc.funcGetAllMessageResult();
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Erro " + varMessageReturn, "funcGetInBoundListItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// The outbound counterpart of funcGetInBoundAsync. It reads every branch and merges the
        /// messages without stopping on a branch's error.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Ler o Sistema Externo
                foreach (FilialView pclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await this.funcGetDFeTableOutAsync(pclsDatabase, pclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            // Exit from function
            if (varclsReturnFunc.HasError)
            {
                string varMessageReturn = varclsReturnFunc.funcGetAllMessageResult();
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Erro " + varMessageReturn, "funcGetOutBoundAsync");
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// The outbound counterpart of funcGetDFeTableInAsync. It reads the outbound table by
        /// dtsaida, with its pointer stored under the CNPJ plus "-SAIDAS", using the same paging
        /// and exit rules.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Inicializar Variaveis
                string varDbaType = pclsDatabase.funcGetDbaType();
                string varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS");

                // Log de Inicio
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Procurando de documentos de saida", "funcGetDFeTableOutAsync");
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", $"--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");

                // With no pointer, outbound starts today, so the first full run sees only today's
                // rows and later ones, not the 90-day look-back used for inbound.
                DateTime varStartDate = DateTime.Now;
                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varStartDate = clsFunction.funcGetDate(varPointerStr);
                }

                // Template da Consulta
                string varSqlTemplate = " codfilial = '" + funcSqlEscape(pclsFilial.ExtIdent) + "' ";
                if (pclsDoc != null)
                {
                    // As for inbound, a targeted run matches the key only and ignores the saved
                    // date.
                    varSqlTemplate += " AND chavenfe = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Ajusta a consulta sql 
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        // The same text comparison on dtsaida as the inbound Oracle branch.
                        varSqlTemplate += string.Format(" AND to_char(dtsaida, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varStartDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dtsaida >= cast('{0:yyyy-MM-dd}' as Date)", varStartDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dtsaida >= '{0:yyyy-MM-dd}'", varStartDate);
                    }
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "chavenfe");
                }
                // The key after the date keeps rows that share a date in a stable order across
                // pages.
                string varSqlOrder = " dtsaida ASC, chavenfe ASC";

                // Variáveis de controle
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Data base inicial : " + varPointerStr, "funcGetDFeTableOutAsync");
                bool varExitLoop = false;
                int varStartPosit = 0;

                // Obter o nome da Tabela
                string varTablePrefix = this.varclsExtSyst.TableSufixName;
                string varTableName = $"{typeof(pcnfsaid).Name}".ToLower();
                string varTableExtract = Regex.Replace(varTablePrefix, "tabela", varTableName, RegexOptions.IgnoreCase);
                if (clsFunction.IsEqual(varTableExtract, varTablePrefix))
                {
                    varTableExtract = varTablePrefix + varTableName;
                }

                // Executar a consulta 
                while (!varExitLoop)
                {
                    // Cria uma SQL sob demanda
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");
                    // Pages of 1000 rows starting at the running offset. The table name comes from
                    // the "tabela" rule applied to pcnfsaid.
                    string varSqlCommandText = pclsDatabase.funcGetSqlPage<pcnfsaid>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableExtract);
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Comando SQL de Busca : " + varSqlCommandText, "funcGetDFeTableOutAsync");

                    // Obter dados do Banco
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Get Documents from Database", "funcGetDFeTableOutAsync");
                    // The same uppercasing of the full command for SQLSERVER as for inbound.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlCommandText = varSqlCommandText.ToUpper();
                    }
                    IEnumerable<pcnfsaid> varDocList = await pclsDatabase.funcQueryAsync<pcnfsaid>(varSqlCommandText);

                    // Processar lista de documentos
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        goto funcLoop;
                    }
                    // An empty page ends the loop. Otherwise the offset grows by the rows
                    // returned.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        goto funcLoop;
                    }

                    // Processar a Lista de Itens
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Process Document List", "funcGetDFeTableOutAsync");
                    clsReturn varclsReturnLst = await this.funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);

                    // Verificar se existe erros
                    if (varclsReturnLst.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnLst);
                        // The first failing page ends this branch, and later pages are read on the
                        // next run.
                        goto funcExit;
                    }

                    // Atualiza o Ponteiro
                    varStartPosit += varDocList.Count();

                // Label
                funcLoop:
                    if (varExitLoop)
                    {
                        goto funcExit;
                    }

                }


            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
        funcExit:
            // Exit from function
            if (varclsReturnFunc.HasError)
            {
                string varMessageReturn = varclsReturnFunc.funcGetAllMessageResult();
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Erro " + varMessageReturn, "funcGetDFeTableOutAsync");
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// The outbound counterpart of funcGetInBoundListItemAsync. The date pointer comes from
        /// dtsaida and is saved under the CNPJ plus "-SAIDAS", every 100 rows and after the page,
        /// in full runs only.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundListAsync(intDatabase pclsDatabase, IEnumerable<pcnfsaid> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Inicializar Variáveis
                int varCounter = 0;
                string varPointerStr = string.Empty;

                // Processar lista de documentos
                foreach (pcnfsaid varItem in pDocList)
                {
                    try
                    {
                        // Tracer informativo
                        this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Check Record Pointer Pointer", "funcGetOutBoundListAsync");

                        // Update filial pointer (prevent lock)
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                            varCounter = 0;
                        }
                        // As for inbound, the date is recorded before the key checks, so skipped
                        // rows still move the pointer.
                        varCounter++;

                        // Atualiza a data de busca
                        varPointerStr = varItem.dtsaida.ToString("yyyy-MM-dd");

                        // Tracer informativo
                        this.varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, $"Conexão via { this._ConType}", "--> Process DocKey " + varItem.chavenfe, "funcGetOutBoundListAsync");

                        // Verificar chave invalida
                        if (clsFunction.IsEmpty(varItem.chavenfe))
                        {
                            continue;
                        }

                        // Ignorar chave com tamanho invalido
                        if (varItem.chavenfe.Length < 44)
                        {
                            // The same 44-character minimum as inbound.
                            continue;
                        }

                        // Obter o nome do usuario
                        pcempr varclsUserName = await this.funcGetUserNameAsync(pclsDatabase, varItem.codfunclanc);

                        // Criar o Objeto para processar o documento
                        ExtDocModel varclsExtDocModel = new ExtDocModel()
                        {
                            Chave = varItem.chavenfe,
                            DtEntFisc = varItem.dtsaida.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtsaida.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsUserName?.nome,
                            DcNumFisc = varItem.numnota.ToString()
                        };

                        // Processa o Documento
                        clsReturn varclsReturnLst = await this.funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);

                        // Verficar erros
                        if (varclsReturnLst.HasError)
                        {
                            // Both fiscal dates are filled from dtsaida, and the first error ends
                            // the page.
                            varclsReturnFunc.AddRange(varclsReturnLst);
                        }
                    }
                    catch (Exception ex)
                    {
                        string message = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", message, ex));
                    }
                    // verificar se existe erros
                    if (varclsReturnFunc.HasError)
                    {
                        goto funcExit;
                    }
                }

                // Do final do documentos processados atualiza o pointer
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    // Skipped when the page ended on an error or when a single document was
                    // requested.
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
        funcExit:
            // Log tracer de término
            if (varclsReturnFunc.HasError)
            {
                string varMessageReturn = varclsReturnFunc.funcGetAllMessageResult();
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via { this._ConType}", "-> Erro " + varMessageReturn, "funcGetOutBoundListAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Looks up the user row whose matricula equals the given code and returns it, or null when
        /// none is found. It runs one query per invoice row, and callers read only its nome.
        /// </summary>
        private async Task<pcempr> funcGetUserNameAsync(intDatabase pclsDatabase, int pUserId)
        {
            pcempr varclsReturnFunc = null;

            // Cria uma SQL sob demanda
            this.varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, $"Conexão via { this._ConType}", string.Format("--> Procurando User Name {0}", pUserId), "funcGetUserNameAsync");

            // Obter o nome da Tabela
            string varTableName = Regex.Replace(this.varclsExtSyst.TableSufixName, "tabela", "pcempr", RegexOptions.IgnoreCase);
            // The same "tabela" token rule, here with the fixed name "pcempr".
            if (clsFunction.IsEqual(varTableName, this.varclsExtSyst.TableSufixName))
            {
                varTableName = this.varclsExtSyst.TableSufixName + "pcempr";
            }
            // pUserId is an int, so it is inserted unquoted. The "tabela" token in the prefix is
            // replaced as in the other queries.
            string varSql = string.Format("SELECT * FROM {0} WHERE matricula = {1}", varTableName, pUserId);
            this.varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via { this._ConType}", "--> Comando SQL de Busca : " + varSql, "funcGetUserNameAsync");

            // Executar a consulta 
            IEnumerable<pcempr> varItemList = await pclsDatabase.funcQueryAsync<pcempr>(varSql);
            // A null query result is treated as no rows, so the count check below cannot throw.
            if (varItemList == null)
            {
                varItemList = new List<pcempr>();
            }

            // Verificar se encontrou usuario
            if (varItemList.Count() <= 0)
            {
                this.varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, $"Conexão via { this._ConType}", "--> Usuário não encontrado.", "funcGetUserNameAsync");
                // Returns null. Callers use ?. on the result, so the user name ends up null.
                goto funcExit;
            }

            // Obter o primeiro Item
            varclsReturnFunc = varItemList.FirstOrDefault();

            // Tracer de logs
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType, "--> Usuario encontrado: " + varclsReturnFunc.nome, "funcGetUserNameAsync");

        // When several rows share the matricula, the first one returned is used.
        funcExit:
            return varclsReturnFunc;
        }

        /// <summary>
        /// Doubles each single quote so a value fits inside a quoted SQL literal: a'b becomes a''b.
        /// Null becomes an empty string, so the condition then compares against empty text.
        /// </summary>
        private static string funcSqlEscape(string pValue)
        {
            return pValue == null ? string.Empty : pValue.Replace("'", "''");
        }

        /// <summary>
        /// Row shape of the branch table. Its lowercase class name is also the table name built in
        /// funcGetCompaniesAsync, so renaming the class changes the table queried.
        /// </summary>
        private class pcfilial
        {
            /// <summary>
            /// Held as text. The query casts it to an integer for filtering and ordering, and it
            /// becomes the pointer and ExtIdent.
            /// </summary>
            public string codigo { get; set; }
            public string razaosocial { get; set; }
            public string uf { get; set; }
            public string cgc { get; set; }
            public string ie { get; set; }
        }
        /// <summary>
        /// Row shape of the inbound table. Its lowercase class name also forms the table name.
        /// </summary>
        private class pcnfent
        {
            public string chavenfe { get; set; }
            public DateTime dtent { get; set; }
            /// <summary>
            /// The user code passed to funcGetUserNameAsync as matricula.
            /// </summary>
            public int codfunclanc { get; set; }
            public string codfilial { get; set; }
            public int numnota { get; set; }
        }

        /// <summary>
        /// Row shape of the outbound table. It has the same fields as the inbound row, except that
        /// the date is dtsaida.
        /// </summary>
        private class pcnfsaid
        {
            public string chavenfe { get; set; }
            public DateTime dtsaida { get; set; }
            public int codfunclanc { get; set; }
            public string codfilial { get; set; }
            public int numnota { get; set; }
        }

        /// <summary>
        /// Row shape of the user table. Only nome is read, for UsRegFisc.
        /// </summary>
        private class pcempr
        {
            public int matricula { get; set; }
            public string nome { get; set; }
        }

    }
}
