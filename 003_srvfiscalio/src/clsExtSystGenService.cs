/*
 * Reads company rows and incoming and outgoing fiscal document rows from an external database
 * chosen by the ExtSyst configuration, and passes each usable document key on to
 * funcProcessDocAsync. The parameterless funcExecuteAsync does a full sync. It imports companies
 * first, then reads each company's "entradas" and "saidas" tables page by page from a stored date
 * pointer, saving that pointer as it goes so the next run resumes. The overload taking a document
 * list instead looks up each document's key directly and never moves a pointer. Every step
 * collects messages in a clsReturn; loops over rows stop at their first error, while loops over
 * companies keep going.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;

using System.Threading.Tasks;

using Newtonsoft.Json;
using NLog;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// varclsExtSyst, varclsTracer and _ConType, set in the constructor, are read by every method;
    /// both funcExecuteAsync overloads open the database through clsDbaFactory, run the readers and
    /// then close it, in that order.
    /// </summary>
    public class clsExtSystGenService : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// _ConType joins SysType and DbaType with " - ", e.g. SysType "ERP" and DbaType "ORACLE"
        /// give "ERP - ORACLE", the label that prefixes every trace line and error message here.
        /// </summary>
        public clsExtSystGenService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        public const string CONNECTION_NAME = "FISCAL.IO : Padrão";
        public const string CONNECTION_ID = "PROC-FISCAL-GENERIC";

        public bool funcHasInOutSync()
        {
            return true;
        }

        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Targeted run: for each document it resolves the company named by its Filial, rebuilds
        /// the company list for it, and runs the inbound and/or outbound readers restricted to that
        /// document's Chave. The company and list are only reloaded when Filial differs from the
        /// current company's CNPJ, so consecutive documents of the same company share one lookup.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // Starting from a blank FilialView makes a non-empty Filial on the first document
            // differ from the blank CNPJ, which triggers the first lookup.
            FilialView varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // With neither direction configured there is nothing to read, so the empty result
                // is returned before any database connection is requested; the finally block still
                // writes the end trace.
                if ((clsFunction.IsEmpty(varclsExtSyst.DFeDocIn)) && (clsFunction.IsEmpty(varclsExtSyst.DFeDocOut)))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                // The open result becomes the method's result; on error it is returned at once, so
                // no document is read and funcCloseAsync is not called.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                List<FilialView> varFilialList = new List<FilialView>();

                foreach (Document varclsDoc in pDocList)
                {

                    // funcGetFilialAsync can yield null for an unknown Filial; resetting to a
                    // blank instance keeps the CNPJ comparison below from dereferencing null and
                    // forces a fresh lookup for the next document.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Each direction runs only when its DFeDoc setting is filled; passing
                    // varclsDoc makes the readers filter by its key instead of by date and leaves
                    // the stored pointers untouched.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                }

                // Closing sits inside the try, so its messages are merged with the document
                // results; an exception before this point goes to the catch instead.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }

            catch (Exception ex)
            {
                // Any exception is traced with its stack and turned into an error message appended
                // to what the result already holds, so earlier messages are kept.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                string varMsg = "Erro na Integração via  " + _ConType + " " + ex.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));
            }

            finally
            {
                // Runs on every exit, including the early returns inside the try, so each "Inicio"
                // trace is paired with a "Fim".
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full run with no document filter. Companies are imported before the company list is
        /// read, so companies saved by that import are already in the list the document readers
        /// use. Unlike the other overload there is no early return when both DFeDoc settings are
        /// empty: the import still runs and only the readers are skipped.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                
                if ( varclsReturnFunc.HasError )
                {
                    return varclsReturnFunc;
                }
                
                // A failed import is merged but does not stop the run; the readers still work on
                // whatever companies the list returns.
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                List<FilialView> varFilialList = await funcGetFilialListAsync(null);

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    // A null document makes the readers use the date window and update the stored
                    // pointers.
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, null));
                }

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                   varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, null));
                }

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }

            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                string varMsg = "Erro na Integração via  " + _ConType + " " + ex.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));
            }

            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Row shape of the external companies table; its lowercased type name, "filiais", is the
        /// entity part of the table name built in funcGetCompaniesAsync. codigo is the ordering key
        /// and pointer, and ident becomes the company CNPJ.
        /// </summary>
        private class filiais
        {
            public int codigo { get; set; }
            public string ident { get; set; }
            public string nome { get; set; }
            public string estuf { get; set; }
            public bool ativo { get; set; }
        }

        /// <summary>
        /// Imports companies from the external table, from the stored company pointer upward in
        /// codigo order. Rows with a blank ident or not active are skipped, and when
        /// ForAllCompanies is empty only idents linked to this ExtSyst pass. Each accepted row
        /// updates or creates a FilialView and its codigo becomes the new pointer. The first error
        /// ends the import and returns at once.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;

                string varDbaType = pclsDatabase.funcGetDbaType();

                // The text form is what gets saved back; the integer form only feeds the SQL
                // filter.
                string varPointerStr = await funcGetFilialPointerAsync();

                int varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                // Pesquisa pelo Prefixo

                string varExtTableName = varclsExtSyst.TableSufixName;

                string varEntTableName = typeof(filiais).Name.ToLower();

                // "tabela" is replaced in any case, e.g. TableSufixName "erp_tabela" becomes
                // "erp_filiais"; "erp_" has no match, so the replace returns it unchanged and the
                // check below appends instead, also giving "erp_filiais".
                string varTableName = Regex.Replace(varExtTableName, "tabela", varEntTableName, RegexOptions.IgnoreCase);

                if (clsFunction.IsEqual(varTableName, varExtTableName))
                {
                    varTableName = varExtTableName + varEntTableName;
                }

                // Pesquisa Sql

                string varSql = "SELECT * FROM " + varTableName + " WHERE codigo >= " + varPointerInt.ToString();

                varSql += " ORDER BY codigo ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                IEnumerable<filiais> varDocList = await pclsDatabase.funcQueryAsync<filiais>(varSql);
                foreach (filiais varItem in varDocList)
                {
                    try
                    {
                        bool varNewItem = false;

                        // ident, nome and estuf are normalized before any check, so the cleaned
                        // ident is what gets tested, looked up and saved as CNPJ.
                        varItem.ident = clsFunction.funcClearSpecialCaracter(varItem.ident).Trim();
                        varItem.nome = clsFunction.funcGetValue(varItem.nome, "");
                        varItem.estuf = clsFunction.funcGetValue(varItem.estuf, "").Trim();

                        if (clsFunction.IsEmpty(varItem.ident))
                        {
                            continue;
                        }

                        if  ( !varItem.ativo)
                        {
                            continue;
                        }

                        // Every 100 counted rows the pointer is saved mid-run. varPointerStr
                        // changes only after a successful save, so the value saved is the codigo
                        // of the last company written, not of the current row. The counter grows
                        // for each active row with an ident, including rows later skipped by the
                        // link or state checks, and those skipped rows never move the pointer.
                        if ( (varCounter >= 100) && (!clsFunction.IsEmpty(varPointerStr) )  )
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        varCounter += 1;

                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            // Link check by ExtSyst ID and ident; with no link the company is not
                            // imported for this system.
                            ExtSystFilial varExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.ident);
                            if (varExtSystFilial == null)
                            {
                                continue;
                            }
                        }

                        // An unknown ident creates a new FilialView, which needs an Estado
                        // resolved from estuf; with no matching state the row is dropped and the
                        // new instance is never saved.
                        FilialView varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.ident, false);
                        if (varclsFilial == null)
                        {

                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                            Estado varclsEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.estuf);
                            if (varclsEstado == null)
                            {
                                continue;
                            }

                            varclsFilial.Estado = varclsEstado.Code;

                            varNewItem = true;

                        }

                        else
                        {

                            varNewItem = false;

                        }

                        // New and existing companies alike get CNPJ, Nome and ExtIdent
                        // overwritten; ExtIdent holds codigo as text and is later spliced into the
                        // " filial = " filter of the document queries, tying these companies to
                        // the document tables.
                        varclsFilial.CNPJ = varItem.ident;
                        varclsFilial.Nome = varItem.nome;
                        varclsFilial.ExtIdent = varItem.codigo.ToString();

                        // varNewItem passes on whether the instance came from funcNewFilialAsync.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varNewItem);

                        varPointerStr =  varItem.codigo.ToString();
                    }
                    catch (Exception exAux)
                    {
                        // A row failure is recorded with the row serialized to JSON; the HasError
                        // check below then returns at once, skipping the final pointer save, so
                        // only the last periodic save persists.
                        string varMsg = "Erro " + exAux.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, exAux, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Final save after a full pass; with no accepted rows it writes back the value
                // read at the start.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception exLocal)
            {
                varclsReturnFunc.AddException(exLocal);
            }

            // Errors from a row or from the outer catch are traced as one combined message before
            // the result is returned; the other readers below end the same way.
            if (varclsReturnFunc.HasError)
            {
                string varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMsg, "funcGetCompaniesAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the inbound reader for every company in turn. funcGetDFeTableInAsync reports
        /// failures through its result, so one company's error is merged and the next company is
        /// still read.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMsg, "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Row shape of the incoming documents table, whose entity name "entradas" comes from this
        /// type. dtdigi drives the date window, ordering and pointer, while dtlanc and dtdigi are
        /// passed on as the two fiscal dates.
        /// </summary>
        private class entradas 
        {
            public int filial { get; set; }
            public string docnum { get; set; }
            public string dockey { get; set; }
            public DateTime dtdigi { get; set; }
            public DateTime dtlanc { get; set; }
            public string usuario { get; set; }
        }

        /// <summary>
        /// Reads one company's incoming documents: either the rows matching pclsDoc's key or,
        /// without a document, all rows with a non-empty dockey from the stored date onward. The
        /// filter is built once and then paged by offset, each page going to
        /// funcGetInBoundListItemAsync until a page comes back empty or processing reports an
        /// error.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();

                // The pointer key is CNPJ plus "-ENTRADAS", so each company keeps separate inbound
                // and outbound positions; outbound uses "-SAIDAS".
                string varDBeDataSnapShot = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");

                // Without a stored pointer the first run starts 90 days before now.
                DateTime varDBeDateSnapShot = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varDBeDataSnapShot))
                {
                    varDBeDateSnapShot = clsFunction.funcGetDate(varDBeDataSnapShot);
                }

                // ExtIdent goes in unquoted; it holds the codigo set in funcGetCompaniesAsync.
                string varSqlTemplate = " filial = " + pclsFilial.ExtIdent + " ";

                if ( pclsDoc != null )
                {
                    // A targeted lookup ignores the date window entirely; doubling single quotes
                    // keeps the key inside the SQL literal, and a null Chave becomes an empty
                    // string.
                    varSqlTemplate += " AND dockey = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {

                    // Date comparison per dialect: Oracle formats the column as YYYY-MM-DD text,
                    // which sorts the same as the date; the SQL Server types cast the literal to
                    // Date; any other type compares the column with the plain literal.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dtdigi, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDBeDateSnapShot);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dtdigi >= cast('{0:yyyy-MM-dd}' as Date)", varDBeDateSnapShot);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dtdigi >= '{0:yyyy-MM-dd}'", varDBeDateSnapShot);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "dockey");

                }
                // Ascending order means the row dates, and so the pointer taken from them, only
                // move forward within a run.
                string varSqlOrder = " dtdigi ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDBeDataSnapShot, "funcGetDFeTableInAsync");

                // Pesquisa por pasginação

                bool varExitLoop = false;
                // varStartPosit is the row offset passed to funcGetSqlPage next to 1000 and grows
                // by each page's row count; the filter is fixed before the loop, so pointer saves
                // during processing do not shift the pages.
                int varStartPosit = 0;

                string varExtTableName = varclsExtSyst.TableSufixName;

                string varEntTableName = typeof(entradas).Name.ToLower();

                // Same naming rule as the companies table, e.g. "erp_tabela" becomes
                // "erp_entradas".
                string varTableName = Regex.Replace(varExtTableName, "tabela", varEntTableName, RegexOptions.IgnoreCase);
                if (clsFunction.IsEqual(varTableName, varExtTableName))
                {
                    varTableName = varExtTableName + varEntTableName;
                }

                do
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");

                    string varSql = pclsDatabase.funcGetSqlPage<entradas>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, pTableName: varTableName, pFields: "*");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableInAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableInAsync");

                    // For SQL Server the whole statement is upper-cased, literals included; dates
                    // and the numeric filial are unaffected, but a dockey literal is compared in
                    // upper case.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSql = varSql.ToUpper();
                    }

                    IEnumerable<entradas> varDocList = await pclsDatabase.funcQueryAsync<entradas>(varSql);
                    // A null or empty page ends paging; with offset paging an empty page means
                    // every matching row has been read.
                    if ((varDocList == null))
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableInAsync");

                    // A processing error stops paging for this company, leaving the stored pointer
                    // at its last save.
                    clsReturn varrclsReturn = await funcGetInBoundListItemAsync(varDocList, pclsFilial, pclsDoc);
                    if (varrclsReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varrclsReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();

                } while (!varExitLoop);
            }
            catch (Exception exLocal)
            {
                varclsReturnFunc.AddException(exLocal);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes one page of incoming rows. Each row's dtdigi becomes the candidate pointer
        /// before its key is checked, so rows with empty or short keys still advance it. The
        /// pointer is saved every 100 rows and after the page, and only in untargeted runs. Counter
        /// and pointer are local, so each page starts counting from zero.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundListItemAsync(IEnumerable<entradas> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");

                        // The check runs before the current row updates varPointerStr, so the save
                        // records the previous row's date: on the 101st row it stores the 100th
                        // row's dtdigi. Because the query uses >=, rows on that date are read
                        // again next run. When pclsDoc is set the counter is never reset and
                        // nothing is saved.
                        if (varCounter >= 100)
                        {
                            if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                            {
                                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);

                                varCounter = 0;
                            }
                        }
                        varCounter += 1;

                        varPointerStr = varItem.dtdigi.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.dockey, "funcGetInBoundListItemAsync");

                        if (clsFunction.IsEmpty(varItem.dockey))
                        {
                            continue;
                        }

                        // Keys shorter than 44 characters are skipped, after the pointer has
                        // already moved past them.
                        if (varItem.dockey.Length < 44)
                        {
                            continue;
                        }

                        // dtlanc maps to DtEntFisc and dtdigi to DtRegFisc, both written with dots
                        // (yyyy.MM.dd), unlike the dashed pointer format.
                        Connect.ExtDocModel varclsExtDocModel = new Connect.ExtDocModel()
                        {
                            Chave = varItem.dockey,
                            DtEntFisc = varItem.dtlanc.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtdigi.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.usuario,
                            DcNumFisc = varItem.docnum


                        };

                        // Only error results are merged, so successful documents leave no messages
                        // here; the HasError check below then ends the page at the first failing
                        // document and the end-of-page pointer save is skipped.
                        clsReturn varDFeDoc = await funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);
                        if (varDFeDoc.HasError)
                        {
                            varclsReturnFunc.AddRange(varDFeDoc);
                        }
                    }
                    catch (Exception exAux)
                    {
                        string varMsg = "Erro " + exAux.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, exAux, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // The end-of-page save records the last row's date, whether that row was processed
                // or skipped.
                if ( (!clsFunction.IsEmpty(varPointerStr) ) && ( pclsDoc == null) )
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                }

            }
            catch (Exception exLocal)
            {
                varclsReturnFunc.AddException(exLocal);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetInBoundListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the outbound reader for every company; as with inbound, one company's error is
        /// merged and the others are still read.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMsg, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Row shape of the outgoing documents table, whose entity name "saidas" comes from this
        /// type; dtemit drives the window, ordering and pointer, and dtauto is passed on as
        /// DtEntFisc.
        /// </summary>
        private class saidas
        {
            public int filial { get; set; }
            public string docnum { get; set; }
            public string dockey { get; set; }
            public DateTime dtemit { get; set; }
            public DateTime dtauto { get; set; }
            public string usuario { get; set; }
        }

        /// <summary>
        /// Mirrors funcGetDFeTableInAsync for outgoing documents, with dtemit in place of dtdigi,
        /// the "-SAIDAS" pointer key, the saidas table and a different default start.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();

                string varDBeDataSnapShot = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida", "funcGetDFeTableOutAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");

                // There is no look-back here: without a stored pointer the first run reads only
                // documents emitted from today onward, since only the date part reaches the
                // filter.
                DateTime varDBeDateSnapShot = DateTime.Now;
                if (!clsFunction.IsEmpty(varDBeDataSnapShot))
                {
                    varDBeDateSnapShot = clsFunction.funcGetDate(varDBeDataSnapShot);
                }

                string varSqlTemplate = " filial = " + pclsFilial.ExtIdent + " ";

                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND dockey = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {

                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dtemit, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDBeDateSnapShot);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dtemit >= cast('{0:yyyy-MM-dd}' as Date)", varDBeDateSnapShot);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dtemit >= '{0:yyyy-MM-dd}'", varDBeDateSnapShot);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "dockey");

                }

                string varSqlOrder = " dtemit ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDBeDataSnapShot, "funcGetDFeTableOutAsync");

                // Pesquisa por pagsinação

                bool varExitLoop = false;
                int varStartPosit = 0;

                string varExtTableName = varclsExtSyst.TableSufixName;

                string varEntTableName = typeof(saidas).Name.ToLower();

                // e.g. "erp_tabela" becomes "erp_saidas".
                string varTableName = Regex.Replace(varExtTableName, "tabela", varEntTableName, RegexOptions.IgnoreCase);
                if (clsFunction.IsEqual(varTableName, varExtTableName))
                {
                    varTableName = varExtTableName + varEntTableName;
                }

                do
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");

                    string varSql = pclsDatabase.funcGetSqlPage<saidas>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, pTableName: varTableName, pFields: "*");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableOutAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableOutAsync");

                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSql = varSql.ToUpper();
                    }

                    IEnumerable<saidas> varDocList = await pclsDatabase.funcQueryAsync<saidas>(varSql);
                    if ((varDocList == null))
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableOutAsync");

                    clsReturn varrclsReturn = await funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varrclsReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varrclsReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();

                } while (!varExitLoop);
            }
            catch (Exception exLocal)
            {
                varclsReturnFunc.AddException(exLocal);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetDFeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Mirrors funcGetInBoundListItemAsync: dtemit is the pointer under "-SAIDAS", saved every
        /// 100 rows and after the page only in untargeted runs, and rows with empty or short keys
        /// are skipped after moving it.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundListAsync(intDatabase pclsDatabase, IEnumerable<saidas> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundListAsync");

                        // As on the inbound side, the save stores the previous row's dtemit,
                        // because the current row updates varPointerStr only after this check.
                        if (varCounter >= 100)
                        {
                            if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                            {
                                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);

                                varCounter = 0;
                            }
                        }
                        varCounter += 1;

                        varPointerStr = varItem.dtemit.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.dockey, "funcGetOutBoundListAsync");

                        if (clsFunction.IsEmpty(varItem.dockey))
                        {
                            continue;
                        }

                        if (varItem.dockey.Length < 44)
                        {
                            continue;
                        }

                        // dtauto maps to DtEntFisc and dtemit to DtRegFisc; as on the inbound
                        // side, the date that drives the window ends up in DtRegFisc.
                        Connect.ExtDocModel varclsExtDocModel = new Connect.ExtDocModel()
                        {
                            Chave = varItem.dockey,
                            DtEntFisc = varItem.dtauto.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtemit.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.usuario,
                            DcNumFisc = varItem.docnum
                        };

                        clsReturn varDFeDoc = await funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);
                        if (varDFeDoc.HasError)
                        {
                            varclsReturnFunc.AddRange(varDFeDoc);
                        }
                    }
                    catch (Exception exAux)
                    {
                        string varMsg = "Erro " + exAux.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, exAux, ""));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Skipped for targeted runs, so looking up one document never moves the stored
                // outbound position.
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                }

            }
            catch (Exception exLocal)
            {
                varclsReturnFunc.AddException(exLocal);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage, "funcGetOutBoundListAsync");
            }

            return varclsReturnFunc;
        }
    }
}
