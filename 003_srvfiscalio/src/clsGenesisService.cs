/*
 * Copies company records and inbound and outbound electronic fiscal documents from an external ERP
 * database into the local model. It either syncs companies and then sweeps every branch's
 * documents by date, or fetches only the documents named in a supplied list. Each run opens one
 * database connection, hands it down through the per-direction and per-branch methods, and closes
 * it at the end. Resume points for companies and for each branch and direction are read before a
 * query and written back every 100 rows and at the end of a batch. Errors are gathered in
 * clsReturn objects that travel back up to the entry points rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using srv.fiscal.io.Connect;
using srv.fiscal.io.Connect.ModelsOfService.GenesisModels;

namespace srv.fiscal.io
{
    /// <summary>
    /// Connector for one external system record; the constructor's two arguments supply the system
    /// settings and the tracer that every method below reads.
    /// </summary>
    public class clsGenesisService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "GENESIS : ERP";
        public const string CONNECTION_ID = "PROC-GENESIS-ERP";
        /// <summary>
        /// Keeps the system settings and tracer for every later call and builds _ConType, the label
        /// used in all trace and error messages; for example SysType "A" and DbaType "B" give "A -
        /// B".
        /// </summary>
        public clsGenesisService(data.fiscal.io.ExtSyst pclsExtSyst, util.fiscal.io.clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }
        #region Interface Member


        /// <summary>
        /// Returns true without checking anything, matching how every query here prepends
        /// varclsExtSyst.TableSufixName to its table name.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Processes only the given documents: for each document it finds that document's branch
        /// list, then looks the document up by key in the inbound and/or outbound tables. Date
        /// resume points are neither used for filtering nor written back on this path, because a
        /// document is passed down.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(List<data.fiscal.io.Document> pDocList)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            data.fiscal.io.FilialView varclsFilial = new data.fiscal.io.FilialView();
            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // With neither an inbound nor an outbound document setting there is nothing to
                // query, so an empty result comes back before any database connection is made; the
                // finally block still traces the end marker.
                if (util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                // The factory picks the database class from the system settings, and that one
                // connection is shared by every query in this run.
                var varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // A failed open returns the open result as it is, so none of the document steps
                // run.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                var varFilialList = new List<data.fiscal.io.FilialView>();
                // The branch is reloaded only when a document's Filial differs from the current
                // CNPJ, so consecutive documents of the same branch reuse one branch list; for
                // example documents for X, X, Y trigger two lookups.
                foreach (var varclsDoc in pDocList)
                {
                    // A null from an earlier branch lookup is replaced with an empty view, so the
                    // CNPJ comparison below does not dereference null and the next document
                    // retries the lookup.
                    if (varclsFilial is null)
                    {
                        varclsFilial = new data.fiscal.io.FilialView();
                    }
                    if (!util.fiscal.io.clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Each direction runs only when its document setting is filled; with both set,
                    // a document is searched in both the inbound and the outbound tables.
                    if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                    if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }
                // Close results are merged into the run result; a thrown exception skips this and
                // goes straight to the catch.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                // Any exception ends the whole run as one error message with code 9999 that
                // carries the exception, so the caller gets a result instead of a throw.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                var varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally { varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync"); }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Full sweep: syncs the company table first so newly found branches exist locally, then
        /// loads every branch and scans each one for inbound and outbound documents by date.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync()
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                var varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Company sync errors are added to the result, but processing goes on to the
                // document scans.
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // A null filter is passed here, where the list-driven path passes a specific
                // branch.
                var varFilialList = await funcGetFilialListAsync(null);

                // The same settings gate as in the list-driven path decides which directions are
                // scanned.
                if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList));
                }

                if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList));
                }

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                var varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally { varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync"); }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads tb_filial from the resume id upward and creates or updates a local branch record
        /// for each company that passes the system-link check. The first per-item error stops the
        /// loop and skips the final pointer save.
        /// </summary>
        async Task<util.fiscal.io.clsReturn> funcGetCompaniesAsync(data.fiscal.io.intDatabase pclsDatabase)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                var varCounter = 0;
                var varDbaType = pclsDatabase.funcGetDbaType();
                // The stored pointer is the id of the last company saved; once converted to a
                // number it is the lower bound of the query.
                var varPointerStr = await funcGetFilialPointerAsync();
                var varPointerInt = util.fiscal.io.clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                var varSqlLessOperator = util.fiscal.io.clsFunction.funcGetSqlLessThenChar(varPointerInt);
                // The system's table prefix is put in front of the plain table name, the same way
                // as in every other query here.
                var varTableName = varclsExtSyst.TableSufixName + "tb_filial";
                var varStringSql = "SELECT * FROM " + varTableName + " ";
                // The bound is >=, so the company at the pointer is read again; for example
                // pointer "57" gives idfilial >= 57 and re-saves company 57.
                varStringSql += string.Format(" WHERE idfilial >= {0} ", varPointerInt);
                varStringSql += " ORDER BY idfilial ASC";
                // For SQLSERVER the whole statement is uppercased, including any quoted values in
                // it.
                if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                {
                    varStringSql = varStringSql.ToUpper();
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varStringSql, "funcGetCompaniesAsync");
                var varcolDataBase = await pclsDatabase.funcQueryAsync<tb_filial>(varStringSql);

                foreach (var varItem in varcolDataBase)
                {
                    try
                    {
                        // Null company name and state registration are replaced with empty strings
                        // before use.
                        bool varIsNewRecord = false;
                        varItem.nomefilial = util.fiscal.io.clsFunction.funcGetValue(varItem.nomefilial, "");
                        varItem.inscricaoestadual = util.fiscal.io.clsFunction.funcGetValue(varItem.inscricaoestadual, "");

                        // Every 100 counted rows the last saved id is persisted, so an interrupted
                        // run resumes near where it stopped; an empty pointer is never written.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        //Verificar se a empresa está relacionada com o sistema.
                        if (util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            // When ForAllCompanies is empty, only companies linked to this
                            // external system by CNPJ are taken; the rest are skipped without
                            // moving the pointer.
                            if (await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.cnpj) is null)
                            {
                                continue;
                            }
                        }

                        //Verificar se a empresa existe na nossa base de dados
                        var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.cnpj, false);
                        // A company unknown locally becomes a new branch, but only if its address
                        // row can be found, because the state comes from that address.
                        if (varclsFilial is null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync((data.fiscal.io.Partner)null);

                            // With no address row the new branch is dropped and the pointer stays
                            // where it was.
                            var varclsEndereco = await funcGetTbEnderecoAsync(pclsDatabase, varItem.idendereco.ToString());
                            if (varclsEndereco is null)
                            {
                                continue;
                            }
                            varclsFilial.Estado = varclsEndereco.siglaestado.ToString();
                            varIsNewRecord = true;

                        }
                        else
                        {
                            varIsNewRecord = false;
                        }

                        //Caso tudo esteja correto atualizamos o ambiente
                        varclsFilial.CNPJ = varItem.cnpj;
                        varclsFilial.Nome = varItem.nomefilial;
                        varclsFilial.ExtIdent = varItem.idfilial.ToString();
                        // The save method receives the new-record flag so it can tell an insert
                        // from an update, and its return value replaces the local object.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varIsNewRecord);

                        // The pointer moves only after a successful save, so skipped or failed
                        // companies never advance it.
                        varPointerStr = varItem.idfilial.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The failing row is serialized into the message so the bad record can be
                        // spotted in the result.
                        var varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }
                    // One failed company ends the loop with the error, and the pointer from the
                    // last 100-row checkpoint stays in place.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Saves the last successful id once the whole list has been processed; if the list
                // was empty, the value just reread is written back.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            // Errors are traced here once, as a combined text, before the result goes back to the
            // caller.
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCompaniesAsync");
            }
            return varclsReturnFunc;
        }



        /// <summary>
        /// Runs the inbound table scan for each branch in turn; an error in one branch is added to
        /// the result but does not stop the next branch.
        /// </summary>
        async Task<util.fiscal.io.clsReturn> funcGetInBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<data.fiscal.io.FilialView> pFilialList, data.fiscal.io.Document pclsDoc = null)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                foreach (var varclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Pages through the inbound control table for one branch. It filters by a single key when
        /// a document is given, or else by entry date from the branch's resume date, and each page
        /// goes to the item processor.
        /// </summary>
        async Task<util.fiscal.io.clsReturn> funcGetDFeTableInAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {

                /*Obtendo pontos de partida*/
                var varDbaType = pclsDatabase.funcGetDbaType();
                // The pointer key is the branch CNPJ plus a fixed suffix, so each branch keeps its
                // own inbound resume date.
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-ponteiro_tb_nota_fiscal_entrada");


                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");
                // With no stored date the scan starts 90 days back; for example on 10 May it
                // starts on 9 February.
                var varDtaBase = DateTime.Now.AddDays(-90);
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                {
                    varDtaBase = util.fiscal.io.clsFunction.funcGetDate(varPointerStr);
                }

                // The branch's external id is escaped before it is put in quotes, so a value such
                // as a'b becomes 'a''b'.
                var varSqlTemplate = " idfilial = '" + funcSqlEscape(pclsFilial.ExtIdent) + "' ";
                // A given document narrows the query to its key only, so no date filter applies
                // and the resume date is ignored.
                if (!(pclsDoc is null))
                {
                    varSqlTemplate += " AND chavenotafiscaleletronica = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // The date comparison is written per database: Oracle compares formatted text,
                    // SQL Server casts the literal to Date, and any other type compares a plain
                    // yyyy-MM-dd literal.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(datalancamento, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtaBase);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") || util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND datalancamento >= cast('{0:yyyy-MM-dd}' as Date)", varDtaBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datalancamento >= '{0:yyyy-MM-dd}'", varDtaBase);
                    }
                    // Adds a clause for a non-empty key column, built for the current database
                    // type.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "chavenotafiscaleletronica");
                }



                // Ascending date order matters, because the item processor saves the date of the
                // latest row seen as the resume point.
                var varSqlOrder = " datalancamento ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetDFeTableInAsync");

                var varExitLoop = false;
                var varStartPosit = 0;
                var varTableName = varclsExtSyst.TableSufixName + "tb_dados_controle_nota_fiscal_entrada";

                // The template is built once; only the offset changes between pages, so pointer
                // writes made during the loop do not change which rows are read.
                while (!varExitLoop)
                {

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");
                    // Passes 1000 and the running offset, so each pass asks for the next page of
                    // the same filter and order.
                    var varSqlComplete = pclsDatabase.funcGetSqlPage<tb_dados_controle_nota_fiscal_entrada>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlComplete, "funcGetDFeTableInAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableInAsync");

                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlComplete = varSqlComplete.ToUpper();
                    }
                    var varDocList = await pclsDatabase.funcQueryAsync<tb_dados_controle_nota_fiscal_entrada>(varSqlComplete);
                    // A null or empty page is the only normal end of the loop.
                    if (varDocList is null)
                    {
                        varExitLoop = true;
                        break;
                    }
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableInAsync");

                    // A failed page stops this branch's scan with the error; pages already handled
                    // keep the pointer writes they made.
                    var varFuncReturn = await funcGetInBoundListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varFuncReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varFuncReturn);
                        break;
                    }
                    // The offset grows by the rows actually returned; for example pages of 1000
                    // and 1000 move it to 2000.
                    varStartPosit += varDocList.Count();
                }



            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetDFeTableInAsync");
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Turns each inbound control row into an ExtDocModel and hands it to funcProcessDocAsync,
        /// saving the entry date as the resume point. Rows that fail a check are skipped, while the
        /// first error stops the batch.
        /// </summary>
        async Task<util.fiscal.io.clsReturn> funcGetInBoundListItemAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<tb_dados_controle_nota_fiscal_entrada> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                var varCounter = 0;
                var varPointerStr = string.Empty;
                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");

                        // The checkpoint writes the previous row's date, since the current row's
                        // date is assigned after this check. Pointers are never written when a
                        // single document was asked for.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && (pclsDoc is null))
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ponteiro_tb_nota_fiscal_entrada", (varPointerStr));
                            varCounter = 0;
                        }

                        varCounter++;

                        // The pointer advances before the key checks, so rows that are skipped
                        // later still move the resume date.
                        varPointerStr = varItem.datalancamento.ToString("yyyy.MM.dd");


                        /* Somente notas com chave */
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chavenotafiscaleletronica, "funcGetInBoundListItemAsync");
                        // Rows without a key, or with a key shorter than 44 characters, are
                        // skipped without an error.
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.chavenotafiscaleletronica))
                        {
                            continue;
                        }
                        if (varItem.chavenotafiscaleletronica.Length < 44)
                        {
                            continue;
                        }

                        /* Obtendo Nota Fiscal de entrada */
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Searching Nf Entrada in genesis {varItem.idnotafiscalentrada}", "funcGetInBoundListItemAsync");
                        // The entry note row provides the goods entry date, the note number and
                        // the id of the user who keyed it; if it is missing, the row is skipped.
                        var varNfEntrada = await funcGetTbNotaFiscalEntradaAsync(pclsDatabase, varItem.idnotafiscalentrada.ToString());
                        if (varNfEntrada is null)
                        {
                            continue;
                        }

                        /* Obtendo dados de usuario */
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Searching user in genesis {varNfEntrada.idemitentedigitador}", "funcGetInBoundListItemAsync");
                        // The user name is needed for UsRegFisc; a missing user skips the row.
                        var varclsUser = await funcGetTbUsuarioAsync(pclsDatabase, varNfEntrada.idemitentedigitador.ToString());
                        if (varclsUser is null)
                        {
                            continue;
                        }

                        /* Obtendo dados da Nf */
                        var varExtDataModel = new ExtDocModel
                        {
                            Chave = varItem.chavenotafiscaleletronica,
                            DtEntFisc = varNfEntrada.dataentradamercadorias.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.datalancamento.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsUser.nomeusuario,
                            DcNumFisc = varNfEntrada.numeronotafiscal.ToString()

                        };

                        // Only errors from processing go into the result; a successful call adds
                        // nothing.
                        var varFuncReturn = await funcProcessDocAsync(pclsFilial, varExtDataModel, pclsDoc);

                        // Subir Documento
                        if (varFuncReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varFuncReturn);
                        }
                    }
                    catch (Exception ex)
                    {
                        var varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }
                    // Any error, from processing or from the catch, returns at once; the final
                    // pointer save is skipped, but checkpoints already written remain.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                /*Atualizando a data de ultima importação*/
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && (pclsDoc is null))
                {
                    // Writes the date of the last row read in this batch, skipped rows included.
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ponteiro_tb_nota_fiscal_entrada", (varPointerStr));
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundListItemAsync");
            }
            return varclsReturnFunc;
        }



        /// <summary>
        /// Runs the outbound table scan for each branch in turn; an error in one branch does not
        /// stop the others.
        /// </summary>
        async Task<util.fiscal.io.clsReturn> funcGetOutBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<data.fiscal.io.FilialView> pFilialList, data.fiscal.io.Document pclsDoc = null)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                foreach (var varclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundAsync");
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Mirrors the inbound scan, but over tb_nota_fiscal_saida filtered and ordered by issue
        /// date, with a separate resume pointer per branch.
        /// </summary>
        async Task<util.fiscal.io.clsReturn> funcGetDFeTableOutAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();
                // The outbound pointer key uses its own suffix, so inbound and outbound dates are
                // tracked separately.
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-ponteiro_tb_nota_fiscal_saida");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida", "funcGetDFeTableOutAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");
                // Same 90-day fallback as the inbound scan when no date has been stored.
                var varDtaBase = DateTime.Now.AddDays(-90);
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                {
                    varDtaBase = util.fiscal.io.clsFunction.funcGetDate(varPointerStr);
                }

                // The same escaped branch-id filter; a given document switches to a key match with
                // no date filter.
                var varSqlTemplate = " idfilial = '" + funcSqlEscape(pclsFilial.ExtIdent) + "' ";
                if (!(pclsDoc is null))
                {
                    varSqlTemplate += " AND chavenotafiscaleletronica = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dataemissao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtaBase);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") || util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dataemissao >= cast('{0:yyyy-MM-dd}' as Date)", varDtaBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dataemissao >= '{0:yyyy-MM-dd}'", varDtaBase);
                    }
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "chavenotafiscaleletronica");
                }

                var varSqlOrder = " dataemissao ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetDFeTableOutAsync");

                var varExitLoop = false;
                var varStartPosit = 0;
                // Outbound rows come straight from the note table, so no control-table join or
                // extra note lookup is needed.
                var varTableName = varclsExtSyst.TableSufixName + "tb_nota_fiscal_saida";

                while (!varExitLoop)
                {

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");
                    // Same paging as inbound: 1000 per request, with the offset raised by each
                    // page's row count below.
                    var varSqlComplete = pclsDatabase.funcGetSqlPage<tb_nota_fiscal_saida>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlComplete, "funcGetDFeTableOutAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableOutAsync");

                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlComplete = varSqlComplete.ToUpper();
                    }
                    var varDocList = await pclsDatabase.funcQueryAsync<tb_nota_fiscal_saida>(varSqlComplete);
                    if (varDocList is null)
                    {
                        varExitLoop = true;
                        break;
                    }
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableOutAsync");

                    var varFuncReturn = await funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varFuncReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varFuncReturn);
                        break;
                    }
                    // Advances past the rows just handled; a short final page is followed by one
                    // more query that comes back empty and ends the loop.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetDFeTableOutAsync");
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Builds an ExtDocModel for each outbound note and processes it, saving the issue date as
        /// the resume point, with the same skip, checkpoint and stop-on-error rules as the inbound
        /// item processor.
        /// </summary>
        async Task<util.fiscal.io.clsReturn> funcGetOutBoundListAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<tb_nota_fiscal_saida> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc = null)
        {
            var varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                var varCounter = 0;
                var varPointerStr = string.Empty;
                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundListAsync");

                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && (pclsDoc is null))
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ponteiro_tb_nota_fiscal_saida", (varPointerStr));
                            varCounter = 0;
                        }

                        varCounter++;

                        // As on inbound, the date is taken before the key checks, so skipped rows
                        // still advance the pointer.
                        varPointerStr = varItem.dataemissao.ToString("yyyy.MM.dd");


                        /* Somente notas com chave */
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chavenotafiscaleletronica, "funcGetOutBoundListAsync");
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.chavenotafiscaleletronica))
                        {
                            continue;
                        }
                        if (varItem.chavenotafiscaleletronica.Length < 44)
                        {
                            continue;
                        }

                        /* Obtendo dados de usuario */
                        var varclsUser = await funcGetTbUsuarioAsync(pclsDatabase, varItem.idusuariocadastrou.ToString());
                        // The user comes from idusuariocadastrou on the note itself; without a
                        // matching user the note is skipped.
                        if (varclsUser is null)
                        {
                            continue;
                        }

                        /* Obtendo dados da Nf */
                        var varExtDataModel = new ExtDocModel
                        {
                            Chave = varItem.chavenotafiscaleletronica,
                            DtEntFisc = varItem.dataemissao.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dataemissao.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsUser.nomeusuario,
                            DcNumFisc = varItem.numeronotafiscal.ToString()

                        };

                        // Both dates in the model are the issue date, since the outbound row is
                        // the only date source here.
                        var varFuncReturn = await funcProcessDocAsync(pclsFilial, varExtDataModel, pclsDoc);

                        // Subir Documento
                        if (varFuncReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varFuncReturn);
                        }
                    }
                    catch (Exception ex)
                    {
                        var varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, ex, ""));
                    }
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }
                /*Atualizando a data de ultima importação*/
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && (pclsDoc is null))
                {
                    // Saves the last row's issue date only for date-driven scans, not for
                    // single-document lookups.
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ponteiro_tb_nota_fiscal_saida", (varPointerStr));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundListAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Fetches one inbound note by id and returns the first row, or null when the query gives
        /// null or no rows.
        /// </summary>
        async Task<tb_nota_fiscal_entrada> funcGetTbNotaFiscalEntradaAsync(data.fiscal.io.intDatabase pclsDatabase, string pCodNotaFiscalEntrada)
        {
            tb_nota_fiscal_entrada varclsReturnFunc = null;

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetTbNotaFiscalEntradaAsync");
            // Only the listed columns are selected, so other properties of the returned object
            // keep their defaults.
            var varSelectSql = " SELECT idfilial,numeronotafiscal,numeronotafiscal,idemitentedigitador,dataentradamercadorias";
            var varTableName = varclsExtSyst.TableSufixName + "tb_nota_fiscal_entrada";
            varSelectSql += " FROM " + varTableName + " WHERE ";
            varSelectSql += " idnotafiscalentrada = '" + funcSqlEscape(pCodNotaFiscalEntrada) + "' ";

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSelectSql, "funcGetTbNotaFiscalEntradaAsync");
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem dados adicionais das notas de entrada", "funcGetTbNotaFiscalEntradaAsync");

            var varcolDataBase = await pclsDatabase.funcQueryAsync<tb_nota_fiscal_entrada>(varSelectSql);
            if (varcolDataBase is null)
            {
                varcolDataBase = new List<tb_nota_fiscal_entrada>();
            }

            // A null query result was turned into an empty list above, so this one check covers
            // both the null and the no-row cases.
            if (varcolDataBase.Count() <= 0)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuário não encontrado.", "funcGetTbNotaFiscalEntradaAsync");
                return varclsReturnFunc;
            }
            varclsReturnFunc = varcolDataBase.FirstOrDefault();

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Nf entrada encontrado: {varclsReturnFunc.idnotafiscalentrada}", "funcGetTbNotaFiscalEntradaAsync");
            return varclsReturnFunc;
        }

        /// <summary>
        /// Fetches a user's name by id; returns the first match, or null when nothing is found.
        /// </summary>
        async Task<tb_usuario> funcGetTbUsuarioAsync(data.fiscal.io.intDatabase pclsDatabase, string pCodUsuario)
        {
            tb_usuario varclsReturnFunc = null;

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetTbUsuarioAsync");
            var varSelectSql = " SELECT nomeusuario";
            var varTableName = "tb_usuario";
            varSelectSql += " FROM " + varclsExtSyst.TableSufixName + varTableName + " WHERE ";
            // The id is compared as a quoted escaped string, even though callers pass numeric ids
            // converted to text.
            varSelectSql += " idusuario = '" + funcSqlEscape(pCodUsuario) + "' ";

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSelectSql, "funcGetTbUsuarioAsync");
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem os dados de usuário do banco de dados", "funcGetTbUsuarioAsync");

            var varcolDataBase = await pclsDatabase.funcQueryAsync<tb_usuario>(varSelectSql);
            if (varcolDataBase is null)
            {
                varcolDataBase = new List<tb_usuario>();
            }

            if (varcolDataBase.Count() <= 0)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuário não encontrado.", "funcGetTbUsuarioAsync");
                return varclsReturnFunc;
            }
            varclsReturnFunc = varcolDataBase.FirstOrDefault();

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Usuario encontrado: " + varclsReturnFunc.nomeusuario, "funcGetTbUsuarioAsync");
            return varclsReturnFunc;
        }

        /// <summary>
        /// Fetches an address id and its state code; a null return makes the company sync skip a
        /// new company.
        /// </summary>
        async Task<tb_endereco> funcGetTbEnderecoAsync(data.fiscal.io.intDatabase pclsDatabase, string pCodEndereco)
        {
            tb_endereco varclsReturnFunc = null;

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetTbEnderecoAsync");
            var varTableName = varclsExtSyst.TableSufixName + "tb_endereco";
            // Selects only the id and state code, which are the only address fields used elsewhere
            // in this class.
            var varSelectSql = "SELECT idendereco, siglaestado FROM " + varTableName + " WHERE ";
            varSelectSql += " idendereco = '" + funcSqlEscape(pCodEndereco) + "' ";

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSelectSql, "funcGetTbEnderecoAsync");
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtendo endereço do banco de dados", "funcGetTbEnderecoAsync");

            var varcolDataBase = await pclsDatabase.funcQueryAsync<tb_endereco>(varSelectSql);
            if (varcolDataBase is null)
            {
                varcolDataBase = new List<tb_endereco>();
            }

            if (varcolDataBase.Count() <= 0)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Endereço não encontrado.", "funcGetTbEnderecoAsync");
                return varclsReturnFunc;
            }
            varclsReturnFunc = varcolDataBase.FirstOrDefault();

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Endereco encontrado: {varclsReturnFunc.idendereco}", "funcGetTbEnderecoAsync");
            return varclsReturnFunc;
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal; for example
        /// a'b becomes a''b, and null stays null.
        /// </summary>
        static string funcSqlEscape(string pValue)
        {
            return pValue?.Replace("'", "''");
        }
        #endregion

    }
}
