/*
 * Pulls companies and fiscal documents from an external database and feeds them into the local
 * fiscal records. The parameterless funcExecuteAsync runs a batch scan: it opens the database,
 * syncs branch rows into FilialView records, then pages through the DF table for every branch, in
 * both directions when configured. Both NFe-keyed rows and NFSe rows are read, each from a stored
 * date pointer. The overload that takes a document list runs the same readers once per document,
 * with filters that match that one document and with pointer saving turned off. Readers page 1000
 * rows at a time, hand each row to the inherited funcProcessDocAsync or funcProcessDocNumAsync,
 * and save progress pointers keyed by branch CNPJ plus a direction suffix every 100 rows and at
 * the end of each page. Every step collects messages in a clsReturn instead of throwing, and the
 * first error in a row loop stops that loop.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Connect
{
    /// <summary>
    /// Connector built on clsAbsConnect; varclsExtSyst, varclsTracer, _ConType, the data-access
    /// members and the pointer and save helpers used below are inherited, not declared here.
    /// </summary>
    public class clsVistoSistCallistoService : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// Public name and id of this connector; no code in this class reads either constant.
        /// </summary>
        public const string CONNECTION_NAME = "Visto Sistemas : Callisto";
        public const string CONNECTION_ID = "PROC-FISCAL-VISTOSISTCALLISTO";

        #region Construtores
        /// <summary>
        /// Keeps the external-system settings and the tracer for all later calls; _ConType becomes
        /// "SysType - DbaType" and prefixes every trace and error text this class writes.
        /// </summary>
        public clsVistoSistCallistoService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }
        #endregion

        #region Definções
        /// <summary>
        /// Row shape of the table named TableSufixName + "filial"; funcGetCompaniesAsync reads it
        /// with SELECT * through funcQueryAsync&lt;filial&gt;.
        /// </summary>
        private class filial
        {
            public int cdFilial { get; set; }

            /// <summary>
            /// Cleaned of special characters and trimmed before it is used as the branch CNPJ key.
            /// </summary>
            public string cgc { get; set; }

            public string razaoSocial { get; set; }

            /// <summary>
            /// Joins to cidade.cdCidade; a branch whose city row is missing is skipped during the
            /// sync.
            /// </summary>
            public int cdCidade { get; set; }

            /// <summary>
            /// Read from the table but not used by this class.
            /// </summary>
            public string InscEst { get; set; }
        }
        /// <summary>
        /// Row shape of TableSufixName + "cidade"; cdEstado is passed to
        /// _clsDataEstado.funcGetItemBySiglaAsync to set the state of a newly created branch.
        /// </summary>
        private class cidade
        {
            public int cdCidade { get; set; }

            public string cdEstado { get; set; }
        }
        /// <summary>
        /// Row shape of the client table; only CGC is used, as the emitter CNPJ of incoming NFSe
        /// rows.
        /// </summary>
        private class Cliente
        {
            public int cdCliente { get; set; }
            public string CGC { get; set; }
        }
        /// <summary>
        /// One row of the document table (TableSufixName + "df"), shared by all four readers;
        /// direction is chosen in SQL by the femitido column, which has no property here.
        /// </summary>
        private class DF
        {
            public int cdFilial { get; set; }

            public int numDoc { get; set; }

            /// <summary>
            /// NFe readers skip rows where this is empty or shorter than 44 characters; the NFSe
            /// reader passes it on as is.
            /// </summary>
            public string chaveNFe { get; set; }

            /// <summary>
            /// Launch date that orders every page and becomes the saved pointer, as a "yyyy-MM-dd"
            /// day.
            /// </summary>
            public DateTime dtLan { get; set; }

            public DateTime dtMov { get; set; }

            public string login { get; set; }

            /// <summary>
            /// Only referenced in SQL, where targeted NFSe lookups require dtcancel IS NULL.
            /// </summary>
            public DateTime dtcancel { get; set; }

            public DateTime dtEmissao { get; set; }

            /// <summary>
            /// Net value, sent as ValorLiq and compared with the document value in targeted NFSe
            /// lookups.
            /// </summary>
            public decimal vlliquido { get; set; }

            /// <summary>
            /// Total value, sent as Valor and also compared in targeted NFSe lookups.
            /// </summary>
            public decimal vlTotal { get; set; }

            /// <summary>
            /// Service tax base sent as vlBaseISS; compared against DocItem.ISSQNBase when a
            /// DocItem is given.
            /// </summary>
            public decimal vlBaseISS { get; set; }

            /// <summary>
            /// Looked up in the client table for every NFSe row to get its CGC.
            /// </summary>
            public int cdCliente {  get; set; }
        }
        #endregion

        #region Funções Públicas
        /// <summary>
        /// Returns true; every table name in this class is built as TableSufixName followed by the
        /// table name.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Targeted run: for each given document, finds its branch, loads the branch list for it,
        /// and looks the document up in the incoming and/or outgoing tables.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            // Accumulates messages from every step; it is replaced by the open result, so early
            // exits return what funcOpenAsync reported.
            clsReturn varclsReturnFunc = new clsReturn();
            // Cached branch of the previous document; the branch list is reloaded only when a
            // document's Filial differs from its CNPJ.
            FilialView varclsFilial = new FilialView();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ");
                // With neither an incoming nor an outgoing setting there is nothing to read, so it
                // returns an empty result before opening the database.
                if ((clsFunction.IsEmpty(varclsExtSyst.DFeDocIn)) &&
                    (clsFunction.IsEmpty(varclsExtSyst.DFeDocOut)))
                    return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ");
                clsDbaFactory varclsDbaFactory = new clsDbaFactory();
                // The factory picks the intDatabase implementation from the external-system
                // settings; funcGetDbaType on it later drives the SQL dialect choices.
                intDatabase varclsDatabase = await varclsDbaFactory.funcGetClassAsync(varclsExtSyst);
                // The open result becomes the accumulator; on error it is returned immediately and
                // no documents are read.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento");
                List<FilialView> varFilialList = new List<FilialView>();
                foreach (Document varclsDoc in pDocList)
                {
                    // funcGetFilialAsync can yield null, so a blank FilialView is put back before
                    // its CNPJ is read for the next document.
                    if (varclsFilial == null)
                        varclsFilial = new FilialView();

                    // Documents A and B of branch X followed by C of branch Y cause two lookups,
                    // for A and C; B reuses X's list.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Item "0001" of the document, used only by the NFSe readers, where its
                    // ISSQNBase adds a vlBaseISS condition.
                    DocItem varclsDocItem = await new clsDataDocItem().funcGetItemByKeyAsync(varclsDoc.Chave, "0001");
                    // Each direction is searched across every branch in the list with this
                    // document's filters, so one document can be matched in both directions.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc, varclsDocItem));

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc, varclsDocItem));
                }

                // Close messages are merged; this line runs only when no exception was thrown
                // above.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception ex)
            {
                // Any exception becomes an "E"/"9999" message with its text, and the stack trace
                // goes to the trace log; the method still returns normally.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                // The end marker is traced on every exit path, including early returns.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Batch run: syncs branches, then scans each configured direction for every branch from
        /// the stored pointers.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ");
                clsDbaFactory varclsDbaFactory = new clsDbaFactory();
                intDatabase varclsDatabase = await varclsDbaFactory.funcGetClassAsync(varclsExtSyst);
                // Same early exit as the targeted run: a failed open is returned as is.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                // Branch sync comes first so that branches it creates or updates are already saved
                // when the list is loaded; its errors are kept but do not stop the scan.
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento");
                // Called with null instead of a branch, unlike the targeted run.
                List<FilialView> varFilialList = await funcGetFilialListAsync(null);

                // Incoming and outgoing readers get null document and item, which selects the
                // date-pointer filters and enables pointer saving.
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, null, null));

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, null, null));

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ");
            }
            return varclsReturnFunc;
        }

        #region GET Companies
        /// <summary>
        /// Reads branch rows from the stored cdFilial pointer onward in cdFilial order, filters
        /// them, and creates or updates the matching FilialView through
        /// funcSaveFilialExtByExtSystAsync.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                var varDBAType = pclsDatabase.funcGetDbaType();

                // The pointer is the last cdFilial saved in an earlier run; with pointer "12" the
                // query is WHERE cdFilial >= 12, so branch 12 is read again.
                string varPointerStr = await funcGetFilialPointerAsync();
                int varIDCliente = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr);

                // Table name is the configured prefix plus the lowercased class name "filial".
                string varTableName = varclsExtSyst.TableSufixName + typeof(filial).Name.ToLower();
                string varSqlCmd = " SELECT * FROM " + varTableName + " WHERE cdFilial >= " + varIDCliente.ToString();
                varSqlCmd = varSqlCmd + " ORDER BY cdFilial ASC ";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCmd);
                IEnumerable<filial> varObjList = await pclsDatabase.funcQueryAsync<filial>(varSqlCmd);
                foreach (filial varItem in varObjList)
                {
                    try
                    {
                        bool varCidade = false;
                        // The cleaned value is used as the link key, the FilialView key and the
                        // CNPJ, so all three see the same form.
                        varItem.cgc = clsFunction.funcClearSpecialCaracter(varItem.cgc).Trim();
                        varItem.razaoSocial = clsFunction.funcGetValue(varItem.razaoSocial, "");

                        // Before each 101st, 201st and later row, the pointer of the last saved
                        // branch is stored, so an interrupted run restarts near where it stopped.
                        if ((varCounter >= 100) && (!clsFunction.IsEmpty(varPointerStr)))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }
                        varCounter = varCounter + 1;

                        // When ForAllCompanies is empty, only branches linked to this external
                        // system by ID and cgc are taken; the rest are skipped without moving the
                        // pointer.
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            ExtSystLinkedFilialView syscomp = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.cgc);
                            if (syscomp == null)
                                continue;
                        }

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Cidade Information");
                        // Each branch costs one extra city query; a branch without a city row is
                        // skipped.
                        cidade varclsCidade = await funcGetCidadeAsync(pclsDatabase, varItem.cdCidade);
                        if (varclsCidade == null)
                            continue;

                        // An unknown CNPJ gets a new FilialView whose Estado comes from the city's
                        // cdEstado; if that state is not found, the branch is skipped.
                        FilialView varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.cgc, false);
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                            var varEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varclsCidade.cdEstado);
                            if (varEstado == null)
                                continue;

                            varclsFilial.Estado = varEstado.Code;
                            // True only for newly created branches; it is the second argument of
                            // funcSaveFilialExtByExtSystAsync.
                            varCidade = true;
                        }
                        else
                        {
                            varCidade = false;
                        }

                        // CNPJ, name and ExtIdent are overwritten on both new and existing
                        // branches; ExtIdent holds cdFilial and is the cdFilial filter of every DF
                        // query.
                        varclsFilial.CNPJ = varItem.cgc;
                        varclsFilial.Nome = varItem.razaoSocial;
                        varclsFilial.ExtIdent = varItem.cdFilial.ToString();

                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varCidade);
                        // Moves only after a successful save, so skipped or failed rows never
                        // advance the pointer.
                        varPointerStr = varItem.cdFilial.ToString();

                    }
                    catch (Exception ex)
                    {
                        // A row's exception is recorded with the row serialized as JSON, and the
                        // HasError check below then ends the sync.
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // Returning here skips the final pointer save; the last 100-row checkpoint
                    // stays in effect.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }
                // Saves the pointer of the last saved branch once the rows run out.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            // Errors are also traced here, since callers merge the result without tracing it.
            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the first city row whose cdCidade equals the given code, or null when the query
        /// gives null or no rows.
        /// </summary>
        private async Task<cidade> funcGetCidadeAsync(intDatabase pclsDatabase, int pCdCidade)
        {
            cidade varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL");
            string varTableName = varclsExtSyst.TableSufixName + typeof(cidade).Name.ToLower();

            string varSqlCmd = " SELECT * FROM " + varTableName + " ";
            // The code is an int, so it goes into the SQL as a plain number without quotes.
            varSqlCmd = varSqlCmd + string.Format(" WHERE cdCidade = {0} ", pCdCidade);

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCmd);
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Cidade from Database");
            IEnumerable<cidade> varCidadeList = await pclsDatabase.funcQueryAsync<cidade>(varSqlCmd);

            if (varCidadeList == null)
                return varclsReturnFunc;

            varclsReturnFunc = varCidadeList.FirstOrDefault<cidade>();

            return varclsReturnFunc;
        }
        #endregion

        #region Get Document Received
        /// <summary>
        /// For every branch, runs the NFe reader and then the NFSe reader; an error in one branch
        /// is kept but does not stop the others.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc, DocItem pDocItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (FilialView varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsItem, pclsDoc));

                    varclsReturnFunc.AddRange(await funcGetNFSeTableInAsync(pclsDatabase, varclsItem, pclsDoc, pDocItem));

                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads incoming rows (femitido 'N') of one branch for NFe keys, either from the
        /// "-ENTRADAS" date pointer or for one given key.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varDBAType = pclsDatabase.funcGetDbaType();
                string varTableName = varclsExtSyst.TableSufixName + typeof(DF).Name.ToLower();

                //  Ponteiro inicial
                string varDataCmd = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS");
                // Incoming rows are those with femitido 'N'.
                string varEmitido = "N";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL");

                // Without a stored pointer, the first run goes back 90 days; the outgoing reader
                // starts at today instead.
                DateTime varDtMovStart = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varDataCmd))
                    varDtMovStart = clsFunction.funcGetDate(varDataCmd);

                // ExtIdent is the external cdFilial copied there by the branch sync.
                string varSqlTemplate = " cdFilial = " + pclsFilial.ExtIdent + " ";
                varSqlTemplate = varSqlTemplate + " AND femitido = '" + varEmitido + "' ";

                if (pclsDoc != null)
                {
                    // A targeted lookup filters only on the escaped key and has no date bound.
                    varSqlTemplate = varSqlTemplate + " AND chaveNFe = '" + funcEscapeSql(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Compares whole days: Oracle compares dtLan formatted as text, SQLSERVER and
                    // SQLSRVLOC cast the literal to Date, and any other type compares with a plain
                    // date literal. For pointer day D the condition is dtLan >= D, so rows of day
                    // D are read again.
                    if (clsFunction.IsEqual(varDBAType,"ORACLE"))
                        varSqlTemplate += string.Format(" AND to_char(dtLan, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtMovStart);
                    else if (clsFunction.IsEqual(varDBAType, "SQLSERVER") || clsFunction.IsEqual(varDBAType, "SQLSRVLOC"))
                        varSqlTemplate += string.Format(" AND dtLan >= cast('{0:yyyy-MM-dd}' as Date)", varDtMovStart);
                    else
                        varSqlTemplate += string.Format(" AND dtLan >= '{0:yyyy-MM-dd}'", varDtMovStart);
                    
                    // Adds the base class's condition that chaveNFe is not empty for this database
                    // type.
                    varSqlTemplate += funcGetSqlNotEmpty(varDBAType, "chaveNFe");
                }

                string varSqlOrder = " dtLan ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDataCmd);

                bool varExitLoop = false;
                // Row offset of the next page; with 2350 matching rows the pages start at 0, 1000
                // and 2000, and the query at 2350 comes back empty and ends the loop.
                int varStartPosit = 0;

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate);
                    // funcGetSqlPage builds the dialect-specific paged SELECT of 1000 rows from
                    // the filter, the order and the offset.
                    string varSqlCmd = pclsDatabase.funcGetSqlPage<DF>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCmd);
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database");

                    // For SQLSERVER only (case-insensitive compare), the whole generated command
                    // text is uppercased before it runs; SQLSRVLOC is left as built.
                    if (clsFunction.IsEqual(varDBAType, "SQLSERVER", true))
                        varSqlCmd = varSqlCmd.ToUpper();

                    IEnumerable<DF> varDocList = await pclsDatabase.funcQueryAsync<DF>(varSqlCmd);
                    // A null or empty page ends paging for this branch.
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

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List");
                    // A page that returns errors stops paging here; earlier pages keep their saved
                    // pointers.
                    clsReturn varclsRet = await funcGetInBoundListItemAsync(varDocList, pclsFilial, pclsDoc);
                    if (varclsRet.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRet);
                        break;
                    }

                    // The offset grows by the rows actually returned, and the same filter and
                    // order are kept, so pages follow on from each other.
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Hands each incoming row to funcProcessDocAsync and tracks the day of the last row read
        /// as the "-ENTRADAS" pointer of the branch.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundListItemAsync(IEnumerable<DF> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                // Starts empty in each call, so a page that ends before any row is read saves
                // nothing.
                string varPointerStr = string.Empty;

                foreach (DF varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer");
                        // In batch mode the pointer is saved before the 101st, 201st and later
                        // rows, holding the previous row's day; targeted runs never save it.
                        if ((varCounter >= 100) && (!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter = varCounter + 1;
                        // Set before the key checks, so skipped rows still advance the pointer.
                        varPointerStr = varItem.dtLan.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process ChaveNFe " + varItem.chaveNFe);
                        if (clsFunction.IsEmpty(varItem.chaveNFe))
                            continue;
                        
                        // Keys shorter than 44 characters are skipped without a message.
                        if (varItem.chaveNFe.Length < 44)
                            continue;

                        // Dates use dots here ("yyyy.MM.dd"), while the pointer uses dashes.
                        ExtDocModel varExtDocModel = new ExtDocModel
                        {
                            Chave = varItem.chaveNFe,
                            DtEntFisc = varItem.dtLan.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtMov.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.login,
                            DcNumFisc = varItem.numDoc.ToString()
                        };

                        // Only failing results are kept; messages from successful calls are
                        // dropped.
                        clsReturn varclsRet = await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        if (varclsRet.HasError)
                            varclsReturnFunc.AddRange(varclsRet);
                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // The first error returns at once, skipping the end-of-page pointer save.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // Saves the day of the last row read in this page.
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Get Document Sent
        /// <summary>
        /// Outgoing counterpart of funcGetInBoundAsync: NFe reader, then NFSe reader, per branch,
        /// with errors kept but not stopping the loop.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc, DocItem pDocItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (FilialView varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsItem, pclsDoc));

                    varclsReturnFunc.AddRange(await funcGetNFSeTableOutAsync(pclsDatabase, varclsItem, pclsDoc, pDocItem));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same paging and filters as the incoming NFe reader, but with femitido 'S' and pointer
        /// key CNPJ + "-SAIDAS".
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varDBAType = pclsDatabase.funcGetDbaType();
                string varTableName = varclsExtSyst.TableSufixName + typeof(DF).Name.ToLower();

                //  Ponteiro inicial
                string varDataCmd = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS");
                string varEmitido = "S";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL");

                // Without a stored pointer, the first run starts at today rather than 90 days
                // back.
                DateTime varDtMovStart = DateTime.Now;
                if (!clsFunction.IsEmpty(varDataCmd))
                    varDtMovStart = clsFunction.funcGetDate(varDataCmd);

                string varSqlTemplate = " cdFilial = " + pclsFilial.ExtIdent + " ";
                varSqlTemplate = varSqlTemplate + " AND femitido = '" + varEmitido + "' ";

                if (pclsDoc != null)
                {
                    // Targeted lookup filters on the escaped key only.
                    varSqlTemplate = varSqlTemplate + " AND chaveNFe = '" + funcEscapeSql(pclsDoc.Chave) + "' ";
                }
                else
                {
                    // Same whole-day comparison per database type as the incoming reader, taken
                    // from the "-SAIDAS" pointer.
                    if (clsFunction.IsEqual(varDBAType, "ORACLE"))
                        varSqlTemplate += string.Format(" AND to_char(dtLan, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtMovStart);
                    else if (clsFunction.IsEqual(varDBAType, "SQLSERVER") || clsFunction.IsEqual(varDBAType, "SQLSRVLOC"))
                        varSqlTemplate += string.Format(" AND dtLan >= cast('{0:yyyy-MM-dd}' as Date)", varDtMovStart);
                    else
                        varSqlTemplate += string.Format(" AND dtLan >= '{0:yyyy-MM-dd}'", varDtMovStart);

                    // Adds the base class's non-empty condition on chaveNFe.
                    varSqlTemplate += funcGetSqlNotEmpty(varDBAType, "chaveNFe");
                }

                string varSqlOrder = " dtLan ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDataCmd);

                bool varExitLoop = false;
                int varStartPosit = 0;

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate);
                    // Same paging as the incoming reader: 1000 rows per page, ordered by dtLan.
                    string varSqlCmd = pclsDatabase.funcGetSqlPage<DF>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCmd);
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database");

                    // Uppercased only when the type matches SQLSERVER.
                    if (clsFunction.IsEqual(varDBAType, "SQLSERVER", true))
                        varSqlCmd = varSqlCmd.ToUpper();

                    IEnumerable<DF> varDocList = await pclsDatabase.funcQueryAsync<DF>(varSqlCmd);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // The loop ends on the first empty page.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List");
                    // A failing page stops the loop for this branch.
                    clsReturn varclsRet = await funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varclsRet.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRet);
                        break;
                    }

                    // The offset moves by the number of rows returned.
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same row handling as funcGetInBoundListItemAsync, but it saves the "-SAIDAS" pointer.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundListAsync(intDatabase pclsDatabase, IEnumerable<DF> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (DF varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer");
                        // Checkpoint every 100 rows, batch mode only, holding the previous row's
                        // day.
                        if ((varCounter >= 100) && (!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter = varCounter + 1;
                        // Pointer day is taken before the key checks, so skipped rows count too.
                        varPointerStr = varItem.dtLan.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process chaveNFe " + varItem.chaveNFe);
                        if (clsFunction.IsEmpty(varItem.chaveNFe))
                            continue;
                        
                        // Keys shorter than 44 characters are skipped.
                        if (varItem.chaveNFe.Length < 44)
                            continue;

                        ExtDocModel varExtDocModel = new ExtDocModel
                        {
                            Chave = varItem.chaveNFe,
                            DtEntFisc = varItem.dtLan.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtMov.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.login,
                            DcNumFisc = varItem.numDoc.ToString()
                        };

                        // Outgoing rows go through the same inherited funcProcessDocAsync as
                        // incoming ones.
                        clsReturn varclsRet = await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        if (varclsRet.HasError)
                            varclsReturnFunc.AddRange(varclsRet);

                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // Stops at the first error without saving the final pointer.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // End-of-page pointer save for batch runs.
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }
        #endregion

        #region NFSe Functions
        /// <summary>
        /// Shared by both NFSe readers: pDocType "SAIDAS" or "ENTRADAS" picks the pointer key CNPJ
        /// + "-NFSe-" + pDocType and the emitter CNPJ. Rows without a 44-character key are still
        /// processed here.
        /// </summary>
        private async Task<clsReturn> funcGetNFseListItemAsync(intDatabase pclsDatabase, IEnumerable<DF> pDocList, FilialView pclsFilial, Document pclsDoc, string pDocType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (DF varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer");
                        // Same 100-row checkpoint rule as the NFe loops, on the NFSe pointer key.
                        if ((varCounter >= 100) && (!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-NFSe-" + pDocType, varPointerStr);
                            varCounter = 0;
                        }
                        varCounter = varCounter + 1;
                        // The pointer advances before the CNPJ check below, so skipped rows still
                        // move it.
                        varPointerStr = varItem.dtLan.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process ChaveNFe " + varItem.chaveNFe);
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Processsando documento: {varItem.numDoc}, Serie: '97', Valor Líquido: {varItem.vlliquido}, Emissão: {varItem.dtEmissao}");

                        decimal varVlNotaFisc = varItem.vlTotal;
                        DateTime varDtEmiNotaFisc = varItem.dtEmissao;
                        // ValoLíquido
                        decimal varVlDuplicata = varItem.vlliquido;

                        decimal varVlBaseISS = varItem.vlBaseISS;

                        // The client is looked up for every row, and ?. leaves the CNPJ null when
                        // no active client is found.
                        string varCNPJ = (await funcGetClientNameAsync(pclsDatabase, Convert.ToInt32(varItem.cdCliente)))?.CGC;

                        // Outgoing rows always use the branch's own CNPJ as emitter, replacing the
                        // client value.
                        if (pDocType.Contains("SAIDAS"))
                        {
                            varCNPJ = pclsFilial.CNPJ;

                        }
                        // Incoming rows whose client is missing, inactive or has no CGC are
                        // skipped without a message.
                        if (clsFunction.IsEmpty(varCNPJ))
                            continue;

                        // Amounts use F2 in pt-BR, giving a decimal comma and no grouping: 1234.5
                        // becomes "1234,50".
                        ExtDocModel varExtDocModel = new ExtDocModel
                        {
                            Chave = varItem.chaveNFe,
                            DtEntFisc = varItem.dtLan.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dtMov.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.login,
                            DcNumFisc = varItem.numDoc.ToString(),
                            CnpjEmit = varCNPJ,
                            Valor = varVlNotaFisc.ToString("F2", new CultureInfo("pt-BR")),
                            DtEmi = varDtEmiNotaFisc.ToString("yyyy.MM.dd"),
                            ValorLiq = varVlDuplicata.ToString("F2", new CultureInfo("pt-BR")),
                            vlBaseISS = varVlBaseISS.ToString("F2", new CultureInfo("pt-BR"))
                        };

                        // The inherited funcProcessDocNumAsync gets the direction as well as the
                        // model.
                        clsReturn varclsRet = await funcProcessDocNumAsync(pclsFilial, varExtDocModel, pclsDoc, pDocType);
                        if (varclsRet.HasError)
                            varclsReturnFunc.AddRange(varclsRet);
                    }
                    catch (Exception ex)
                    {
                        string varMessage = "Erro " + ex.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // The first error ends the page early, and the final NFSe pointer is not
                    // saved.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // Saves the NFSe pointer for this direction after a full page in batch mode.
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-NFSe-" + pDocType, varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the first active (ativo = 'S') client row with the given code, or null when none
        /// is found or the query returns null.
        /// </summary>
        private async Task<Cliente> funcGetClientNameAsync(intDatabase pclsDatabase, int pClienteId)
        {
            Cliente varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, $"--> Procurando Cliente Id {pClienteId}");
            // The table name is the prefix plus "Cliente" as written, not a lowercased class name
            // like the other tables.
            string varTableName = varclsExtSyst.TableSufixName + "Cliente";

            string varSqlCmd = $"SELECT * FROM {varTableName} WHERE cdCliente = {pClienteId} AND ativo = 'S' ";
            
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCmd);
           
            IEnumerable<Cliente> varClienteList = await pclsDatabase.funcQueryAsync<Cliente>(varSqlCmd);

            // A null result is treated like an empty one, so both take the "not found" path.
            if (varClienteList == null)
                varClienteList = new List<Cliente>();

            if (varClienteList.Count() <= 0)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Cliente não encontrado.");
                return varclsReturnFunc;
            }

            varclsReturnFunc = varClienteList.FirstOrDefault();

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Cliente encontrado: " + varclsReturnFunc.CGC);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads outgoing NFSe rows of one branch, either from the "-NFSe-SAIDAS" pointer (default
        /// today) or by matching one document's issue day, number and values.
        /// </summary>
        private async Task<clsReturn> funcGetNFSeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc, DocItem pDocItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varDBAType = pclsDatabase.funcGetDbaType();
                string varTableName = varclsExtSyst.TableSufixName + typeof(DF).Name.ToLower();

                //  Ponteiro inicial
                string varDataCmd = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-NFSe-SAIDAS");
                // Outgoing NFSe rows are those with femitido 'S'.
                string varEmitido = "S";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida - NFSe");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL");

                // Without a pointer the scan starts at today, as for outgoing NFe rows.
                DateTime varDtMovStart = DateTime.Now;
                if (!clsFunction.IsEmpty(varDataCmd))
                    varDtMovStart = clsFunction.funcGetDate(varDataCmd);

                // Filtered by the branch's external cdFilial and by direction.
                string varSqlTemplate = " cdFilial = " + pclsFilial.ExtIdent + " ";
                varSqlTemplate = varSqlTemplate + " AND femitido = '" + varEmitido + "' ";

                if (pclsDoc != null)
                {
                    // The document's DtEmi is parsed to the day used in the issue-date match
                    // below.
                    DateTime varDtEmi = clsFunction.funcGetDate(pclsDoc.DtEmi);

                    // Here SQL Server matches the issue day as a half-open range, as the
                    // incoming version does.
                    if (clsFunction.IsEqual(varDBAType, "ORACLE"))
                        varSqlTemplate += string.Format(" AND to_char(dtEmissao, 'YYYY-MM-DD') = '{0:yyyy-MM-dd}'", varDtEmi);
                    else if (clsFunction.IsEqual(varDBAType, "SQLSERVER") || clsFunction.IsEqual(varDBAType, "SQLSRVLOC"))
                        varSqlTemplate += string.Format(" AND dtEmissao >= cast('{0:yyyy-MM-dd}' as Date) AND dtEmissao < cast('{1:yyyy-MM-dd}' as Date)", varDtEmi, varDtEmi.AddDays(1));
                    else
                        varSqlTemplate += string.Format(" AND dtEmissao = '{0:yyyy-MM-dd}'", varDtEmi);
                    // Número
                    varSqlTemplate = varSqlTemplate + " AND numdoc = '" + funcEscapeSql(pclsDoc.Num) + "' ";
                    // Only rows that are not cancelled match. The document value is passed through
                    // funcGetValue and compared with both vlliquido and vlTotal, so "150,75"
                    // matches a row where either column is 150.75. When a DocItem exists,
                    // vlBaseISS must also equal its ISSQNBase, given as a quoted literal.
                    varSqlTemplate = varSqlTemplate + " AND dtcancel IS NULL";

                    // Valor Total ou Liquido
                    varSqlTemplate = varSqlTemplate + " AND ((vlliquido = " + funcGetValue(pclsDoc.Valor) + ") OR (vlTotal = " + funcGetValue(pclsDoc.Valor) + "))";

                    // Valor BaseISS
                    if (pDocItem != null)
                        varSqlTemplate = varSqlTemplate + " AND vlBaseISS = '" + funcGetValue(pDocItem.ISSQNBase) + "'";
                }
                else
                {
                    // Batch filter on dtLan from the pointer day, with no condition on chaveNFe,
                    // since NFSe rows need no key.
                    if (clsFunction.IsEqual(varDBAType, "ORACLE"))
                        varSqlTemplate += string.Format(" AND to_char(dtLan, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtMovStart);
                    else if (clsFunction.IsEqual(varDBAType, "SQLSERVER") || clsFunction.IsEqual(varDBAType, "SQLSRVLOC"))
                        varSqlTemplate += string.Format(" AND dtLan >= cast('{0:yyyy-MM-dd}' as Date)", varDtMovStart);
                    else
                        varSqlTemplate += string.Format(" AND dtLan >= '{0:yyyy-MM-dd}'", varDtMovStart);
                }

                // Ordering by dtLan keeps the saved pointer the latest day read.
                string varSqlOrder = " dtLan ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDataCmd);

                bool varExitLoop = false;
                int varStartPosit = 0;

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate);
                    // Pages of 1000 rows with the filter built above.
                    string varSqlCmd = pclsDatabase.funcGetSqlPage<DF>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCmd);
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database");

                    // SQLSERVER commands are uppercased here too.
                    if (clsFunction.IsEqual(varDBAType, "SQLSERVER", true))
                        varSqlCmd = varSqlCmd.ToUpper();

                    IEnumerable<DF> varDocList = await pclsDatabase.funcQueryAsync<DF>(varSqlCmd);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // An empty page ends the loop.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List");
                    // "SAIDAS" makes the row handler use the branch CNPJ as emitter and the
                    // "-NFSe-SAIDAS" pointer.
                    clsReturn varclsRet = await funcGetNFseListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc, "SAIDAS");
                    if (varclsRet.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRet);
                        break;
                    }

                    // The offset moves by the rows returned.
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Incoming counterpart of the outgoing NFSe reader: femitido 'N', pointer
        /// "-NFSe-ENTRADAS", and a first run that goes back 90 days.
        /// </summary>
        private async Task<clsReturn> funcGetNFSeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc, DocItem pDocItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varDBAType = pclsDatabase.funcGetDbaType();
                string varTableName = varclsExtSyst.TableSufixName + typeof(DF).Name.ToLower();

                //  Ponteiro inicial
                string varDataCmd = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-NFSe-ENTRADAS");
                // Incoming NFSe rows are those with femitido 'N'.
                string varEmitido = "N";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada - NFSe");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL");

                // Without a pointer the scan starts 90 days back, like the incoming NFe reader.
                DateTime varDtMovStart = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varDataCmd))
                    varDtMovStart = clsFunction.funcGetDate(varDataCmd);

                // Branch and direction filter shared by both modes.
                string varSqlTemplate = " cdFilial = " + pclsFilial.ExtIdent + " ";
                varSqlTemplate = varSqlTemplate + " AND femitido = '" + varEmitido + "' ";

                if (pclsDoc != null)
                {
                    // Issue day taken from the target document for the day match below.
                    DateTime varDtEmi = clsFunction.funcGetDate(pclsDoc.DtEmi);

                    // Oracle compares the formatted day, SQL Server types use a range from that
                    // day up to the next one, and others use plain equality.
                    if (clsFunction.IsEqual(varDBAType, "ORACLE"))
                        varSqlTemplate += string.Format(" AND to_char(dtEmissao, 'YYYY-MM-DD') = '{0:yyyy-MM-dd}'", varDtEmi);
                    else if (clsFunction.IsEqual(varDBAType, "SQLSERVER") || clsFunction.IsEqual(varDBAType, "SQLSRVLOC"))
                        varSqlTemplate += string.Format(" AND dtEmissao >= cast('{0:yyyy-MM-dd}' as Date) AND dtEmissao < cast('{1:yyyy-MM-dd}' as Date)", varDtEmi, varDtEmi.AddDays(1));
                    else
                        varSqlTemplate += string.Format(" AND dtEmissao = '{0:yyyy-MM-dd}'", varDtEmi);
                    // Número
                    varSqlTemplate = varSqlTemplate + " AND numdoc = '" + funcEscapeSql(pclsDoc.Num) + "' ";
                    // Same matching on cancellation, value and optional tax base as the outgoing
                    // reader.
                    varSqlTemplate = varSqlTemplate + " AND dtcancel IS NULL";

                    // Valor Total ou Liquido
                    varSqlTemplate = varSqlTemplate + " AND ((vlliquido = " + funcGetValue(pclsDoc.Valor) + ") OR (vlTotal = " + funcGetValue(pclsDoc.Valor) + "))";

                    // Valor BaseISS
                    if (pDocItem != null)
                        varSqlTemplate = varSqlTemplate + " AND vlBaseISS = '" + funcGetValue(pDocItem.ISSQNBase) + "'";
                }
                else
                {
                    // Batch mode reads from the stored incoming NFSe day onward.
                    if (clsFunction.IsEqual(varDBAType, "ORACLE"))
                        varSqlTemplate += string.Format(" AND to_char(dtLan, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtMovStart);
                    else if (clsFunction.IsEqual(varDBAType, "SQLSERVER") || clsFunction.IsEqual(varDBAType, "SQLSRVLOC"))
                        varSqlTemplate += string.Format(" AND dtLan >= cast('{0:yyyy-MM-dd}' as Date)", varDtMovStart);
                    else
                        varSqlTemplate += string.Format(" AND dtLan >= '{0:yyyy-MM-dd}'", varDtMovStart);
                }

                // Pages and pointer both follow dtLan order.
                string varSqlOrder = " dtLan ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDataCmd);

                bool varExitLoop = false;
                int varStartPosit = 0;

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate);
                    // Same 1000-row paging as the other readers.
                    string varSqlCmd = pclsDatabase.funcGetSqlPage<DF>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCmd);
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database");

                    // SQLSERVER command text is uppercased before it runs.
                    if (clsFunction.IsEqual(varDBAType, "SQLSERVER", true))
                        varSqlCmd = varSqlCmd.ToUpper();

                    IEnumerable<DF> varDocList = await pclsDatabase.funcQueryAsync<DF>(varSqlCmd);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // An empty page ends the scan for this branch.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List");
                    // "ENTRADAS" makes the row handler look up the emitter CNPJ from the client
                    // table.
                    clsReturn varclsRet = await funcGetNFseListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc, "ENTRADAS");
                    if (varclsRet.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRet);
                        break;
                    }

                    // Advances by the rows returned on this page.
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                var varMessage = varclsReturnFunc.funcGetAllMessageResult();
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varMessage);
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Turns a value into a number literal for SQL: empty or unparsable input gives "0".
        /// Otherwise the input is returned with commas changed to dots, as given and not
        /// reformatted: "150,75" gives "150.75", while "1.234,56" becomes "1.234.56", fails to
        /// parse and gives "0".
        /// </summary>
        public string funcGetValue(string pValue)
        {
            if (clsFunction.IsEmpty(pValue))
                return "0";

            string varValue = pValue.Replace(',', '.');
            decimal varNumber;
            // Parsing uses the invariant culture, so after the replacement the dot is the decimal
            // point.
            if (!decimal.TryParse(varValue, NumberStyles.Number, CultureInfo.InvariantCulture, out varNumber))
                return "0";

            return varValue;
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside the quoted SQL literal it is placed in;
        /// null is returned unchanged.
        /// </summary>
        private string funcEscapeSql(string pValue)
        {
            if (pValue == null)
                return pValue;

            return pValue.Replace("'", "''");
        }
        #endregion

        #endregion
    }
}
