/*
 * Reads an external ERP database through an intDatabase from clsDbaFactory and feeds its data into
 * the fiscal integration. It copies ger_revenda rows into local branch records, and it passes
 * fat_movimento_capa invoice headers, with access key, dates, user name and number, to
 * funcProcessDocAsync one at a time. The parameterless funcExecuteAsync is the full run: it
 * refreshes companies, builds the branch list and scans each branch from a stored date pointer.
 * The overload taking a Document list instead looks up each listed document by its key. Both
 * overloads open the database before any query, and errors come back inside a clsReturn rather
 * than as thrown exceptions. Progress is kept as date pointers saved through
 * funcSetDFePointerAsync while rows are read and again after a batch, so a later run resumes from
 * the last processed date.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using NLog;
using srv.fiscal.io.Connect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
namespace srv.fiscal.io
{
    /// <summary>
    /// varclsExtSyst, varclsTracer, _ConType and the _clsData* helpers used below are not declared
    /// here, so they come from clsAbsConnect and are shared by every method of this class.
    /// </summary>
    public class clsLinxServiceApollo : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "LINX : Linx Apollo";
        public const string CONNECTION_ID = "PROC-LINX-APOLLO";

        /// <summary>
        /// Fixed to true for this connection type, so callers asking through intConnectType always
        /// get the in/out document sync.
        /// </summary>
        public bool funcHasInOutSync()
        {
            return true;
        }
        /// <summary>
        /// Fixed to true, which matches how each query below builds its table name by putting
        /// TableSufixName in front of the bare table name.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }
        public clsLinxServiceApollo(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            // _ConType is the "SysType - DbaType" label that appears in every trace line written
            // by this class.
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Processar as requisições na classe Filha
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Starts as an empty object rather than null, so the CNPJ comparison in the loop has
            // something to read on the first document.
            FilialView varclsFilial = new FilialView();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // When neither inbound nor outbound document types are configured, an empty result
                // comes back before any database connection is made.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                //Processar a Requisição no Banco de Dados
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                //Abrir a conexão com o banco de dados
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // An open failure is returned as it is, and no query or close is attempted.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                List<FilialView> varFilialList = new List<FilialView>();
                foreach (Document varItem in pDocList)
                {
                    // funcGetFilialAsync may have left this null on an earlier document, so it is
                    // rebuilt to keep the CNPJ comparison from throwing.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // The branch and its list are looked up again only when the branch changes
                    // between consecutive documents. For example, documents for branches A, A, B,
                    // A cause three lookups, so input grouped by branch needs fewer.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varItem.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varItem.Filial, false);
                        // The list is built for this single branch here, while the full run passes
                        // null to get all branches.
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }
                    // Each listed document is passed on, so its branch is queried by access key
                    // rather than by a full incremental scan.
                    varclsReturnFunc.AddRange(await funcGetInOutAsync(varclsDatabase, varFilialList, varItem));
                }

                // Close messages are merged into the result, so a close error is reported together
                // with the processing messages.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (System.Exception ex)
            {
                // Any exception is logged with its stack trace and turned into an E/9999 message,
                // so the caller always receives a clsReturn.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                // Runs on early returns as well, so every call logs its end marker.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Processar Execução na Classe Filha
        /// MAIN
        /// </summary>
        /// <returns></returns>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                //Processar a Requisição no Banco de Dados
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                //Abrir a conexão com o banco de dados
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //Obtem a lista de empresas
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                // A null argument asks funcGetFilialListAsync for the branch list without tying it
                // to one branch.
                List<FilialView> varFilialList = await funcGetFilialListAsync(null);

                //Obtem a lista de NF Entradas/Saídas
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) || !clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    varclsReturnFunc.AddRange(await funcGetInOutAsync(varclsDatabase, varFilialList, null));

                //Fechar A Conexão com o banco de dados
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Processar a tabela ger_revenda no ERP Linx Apollo      
        /// </summary>
        /// <param name="pclsDatabase">Data Base</param>
        /// <returns>Resultado do processamento</returns>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            // Reads ger_revenda rows changed since the stored pointer, in date order, creates or
            // updates the matching local branch for each, and advances the pointer as rows are
            // saved.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                string varDbaType = pclsDatabase.funcGetDbaType();

                // With no stored pointer, the scan starts 90 days before now. A stored pointer is
                // parsed with funcGetDate, and it is written back in the yyyy.MM.dd form produced
                // below.
                string varPointerStr = await funcGetDFePointerAsync("ger_revenda-dta_processamento");
                DateTime varPointerDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varPointerDate = clsFunction.funcGetDate(varPointerStr);
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                string varTableName = varclsExtSyst.TableSufixName + "ger_revenda";
                string varSql = "SELECT empresa, revenda, razao_social, uf, cnpj, insc_estadual, dta_processamento ";

                varSql = varSql + " FROM " + varTableName + " WHERE ";
                // The date filter depends on the database dialect. Oracle compares the date
                // formatted as text, SQL Server casts the literal to Date, and other databases
                // compare against a plain literal. Only the day part is compared and the test is
                // >=, so rows from the pointer's own day are read again.
                if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                {
                    varSql += string.Format(" to_char(dta_processamento, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerDate);
                }
                else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                {
                    varSql += string.Format(" dta_processamento >= cast('{0:yyyy-MM-dd}' as Date)", varPointerDate);
                }
                else
                {
                    varSql += string.Format(" dta_processamento >= '{0:yyyy-MM-dd}'", varPointerDate);
                }
                // Ascending order means the pointer set after each saved row only ever moves
                // forward within a run.
                varSql += " ORDER BY dta_processamento ASC ";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                IEnumerable<ger_revenda> varCompaniesList = await pclsDatabase.funcQueryAsync<ger_revenda>(varSql);
                foreach (ger_revenda varItem in varCompaniesList)
                {
                    try
                    {
                        bool varNewFilial = false;

                        // Name and state are trimmed and the CNPJ loses its special characters,
                        // because the CNPJ is the key for both lookups below and rows left without
                        // one are skipped.
                        varItem.razao_social = clsFunction.funcGetValue(varItem.razao_social, "").Trim();
                        varItem.cnpj = clsFunction.funcClearSpecialCaracter(varItem.cnpj);
                        varItem.uf = clsFunction.funcGetValue(varItem.uf, "").Trim();

                        if (clsFunction.IsEmpty(varItem.cnpj))
                        {
                            continue;
                        }

                        //Guardar a última data para evitar diferença
                        if (varCounter >= 100)
                        {
                            if (!clsFunction.IsEmpty(varPointerStr))
                            {
                                await funcSetDFePointerAsync("ger_revenda-dta_processamento", varPointerStr);
                                varCounter = 0;
                            }
                        }
                        varCounter = varCounter + 1;

                        // When ForAllCompanies is empty, only CNPJs linked to this external system
                        // through _clsDataExtSystFilial are imported.
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            if (await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.cnpj) == null)
                            {
                                continue;
                            }
                        }

                        FilialView varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.cnpj, false);
                        // A branch unknown locally is created only if its state code resolves to
                        // an Estado. Otherwise the row is skipped and its date does not move the
                        // pointer.
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);
                            Estado clsEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.uf);
                            if (clsEstado == null)
                            {
                                continue;
                            }

                            varclsFilial.Estado = clsEstado.Code;
                            varNewFilial = true;
                        }
                        else
                        {
                            varNewFilial = false;
                        }

                        varclsFilial.CNPJ = varItem.cnpj;
                        varclsFilial.Nome = varItem.razao_social;
                        // ExtIdent joins the two ERP keys. For example, empresa 1 and revenda 3
                        // give "1-3", which funcGetDFeTableAsync later splits to filter
                        // fat_movimento_capa.
                        varclsFilial.ExtIdent = string.Format("{0}-{1}", varItem.empresa, varItem.revenda);
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varNewFilial);

                        // The pointer takes this row's date only after the branch was saved.
                        varPointerStr = varItem.dta_processamento.ToString("yyyy.MM.dd");
                    }
                    catch (Exception ex)
                    {
                        // A failing row is recorded together with its JSON, and the HasError check
                        // below then ends the loop. The final pointer save is skipped, so the next
                        // run repeats from the last persisted date.
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                //Guardar a última data
                await funcSetDFePointerAsync("ger_revenda-dta_processamento", varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varError, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processar as NFes de entrada e saída      
        /// </summary>
        /// <param name="pclsDatabase">Data Base</param>
        /// <param name="pFilialList">Lista das Filiais</param>
        /// <param name="pclsDoc">Caso seja uma requisição unitária, requisitar o documento</param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetInOutAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            // Scans each branch in list order. An error from one branch is collected but does not
            // prevent the next branch from being scanned.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync(pclsDatabase, varFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varError, "funcGetInOutAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Processar a tabela fat_movimento_capa de uma filial   
        /// </summary>
        /// <param name="pclsDatabase">Data Base</param>
        /// <param name="pclsFilial">Filial para ser Processada</param>
        /// <param name="pclsDoc">Caso seja uma requisição unitária, requisitar o documento</param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetDFeTableAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            // Builds the filter for one branch and reads its fat_movimento_capa rows in pages of
            // 1000, handing each page to funcGetTableListItemAsync until a page is empty or
            // reports an error.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Each branch keeps its own pointer under "<CNPJ>-INOUT-DTPROC". The 90-day
                // default below applies when none is stored.
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-INOUT-DTPROC");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada e saída", "funcGetDFeTableAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableAsync");

                DateTime varPointerDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varPointerDate = clsFunction.funcGetDate(varPointerStr);
                }

                string varTableName = varclsExtSyst.TableSufixName + "fat_movimento_capa";

                // A branch without an ExtIdent, or with one lacking a dash, is skipped with an
                // empty result because the empresa/revenda filter cannot be built.
                if (clsFunction.IsEmpty(pclsFilial.ExtIdent))
                {
                    return varclsReturnFunc;
                }

                if (!clsFunction.Contains(pclsFilial.ExtIdent, "-"))
                {
                    return varclsReturnFunc;
                }

                string[] varArr = clsFunction.funcGetValue(pclsFilial.ExtIdent, "").Split(new char[] { '-' });
                // For example, an ExtIdent of "1-3" yields " empresa = 1 AND revenda = 3 ", with
                // both parts inserted unquoted as numbers.
                string varSqlTemplate = " empresa = " + varArr[0] + " AND revenda = " + varArr[1] + " ";

                if (pclsDoc != null)
                {
                    // For a single-document request, the access key replaces the date filter, with
                    // single quotes doubled inside the SQL literal.
                    varSqlTemplate = varSqlTemplate + " AND nfe_chave_acesso = '" + (pclsDoc.Chave ?? "").Replace("'", "''") + "' ";
                }
                else
                {
                    // For an incremental scan, the same dialect-specific date test as for
                    // companies is used, plus funcGetSqlNotEmpty's condition on nfe_chave_acesso.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dta_processamento, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dta_processamento >= cast('{0:yyyy-MM-dd}' as Date)", varPointerDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dta_processamento >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "nfe_chave_acesso");
                }

                // Both modes take only rows whose status is 'F'.
                varSqlTemplate += " AND status = 'F' ";

                string varSqlOrder = " dta_processamento ASC ";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Registros Iniciais : " + varArr[0] + " | " + varArr[1], "funcGetDFeTableAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableAsync");

                    // funcGetSqlPage builds a paged "*" query for the table. The replace then
                    // narrows it to the six columns mapped by fat_movimento_capa, but only where
                    // the generated SQL contains " * " with spaces around it.
                    string varSql = pclsDatabase.funcGetSqlPage<fat_movimento_capa>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varSql = varSql.Replace(" * ", " nfe_chave_acesso, dta_entrada_saida, dta_processamento, usuario, empresa, numero_nota_fiscal ");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableAsync");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableAsync");

                    IEnumerable<fat_movimento_capa> varDocList = await pclsDatabase.funcQueryAsync<fat_movimento_capa>(varSql);
                    // A null or empty page ends the scan. This is the normal way the loop stops.
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    IEnumerable<fat_movimento_capa> varDocItems = varDocList;
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableAsync");
                    clsReturn varclsReturnAux = await funcGetTableListItemAsync(pclsDatabase, varDocItems, pclsFilial, pclsDoc);
                    // An error while processing a page stops further paging for this branch.
                    if (varclsReturnAux.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnAux);
                        break;
                    }

                    // The offset grows by the rows actually returned. For example, 1000 rows move
                    // it to 1000, and a following page of 250 moves it to 1250. The next query
                    // then comes back empty and the loop ends.
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varError, "funcGetDFeTableAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Salvar a Lista de Itens da Tabela fat_movimento_capa
        /// </summary>
        /// <param name="pclsDatabase">Data Base</param>
        /// <param name="pDocList">Lista de Documentos</param>
        /// <param name="pclsFilial">Filial</param>
        /// <param name="pclsDoc">Caso seja uma requisição única, processa o documento</param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetTableListItemAsync(intDatabase pclsDatabase, IEnumerable<fat_movimento_capa> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            // Turns each header row into an ExtDocModel and passes it to funcProcessDocAsync. In
            // incremental mode it also advances the branch's date pointer.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (fat_movimento_capa varItem in pDocList)
                {
                    try
                    {
                        // The pointer is taken from every row before any skip check, so skipped
                        // rows still move it forward.
                        varPointerStr = varItem.dta_processamento.ToString("yyyy.MM.d");
                        varItem.nfe_chave_acesso = clsFunction.funcClearSpecialCaracter(varItem.nfe_chave_acesso).Trim();

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetTableListItemAsync");

                        //Guardar a última data para evitar diferença
                        if (varCounter >= 100)
                        {
                            // Pointers are saved only when no single document was requested, so a
                            // lookup by key never moves the branch's incremental position.
                            if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                            {
                                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-INOUT-DTPROC", varPointerStr);
                                varCounter = 0;
                            }
                        }
                        varCounter = varCounter + 1;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.nfe_chave_acesso, "funcGetTableListItemAsync");

                        if (clsFunction.IsEmpty(varItem.nfe_chave_acesso))
                        {
                            continue;
                        }

                        // An NF-e access key has 44 digits, so keys that are empty or shorter than
                        // that after cleaning are skipped.
                        if (varItem.nfe_chave_acesso.Length < 44)
                        {
                            continue;
                        }

                        // The ERP user is looked up once per row, and rows whose user is not found
                        // are skipped without an error.
                        ger_usuario varUsuario = await funcGetUserNameAsync(pclsDatabase, varItem.usuario);
                        if (varUsuario == null)
                        {
                            continue;
                        }

                        ExtDocModel varIO = new ExtDocModel()
                        {
                            Chave = varItem.nfe_chave_acesso.ToString(),
                            DtEntFisc = varItem.dta_entrada_saida.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dta_processamento.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUsuario.nome,
                            DcNumFisc = varItem.numero_nota_fiscal
                        };

                        // The original request document is passed along, so processing can tell a
                        // single-document lookup from an incremental scan.
                        clsReturn varclsReturnAux = await funcProcessDocAsync(pclsFilial, varIO, pclsDoc);
                        if (varclsReturnAux.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnAux);
                        }
                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // The first error, whether returned by processing or thrown, ends this page
                    // before the final pointer save.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                //Guardar a última data
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-INOUT-DTPROC", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varError, "funcGetTableListItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads the ger_usuario row for a numeric id and returns the first match, or null when
        /// none exists. A null query result is treated as an empty list.
        /// </summary>
        private async Task<ger_usuario> funcGetUserNameAsync(intDatabase pclsDatabase, int pUserId)
        {
            ger_usuario varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, string.Format("--> Procurando User Name {0}", pUserId), "funcGetUserNameAsync");

            string varTableName = varclsExtSyst.TableSufixName + "ger_usuario";
            string varSql = string.Format("SELECT * FROM {0} WHERE usuario = {1}", varTableName, pUserId);
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetUserNameAsync");
            IEnumerable<ger_usuario> varUserList = await pclsDatabase.funcQueryAsync<ger_usuario>(varSql);
            if (varUserList == null)
            {
                varUserList = new List<ger_usuario>();
            }

            if (varUserList.Count() <= 0)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuário não encontrado.", "funcGetUserNameAsync");
                return varclsReturnFunc;
            }

            varclsReturnFunc = varUserList.FirstOrDefault();
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuario encontrado: " + varclsReturnFunc.nome, "funcGetUserNameAsync");

            return varclsReturnFunc;
        }

        /// <summary>
        /// Maps ger_revenda rows. Property names match the selected column names so the query can
        /// fill them.
        /// </summary>
        class ger_revenda
        {
            public int empresa { get; set; }
            public int revenda { get; set; }
            public DateTime dta_processamento { get; set; }
            public string razao_social { get; set; }
            public string uf { get; set; }
            public string cnpj { get; set; }
            public string insc_estadual { get; set; }
        }
        /// <summary>
        /// Maps fat_movimento_capa rows, with one property per column in the list substituted for
        /// "*" in funcGetDFeTableAsync.
        /// </summary>
        class fat_movimento_capa
        {
            public string nfe_chave_acesso { get; set; }
            public DateTime dta_entrada_saida { get; set; }
            public DateTime dta_processamento { get; set; }
            public int usuario { get; set; }
            public int empresa { get; set; }
            public string numero_nota_fiscal { get; set; }
        }
        /// <summary>
        /// Maps ger_usuario rows, of which only nome is used, as the user name on each document.
        /// </summary>
        class ger_usuario
        {
            public string usuario { get; set; }
            public string nome { get; set; }
        }
    }
}
