/*
 * Imports companies and fiscal documents (DFe) from an external system's database by running SQL
 * text configured for that system, one configuration per channel type. The overload without
 * arguments opens the database, saves branches from the "por Empresa" query, then reads each
 * branch's inbound ("Emitidos por Terceiro") and outbound ("Emitidos pela Empresa") documents,
 * starting from a date pointer saved per branch and direction. The overload taking a document list
 * filters those queries to each document's key instead and saves no pointer. The query builders
 * splice filters into the configured SQL, page through results with intDatabase.funcGetSqlPage,
 * and pass each row, read as a column dictionary, to a processor that saves a branch or hands a
 * document to funcProcessDocAsync. Pointers are read before a pass and written after it through
 * the funcGet and funcSet pointer methods. Errors are collected into clsReturn and traced rather
 * than thrown to the caller.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using plugin.fiscal.io;
using srv.fiscal.io.Connect;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// The fields varclsExtSyst, varclsTracer and _ConType, the PERPAGE size, the pointer getters
    /// and setters, the _clsData accessors and funcProcessDocAsync used below all come from
    /// clsAbsConnect.
    /// </summary>
    public class clsExtSystSQLCustom : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "FISCAL.IO : Customizada (SQL)";
        public const string CONNECTION_ID = "PROC-FISCAL-SQL-CUSTOM";
        public int CurrentReadPos = 0;

        /// <summary>
        /// Loads the ChannelSql configuration for this external system by its type: "por Empresa",
        /// "Emitidos por Terceiro" or "Emitidos pela Empresa".
        /// </summary>
        clsDataChannelSql varclsDataChannelSql = new clsDataChannelSql();

        /// <summary>
        /// _ConType is built as "&lt;SysType&gt; - &lt;DbaType&gt;" and follows "Conexão via " in
        /// every trace line this class writes.
        /// </summary>
        public clsExtSystSQLCustom(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        public bool funcHasInOutSync()
        {
            return true;
        }

        public bool funcHasTablePrefixName()
        {
            return false;
        }

        /// <summary>
        /// Syncs a given list of documents. Each document's branch is resolved, and its inbound and
        /// outbound queries are filtered to that document's key. In this mode no pointer filter is
        /// applied and no pointer is saved.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // When neither direction is configured, the method returns an empty result without
                // opening the database. The finally block still traces the end.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                // The database is opened once and shared by every query below. On an open error
                // the method returns at once, and the finally block still writes the end trace.
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                var varFilialList = new List<FilialView>();

                foreach (var varclsDoc in pDocList)
                {
                    // If the previous lookup left varclsFilial null, it is recreated blank so the
                    // CNPJ comparison below can run.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // The branch and its list are looked up only when this document's branch
                    // differs from the previous document's. For example, documents for branches A,
                    // A, B, A cause three lookups.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Each configured direction runs for this document. Passing the document
                    // switches the table readers from branch and pointer filtering to key
                    // filtering.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                }

                // The messages from closing are appended after those gathered for every document.
                var varclsReturnLogFunc = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnLogFunc);
            }
            catch (Exception ex)
            {
                // Any exception ends the whole run. It is traced with its stack trace and recorded
                // as an error with code 9999 instead of being rethrown.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                var varstrException = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varstrException, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full pointer-based sync: opens the database, imports companies, then reads inbound and
        /// outbound documents for every branch from each branch's saved pointer. Unlike the
        /// overload above, it does not return early when neither direction is configured, so
        /// companies are still imported.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Companies are imported before the branch list is read, so branches saved by this
                // step can be part of the list used below. Errors from this step are added to the
                // result but do not stop the document steps.
                var varclsReturnLocalFunc = await funcGetCompaniesAsync(varclsDatabase);
                varclsReturnFunc.AddRange(varclsReturnLocalFunc);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                // null is passed where the other overload passes the current document's branch.
                var varFilialList = await funcGetFilialListAsync(null);

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    // A null document makes the table readers filter by branch and saved pointer,
                    // and then save the new pointer.
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, null));
                }

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, null));
                }

                var varclsReturnLogFunc = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnLogFunc);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                var varstrException = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varstrException, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads the saved company pointer, runs the "por Empresa" query from it in pages of 100
        /// rows, and saves the codigo of the last company processed as the new pointer. A missing
        /// configuration gives error 0001. Any exception is recorded in the result.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varPointerStr = await funcGetFilialPointerAsync();

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Ponteiro inicial: " + varPointerStr, "funcGetCompaniesAsync");

                var channelItem = await varclsDataChannelSql.funcGetItemByKeyAndTypeAsync(varclsExtSyst.ID, "por Empresa");

                if (channelItem == null)
                {
                    // Without a "por Empresa" configuration nothing is queried and the saved
                    // pointer is left as it was.
                    varclsReturnFunc.AddMessage(new clsMessage("E", "0001", "Nenhuma configuração SQL encontrada", null, ""));
                    return varclsReturnFunc;
                }

                var varLastPointer = await GeraQuerySQL(pclsDatabase, 100, channelItem, varPointerStr);
                // The pointer is written even when no row was saved; in that case it is the same
                // value that was read.
                await funcSetFilialPointerAsync(varLastPointer);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Ponteiro final: " + varLastPointer, "funcGetCompaniesAsync");
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the inbound reader for each branch in turn and merges the results. An exception
        /// stops the remaining branches. Errors from any branch are traced once more here as one
        /// combined message.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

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
                var varstrError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varstrError, "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads one branch's inbound documents. Its pointer key is "&lt;CNPJ&gt;-ENTRADAS", the
        /// same key funProcessDFeDocList writes to for docType "ENTRADAS". With no saved pointer,
        /// reading starts 90 days before now.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varPointerKey = pclsFilial.CNPJ + "-ENTRADAS";
                var varPointerStr = await funcGetDFePointerAsync(varPointerKey);

                // Example: a run on day D with no saved pointer passes D minus 90 days, formatted
                // yyyy-MM-dd, as the starting date.
                var varDateTime = DateTime.Now.AddDays(-90);

                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varDateTime = clsFunction.funcGetDate(varPointerStr);
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando documentos de entrada", "funcGetDFeTableInAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Data base inicial: {varDateTime}", "funcGetDFeTableInAsync");

                // A missing "Emitidos por Terceiro" configuration is error 0001 for this branch
                // only; the other branches in the list still run.
                var channelItem = await varclsDataChannelSql.funcGetItemByKeyAndTypeAsync(varclsExtSyst.ID, "Emitidos por Terceiro");

                if (channelItem == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "0001", "Nenhuma configuração SQL encontrada", null, ""));
                    return varclsReturnFunc;
                }

                // Without a document, the configured SQL gets an equality filter that sets the
                // column aliased "filial" to the branch's ExtIdent. With a document, the column
                // aliased "dockey" is set to its key. The filter is written into the loaded
                // channelItem's SqlStr before paging.
                if (pclsDoc == null)
                {
                    channelItem.SqlStr = AddFilialFilterToQuery(channelItem.SqlStr, pclsFilial.ExtIdent);
                }
                else
                {
                    channelItem.SqlStr = AddDocumentFilterToQuery(channelItem.SqlStr, pclsDoc.Chave);
                }

                // In pointer mode the date becomes the ">=" pointer filter. In document mode
                // GeraQueryDFeSQL does not use it.
                var varLastPointer = await GeraQueryDFeSQL(pclsDatabase, PERPAGE, channelItem, varDateTime.ToString("yyyy-MM-dd"), pclsFilial, pclsDoc, "ENTRADAS");

                // Only pointer mode saves, and only a non-empty pointer, so a document-driven run
                // never moves the branch's pointer.
                if (pclsDoc == null && !clsFunction.IsEmpty(varLastPointer))
                {
                    await funcSetDFePointerAsync(varPointerKey, varLastPointer);
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro final salvo: " + varLastPointer, "funcGetDFeTableInAsync");
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varstrError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varstrError, "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the outbound reader for each branch in turn and merges the results. An exception
        /// stops the remaining branches, and errors are traced once more here as one message.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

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
                var varstrError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varstrError, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same flow as funcGetDFeTableInAsync, but for documents issued by the branch itself. It
        /// uses the "Emitidos pela Empresa" configuration and the pointer key
        /// "&lt;CNPJ&gt;-SAIDAS", which matches docType "SAIDAS" in funProcessDFeDocList.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varPointerKey = pclsFilial.CNPJ + "-SAIDAS";
                var varPointerStr = await funcGetDFePointerAsync(varPointerKey);

                var varDateTime = DateTime.Now.AddDays(-90);

                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varDateTime = clsFunction.funcGetDate(varPointerStr);
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando documentos de saída", "funcGetDFeTableOutAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Data base inicial: {varDateTime}", "funcGetDFeTableOutAsync");

                var channelItem = await varclsDataChannelSql.funcGetItemByKeyAndTypeAsync(varclsExtSyst.ID, "Emitidos pela Empresa");

                if (channelItem == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "0001", "Nenhuma configuração SQL encontrada", null, ""));
                    return varclsReturnFunc;
                }

                if (pclsDoc == null)
                {
                    channelItem.SqlStr = AddFilialFilterToQuery(channelItem.SqlStr, pclsFilial.ExtIdent);
                }
                else
                {
                    channelItem.SqlStr = AddDocumentFilterToQuery(channelItem.SqlStr, pclsDoc.Chave);
                }

                // The date becomes the ">=" pointer filter only when pclsDoc is null.
                var varLastPointer = await GeraQueryDFeSQL(pclsDatabase, PERPAGE, channelItem, varDateTime.ToString("yyyy-MM-dd"), pclsFilial, pclsDoc, "SAIDAS");

                if (pclsDoc == null && !clsFunction.IsEmpty(varLastPointer))
                {
                    await funcSetDFePointerAsync(varPointerKey, varLastPointer);
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro final salvo: " + varLastPointer, "funcGetDFeTableOutAsync");
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varstrError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varstrError, "funcGetDFeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Pages through the company query using a "&gt;=" filter on pPointerStr. It returns the
        /// pointer that funProcessDocList left after the last page, or pPointerStr when no row was
        /// saved. Example with limit 100: 250 matching rows are read at offsets 0, 100 and 200, and
        /// the 50-row page ends the loop.
        /// </summary>
        private async Task<string> GeraQuerySQL(intDatabase varclsDatabase, int limit, ChannelSql pChannelSQL, string pPointerStr, bool testConection = false)
        {
            string idColumn = pChannelSQL.Pointer;
            string originalSql = pChannelSQL.SqlStr;
            bool varIsSqlSelect = funcIsSqlSelect(originalSql);
            // Without a full SELECT statement, the select list passed to funcGetSqlPage is just
            // the pointer column, or empty when none is configured.
            string varSqlSelect = idColumn ?? "";

            string varLastSeq = pPointerStr;
            int varPage = 0;

            bool varDone = false;

            while (!varDone)
            {
                // The filter is built from pPointerStr on every page, not from the advancing
                // varLastSeq. This keeps the offsets aligned with one fixed result set.
                string varstrFilter = funcGetFilterByPointer(idColumn, pPointerStr, pChannelSQL, true);

                if (varIsSqlSelect)
                {
                    // varSqlSelect becomes the configured text before its WHERE, with the SELECT
                    // keyword removed. It therefore includes the FROM part, for example "a, b FROM
                    // t".
                    varSqlSelect = funcGetSqlSelect(originalSql, false);
                }

                string pstrSQL = string.Empty;

                if (varIsSqlSelect)
                {
                    // The configured WHERE condition and the pointer filter are joined with AND,
                    // and either one may be absent.
                    string varstrFilterSql = funcGetSqlFilter(originalSql);
                    if (!clsFunction.IsEmpty(varstrFilterSql) && !clsFunction.IsEmpty(varstrFilter))
                    {
                        varstrFilterSql += " AND " + varstrFilter;
                    }
                    else if (!clsFunction.IsEmpty(varstrFilter))
                    {
                        varstrFilterSql = varstrFilter ?? "";
                    }

                    // The saved pointer is the ">=" filter of the run; the offset is the page start.
                    pstrSQL = varclsDatabase.funcGetSqlPage<object>(varstrFilterSql, idColumn, limit,
                                                     varPage * limit,
                                                     null, "#null#", varSqlSelect);

                    // "#null#" is passed as the table name, and any resulting "FROM #null#" is
                    // removed, because the FROM part already sits inside varSqlSelect.
                    pstrSQL = pstrSQL.Replace("FROM #null#", "");
                }
                else
                {
                    // Text that is not a full SELECT is passed to funcGetSqlPage as the source,
                    // together with the pointer filter.
                    pstrSQL = varclsDatabase.funcGetSqlPage<object>(varstrFilter, idColumn, limit, varPage * limit, null,
                                                     originalSql, varSqlSelect);
                }

                // For Oracle, the first replacement puts the select list after every "SELECT *".
                // The second turns any "SELECT <list> FROM" back into "SELECT * FROM". So a
                // "SELECT *" directly followed by " FROM" comes out as it went in, while one
                // followed by anything else keeps the configured list.
                if (clsFunction.IsEqual(varclsExtSyst.DbaType, "ORACLE"))
                {
                    pstrSQL = pstrSQL.Replace("SELECT *", "SELECT " + varSqlSelect);
                    pstrSQL = pstrSQL.Replace("SELECT " + varSqlSelect + " FROM", "SELECT * FROM");
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                                          "--> Query realizada: " + pstrSQL, "GeraQuerySQL");

                IEnumerable<object> varDocList = await varclsDatabase.funcQueryAsync<object>(pstrSQL);

                // An empty page ends the loop. In test mode the loop stops after the first query
                // without processing any row, so the pointer is returned unchanged.
                if ((varDocList == null || varDocList.Count() < 1) | testConection)
                {
                    varDone = true;
                    break;
                }

                varLastSeq = await funProcessDocList(varDocList, pChannelSQL, varclsDatabase, varLastSeq, testConection);
                varPage++;

                // A page shorter than limit means no rows remain; a full page moves on to the next
                // offset.
                if (varDocList.Count() < limit)
                {
                    varDone = true;
                }
            }

            return varLastSeq;
        }
        /// <summary>
        /// Turns each company row into a FilialView and saves it. Returns the codigo of the last
        /// row saved, or currentPointer if none was saved. A row is skipped when its identifier is
        /// empty, ativo is "FALSE" or "X", the system lacks a link to that identifier while
        /// ForAllCompanies is empty, or a new branch's state is unknown.
        /// </summary>
        private async Task<string> funProcessDocList(IEnumerable<dynamic> documents, ChannelSql config, intDatabase pclsDatabase, string currentPointer, bool testConection = false)
        {
            string varLastSequencial = currentPointer;

            foreach (var varRowLine in documents)
            {
                try
                {
                    // Each row must be castable to a string-keyed dictionary. A row that isn't
                    // throws here, is traced with its JSON by the catch below, and is skipped.
                    IDictionary<string, object> row = (IDictionary<string, object>)varRowLine;

                    // Each field takes the first non-null column among the listed names, or an
                    // empty string when none is found.
                    var programItem = new
                    {
                        codigo = GetValueFromDict(row, "codigo", "CODIGO", "extident"),
                        ident = GetValueFromDict(row, "ident", "IDENT", "cnpj", "CNPJ"),
                        nome = GetValueFromDict(row, "nome", "NOME", "razaosocial", "RAZAOSOCIAL"),
                        estuf = GetValueFromDict(row, "estuf", "ESTUF", "uf", "estado"),
                        ativo = GetValueFromDict(row, "ativo", "ATIVO")
                    };

                    // The identifier becomes the branch's CNPJ, so it is passed through
                    // funcClearSpecialCaracter and trimmed before any lookup uses it.
                    string processedIdent = clsFunction.funcClearSpecialCaracter(programItem.ident).Trim();
                    string processedNome = clsFunction.funcGetValue(programItem.nome, "");
                    string processedEstuf = clsFunction.funcGetValue(programItem.estuf, "").Trim();

                    if (clsFunction.IsEmpty(processedIdent))
                    {
                        continue;
                    }

                    if (clsFunction.IsEqual(programItem.ativo, "FALSE", true) ||
                        clsFunction.IsEqual(programItem.ativo, "X", true))
                    {
                        continue;
                    }

                    // When ForAllCompanies is empty, only identifiers that have a link record for
                    // this external system are imported.
                    if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                    {
                        var varclsExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, processedIdent);

                        if (varclsExtSystFilial == null)
                        {
                            continue;
                        }
                    }

                    FilialView varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(processedIdent, false);

                    bool blnNewFilial = false;

                    // An unknown CNPJ creates a new branch, which needs a state found by the row's
                    // UF. If no state is found, the row is skipped before anything is saved.
                    if (varclsFilial == null)
                    {
                        varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                        var estado = await _clsDataEstado.funcGetItemBySiglaAsync(processedEstuf);

                        if (estado == null)
                        {
                            continue;
                        }

                        varclsFilial.Estado = estado.Code;
                        blnNewFilial = true;
                    }

                    // Existing branches are updated as well: CNPJ, name and ExtIdent are
                    // overwritten from the row. ExtIdent is the value AddFilialFilterToQuery later
                    // compares against the column aliased "filial".
                    varclsFilial.CNPJ = processedIdent;
                    varclsFilial.Nome = processedNome;
                    varclsFilial.ExtIdent = programItem.codigo.ToString();

                    varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, blnNewFilial);

                    // The pointer advances only for rows that reach the save. Skipped or failing
                    // rows leave it as it was, and since the last saved row wins, the result
                    // follows the query's row order.
                    varLastSequencial = programItem.codigo;

                    if (testConection)
                    {
                        break;
                    }

                }
                catch (Exception ex)
                {
                    var logMessage = string.Format("Erro {0} on Object {1}", ex.Message, JsonConvert.SerializeObject(varRowLine));
                    varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Processamento", logMessage, "funProcessDocList");
                }
            }

            return varLastSequencial;
        }
        /// <summary>
        /// Pages through document rows. Each new page comes from the "&gt;=" pointer filter at
        /// offset 0; only a page that leaves the pointer where it was is followed by the next page
        /// of the same filter. Rows dated on the pointer day are therefore read again on the next
        /// page and the next run. The loop ends on an empty page or on a page shorter than limit.
        /// </summary>
        private async Task<string> GeraQueryDFeSQL(intDatabase varclsDatabase, int limit, ChannelSql pChannelSQL, string pPointerStr, FilialView pclsFilial, Document pclsDoc, string docType = "ENTRADAS", bool testConection = false)
        {
            string idColumn = pChannelSQL.Pointer;
            string originalSql = pChannelSQL.SqlStr;
            bool varIsSqlSelect = funcIsSqlSelect(originalSql);
            string varSqlSelect = idColumn ?? "";

            // The starting pointer is normalised as well, so the comparison after the first page
            // compares two bare dates.
            string varPointerStrNormalized = NormalizePointerValue(pPointerStr);
            // varStartPosit is the offset within the result set of the current pointer value. It
            // returns to 0 whenever the pointer moves.
            int varStartPosit = 0;

            bool varDone = false;

            while (!varDone)
            {
                string varstrFilter = string.Empty;

                // In document mode no pointer filter is built, because the configured SQL already
                // carries the key filter.
                if (pclsDoc == null)
                {
                    varstrFilter = funcGetFilterByPointer(idColumn, varPointerStrNormalized, pChannelSQL, true);
                }

                if (varIsSqlSelect)
                {
                    varSqlSelect = funcGetSqlSelect(originalSql, false);
                }

                string pstrSQL = string.Empty;

                if (pclsDoc != null)
                {
                    // In document mode the key-filtered SQL runs as it stands, with no paging
                    // added.
                    pstrSQL = originalSql;
                }
                else if (varIsSqlSelect)
                {
                    string varstrFilterSql = funcGetSqlFilter(originalSql);
                    if (!clsFunction.IsEmpty(varstrFilterSql) && !clsFunction.IsEmpty(varstrFilter))
                    {
                        varstrFilterSql += " AND " + varstrFilter;
                    }
                    else if (!clsFunction.IsEmpty(varstrFilter))
                    {
                        varstrFilterSql = varstrFilter ?? "";
                    }

                    pstrSQL = varclsDatabase.funcGetSqlPage<object>(varstrFilterSql, idColumn, limit,
                                                     varStartPosit,
                                                     null, "#null#", varSqlSelect);

                    pstrSQL = pstrSQL.Replace("FROM #null#", "");

                    // These replacements work the same way as in GeraQuerySQL: a "SELECT *"
                    // directly followed by " FROM" ends unchanged. Here they apply only to full
                    // SELECT statements.
                    if (clsFunction.IsEqual(varclsExtSyst.DbaType, "ORACLE"))
                    {
                        pstrSQL = pstrSQL.Replace("SELECT *", "SELECT " + varSqlSelect);
                        pstrSQL = pstrSQL.Replace("SELECT " + varSqlSelect + " FROM", "SELECT * FROM");
                        pstrSQL = pstrSQL.Replace("SELECT " + varSqlSelect + " FROM", "SELECT * FROM");
                    }
                }
                else if (!clsFunction.IsEmpty(varstrFilter))
                {
                    // For text that is not a full SELECT, the source is paged with the pointer
                    // filter, or with no filter when the pointer is empty.
                    pstrSQL = varclsDatabase.funcGetSqlPage<object>(varstrFilter, idColumn, limit, varStartPosit, null,
                                                     originalSql, varSqlSelect);
                }
                else
                {
                    pstrSQL = varclsDatabase.funcGetSqlPage<object>(string.Empty, idColumn, limit, varStartPosit, null,
                                                     originalSql, varSqlSelect);
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                                          "--> Query paginada: " + pstrSQL, "GeraQueryDFeSQL");

                IEnumerable<object> varDocList = await varclsDatabase.funcQueryAsync<object>(pstrSQL);

                if ((varDocList == null || varDocList.Count() < 1) | testConection)
                {
                    varDone = true;
                    break;
                }

                // Normalising keeps the pointer as a bare date, so funcGetFilterByPointer compares
                // whole days. A full page on one pointer value moves the offset to the next page.
                string varPrevPointer = varPointerStrNormalized;
                varPointerStrNormalized = await funProcessDFeDocList(varDocList, pChannelSQL, varclsDatabase, pclsFilial, pclsDoc, idColumn, varPointerStrNormalized, docType, testConection);
                varPointerStrNormalized = NormalizePointerValue(varPointerStrNormalized);
                // Example with limit 50, starting at day D: a full page whose last row is dated
                // D+2 sets the pointer to D+2 and the offset to 0. A full page whose last row is
                // still dated D keeps D and moves the offset to 50. The pointer comes from the
                // page's last row, not its latest date.
                varStartPosit = clsFunction.IsEqual(varPointerStrNormalized, varPrevPointer) ? varStartPosit + limit : 0;

                if (varDocList.Count() < limit)
                {
                    varDone = true;
                }
            }

            // Returns the last normalised pointer reached, or the normalised starting pointer when
            // the first page is empty.
            return varPointerStrNormalized;
        }

        /// <summary>
        /// Sends each row that has a key of at least 44 characters and at least one readable date
        /// to funcProcessDocAsync. Returns the pointer value of the last row that got past the
        /// pointer step, including rows skipped later. Rows that throw are traced with their JSON
        /// and skipped.
        /// </summary>
        private async Task<string> funProcessDFeDocList(IEnumerable<dynamic> documents, ChannelSql config, intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc, string pointerColumn, string currentPointer, string docType = "ENTRADAS", bool testConection = false)
        {
            string varPointerStr = currentPointer;
            var counter = 0;

            foreach (var varRowLine in documents)
            {
                try
                {
                    IDictionary<string, object> row = (IDictionary<string, object>)varRowLine;

                    // Each value falls back through the listed column names: dtdigi also accepts
                    // dtemit, and dtlanc also accepts dtauto.
                    string dtdigi = GetValueFromDict(row, "dtdigi", "DTDIGI", "dtemit", "DTEMIT");
                    string dtlanc = GetValueFromDict(row, "dtlanc", "DTLANC", "dtauto", "DTAUTO");
                    string dockey = GetValueFromDict(row, "dockey", "DOCKEY");

                    string usuario = GetValueFromDict(row, "usuario", "USUARIO");
                    string docnum = GetValueFromDict(row, "docnum", "DOCNUM");

                    // In pointer mode, the pointer is saved before reading rows 101, 201 and so
                    // on, using the value from the row before. The counter exists only for this
                    // call, so a page of 100 rows or fewer never saves here, and the caller saves
                    // at the end.
                    if (counter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                    {
                        await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + docType, varPointerStr);
                        counter = 0;
                    }

                    counter++;

                    // The pointer value is looked up in the configured pointer column (as given,
                    // upper case, then lower case), then in dtdigi or dtemit, and finally taken
                    // from dtlanc.
                    var candidates = new List<string>();
                    if (!string.IsNullOrEmpty(pointerColumn))
                    {
                        candidates.Add(pointerColumn);
                        candidates.Add(pointerColumn.ToUpperInvariant());
                        candidates.Add(pointerColumn.ToLowerInvariant());
                    }

                    candidates.Add("dtdigi");
                    candidates.Add("DTDIGI");
                    candidates.Add("dtemit");
                    candidates.Add("DTEMIT");

                    string pointerValue = GetValueFromDict(row, candidates.ToArray());

                    if (clsFunction.IsEmpty(pointerValue))
                    {
                        pointerValue = dtlanc;
                    }

                    // The pointer is updated before the key and date checks, so rows skipped below
                    // still move it forward.
                    varPointerStr = NormalizePointerValue(pointerValue);

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Process DocKey " + dockey, "funProcessDFeDocList");

                    if (clsFunction.IsEmpty(dockey))
                    {
                        continue;
                    }

                    // Keys shorter than 44 characters, the length of an NF-e access key, are
                    // skipped.
                    if (dockey.Length < 44)
                    {
                        continue;
                    }

                    // dtlanc gives the entry date and dtdigi the registration date. When only one
                    // parses, its value fills both. Example: an empty dtlanc and a dtdigi in the
                    // form yyyy-MM-dd HH:mm:ss give both dates as that day in yyyy.MM.dd.
                    string finalDtEntFisc = FormatDateForDoc(dtlanc);
                    string finalDtRegFisc = FormatDateForDoc(dtdigi);

                    if (clsFunction.IsEmpty(finalDtEntFisc) && clsFunction.IsEmpty(finalDtRegFisc))
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Warn, varclsExtSyst, "Processamento", "Não foi possível converter nenhuma data do documento " + dockey + " (dtlanc: " + dtlanc + ", dtdigi: " + dtdigi + ")", "funProcessDFeDocList");
                        continue;
                    }

                    if (clsFunction.IsEmpty(finalDtEntFisc))
                    {
                        finalDtEntFisc = finalDtRegFisc;
                    }
                    else if (clsFunction.IsEmpty(finalDtRegFisc))
                    {
                        finalDtRegFisc = finalDtEntFisc;
                    }

                    // The model carries only the key, the two fiscal dates, the user and the
                    // document number. pclsDoc is null in pointer mode.
                    var extDocModel = new ExtDocModel
                    {
                        Chave = dockey,
                        DtEntFisc = finalDtEntFisc,
                        DtRegFisc = finalDtRegFisc,
                        UsRegFisc = usuario,
                        DcNumFisc = docnum
                    };

                    var varclsReturn = await funcProcessDocAsync(pclsFilial, extDocModel, pclsDoc);

                    if (testConection)
                    {
                        break;
                    }

                }
                catch (Exception ex)
                {
                    var logError = string.Format("Erro {0} on Object {1}", ex.Message, JsonConvert.SerializeObject(varRowLine));
                    varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Processamento", logError, "funProcessDFeDocList");
                }
            }

            return varPointerStr;
        }

        /// <summary>
        /// Cuts a date or date-time pointer down to yyyy-MM-dd using the current culture's parsing,
        /// which drops any time part so two values on the same day compare equal. null, empty and
        /// non-date values are returned unchanged.
        /// </summary>
        private string NormalizePointerValue(string pointerValue)
        {
            if (clsFunction.IsEmpty(pointerValue)) return pointerValue;

            if (DateTime.TryParse(pointerValue, out DateTime dateValue))
            {
                return dateValue.ToString("yyyy-MM-dd");
            }

            return pointerValue;
        }
        /// <summary>
        /// Parses a column value as a date and returns it as yyyy.MM.dd, or null when it is empty
        /// or unreadable. It tries the fixed ISO and day-first formats with the invariant culture
        /// first, then free invariant parsing, then pt-BR parsing. A value shaped dd/MM/yyyy is
        /// therefore read day first, not month first.
        /// </summary>
        private string FormatDateForDoc(string dateValue)
        {
            if (clsFunction.IsEmpty(dateValue)) return null;

            string[] formats = {
                "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.fff",
                "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff",
                "yyyy-MM-dd", "yyyyMMdd",
                "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy"
            };

            if (DateTime.TryParseExact(dateValue, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
            {
                return parsedDate.ToString("yyyy.MM.dd");
            }

            if (DateTime.TryParse(dateValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate))
            {
                return parsedDate.ToString("yyyy.MM.dd");
            }

            if (DateTime.TryParse(dateValue, CultureInfo.GetCultureInfo("pt-BR"), DateTimeStyles.None, out parsedDate))
            {
                return parsedDate.ToString("yyyy.MM.dd");
            }
            return null;
        }

        /// <summary>
        /// Adds "&lt;column&gt; = '&lt;ExtIdent&gt;'" to a configured SELECT, using the column the
        /// SELECT aliases as "filial", with quotes in the value doubled. Other text is returned
        /// unchanged. Example: "SELECT d.cod AS filial FROM docs d ORDER BY d.dt" with ExtIdent 01
        /// gives "SELECT d.cod AS filial FROM docs d  WHERE d.cod = '01' ORDER BY d.dt".
        /// </summary>
        private string AddFilialFilterToQuery(string originalSql, string filialExtIdent)
        {
            if (funcIsSqlSelect(originalSql))
            {
                string existingFilter = funcGetSqlFilter(originalSql);
                string realColumnName = GetRealColumnNameFromAlias(originalSql, "filial");
                string filterCondition = $"{realColumnName} = '{filialExtIdent.Replace("'", "''")}'";

                if (!clsFunction.IsEmpty(existingFilter))
                {
                    // Every "where" in the text, in any case, receives the condition, including
                    // any inside subqueries.
                    return Regex.Replace(originalSql, @"\bwhere\b", m => m.Value + " " + filterCondition + " AND ", RegexOptions.IgnoreCase);
                }
                else
                {
                    int whereIndex = originalSql.ToLower().IndexOf("where");

                    if (whereIndex >= 0)
                    {
                        // A "where" with nothing after it gets the condition inserted just after
                        // its five letters.
                        return originalSql.Insert(whereIndex + 5, " " + filterCondition + " AND ");
                    }
                    else
                    {
                        // Without any "where", the condition becomes a new WHERE placed before the
                        // first "order by", or appended at the end.
                        int orderByIndex = originalSql.ToLower().IndexOf("order by");

                        if (orderByIndex >= 0)
                        {
                            return originalSql.Insert(orderByIndex, " WHERE " + filterCondition + " ");
                        }
                        else
                        {
                            return originalSql + " WHERE " + filterCondition;
                        }
                    }
                }
            }
            return originalSql;
        }

        /// <summary>
        /// Finds the expression a SELECT names aliasName, so filters can use the real column, since
        /// SQL does not generally allow a select alias in WHERE. Each column is tried as "expr AS
        /// alias", then as "expr alias", where expr is a plain, dotted or quoted name with outer
        /// quotes, brackets and backticks trimmed. Example: "SELECT d.cnpj AS filial FROM t" gives
        /// d.cnpj.
        /// </summary>
        private string GetRealColumnNameFromAlias(string sql, string aliasName)
        {
            // The clause keeps its FROM part, which ends up in the last column. Because the
            // patterns are not anchored, an alias there is still found.
            string selectClause = funcGetSqlSelect(sql, true);

            if (string.IsNullOrEmpty(selectClause))
            {
                return aliasName;
            }

            selectClause = Regex.Replace(selectClause, @"^\s*SELECT\s+", "", RegexOptions.IgnoreCase).Trim();

            List<string> columns = new List<string>();
            string currentColumn = "";
            int parenDepth = 0;

            foreach (char c in selectClause)
            {
                // Tracking parenthesis depth keeps commas inside calls such as COALESCE(a, b) from
                // splitting a column.
                if (c == '(') parenDepth++;
                else if (c == ')') parenDepth--;
                else if (c == ',' && parenDepth == 0)
                {
                    if (!string.IsNullOrWhiteSpace(currentColumn))
                    {
                        columns.Add(currentColumn.Trim());
                        currentColumn = "";
                    }
                    continue;
                }
                currentColumn += c;
            }

            if (!string.IsNullOrWhiteSpace(currentColumn))
            {
                columns.Add(currentColumn.Trim());
            }

            foreach (string column in columns)
            {
                string trimmed = column.Trim();

                string patternAS = @"([\w\.\[\]""`]+)\s+AS\s+" + aliasName + @"\b";
                Match matchAS = Regex.Match(trimmed, patternAS, RegexOptions.IgnoreCase);

                if (matchAS.Success)
                {
                    string realColumn = matchAS.Groups[1].Value.Trim();
                    realColumn = Regex.Replace(realColumn, @"^[\[`\""]+|[\]`\""]+$", "");
                    return realColumn;
                }

                string patternSpace = @"([\w\.\[\]""`]+)\s+" + aliasName + @"\b";
                Match matchSpace = Regex.Match(trimmed, patternSpace, RegexOptions.IgnoreCase);

                if (matchSpace.Success)
                {
                    string realColumn = matchSpace.Groups[1].Value.Trim();

                    if (!string.IsNullOrEmpty(realColumn) && !realColumn.Equals("AS", StringComparison.OrdinalIgnoreCase))
                    {
                        realColumn = Regex.Replace(realColumn, @"^[\[`\""]+|[\]`\""]+$", "");
                        return realColumn;
                    }
                }
            }

            // When no column matches, including for an expression such as UPPER(x) AS filial, the
            // alias name itself is used as the column.
            return aliasName;
        }

        /// <summary>
        /// Uses the same placement rules as AddFilialFilterToQuery, comparing the column aliased
        /// "dockey" with the document key, with quotes doubled.
        /// </summary>
        private string AddDocumentFilterToQuery(string originalSql, string documentKey)
        {
            var sql = originalSql;

            if (funcIsSqlSelect(sql))
            {
                string existingFilter = funcGetSqlFilter(sql);
                string realColumnName = GetRealColumnNameFromAlias(sql, "dockey");
                string filterCondition = $"{realColumnName} = '{documentKey.Replace("'", "''")}'";

                if (!clsFunction.IsEmpty(existingFilter))
                {
                    return Regex.Replace(sql, @"\bwhere\b", m => m.Value + " " + filterCondition + " AND ", RegexOptions.IgnoreCase);
                }
                else
                {
                    int whereIndex = sql.ToLower().IndexOf("where");

                    if (whereIndex >= 0)
                    {
                        return sql.Insert(whereIndex + 5, " " + filterCondition + " AND ");
                    }
                    else
                    {
                        int orderByIndex = sql.ToLower().IndexOf("order by");

                        if (orderByIndex >= 0)
                        {
                            return sql.Insert(orderByIndex, " WHERE " + filterCondition + " ");
                        }
                        else
                        {
                            return sql + " WHERE " + filterCondition;
                        }
                    }
                }
            }
            return sql;
        }
        /// <summary>
        /// Returns the first key, in the order given, that is present with a non-null value,
        /// converted to a string; otherwise an empty string. How key case is matched depends on the
        /// dictionary's comparer.
        /// </summary>
        private string GetValueFromDict(IDictionary<string, object> dict, params string[] keys)
        {
            foreach (var key in keys)
            {
                if (dict.ContainsKey(key) && dict[key] != null)
                {
                    return dict[key].ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Text containing both SELECT and FROM, as judged by clsFunction.Contains, is handled as a
        /// full statement. Anything else is handled as a table or source name.
        /// </summary>
        private bool funcIsSqlSelect(string pTableName)
        {
            return clsFunction.Contains(pTableName, "SELECT", "FROM", true);
        }
        /// <summary>
        /// Builds the "&gt;=" or "&gt;" condition on the pointer column, or returns an empty string
        /// when there is no pointer. Dates are tried before numbers. Examples: Oracle gives
        /// "to_date(to_char(col, 'YYYY-MM-DD'), 'YYYY-MM-DD') &gt;= to_date('2024-03-05',
        /// 'YYYY-MM-DD')", SQL Server gives "col &gt;=
        /// cast('2024-03-05' as Date)", and "por Empresa" always gives a plain "col &gt;= value".
        /// </summary>
        private string funcGetFilterByPointer(string idColumn, string pointerValue, ChannelSql pChannelSQL, bool vargreaterEqual = false)
        {
            // The mask applies only to the Oracle form, where the column is cut to the mask and
            // compared as a date. When none is configured it defaults to YYYY-MM-DD.
            string dateMask = string.IsNullOrEmpty(pChannelSQL.FormatData) ? "YYYY-MM-DD" : pChannelSQL.FormatData;

            string varstrComparison = string.Empty;

            // Without a pointer, as on a first company run, no filter is added and the query reads
            // from the start.
            if (string.IsNullOrEmpty(pointerValue))
            {
                return string.Empty;
            }

            // Both callers in this class pass true, so rows equal to the pointer are read again.
            if (vargreaterEqual)
            {
                varstrComparison = ">=";
            }
            else
            {
                varstrComparison = ">";
            }

            string formattedValue;
            // A pointer that parses as a date is rewritten as a quoted yyyy-MM-dd. Otherwise a
            // number is written with invariant digits, and any other text is quoted with its
            // single quotes doubled.
            if (DateTime.TryParse(pointerValue, out var dateValue))
            {
                formattedValue = $"'{dateValue:yyyy-MM-dd}'";
            }
            else if (decimal.TryParse(pointerValue, out var numValue))
            {
                formattedValue = numValue.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                formattedValue = $"'{pointerValue.Replace("'", "''")}'";
            }

            // "por Empresa" is excluded from both date forms below, so company pointers are always
            // compared as plain values.
            if (clsFunction.IsEqual(varclsExtSyst.DbaType, "ORACLE") && !clsFunction.IsEqual(pChannelSQL.Tipo, "por Empresa"))
            {
                return "to_date(to_char(" + idColumn + ", '" + dateMask + "'), '" + dateMask + "') " + varstrComparison + " to_date(" + formattedValue + ", 'YYYY-MM-DD')";
            }
            else if (clsFunction.IsEqual(varclsExtSyst.DbaType, "SQLSERVER") ||
                     clsFunction.IsEqual(varclsExtSyst.DbaType, "SQLSRVLOC"))
            {
                if (!clsFunction.IsEqual(pChannelSQL.Tipo, "por Empresa"))
                {
                    return idColumn + " " + varstrComparison + " cast(" + formattedValue + " as Date)";
                }
            }

            return idColumn + " " + varstrComparison + " " + formattedValue;
        }

        /// <summary>
        /// Returns the text before the first "where" in any case (without one, before the first
        /// "order by"), optionally with the SELECT keyword removed. For example,
        /// "SELECT a, b FROM t WHERE x=1" gives "a, b FROM t".
        /// </summary>
        private string funcGetSqlSelect(string pTableName, bool pWithSelect)
        {
            string varSqlText = clsFunction.funcGetValue(pTableName, "").Trim();

            int varPosFrom = varSqlText.ToLower().IndexOf("where");
            if (varPosFrom < 0) varPosFrom = varSqlText.ToLower().IndexOf("order by");

            if (varPosFrom >= 0)
            {
                varSqlText = clsFunction.funcSubString(varSqlText, 0, varPosFrom - 1);
            }

            if (!pWithSelect)
            {
                // Every standalone "select" word in that text is removed, in any case, including
                // one inside a subquery.
                varSqlText = Regex.Replace(varSqlText, @"\bselect\b", "", RegexOptions.IgnoreCase).Trim();
            }

            return varSqlText;
        }

        /// <summary>
        /// Returns the text after the first "where" in any case, up to any "order by", or an empty
        /// string when there is none. For example, "... WHERE x=1 ORDER BY y" gives "x=1".
        /// </summary>
        private string funcGetSqlFilter(string pTableName)
        {
            string varSqlText = clsFunction.funcGetValue(pTableName, "").Trim();

            // Like funcGetSqlSelect, this finds "where" as a plain substring in any case, so the
            // first occurrence decides the split.
            int varPosFrom = varSqlText.ToLower().IndexOf("where");

            if (varPosFrom >= 0)
            {
                varSqlText = clsFunction.funcSubString(varSqlText, varPosFrom + 5, 99999).Trim();
                int varPosOrder = varSqlText.ToLower().IndexOf("order by");
                if (varPosOrder >= 0) varSqlText = varSqlText.Substring(0, varPosOrder).Trim();
            }
            else
            {
                varSqlText = string.Empty;
            }

            return varSqlText;
        }
    }
}
