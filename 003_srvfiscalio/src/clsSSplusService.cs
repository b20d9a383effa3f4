/*
 * Connects to an external system's database, copies its company table into local filial records,
 * and reads inbound and outbound document rows for each filial. Each valid key and its dates go to
 * funcProcessDocAsync. The overload without parameters runs in this order: open the connection,
 * sync companies, build the filial list, scan the inbound and outbound tables by date, then close.
 * The overload that takes documents looks up each given key instead. A stored per-filial date
 * pointer lets a date scan resume where the last run stopped. Results flow back in clsReturn
 * objects, and the first error in a page stops that page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using Newtonsoft.Json;
using srv.fiscal.io.Connect;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Each instance serves one external-system configuration and one tracer. The methods read
    /// varclsExtSyst for DFeDocIn, DFeDocOut, ForAllCompanies and TableSufixName, and every trace
    /// line starts with the _ConType label.
    /// </summary>
    public class clsSSplusService : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// Public identifiers for this connection type; nothing inside this class reads either
        /// constant.
        /// </summary>
        public const String CONNECTION_NAME = "SSPLUS : FENVIRO";
        public const String CONNECTION_ID = "PROC-FISCAL-SSPLUS";

        /// <summary>
        /// Only stores its arguments and builds the label. No database work happens here; each
        /// funcExecuteAsync call opens and closes its own connection.
        /// </summary>
        public clsSSplusService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;

            // Joins the two configured types with " - ". For example, SysType "A" and DbaType
            // "ORACLE" give "A - ORACLE", which then appears in every trace and error text.
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Always answers true, with no dependence on configuration.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Key-lookup run for a caller-supplied list of documents. Each document is searched by its
        /// key in every filial of its company's list, in the inbound table, the outbound table or
        /// both, depending on configuration. No date pointer is read for filtering or written in
        /// this mode.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            FilialView varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "-> Inicio --------------------------------------------------- "
                      , "funcExecuteAsync");

                // When neither direction is configured there is nothing to query, so it returns an
                // empty result before opening a connection. The finally block still traces the end
                // marker.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn)
                    && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                   , "-> Conectando no Banco de Dados "
                   , "funcExecuteAsync");

                //
                // Abre a conexão com o banco de dados

                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                // The open result replaces the empty clsReturn, so its messages become the base of
                // the final result. On error the method returns at once, before any query or close
                // call.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Obtem a Lista de Empresas para processamento"
                      , "funcExecuteAsync");

                List<FilialView> varFilialList = new List<FilialView>();

                // The current filial and its list are kept across iterations. They are reloaded
                // only when a document's Filial differs from the kept CNPJ. For example, documents
                // for filials A, A, B, A cause three lookups, so a list grouped by filial needs
                // fewer lookups.
                foreach (Document varclsDoc in pDocList)
                {
                    //
                    // Busca os dados da empresa
                    // e obtem a lista de empresas filhas

                    if (varclsFilial == null)
                    {
                        // A null result from the previous lookup is replaced by an empty
                        // FilialView. Without this, the CNPJ comparison below would dereference
                        // null; with it, the next document triggers a fresh lookup.
                        varclsFilial = new FilialView();
                    }

                    if (clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial) == false)
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);

                        // Expands the company into the filial list whose tables are searched. The
                        // document key is then searched once per filial in that list.
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    //
                    // Processa o documento

                    if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) == false)
                    {
                        // When both directions are configured, each document is searched in both
                        // tables. Results from all documents accumulate in one clsReturn.
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (clsFunction.IsEmpty(varclsExtSyst.DFeDocOut) == false)
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                // The close result is appended to the run's messages. This line is not reached
                // when an exception leaves the try block.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                // Exceptions are not rethrown. They are traced with the stack and turned into a
                // "9999" error message, so callers must check HasError.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                      , "-> Erro " + ex.Message + " - " + ex.StackTrace
                      , "funcExecuteAsync");

                String varExceptionStr = "Erro na Integração via  " + _ConType + " " + ex.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varExceptionStr, ex, ""));
            }
            finally
            {
                // The finally block also runs on the early returns above, so every start marker in
                // the trace is paired with an end marker.
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Fim ------------------------------------------------------- "
                     , "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full-scan run. Unlike the other overload, it opens the database without first checking
        /// DFeDocIn and DFeDocOut, so the company sync runs even when no document direction is
        /// configured.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "-> Inicio --------------------------------------------------- "
                      , "funcExecuteAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                   , "-> Conectando no Banco de Dados "
                   , "funcExecuteAsync");

                //
                // Abre a conexão com o banco de dados

                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                // A failed open returns the open result unchanged, so nothing is synced or
                // scanned.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //
                // Localiza as Empresas Filiais

                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Obtem a Lista de Empresas para processamento"
                      , "funcExecuteAsync");

                // Errors from the company sync above are collected but do not stop the run. The
                // filial list is built only after the sync has finished saving its records.
                List<FilialView> varFilialList = await funcGetFilialListAsync(null);

                // pclsDoc stays null in both calls below, which selects date-range mode. In that
                // mode the stored pointer, the 90-day default and the not-empty key filter apply,
                // and pointers are written back.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) == false)
                {
                    //
                    // Busca os dados da Entrada

                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList));
                }

                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocOut) == false)
                {
                    //
                    // Busca os dados da saida

                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList));
                }

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                      , "-> Erro " + ex.Message + " - " + ex.StackTrace
                      , "funcExecuteAsync");

                String varExceptionStr = "Erro na Integração via  " + _ConType + " " + ex.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varExceptionStr, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Fim ------------------------------------------------------- "
                     , "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        //
        // Escapa aspas simples de valores usados nos comandos SQL

        private static String funcSqlEscape(String pValue)
        {
            // Doubling each single quote keeps the value inside its quoted SQL literal; for
            // example, O'X becomes O''X. Null is returned unchanged, and concatenating null into
            // the command gives an empty literal ''.
            return pValue == null ? pValue : pValue.Replace("'", "''");
        }

        //
        // Tabela de Empresas

        private class PCMTEMP0
        {
            /// <summary>
            /// Row shape for the external company table. The property names match its columns, and
            /// the trailing comments give the column types. codigo becomes the filial's ExtIdent,
            /// which the document queries later filter on.
            /// </summary>
            public string codigo { get; set; }          //  CODIGO                  VARCHAR2(3 BYTE),
            public string razao { get; set; }           //  RAZAO                   VARCHAR2(50 BYTE),
            public string estado { get; set; }          //  ESTADO                  VARCHAR2(5 BYTE),
            public string cgc { get; set; }             //  CGC                     VARCHAR2(18 BYTE),
        }

        /// <summary>
        /// Syncs external companies into local filials, starting from a stored company-code
        /// pointer. It reads the whole table, keeps rows at or above the pointer, and for each
        /// selected company with a CNPJ creates or updates the local filial. It checkpoints the
        /// pointer every 100 counted companies and once more at the end.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Int32 varCounter = 0;

                String varDbaType = pclsDatabase.funcGetDbaType();

                // Obtem o ponteiro da Empresa
               
                String varPointerStr = await funcGetFilialPointerAsync();

                // The pointer is kept as text but compared numerically. The numeric value drives
                // the row filter, while the text value is what gets saved back.
                Int32 varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Procurando empresas cadastradas"
                      , "funcGetCompaniesAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                     , "--> Ponteiro inicial : " + varPointerStr
                     , "funcGetCompaniesAsync");

                String varTableName = "PCMTEMP0";

                String varSqlEmpOrder = "SELECT * FROM " + varTableName + " ";

                // Every row is fetched, sorted by code. The pointer filter is applied in memory
                // after the query, not in SQL.
                varSqlEmpOrder += "ORDER BY codigo ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Comando SQL de Busca : " + varSqlEmpOrder
                      , "funcGetCompaniesAsync");

                var varItensList = await pclsDatabase.funcQueryAsync<PCMTEMP0>(varSqlEmpOrder);

                //
                // Faz comparação do indice da empresa

                varItensList = varItensList.Where(varEmp => clsFunction.funcConvStrToInt(varEmp.codigo) >= varPointerInt).ToList();

                // The >= comparison keeps the pointer's own company, so the last company saved is
                // processed again on the next run. For example, pointer "005" keeps codes "005"
                // and "012" and drops "003".
                foreach (PCMTEMP0 varItem in varItensList)
                {
                    try
                    {
                        Boolean varIsNewFilial = false;

                        // Special-character removal and trimming happen after the pointer filter,
                        // which used the raw code. The cleaned code is what gets stored as
                        // ExtIdent and as the pointer.
                        varItem.codigo = clsFunction.funcClearSpecialCaracter(varItem.codigo).Trim();
                        varItem.razao = clsFunction.funcGetValue(varItem.razao, "");
                        varItem.estado = clsFunction.funcGetValue(varItem.estado, "").Trim();
                        varItem.cgc = clsFunction.funcGetValue(varItem.cgc, "");

                        // Companies without a CNPJ are skipped before counting. They neither
                        // advance the checkpoint counter nor move the pointer.
                        if (clsFunction.IsEmpty(varItem.cgc))
                        {
                            continue;
                        }

                        // Checkpoint every 100 counted companies. The value saved is the code of
                        // the last company that reached the save below, so an interrupted run
                        // repeats at most about 100 companies.
                        if (varCounter >= 100 && clsFunction.IsEmpty(varPointerStr) == false)
                        {
                            await funcSetFilialPointerAsync(varPointerStr);

                            varCounter = 0;
                        }

                        varCounter += 1;

                        //
                        // Processa apenas as empresas selecionadas

                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies) == true)
                        {
                            // With ForAllCompanies empty, only companies linked to this external
                            // system's ID by CNPJ are processed. The rest are skipped without
                            // moving the pointer.
                            if (await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.cgc) == null)
                            {
                                continue;
                            }
                        }

                        //
                        // Verifica se a empresa existe

                        FilialView varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.cgc, false);

                        // An unknown CNPJ gets a new filial. Its state is resolved from the
                        // external abbreviation, and the record is marked as new for the save.
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                            var varEstadoLocal = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.estado);

                            if (varEstadoLocal == null)
                            {
                                // A new company whose state abbreviation matches no local state is
                                // skipped, because the filial cannot be given a state code.
                                continue;
                            }

                            varclsFilial.Estado = varEstadoLocal.Code;

                            varIsNewFilial = true;
                        }
                        else
                        {
                            varIsNewFilial = false;
                        }

                        // New and existing filials alike have their CNPJ, name and external code
                        // overwritten from the external row.
                        varclsFilial.CNPJ = varItem.cgc;
                        varclsFilial.Nome = varItem.razao;
                        varclsFilial.ExtIdent = varItem.codigo;

                        // The isNew flag tells funcSaveFilialExtByExtSystAsync whether the record
                        // was created above or already existed.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varIsNewFilial);

                     
                        // The pointer advances only after a successful save, so skipped companies
                        // never become the resume point.
                        varPointerStr = varItem.codigo.ToString();
                    }
                    catch (Exception ex)
                    {
                        // A per-company exception becomes an error message with the row serialized
                        // as JSON, so the offending record appears in the log.
                        String varExceptionStr = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varExceptionStr, ex, ""));
                    }

                    // Any error, including one from a single company, ends the method at once. The
                    // final pointer save is then skipped, and the last checkpoint remains the
                    // resume point.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // After a complete pass, saves the last processed code. If nothing was processed,
                // it writes back the pointer it started with.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //
            // Grava log de erro

            if (varclsReturnFunc.HasError)
            {
                // Errors are written to the trace here once, with all messages joined. The caller
                // still receives the full clsReturn.
                String varMessageResult = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Erro " + varMessageResult
                     , "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        //
        // Tabela : PCCMNFE0

        private class PCCMNFE0
        {
            /// <summary>
            /// Row shape for the inbound table. dtmovi is the column filtered and sorted on, while
            /// dtemis is the date recorded as the resume pointer.
            /// </summary>
            public String nfe_chave { get; set; }           //     NFE_CHAVE            NUMBER(7),
            public DateTime dtemis { get; set; }           //     DTEMIS               DATE,
            public DateTime dtmovi { get; set; }           //     DTMOVI               DATE,
            public String opid { get; set; }                //     OPID                 NUMBER(7),
            public String empfil { get; set; }              //     EMPFIL               NUMBER(7),
            public String nronff { get; set; }              //     NRONFF               NUMBER(7),
        }

        /// <summary>
        /// Runs the inbound table scan for each filial in list order. funcGetDFeTableInAsync
        /// catches its own exceptions and returns them as messages, so an error in one filial is
        /// recorded and the loop still moves on to the next.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //
            // Grava log de erro

            if (varclsReturnFunc.HasError)
            {
                String varMessageResult = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Erro " + varMessageResult
                     , "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Pages through the inbound table for one filial, 1000 rows at a time. It hands each page
        /// to funcGetInBoundListItemAsync and stops at an empty page or at the first page that
        /// returns an error.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                String varDbaType = pclsDatabase.funcGetDbaType();

                // Obtem o ponteiro do documento

                String varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-PCCMNFE0");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Procurando de documentos de entrada"
                      , "funcGetDFeTableInAsync");

                //
                // Procura os Documentos de Entrada

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Definindo o template da Consulta SQL"
                      , "funcGetDFeTableInAsync");

                // Without a stored pointer the scan starts 90 days back. The pointer, keyed by the
                // filial's CNPJ plus "-PCCMNFE0", is a yyyy-MM-dd date written by
                // funcGetInBoundListItemAsync.
                DateTime varPointerDate = DateTime.Now.AddDays(-90);

                if (clsFunction.IsEmpty(varPointerStr) == false)
                {
                    varPointerDate = clsFunction.funcGetDate(varPointerStr);
                }

                // Every query is limited to rows whose empfil equals the filial's external code.
                String varSqlTemplate = " empfil = '" + funcSqlEscape(pclsFilial.ExtIdent) + "' ";

                if (pclsDoc != null)
                {
                    // In key-lookup mode only the key condition is added. No date or not-empty
                    // filter applies, so a matching row is found at any age.
                    varSqlTemplate += " AND nfe_chave = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // The date condition is built for the database type. Oracle compares the date
                    // formatted as text, both SQL Server type names cast the literal to Date, and
                    // any other type compares against a plain yyyy-MM-dd string literal.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += String.Format(" AND to_char(dtmovi, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += String.Format(" AND dtmovi >= cast('{0:yyyy-MM-dd}' as Date)", varPointerDate);
                    }
                    else
                    {
                        varSqlTemplate += String.Format(" AND dtmovi >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }

                    // Appends a type-specific condition that excludes empty keys, so blank rows
                    // are mostly left out of date scans.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "nfe_chave");
                }

                // A fixed ascending order is what lets offset paging walk the rows in sequence
                // from one page to the next.
                String varSqlOrder = " dtmovi ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Data base inicial : " + varPointerStr
                      , "funcGetDFeTableInAsync");

                Boolean varExitLoop = false;

                Int32 varStartPosit = 0;

                // The inbound table name is a literal, unlike the outbound scan, which adds
                // TableSufixName.
                String varTableName = "PCCMNFE0";

                // Each pass asks for up to 1000 rows from offset varStartPosit. For example, 2350
                // matching rows arrive as 1000, 1000 and 350, and then an empty page ends the
                // loop. The template is fixed before the loop, so pointers saved during it do not
                // change this run's query.
                while (varExitLoop == false)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                            , "--> Comando SQL Template : " + varSqlTemplate
                            , "funcGetDFeTableInAsync");

                    String varCommandSql = pclsDatabase.funcGetSqlPage<PCCMNFE0>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName);

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                          , "--> Comando SQL de Busca : " + varCommandSql
                          , "funcGetDFeTableInAsync");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                           , "--> Get Documents from Database"
                           , "funcGetDFeTableInAsync");

                    // On SQL Server the whole command is uppercased, including quoted literals
                    // such as the filial code and the document key.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varCommandSql = varCommandSql.ToUpper();
                    }

                    var varDocList = await pclsDatabase.funcQueryAsync<PCCMNFE0>(varCommandSql);

                    // A null or empty page ends paging normally without adding any message.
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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Process Document List"
                      , "funcGetDFeTableInAsync");

                    clsReturn varclsReturnFuncDoc = await funcGetInBoundListItemAsync(varDocList, pclsFilial, pclsDoc);

                    // An error from a page stops paging for this filial, and later pages are not
                    // read in this run.
                    if (varclsReturnFuncDoc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnFuncDoc);

                        break;
                    }

                    // The offset advances by the rows actually returned. This only changes from
                    // 1000 on a last, partial page, which the next pass then follows with an empty
                    // one.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception pException)
            {
                varclsReturnFunc.AddException(pException);
            }

            //
            // Grava log de erro

            if (varclsReturnFunc.HasError)
            {
                String varMessageResult = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Erro " + varMessageResult
                     , "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes one page of inbound rows in order. It skips rows with a missing or short key,
        /// builds extra fiscal data for each valid row and sends it to funcProcessDocAsync. In
        /// date-scan mode it also saves the dtemis pointer every 100 rows and at the end of the
        /// page.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundListItemAsync(IEnumerable<PCCMNFE0> pDocList, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Int32 varCounter = 0;

                String varPointerStr = String.Empty;

                foreach (PCCMNFE0 varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                           , "--> Check Record Pointer Pointer"
                           , "funcGetInBoundListItemAsync");

                        // The checkpoint runs only in date-scan mode, and before the current row
                        // updates varPointerStr, so it saves the previous, already handled row's
                        // date. For example, at the 101st row the counter is 100, row 100's date
                        // is saved, and counting restarts at 1.
                        if (varCounter >= 100 && clsFunction.IsEmpty(varPointerStr) == false && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-PCCMNFE0", varPointerStr);

                            varCounter = 0;
                        }

                        // Every row is counted, including rows skipped below for a bad key.
                        varCounter++;

                        // The pointer is set before the key checks, so skipped rows still advance
                        // it. Dates are kept to the day and the next filter uses >=, so that whole
                        // day is read again on the next run.
                        varPointerStr = varItem.dtemis.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                           , "--> Process DocKey " + varItem.nfe_chave
                           , "funcGetInBoundListItemAsync");

                        //
                        // Se Documento for Vazio, pula para o próximo documento

                        if (clsFunction.IsEmpty(varItem.nfe_chave))
                        {
                            continue;
                        }

                        //
                        // Se Documento for Inválido, pula para o próximo documento

                        if (varItem.nfe_chave.Length < 44)
                        {
                            // Keys shorter than 44 characters are skipped silently; they produce
                            // no message.
                            continue;
                        }

                        //
                        // Prepara dado complementar

                        var varAditionalData = new ExtDocModel
                        {
                            Chave = varItem.nfe_chave,
                            DtEntFisc = varItem.dtmovi.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtemis.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.opid,
                            DcNumFisc = varItem.nronff,
                        };

                        // ExtDocModel carries the key, DtEntFisc from dtmovi and DtRegFisc from
                        // dtemis (both formatted yyyy.MM.dd), opid and nronff. pclsDoc is passed
                        // through unchanged.
                        clsReturn varclsReturnFuncDoc = await funcProcessDocAsync(pclsFilial, varAditionalData, pclsDoc);

                        // Only a document result that has an error is kept. Its messages are added
                        // here, while results without errors are discarded.
                        if (varclsReturnFuncDoc.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnFuncDoc);
                        }
                    }
                    catch (Exception ex)
                    {
                        String varExceptionStr = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varExceptionStr, ex, ""));
                    }

                    // The first error ends the page and skips the final pointer save.
                    // funcGetDFeTableInAsync then sees the error and stops paging.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // After a full page, saves the date of the last row seen, but only in date-scan
                // mode.
                if (clsFunction.IsEmpty(varPointerStr) == false && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-PCCMNFE0", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //
            // Grava log de erro

            if (varclsReturnFunc.HasError)
            {
                String varMessageResult = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Erro " + varMessageResult
                     , "funcGetInBoundListItemAsync");
            }

            return varclsReturnFunc;
        }

        // Tabela : PCCMNFS0

        private class PCCMNFS0
        {
            /// <summary>
            /// Same column shape as PCCMNFE0, for the outbound table. Here dtemis drives both the
            /// date filter and the resume pointer.
            /// </summary>
            public String nfe_chave { get; set; }           //     NFE_CHAVE            NUMBER(7),
            public DateTime dtemis { get; set; }           //     DTEMIS               DATE,
            public DateTime dtmovi { get; set; }           //     DTMOVI               DATE,
            public String opid { get; set; }                //     OPID                 NUMBER(7),
            public String empfil { get; set; }              //     EMPFIL               NUMBER(7),
            public String nronff { get; set; }              //     NRONFF               NUMBER(7),
        }

        /// <summary>
        /// Outbound counterpart of funcGetInBoundAsync. It visits every filial in order, and a
        /// failure in one filial is recorded without stopping the others.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //
            // Grava log de erro

            if (varclsReturnFunc.HasError)
            {
                String varMessageResult = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Erro " + varMessageResult
                     , "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Outbound counterpart of funcGetDFeTableInAsync with the same paging and stop rules. It
        /// differs in the pointer key (CNPJ plus "-SAIDAS"), in filtering and sorting on dtemis,
        /// and in the table name, which includes TableSufixName.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                String varDbaType = pclsDatabase.funcGetDbaType();

                // Obtem o ponteiro do documento

                String varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Procurando de documentos de saida"
                      , "funcGetDFeTableOutAsync");

                //
                // Monta a Consulta da SQL

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Definindo o template da Consulta SQL"
                      , "funcGetDFeTableOutAsync");

                // Without a stored "-SAIDAS" pointer for this CNPJ, the scan starts 90 days before
                // now.
                DateTime varPointerDate = DateTime.Now.AddDays(-90);

                if (clsFunction.IsEmpty(varPointerStr) == false)
                {
                    varPointerDate = clsFunction.funcGetDate(varPointerStr);
                }

                String varSqlTemplate = " empfil = '" + funcSqlEscape(pclsFilial.ExtIdent) + "' ";

                if (pclsDoc != null)
                {
                    // Key-lookup mode uses the same key condition as inbound, with no date or
                    // not-empty filter.
                    varSqlTemplate += " AND nfe_chave = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Same per-database date syntax as inbound, but on dtemis.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += String.Format(" AND to_char(dtemis, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += String.Format(" AND dtemis >= cast('{0:yyyy-MM-dd}' as Date)", varPointerDate);
                    }
                    else
                    {
                        varSqlTemplate += String.Format(" AND dtemis >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }

                    // Empty keys are excluded only in date-scan mode, as in the inbound query.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "nfe_chave");
                }

                String varSqlOrder = " dtemis ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Data base inicial : " + varPointerStr
                      , "funcGetDFeTableOutAsync");

                Boolean varExitLoop = false;

                Int32 varStartPosit = 0;

                // Joins TableSufixName with the lowercase class name "pccmnfs0". On SQL Server the
                // later uppercasing changes this name as well.
                String varTableName = varclsExtSyst.TableSufixName + typeof(PCCMNFS0).Name.ToLower();

                while (varExitLoop == false)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                            , "--> Comando SQL Template : " + varSqlTemplate
                            , "funcGetDFeTableOutAsync");

                    // Same 1000-row page size as inbound, with the template fixed for the whole
                    // loop.
                    String varCommandSql = pclsDatabase.funcGetSqlPage<PCCMNFS0>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName);

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                          , "--> Comando SQL de Busca : " + varCommandSql
                          , "funcGetDFeTableOutAsync");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                           , "--> Get Documents from Database"
                           , "funcGetDFeTableOutAsync");

                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varCommandSql = varCommandSql.ToUpper();
                    }

                    // The page is read into PCCMNFS0 rows by matching column names.
                    var varDocList = await pclsDatabase.funcQueryAsync<PCCMNFS0>(varCommandSql);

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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                      , "--> Process Document List"
                      , "funcGetDFeTableOutAsync");

                    clsReturn varclsReturnFuncDoc = await funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);

                    // An error from a page stops paging for this filial, as in the inbound scan.
                    if (varclsReturnFuncDoc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnFuncDoc);

                        break;
                    }

                    // The offset grows by the rows returned, so a partial last page leads to one
                    // more query that comes back empty.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception pException)
            {
                varclsReturnFunc.AddException(pException);
            }

            //
            // Grava log de erro

            if (varclsReturnFunc.HasError)
            {
                String varMessageResult = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Erro " + varMessageResult
                     , "funcGetDFeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes one page of outbound rows with the same rules as funcGetInBoundListItemAsync.
        /// The key checks, the 100-row checkpoint and the end-of-page save all use the "-SAIDAS"
        /// pointer key.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundListAsync(intDatabase pclsDatabase, IEnumerable<PCCMNFS0> pDocList, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Int32 varCounter = 0;

                String varPointerStr = String.Empty;

                foreach (PCCMNFS0 varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                           , "--> Check Record Pointer Pointer"
                           , "funcGetOutBoundListAsync");

                        // The checkpoint runs before this row updates varPointerStr, so it saves
                        // the previous row's dtemis; key-lookup mode never saves.
                        if (varCounter >= 100 && clsFunction.IsEmpty(varPointerStr) == false && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);

                            varCounter = 0;
                        }

                        varCounter++;

                        // The pointer follows dtemis even for rows skipped below, the same column
                        // this scan filters on.
                        varPointerStr = varItem.dtemis.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                           , "--> Process DocKey " + varItem.nfe_chave
                           , "funcGetOutBoundListAsync");

                        //
                        // Se Documento for Vazio, pula para o próximo documento

                        if (clsFunction.IsEmpty(varItem.nfe_chave))
                        {
                            continue;
                        }

                        //
                        // Se Documento for Inválido, pula para o próximo documento

                        if (varItem.nfe_chave.Length < 44)
                        {
                            // Keys shorter than 44 characters are skipped without a message.
                            continue;
                        }

                        //
                        // Prepara dado complementar

                        var varAditionalData = new ExtDocModel
                        {
                            Chave = varItem.nfe_chave,
                            DtEntFisc = varItem.dtmovi.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtemis.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.opid,
                            DcNumFisc = varItem.nronff,
                        };

                        // Receives the same ExtDocModel fields as the inbound path, with DtEntFisc
                        // from dtmovi and DtRegFisc from dtemis.
                        clsReturn varclsReturnFuncDoc = await funcProcessDocAsync(pclsFilial, varAditionalData, pclsDoc);

                        // Only results with an error are kept; their messages are added to this
                        // page's result.
                        if (varclsReturnFuncDoc.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnFuncDoc);
                        }
                    }
                    catch (Exception ex)
                    {
                        String varExceptionStr = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varExceptionStr, ex, ""));
                    }

                    // The first error returns at once and skips the final pointer save below.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Only a completed page in date-scan mode records its last row's date under the
                // "-SAIDAS" key.
                if (clsFunction.IsEmpty(varPointerStr) == false && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //
            // Grava log de erro

            if (varclsReturnFunc.HasError)
            {
                String varMessageResult = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                     , "-> Erro " + varMessageResult
                     , "funcGetOutBoundListAsync");
            }

            return varclsReturnFunc;
        }
    }
}
