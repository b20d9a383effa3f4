/*
 * Reads fiscal document keys for entry and exit records from an external accounting database and
 * passes each one, branch by branch, to shared document processing. The parameterless
 * funcExecuteAsync first syncs active companies into local branch records. It then reads the
 * branch list and pages through the entry table (efentradas) and the exit table (efsaidas) for
 * each branch. The overload that takes a document list looks up only the keys it is given.
 * Progress is kept in stored pointers: a company code for the sync, and a date for each branch and
 * table. These are saved every 100 records and again when a batch ends cleanly. The worker methods
 * each return a clsReturn whose messages are merged upward, and once the connection opens it is
 * closed on both the normal and the exception path.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using srv.fiscal.io.Connect;

namespace srv.fiscal.io
{
    /// <summary>
    /// The settings and tracer set in the constructor are read by every method, so one instance
    /// serves one external system configuration.
    /// </summary>
    public class clsDomFiscService : clsAbsConnect, intConnectType
    {
        #region Propriedades

        public const string CONNECTION_NAME = "Thomson Reuters : Domínio Fiscal";
        public const string CONNECTION_ID = "FISC-DOMINIO-FISC";

        #endregion


        #region Construtores

        /// <summary>
        /// _ConType joins SysType and DbaType with " - ", so SysType "A" and DbaType "B" give "A -
        /// B". That label follows "Conexão via " in every trace and error message of this class.
        /// </summary>
        public clsDomFiscService(ExtSyst pclsExtSyst, clsTraceService pclsTracer) : base()
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        #endregion

        #region Métodos
        /// <summary>
        /// This is the document-driven run: instead of date ranges, each listed document is looked
        /// up by its key in the entry table, the exit table, or both. Errors from one document are
        /// merged and do not stop later documents.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // If neither direction is configured there is nothing to query, so the method
                // leaves with an empty result before any connection is created.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    return varclsReturnFunc;
                  /* ******************************************************* */
                 /* Obtenção de conexão com banco                           */
                /* ******************************************************* */ 
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                // The open result replaces the empty return object. On error it is returned at
                // once, with no close call, because nothing was opened.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                  /* ******************************************************* */
                 /* Obtenção das Empresas                                   */
                /* ******************************************************* */ 
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                try
                {
                List<FilialView> varFilialList = new List<FilialView>();

                foreach (var varclsDoc in pDocList)
                {
                    if (varclsFilial == null)
                        varclsFilial = new FilialView();

                    // The branch and its list are fetched only when the document's branch differs
                    // from the last one fetched. For documents with branches X, X, Y, there are
                    // two lookups, and the second X document reuses varFilialList.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await this.funcGetFilialListAsync(varclsFilial);
                    }

                    // Passing the document makes the item methods filter on its key instead of on
                    // the stored date pointer, and keeps that pointer from being saved.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                        varclsReturnFunc.AddRange(await this.funcGetInBoundTableAsync(varclsDatabase, varFilialList, varclsDoc));

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                        varclsReturnFunc.AddRange(await this.funcGetOutBoundTableAsync(varclsDatabase, varFilialList, varclsDoc));
                }


                }
                catch
                {
                    // Closing here before rethrowing keeps the connection from staying open when
                    // processing throws. The close result is discarded on this path, and the outer
                    // catch turns the exception into a message.
                    await varclsDatabase.funcCloseAsync();
                    throw;
                }

                // The connection is closed here on the success path. An exception closes it above
                // before the error is handled.
                clsReturn varclsReturn = await varclsDatabase.funcCloseAsync();
                // The close result is merged, so a failure while closing is reported together with
                // the processing messages.
                varclsReturnFunc.AddRange(varclsReturn);
            }
            catch (System.Exception ex)
            {
                // Any exception, whether from the factory or rethrown after closing, is traced
                // with its stack and recorded as an "E"/"9999" message. The method then returns
                // normally instead of throwing.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
            }
            finally
            {
                // The end trace sits in finally, so it is written on every path, including the
                // early returns above.
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// This is the full incremental run. Because of the new modifier, it hides the inherited
        /// member, so a call made through a base-class reference runs the base version, not this
        /// one. Company sync, branch listing, entry reads and exit reads run in that order on one
        /// open connection.
        /// </summary>
        public new async Task<clsReturn> funcExecuteAsync()
        {
            var varclsReturnFunc = new clsReturn();


            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                  /* ******************************************************* */
                 /* Obtenção de conexão com banco                           */
                /* ******************************************************* */ 
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                clsReturn varclsReturn;
                try
                {
                // The company sync result is merged but not checked. A sync error is reported, yet
                // document reading still goes ahead with whatever branch list is read next.
                varclsReturn =  await  this.funcGetCompaniesAsync(varclsDatabase);
                varclsReturnFunc.AddRange(varclsReturn);

                  /* ******************************************************* */
                 /* Obtenção das Empresas                                   */
                /* ******************************************************* */ 
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // The branch list is read only after the company sync has run, within the same
                // connection.
                List<FilialView> varFilialList = await this.funcGetFilialListAsync();

                  /* ******************************************************* */
                 /* Obtenção das Notas de Entrada                           */
                /* ******************************************************* */ 
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    varclsReturnFunc.AddRange(await this.funcGetInBoundTableAsync(varclsDatabase, varFilialList));

                  /* ******************************************************* */
                 /* Obtenção das Notas de Saida                             */
                /* ******************************************************* */ 
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    varclsReturnFunc.AddRange(await this.funcGetOutBoundTableAsync(varclsDatabase, varFilialList));
                }
                catch
                {
                    await varclsDatabase.funcCloseAsync();
                    throw;
                }

                // A close failure on the success path is merged into the returned messages.
                varclsReturn = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturn);
            }
            catch (System.Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        #region Classes
        /// <summary>
        /// This is the row shape for the entry-table query; its property names mirror the selected
        /// column names one for one.
        /// </summary>
        private class efentradas
        {
            public string chave_nfe_ent { get; set; }
            public DateTime dorig_ent { get; set; }
            public DateTime ddoc_ent { get; set; }
            public string codi_usu { get; set; }
            public string codi_emp { get; set; }
        }
        /// <summary>
        /// This is the row shape for the exit-table query, matching the entry shape except for the
        /// _sai column suffix.
        /// </summary>
        private class efsaidas
        {
            public string chave_nfe_sai { get; set; }
            public DateTime dorig_sai { get; set; }
            public DateTime ddoc_sai { get; set; }
            public string codi_usu { get; set; }
            public string codi_emp { get; set; }
        }
        /// <summary>
        /// This is the row shape for the company query. codi_emp is the external company code that
        /// later becomes the branch's ExtIdent.
        /// </summary>
        private class geempre_vigencia
        {
            public string codi_emp { get; set; }
            public string nome_emp { get; set; }
            public string cgce_emp { get; set; }
            public string iest_emp { get; set; }
            public string apel_emp { get; set; }
            public string stat_emp { get; set; }
            public string esta_emp { get; set; }
        }
        #endregion

        #region Métodos

        /// <summary>
        /// Syncs active external companies into local branch records, starting after the stored
        /// company-code pointer and moving it forward as rows are saved. The first row that fails
        /// stops the sync and returns its error, leaving the pointer at the last checkpoint.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                // The pointer is kept as a string for writing back and as an int for the WHERE
                // clause.
                var varPointerStr = await this.funcGetFilialPointerAsync();
                var varLastPointerCode = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                string varSQL = " SELECT codi_emp, nome_emp, cgce_emp, iest_emp, apel_emp, stat_emp, esta_emp";
                varSQL += " FROM ";
                varSQL += " bethadba.geempre_vigencia";
                // The strict > keeps the company at the pointer from being read again. Ascending
                // order lets the pointer only move forward: with pointer 120, codes 121, 130 and
                // so on are read in that order.
                varSQL += $" WHERE codi_emp > {varLastPointerCode}";
                varSQL += " AND ( stat_emp = 'A' )";
                varSQL += " ORDER BY codi_emp ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSQL, "funcGetCompaniesAsync"); 
                var varDocList = await pclsDatabase.funcQueryAsync<geempre_vigencia>(varSQL);

                // The CNPJ and state registration are cleaned for all rows before the main loop.
                // That way the duplicate count below compares cleaned CNPJs, including those of
                // rows not yet reached.
                foreach (var varItem in varDocList)
                {
                    varItem.cgce_emp = clsFunction.funcClearSpecialCaracter(varItem.cgce_emp).Trim();
                    varItem.iest_emp = clsFunction.funcClearSpecialCaracter(varItem.iest_emp).Trim();
                }

                foreach (geempre_vigencia varItem in varDocList)
                {
                    try
                    {
                        bool varIsNew = false;

                        varItem.codi_emp = clsFunction.funcGetValue(varItem.codi_emp, "").Trim();
                        varItem.nome_emp = clsFunction.funcGetValue(varItem.nome_emp, "").Trim();
                        varItem.cgce_emp = clsFunction.funcGetValue(varItem.cgce_emp, "").Trim();
                        varItem.cgce_emp = clsFunction.funcGetValue(varItem.cgce_emp, "").Trim();
                        varItem.iest_emp = clsFunction.funcGetValue(varItem.iest_emp, "").Trim();
                        varItem.apel_emp = clsFunction.funcGetValue(varItem.apel_emp, "").Trim();
                        varItem.stat_emp = clsFunction.funcGetValue(varItem.stat_emp, "").Trim();
                        varItem.esta_emp = clsFunction.funcGetValue(varItem.esta_emp, "").Trim();

                        // Rows with no CNPJ are skipped before counting, so they neither count
                        // toward a checkpoint nor move the pointer.
                        if (clsFunction.IsEmpty(varItem.cgce_emp))
                            continue;

                        // Rows whose code is "9999" are skipped the same way.
                        if (clsFunction.IsEqual(varItem.codi_emp, "9999"))
                            continue;

                        // This checkpoint fires once per 100 counted rows and writes the code of
                        // the last row saved so far. For example, rows 1 to 100 raise the counter
                        // to 100; row 101 saves the pointer, resets the counter to 0, and then
                        // counts itself as 1.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            await this.funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                          /* ******************************************************* */
                         /* Se Todas as empresas não for marcada então              */
                        /* devo verificar apenas, as empresas configuradas         */
                        /* ******************************************************* */
                        varCounter += 1;
                        // With ForAllCompanies empty, only companies linked to this external
                        // system by CNPJ go on. Others are skipped after being counted, so they
                        // still advance the checkpoint counter but not the pointer.
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            var varclsExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.cgce_emp);
                            if (varclsExtSystFilial == null)
                                continue;
                        }

                          /* ******************************************************* */
                         /* Monto o objeto para gravação                            */
                        /* ******************************************************* */
                        var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.cgce_emp, false);
                        // A branch not yet stored is created, and it needs a state code looked up
                        // from esta_emp. If the state is not found, the company is skipped without
                        // being saved.
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync();
                            var varclsEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.esta_emp);
                            if (varclsEstado == null)
                                continue;

                            varclsFilial.Estado = varclsEstado.Code;
                            varIsNew = true;
                        }
                        else
                            varIsNew = false;

                        varclsFilial.CNPJ = varItem.cgce_emp;

                        // The short name is used when present; otherwise the full company name is
                        // used.
                        if (!clsFunction.IsEmpty(varItem.apel_emp))
                            varclsFilial.Nome = varItem.apel_emp;
                        else
                            varclsFilial.Nome = varItem.nome_emp;

                        varclsFilial.ExtIdent = varItem.codi_emp;

                        // Counts the rows that share this cleaned CNPJ. When more than one does,
                        // for example two rows with the same CNPJ and different state
                        // registrations, the save goes through funcSaveFilialExtByIEAsync with the
                        // state registration. Otherwise it goes through
                        // funcSaveFilialExtByExtSystAsync.
                        var varQuantity = varDocList.LongCount(r => clsFunction.IsEqual(r.cgce_emp, varItem.cgce_emp));
                        if (varQuantity > 1)
                            varclsFilial = await this.funcSaveFilialExtByIEAsync( varclsFilial, varIsNew, varItem.iest_emp);
                        else
                            varclsFilial = await this.funcSaveFilialExtByExtSystAsync(varclsFilial, varIsNew);

                        // The pointer moves only after the save call returns, so skipped rows and
                        // failed rows leave it where it was.
                        varPointerStr = varItem.codi_emp;
                    }
                    catch (System.Exception ex)
                    {
                        // The failing row is serialized to JSON in the message. The HasError check
                        // below then returns at once, skipping the final pointer save, so the next
                        // run resumes from the last checkpoint.
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
                    }

                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // The final save writes the last code saved. With no rows processed, it writes
                // back the value that was read.
                await this.funcSetFilialPointerAsync(varPointerStr);
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageCatch = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageCatch, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Runs the entry read for each branch in list order. An error in one branch is merged and
        /// does not stop the remaining branches. An empty list gives an empty result.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundTableAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                foreach (var varFilialList in pFilialList)
                    varclsReturnFunc.AddRange(await this.funcGetInbOundTableItemAsync(pclsDatabase, varFilialList, pclsDoc));
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageCatch = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageCatch, "funcGetInBoundTableAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Reads the entry table for one branch in pages of up to 1000 rows and hands each page to
        /// funcGetInBoundTableListItemAsync. The date filter comes from the branch's stored
        /// pointer, or the document key is used when a document is given.
        /// </summary>
        private async Task<clsReturn> funcGetInbOundTableItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // The pointer key is the branch CNPJ plus "-EFENTRADAS", which keeps it separate
                // from the exit pointer of the same branch.
                var varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-EFENTRADAS"); ;

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetInbOundTableItemAsync");

                  /* ---------------------------------------------- */
                 /* Configuração do SQL de Busca                   */
                /* ---------------------------------------------- */
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetInbOundTableItemAsync");
                // With no stored pointer, the read starts 90 days before now; otherwise it starts
                // at the pointer date.
                DateTime varMinDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr))
                    varMinDate = clsFunction.funcGetDate(varPointerStr);

                // ##PAGE## is replaced on each pass. TOP 1000 START AT n reads up to 1000 rows
                // beginning at the 1-based row n of the ordered result.
                string varSqlTemplate = " SELECT TOP 1000 START AT ##PAGE## chave_nfe_ent, ";
                varSqlTemplate += " dorig_ent, ddoc_ent, codi_usu, codi_emp FROM ";
                varSqlTemplate += " bethadba.efentradas WHERE ";
                // ExtIdent holds the codi_emp that the company sync stored for this branch, and it
                // is placed in the query unquoted.
                varSqlTemplate += " codi_emp = " + pclsFilial.ExtIdent + " ";

                if (pclsDoc != null)
                {
                    // For a single document, the key filter replaces both the date filter and the
                    // not-empty filter; single quotes in the key are doubled.
                    varSqlTemplate += " AND chave_nfe_ent = '" + pclsDoc.Chave?.Replace("'", "''") + "' ";
                }
                else
                {
                    // The date clause is written per database dialect. Because it uses >=,
                    // documents on the pointer date are read again on the next run, since the
                    // pointer keeps only the day.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        varSqlTemplate += String.Format(" AND to_char(dorig_ent, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varMinDate);
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        varSqlTemplate += String.Format(" AND dorig_ent >= cast('{0:yyyy-MM-dd}' as Date)", varMinDate);
                    else
                        varSqlTemplate += String.Format(" AND dorig_ent >= '{0:yyyy-MM-dd}'", varMinDate);

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "chave_nfe_ent");
                }

                // Ordering by dorig_ent makes the date recorded by the list method the latest date
                // processed so far.
                varSqlTemplate += " ORDER BY dorig_ent ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetInbOundTableItemAsync");

                  /* ---------------------------------------------- */
                 /* Execução da Consulta                           */
                /* ---------------------------------------------- */
                  
                bool varExitLoop = false;
                // Paging advances by the rows returned. For pages of 1000 and 250 rows, the
                // queries start at 1, 1001 and 1251; the third returns nothing and ends the loop.
                int varStartPosit = 1;
                while (!varExitLoop)
                {
                    var varSQL = varSqlTemplate.Replace("##PAGE##", varStartPosit.ToString());

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSQL, "funcGetInbOundTableItemAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetInbOundTableItemAsync");
                    var varDocList = await pclsDatabase.funcQueryAsync<efentradas>(varSQL);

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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetInbOundTableItemAsync");
                    clsReturn varReturn = await funcGetInBoundTableListItemAsync(varDocList, pclsFilial, pclsDoc);
                    // An error in a page stops paging for this branch, so later pages are not
                    // read.
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMensagerro = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMensagerro, "funcGetInbOundTableItemAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Turns each entry row into an ExtDocModel and passes it to funcProcessDocAsync. It saves
        /// the branch's entry date pointer at checkpoints and at the end, but only when no single
        /// document was requested.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundTableListItemAsync(IEnumerable<efentradas> pDocList, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = String.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetInBoundTableListItemAsync");

                        // Checkpoints are skipped for single-document lookups, so looking up a key
                        // never moves the date pointer.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-EFENTRADAS", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter += 1;

                        // The pointer is set before the key checks, so rows skipped for a missing
                        // or short key still move it. Only the day is kept.
                        varPointerStr = varItem.dorig_ent.ToString("yyyy-MM-dd");
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chave_nfe_ent, "funcGetInBoundTableListItemAsync");

                        if (clsFunction.IsEmpty(varItem.chave_nfe_ent))
                            continue;

                        // Keys shorter than 44 characters are skipped; 44 is the length of an NF-e
                        // access key.
                        if (varItem.chave_nfe_ent.Length < 44)
                            continue;

                        // The entry date comes from ddoc_ent and the registration date from
                        // dorig_ent, both as "yyyy.MM.dd". This differs from the pointer's
                        // "yyyy-MM-dd".
                        ExtDocModel varExtDoc = new ExtDocModel()
                        {
                            Chave = varItem.chave_nfe_ent,
                            DtEntFisc = varItem.ddoc_ent.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dorig_ent.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.codi_usu,
                            DcNumFisc = String.Empty
                        };

                        // The requested document, or null, is passed along so processing can tell
                        // a key lookup from an incremental read.
                        clsReturn varclsReturn = await funcProcessDocAsync(pclsFilial, varExtDoc, pclsDoc);
                        if (varclsReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturn);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
                    }

                    // The first error ends the batch and skips the final pointer save, so only
                    // earlier checkpoints remain.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-EFENTRADAS", varPointerStr);
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }


            if (varclsReturnFunc.HasError)
            {
                var varMessageCatch = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageCatch, "funcGetInBoundTableListItemAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Runs the exit read for each branch in list order, merging errors without stopping the
        /// remaining branches.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                foreach (var varFilialList in pFilialList)
                    varclsReturnFunc.AddRange(await this.funcGetOutBoundTableItemAsync(pclsDatabase, varFilialList, pclsDoc));
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageCatch = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageCatch, "funcGetOutBoundTableAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Reads the exit table for one branch with the same paging, dialect date clause and
        /// single-document filter as the entry read. It uses the pointer key CNPJ plus "-EFSAIDAS"
        /// and the _sai columns.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                var varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-EFSAIDAS"); ;

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida", "funcGetOutBoundTableItemAsync");

                  /* ---------------------------------------------- */
                 /* Configuração do SQL de Busca                   */
                /* ---------------------------------------------- */
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetOutBoundTableItemAsync");
                // With no stored pointer, the read starts 90 days before now; otherwise it starts
                // at the pointer date.
                DateTime varMinDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr))
                    varMinDate = clsFunction.funcGetDate(varPointerStr);

                string varSqlTemplate = " SELECT TOP 1000 START AT ##PAGE## chave_nfe_sai, ";
                varSqlTemplate += " dorig_sai, ddoc_sai, codi_usu, codi_emp FROM ";
                varSqlTemplate += " bethadba.efsaidas WHERE ";
                varSqlTemplate += " codi_emp = " + pclsFilial.ExtIdent + " ";

                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND chave_nfe_sai = '" + pclsDoc.Chave?.Replace("'", "''") + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        varSqlTemplate += String.Format(" AND to_char(dorig_sai, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varMinDate);
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        varSqlTemplate += String.Format(" AND dorig_sai >= cast('{0:yyyy-MM-dd}' as Date)", varMinDate);
                    else
                        varSqlTemplate += String.Format(" AND dorig_sai >= '{0:yyyy-MM-dd}'", varMinDate);

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "chave_nfe_sai");
                }

          
                varSqlTemplate += " ORDER BY dorig_sai ASC ";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetOutBoundTableItemAsync");

                  /* ---------------------------------------------- */
                 /* Execução da Consulta                           */
                /* ---------------------------------------------- */
                bool varExitLoop = false;
                // The start position moves by the rows returned until a page comes back null or
                // empty, or a page reports an error.
                int varStartPosit = 1;
                while (!varExitLoop)
                {
                    var varSQL = varSqlTemplate.Replace("##PAGE##", varStartPosit.ToString());
                    
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSQL, "funcGetOutBoundTableItemAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetOutBoundTableItemAsync");
                    var varDocList = await pclsDatabase.funcQueryAsync<efsaidas>(varSQL);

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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetOutBoundTableItemAsync");
                    clsReturn varReturn = await funcGetOutBoundTableListItemAsync(varDocList, pclsFilial, pclsDoc);
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMensagerro = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMensagerro, "funcGetOutBoundTableItemAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Turns each exit row into an ExtDocModel and passes it on, with the same checkpoint, skip
        /// and stop rules as the entry list method.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableListItemAsync(IEnumerable<efsaidas> pDocList, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = String.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundTableListItemAsync");

                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-EFSAIDAS", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter += 1;

                        // The pointer is taken from dorig_sai before the key checks, so skipped
                        // rows still move it.
                        varPointerStr = varItem.dorig_sai.ToString("yyyy-MM-dd");
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chave_nfe_sai, "funcGetOutBoundTableListItemAsync");

                        if (clsFunction.IsEmpty(varItem.chave_nfe_sai))
                            continue;

                        if (varItem.chave_nfe_sai.Length < 44)
                            continue;

                        // Unlike the entry mapping, the issue date is also set here, and both it
                        // and the entry date come from ddoc_sai.
                        ExtDocModel varExtDoc = new ExtDocModel()
                        {
                            Chave = varItem.chave_nfe_sai,
                            DtEmi = varItem.ddoc_sai.ToString("yyyy.MM.dd"),
                            DtEntFisc = varItem.ddoc_sai.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dorig_sai.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.codi_usu,
                            DcNumFisc = String.Empty
                        };

                        clsReturn varclsReturn = await funcProcessDocAsync(pclsFilial, varExtDoc, pclsDoc);
                        if (varclsReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturn);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
                    }

                    // The first error returns here and skips the final save below.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // The final pointer save is skipped when the batch was a single-document lookup or
                // when no row was seen.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-EFSAIDAS", varPointerStr);
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }


            if (varclsReturnFunc.HasError)
            {
                var varMessageCatch = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageCatch, "funcGetOutBoundTableListItemAsync");
            }

            return varclsReturnFunc;
        }


        #endregion

        #endregion
    }
}
