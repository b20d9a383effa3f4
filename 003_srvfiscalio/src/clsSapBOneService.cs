/*
 * Reads fiscal document access keys from an SAP Business One database and passes each one, with
 * its dates, entry number and user code, to funcProcessDocAsync for a branch. Both
 * funcExecuteAsync overloads open the database from the external-system record, scan the incoming
 * tables (ordn, opdn, opch, orpd) and outgoing tables (odln, oinv, orin) for each branch, then
 * close it. The parameterless overload first copies OBPL branches into local branch records. Date
 * scans page through rows ordered by date and save a date pointer per branch and table, so the
 * next run resumes from there. The table prefix, a user-code cache and the key column names on
 * varclsExtSyst are shared across calls.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io {
    /// <summary>
    /// Implements intConnectType on top of clsAbsConnect, filling and reading the inherited
    /// varclsExtSyst, varclsTracer and _ConType.
    /// </summary>
    public class clsSapBOneService : clsAbsConnect, intConnectType {
        public const string CONNECTION_NAME = "SAP : Business One";
        public const string CONNECTION_ID = "SAP-BUSINESS-ONE";
        /// <summary>
        /// Prepended to every table name (OBPL, OUSR and the document tables); it comes from
        /// TableSufixName and defaults to empty.
        /// </summary>
        private string _Prefix;
        /// <summary>
        /// Maps UserSign ids to user_code for the life of this instance, so an id that is found
        /// hits OUSR only once.
        /// </summary>
        private Dictionary<int, string> _UserList = new Dictionary<int, string>();

        /// <summary>
        /// _ConType joins SysType and DbaType with " - ", for example "SAP - SAPHANA", and labels
        /// every trace and error message of this class.
        /// </summary>
        public clsSapBOneService(ExtSyst pclsExtSyst, clsTraceService pclsTracer) {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
            _Prefix = clsFunction.funcGetValue(varclsExtSyst.TableSufixName, "");
        }

        /// <summary>
        /// Reports support for a table prefix and for configurable NFe and CTe key field names, all
        /// of which the queries below use.
        /// </summary>
        public bool funcHasTablePrefixName() { return true; }
        public bool funcHasNFeFieldName() { return true; }
        public bool funcHasCTeFieldName() { return true; }
        
        /// <summary>
        /// Re-reads specific documents by access key rather than by date; the branch list is
        /// rebuilt only when a document's Filial differs from the previous one, so documents
        /// grouped by branch share one lookup.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList) {
            var varclsReturnFunc = new clsReturn();
            intDatabase varclsDatabase = null;
            var varFilialList = new List<FilialView>();
            var varclsFilial = new FilialView();

            try {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // With neither incoming nor outgoing documents enabled, nothing is opened and an
                // empty result is returned.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut)) return varclsReturnFunc;

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                // The open result becomes the result object, so its messages carry forward into
                // everything added later.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                foreach (var varclsDoc in pDocList) {
                    // Guards against a null left by the previous branch lookup before its CNPJ is
                    // read.
                    if (varclsFilial == null) varclsFilial = new FilialView();
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial)) {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn)) {
                        // Passing the document restricts each table to rows whose NFe or CTe key
                        // column equals its Chave, and no date pointer is moved.
                        varclsReturnFunc.AddRange(await funcGetDFeTableAsync<ordn>(varclsDatabase, varFilialList, varclsDoc));
                        varclsReturnFunc.AddRange(await funcGetDFeTableAsync<opdn>(varclsDatabase, varFilialList, varclsDoc));
                        varclsReturnFunc.AddRange(await funcGetDFeTableAsync<opch>(varclsDatabase, varFilialList, varclsDoc));
                        varclsReturnFunc.AddRange(await funcGetDFeTableAsync<orpd>(varclsDatabase, varFilialList, varclsDoc));
                    }

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut)) {
                        varclsReturnFunc.AddRange(await funcGetDFeTableAsync<odln>(varclsDatabase, varFilialList, varclsDoc));
                        varclsReturnFunc.AddRange(await funcGetDFeTableAsync<oinv>(varclsDatabase, varFilialList, varclsDoc));
                        varclsReturnFunc.AddRange(await funcGetDFeTableAsync<orin>(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                var pReturn = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(pReturn);
            } catch (Exception ex) {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                // Closes only if the factory returned a database; close messages are kept
                // alongside the 9999 error.
                if (varclsDatabase != null) varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
                var varMsg = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex));
            } finally {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Full date-based scan. Errors from the branch sync are kept in the result but do not stop
        /// the document scan.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync() {
            var varclsReturnFunc = new clsReturn();
            intDatabase varclsDatabase = null;

            try {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                var pReturn = await funcGetCompaniesAsync(varclsDatabase);
                varclsReturnFunc.AddRange(pReturn);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Called without a branch, and only after the company sync has saved its branches.
                var varFilialList = await funcGetFilialListAsync();

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn)) {
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync<ordn>(varclsDatabase, varFilialList));
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync<opdn>(varclsDatabase, varFilialList));
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync<opch>(varclsDatabase, varFilialList));
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync<orpd>(varclsDatabase, varFilialList));
                }

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut)) {
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync<odln>(varclsDatabase, varFilialList));
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync<oinv>(varclsDatabase, varFilialList));
                    varclsReturnFunc.AddRange(await funcGetDFeTableAsync<orin>(varclsDatabase, varFilialList));
                }

                // Close is reached here on success. An exception is closed and turned into
                // message 9999 below.
                pReturn = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(pReturn);
            } catch (Exception ex) {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace  , "funcExecuteAsync");
                if (varclsDatabase != null) varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
                var varMsg = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex));
            } finally {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies active OBPL branches with a BPLId above the stored branch pointer into local
        /// branch records, creating missing ones, and advances the pointer to the last saved BPLId.
        /// </summary>
        async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase) {
            var varclsReturnFunc = new clsReturn();

            try {
                var varCounter = 0;
                var varDbaType = pclsDatabase.funcGetDbaType();
                var varPointerStr = await funcGetFilialPointerAsync();
                var varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                var varSql = "SELECT \"BPLId\", \"BPLName\", \"TaxIdNum\", \"BPLFrName\", \"Disabled\", \"State\" ";
                // Only ids above the pointer are read, in ascending order; for example, pointer
                // "12" yields BPLId 13 onwards. A branch counts as active when Disabled is 'N',
                // empty or NULL.
                varSql += string.Format(" FROM \"{0}OBPL\" WHERE \"BPLId\" > {1}", _Prefix, varPointerInt);
                varSql += " AND ( \"Disabled\" = 'N' OR \"Disabled\" = '' OR \"Disabled\" IS NULL )";
                varSql += " ORDER BY \"BPLId\" ASC";
                // Double-quoted identifiers are kept only for SAPHANA; for other engines every
                // quote is stripped from the statement.
                if (!clsFunction.IsEqual(varDbaType, "SAPHANA")) varSql = varSql.Replace("\"", "");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");
                var varRows = await pclsDatabase.funcQueryAsync<obpl>(varSql);

                foreach (var varItem in varRows) {
                    try {
                        var varIsInsert = false;

                        varItem.bplname      = clsFunction.funcGetValue(varItem.bplname, "").Trim();
                        varItem.taxidnum     = clsFunction.funcGetValue(varItem.taxidnum, "").Trim();
                        varItem.taxidnum     = clsFunction.funcClearSpecialCaracter(varItem.taxidnum);
                        varItem.bplfrname    = clsFunction.funcGetValue(varItem.bplfrname, "").Trim();
                        varItem.disabled     = clsFunction.funcGetValue(varItem.disabled, "").Trim();
                        varItem.state        = clsFunction.funcGetValue(varItem.state, "").Trim();

                        // Branches without a tax id are skipped before counting and never move the
                        // pointer.
                        if (clsFunction.IsEmpty(varItem.taxidnum)) continue;
                        // The pointer of the last saved branch is persisted every 100 counted
                        // rows. The check runs before the count is increased, so it fires on the
                        // 101st, 201st row and so on.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr)) {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;

                        // Não foi passado para todas as empresas, somente as filiais e 
                        // foi vinculado na tela no Filiais furepadas no Sistema Externo
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies)) {
                            var pclsExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.taxidnum);
                            if (pclsExtSystFilial == null) continue;
                        }

                        var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.taxidnum, false);
                        // A new branch needs a state matched by its State abbreviation; with no
                        // match the row is skipped and the pointer stays at the previous BPLId.
                        if (varclsFilial == null) {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync();
                            var varEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.state);
                            if (varEstado == null) continue;

                            varclsFilial.Estado = varEstado.Code;
                            varIsInsert = true;
                        } else varIsInsert = false;

                        varclsFilial.CNPJ = varItem.taxidnum;
                        varclsFilial.Nome = varItem.bplname;
                        // When BPLFrName is present, it replaces BPLName as the branch name.
                        if (!clsFunction.IsEmpty(varItem.bplfrname)) varclsFilial.Nome = varItem.bplfrname;
                        varclsFilial.ExtIdent = varItem.bplid.ToString();
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varIsInsert);

                        // The pointer moves only after a successful save, so skipped rows leave it
                        // at the previous BPLId.
                        varPointerStr = varItem.bplid.ToString();
                    } catch (Exception e) {
                        var varMsg = "Erro " + e.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, e));
                    }
                    // The first failing row ends the method at once, so the final pointer save
                    // below is skipped and the next run starts from the last periodic save.
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;
                }
                // If no row was saved, varPointerStr still holds the value read at the start and
                // is written back unchanged.
                await funcSetFilialPointerAsync(varPointerStr);
            } catch (Exception ex) {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError) {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMsg, "funcGetCompaniesAsync");
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Runs one table type across every branch in pFilialList. Each branch call traps its own
        /// errors, so a failure in one branch still lets the rest run, and all messages are merged.
        /// </summary>
        async Task<clsReturn> funcGetDFeTableAsync<T>(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null) {
            var varclsReturnFunc = new clsReturn();

            try {
                foreach (var varclsFilial in pFilialList) 
                    varclsReturnFunc.AddRange(
                        await funcGetDFeTableItemAsync<T>(pclsDatabase, varclsFilial, pclsDoc));
            } catch (Exception e) {
                varclsReturnFunc.AddException(e);
            }

            if (varclsReturnFunc.HasError) {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMsg, "funcGetDFeTableAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Pages through one document table for one branch and hands each page to
        /// funcGetTableListItemAsync. The filter matches either a single access key or an update
        /// date no older than the stored pointer.
        /// </summary>
        async Task<clsReturn> funcGetDFeTableItemAsync<T>(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null) {
            var varclsReturnFunc = new clsReturn();

            try {
                var varTableName = _Prefix + typeof(T).Name;
                // The pointer key joins the branch CNPJ and the upper-cased table type, so CNPJ
                // "X" with oinv gives "X-OINV", the same key funcGetTableListItemAsync writes.
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + typeof(T).Name.ToUpper());
                var varDbaType = pclsDatabase.funcGetDbaType();

                // Blank field names default to u_chaveacesso; because the default is written back
                // onto varclsExtSyst, it holds for every later call on this instance.
                varclsExtSyst.NFeFieldName = clsFunction.funcGetValue(varclsExtSyst.NFeFieldName, "").Trim();
                if (clsFunction.IsEmpty(varclsExtSyst.NFeFieldName)) varclsExtSyst.NFeFieldName = "u_chaveacesso";

                varclsExtSyst.CTeFieldName = clsFunction.funcGetValue(varclsExtSyst.CTeFieldName, "").Trim();
                if (clsFunction.IsEmpty(varclsExtSyst.CTeFieldName)) varclsExtSyst.CTeFieldName = "u_chaveacesso";

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetDFeTableItemAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableItemAsync");
                // Without a stored pointer the scan starts 90 days before now. The pointer is a
                // date saved as yyyy.MM.dd, and the filter uses >=, so rows on that date are read
                // again.
                var varDtBase = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr)) varDtBase = clsFunction.funcGetDate(varPointerStr);

                var varSqlTemplate = string.Empty;

                // With FilialUnica empty, the query is limited to the branch's BPLId, taken from
                // the ExtIdent that funcGetCompaniesAsync saves; otherwise the whole table is read
                // for each branch.
                if (clsFunction.IsEmpty(varclsExtSyst.FilialUnica)) varSqlTemplate = " \"BPLId\" = " + pclsFilial.ExtIdent + " AND ";

                if (pclsDoc != null) {
                    // Single quotes in the key are doubled so it stays one SQL string literal; the
                    // key may match in either the NFe or the CTe column.
                    var varChave = (pclsDoc.Chave ?? string.Empty).Replace("'", "''");
                    varSqlTemplate += $@" ( ""{ varclsExtSyst.NFeFieldName }"" = '{ varChave }' OR        ""{ varclsExtSyst.CTeFieldName }"" = '{ varChave }' )";
                } else {
                    // The date comparison differs by engine: Oracle compares formatted text, SQL
                    // Server casts the literal to Date, and other engines compare the string
                    // directly.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        varSqlTemplate += $@" to_char(""UpdateDate"", 'YYYY-MM-DD') >= '{ varDtBase:yyyy-MM-dd}'";
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        varSqlTemplate += $@" ""UpdateDate"" >= cast('{ varDtBase :yyyy-MM-dd}' as Date)";
                    else
                        varSqlTemplate += $@" ""UpdateDate"" >= '{ varDtBase :yyyy-MM-dd}'";
                }

                var varSqlOrder   = " \"UpdateDate\" ASC ";
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varPointerStr, "funcGetDFeTableItemAsync");

                var varExitLoop   = false;
                var varStartPosit = 0;
                while (!varExitLoop) {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableItemAsync");
                    // Each page holds 1000 rows starting at varStartPosit; the helper's " * "
                    // column list is then replaced with explicit columns and placeholders for the
                    // configurable key columns.
                    var varSql = pclsDatabase.funcGetSqlPage<T>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, $@"""{ varTableName }""" , "*");
                    varSql = varSql.Replace(" * ", " \"DocEntry\", \"DocDate\", \"UpdateDate\", \"UserSign\", \"BPLId\", #NFe#, #CTe#, \"CANCELED\" ");
                    // Every lower-case occurrence of the prefixed table name is replaced with its
                    // upper-case form.
                    varSql = varSql.Replace(varTableName.ToLower(), varTableName.ToUpper());
                    varSql = varSql.Replace("#NFe#", "\"" + varclsExtSyst.NFeFieldName + "\" as NFeKey");
                    varSql = varSql.Replace("#CTe#", "\"" + varclsExtSyst.CTeFieldName + "\" as CTeKey");
                    // For ordn, every UpdateDate in the select list, filter and ordering becomes
                    // TaxDate, which is why ordn maps taxdate.
                    if (typeof(T).Name.Equals(typeof(ordn).Name)) varSql = varSql.Replace("\"UpdateDate\"", "\"TaxDate\"");
                    if (!clsFunction.IsEqual(varDbaType, "SAPHANA")) varSql = varSql.Replace("\"", "");

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableItemAsync");
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableItemAsync");
                    var varDocList = await pclsDatabase.funcQueryAsync<T>(varSql);
                    // A null or empty page ends the loop. For example, 2500 matching rows are read
                    // at offsets 0, 1000 and 2000, and the query at offset 2500 stops it.
                    if (varDocList == null) { varExitLoop = true; break; }
                    if (varDocList.Count() <= 0) { varExitLoop = true; break; }

                    // The cast relies on IEnumerable covariance, since every table type passed in
                    // here derives from dfetable.
                    var varDFeDocList = varDocList as IEnumerable<dfetable>;

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableItemAsync");
                    var pReturn = await funcGetTableListItemAsync<T>(pclsDatabase, varDFeDocList, pclsFilial, pclsDoc);
                    // An error from a page stops paging for this table and branch; any pointer
                    // already saved stays in place.
                    if (pReturn.HasError) {
                        varclsReturnFunc.AddRange(pReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            } catch (Exception e) {
                varclsReturnFunc.AddException(e);
            }

            if (varclsReturnFunc.HasError) {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMsg, "funcGetDFeTableItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each row into an ExtDocModel and sends it to funcProcessDocAsync, recording the
        /// row's date as the table pointer. Rows arrive ordered by date ascending, so within a page
        /// the pointer only moves forward.
        /// </summary>
        async Task<clsReturn> funcGetTableListItemAsync<T>(intDatabase pclsDatabase, IEnumerable<dfetable> pDocList,
            FilialView pclsFilial, Document pclsDoc = null) {
            var varclsReturnFunc = new clsReturn();

            try {
                var varTableName = typeof(T).Name.ToUpper();
                var varCounter = 0;
                var varPointerStr = string.Empty;

                foreach (var varItem in pDocList) {
                    try {
                        // The pointer is taken before any skip, so rows without a key, with a
                        // short key or marked canceled still advance it.
                        varPointerStr = varItem.updatedate.ToString("yyyy.MM.dd");
                        var varDocKey = string.Empty;

                        // The NFe key wins when both keys are filled; a row with neither is
                        // skipped.
                        if (!clsFunction.IsEmpty(varItem.nfekey)) varDocKey = clsFunction.funcGetValue(varItem.nfekey, "");
                        else if (!clsFunction.IsEmpty(varItem.ctekey)) varDocKey = clsFunction.funcGetValue(varItem.ctekey, "");

                        if (clsFunction.IsEmpty(varDocKey)) continue;
                        
                        varDocKey = clsFunction.funcClearSpecialCaracter(varDocKey).Trim();
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetTableListItemAsync");

                        // Pointer saves, every 100 counted rows and at the end, happen only in
                        // date scans; a lookup for a specific document never moves the pointer.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null) {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + varTableName.ToUpper(), varPointerStr);
                            varCounter = 0;
                        }
                        varCounter += 1;

                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varDocKey, "funcGetTableListItemAsync");
                        if (clsFunction.IsEmpty(varDocKey)) continue;
                        // Keys shorter than 44 characters after cleanup are skipped; they have
                        // already been counted but are not processed.
                        if (varDocKey.Length < 44) continue;

                        var varclsExtModel = new srv.fiscal.io.Connect.ExtDocModel {
                            Chave     = varDocKey,
                            DtEntFisc = varItem.docdate.ToString("yyyy.MM.dd"),
                            DcNumFisc = varItem.docentry.ToString(),
                        };

                        // Rows whose CANCELED value matches Y or C are skipped after being
                        // counted.
                        if (clsFunction.IsEqual(varItem.CANCELED, "Y", "C", false)) {
                            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varDocKey + " Canceled", "funcGetTableListItemAsync");
                            continue;
                        }

                        // ordn records TaxDate; its updatedate override returns the same value, so
                        // both branches give that date for ordn.
                        if (typeof(T).Name.Equals(typeof(ordn).Name))
                            varclsExtModel.DtRegFisc = ((ordn)(object)varItem).taxdate.ToString("yyyy.MM.dd");
                        else
                            varclsExtModel.DtRegFisc = varItem.updatedate.ToString("yyyy.MM.dd");

                        varclsExtModel.UsRegFisc = await funcGetUserCodeAsync(pclsDatabase, varItem.usersign);

                        var pReturn = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);
                        // Processing errors are collected, and the HasError check below then stops
                        // the page at the first failing row.
                        if (pReturn.HasError)
                            varclsReturnFunc.AddRange(pReturn);
                    } catch (Exception e) {
                        var varMsg = "Erro " + e.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, e));
                    }
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;
                }
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + varTableName.ToUpper(), varPointerStr);
            } catch (Exception ex) {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError) {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMsg, "funcGetTableListItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Resolves a UserSign id to its OUSR user_code and caches the result in _UserList. An id
        /// not found in OUSR returns empty and is not cached, so it is queried again next time.
        /// </summary>
        async Task<string> funcGetUserCodeAsync(intDatabase pclsDatabase, int pUserId) {
            string varRetorno = null;
            var varDbaType = pclsDatabase.funcGetDbaType();
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $@"--> Procurando User ID {pUserId}", "funcGetUserCodeAsync");

            _UserList.TryGetValue(pUserId, out varRetorno);
            if (!clsFunction.IsEmpty(varRetorno)) return varRetorno;

            // The statement is traced before quotes are stripped for non-HANA engines, so the
            // trace shows the quoted form.
            var varSql = "SELECT userid, user_code ";
            varSql += string.Format(" FROM \"{0}OUSR\" WHERE userid = {1}", _Prefix, pUserId);
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetUserCodeAsync");

            if (!clsFunction.IsEqual(varDbaType, "SAPHANA")) varSql = varSql.Replace("\"", "");

            var varItem = (await pclsDatabase.funcQueryAsync<ousr>(varSql)).FirstOrDefault();
            if (varItem == null) return string.Empty;

            varRetorno = clsFunction.funcGetValue(varItem.user_code, "").Trim();
            _UserList.Add(pUserId, varRetorno);

            return varRetorno;
        }



        /// <summary>
        /// Common row shape for all document tables; the SELECT aliases the configured key columns
        /// as NFeKey and CTeKey to fill nfekey and ctekey.
        /// </summary>
        private abstract class dfetable {
            public int docentry { get; set; }
            public DateTime docdate { get; set; }
            public virtual DateTime updatedate { get; set; }
            public string nfekey { get; set; }
            public string ctekey { get; set; }
            public int    usersign { get; set; }
            public int    bplid { get; set; }
            public string CANCELED { get; set; }
        }

        /// <summary>
        /// The ordn query selects TaxDate instead of UpdateDate, so updatedate reads taxdate and
        /// the pointer in funcGetTableListItemAsync follows TaxDate.
        /// </summary>
        private class ordn : dfetable {
            public DateTime taxdate { get; set; }
            public override DateTime updatedate { get { return taxdate; } }
        }

        private class opch : dfetable { }
        private class oinv : dfetable { }
        private class opdn : dfetable { }
        private class oprc : dfetable { }
        private class orin : dfetable { }
        private class odln : dfetable { }
        private class orpd : dfetable { }

        /// <summary>
        /// Row of the OBPL branch query; fields are trimmed and taxidnum is cleared of special
        /// characters before use.
        /// </summary>
        private class obpl {
            public int bplid { get; set; }
            public string bplname { get; set; }
            public string taxidnum { get; set; }
            public string bplfrname { get; set; }
            public string disabled { get; set; }
            public string state { get; set; }
        }

        /// <summary>
        /// Row of the OUSR lookup in funcGetUserCodeAsync.
        /// </summary>
        private class ousr {
            public int userid { get; set; }
            public string user_code { get; set; }
        }
    }
}
