/*
 * Reads branch registrations and inbound and outbound fiscal entries from an external accounting
 * database, and passes each usable document key on for processing. Either public entry point opens
 * a database through clsDbaFactory and walks a branch list. For each branch it pages through the
 * entry and exit tables when the external system has DFeDocIn or DFeDocOut set, then closes the
 * connection. The parameterless run first upserts branches from the estab table and works from
 * date watermarks stored per branch and table. The document-list run looks up each given key
 * directly and leaves those watermarks unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;
using srv.fiscal.io.Connect.ModelsOfService.QuestorModels;
using Newtonsoft.Json;

namespace srv.fiscal.io.Connect
{
    public class clsQuestorService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "Questor : Questor";
        public const string CONNECTION_ID = "Questor";
        /// <summary>
        /// Each table name is also the second half of a watermark key: branch CNPJ, then "-", then
        /// this name.
        /// </summary>
        private const string TABLE_IN = "LCTOFISENT";
        private const string TABLE_OUT = "LCTOFISSAI";

        public bool funcHasInOutSync()
        {
            return true;
        }

        /// <summary>
        /// _ConType is SysType and DbaType joined by " - ", and it prefixes every trace line this
        /// class writes.
        /// </summary>
        public clsQuestorService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Document-driven run: for each supplied document it queries only the rows that carry that
        /// document's key, within the branches of the document's Filial. The branch lookup is
        /// reused while consecutive documents share a Filial, so a list grouped by branch costs one
        /// lookup per group.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // Starts as an empty view so the CNPJ comparison in the loop has an object to read on
            // the first pass.
            FilialView varclsFilial = new FilialView();

            try
            {

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                var varclsFac = new clsDbaFactory();

                // The factory is handed varclsExtSyst and returns the intDatabase that every later
                // query, page builder and close call goes through.
                intDatabase varclsDatabase = await varclsFac.funcGetClassAsync(varclsExtSyst);

                // The open result becomes the running return value. On error it is returned as is:
                // the close below is skipped, and the finally block still logs the end marker.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                var varFilialList = new List<FilialView>();

                foreach (var varclsDoc in pDocList)
                {
                    // If the previous lookup produced null, a fresh empty view keeps the CNPJ read
                    // below from failing.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // Branch data is fetched again only when the document's Filial differs from
                    // the cached CNPJ. funcGetFilialListAsync then turns that branch into the list
                    // that both passes below walk.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Each direction runs only when the external system has the matching DFe
                    // setting filled in.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                // Close results are merged, so a failing close is reported together with the
                // document messages.
                var varReturnClose = await varclsDatabase.funcCloseAsync();

                varclsReturnFunc.AddRange(varReturnClose);

            }
            catch (Exception varEx)
            {

                // Any exception ends the whole run. It is traced with its stack and added to the
                // return as an error with code 9999.
                varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varEx.Message + " - " + varEx.StackTrace, "funcExecuteAsync");

                string varMessageError = "Erro na Integração via  " + _ConType + " " + varEx.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageError, varEx));
            }
            finally
            {

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full run: refreshes local branches from the external estab table, then pulls every entry
        /// and exit dated on or after each branch's stored watermark.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                var varclsFac = new clsDbaFactory();
                intDatabase varclsDatabase = await varclsFac.funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Company sync runs before the branch list is built, so the branches it creates or
                // updates are already saved when the list is read.
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Called with null rather than a specific branch. The null document passed to both
                // passes selects date-watermark mode instead of key lookup.
                var varFilialList = await funcGetFilialListAsync(null);

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, null));
                }

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, null));
                }

                var varReturnClose = await varclsDatabase.funcCloseAsync();

                varclsReturnFunc.AddRange(varReturnClose);

            }
            catch (Exception varEx)
            {

                varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varEx.Message + " - " + varEx.StackTrace, "funcExecuteAsync");

                string varMessageError = "Erro na Integração via  " + _ConType + " " + varEx.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageError, varEx));
            }
            finally
            {

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        // [0] Obtem a Lista de Empresas
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                // The engine name picks the date-filter dialect below. ORACLE, SQLSERVER and
                // SQLSRVLOC get their own forms, and any other engine compares the column with a
                // plain string literal.
                var varDbaType = pclsDatabase.funcGetDbaType();

                int varCounter = 0;
                var varPointerStr = await funcGetFilialPointerAsync();
                // 1900-01-01 means read every row. It is replaced by the stored pointer only when
                // the pointer contains "-" and the FILIAL-01 parameter was set by an earlier
                // complete pass.
                var varDateTime = new DateTime(1900, 1, 1);

                // FILIAL-01 marks that one complete company pass has finished; it is written as
                // "X" at the end of this method.
                var varParReset01 = await varclsDataParameter.funcGetAsync(varclsExtSyst.ID + "-FILIAL-01", true, true, false);

                if (clsFunction.Contains(varPointerStr, "-") && !clsFunction.IsEmpty(varParReset01))
                {
                    varDateTime = clsFunction.funcGetDate(varPointerStr);
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                var varSql = "SELECT codigoempresa, codigoestab, nomeestab, siglaestado, inscrfederal, dataregist";
                varSql += " FROM estab";

                // Oracle compares the text produced by to_char. The yyyy-MM-dd form sorts in date
                // order, so the string >= behaves like a date comparison.
                if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                {
                    varSql += string.Format(" WHERE to_char(dataregist, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDateTime);
                }
                else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                {
                    varSql += string.Format(" WHERE dataregist >= cast('{0:yyyy-MM-dd}' as Date)", varDateTime);
                }
                else
                {
                    varSql += string.Format(" WHERE dataregist >= '{0:yyyy-MM-dd}'", varDateTime);
                }

                // Ascending order makes the pointer, taken from the last handled row, a valid
                // resume point. Because the filter uses >=, rows from that same day are read again
                // on the next run.
                varSql += " ORDER BY dataregist ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                var varCompaniesList = await pclsDatabase.funcQueryAsync<estab>(varSql);

                foreach (var varItem in varCompaniesList)
                {
                    try
                    {
                        var varCreateNew = false;

                        // A null name becomes an empty string before trimming.
                        varItem.nomeestab = clsFunction.funcGetValue(varItem.nomeestab, "").Trim();
                        // Rows whose federal registration number is empty after stripping special
                        // characters are dropped. They neither count toward the checkpoint nor
                        // move the pointer.
                        varItem.inscrfederal = clsFunction.funcClearSpecialCaracter(varItem.inscrfederal);

                        if (clsFunction.IsEmpty(varItem.inscrfederal))
                        {
                            continue;
                        }

                        // Checkpoint: after 100 counted rows, the pointer, which holds the date of
                        // the last fully saved row, is stored before this row is handled. Example:
                        // row 101 finds the counter at 100, saves row 100's date, resets to 0 and
                        // then counts itself as 1.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        // With ForAllCompanies empty, only CNPJs already linked to this external
                        // system are synced. Other rows are skipped after being counted.
                        if (clsFunction.IsEmpty(this.varclsExtSyst.ForAllCompanies))
                        {
                            var varExtFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.inscrfederal);

                            if (varExtFilial == null)
                            {
                                continue;
                            }
                        }

                        var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.inscrfederal, false);

                        // A new branch needs a state resolved from siglaestado. If the
                        // abbreviation is unknown, the row is skipped before any save in this
                        // method.
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                            var varclsEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.siglaestado);

                            if (varclsEstado == null)
                            {
                                continue;
                            }

                            varclsFilial.Estado = varclsEstado.Code;

                            varCreateNew = true;
                        }
                        else
                        {
                            varCreateNew = false;
                        }

                        varclsFilial.CNPJ = varItem.inscrfederal;
                        varclsFilial.Nome = varItem.nomeestab;
                        // ExtIdent packs both external codes: company 12 and establishment 3 give
                        // "0012.03". The document queries split it back on the dot.
                        varclsFilial.ExtIdent = varItem.codigoempresa.ToString("D4") + "." + varItem.codigoestab.ToString("D2");

                        // The rebuilt record and the create flag go to
                        // funcSaveFilialExtByExtSystAsync, and its returned instance replaces the
                        // local one.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varCreateNew);

                        // The pointer advances only after the save succeeds, so it names a row
                        // that was fully handled.
                        varPointerStr = varItem.dataregist.ToString("yyyy-MM-dd");
                    }
                    catch (Exception varEx)
                    {
                        // Serialising the row into the message shows which record failed.
                        // Rethrowing stops the loop, so the outer catch records the exception and
                        // the final pointer save and the flag write are both skipped.
                        var varMessageError = "Erro " + varEx.Message + " on Object " + JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageError, varEx));

                        throw;
                    }
                }

                // Reached only when every row was handled without an exception.
                await funcSetFilialPointerAsync(varPointerStr);

                // The flag is written once, after the first complete pass, which lets later runs
                // start from the pointer instead of 1900-01-01.
                if (clsFunction.IsEmpty(varParReset01))
                {
                    await varclsDataParameter.funcSetAsync(varclsExtSyst.ID + "-FILIAL-01", "X", true, false);
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            this.FuncCheckHasError(varclsReturnFunc);

            return varclsReturnFunc;
        }

        // [0] Obtem os Documentos de Entrada
        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                foreach (var varclsFilial in pFilialList)
                {

                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsFilial, pclsDoc));
                }

            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageError = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageError, "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        // [1] Obtem o Documento de Entrada
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();

                // The key is the branch CNPJ plus "-LCTOFISENT", so each branch and direction
                // keeps its own resume date.
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_IN);

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada e saída", "funcGetDFeTableInAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");

                // With no stored pointer, the window starts 90 days before now.
                DateTime varPointerDate = DateTime.Now.AddDays(-90);

                clsFunction.funcGetDate(varPointerStr); //realiza a validação do date

                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varPointerDate = clsFunction.funcGetDate(varPointerStr);
                }

                // ExtIdent "0012.03" yields " codigoempresa = 12 AND  codigoestab = 3 ". A value
                // without a dot filters on the company code alone.
                var varFilialExt = clsFunction.funcGetValue(pclsFilial.ExtIdent, "").Split('.');

                string varSqlTemplate = string.Empty;

                if (varFilialExt.Length > 1)
                {
                    varSqlTemplate = string.Format(" codigoempresa = {0} AND ", clsFunction.funcConvStrToInt(varFilialExt[0]));
                    varSqlTemplate += string.Format(" codigoestab = {0} ", clsFunction.funcConvStrToInt(varFilialExt[1]));
                }
                else
                {
                    varSqlTemplate = " codigoempresa = " + clsFunction.funcConvStrToInt(clsFunction.funcGetValue(pclsFilial.ExtIdent, "")) + " ";
                }

                // A given document replaces the date window with an exact key match. Single quotes
                // in the key are doubled so they stay inside the SQL literal.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND chavenfeent = '" + clsFunction.funcGetValue(pclsDoc.Chave, "").Replace("'", "''") + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dataentrada, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dataentrada >= cast('{0:yyyy-MM-dd}' as Date)", varPointerDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dataentrada >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }

                    // In watermark mode, rows with no key are excluded by the query itself.
                    varSqlTemplate += " AND chavenfeent <> '' AND chavenfeent IS NOT NULL ";
                }

                var varSqlOrder = " dataentrada ASC ";

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Registro Inicial : " + varPointerStr, "funcGetDFeTableInAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");

                    // The page query is generated with "*" as its column list and then narrowed.
                    // The Replace depends on the generated text containing " * " with a space on
                    // each side.
                    var varSql = pclsDatabase.funcGetSqlPage<lctofisent>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, null, "*");
                    varSql = varSql.Replace(" * ", " chavenfeent, dataentrada, datalctofis, codigousuario, codigoestab, codigoempresa ");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableInAsync");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableInAsync");

                    var varDocList = await pclsDatabase.funcQueryAsync<lctofisent>(varSql);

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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableInAsync");

                    var varReturnFunctionGetItems =
                        await funcGetTableListInItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);

                    // Page errors are merged, but paging continues here, unlike the exit-table
                    // loop.
                    FuncCheckHasError(varReturnFunctionGetItems);

                    varclsReturnFunc.AddRange(varReturnFunctionGetItems);

                    // With 2,500 matching rows the offsets go 0, 1000 and 2000; the query at 2500
                    // returns nothing and ends the loop.
                    varStartPosit += varDocList.Count(); // increment
                }

            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageError = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageError, "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        // [2]
        private async Task<clsReturn> funcGetTableListInItemAsync(intDatabase pclsDatabase, IEnumerable<lctofisent> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                int varCounter = 0;
                var varPointerStr = string.Empty;

                foreach (lctofisent varItem in pDocList)
                {
                    try
                    {
                        // The pointer is taken before any skip, so skipped rows still move it.
                        // Rows arrive ordered by dataentrada, so the last value is the latest date
                        // on the page.
                        varPointerStr = varItem.dataentrada.ToString("yyyy-MM-dd");

                        varItem.chavenfeent = clsFunction.funcClearSpecialCaracter(varItem.chavenfeent).Trim();

                        // The running counter starts at 0 on each call, so it spans one page only;
                        // funcCheckRecordPoint returns its next value.
                        varCounter = await funcCheckRecordPoint(pclsFilial, varCounter, varPointerStr, TABLE_IN, pclsDoc);

                        varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chavenfeent, "funcGetTableListInItemAsync");

                        if (clsFunction.IsEmpty(varItem.chavenfeent))
                        {
                            continue;
                        }

                        // NF-e access keys are 44 digits, so a shorter value cannot be a full key
                        // and the row is skipped.
                        if (varItem.chavenfeent.Length < 44)
                        {
                            continue;
                        }

                        // Each row costs a separate user query. Rows whose user is not found are
                        // skipped without any message.
                        var varUsuario = await funcGetUsuarioAsync(pclsDatabase, Convert.ToInt32(varItem.codigousuario));

                        if (varUsuario == null)
                        {
                            continue;
                        }

                        // Dates go out as yyyy.MM.dd, unlike the yyyy-MM-dd pointer form. Entry
                        // rows carry both the entry date and the fiscal registration date.
                        var varclsExtModel = new ExtDocModel
                        {
                            Chave = varItem.chavenfeent,
                            DtEntFisc = varItem.dataentrada.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.datalctofis.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUsuario.nomeusuario,
                            DcNumFisc = string.Empty
                        };

                        var varFuncProcessDocResult = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);

                        // For entry rows only failing results are kept; successful results are
                        // dropped.
                        if (varFuncProcessDocResult.HasError)
                        {
                            varclsReturnFunc.AddRange(varFuncProcessDocResult);
                        }
                    }
                    catch (Exception varEx)
                    {
                        // Rethrowing ends the page: the watermark save below is skipped, and the
                        // outer catch adds the exception too.
                        var varMessageError = "Erro " + varEx.Message + " on Object " + JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageError, varEx));

                        throw;
                    }
                }

                // Document lookups never move the watermark. Only a date-window pass that saw at
                // least one row saves it.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_IN, varPointerStr);
                }

            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageError = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageError, "funcGetTableListInItemAsync");
            }

            return varclsReturnFunc;
        }

        // [0] Obtem os Documentos de Saida
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                foreach (var varclsFilial in pFilialList)
                {

                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageError = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageError, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        // [1]
        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();

                // The key is the branch CNPJ plus "-LCTOFISSAI", kept apart from the entry
                // watermark of the same branch.
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_OUT);

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada e saída", "funcGetDFeTableOutAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");

                DateTime varPointerDate = DateTime.Now.AddDays(-90);

                clsFunction.funcGetDate(varPointerStr); //realiza a validação do date

                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varPointerDate = clsFunction.funcGetDate(varPointerStr);
                }

                var varFilialExt = clsFunction.funcGetValue(pclsFilial.ExtIdent, "").Split('.');

                string varSqlTemplate = string.Empty;

                if (varFilialExt.Length > 1)
                {
                    varSqlTemplate = string.Format(" codigoempresa = {0} AND ", clsFunction.funcConvStrToInt(varFilialExt[0]));
                    varSqlTemplate += string.Format(" codigoestab = {0} ", clsFunction.funcConvStrToInt(varFilialExt[1]));
                }
                else
                {
                    varSqlTemplate = " codigoempresa = " + clsFunction.funcConvStrToInt(clsFunction.funcGetValue(pclsFilial.ExtIdent, "")) + " ";
                }

                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND chavenfesai = '" + clsFunction.funcGetValue(pclsDoc.Chave, "").Replace("'", "''") + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(datalctofis, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND datalctofis >= cast('{0:yyyy-MM-dd}' as Date)", varPointerDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datalctofis >= '{0:yyyy-MM-dd}'", varPointerDate);
                    }

                    varSqlTemplate += " AND chavenfesai <> '' AND chavenfesai IS NOT NULL ";
                }

                var varSqlOrder = " datalctofis ASC ";

                varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Registro Inicial : " + varPointerStr, "funcGetDFeTableOutAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;

                while (!varExitLoop)
                {

                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");

                    var varSql = pclsDatabase.funcGetSqlPage<lctofissai>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, null, "*");
                    // Same narrowing trick as the entry side, with the exit-table column list.
                    varSql = varSql.Replace(" * ", " chavenfesai, codigoempresa, datalctofis, codigousuario, codigoestab ");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableOutAsync");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableOutAsync");

                    var varDocList = await pclsDatabase.funcQueryAsync<lctofissai>(varSql);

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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableOutAsync");

                    var varReturnFunctionGetItems =
                        await funcGetTableListOutItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);

                    // Unlike the entry loop, the first page that returns an error stops paging for
                    // this branch. Pages already handled keep the watermark they saved.
                    if (varReturnFunctionGetItems.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnFunctionGetItems);
                        break;
                    }

                    varStartPosit += varDocList.Count(); // increment
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageError = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageError, "funcGetDFeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        // [2] Obtem o retorno da funcao de busca
        private async Task<clsReturn> funcGetTableListOutItemAsync(intDatabase pclsDatabase, IEnumerable<lctofissai> pDocList, FilialView pclsFilial, Document pclsDocument)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                int varCounter = 0;
                var varPointerStr = string.Empty;

                foreach (lctofissai varItem in pDocList)
                {
                    try
                    {
                        // Taken before any skip, as on the entry side; rows arrive ordered by
                        // datalctofis.
                        varPointerStr = varItem.datalctofis.ToString("yyyy-MM-dd");

                        varItem.chavenfesai = clsFunction.funcClearSpecialCaracter(varItem.chavenfesai).Trim();

                        varCounter = await funcCheckRecordPoint(pclsFilial, varCounter, varPointerStr, TABLE_OUT, pclsDocument);

                        varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chavenfesai, "funcGetTableListOutItemAsync");

                        if (clsFunction.IsEmpty(varItem.chavenfesai))
                        {
                            continue;
                        }

                        if (varItem.chavenfesai.Length < 44)
                        {
                            continue;
                        }

                        var varUsuario = await funcGetUsuarioAsync(pclsDatabase, Convert.ToInt32(varItem.codigousuario));

                        if (varUsuario == null)
                        {
                            continue;
                        }

                        // Exit rows carry no entry date, so DtEntFisc is sent empty.
                        var varclsExtModel = new ExtDocModel
                        {
                            Chave = varItem.chavenfesai,
                            DtEntFisc = string.Empty,
                            DtRegFisc = varItem.datalctofis.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUsuario.nomeusuario,
                            DcNumFisc = string.Empty
                        };

                        var varFuncResult = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDocument);

                        FuncCheckHasError(varFuncResult);

                        varclsReturnFunc.AddRange(varFuncResult);

                    }
                    catch (Exception varEx)
                    {
                        var varMessageError = "Erro " + varEx.Message + " on Object " + JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageError, varEx));

                        // Rethrowing skips the exit watermark save and passes the failure to the
                        // outer catch.
                        throw;
                    }
                }

                // As on the entry side, the exit watermark moves only in date-window mode.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDocument == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + TABLE_OUT, varPointerStr);
                }
            }
            catch (Exception varEx)
            {
                varclsReturnFunc.AddException(varEx);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessageError = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(NLog.LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessageError, "funcGetTableListOutItemAsync");
            }

            return varclsReturnFunc;
        }

        // Obtem o usuario
        private async Task<usuario> funcGetUsuarioAsync(intDatabase pclsDatabase, int pCodUser)
        {
            usuario varclsReturnFunc = null;

            varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetUsuarioAsync");

            string varSqlText = " SELECT codigousuario, nomeusuario FROM usuario WHERE ";
            // The code is an int, so it is formatted straight into the SQL without quoting.
            varSqlText += string.Format(" codigousuario = {0} ", pCodUser);

            varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlText, "funcGetUsuarioAsync");

            varclsTracer.funcTrace(NLog.LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Usuário from Database", "funcGetUsuarioAsync");

            var varUsuario = await pclsDatabase.funcQueryAsync<usuario>(varSqlText);

            if (varUsuario == null)
            {
                return varclsReturnFunc;
            }

            var varFirstUser = varUsuario.FirstOrDefault();

            varclsReturnFunc = varFirstUser;

            return varclsReturnFunc;
        }

    }
}
