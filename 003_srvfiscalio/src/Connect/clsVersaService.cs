/*
 * Pulls document keys out of an external database and passes each one to funcProcessDocAsync. It
 * works either for a given list of documents or incrementally by date. Each funcExecuteAsync
 * overload opens the database through clsDbaFactory and resolves a list of FilialView records. It
 * then runs, for each filial, the inbound readers on the compras and conhecimento_ctrc tables and
 * the outbound reader on the notaf table, and closes the connection. The parameterless overload
 * first syncs the empresa table into filial records, using a saved numeric pointer. Incremental
 * reads keep a date pointer per filial and table, saved every 100 rows and at the end of each
 * page, and start 90 days back when no pointer exists; results travel upward as merged clsReturn
 * objects.
 */
using data.fiscal.io;
using util.fiscal.io;
using NLog;
using srv.fiscal.io.Connect.ModelsOfService.VersaModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace srv.fiscal.io.Connect
{
    /// <summary>
    /// Holds the ExtSyst configuration and tracer given to the constructor. Every table is read
    /// under the name TableSufixName followed by a lowercase model name.
    /// </summary>
    public class clsVersaService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "Versa : Versatil";
        public const string CONNECTION_ID = "PROC-VERSA-VERSATIL";

        /// <summary>
        /// Returns true. The queries below always put varclsExtSyst.TableSufixName in front of the
        /// table name, so a prefix P gives the table P + 'empresa'.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Both arguments are stored before _ConType is built, because the label reads SysType and
        /// DbaType from the stored ExtSyst. A null pclsExtSyst throws a NullReferenceException
        /// here.
        /// </summary>
        public clsVersaService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;

            // Builds the label used in every trace line and error message. For example, SysType
            // 'A' and DbaType 'B' give 'A - B'.
            this._ConType = this.varclsExtSyst.SysType + " - " + this.varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Processes a given list of documents. Each Document's Chave narrows every query to that
        /// one key. The saved date pointers are read but do not filter these queries, and they are
        /// never written back.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            // Holds the filial of the previous document, so the filial lookups below run again
            // only when a document's Filial differs from it.
            FilialView varclsFilial = new FilialView();

            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Inicio --------------------------------------------------- ");

                // When neither inbound nor outbound document types are configured there is nothing
                // to read. The empty result returns before any database is opened, and the finally
                // block still writes the end trace.
                if (util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn) && util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Conectando no Banco de Dados ");

                // clsDbaFactory picks the intDatabase implementation from varclsExtSyst. The open
                // result replaces the empty result, so its messages become the base that later
                // AddRange calls append to.
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                // If opening failed, that result is returned as it is and no document is read.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Obtem a Lista de Empresas para processamento");

                var varFilialList = new List<FilialView>();
                // Documents are handled in input order. When consecutive documents share a Filial,
                // the two lookups below are not repeated for them.
                foreach (Document varclsDoc in pDocList)
                {
                    // If the previous lookup produced null, a fresh FilialView is put back so the
                    // CNPJ comparison below reads a real object.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // Example: for documents with Filial X, X, Y, the lookups run for the first
                    // and third documents only. The second document reuses the varFilialList built
                    // for the first.
                    if (!util.fiscal.io.clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial);
                        // The list built from the filial just found is the set of filials that the
                        // readers below search for this document's key.
                        varFilialList = await this.funcGetFilialListAsync(varclsFilial);
                    }

                    // The document is passed on, so the inbound SQL matches its Chave instead of a
                    // date range.
                    if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await this.funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    // The outbound reader gets the same document, so a single key is looked up in
                    // notaf as well as in the inbound tables.
                    if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await this.funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                // Close results are appended rather than assigned, so messages from reading stay
                // in the returned result.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception varErr)
            {
                // Any exception that escapes the steps above is traced with its stack and turned
                // into an error message with code 9999. The caller therefore receives a result
                // instead of an exception.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varErr.Message + " - " + varErr.StackTrace);

                var varMessage = "Erro na Integração via  " + this._ConType + " " + varErr.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, varErr, ""));
            }
            finally
            {
                // This also runs after the early returns, so every start trace has a matching end
                // trace.
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs with no document list: it syncs companies, then reads each configured document type
        /// from each filial's saved date pointer onward. Unlike the other overload, it opens the
        /// database even when DFeDocIn and DFeDocOut are both empty.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync()
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Inicio --------------------------------------------------- ");

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Conectando no Banco de Dados ");

                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // The company sync runs first, so filial records it inserts or updates are already
                // saved when funcGetFilialListAsync is called.
                varclsReturnFunc.AddRange(await this.funcGetCompaniesAsync(varclsDatabase));

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Obtem a Lista de Empresas para processamento");
                // Null is passed here in place of a filial. The null Document passed to the
                // readers below switches them to date-pointer mode.
                var varFilialList = await this.funcGetFilialListAsync(null);

                if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn)) { varclsReturnFunc.AddRange(await this.funcGetInBoundAsync(varclsDatabase, varFilialList, null)); }
                if (!util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut)) { varclsReturnFunc.AddRange(await this.funcGetOutBoundAsync(varclsDatabase, varFilialList, null)); }

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception varErr)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varErr.Message + " - " + varErr.StackTrace);

                var varMessage = "Erro na Integração via  " + this._ConType + " " + varErr.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, varErr, ""));
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies rows of the external empresa table into filial records. It reads only rows whose
        /// codempresa is above a saved numeric pointer and moves that pointer forward as rows are
        /// saved.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                int varCounter = 0;
                var varPointerStr = await this.funcGetFilialPointerAsync();
                // Example: a stored pointer '250' becomes 250, and the query then reads codempresa
                // 251 onward. The string form is kept separately because it is the value that gets
                // saved back.
                var varPointerInt = util.fiscal.io.clsFunction.funcConvStrToInt(varPointerStr);

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Procurando empresas cadastradas");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Ponteiro inicial : " + varPointerStr);

                // Example: a TableSufixName of P reads the table P + 'empresa'.
                var varTableName = this.varclsExtSyst.TableSufixName + nameof(empresa).ToLower();

                var varSqlStr = "SELECT codempresa, nomempresa, codestado, cgc, inscrestadual";
                varSqlStr += " FROM " + varTableName;
                varSqlStr += string.Format(" WHERE codempresa > {0}", varPointerInt);
                // Ascending order lets the last saved codempresa stand for every row read before
                // it.
                varSqlStr += " ORDER BY codempresa ASC";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStr);

                var varDocList = await pclsDatabase.funcQueryAsync<empresa>(varSqlStr);
                foreach (var varItem in varDocList)
                {
                    try
                    {
                        bool varInsertFilial = false;

                        varItem.nomempresa = util.fiscal.io.clsFunction.funcGetValue(varItem.nomempresa, "").Trim();
                        varItem.cgc = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varItem.cgc);

                        // A row whose cgc is empty after special characters are removed is skipped
                        // before the counter moves, and the pointer does not advance for it.
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.cgc))
                        {
                            continue;
                        }

                        // Checkpoint: once 100 rows have been counted, the pointer of the last
                        // saved row is stored and the counter restarts. The check runs before the
                        // increment, so the save happens while handling the 101st counted row. The
                        // empty check keeps a blank pointer from being written at this point.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr))
                        {
                            await this.funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        // When ForAllCompanies is empty, only companies with a record for this
                        // ExtSyst ID and cgc in _clsDataExtSystFilial are synced. The others are
                        // skipped after being counted and leave the pointer where it was, although
                        // a later synced row moves it past them.
                        if (util.fiscal.io.clsFunction.IsEmpty(this.varclsExtSyst.ForAllCompanies))
                        {
                            var varFilialExt = await this._clsDataExtSystFilial.funcGetItemByKeyAsync(this.varclsExtSyst.ID, varItem.cgc);
                            if (varFilialExt == null)
                            {
                                continue;
                            }
                        }

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Get Cidade Information");

                        // A filial found by cgc is updated. Otherwise a new one is created with
                        // Estado taken from codestado, and varInsertFilial tells the save step
                        // which of the two cases applies.
                        var varclsFilial = await this._clsDataFilial.funcGetItemByKeyAsync(varItem.cgc);
                        if (varclsFilial == null)
                        {
                            varclsFilial = await this._clsDataFilial.funcNewFilialAsync(null);
                            varclsFilial.Estado = varItem.codestado.ToString();
                            varInsertFilial = true;
                        }
                        else
                        {
                            varInsertFilial = false;
                        }

                        // These three fields are overwritten on both new and existing filials, so
                        // the external cgc, name and codempresa replace whatever was stored.
                        varclsFilial.CNPJ = varItem.cgc;
                        varclsFilial.Nome = varItem.nomempresa;
                        varclsFilial.ExtIdent = varItem.codempresa.ToString();

                        // The pointer moves to this codempresa only after the save returns, so a
                        // row that throws is read again on the next run.
                        varclsFilial = await this.funcSaveFilialExtByExtSystAsync(varclsFilial, varInsertFilial);
                        varPointerStr = varItem.codempresa.ToString();
                    }
                    catch (Exception varErr)
                    {
                        // The failing row is serialized to JSON into the message, and the
                        // exception is rethrown. The outer catch then ends the loop and skips the
                        // final pointer save, so the pointer stays at the last checkpoint.
                        var varMessage = "Erro " + varErr.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, varErr, ""));
                        throw;
                    }
                }

                // The final save stores the last synced codempresa. When no row was saved, it
                // writes back the starting value.
                await this.funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the compras reader and then the conhecimento_ctrc reader for each filial in order.
        /// Both readers catch their own exceptions, so an error in one filial is appended and the
        /// next filial still runs.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                foreach (var varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await this.funcGetNFeTableInAsync(pclsDatabase, varclsItem, pclsDoc));
                    varclsReturnFunc.AddRange(await this.funcGetCTeTableInAsync(pclsDatabase, varclsItem, pclsDoc));
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads rows of the compras table for one filial, one page of 1000 rows at a time, and
        /// hands each page to funcGetTableListNFeInItemAsync.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetNFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();

                // The date pointer is kept per filial and table under the key CNPJ + '-COMPRAS'.
                // It is read in single-document mode too, but the filter below ignores it there.
                var varDtPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-COMPRAS");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Procurando de documentos de entrada");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL");

                // Without a saved pointer, the scan starts 90 days before now. With a saved
                // pointer, it starts at the date funcGetDate returns for it.
                var varDtGatilho = DateTime.Now.AddDays(-90);
                if (!util.fiscal.io.clsFunction.IsEmpty(varDtPointerStr))
                {
                    varDtGatilho = util.fiscal.io.clsFunction.funcGetDate(varDtPointerStr);
                }

                // ExtIdent holds the codempresa copied in by the company sync, and it is
                // concatenated into the SQL as it is.
                var varSqlTemplate = " codempresa = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // Single-document mode matches only the given key, with any single quote
                    // doubled so the key stays inside the SQL literal. The date condition and
                    // funcGetSqlNotEmpty are left out.
                    varSqlTemplate += " AND dscnfe_chave = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {
                    // The date condition depends on the database type. ORACLE compares text from
                    // to_char, which orders correctly because yyyy-MM-dd sorts like the date.
                    // SQLSERVER and SQLSRVLOC cast the literal to Date, and any other type gets a
                    // plain quoted literal.
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(datconfirmacao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtGatilho);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") || util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND datconfirmacao >= cast('{0:yyyy-MM-dd}' as Date)", varDtGatilho);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datconfirmacao >= '{0:yyyy-MM-dd}'", varDtGatilho);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "dscnfe_chave");
                }

                // Ascending datconfirmacao makes the last row's date the highest one read, and
                // that date is what the item pass saves. The >= filter then reads that last day
                // again on the next run.
                var varSqlOrder = " datconfirmacao ASC ";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Registro Inicial : " + varDtPointerStr);

                var varExitLoop = false;
                // This is the offset into a query that never changes during the loop. It grows by
                // each page's row count, for example 0, 1000, 2000, until a page comes back null
                // or empty.
                var varStartPosit = 0;
                var varTableName = this.varclsExtSyst.TableSufixName + nameof(compras).ToLower();
                while (!varExitLoop)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate);

                    // The paged statement is requested with '*' as its column list, and the
                    // Replace then swaps ' * ' for the five columns used below. If the generated
                    // text has no ' * ' with spaces around it, Replace leaves the statement
                    // unchanged.
                    var varSqlStr = pclsDatabase.funcGetSqlPage<compras>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varSqlStr = varSqlStr.Replace(" * ", " dscnfe_chave, codempresa, datpedido, codusuario, datconfirmacao ");

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStr);
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Get Documents from Database");
                    var varDocList = await pclsDatabase.funcQueryAsync<compras>(varSqlStr);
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

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process Document List");

                    // When the page result reports an error, paging stops for this filial and
                    // later pages are not read in this run.
                    var varTableReturn = await this.funcGetTableListNFeInItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varTableReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varTableReturn);
                        break;
                    }

                    // The template is fixed before the loop, so saving the pointer between pages
                    // does not shift the offset.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each compras row into an ExtDocModel and passes it to funcProcessDocAsync. It
        /// saves the date pointer as it goes, but only when no single document was requested.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetTableListNFeInItemAsync(intDatabase pclsDatabase, IEnumerable<compras> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;
                foreach (var varItem in pDocList)
                {
                    try
                    {
                        // The pointer takes this row's date before any check, so rows skipped
                        // below still move the pointer forward.
                        varPointerStr = varItem.datconfirmacao.ToString("yyyy-MM-dd");
                        varItem.dscnfe_chave = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varItem.dscnfe_chave).Trim();

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Check Record Pointer Pointer");
                        // Checkpoint every 100 rows in incremental mode. The counter reaches 100
                        // after the 100th row, so the save happens on the 101st row with that
                        // row's own date, and the counter then ends at 1. Within one page of 1000,
                        // saves fall on rows 101, 201 and so on. The counter is local, so it
                        // restarts with every page.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-COMPRAS", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process DocKey " + varItem.dscnfe_chave);
                        // The key was cleaned and trimmed above. Rows whose key is empty or
                        // shorter than 44 characters are skipped, and longer keys are passed on
                        // unchanged.
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.dscnfe_chave))
                        {
                            continue;
                        }

                        if (varItem.dscnfe_chave.Length < 44)
                        {
                            continue;
                        }

                        // Each remaining row costs one usuario query. A row whose codusuario has
                        // no usuario record is skipped without producing a message.
                        var varUsuario = await this.funcGetUsuarioAsync(pclsDatabase, varItem.codusuario);
                        if (varUsuario == null)
                        {
                            continue;
                        }

                        // Model dates use dots (yyyy.MM.dd) while the pointer uses dashes.
                        // DtEntFisc comes from datconfirmacao and DtRegFisc from datpedido.
                        var varclsExtDocModel = new ExtDocModel
                        {
                            Chave = varItem.dscnfe_chave,
                            DtEntFisc = varItem.datconfirmacao.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.datpedido.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUsuario.nomusuario,
                            DcNumFisc = string.Empty
                        };

                        var varFuncReturn = await this.funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);
                        // Errors from processing one document are collected, and the loop
                        // continues with the next row.
                        if (varFuncReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varFuncReturn);
                        }
                    }
                    catch (Exception varErr)
                    {
                        // The row is recorded as JSON and the exception is rethrown to the outer
                        // catch. That ends this page without the final pointer save, and the
                        // caller stops paging if the result reports an error.
                        var varMessage = "Erro " + varErr.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, varErr, ""));
                        throw;
                    }
                }

                // The end-of-page save stores the date of the last row read, skipped or not, so
                // the next run starts on that date.
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-COMPRAS", varPointerStr);
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Uses the same paging and pointer scheme as the compras reader. Here it reads
        /// conhecimento_ctrc, with datctrc as the date column and CNPJ + '-CONHECIMENTO_CTRC' as
        /// the pointer key.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetCTeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();

                var varDtPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-CONHECIMENTO_CTRC");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Procurando de documentos de cte's");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL");

                var varDtGatilho = DateTime.Now.AddDays(-90);
                if (!util.fiscal.io.clsFunction.IsEmpty(varDtPointerStr))
                {
                    varDtGatilho = util.fiscal.io.clsFunction.funcGetDate(varDtPointerStr);
                }

                var varSqlTemplate = " codempresa = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // Single-document mode matches the same dscnfe_chave column as the other
                    // readers, so one Document is searched for in compras, conhecimento_ctrc and
                    // notaf alike.
                    varSqlTemplate += " AND dscnfe_chave = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(datctrc, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtGatilho);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") || util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND datctrc >= cast('{0:yyyy-MM-dd}' as Date)", varDtGatilho);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datctrc >= '{0:yyyy-MM-dd}'", varDtGatilho);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "dscnfe_chave");
                }

                // Ordering by datctrc keeps the saved pointer equal to the highest date read on
                // the page.
                var varSqlOrder = " datctrc ASC ";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Registro Inicial : " + varDtPointerStr);

                var varExitLoop = false;
                var varStartPosit = 0;
                var varTableName = this.varclsExtSyst.TableSufixName + nameof(conhecimento_ctrc).ToLower();
                while (!varExitLoop)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate);

                    var varSqlStr = pclsDatabase.funcGetSqlPage<conhecimento_ctrc>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    // Only four columns are read here. With no codusuario among them, these rows
                    // need no usuario lookup.
                    varSqlStr = varSqlStr.Replace(" * ", " dscnfe_chave, codempresa, datctrc, datrecebimento ");

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStr);
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Get Documents from Database");
                    var varDocList = await pclsDatabase.funcQueryAsync<conhecimento_ctrc>(varSqlStr);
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

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process Document List");

                    var varTableReturn = await this.funcGetTableListCTeInItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varTableReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varTableReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Item pass for conhecimento_ctrc rows. It differs from the compras pass only in its date
        /// columns and in having no usuario check.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetTableListCTeInItemAsync(intDatabase pclsDatabase, IEnumerable<conhecimento_ctrc> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;
                foreach (var varItem in pDocList)
                {
                    try
                    {
                        // datctrc drives both the pointer and DtEntFisc, and it is the same column
                        // the query filters and sorts on.
                        varPointerStr = varItem.datctrc.ToString("yyyy-MM-dd");
                        varItem.dscnfe_chave = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varItem.dscnfe_chave).Trim();

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Check Record Pointer Pointer");
                        // The checkpoint works as in the compras pass, saving under the key
                        // '-CONHECIMENTO_CTRC' on the 101st row, then the 201st, and so on.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-CONHECIMENTO_CTRC", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process DocKey " + varItem.dscnfe_chave);
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.dscnfe_chave))
                        {
                            continue;
                        }

                        if (varItem.dscnfe_chave.Length < 44)
                        {
                            continue;
                        }

                        // UsRegFisc stays empty and DtRegFisc comes from datrecebimento.
                        var varclsExtDocModel = new ExtDocModel
                        {
                            Chave = varItem.dscnfe_chave,
                            DtEntFisc = varItem.datctrc.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.datrecebimento.ToString("yyyy.MM.dd"),
                            UsRegFisc = string.Empty,
                            DcNumFisc = string.Empty
                        };

                        var varFuncReturn = await this.funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);
                        if (varFuncReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varFuncReturn);
                        }
                    }
                    catch (Exception varErr)
                    {
                        var varMessage = "Erro " + varErr.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, varErr, ""));
                        throw;
                    }
                }

                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    // Skipped in single-document mode, so a lookup by key never moves this table's
                    // pointer.
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-CONHECIMENTO_CTRC", varPointerStr);
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the notaf reader for each filial in turn. Each call catches its own exceptions, so
        /// one failing filial does not stop the rest.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                foreach (var varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await this.funcGetDFeTableOutAsync(pclsDatabase, varclsItem, pclsDoc));
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads notaf rows by datnota under the pointer key CNPJ + '-NOTAF'. It uses the same
        /// 1000-row paging and 90-day default as the inbound readers.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();

                var varDtPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-NOTAF");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Procurando de documentos de saída");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL");

                var varDtGatilho = DateTime.Now.AddDays(-90);
                if (!util.fiscal.io.clsFunction.IsEmpty(varDtPointerStr))
                {
                    varDtGatilho = util.fiscal.io.clsFunction.funcGetDate(varDtPointerStr);
                }

                var varSqlTemplate = " codempresa = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND dscnfe_chave = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {
                    if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(datnota, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtGatilho);
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSERVER") || util.fiscal.io.clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND datnota >= cast('{0:yyyy-MM-dd}' as Date)", varDtGatilho);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datnota >= '{0:yyyy-MM-dd}'", varDtGatilho);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "dscnfe_chave");
                }

                var varSqlOrder = " datnota ASC ";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Registro Inicial : " + varDtPointerStr);

                var varExitLoop = false;
                var varStartPosit = 0;
                var varTableName = this.varclsExtSyst.TableSufixName + nameof(notaf).ToLower();
                while (!varExitLoop)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate);

                    var varSqlStr = pclsDatabase.funcGetSqlPage<notaf>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    // Five columns are selected, including datconfirmacao and codusuario, which
                    // the item pass needs for the model and the user lookup.
                    varSqlStr = varSqlStr.Replace(" * ", " dscnfe_chave, codempresa, datnota, datconfirmacao, codusuario ");

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStr);
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Get Documents from Database");
                    var varDocList = await pclsDatabase.funcQueryAsync<notaf>(varSqlStr);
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

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process Document List");

                    var varTableReturn = await this.funcGetTableListOutItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varTableReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varTableReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            // Unlike the inbound readers, this one traces the collected messages at error level
            // before returning, so outbound failures also reach the log.
            if (varclsReturnFunc.HasError)
            {
                var varErrMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + varErrMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Item pass for notaf rows. It follows the same checkpoint, key-length and usuario rules
        /// as the compras pass.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetTableListOutItemAsync(intDatabase pclsDatabase, IEnumerable<notaf> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;
                foreach (var varItem in pDocList)
                {
                    try
                    {
                        // The pointer here is taken from the invoice date, matching the query filter.
                        varPointerStr = varItem.datnota.ToString("yyyy-MM-dd");
                        varItem.dscnfe_chave = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varItem.dscnfe_chave).Trim();

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Check Record Pointer Pointer");
                        // The save goes under '-NOTAF' only in incremental mode, so a
                        // single-document run leaves the outbound pointer untouched.
                        if (varCounter >= 100 && !util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-NOTAF", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Process DocKey " + varItem.dscnfe_chave);
                        if (util.fiscal.io.clsFunction.IsEmpty(varItem.dscnfe_chave))
                        {
                            continue;
                        }

                        if (varItem.dscnfe_chave.Length < 44)
                        {
                            continue;
                        }

                        var varUsuario = await this.funcGetUsuarioAsync(pclsDatabase, varItem.codusuario);
                        if (varUsuario == null)
                        {
                            continue;
                        }

                        // Date roles are the reverse of the compras pass: DtEntFisc comes from
                        // datconfirmacao and DtRegFisc from datnota.
                        var varclsExtDocModel = new ExtDocModel
                        {
                            Chave = varItem.dscnfe_chave,
                            DtEntFisc = varItem.datconfirmacao.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.datnota.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUsuario.nomusuario,
                            DcNumFisc = string.Empty
                        };

                        var varFuncReturn = await this.funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);
                        if (varFuncReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varFuncReturn);
                        }
                    }
                    catch (Exception varErr)
                    {
                        var varMessage = "Erro " + varErr.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, varErr, ""));
                        throw;
                    }
                }

                // Stores the last datnota read, so the next incremental run starts on that day and
                // reads it again because of the >= filter.
                if (!util.fiscal.io.clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-NOTAF", varPointerStr);
                }
            }
            catch (Exception varErr)
            {
                varclsReturnFunc.AddException(varErr);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Loads one usuario row by its numeric codusuario and returns null when the query returns
        /// null or no row. It has no catch of its own, so a database exception reaches the calling
        /// row's catch, which rethrows it.
        /// </summary>
        private async Task<usuario> funcGetUsuarioAsync(intDatabase pclsDatabase, int pCodUser)
        {
            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL");

            usuario varclsReturnFunc = null;

            var varTableName = this.varclsExtSyst.TableSufixName + nameof(usuario).ToLower();

            var varSqlStrItem = " SELECT codusuario, nomusuario ";
            varSqlStrItem += " FROM " + varTableName + " WHERE ";
            // pCodUser is an int, so the condition reads, for example, ' codusuario = 42 '.
            varSqlStrItem += string.Format(" codusuario = {0} ", pCodUser);

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStrItem);
            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + this._ConType, "--> Get Usuário from Database");

            var varDocList = await pclsDatabase.funcQueryAsync<usuario>(varSqlStrItem);
            if (varDocList == null)
            {
                return varclsReturnFunc;
            }

            // If several rows share the code, the first one is used. An empty result gives null,
            // which makes the caller skip the row.
            varclsReturnFunc = varDocList.FirstOrDefault();

            return varclsReturnFunc;
        }
    }
}
