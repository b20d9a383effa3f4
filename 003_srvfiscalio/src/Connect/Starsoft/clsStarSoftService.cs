/*
 * Pulls fiscal document keys out of a StarSoft database, reached through the external-system
 * settings in varclsExtSyst, and hands each key to funcProcessDocAsync as an ExtDocModel. The
 * parameterless funcExecuteAsync first copies companies from the cia table into local filial
 * records. It then pages through the inbound table E10 and the outbound table J10 for each filial,
 * resuming from a date pointer saved per CNPJ and table. The overload taking a document list
 * instead looks up each given key for that document's filial, and skips the end-of-page pointer
 * save. Both open the database through clsDbaFactory before any query, close it once the scans
 * complete, and collect failures as messages in a clsReturn instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io.Connect.Starsoft
{
    /// <summary>
    /// varclsExtSyst, varclsTracer and _ConType are set in the constructor and read throughout the
    /// instance methods, so one instance serves one configured external system.
    /// </summary>
    public class clsStarSoftService : clsAbsConnect, intConnectType
    {
        #region Public Constants

        /* Constantes a serem utilizadas na integração */
        public const string CONNECTION_NAME = "StarSoft: Gestão Fiscal";
        public const string CONNECTION_ID = "PROC-STARSOFT";
        /// <summary>
        /// Appended to the filial CNPJ after a hyphen to form the inbound pointer key, and passed
        /// to funcCheckRecordPoint; a different value here reads and writes a different pointer
        /// key.
        /// </summary>
        public const string TABLE_IN = "E10";
        /// <summary>
        /// Same role as TABLE_IN, for the outbound table J10.
        /// </summary>
        public const string TABLE_OUT = "J10";

        #endregion

        #region Private Declarations

        /* Declaração de classes acesso a objetos */
        private readonly data.fiscal.io.clsDataExtSystFilial varclsDataExtSystFilial = new data.fiscal.io.clsDataExtSystFilial();

        /// <summary>
        /// Filial records are looked up here by cleaned CNPJ during company sync and created
        /// through it when absent; varclsDataExtSystFilial above decides which companies qualify
        /// when ForAllCompanies is empty.
        /// </summary>
        private readonly data.fiscal.io.clsDataFilial varclsDataFilial = new data.fiscal.io.clsDataFilial();

        #endregion

        #region Constructor

        /// <summary>
        /// Construtor da Classe
        /// </summary>
        public clsStarSoftService(data.fiscal.io.ExtSyst pclsExtSyst, util.fiscal.io.clsTraceService pclsTracer)
        {
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;
            // Built as "SysType - DbaType"; it only appears in trace headings and error message
            // text, never in SQL.
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        #endregion

        #region Methods - Execute

        /// <summary>
        /// Função para capturar os documentos do Sistema e processar
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<data.fiscal.io.Document> pDocList)
        {
            /* Definição de classes e variáveis */
            clsReturn varclsReturnFunc = new clsReturn();
            // Caches the filial of the previous document, so consecutive documents of the same
            // filial reuse one lookup and one filial list.
            FilialView varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", @$"-> Inicio --------------------------------------------------- ", nameof(funcExecuteAsync));

                // With neither inbound nor outbound handling configured, an empty result returns
                // before any connection is opened; this overload also never runs the company sync.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"-> Conectando no Banco de Dados ", nameof(funcExecuteAsync));
                // The factory picks the database class from varclsExtSyst, and that one connection
                // is shared by every query below until funcCloseAsync.
                data.fiscal.io.intDatabase varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                // The open result becomes the returned result, so its messages are kept; on error
                // the method returns before touching the document list.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Obtem a Lista de Empresas para processamento", nameof(funcExecuteAsync));
                List<FilialView> varFilialList = new List<FilialView>();

                foreach (var varclsDoc in pDocList)
                {
                    // If the previous lookup left null here, a fresh FilialView is put back so the
                    // CNPJ comparison below reads a real object.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // The filial is reloaded and its list rebuilt only when this document's Filial
                    // differs from the cached CNPJ.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        // The list is built from the single filial found above; the parameterless
                        // run passes null at this call instead.
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        // Passing the document switches the scans to an exact match on its key
                        // with no date window, and the pointer is not saved at the end of each
                        // page.
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }


                // Reached only when no exception escaped the loop; the close result's messages are
                // merged into the returned result.
                var exit = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(exit);
            }
            catch (Exception exc)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, $"Conexão via {_ConType}", @$"-> Erro {exc.Message} - {exc.StackTrace}", pMethod: nameof(funcExecuteAsync));
                /* Mensagem Ocorrência */
                string varMessage = $"Erro na Integração via  {_ConType} {exc.Message}";
                // Any exception thrown above becomes one message of type "E" with code "9999"
                // carrying the exception, so callers read failures from the result instead of
                // catching them.
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exc, ""));
            }
            finally
            {
                // In finally, so the closing trace is also written on the early returns above and
                // after a caught error.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", @$"-> Fim ------------------------------------------------------- ", nameof(funcExecuteAsync));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full scan: sync companies, then read documents for every filial from the saved pointers
        /// onward. There is no early exit for empty DFeDocIn and DFeDocOut here, so the company
        /// sync runs even when no document scan is configured.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            /* Definição de classes e variáveis */
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                funcSetLog("-> Iniciando execução da tarefa");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", @$"-> Inicio --------------------------------------------------- ", nameof(funcExecuteAsync));

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"-> Conectando no Banco de Dados ", nameof(funcExecuteAsync));
                data.fiscal.io.intDatabase varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Companies are synced before funcGetFilialListAsync is called below, so filial
                // records created or updated by the sync already exist when the list is built.
                funcSetLog("-> Iniciando sincronização de empresas");
                /* Busca a Lista de Empresas para Processamento no Banco */
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));
                funcSetLog("-> Sincronização de empresas finalizada");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Obtem a Lista de Empresas para processamento", nameof(funcExecuteAsync));
                List<FilialView> varFilialList = await funcGetFilialListAsync(null);

                // Each direction runs only if configured; both share the same filial list and
                // connection, and inbound runs first.
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList));
                }

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList));
                }

                var exit = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(exit);
            }
            catch (Exception exc)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, $"Conexão via {_ConType}", @$"-> Erro {exc.Message} - {exc.StackTrace}", pMethod: nameof(funcExecuteAsync));
                /* Mensagem Ocorrência */
                string varMessage = $"Erro na Integração via  {_ConType} {exc.Message}";
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exc, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", @$"-> Fim ------------------------------------------------------- ", nameof(funcExecuteAsync));
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Methods - Filial

        /// <summary>
        /// Captura a Lista de Empresas a serem sincronizadas
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(data.fiscal.io.intDatabase pclsDatabase)
        {
            /* Definição de classes e variáveis */
            clsReturn varclsReturnFunc = new clsReturn();

            // The whole company scan sits in one try: a failure on any row ends the sync, skips
            // the final pointer save, and is returned as an exception in the result.
            try
            {
                int varCounter = 0;
                // The company pointer is stored as text; it is trimmed and converted with
                // funcGetDate into the lower bound of the timestamp filter.
                string varPointerStr = await funcGetFilialPointerAsync();
                varPointerStr = varPointerStr.Trim();
                DateTime varPointerStrDate = clsFunction.funcGetDate(varPointerStr);

                /* Dispara o Evento de Log */
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Procurando empresas cadastradas", nameof(funcGetCompaniesAsync));
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Ponteiro inicial : {varPointerStr}", nameof(funcGetCompaniesAsync));

                string varSqlTemplate = funcCheckAndCreateSQLCommand(pclsDatabase, varPointerStrDate);

                /* Dispara o Evento de Log */
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Comando SQL de Busca : {varSqlTemplate}", nameof(funcGetCompaniesAsync));
                // Rows come back as CIA objects carrying the five selected columns.
                var varFilialList = await pclsDatabase.funcQueryAsync<CIA>(varSqlTemplate);

                /* Deve-se utilizar uma Lista de objeto que é a base principal da integração */
                foreach (CIA varItem in varFilialList)
                {
                    try
                    {
                        bool varIsNewFilial = false;
                        varItem.CIA_001_C = clsFunction.funcGetValue(varItem.CIA_001_C, "").Trim();
                        // The CNPJ is cleaned of special characters before it serves as the filial
                        // key; rows whose cleaned CNPJ is empty are skipped before the counter
                        // moves, so they never count toward a checkpoint.
                        varItem.CIA_006_C = clsFunction.funcClearSpecialCaracter(varItem.CIA_006_C);
                        if (clsFunction.IsEmpty(varItem.CIA_006_C)) { continue; }

                        // Checkpoint every 100 counted rows: once 100 have passed, the pointer
                        // reached so far is saved and the counter restarts. With 250 counted rows
                        // the save happens as rows 101 and 201 arrive, plus the final save after
                        // the loop. The emptiness guard keeps this step from writing a blank
                        // pointer.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        // Counted rows include those skipped further down by the company filter or
                        // by an unknown state.
                        varCounter += 1;

                        // When ForAllCompanies is empty, only CNPJs linked to this external
                        // system's ID in varclsDataExtSystFilial are synced; other rows are
                        // skipped without moving the pointer.
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            if (await varclsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.CIA_006_C) == null)
                            {
                                continue;
                            }
                        }

                        // An existing filial is updated in place; when none is found for the CNPJ
                        // a new one is created and flagged as new.
                        FilialView varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varItem.CIA_006_C, false);

                        if (varclsFilial == null)
                        {
                            // A new filial needs a state, taken from the two characters that
                            // funcSubString reads out of A23_UKEY at offset 10 and matched against
                            // state abbreviations; with no match the company is skipped and
                            // nothing is saved.
                            varclsFilial = await varclsDataFilial.funcNewFilialAsync(null);

                            // Descobrindo o UF da CIA
                            data.fiscal.io.Estado varclsEstado = await _clsDataEstado.funcGetItemBySiglaAsync((clsFunction.funcSubString(varItem.A23_UKEY, 10, 2)));

                            // Se não encontrou UF da CIA, deve ignorar a Empresa
                            if (varclsEstado == null)
                            {
                                continue;
                            }

                            varclsFilial.Estado = varclsEstado.Code;
                            varIsNewFilial = true;
                        }
                        else
                        {
                            varIsNewFilial = false;
                        }

                        // New and existing filiais alike get CNPJ, name and ExtIdent overwritten
                        // from the row; ExtIdent keeps the cia UKEY, which the document scans
                        // later compare against cia_ukey.
                        varclsFilial.CNPJ = varItem.CIA_006_C;
                        varclsFilial.Nome = varItem.CIA_001_C;

                        varclsFilial.ExtIdent = varItem.UKEY.ToString();

                        // The saved result replaces the local object, and the new-filial flag set
                        // above is passed with it.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varIsNewFilial);

                        // The pointer moves only after a successful save, to that row's TIMESTAMP
                        // as yyyy-MM-dd; since the next run filters with >= on that day, rows from
                        // the same day are read again.
                        varPointerStr = varItem.TIMESTAMP.ToString("yyyy-MM-dd");

                    }
                    catch (Exception exc)
                    {
                        string varMessage = $"Erro {exc.Message} on Object {JsonConvert.SerializeObject(varItem)}";
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exc, ""));
                        // The row's JSON goes into the message, then the rethrow reaches the outer
                        // catch, which adds the exception as well; the loop stops at the first
                        // failing row.
                        throw;
                    }
                }

                // Saves the pointer reached by the last saved row; runs only if the loop ended
                // without an exception.
                await funcSetFilialPointerAsync(varPointerStr);

            }
            catch (Exception exc)
            {
                varclsReturnFunc.AddException(exc);
            }

            FuncCheckHasError(varclsReturnFunc);
            return varclsReturnFunc;
        }

        /// <summary>
        /// Cria e Formata os Scripts de Procura de Empresas
        /// </summary>
        private static string funcCheckAndCreateSQLCommand(data.fiscal.io.intDatabase pclsDatabase, DateTime varPointerStrDate)
        {
            // The selected columns are the five CIA properties. In the last branch below the
            // result reads like "SELECT ukey, ... FROM cia WHERE timestamp >= '<pointer as
            // yyyy-MM-dd>' ORDER BY ukey ASC".
            string varSqlTemplate = $"SELECT ukey, cia_001_c, a23_ukey, cia_006_c, timestamp";
            varSqlTemplate += $" FROM cia";

            var varDbaType = pclsDatabase.funcGetDbaType();
            // The date filter is written differently for each database type. Oracle compares the
            // text of to_char(timestamp). SQL Server compares against a cast to Date. Any other
            // type compares timestamp with the date written as yyyy-MM-dd, and only that branch
            // adds ORDER BY ukey.
            if (clsFunction.IsEqual(varDbaType, "ORACLE"))
            {
                // The date is written into the SQL text rather than bound as a parameter, and only
                // its day part is kept, so the whole pointer day is included.
                varSqlTemplate += string.Format(" WHERE to_char(timestamp, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerStrDate);
            }
            else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
            {
                varSqlTemplate += string.Format(" WHERE timestamp >= cast('{0:yyyy-MM-dd}' as Date)", varPointerStrDate);
            }
            else
            {
                varSqlTemplate += $" WHERE timestamp >= '{varPointerStrDate:yyyy-MM-dd}'";
                varSqlTemplate += $" ORDER BY ukey ASC";
            }

            return varSqlTemplate;
        }

        /// <summary>
        /// Prepara um valor texto para uso literal no comando SQL
        /// </summary>
        private static string funcSqlValue(string pValue)
        {
            // Null becomes empty and each single quote is doubled so the value stays inside its
            // quoted SQL literal: ab'c becomes ab''c.
            return (pValue ?? string.Empty).Replace("'", "''");
        }

        #endregion

        #region Methods - In Bound

        /// <summary>
        /// Captura na Base de Dados informação do documento já Processado.
        /// Coloca em um evento todas informações relevantes do documento 
        /// </summary>
        private async Task<clsReturn> funcGetInBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<FilialView> pFilialList, data.fiscal.io.Document pclsDoc = null)
        {
            /* Definição de classes e variáveis */
            clsReturn varclsReturnFunc = new clsReturn();

            // Each filial is scanned separately with its own pointer; a result with errors from
            // one filial is merged and the loop goes on to the next.
            try
            {
                /* Obtem os Documentos de Entrada */
                foreach (FilialView varclsFilial in pFilialList)
                {
                    /* Obtém os Documentos de Entrada */
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception exc)
            {
                varclsReturnFunc.AddException(exc);
            }

            FuncCheckHasError(varclsReturnFunc);
            return varclsReturnFunc;
        }

        /// <summary>
        /// Captura a lista de documentos de entrada a serem vasculhados na Base de Dados
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(data.fiscal.io.intDatabase pclsDatabase, FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {

            // Definição de classes e variáveis 
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The dialect read here shapes the date filter below; the pointer read next is
                // stored under the CNPJ plus "-E10", for CNPJ 123 the key "123-E10".
                var varDbaType = pclsDatabase.funcGetDbaType();

                /* Obtém o ponteiro de entrada */
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_IN);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", "--> Procurando de documentos de entrada e saída", nameof(funcGetDFeTableInAsync));
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Definindo o template da Consulta SQL", nameof(funcGetDFeTableInAsync));

                /* Obtem tratamento de procura */
                DateTime varPointerStrDate = DateTime.Now.AddDays(-90);

                // Without a saved pointer the scan starts 90 days before now; otherwise it starts
                // at the saved day.
                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varPointerStrDate = clsFunction.funcGetDate(varPointerStr);
                }

                // Every query is limited to the filial whose cia UKEY was stored in ExtIdent
                // during company sync, escaped through funcSqlValue.
                string varSqlTemplate = $" cia_ukey = '{funcSqlValue(pclsFilial.ExtIdent)}' ";

                // A given document replaces the date window with an exact match on e10_075_c, so
                // the saved pointer has no effect on the query in that mode.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND e10_075_c = '" + funcSqlValue(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(e10_014_d, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerStrDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND e10_014_d >= cast('{0:yyyy-MM-dd}' as Date)", varPointerStrDate);
                    }
                    else
                    {
                        varSqlTemplate += $" AND e10_014_d >= '{varPointerStrDate:yyyy-MM-dd}'";
                    }
                    // In date mode funcGetSqlNotEmpty adds a dialect-specific condition on the key
                    // column e10_075_c.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "e10_075_c");
                }
                
                /* Complemento do Sql Template */
                string varSqlOrder = $" e10_014_d ASC ";

                /* Dispara o Evento de Log */
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Registro Inicial : {varPointerStr}", nameof(funcGetDFeTableInAsync));

                /* Cria o Loop para progressão da consulta no Banco de Dados */
                bool varExitLoop = false;
                // Offset into the ordered result, advanced by the rows each page returns. With
                // 2350 matching rows, offsets 0, 1000 and 2000 return 1000, 1000 and 350 rows, and
                // the query at offset 2350 returns none and ends the loop.
                int varStartPosit = 0;

                while (!varExitLoop)
                {
                    /* Dispara o Evento de Log */
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Comando SQL Template : {varSqlTemplate}", nameof(funcGetDFeTableInAsync));

                    /* Varrendo o banco de 1000 em 1000 registros */
                    string varSqlCommand = pclsDatabase.funcGetSqlPage<E10>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    // Swaps " * " in the paged command for the five E10 columns; a command without
                    // that exact text is left unchanged.
                    varSqlCommand = varSqlCommand.Replace(" * ", " e10_075_c, cia_ukey, e10_003_d, e10_014_d, ukey ");

                    /* Dispara o Evento de Log */
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Comando SQL de Busca : {varSqlCommand}", nameof(funcGetDFeTableInAsync));
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Get Documents from Database", nameof(funcGetDFeTableInAsync));

                    /* Verifica se o resultado está nulo, se verdadeiro irá abandonar o Loop While */
                    var varDocList = await pclsDatabase.funcQueryAsync<E10>(varSqlCommand);
                    // Both a null and an empty result end the scan normally, without adding any
                    // message.
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    /* Verifica se a Contagem está zerada, se verdadeiro irá abandonar o Loop While */
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    IEnumerable<E10> varNewList = varDocList;

                    /* Dispara o Evento de Log */
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Process Document List", nameof(funcGetDFeTableInAsync));

                    /* Processa os documentos encontrados */
                    clsReturn exit = await funcGetTableListInItemAsync(pclsDatabase, varNewList, pclsFilial, pclsDoc);
                    // Only a page whose result has errors is merged into this method's result, and
                    // that page also ends the loop; otherwise the offset moves on by the rows
                    // read.
                    if (exit.HasError)
                    {
                        varclsReturnFunc.AddRange(exit);
                        break;
                    }
                    else
                    {
                        varStartPosit += varDocList.Count();
                    }
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            FuncCheckHasError(varclsReturnFunc);
            return varclsReturnFunc;
        }

        /// <summary>
        /// Captura os documentos a serem processados recebidos
        /// </summary>
        private async Task<clsReturn> funcGetTableListInItemAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<E10> pDocList, FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {
            // Definição de classes e variáveis 
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                // Holds the date of the last row read; rows arrive ordered by e10_014_d ascending,
                // so after the loop it is the page's latest date.
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        /* Carrega o Novo Ponteiro */
                        varPointerStr = varItem.E10_014_D.ToString("yyyy-MM-dd");

                        // The key is cleaned and trimmed before the length check below.
                        varItem.E10_075_C = clsFunction.funcClearSpecialCaracter(varItem.E10_075_C).Trim();

                        // funcCheckRecordPoint receives the running counter, this row's date and
                        // the table name, and its return value becomes the counter; it runs before
                        // the key checks, so rows rejected below still pass through it.
                        varCounter = await funcCheckRecordPoint(pclsFilial, varCounter, varPointerStr, TABLE_IN, pclsDoc);
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Process DocKey {varItem.E10_075_C}", nameof(funcGetTableListInItemAsync));

                        /* Validando a informação da Chave */
                        if (clsFunction.IsEmpty(varItem.E10_075_C)) { continue; }
                        // A key must have at least 44 characters after cleaning; empty or shorter
                        // keys are skipped without a message.
                        if (varItem.E10_075_C.Length < 44) { continue; }

                        // Inbound mapping: DtEntFisc from e10_003_d and DtRegFisc from e10_014_d,
                        // both as yyyy.MM.dd unlike the yyyy-MM-dd pointer; UsRegFisc is what
                        // funcSubString returns for UKEY with 8 and 5; DcNumFisc stays empty.
                        ExtDocModel varclsClassModel = new ExtDocModel
                        {
                            Chave = varItem.E10_075_C,
                            DtEntFisc = varItem.E10_003_D.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.E10_014_D.ToString("yyyy.MM.dd"),
                            UsRegFisc = clsFunction.funcSubString(varItem.UKEY, 8, 5),
                            DcNumFisc = string.Empty
                        };

                        /* Processa as validações do documento */
                        clsReturn varclsReturnFuncCheckUpdate = await funcProcessDocAsync(pclsFilial, varclsClassModel, pclsDoc);
                        FuncCheckHasError(varclsReturnFuncCheckUpdate);
                        varclsReturnFunc.AddRange(varclsReturnFuncCheckUpdate);
                    }
                    catch (Exception exc)
                    {
                        string varMessage = $"Erro {exc.Message} on Object {JsonConvert.SerializeObject(varItem)}";
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exc, ""));
                        // The rethrow ends this page in the outer catch, so the pointer save below
                        // is skipped and the stored pointer stays at the previous page's end.
                        throw;
                    }

                }

                // Saved once per page after all its rows, and only in date-scan mode; a lookup for
                // a given document never writes this pointer here.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_IN, varPointerStr);
                }

            }
            catch (Exception exc)
            {
                varclsReturnFunc.AddException(exc);
            }

            FuncCheckHasError(varclsReturnFunc);
            return varclsReturnFunc;
        }

        #endregion

        #region Methods - Out Bound

        /// <summary>
        /// Captura na Base de Dados informação do documento já Processado.
        /// Coloca em um evento todas informações relevantes do documento 
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<FilialView> pFilialList, data.fiscal.io.Document pclsDoc = null)
        {
            /* Definição de classes e variáveis */
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Same per-filial pattern as the inbound scan, run against J10.
                foreach (FilialView varclsFilial in pFilialList)
                {
                    /* Obtém os Documentos de Saída */
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsFilial, pclsDoc));
                }

            }
            catch (Exception exc)
            {
                varclsReturnFunc.AddException(exc);
            }

            FuncCheckHasError(varclsReturnFunc);
            return varclsReturnFunc;
        }

        /// <summary>
        /// Captura a lista de documentos de saída a serem vasculhados na Base de Dados
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableOutAsync(data.fiscal.io.intDatabase pclsDatabase, FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {

            // Definição de classes e variáveis 
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Same setup as the inbound scan: the pointer key is the CNPJ plus "-J10", with a
                // 90-day default when none is stored.
                var varDbaType = pclsDatabase.funcGetDbaType();

                /* Obtém o ponteiro de saída */
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_OUT);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", "--> Procurando de documentos de entrada e saída", nameof(funcGetDFeTableOutAsync));
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Definindo o template da Consulta SQL", nameof(funcGetDFeTableOutAsync));

                /* Obtem tratamento de procura */
                DateTime varPointerStrDate = DateTime.Now.AddDays(-90);

                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varPointerStrDate = clsFunction.funcGetDate(varPointerStr);
                }

                string varSqlTemplate = $" cia_ukey = '{funcSqlValue(pclsFilial.ExtIdent)}' ";
                
                // Document mode matches j10_105_c exactly instead of applying the date window.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND j10_105_c = '" + funcSqlValue(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(j10_014_d, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerStrDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND j10_014_d >= cast('{0:yyyy-MM-dd}' as Date)", varPointerStrDate);
                    }
                    else
                    {
                        varSqlTemplate += $" AND j10_014_d >= '{varPointerStrDate:yyyy-MM-dd}'";
                    }
                    // Date mode adds funcGetSqlNotEmpty's condition on j10_105_c, the outbound key
                    // column.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "j10_105_c");
                }

                /* Complemento do Sql Template */
                string varSqlOrder = $" j10_014_d ASC ";

                /* Dispara o Evento de Log */
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Registro Inicial : {varPointerStr}", nameof(funcGetDFeTableOutAsync));

                /* Cria o Loop para progressão da consulta no Banco de Dados */
                bool varExitLoop = false;
                // Same 1000-row paging as inbound: the offset grows by each page's row count until
                // a null or empty page.
                int varStartPosit = 0;

                while (!varExitLoop)
                {
                    /* Dispara o Evento de Log */
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Comando SQL Template : {varSqlTemplate}", nameof(funcGetDFeTableOutAsync));

                    /* Varrendo o banco de 1000 em 1000 registros */
                    string varSqlCommand = pclsDatabase.funcGetSqlPage<J10>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    // The five J10 columns replace " * " in the paged command.
                    varSqlCommand = varSqlCommand.Replace(" * ", " j10_105_c, cia_ukey, j10_014_d, j10_003_d, ukey ");

                    /* Dispara o Evento de Log */
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Comando SQL de Busca : {varSqlCommand}", nameof(funcGetDFeTableOutAsync));
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Get Documents from Database", nameof(funcGetDFeTableOutAsync));

                    /* Verifica se o resultado está nulo, se verdadeiro irá abandonar o Loop While */
                    var varDocList = await pclsDatabase.funcQueryAsync<J10>(varSqlCommand);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    /* Verifica se a Contagem está zerada, se verdadeiro irá abandonar o Loop While */
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    /* Dispara o Evento de Log */
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Process Document List", nameof(funcGetDFeTableOutAsync));

                    /* Processa os documentos encontrados */
                    clsReturn exit = await funcGetTableListOutItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    // As inbound, only a page with errors is merged, and it stops paging.
                    if (exit.HasError)
                    {
                        varclsReturnFunc.AddRange(exit);
                        break;
                    }
                    else
                    {
                        varStartPosit += varDocList.Count();
                    }
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            FuncCheckHasError(varclsReturnFunc);
            return varclsReturnFunc;
        }

        /// <summary>
        /// Captura os documentos a serem processados recebidos
        /// </summary>
        private async Task<clsReturn> funcGetTableListOutItemAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<J10> pDocList, FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {
            // Definição de classes e variáveis 
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                // Ends as the j10_014_d date of the page's last row, which is the latest since
                // rows are ordered ascending.
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {

                        /* Carrega o Novo Ponteiro */
                        varPointerStr = varItem.J10_014_D.ToString("yyyy-MM-dd");

                        varItem.J10_105_C = clsFunction.funcClearSpecialCaracter(varItem.J10_105_C).Trim();

                        // Same counter handling as inbound, with TABLE_OUT as the table name.
                        varCounter = await funcCheckRecordPoint(pclsFilial, varCounter, varPointerStr, TABLE_OUT, pclsDoc);

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, $"Conexão via {_ConType}", $"--> Process DocKey {varItem.J10_105_C}", nameof(funcGetTableListOutItemAsync));

                        /* Validando a informação da Chave */
                        if (clsFunction.IsEmpty(varItem.J10_014_D.ToString())) { continue; }
                        // Keys shorter than 44 characters are skipped without a message.
                        if (varItem.J10_105_C.Length < 44) { continue; }

                        // Outbound dates are taken the other way round from inbound: DtEntFisc
                        // comes from j10_014_d and DtRegFisc from j10_003_d.
                        ExtDocModel varclsClassModel = new ExtDocModel
                        {
                            Chave = varItem.J10_105_C,
                            DtEntFisc = varItem.J10_014_D.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.J10_003_D.ToString("yyyy.MM.dd"),
                            UsRegFisc = clsFunction.funcSubString(varItem.UKEY, 8, 5),
                            DcNumFisc = string.Empty
                        };

                        /* Processa as validações do documento */
                        clsReturn varclsReturnFuncCheckUpdate = await funcProcessDocAsync(pclsFilial, varclsClassModel, pclsDoc);
                        FuncCheckHasError(varclsReturnFuncCheckUpdate);
                        varclsReturnFunc.AddRange(varclsReturnFuncCheckUpdate);
                    }
                    catch (Exception exc)
                    {
                        string varMessage = $"Erro {exc.Message} on Object {JsonConvert.SerializeObject(varItem)}";
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exc, ""));
                        throw;
                    }

                }

                // As inbound, the pointer is saved once per page and only when no single document
                // was given.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_OUT, varPointerStr);
                }

            }
            catch (Exception exc)
            {
                varclsReturnFunc.AddException(exc);
            }

            FuncCheckHasError(varclsReturnFunc);
            return varclsReturnFunc;
        }

        #endregion

        #region Classes - Tabelas

        /* Tabela de Empresas */
        private class CIA
        {
            public const string ID_COLUMN = "UKEY";

            /// <summary>
            /// Copied into FilialView.ExtIdent, and later matched against cia_ukey in the document
            /// queries.
            /// </summary>
            public string UKEY { get; set; }

            public string CIA_001_C { get; set; }

            /// <summary>
            /// Source of the state abbreviation used when a new filial is created.
            /// </summary>
            public string A23_UKEY { get; set; }

            /// <summary>
            /// Cleaned of special characters, then stored as the filial CNPJ and used as its lookup
            /// key.
            /// </summary>
            public string CIA_006_C { get; set; }

            /// <summary>
            /// The company pointer advances to this value's day after each saved row.
            /// </summary>
            public DateTime TIMESTAMP { get; set; }
        }

        /* Tabela de Documentos de Entrada */
        private class E10
        {
            /// <summary>
            /// Document key, kept only when at least 44 characters remain after cleaning.
            /// </summary>
            public string E10_075_C { get; set; }

            /// <summary>
            /// Filter, sort and pointer column for the inbound scan; also supplies DtRegFisc.
            /// </summary>
            public DateTime E10_014_D { get; set; }

            /// <summary>
            /// Supplies DtEntFisc for inbound documents.
            /// </summary>
            public DateTime E10_003_D { get; set; }

            /// <summary>
            /// funcSubString is applied to it to produce UsRegFisc.
            /// </summary>
            public string UKEY { get; set; }

            public string CIA_UKEY { get; set; }
        }

        /* Tabela de Documentos de Saída */
        private class J10
        {
            /// <summary>
            /// Outbound document key, kept only with at least 44 characters.
            /// </summary>
            public string J10_105_C { get; set; }

            /// <summary>
            /// Filter, sort and pointer column for the outbound scan; also supplies DtEntFisc.
            /// </summary>
            public DateTime J10_014_D { get; set; }

            /// <summary>
            /// Supplies DtRegFisc for outbound documents.
            /// </summary>
            public DateTime J10_003_D { get; set; }

            public string UKEY { get; set; }

            public string CIA_UKEY { get; set; }
        }

        #endregion

    }

}
