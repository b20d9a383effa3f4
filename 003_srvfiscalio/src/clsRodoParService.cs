/*
 * Reads fiscal document rows from an external database and hands each one, as an ExtDocModel, to
 * funcProcessDocAsync, saving per-branch pointers so later runs resume where earlier ones stopped.
 * Both funcExecuteAsync overloads open a clsDbaFactory connection and, for each branch, scan the
 * entry tables estent and fisace when DFeDocIn is set and the exit table fisacs when DFeDocOut is
 * set. The parameterless overload first copies rodfil rows into local branch records, while the
 * list overload targets given documents and never moves pointers. Exit rows take their key from
 * estnot or rodcon, and messages merge upward through clsReturn.
 */
using System;
using System.Text.RegularExpressions;

using System.Linq;
using System.Reflection;
using System.Collections.Generic;

using data.fiscal.io;

using srv.fiscal.io.Connect;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Every method reads its settings from the inherited varclsExtSyst, traces through
    /// varclsTracer with the _ConType prefix and uses the inherited data helpers, so one instance
    /// serves one external-system configuration instead of taking it as a parameter.
    /// </summary>
    public class clsRodoParService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "DataPar : RodoPar Visual";

        public const string CONNECTION_ID = "DATAPAR-RODOPAR";

        /// <summary>
        /// Must run before any other member: every trace line is prefixed with _ConType, built here
        /// as SysType and DbaType joined by " - ", and every query reads its settings from
        /// varclsExtSyst.
        /// </summary>
        public clsRodoParService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;

            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;

        }

        /// <summary>
        /// Processes specific documents instead of scanning by date. Entry documents are matched on
        /// their key and exit documents on number, series and issue date. Because a non-null
        /// document is passed down, no pointer is written, so a targeted rerun leaves the scheduled
        /// scan's position untouched.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Holds the branch of the previous document and gives the CNPJ comparison below a
            // starting value.
            FilialView varclsFilial = new FilialView();

            try
            {

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // With neither inbound nor outbound enabled there is nothing to read, so an empty
                // result is returned before any connection is opened.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                // clsDbaFactory picks the database class for this system's settings; the same
                // connection is shared by every branch and table in this run.
                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                // The open result becomes the running result, so its messages are kept and later
                // AddRange calls append to it.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                // A failed open returns at once and none of the table scans run.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                var varFilialList = new List<FilialView>();
                foreach (var varclsDoc in pDocList)
                {
                    // If the previous lookup left null, a fresh empty view is put back so reading
                    // CNPJ below does not throw.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // The branch and its list are refetched only when Filial changes between
                    // consecutive documents, so a list grouped by branch costs one lookup per
                    // branch. Documents for branches A, A, B, A trigger three lookups.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);

                        // The resolved branch is passed here, while the full scan passes null.
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Both directions may run for the same document; each scans every branch in
                    // the list with this document as the filter.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                // The connection is closed only on the normal path, and its messages are appended
                // to the same result.
                var varclsReturnCloseFunc = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnCloseFunc);

            }
            catch (Exception ex)
            {
                // Any exception from a lookup or scan ends the whole run. It is logged with its
                // stack trace and turned into one error message, so callers get a clsReturn
                // instead of an exception.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                var varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                // Runs on every exit, including the early returns above, so each start trace has a
                // matching end trace.
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Scheduled scan: syncs companies, then reads every enabled table for every branch,
        /// starting from each table's saved date pointer. Unlike the list overload it has no early
        /// exit when both directions are disabled, so the company sync still runs.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Runs before the branch list is built, so the local branch records written by
                // funcGetCompaniesAsync exist when funcGetFilialListAsync is called. Its errors
                // are merged into the result but do not stop the scans below.
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Passes null rather than a single branch, unlike the document overload.
                var varFilialList = await funcGetFilialListAsync(null);

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, null));
                }

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, null));
                }

                var varclsReturnCloseFunc = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnCloseFunc);

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                var varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Copies branch rows from rodfil into local filial records, resuming after the codfil
        /// saved by an earlier run. Rows come in ascending codfil, so the stored pointer is the
        /// last codfil handled. The first error stops the loop and the pointer keeps its last
        /// checkpoint, so the failing row is read again on the next run.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                var varPointerStr = await funcGetFilialPointerAsync();
                // The text pointer is what gets saved back; the integer form is what the query
                // compares against codfil.
                var varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                string varSqlSelect = " SELECT codfil, razsoc, sigluf, codcgc ";
                // Strictly greater than, so the row whose codfil was saved last is not read again.
                varSqlSelect += string.Format(" FROM rodfil WHERE codfil > {0}", varPointerInt);
                varSqlSelect += " ORDER BY codfil ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetCompaniesAsync");

                // The loop below works through these rows in ascending codfil, which is what makes
                // the last handled codfil a valid resume point.
                var varDocList = await pclsDatabase.funcQueryAsync<rodfil>(varSqlSelect);

                foreach (var varItem in varDocList)
                {
                    try
                    {
                        var varbolAddMode = false;
                        string varCodFilial = varItem.codfil.ToString();
                        // Null text fields become empty and are trimmed before they are compared
                        // or stored.
                        varItem.razsoc = clsFunction.funcGetValue(varItem.razsoc, "").Trim();
                        varItem.sigluf = clsFunction.funcGetValue(varItem.sigluf, "").Trim();
                        varItem.codcgc = clsFunction.funcGetValue(varItem.codcgc, "").Trim();
                        // Keeps only digits and spaces, so a formatted tax number such as
                        // "1.2/3-4" becomes "1234" before it is used as the branch key.
                        varItem.codcgc = Regex.Replace(varItem.codcgc, "[^0-9 ]", "");

                        // Saves progress every 100 rows. The counter reaches 100 after the
                        // hundredth row, so the save happens before the 101st row is handled and
                        // stores the codfil of the most recent row that was saved. No save is made
                        // while no pointer exists yet.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        // With ForAllCompanies empty, only branches that _clsDataExtSystFilial
                        // finds for this system's ID and the cleaned tax number are synced; the
                        // others are skipped without moving the pointer.
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            if (await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.codcgc) == null)
                            {
                                continue;
                            }
                        }

                        var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.codcgc, false);
                        // A branch not yet stored is created, with its state code looked up from
                        // sigluf; an unknown sigluf leaves Estado as funcNewFilialAsync set it.
                        // Existing branches keep their Estado.
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync();

                            var varclsEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.sigluf);
                            if (varclsEstado != null)
                            {
                                varclsFilial.Estado = varclsEstado.Code;
                            }

                            varbolAddMode = true;
                        }
                        else
                        {
                            varbolAddMode = false;
                        }

                        // Name, tax number and external id are overwritten on both new and
                        // existing branches, so rodfil is the source of these three fields.
                        // ExtIdent is later spliced into each table query as the codfil filter.
                        varclsFilial.CNPJ = varItem.codcgc;
                        varclsFilial.Nome = varItem.razsoc;
                        varclsFilial.ExtIdent = varCodFilial;

                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varbolAddMode);
                        // The pointer advances only after a successful save, so rows skipped by
                        // the filter above do not move it.
                        varPointerStr = varItem.codfil.ToString();
                    }

                    catch (Exception ex)
                    {
                        // The failing rodfil row is serialized into the message, so the log shows
                        // which record broke.
                        var varEx = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                           
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varEx, ex, ""));
                    }

                    // Any error, including one caught just above, ends the sync at this row and
                    // skips the final pointer save.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // The final save after the last row covers the rows handled since the last 100-row
                // checkpoint.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                // Errors outside the per-row catch, such as a failed query, land here, and the
                // pointer is then not saved.
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs both entry tables for each branch in turn, estent before fisace. An error in one
        /// branch is collected, but nothing in the loop checks HasError, so the next branch is
        /// still processed.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (var varclsItem in pFilialList)
                {
                    //Verifica os docs do Estent
                    varclsReturnFunc.AddRange(await funcGetInBoundTableEstentAsync(pclsDatabase, varclsItem, pclsDoc));

                    //Verifica os docs do Fisace
                    varclsReturnFunc.AddRange(await funcGetInBoundTableFisaceAsync(pclsDatabase, varclsItem, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same per-branch loop for the exit table fisacs; errors from one branch do not stop the
        /// others.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                foreach (var varclsItem in pFilialList)
                {
                    //Verifica os docs do Fisacs
                    varclsReturnFunc.AddRange(await funcGetOutBoundTableFisacsAsync(pclsDatabase, varclsItem, pclsDoc));
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads estent rows for one branch page by page and passes each page to
        /// funcGetInBoundTableEstentListItemAsync. In scan mode, rows start from the date saved
        /// under the branch CNPJ plus "-ESTENT", or from the last 90 days when none is saved. In
        /// document mode only rows carrying the document's key are read.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInBoundTableEstentAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                var varDbaType = pclsDatabase.funcGetDbaType();
                var varDFePointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-ESTENT");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetInBoundTableEstentAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetInBoundTableEstentAsync");
                // Default window when no pointer exists: 90 days before now. A saved pointer
                // replaces it entirely, even if it is older.
                var varBaseDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varDFePointerStr))
                {
                    varBaseDate = clsFunction.funcGetDate(varDFePointerStr);
                }

                // ExtIdent holds the external codfil written by funcGetCompaniesAsync and is
                // inserted as a bare number.
                string varSqlTemplate = " codfil = " + pclsFilial.ExtIdent + " ";

                if (pclsDoc != null)
                {
                    // Document mode filters by key alone, with no date bound, so an old document
                    // can still be found. funcSqlText doubles any quote in the key.
                    varSqlTemplate += " AND nfe_id = '" + funcSqlText(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        // Oracle compares the date as yyyy-MM-dd text; this format sorts lexically
                        // in date order, so the >= still means on or after the base date.
                        varSqlTemplate += string.Format(" AND to_char(datatu, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varBaseDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        // Casting to Date makes SQL Server compare whole days; the default branch
                        // leaves the conversion of the quoted text to the database.
                        varSqlTemplate += string.Format(" AND datatu >= cast('{0:yyyy-MM-dd}' as Date)", varBaseDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datatu >= '{0:yyyy-MM-dd}'", varBaseDate);
                    }

                    // Adds the nfe_id condition that funcGetSqlNotEmpty builds for this database
                    // type; only scan mode uses it.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "nfe_id");
                }

                // Excludes situac "I" while keeping blank and NULL values. The explicit IS NULL
                // test is needed because in SQL a NULL situac makes situac <> 'I' unknown, which
                // would drop the row.
                varSqlTemplate += " AND ( situac <> 'I' OR situac = ''  OR situac IS NULL ) ";

                // nfe_id and numdoc follow datatu so that rows sharing a date keep the same order
                // from one page to the next.
                string varSqlOrder = " datatu ASC, nfe_id ASC, numdoc ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDFePointerStr, "funcGetInBoundTableEstentAsync");

                var varExitLoop = false;
                // Offset into the ordered result. It grows by the number of rows each page
                // returned, so pages follow one another until a page comes back null or empty.
                var varStartPosit = 0;

                while (varExitLoop == false)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetInBoundTableEstentAsync");
                    // funcGetSqlPage builds the paged select for this database from the template,
                    // the order, the batch size 1000 and the current offset.
                    var varSqlSelect = pclsDatabase.funcGetSqlPage<estent>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    // The page SQL is expected to contain " * ", which is swapped for the columns
                    // estent declares so the select matches the class's properties. If the text
                    // has no " * ", the Replace changes nothing.
                    varSqlSelect = varSqlSelect.Replace(" * ", " numdoc, nfe_id, datref, datinc, datatu, usuinc, codfil, situac  ");


                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetInBoundTableEstentAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetInBoundTableEstentAsync");
                    var varDocList = await pclsDatabase.funcQueryAsync<estent>(varSqlSelect);

                    // A null list and an empty list both end paging.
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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetInBoundTableEstentAsync");

                    var varclsReturnListFunc = await funcGetInBoundTableEstentListItemAsync(varDocList, pclsFilial, pclsDoc);
                    // A page with errors stops paging and later pages are not read. Messages from
                    // a clean page are dropped, so only failing pages reach the result.
                    if (varclsReturnListFunc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnListFunc);
                        break;
                    }

                    // The date filter was fixed when the template was built, so pointers written
                    // while paging do not shift the offsets of later pages in this run.
                    varStartPosit += varDocList.Count();
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundTableEstentAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns estent rows into ExtDocModel records for funcProcessDocAsync and checkpoints the
        /// date of the rows passed under CNPJ plus "-ESTENT". The first error returns at once and
        /// skips the end-of-page save; in document mode no pointer is written at all.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInBoundTableEstentListItemAsync(IEnumerable<estent> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                // Starts empty for every page, so each page waits for its own first row before any
                // checkpoint can be written.
                var varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetInBoundTableEstentListItemAsync");

                        // Same 100-row rule as the company sync: the save before row 101 stores
                        // the datatu of row 100. Only the day is kept and the next scan uses >=,
                        // so rows on that day are read again.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ESTENT", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        // Taken before the key checks, so rows skipped for a missing or short key
                        // still advance the date pointer.
                        varPointerStr = varItem.datatu.ToString("yyyy-MM-dd");
                        varItem.nfe_id = clsFunction.funcGetValue(varItem.nfe_id, "");
                        // Strips everything but digits and spaces, so "NFe 12-34" becomes " 1234".
                        varItem.nfe_id = Regex.Replace(varItem.nfe_id, "[^0-9 ]", "");

                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.nfe_id, "funcGetInBoundTableEstentListItemAsync");

                        if (clsFunction.IsEmpty(varItem.nfe_id))
                        {
                            continue;
                        }

                        // Keys shorter than 44 characters after cleaning are skipped silently,
                        // without a message.
                        if (varItem.nfe_id.Length < 44)
                        {
                            continue;
                        }

                        var varclsExtModel = new ExtDocModel();
                        varclsExtModel.Chave = varItem.nfe_id;
                        // Fiscal dates go out as yyyy.MM.dd with dots, unlike the dash format of
                        // the pointer. DtEntFisc comes from datref and DtRegFisc from datinc.
                        varclsExtModel.DtEntFisc = varItem.datref.ToString("yyyy.MM.dd");
                        varclsExtModel.DtRegFisc = varItem.datinc.ToString("yyyy.MM.dd");
                        varclsExtModel.UsRegFisc = varItem.usuinc;
                        varclsExtModel.DcNumFisc = varItem.numdoc;

                        var varclsReturnItemFunc = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);
                        // Only failing results are kept, and the HasError check below makes the
                        // first failing document end this page.
                        if (varclsReturnItemFunc.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnItemFunc);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The row is serialized into the error so the log names the record; the
                        // error then stops the page.
                        var varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // End-of-page save, skipped in document mode and when no row set a pointer.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ESTENT", varPointerStr);
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundTableEstentListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same flow as the estent reader, applied to fisace with the pointer key CNPJ plus
        /// "-FISACE". Pages are ordered by datatu alone.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInBoundTableFisaceAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                var varDbaType = pclsDatabase.funcGetDbaType();
                var varDFePointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-FISACE");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetInBoundTableFisaceAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetInBoundTableFisaceAsync");
                var varBaseDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varDFePointerStr))
                {
                    varBaseDate = clsFunction.funcGetDate(varDFePointerStr);
                }

                string varSqlTemplate = " codfil = " + pclsFilial.ExtIdent + " ";

                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND nfe_id = '" + funcSqlText(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(datatu, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varBaseDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND datatu >= cast('{0:yyyy-MM-dd}' as Date)", varBaseDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datatu >= '{0:yyyy-MM-dd}'", varBaseDate);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "nfe_id");
                }

                varSqlTemplate += " AND ( situac <> 'I' OR situac = ''  OR situac IS NULL ) ";

                string varSqlOrder = " datatu ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDFePointerStr, "funcGetInBoundTableFisaceAsync");

                var varExitLoop = false;
                var varStartPosit = 0;

                while (varExitLoop == false) {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetInBoundTableFisaceAsync");
                    var varSqlSelect = pclsDatabase.funcGetSqlPage<fisace>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    // especi is not in this column list, although fisace declares it.
                    varSqlSelect = varSqlSelect.Replace(" * ", " numdoc, nfe_id, datent, datdoc, datatu, usuatu, codfil, situac  ");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetInBoundTableFisaceAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetInBoundTableFisaceAsync");
                    var varDocList = await pclsDatabase.funcQueryAsync<fisace>(varSqlSelect);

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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetInBoundTableFisaceAsync");

                    var varclsReturnListFunc = await funcGetInBoundTableFisaceListItemAsync(varDocList, pclsFilial, pclsDoc);
                    if (varclsReturnListFunc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnListFunc);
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
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundTableFisaceAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Mirrors the estent item loop, with the pointer stored under CNPJ plus "-FISACE" and the
        /// same 100-row checkpoint and first-error stop.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetInBoundTableFisaceListItemAsync(IEnumerable<fisace> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                var varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetInBoundTableFisaceListItemAsync");

                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-FISACE", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        // Read before the key checks, so skipped rows still move the date pointer.
                        varPointerStr = varItem.datatu.ToString("yyyy-MM-dd");
                        varItem.nfe_id = clsFunction.funcGetValue(varItem.nfe_id, "");
                        varItem.nfe_id = Regex.Replace(varItem.nfe_id, "[^0-9 ]", "");

                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.nfe_id, "funcGetInBoundTableFisaceListItemAsync");

                        if (clsFunction.IsEmpty(varItem.nfe_id))
                        {
                            continue;
                        }

                        if (varItem.nfe_id.Length < 44)
                        {
                            continue;
                        }

                        var varclsExtModel = new ExtDocModel();
                        varclsExtModel.Chave = varItem.nfe_id;
                        // The field mapping differs from estent: the entry date comes from datent,
                        // the registration date from datatu and the user from usuatu.
                        varclsExtModel.DtEntFisc = varItem.datent.ToString("yyyy.MM.dd");
                        varclsExtModel.DtRegFisc = varItem.datatu.ToString("yyyy.MM.dd");
                        varclsExtModel.UsRegFisc = varItem.usuatu;
                        varclsExtModel.DcNumFisc = varItem.numdoc;

                        var varclsReturnItemFunc = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);
                        if (varclsReturnItemFunc.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnItemFunc);
                        }
                    }
                    catch (Exception ex)
                    {
                        var varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-FISACE", varPointerStr);
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundTableFisaceListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads exit rows for one branch. These rows carry no key column, so document mode matches
        /// number, series and issue date instead, and each row's key is found later through
        /// funcGetDocDetailAsync.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetOutBoundTableFisacsAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                var varDbaType = pclsDatabase.funcGetDbaType();
                var varDFePointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-FISACS");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida", "funcGetOutBoundTableFisacsAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetOutBoundTableFisacsAsync");

                var varBaseDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varDFePointerStr))
                {
                    varBaseDate = clsFunction.funcGetDate(varDFePointerStr);
                }

                string varSqlTemplate = " codfil = " + pclsFilial.ExtIdent + " ";

                //Caso Venha Por Parametro Faz o filtro com a nota informado no Dm-Util
                if (pclsDoc != null)
                {
                    // Number and series are converted to a long and back, then matched both bare
                    // and zero-padded to 9 and 5 characters, so rows stored in either form are
                    // found. A Num of 123 and a Serie of 1 match numdoc "123" or "000000123" and
                    // sersub "1" or "00001".
                    var varNumDoc = clsFunction.funcConvStrToLong(pclsDoc.Num).ToString();
                    varSqlTemplate += " AND ( numdoc = '" + varNumDoc + "' OR numdoc = '" + varNumDoc.PadLeft(9, '0') + "' ) ";

                    var varNumSerie = clsFunction.funcConvStrToLong(pclsDoc.Serie).ToString();
                    varSqlTemplate += " AND ( sersub = '" + varNumSerie + "' OR sersub = '" + varNumSerie.PadLeft(5, '0') + "' ) ";

                    // The issue date must match to the day; the three database forms mirror the
                    // scan filters but compare datdoc with equality.
                    var varDatEmi = clsFunction.funcGetDate(pclsDoc.DtEmi);
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(datdoc, 'YYYY-MM-DD') = '{0:yyyy-MM-dd}'", varDatEmi);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND CAST(datdoc AS DATE) = '{0:yyyy-MM-dd}'", varDatEmi);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND datdoc = '{0:yyyy-MM-dd}'", varDatEmi);
                    }
                }
                else if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                {
                    // Scan mode: the datatu window starts from the "-FISACS" pointer or the 90-day
                    // default and is written per database type, as for the entry tables.
                    varSqlTemplate += string.Format(" AND to_char(datatu, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varBaseDate);
                }
                else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                {
                    varSqlTemplate += string.Format(" AND CAST(datatu AS DATE) >= '{0:yyyy-MM-dd}'", varBaseDate);
                }
                else
                {
                    varSqlTemplate += string.Format(" AND datatu >= '{0:yyyy-MM-dd}'", varBaseDate);
                }

                varSqlTemplate += " AND ( situac <> 'I' OR situac = ''  OR situac IS NULL ) ";

                string varSqlOrder = " datatu ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDFePointerStr, "funcGetOutBoundTableFisacsAsync");

                var varExitLoop = false;
                var varStartPosit = 0;

                while (varExitLoop == false)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetOutBoundTableFisacsAsync");
                    var varSqlSelect = pclsDatabase.funcGetSqlPage<fisacs>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    // numlan and especi are selected as well: especi picks the key table and
                    // numlan becomes the fiscal number.
                    varSqlSelect = varSqlSelect.Replace(" * ", " numlan, numdoc, sersub, datsai, datdoc, datatu, usuatu, codfil, situac, especi  ");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlSelect, "funcGetOutBoundTableFisacsAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetOutBoundTableFisacsAsync");
                    var varDocList = await pclsDatabase.funcQueryAsync<fisacs>(varSqlSelect);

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

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetOutBoundTableFisacsAsync");

                    // This list step also receives the connection, because it runs a second query
                    // per row to find the key.
                    var varclsReturnListFunc = await funcGetOutBoundTableFisacsListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varclsReturnListFunc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnListFunc);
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
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundTableFisacsAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Resolves each exit row's key and passes the result to funcProcessDocAsync, checkpointing
        /// datatu under CNPJ plus "-FISACS" every 100 rows in scan mode. Rows whose key cannot be
        /// resolved are skipped with no error.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcGetOutBoundTableFisacsListItemAsync(intDatabase pclsDatabase, IEnumerable<fisacs> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                var varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundTableFisacsListItemAsync");

                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-FISACS", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        // Set before the key lookup, so rows whose key is not found still move the
                        // pointer.
                        varPointerStr = varItem.datatu.ToString("yyyy-MM-dd");

                        var varExtDocModel = await funcGetDocDetailAsync(pclsDatabase, pclsFilial, varItem);
                        if (varExtDocModel == null)
                        {
                            continue;
                        }

                        var varclsReturnItemFunc = await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        if (varclsReturnItemFunc.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnItemFunc);
                        }

                        varPointerStr = varItem.datatu.ToString("yyyy-MM-dd");
                    }
                    catch (Exception ex)
                    {
                        var varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // The first error ends the page and skips the final save, so the next scan
                    // restarts from the last checkpointed day.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-FISACS", varPointerStr);
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundTableFisacsListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the ExtDocModel for one exit row by finding its key in the table that matches
        /// especi: "NF" in estnot, "CTRC" in rodcon. Any other especi, a missing match or a key
        /// shorter than 44 characters returns null, which callers treat as a skip.
        /// </summary>
        private async System.Threading.Tasks.Task<ExtDocModel> funcGetDocDetailAsync(intDatabase pclsDatabase, FilialView pclsFilial, fisacs pDocHeader)
        {
            var varclsExtModel = new ExtDocModel();

            if (clsFunction.IsEqual(pDocHeader.especi, "NF"))
            {
                var varclsEstnot = await funcGetEstnotAsync(pclsDatabase, pclsFilial, pDocHeader);
                if (varclsEstnot == null)
                {
                    return null;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process NFe DocKey " + varclsEstnot.nfe_id, "funcGetDocDetailAsync");

                if (clsFunction.IsEmpty(varclsEstnot.nfe_id))
                {
                    return null;
                }

                // Same 44-character minimum as the entry readers.
                if (varclsEstnot.nfe_id.Length < 44)
                {
                    return null;
                }

                varclsExtModel.Chave = varclsEstnot.nfe_id;
            }
            else if (clsFunction.IsEqual(pDocHeader.especi, "CTRC"))
            {
                var varclsRodcon = await funcGetRodconAsync(pclsDatabase, pclsFilial, pDocHeader);
                if (varclsRodcon == null)
                {
                    return null;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process CTe DocKey " + varclsRodcon.cte_id, "funcGetDocDetailAsync");

                if (clsFunction.IsEmpty(varclsRodcon.cte_id))
                {
                    return null;
                }

                if (varclsRodcon.cte_id.Length < 44)
                {
                    return null;
                }

                varclsExtModel.Chave = varclsRodcon.cte_id;
            }
            else
            {
                // Unknown kinds are traced at Info level, not as errors, together with the row's
                // number and dates.
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Erro process Especi " + pDocHeader.especi + " não identificado. ", "funcGetDocDetailAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> numdoc: {pDocHeader.numdoc}, datsai: {pDocHeader.datsai}, datdoc: {pDocHeader.datdoc}, datatu: {pDocHeader.datatu}", "funcGetDocDetailAsync");
                return null;
            }

            // Both fiscal dates come from datdoc here, and the fiscal number is numlan rather than
            // numdoc.
            varclsExtModel.DtEntFisc = pDocHeader.datdoc.ToString("yyyy.MM.dd");
            varclsExtModel.DtRegFisc = pDocHeader.datdoc.ToString("yyyy.MM.dd");
            varclsExtModel.UsRegFisc = pDocHeader.usuatu;
            varclsExtModel.DcNumFisc = pDocHeader.numlan.ToString();

            return varclsExtModel;
        }

        /// <summary>
        /// Finds the estnot row for an exit header by codfil, number and series. Several rows can
        /// share these, so the first one wins whose key, as read by _clsDataDoc.funcGetDocFromKey
        /// for this branch, gives Ano plus Mes equal to datdoc formatted as yyMM.
        /// </summary>
        private async System.Threading.Tasks.Task<estnot> funcGetEstnotAsync(intDatabase pclsDatabase, FilialView pclsFilial, fisacs pDocHeader)
        {
            string varSqlString = " SELECT codfil, codigo, sersub, nfe_id FROM estnot WHERE ";
            // Uses the header's own codfil, inserted as a number; numdoc and sersub are quoted
            // after funcSqlText doubles any single quote.
            varSqlString += string.Format(" codfil = {0} AND ", pDocHeader.codfil);
            varSqlString += " codigo = '" + funcSqlText(pDocHeader.numdoc) + "' AND ";
            varSqlString += " sersub = '" + funcSqlText(pDocHeader.sersub) + "' ";

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlString, "funcGetEstnotAsync");
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Document from Database", "funcGetEstnotAsync");

            var varDocList = await pclsDatabase.funcQueryAsync<estnot>(varSqlString);
            // A null result is treated as no rows, so the loop below needs no null check.
            if (varDocList == null)
            {
                varDocList = new List<estnot>();
            }

            estnot varclsItem = null;

            foreach (var varItem in varDocList)
            {
                // Rows with an empty key are passed over before cleaning; only rows that have a
                // key are cleaned and checked.
                if (!clsFunction.IsEmpty(varItem.nfe_id))
                {
                    varItem.nfe_id = Regex.Replace(varItem.nfe_id, "[^0-9 ]", "");
                    var varAnoMes = pDocHeader.datdoc.ToString("yyMM");
                    var varclsDoc = _clsDataDoc.funcGetDocFromKey(pclsFilial.CNPJ, varItem.nfe_id);

                    // Ano and Mes are joined as text, so the join must equal the four-character
                    // yyMM string exactly, which needs two characters in each part.
                    if (clsFunction.IsEqual(varclsDoc.Ano + varclsDoc.Mes, varAnoMes))
                    {
                        varclsItem = varItem;
                        break;
                    }
                }
            }

            // No match is traced at Info level and returned as null, which funcGetDocDetailAsync
            // turns into a skip.
            if (varclsItem == null)
            {
                var varMessage = "--> Documento não encontrado na tabela EstNot.";
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, varMessage, "funcGetEstnotAsync");
                return varclsItem;
            }

            varclsItem.nfe_id = clsFunction.funcGetValue(varclsItem.nfe_id, "");
            varclsItem.nfe_id = Regex.Replace(varclsItem.nfe_id, "[^0-9 ]", "");

            return varclsItem;
        }

        /// <summary>
        /// Same lookup for transport documents in rodcon, by codcon and sercon, taking the first
        /// row whose key's year and month match datdoc. Nothing is traced when no row matches.
        /// </summary>
        private async System.Threading.Tasks.Task<rodcon> funcGetRodconAsync(intDatabase pclsDatabase, FilialView pclsFilial, fisacs pDocHeader)
        {
            string varSqlString = " SELECT codfil, codcon, sercon, cte_id FROM rodcon WHERE ";
            varSqlString += string.Format(" codfil = {0} AND ", pDocHeader.codfil);
            varSqlString += " codcon = '" + funcSqlText(pDocHeader.numdoc) + "' AND ";
            varSqlString += " sercon = '" + funcSqlText(pDocHeader.sersub) + "' ";

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlString, "funcGetRodconAsync");
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Document from Database", "funcGetRodconAsync");

            var varDocList = await pclsDatabase.funcQueryAsync<rodcon>(varSqlString);
            if (varDocList == null)
            {
                varDocList = new List<rodcon>();
            }

            rodcon varclsItem = null;

            foreach (var varItem in varDocList)
            {
                // Here the key is cleaned before the emptiness test, so a key made only of other
                // characters counts as empty.
                varItem.cte_id = Regex.Replace(clsFunction.funcGetValue(varItem.cte_id, ""), "[^0-9 ]", "");

                if (!clsFunction.IsEmpty(varItem.cte_id))
                {
                    var varAnoMes = pDocHeader.datdoc.ToString("yyMM");
                    var varclsDoc = _clsDataDoc.funcGetDocFromKey(pclsFilial.CNPJ, varItem.cte_id);

                    if (clsFunction.IsEqual(varclsDoc.Ano + varclsDoc.Mes, varAnoMes))
                    {
                        varclsItem = varItem;
                        break;
                    }
                }
            }

            // Null when the query returned nothing or no row's month matched.
            return varclsItem;
        }

        /// <summary>
        /// Makes a value usable inside a quoted SQL literal by doubling each single quote, and
        /// turns null into empty text; O'X becomes O''X.
        /// </summary>
        private static string funcSqlText(string pValue)
        {
            return (pValue ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Row shape for estent; the property names match the column list the reader puts into its
        /// select.
        /// </summary>
        private class estent
        {
            public string numdoc { get; set; }
            public string nfe_id { get; set; }
            public DateTime datref { get; set; }
            public DateTime datinc { get; set; }
            public DateTime datatu { get; set; }
            public string usuinc { get; set; }
            public int codfil { get; set; }
            public string situac { get; set; }
        }

        /// <summary>
        /// Row shape for fisace; especi is declared but is not among the columns the reader
        /// selects.
        /// </summary>
        private class fisace
        {
            public string numdoc { get; set; }
            public string nfe_id { get; set; }
            public DateTime datent { get; set; }
            public DateTime datdoc { get; set; }
            public DateTime datatu { get; set; }
            public string usuatu { get; set; }
            public int codfil { get; set; }
            public string situac { get; set; }
            public string especi { get; set; }
        }

        /// <summary>
        /// Exit row header: numdoc, sersub and codfil drive the key lookups, especi chooses the key
        /// table, and datatu feeds the pointer.
        /// </summary>
        private class fisacs
        {
            public int numlan { get; set; }
            public string numdoc { get; set; }
            public string sersub { get; set; }
            public string especi { get; set; }
            public DateTime datsai { get; set; }
            public DateTime datdoc { get; set; }
            public DateTime datatu { get; set; }
            public string usuatu { get; set; }
            public int codfil { get; set; }
            public string situac { get; set; }
        }

        /// <summary>
        /// Invoice row, read only for its nfe_id key.
        /// </summary>
        private class estnot
        {
            public int codfil { get; set; }
            public string codigo { get; set; }
            public string sersub { get; set; }
            public string nfe_id { get; set; }
        }

        /// <summary>
        /// Transport document row, read only for its cte_id key.
        /// </summary>
        private class rodcon
        {
            public int codfil { get; set; }
            public string codcon { get; set; }
            public string sercon { get; set; }
            public string cte_id { get; set; }
        }

        /// <summary>
        /// Branch row read by the company sync: codcgc becomes the local branch key after cleaning,
        /// and codfil is both the external id and the resume pointer.
        /// </summary>
        private class rodfil
        {
            public int codfil { get; set; }
            public string razsoc { get; set; }
            public string sigluf { get; set; }
            public string codcgc { get; set; }
        }

    }

}
