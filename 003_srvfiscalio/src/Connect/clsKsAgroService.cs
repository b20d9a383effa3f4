/*
 * Pulls companies and fiscal documents from an external database into the local filial and
 * document records. The parameterless funcExecuteAsync opens the database and syncs EMPRESAS rows
 * first, so each local filial gets the external ID_EMPRESA in ExtIdent. It then takes each filial
 * from funcGetFilialListAsync and pages that filial's DOCUMENTOS rows into funcProcessDocAsync.
 * The overload taking a Document list skips the company sync and looks up single keys. Progress is
 * kept in stored pointers, one for companies and one per CNPJ for documents, so a later run
 * resumes after the last ID handled.
 */
using data.fiscal.io;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using srv.fiscal.io.Connect;
using Newtonsoft.Json;

namespace srv.fiscal.io.Connect
{
    public class clsKsAgroService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "Kacique Sistemas : KSAgro";
        public const string CONNECTION_ID = "KSAGRO";

        /// <summary>
        /// _ConType joins the system and database type with " - ", so SysType "A" and DbaType "B"
        /// give "A - B"; it is used in trace sources and in the error message text.
        /// </summary>
        public clsKsAgroService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Syncs only the documents whose keys are in pDocList. No stored pointer is read or
        /// written on this path, because funcSaveDocumentsDataAsync skips pointer saves when a
        /// Document is passed.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // With neither incoming nor outgoing documents configured there is nothing to do,
                // so it returns an empty result before the database is opened.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut)) return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // An open failure is returned as it is; no close is attempted on this path.
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                var varFilialList = new List<FilialView>();

                // varclsFilial caches the last filial looked up, so consecutive documents of the
                // same CNPJ reuse one lookup. The same CNPJ appearing again after a different one
                // is fetched again.
                foreach (var varclsDoc in pDocList)
                {
                    // Replaces a null left by the previous lookup, so the CNPJ comparison below
                    // does not dereference null.
                    if (varclsFilial == null) varclsFilial = new FilialView();

                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial);
                        // The filial list is rebuilt only when the filial changes.
                        // funcSyncDFesAsync then filters by each filial's ExtIdent and by the
                        // document's key.
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }                

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) || !clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                        varclsReturnFunc.AddRange(await funcSyncDFesAsync(varclsDatabase, varFilialList, varclsDoc));
                }

                // The close result is merged so that close errors reach the caller alongside the
                // sync messages.
                var varclsReturnFuncClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnFuncClose);
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + e.Message + " - " + e.StackTrace, "funcExecuteAsync");
                var varStrMensRetorno = "Erro na Integração via  " + _ConType + " " + e.Message;
                // Any unhandled exception ends the whole run and becomes one "E"/"9999" message
                // carrying the exception.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varStrMensRetorno, e, ""));
            }
            finally
            {
                // The finally block also runs on the early returns above, so every call logs a
                // matching end line.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs a full sync: companies first, then every filial's documents from its stored
        /// pointer. Company sync must come first, because it writes the ExtIdent values that the
        /// document queries filter on.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // Lista de Empresas
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                varclsReturnFunc = await funcSyncCompaniesAsync(varclsDatabase);
                // A company sync error closes the database and stops, so documents are never read
                // against a partial company sync.
                if (varclsReturnFunc.HasError)
                {
                    varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Passes null rather than a single filial, which is the case the other overload
                // uses.
                var varFilialList = await funcGetFilialListAsync(null);

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) || !clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Sincronizando os documentos de entrada e saída", "funcExecuteAsync");
                    varclsReturnFunc.AddRange(await funcSyncDFesAsync(varclsDatabase, varFilialList));
                }

                var varclsReturnFuncClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnFuncClose);
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Erro " + e.Message + " - " + e.StackTrace, "funcExecuteAsync");

                var varStrMensRetorno = "Erro na Integração via  " + _ConType + " " + e.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varStrMensRetorno, e, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies EMPRESAS rows with ID_EMPRESA above the stored company pointer into local
        /// filiais. Page by page, it moves the pointer to the last ID handled.
        /// </summary>
        private async Task<clsReturn> funcSyncCompaniesAsync(intDatabase pclsDatabase)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Pegando o ponteiro da ultima filial lida", "funcSyncCompaniesAsync");
                
                string varPointerStr = await funcGetFilialPointerAsync();
                
                // Example: a stored pointer "57" gives the filter "ID_EMPRESA > 57". An empty
                // pointer gives no filter, so all companies are read.
                string conditions = string.IsNullOrEmpty(varPointerStr) ? string.Empty : $"ID_EMPRESA > {varPointerStr}";
                long pStart = 0;
                IEnumerable<EMPRESAS> varEmpresas;

                do
                {
                    // The filter stays fixed for the whole run, and only the pStart offset moves,
                    // so pages follow one another over the same result ordered by ID_EMPRESA.
                    var varSql = pclsDatabase.funcGetSqlPage<EMPRESAS>(conditions, EMPRESAS.ID_COLUMN, 1000, pStart, null, "EMPRESAS", "*");
                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Gera a query de busca: " + varSql, "funcSyncCompaniesAsync");

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Realiza busca", "funcSyncCompaniesAsync");
                    varEmpresas = await pclsDatabase.funcQueryAsync<EMPRESAS>(varSql);
                    // A null query result is treated as an empty page, which ends the loop.
                    varEmpresas = varEmpresas ?? new List<EMPRESAS>();

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> {varEmpresas.Count()} empresas encontradas", "funcSyncCompaniesAsync");

                    // The checkpoint counter is declared inside the loop, so it restarts at 0 on
                    // each page.
                    int varCounter = 0;

                    if (varEmpresas == null || varEmpresas.Count() <= 0) break;

                    foreach (var varEmpresa in varEmpresas)
                    {
                        try
                        {
                            // Every 20 companies the pointer is persisted. At that moment
                            // varPointerStr still holds the previous row's ID, so only companies
                            // already handled are checkpointed. On the 21st row it holds the 20th
                            // row's ID.
                            if (varCounter >= 20 && !clsFunction.IsEmpty(varPointerStr))
                            {
                                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Atualizando o ponteiro de empresas", "funcSyncCompaniesAsync");
                                
                                await funcSetFilialPointerAsync(varPointerStr);
                                varCounter = 0;
                            }

                            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Iniciando a função de salvar filiais", "funcSyncCompaniesAsync");
                            
                            var varClsSaveDocReturn = await funcSaveFilialAsync(varEmpresa);

                            // A failed save is recorded but does not stop the loop, and the
                            // pointer still moves past that company.
                            if (varClsSaveDocReturn.HasError)
                            {
                                varclsReturnFunc.AddRange(varClsSaveDocReturn);
                                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Erro ao salvar Filiais: " + varClsSaveDocReturn.funcGetAllMessageResult(true), "funcSyncCompaniesAsync");
                            }

                            varCounter++;
                            // The pointer is set only after the save call returns. A row whose
                            // save throws does not set it, although later rows on the page still
                            // move it past.
                            varPointerStr = varEmpresa.ID_EMPRESA.ToString();
                        }
                        catch (Exception e)
                        {
                            varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Houve um erro ao efetuar a ação. Mensagem: " + e.Message, "funcSyncCompaniesAsync");
                            
                            var varMsgErro = "Erro " + e.Message + " on Object " + JsonConvert.SerializeObject(varEmpresa);
                            // The message serialises the failing EMPRESAS row to JSON, so the log
                            // shows which company failed.
                            varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErro, e, ""));
                        }
                    }

                    // Example: with the first page returning 1000 rows, pStart becomes 1000 for
                    // the next page. The loop continues only while a page returns at least PERPAGE
                    // rows.
                    pStart += varEmpresas.Count();
                }
                while (varEmpresas.Count() >= PERPAGE);
                
                // The final pointer is saved after all pages, covering the rows since the last
                // 20-row checkpoint.
                if (!clsFunction.IsEmpty(varPointerStr)) await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }            

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the document sync for each filial in turn and merges the results. An exception
        /// stops the remaining filiais, and any error is traced once at the end.
        /// </summary>
        private async Task<clsReturn> funcSyncDFesAsync(
            intDatabase pclsDatabase, 
            List<FilialView> pFilialList,
            Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                foreach (var varclsFilial in pFilialList)
                    varclsReturnFunc.AddRange(await funcSyncDFeItemAsync(pclsDatabase, varclsFilial, pclsDoc));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            if (varclsReturnFunc.HasError)
            {
                var msg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + msg, "funcSyncDFesAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the DOCUMENTOS filter for one filial and feeds it page by page to
        /// funcSaveDocumentsDataAsync. It stops at the first page that reports an error.
        /// </summary>
        private async Task<clsReturn> funcSyncDFeItemAsync(
            intDatabase pclsDatabase, 
            FilialView pclsFilial,
            Document pclsDoc = null)
        {
            var varClsReturn = new clsReturn();

            try
            {
                // The pointer key is the filial CNPJ plus "-DOCUMENTOS", so each filial resumes
                // independently.
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-DOCUMENTOS");

                var varConnectionType = pclsDatabase.funcGetDbaType();

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Procurando de documentos de entrada e saída", "funcSyncDFeItemAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Definindo o template da Consulta SQL", "funcSyncDFeItemAsync");

                // ExtIdent holds the external ID_EMPRESA written by funcSaveFilialAsync, which
                // ties the local filial to its external documents.
                var varConditions = " ID_EMPRESA = " + pclsFilial.ExtIdent + " ";

                if (pclsDoc != null)
                {
                    // In single-document mode only the matching key is read. Single quotes are
                    // doubled, so a key like a'b becomes 'a''b' inside the SQL literal.
                    varConditions += " AND CHAVE = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {
                    if (!clsFunction.IsEmpty(varPointerStr))
                    {
                        // Example: pointer "1200" adds "AND ID_DOC > 1200", so only documents
                        // after the last one processed are read.
                        varConditions += " AND ID_DOC > " + varPointerStr + " ";
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Registro Inicial : " + varPointerStr, "funcSyncDFeItemAsync");
                    }
                    else
                    {
                        // Without a pointer, a first run for the filial reads only documents
                        // issued in the last 90 days, counted from the current local date.
                        var varDataIni = DateTime.Now.AddDays(-90);
                        varConditions += $" AND DATA_EMISSAO >= '{varDataIni:yyyy-MM-dd}' ";
                    }

                    // Rows with a blank or null key are excluded in the query.
                    // funcSaveDocumentsDataAsync also checks the cleaned key.
                    varConditions += " AND CHAVE <> '' AND CHAVE IS NOT NULL ";
                }

                long pStart = 0;
                IEnumerable<DOCUMENTOS> varDocuments = new List<DOCUMENTOS>();

                do
                {
                    var varSqlQuery = pclsDatabase.funcGetSqlPage<DOCUMENTOS>(varConditions, DOCUMENTOS.ID_COLUMN, 1000, pStart, null, null, "*");
                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Query de busca de documentos: " + varSqlQuery, "funcSyncDFeItemAsync");

                    varDocuments = await pclsDatabase.funcQueryAsync<DOCUMENTOS>(varSqlQuery);

                    // A null or empty page ends the loop before anything is saved.
                    if (varDocuments == null || varDocuments.Count() <= 0) break;

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Iniciando salvamento dos documentos", "funcSyncDFeItemAsync");

                    var varclsReturn = await funcSaveDocumentsDataAsync(pclsDatabase, varDocuments, pclsFilial, pclsDoc);

                    if (varclsReturn.HasError)
                    {
                        varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Erro: " + varclsReturn.funcGetAllMessageResult(true), "funcSyncDFeItemAsync");
                        varClsReturn.AddRange(varclsReturn);
                        // A page with errors stops further pages. The pointer saved so far still
                        // lets the next run resume there.
                        break;
                    }
                    else
                    {
                        varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Documentos salvos", "funcSyncDFeItemAsync");
                    }

                    // Example: a first page of 1000 rows moves pStart to 1000.
                    pStart += varDocuments.Count();
                }
                while (varDocuments.Count() >= PERPAGE);
            }
            catch (Exception e)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Erro: " + e.Message, "funcSyncDFeItemAsync");
                varClsReturn.AddException(e);
            }

            return varClsReturn;
        }

        /// <summary>
        /// Processes one page of documents in ID order: it builds an ExtDocModel per valid row,
        /// fills the registering user's name and hands it to funcProcessDocAsync. The first row
        /// with any error ends the page, which skips the final pointer save.
        /// </summary>
        private async Task<clsReturn> funcSaveDocumentsDataAsync(intDatabase pclsDatabase, IEnumerable<DOCUMENTOS> pDocumentos, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Processando lista de documentos", "funcSaveDocumentsDataAsync");

                foreach (var row in pDocumentos)
                {
                    try
                    {
                        // Every 100 rows the per-filial pointer is saved, but not in
                        // single-document mode. The saved value is the previous row's ID, so only
                        // completed rows are checkpointed.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Salvando dados de ponteiro, ponteiro salvo " + varPointerStr, "funcSaveDocumentsDataAsync");
                            
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-DOCUMENTOS", varPointerStr);
                            
                            varCounter = 0;
                        }
                        varCounter++;

                        // The pointer moves before the key checks, so rows skipped for a bad key
                        // are not read again.
                        varPointerStr = row.ID_DOC.ToString();

                        if(clsFunction.IsEmpty(row.CHAVE)) continue;

                        // CHAVE is compared after cleaning and trimming, and keys shorter than 44
                        // characters are skipped.
                        if (row.CHAVE.Length < 44) continue;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Processando documento " + row.CHAVE, "funcSaveDocumentsDataAsync");

                        // The dates are formatted as "yyyy.MM.dd", for example DATA_EMISSAO of 5
                        // March gives "yyyy.03.05" in that year. The external ID_DOC goes into
                        // DcNumFisc.
                        var varclsExtModel = new ExtDocModel
                        {
                            Chave = row.CHAVE,
                            DtEntFisc = row.DATA_EMISSAO.ToString("yyyy.MM.dd"),
                            DtRegFisc = row.DATA_LCTO.ToString("yyyy.MM.dd"),
                            DcNumFisc = row.ID_DOC.ToString(),
                        };      

                        try
                        {
                            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Buscando dados de usuário", "funcSaveDocumentsDataAsync");
                            // The user is read by ID_USUARIO. If no user row is found, UsRegFisc
                            // becomes an empty string.
                            string varSql = string.Format("SELECT * FROM USUARIO WHERE {0} = {1}", USUARIO.ID_COLUMN, row.ID_USUARIO);
                            var varclsUsers = await pclsDatabase.funcQueryAsync<USUARIO>(varSql);
                            var varclsUser = varclsUsers?.FirstOrDefault();
                            varclsExtModel.UsRegFisc = clsFunction.funcGetValue(varclsUser?.NOME, "");
                        }
                        catch (Exception e)
                        {
                            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, LogSource, "--> Erro: " + e.Message, "funcSaveDocumentsDataAsync");
                            varclsReturnFunc.AddException(e);
                        }

                        // A failed user lookup stops the page before the document is processed, so
                        // a document is never stored without its user data because of an error.
                        if (varclsReturnFunc.HasError) return varclsReturnFunc;

                        var varClsSaveDocReturn = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);
                        if (varClsSaveDocReturn.HasError)
                            varclsReturnFunc.AddRange(varClsSaveDocReturn);
                    }
                    catch (Exception e)
                    {
                        var varMsgErro = "Erro " + e.Message + " on Object " + JsonConvert.SerializeObject(row);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErro, e, ""));
                    }

                    // varclsReturnFunc only gathers errors, so any error so far returns at once.
                    // Rows since the last checkpoint are then read again on the next run.
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;
                }
                
                // Saves the pointer for the tail of the page after the last 100-row checkpoint.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null) 
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-DOCUMENTOS", varPointerStr);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            if (varclsReturnFunc.HasError)
            {
                var msg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Erro " + msg, "funcSaveDocumentsDataAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies one external company into the local filial table. It returns an empty result,
        /// with no change, when the company is null, is not linked to this external system, or is
        /// unknown locally and filial creation is not enabled.
        /// </summary>
        private async Task<clsReturn> funcSaveFilialAsync(EMPRESAS varItem)
        {
            var varClsReturn = new clsReturn();

            try
            {
                bool varNewRecord = false;
                if (varItem == null) return varClsReturn;

                // Unless ForAllCompanies is set, only companies linked to this external system by
                // CNPJ are taken, and others are skipped silently.
                if(clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                {
                    var varclsFilialExtSystView = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.CNPJ_CPF);
                    if (varclsFilialExtSystView == null)
                        return varClsReturn;
                }

                var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.CNPJ_CPF, false);

                if(varclsFilial == null)
                {
                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Filial não existe na base de dados", "funcSaveFilialAsync");

                    // New local filiais are created only when DFeFilial is set. Otherwise an
                    // unknown CNPJ is ignored.
                    if (clsFunction.IsEmpty(varclsExtSyst.DFeFilial)) return varClsReturn;

                    varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);                    
                    varclsFilial.CNPJ = varItem.CNPJ_CPF;

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Pega estado da filial " + varclsFilial.Nome, "funcSaveFilialAsync");
                    // The state code comes from the UF abbreviation through EMPRESAS.GetUFCode,
                    // and stays null when UF is empty or not found.
                    varclsFilial.Estado = await varItem.GetUFCode();

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Estado da filial " + varclsFilial.Nome + " (Codigo / nome): " + varclsFilial.Estado + " / " + varItem.UF, "funcSaveFilialAsync");

                    varNewRecord = true;
                }

                varclsFilial.CNPJ = varItem.CNPJ_CPF;
                // An empty RAZAO_SOCIAL keeps the existing local name instead of clearing it.
                if (!clsFunction.IsEmpty(varItem.RAZAO_SOCIAL)) varclsFilial.Nome = varItem.RAZAO_SOCIAL;

                varclsFilial.ExtIdent = varItem.ID_EMPRESA.ToString();

                // varNewRecord tells the save whether this filial was created in this call or
                // already existed.
                varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varNewRecord);
            }
            catch (Exception e)
            {                
                varClsReturn.AddException(e);
            }

            return varClsReturn;
        }
    }

    /// <summary>
    /// Row shape for the external EMPRESAS table. ID_COLUMN is the ordering column for paging and
    /// the company pointer.
    /// </summary>
    public class EMPRESAS
    {
        public const string ID_COLUMN = "ID_EMPRESA";

        private string _cnpj_cpf;

        public int ID_EMPRESA { get; set; }
        /// <summary>
        /// The raw value is stored, and the getter returns it cleaned of special characters and
        /// trimmed on every read, so CNPJ lookups and comparisons use the cleaned form.
        /// </summary>
        public string CNPJ_CPF { get { return clsFunction.funcClearSpecialCaracter(_cnpj_cpf).Trim(); } set { _cnpj_cpf = value; } }
        public string RAZAO_SOCIAL { get; set; }
        public string UF { get; set; }

        /// <summary>
        /// Returns the local state code for UF, or null when UF is null or empty or when no state
        /// matches that abbreviation.
        /// </summary>
        public async Task<string> GetUFCode()
        {
            if (string.IsNullOrEmpty(UF)) return null;

            var _clsDataEstado = new clsDataEstado();
            var varclsEstadoView = await _clsDataEstado.funcGetItemBySiglaAsync(UF);
            return varclsEstadoView?.Code;
        }
    }

    /// <summary>
    /// Row shape for the external DOCUMENTOS table. ID_COLUMN orders the pages and feeds the
    /// per-filial document pointer.
    /// </summary>
    public class DOCUMENTOS
    {
        public const string ID_COLUMN = "ID_DOC";

        public int ID_DOC { get; set; }
        public int ID_USUARIO { get; set; }
        public int ID_EMPRESA { get; set; }
        public DateTime DATA_EMISSAO { get; set; }
        public DateTime DATA_LCTO { get; set; }

        private string _cHAVE;
        /// <summary>
        /// As with CNPJ_CPF, the key is cleaned and trimmed on read, so the 44-character check and
        /// the ExtDocModel key use the cleaned value.
        /// </summary>
        public string CHAVE { get { return clsFunction.funcClearSpecialCaracter(_cHAVE).Trim(); } set { _cHAVE = value; } }
    }

    public class USUARIO
    {
        public const string ID_COLUMN = "ID_USUARIO";

        public int ID_USUARIO { get; set; }

        private string _nome;

        public string NOME 
        { 
            get 
            {
                // Names longer than 150 characters are cut to the first 150 on read, while the
                // stored value keeps full length.
                if (_nome != null && _nome.Length > 150) return _nome.Substring(0, 150);
                else return _nome;
            } 
            set { _nome = value; } 
        }        
    }
}
