/*
 * Synchronizes branch companies and fiscal document keys from an RM database into the local store.
 * The parameterless funcExecuteAsync opens the database from the external system settings, imports
 * gfilial rows past a stored pointer as filials, then for each filial pages through tmov rows with
 * access keys and hands each one to funcProcessDocAsync. The list overload skips the company
 * import and looks up only the given documents by key. Both overloads open one database
 * connection, pass it down the funcGetInOutAsync, funcGetDFeTableAsync, funcGetTableListItemAsync
 * chain, and close it at the end. Progress is kept in stored pointers, the last codfilial and, per
 * CNPJ, the last idmov, so later scans resume after them, and caught exceptions become messages in
 * a clsReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using Connect = srv.fiscal.io.Connect;
using util.fiscal.io;
using Util = util.fiscal.io;
using Data = data.fiscal.io;
using NLog;

namespace srv.fiscal.io
{
    /// <summary>
    /// The class is not partial, so varclsExtSyst, varclsTracer, _ConType and the pointer, filial
    /// and document helpers used below come from clsAbsConnect.
    /// </summary>
    public class clsTotvsRmService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "TOTVS : RM Sistemas";
        public const string CONNECTION_ID = "PROC-TOTVS-RMSISTEM";

        /// <summary>
        /// Returns true for every instance, with no check of the external system settings.
        /// </summary>
        public bool funcHasInOutSync()
        {
            return true;
        }

        /// <summary>
        /// Stores the external system record and tracer that every method below reads; nothing is
        /// opened here.
        /// </summary>
        public clsTotvsRmService(Data.ExtSyst pclsExtSyst, Util.clsTraceService pclsTracer)
        {
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;
            // _ConType becomes the label in every trace and error message, e.g. SysType "RM" and
            // DbaType "ORACLE" give "RM - ORACLE".
            this._ConType = this.varclsExtSyst.SysType + " - " + this.varclsExtSyst.DbaType;
        }

        #region Synchronize

        /// <summary>
        /// Looks up only the documents passed in, by access key, against the filials of each
        /// document's branch; pointers are neither read as filters nor moved.
        /// </summary>
        public async Task<Util.clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            Util.clsReturn varclsReturnFunc = new Util.clsReturn();
            // Starts as an empty cache so the first document always triggers a filial lookup.
            FilialView varclsFilial = new FilialView();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                //Check Filial Configuration in ExSyst
                if (Util.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn) && Util.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                {
                    // With neither inbound nor outbound document types configured, an empty result
                    // is returned before any database connection is made.
                    return varclsReturnFunc;
                }
                //Init DataBase Connection
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                // The factory picks the database class from the external system settings; the open
                // result then becomes the running result, so messages from opening stay in the
                // returned one.
                Data.intDatabase varclsDatabase = await new Data.clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    // On an open failure the result is returned at once, without the close step
                    // below.
                    return varclsReturnFunc;
                }

                //Get Filial List
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                List<Data.FilialView> varFilialList = new List<FilialView>();

                foreach (Document varDoc in pDocList)
                {
                    // A null filial lookup from the previous document is replaced by an empty one
                    // so the CNPJ comparison can still run.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // Filial and filial list are reloaded only when the branch changes between
                    // consecutive documents: branches A, A, B cost two lookups, A, B, A cost
                    // three.
                    if (!Util.clsFunction.IsEqual(varclsFilial.CNPJ, varDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Each document is run against every filial in the list, with the document
                    // passed on so the table query filters on its key.
                    varclsReturnFunc.AddRange(await funcGetInOutAsync(varclsDatabase, varFilialList, varDoc));
                }

                //Close DataBase Connection
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                // The exception becomes an error message with code "9999", so callers get a failed
                // result instead of an exception.
                varclsReturnFunc.AddMessage(new Util.clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                // The finally block writes the end trace on every path, including the early
                // returns.
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }
        #endregion Synchronize

        #region Synchronize

        /// <summary>
        /// Full scan: imports companies, then scans tmov for each filial starting after the stored
        /// pointer or within a 90-day window.
        /// </summary>
        public async Task<Util.clsReturn> funcExecuteAsync()
        {
            Util.clsReturn varclsReturnFunc = new Util.clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                //Init DataBase Connection
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                Data.intDatabase varclsDatabase = await new Data.clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //Get Companies from Database
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                //Get Filial List
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                List<Data.FilialView> varFilialList = await funcGetFilialListAsync(null);

                //Get Table
                if (!Util.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn) || !Util.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                {
                    // Without inbound or outbound document types configured, only the company
                    // import runs.
                    varclsReturnFunc.AddRange(await funcGetInOutAsync(varclsDatabase, varFilialList, null));
                }

                //Close DataBase Connection
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new Util.clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        #endregion Synchronize

        #region Get Data

        /// <summary>
        /// Imports gfilial rows whose codfilial is above the stored pointer, creating or updating a
        /// filial per CNPJ and moving the pointer as rows are saved.
        /// </summary>
        private async Task<Util.clsReturn> funcGetCompaniesAsync(Data.intDatabase pclsDatabase)
        {
            Util.clsReturn varclsReturnFunc = new Util.clsReturn();
            try
            {
                int varCounter = 0;
                // get current pointer
                string varPointerStr = await this.funcGetFilialPointerAsync();
                // Converted to int so the pointer is compared numerically in the WHERE clause.
                int varPointerInt = Util.clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");
                string varSql = "SELECT codfilial, nomefantasia, cgc, estado ";
                varSql += " FROM gfilial";
                // E.g. a stored pointer "250" gives "WHERE codfilial > 250"; ascending order keeps
                // the saved pointer rising row by row.
                varSql += " WHERE codfilial > " + varPointerInt;
                varSql += " ORDER BY codfilial ASC";

                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");
                //Search data on anydatabase
                System.Collections.Generic.IEnumerable<gfilial> varFilialList = await pclsDatabase.funcQueryAsync<gfilial>(varSql);
                //Get Filial List
                foreach (gfilial varItem in varFilialList)
                {
                    try
                    {
                        bool varIsNew = false;
                        varItem.nomefantasia = Util.clsFunction.funcGetValue(varItem.nomefantasia, "").Trim();
                        // Special characters are stripped from cgc so the CNPJ used for lookups
                        // and saving carries no punctuation.
                        varItem.cgc = Util.clsFunction.funcClearSpecialCaracter(varItem.cgc);
                        varItem.estado = Util.clsFunction.funcGetValue(varItem.estado, "").Trim();

                        if (Util.clsFunction.IsEmpty(varItem.cgc))
                        {
                            // Rows without a CNPJ are skipped before counting and do not move the
                            // pointer.
                            continue;
                        }

                        //Save Pointer
                        if (varCounter >= 100 && !Util.clsFunction.IsEmpty(varPointerStr))
                        {
                            // Every 100 counted rows the codfilial of the last saved filial is
                            // stored, so an interrupted run resumes near where it stopped.
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;
                        if (Util.clsFunction.IsEmpty(this.varclsExtSyst.ForAllCompanies))
                        {
                            // When ForAllCompanies is empty, only CNPJs linked to this external
                            // system are imported; others are skipped without moving the pointer.
                            if (await this._clsDataExtSystFilial.funcGetItemByKeyAsync(this.varclsExtSyst.ID, varItem.cgc) == null)
                            {
                                continue;
                            }
                        }

                        Data.FilialView varclsFilial = await this._clsDataFilial.funcGetItemByKeyAsync(varItem.cgc, false);
                        if (varclsFilial == null)
                        {
                            varclsFilial = await this._clsDataFilial.funcNewFilialAsync(null);
                            Data.Estado varclsEstadoCL = await this._clsDataEstado.funcGetItemBySiglaAsync(varItem.estado);
                            if (varclsEstadoCL == null)
                            {
                                // A new filial whose state abbreviation has no Estado record is
                                // not saved.
                                continue;
                            }
                            varclsFilial.Estado = varclsEstadoCL.Code;
                            varIsNew = true;
                        }
                        else
                        {
                            varIsNew = false;
                        }

                        varclsFilial.CNPJ = varItem.cgc;
                        varclsFilial.Nome = varItem.nomefantasia;
                        // ExtIdent keeps the RM codfilial; funcGetDFeTableAsync later filters tmov
                        // with "codfilial = ExtIdent".
                        varclsFilial.ExtIdent = varItem.codfilial.ToString();
                        varclsFilial = await this.funcSaveFilialExtByExtSystAsync(varclsFilial, varIsNew);
                        // The pointer advances only after a successful save, so a failing row is
                        // not stored as done.
                        varPointerStr = varItem.codfilial.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The row is serialized into the message so the failing gfilial record can
                        // be identified from the log.
                        string varMesssage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new Util.clsMessage("E", "9999", varMesssage, ex, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        // The first failing row ends the import and skips the final pointer save,
                        // leaving the last 100-row checkpoint in place.
                        return varclsReturnFunc;
                    }
                }

                // Saved even when no row was imported, in which case the starting value is written
                // back.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCompaniesAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the tmov scan for each filial in turn; an error in one filial is recorded and the
        /// next filial is still scanned.
        /// </summary>
        private async Task<Util.clsReturn> funcGetInOutAsync(Data.intDatabase pclsDatabase, List<Data.FilialView> pFilialList, Document pclsDoc)
        {
            Util.clsReturn varclsReturnFunc = new Util.clsReturn();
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
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInOutAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds a WHERE clause for one filial and reads tmov in pages of 1000, passing each page
        /// to funcGetTableListItemAsync until a page comes back empty or fails.
        /// </summary>
        private async Task<Util.clsReturn> funcGetDFeTableAsync(Data.intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            Util.clsReturn varclsReturnFunc = new Util.clsReturn();
            try
            {
                // get db oracle or sqlserver
                string varDbaType = pclsDatabase.funcGetDbaType();
                // get current pointer
                string varPointer = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-TMOV");

                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada e saída", "funcGetDFeTableAsync");
                //monta a SQL de busca
                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableAsync");
                // The 90-day window applies only when the filial has no stored tmov pointer yet.
                DateTime varDtIniDfe = DateTime.Now.AddDays(-90);
                //monta a SQL de busca
                string varSqlTemplate = " codfilial = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // Single-document mode filters on the access key alone, ignoring the pointer
                    // and date window; funcSqlText doubles quotes in the key.
                    varSqlTemplate += " AND chaveacessonfe = '" + funcSqlText(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (!Util.clsFunction.IsEmpty(varPointer))
                    {
                        // Resumes after the idmov stored by a previous run for this CNPJ.
                        varSqlTemplate += " AND idmov  > '" + funcSqlText(varPointer) + "'";
                    }
                    else if (Util.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        // Oracle compares the creation date as yyyy-MM-dd text against the window
                        // start.
                        varSqlTemplate += string.Format(" AND to_char(datacriacao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtIniDfe);
                    }
                    else if (Util.clsFunction.IsEqual(varDbaType, "SQLSERVER") || Util.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        // SQL Server types cast the window start to Date.
                        varSqlTemplate += string.Format(" AND datacriacao >= cast('{0:yyyy-MM-dd}' as Date)", varDtIniDfe);
                    }
                    else
                    {
                        // Other database types compare the column to the bare date string.
                        varSqlTemplate += string.Format(" AND datacriacao >= '{0:yyyy-MM-dd}'", varDtIniDfe);
                    }
                    // The non-empty key condition is added only in scan mode; single-document mode
                    // already filters on the key.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "chaveacessonfe");
                }

                // Ascending idmov keeps the last processed row of a page at its highest idmov,
                // which is the value stored as the pointer.
                string varSqlOrder = " idmov ASC ";

                varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Registro Inicial : " + varPointer, "funcGetDFeTableAsync");
                //loop até não achar mais documentos
                bool varExitLoop = false;
                int varStartPosit = 0;
                while (varExitLoop == false)
                {
                    varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableAsync");
                    // The template and pointer stay fixed for the whole loop; only the page offset
                    // changes.
                    string varSql = pclsDatabase.funcGetSqlPage<tmov>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    // The select list is narrowed to the tmov columns only when the generated SQL
                    // contains " * " with spaces on both sides.
                    varSql = varSql.Replace(" * ", " idmov, codfilial, chaveacessonfe, dataextra1, datacriacao, usuariocriacao ");
                    varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableAsync");

                    //Search data on anydatabase
                    varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableAsync");
                    System.Collections.Generic.IEnumerable<tmov> varDocList = await pclsDatabase.funcQueryAsync<tmov>(varSql);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        continue;
                    }
                    // An empty page means the filter has no further rows for this filial.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        continue;
                    }

                    IEnumerable<tmov> varListData = varDocList;
                    varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableAsync");
                    Util.clsReturn varclsReturnProc = await funcGetTableListItemAsync(pclsDatabase, varListData, pclsFilial, pclsDoc);
                    if (varclsReturnProc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnProc);
                        // A processing error stops paging for this filial; pointers saved so far
                        // stay.
                        break;
                    }
                    // E.g. pages of 1000, 1000 and 300 rows read offsets 0, 1000 and 2000, and the
                    // fourth read at 2300 comes back empty and ends the loop.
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
                varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetDFeTableAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each tmov row into an ExtDocModel for funcProcessDocAsync, storing the idmov
        /// pointer every 100 rows and after the page in scan mode.
        /// </summary>
        private async Task<Util.clsReturn> funcGetTableListItemAsync(Data.intDatabase pclsDatabase, System.Collections.Generic.IEnumerable<tmov> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            Util.clsReturn varclsReturnFunc = new Util.clsReturn();
            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (tmov varItem in pDocList)
                {
                    try
                    {
                        varItem.chaveacessonfe = Util.clsFunction.funcClearSpecialCaracter(varItem.chaveacessonfe).Trim();
                        varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetTableListItemAsync");

                        //Check Counter
                        if (varCounter >= 100 && !Util.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            //Set Last DFeTable
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-TMOV", varPointerStr);
                            // The checkpoint stores the previous row's idmov, which has already
                            // been handled; single-document lookups never write the pointer.
                            varCounter = 0;
                        }
                        varCounter += 1;
                        // Set before the key checks, so rows with missing or short keys still move
                        // the pointer past them.
                        varPointerStr = varItem.idmov.ToString();
                        varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chaveacessonfe, "funcGetTableListItemAsync");

                        if (Util.clsFunction.IsEmpty(varItem.chaveacessonfe))
                        {
                            continue;
                        }
                        // Keys shorter than 44 characters, the length of an NF-e access key, are
                        // skipped.
                        if (varItem.chaveacessonfe.Length < 44)
                        {
                            continue;
                        }
                        Connect.ExtDocModel varclsExtDoc = new Connect.ExtDocModel();
                        varclsExtDoc.Chave = varItem.chaveacessonfe;
                        // Both dates are passed as yyyy.MM.dd text; DcNumFisc carries the RM
                        // idmov.
                        varclsExtDoc.DtEntFisc = varItem.dataextra1.ToString("yyyy.MM.dd");
                        varclsExtDoc.DtRegFisc = varItem.datacriacao.ToString("yyyy.MM.dd");
                        varclsExtDoc.UsRegFisc = Util.clsFunction.funcGetValue(varItem.usuariocriacao, "");
                        varclsExtDoc.DcNumFisc = varItem.idmov.ToString();

                        // The requested document, or null in scan mode, is passed through to
                        // funcProcessDocAsync.
                        Util.clsReturn varclsReturnProc = await this.funcProcessDocAsync(pclsFilial, varclsExtDoc, pclsDoc);
                        if (varclsReturnProc.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnProc);
                        }
                    }
                    catch (Exception ex)
                    {
                        string varMesssage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new Util.clsMessage("E", "9999", varMesssage, ex, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        // The first failing row ends the page before the final pointer save, so
                        // the pointer stays at the last checkpoint and later rows are read again
                        // next run.
                        return varclsReturnFunc;
                    }
                }

                //Set Last DFeTable
                if (!Util.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    // After a full page the idmov of its last row is stored, so the next run
                    // resumes after this page.
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-TMOV", varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetTableListItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Doubles single quotes so a value stays one SQL string literal, e.g. AB'C becomes AB''C;
        /// null gives an empty string.
        /// </summary>
        private static string funcSqlText(string pValue)
        {
            return pValue == null ? string.Empty : pValue.Replace("'", "''");
        }

        /// <summary>
        /// Row shape filled by funcQueryAsync; property names match the columns selected from
        /// gfilial.
        /// </summary>
        private class gfilial
        {
            public int codfilial { get; set; }
            public string nomefantasia { get; set; }
            public string cgc { get; set; }
            public string estado { get; set; }
        }

        /// <summary>
        /// Row shape for tmov; properties match the column list written into the paged SQL.
        /// </summary>
        private class tmov
        {
            public long idmov { get; set; }
            public int codfilial { get; set; }
            public string chaveacessonfe { get; set; }
            public DateTime dataextra1 { get; set; }
            public DateTime datacriacao { get; set; }
            public string usuariocriacao { get; set; }
        }

        #endregion Get Data

    }
}
