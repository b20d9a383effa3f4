/*
 * Pulls company and fiscal-document data from an external database and passes it to the inherited
 * filial and document processing. The parameterless funcExecuteAsync opens the database, syncs
 * companies from the empresa table into filials, then pages through each filial's transacao rows
 * changed since a saved date and builds an ExtDocModel for each valid key. The overload that takes
 * a document list does the same per document, filtering transacao by that document's key instead
 * of by date. Two kinds of pointer, a company-code pointer and a per-filial date pointer keyed
 * "CNPJ-TRANSACAO", are checkpointed every 100 rows and again at the end, so a later run resumes
 * where this one stopped.
 */
using System;
using data.fiscal.io;
using System.Linq;
using NLog;
using Newtonsoft.Json;
using util.fiscal.io;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections;

namespace srv.fiscal.io.Connect
{
    /// <summary>
    /// Connector for one external system; the connection and tracer given to the constructor are
    /// shared by every method, and all database access goes through the intDatabase passed down
    /// from funcExecuteAsync.
    /// </summary>
    public class clsAgrotisService : clsAbsConnect, intConnectType
    {
        
        /// <summary>
        /// Display name and identifier of this connection type, exposed as public constants.
        /// </summary>
        public const string CONNECTION_NAME = "Agrotis : Gerencial";
        public const string CONNECTION_ID = "PROC-AGROTI-AGROTIS";
        
        /// <summary>
        /// Reports that this connector supports both inbound and outbound document sync.
        /// </summary>
        public bool funcHasInOutSync() { return true; }

        #region Read and Write

        /// <summary>
        /// _ConType is built once here from the system and database type, and every trace line uses
        /// it as its label.
        /// </summary>
        public clsAgrotisService(data.fiscal.io.ExtSyst pclsExtSyst, clsTraceService pclsTracer) { 
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;
            this._ConType = this.varclsExtSyst.SysType + " - " + this.varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Checks each document in pDocList against the external database; returns early, with an
        /// empty result and no connection opened, when the system has neither inbound nor outbound
        /// document types set.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsFilial = new FilialView();

            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                if (clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut)) { goto EndFunction; }

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);

                // The result of opening replaces the fresh clsReturn, so an open failure is
                // returned as is and nothing else runs.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) { goto EndFunction; }

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                var varFilialList = new List<FilialView>();

                foreach (var varclsDoc in pDocList)
                {
                    // A null filial from an earlier lookup is replaced by an empty one, so the
                    // CNPJ comparison below still works and forces a new lookup.
                    if (varclsFilial == null) { varclsFilial = new FilialView(); }
                    // Carrega a Filial caso não tenha sido carregada antes ou a Filial seja diferente da que já foi carregada (priemira da lista)
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial)) {
                        // The filial and its filial list are reloaded only when the document's
                        // Filial differs from the last one loaded, so consecutive documents of the
                        // same filial reuse the list.
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await this.funcGetFilialListAsync(varclsFilial);
                    }

                    // The document is passed down so the transacao query filters by its key and no
                    // date pointer is read for paging or saved.
                    varclsReturnFunc.AddRange(await funcGetInOutAsync(varclsDatabase, varFilialList, varclsDoc));
                }

                // Close runs only on the normal path; an exception jumps to the catch and skips
                // it.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());

                goto EndFunction;
            }
            catch (Exception e)
            {
                // Any exception is logged with its stack trace and returned as an error message
                // with code 9999 rather than rethrown.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + e.Message + " - " + e.StackTrace, "funcExecuteAsync");
                string varMessageStr = "Erro na Integração via  " + _ConType + " " + e.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageStr, e));
                goto EndFunction;
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            
EndFunction:

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full sync run: companies first, so filials created from new empresa rows are already
        /// there when the filial list is read for document processing.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync() // Executar uma única vez a Integração
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(this.varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) { goto EndFunction; }

                // Company errors are added to the result but do not stop the run; the document
                // step still runs afterwards.
                varclsReturnFunc.AddRange(await this.funcGetCompaniesAsync(varclsDatabase));

                // Obter a lista de Empresas para processamento
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                var varFilialList = await funcGetFilialListAsync();

                // The document step is skipped when neither inbound nor outbound document types
                // are configured, but companies are still synced.
                if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn) || !clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                { //Para cada filial vamos pegar os documentos de Entrada e Saída
                    varclsReturnFunc.AddRange(await funcGetInOutAsync(varclsDatabase, varFilialList));
                }

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());

                goto EndFunction;
            }
            catch (Exception e)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + e.Message + " - " + e.StackTrace, "funcExecuteAsync");
                string varMessageStr = "Erro na Integração via  " + _ConType + " " + e.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageStr, e));
                goto EndFunction;
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
EndFunction:
            return varclsReturnFunc;
        }

        #region Private

        /// <summary>
        /// Reads empresa rows above the saved company-code pointer and creates or updates the
        /// matching filial for each, keyed by the cleaned inscricao.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = await this.funcGetFilialPointerAsync();
                int varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                string varSql = "SELECT codempresa, nome, codcidade, inscricao ";
                varSql += " FROM empresa";
                // Only companies with a code above the pointer are read, in ascending order, so
                // the pointer can move forward to the last company saved.
                varSql += string.Format(" WHERE codempresa > {0}", varPointerInt);
                varSql += " ORDER BY codempresa ASC";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                var varEmpresaList = await pclsDatabase.funcQueryAsync<empresa>(varSql);

                foreach (var varItem in varEmpresaList)
                {
                    try
                    {
                        bool varNewFilialsBool = false;
                        // A null name becomes an empty string before trimming; the cleaned
                        // inscricao is used as the filial CNPJ, and rows where it ends up empty
                        // are skipped.
                        varItem.nome = clsFunction.funcGetValue(varItem.nome, "").Trim();
                        varItem.inscricao = clsFunction.funcClearSpecialCaracter(varItem.inscricao);

                        if (clsFunction.IsEmpty(varItem.inscricao)) { continue; }

                        //Atualiza o ponteiro da Filial
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            // Every 100 counted companies the pointer is checkpointed with the
                            // code of the last company actually saved; the counter also counts
                            // companies that are skipped further down, but the pointer only moves
                            // on a save.
                            await this.funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }
                        varCounter++;

                        // When ForAllCompanies is empty, only companies already linked to this
                        // external system by inscricao are kept; otherwise every company is taken.
                        if (clsFunction.IsEmpty(this.varclsExtSyst.ForAllCompanies))  //Cadastra as empresas caso seja marcado para todos
                        {
                            var varclsDataExtSystFilial = await this._clsDataExtSystFilial.funcGetItemByKeyAsync(this.varclsExtSyst.ID, varItem.inscricao);
                            if (varclsDataExtSystFilial == null) { continue; }
                        }

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Cidade Information", "funcGetCompaniesAsync");
                        // A company whose city is not found is skipped, because the city's uf is
                        // needed to set the state of a new filial.
                        var varclsCidade = await funcGetCidadeAsync(pclsDatabase, varItem.codcidade);
                        if (varclsCidade == null) { continue; }

                        // An existing filial is updated in place; a new one also needs a state
                        // found by the city's uf, and if none matches the company is skipped
                        // without being saved.
                        FilialView varclsFilial = await this._clsDataFilial.funcGetItemByKeyAsync(varItem.inscricao);
                        if (varclsFilial == null)
                        {
                            varclsFilial = await this._clsDataFilial.funcNewFilialAsync();

                            Estado varclsEstado = await this._clsDataEstado.funcGetItemBySiglaAsync(varclsCidade.uf);
                            if (varclsEstado == null) { continue; }

                            varclsFilial.Estado = varclsEstado.Code;
                            varNewFilialsBool = true;
                        }
                        else varNewFilialsBool = false;

                        varclsFilial.CNPJ = varItem.inscricao;
                        varclsFilial.Nome = varItem.nome;
                        // ExtIdent holds the external company code, which the transacao query
                        // later uses as codfilial.
                        varclsFilial.ExtIdent = varItem.codempresa.ToString();

                        // The flag tells the save whether this is a new filial or an update.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varNewFilialsBool);

                        // The pointer moves only after a successful save, so a skipped company
                        // never advances it by itself.
                        varPointerStr = varItem.codempresa.ToString();
                    }
                    catch (Exception e)
                    {
                        // The failing row is serialized into the message and the exception is
                        // rethrown, which stops the loop and skips the final pointer save below,
                        // leaving the last checkpoint in place.
                        string varMessageStr = "Erro " + e.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageStr, e));
                        throw;
                    }
                }

                // Final save of the pointer to the last company processed.
                await this.funcSetFilialPointerAsync(varPointerStr);

            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            if (varclsReturnFunc.HasError)
            {
                string varErrorStr = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorStr, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcGetInOutAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // Each filial is handled in turn; funcGetDFeTableAsync catches its own errors, so
                // one filial failing does not stop the rest.
                foreach (var varclsFilial in pFilialList) { varclsReturnFunc.AddRange(await funcGetDFeTableAsync(pclsDatabase, varclsFilial, pclsDoc)); }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            if (varclsReturnFunc.HasError)
            {
                string varErrorStr = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorStr, "funcGetInOutAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Pages through transacao rows for one filial, 1000 at a time, and sends each page to
        /// funcGetTableListItemAsync until a page comes back empty or reports an error.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();

                // Filtrar conforme a Data do Ponteiro
                string varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-TRANSACAO");

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada e saída", "funcGetDFeTableAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableAsync");

                //Hardcoded 90 days
                var varDtPointRef = DateTime.Now.AddDays(-90);
                // Without a saved pointer the search starts 90 days back; with one it starts from
                // the stored day.
                if (!clsFunction.IsEmpty(varPointerStr))
                    varDtPointRef = clsFunction.funcGetDate(varPointerStr);

                // ExtIdent is put straight into the SQL, so it has to be the numeric company code
                // set when the filial was saved.
                string varSqlTemplate = " codfilial = " + pclsFilial.ExtIdent + " ";
                // For a single document the key is quoted with single quotes doubled, and no date
                // filter is used, so all pages for that key are read.
                if (pclsDoc != null) { varSqlTemplate = varSqlTemplate + " AND chavenfe = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' "; }
                else
                {
                    // The date is compared by day only, so rows on the pointer's own day are read
                    // again on the next run; the comparison is written to suit Oracle, SQL Server
                    // or other databases.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE")) { varSqlTemplate = varSqlTemplate + string.Format(" AND to_char(datahoraalt, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDtPointRef); }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC")) { varSqlTemplate = varSqlTemplate + string.Format(" AND datahoraalt >= cast('{0:yyyy-MM-dd}' as Date)", varDtPointRef); }
                    else { varSqlTemplate = varSqlTemplate + string.Format(" AND datahoraalt >= '{0:yyyy-MM-dd}'", varDtPointRef); }
                    // Rows without a key are left out in the database so they do not take up space
                    // in the pages. Both an empty string and NULL have to be tested because they
                    // are different values, except on Oracle, where an empty string is NULL.
                    varSqlTemplate = varSqlTemplate + funcGetSqlNotEmpty(varDbaType, "chavenfe");
                }
                string varSqlOrder = " datahoraalt ASC "; //Garante o START POINTER
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Registro Inicial : " + varPointerStr, "funcGetDFeTableAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;

                while (varExitLoop == false)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableAsync");

                    // Paging position grows with each page, for example 0, then 1000, then 2000; a
                    // page of 400 moves it to 2400 and the next, empty page ends the loop.
                    string varSqlText = pclsDatabase.funcGetSqlPage<transacao>(varSqlTemplate, varSqlOrder, 1000, varStartPosit);
                    // The paged query's " * " is replaced by the five columns that the transacao
                    // class maps.
                    varSqlText = varSqlText.Replace(" * ", " chavenfe, codfilial, nota, datahoraalt, codusualt ");

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlText, "funcGetDFeTableAsync");
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableAsync");

                    var varDocList = await pclsDatabase.funcQueryAsync<transacao>(varSqlText);
                    // A null or empty page is the normal end of the loop, not an error.
                    if (varDocList == null) { varExitLoop = true; goto EndFunction; }
                    if (varDocList.Count() <= 0) { varExitLoop = true; goto EndFunction; }
                    
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableAsync");

                    var varclsReturnLocal = await funcGetTableListItemAsync(pclsDatabase,varDocList, pclsFilial, pclsDoc);

                    // The first page with errors stops paging for this filial; its messages are
                    // kept and later pages are not read.
                    if (varclsReturnLocal.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnLocal);
                        goto EndFunction;
                    }
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

EndFunction:

            if (varclsReturnFunc.HasError)
            {
                string varErrorStr = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorStr, "funcGetDFeTableAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each transacao row into an ExtDocModel and hands it to funcProcessDocAsync, saving
        /// the filial's date pointer as it goes.
        /// </summary>
        private async Task<clsReturn> funcGetTableListItemAsync(intDatabase pclsDatabase, IEnumerable<transacao> pDocList, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        // The pointer is taken from every row, even one that is skipped later, so
                        // it follows the ascending datahoraalt order of the page.
                        varPointerStr = varItem.datahoraalt.ToString("yyyy-MM-dd");

                        varItem.chavenfe = clsFunction.funcClearSpecialCaracter(varItem.chavenfe).Trim();

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetTableListItemAsync");
                        // Checkpoint every 100 rows, but only in date-driven runs; with a single
                        // document the pointer is never written.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-TRANSACAO", varPointerStr);
                            varCounter = 0;
                        }
                        varCounter++;

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chavenfe, "funcGetTableListItemAsync");

                        if (clsFunction.IsEmpty(varItem.chavenfe)) { continue; }
                        // Keys shorter than 44 characters after cleaning are treated as invalid
                        // and skipped.
                        if (varItem.chavenfe.Length < 44) { continue; }

                        // A row whose user is not found is skipped, since nomebanco fills
                        // UsRegFisc.
                        usuario varclsUsuario = await funcGetUsuarioAsync(pclsDatabase, varItem.codusualt);
                        if (varclsUsuario == null) { continue; }
                        // Both fiscal dates use the change date in yyyy.MM.dd form, while the
                        // pointer uses yyyy-MM-dd.
                        ExtDocModel varclsDocModel = new ExtDocModel
                        {
                            Chave = varItem.chavenfe,
                            DtEntFisc = varItem.datahoraalt.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.datahoraalt.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsUsuario.nomebanco,
                            DcNumFisc = varItem.nota
                        };

                        // Processing errors are gathered but do not stop the page; the caller ends
                        // paging after this page if any were gathered.
                        clsReturn varclsProcessRtn = await this.funcProcessDocAsync(pclsFilial, varclsDocModel, pclsDoc);

                        if (varclsProcessRtn.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsProcessRtn);
                        }

                    }
                    catch (Exception e)
                    {
                        // The row is logged and the exception rethrown, so the outer catch records
                        // it and the end-of-page pointer save below is skipped.
                        string varMessageStr = "Erro " + e.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageStr, e));
                        throw;
                    }
                }
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc == null) await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-TRANSACAO", varPointerStr);  //Guardar sempre o ultimo ponteiro
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            if (varclsReturnFunc.HasError)
            {
                string varErrorStr = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorStr, "funcGetTableListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the first cidade row with the given code, or null when the query returns
        /// nothing.
        /// </summary>
        private async Task<cidade> funcGetCidadeAsync(intDatabase pclsDatabase, int pCodCidade)
        {
            cidade varclsReturnFunc = null;

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetCidadeAsync");

            string varSqlText = " SELECT codcidade, uf ";
            varSqlText = varSqlText + " FROM cidade WHERE ";
            varSqlText = varSqlText + string.Format(" codcidade = {0} ", pCodCidade);

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlText, "funcGetCidadeAsync");
            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Cidade from Database", "funcGetCidadeAsync");

            var varCidadeList = await pclsDatabase.funcQueryAsync<cidade>(varSqlText);
            
            if (varCidadeList == null) return varclsReturnFunc;

            cidade varProcess = varCidadeList.FirstOrDefault();

            varclsReturnFunc = varProcess;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the first usuario row with the given code, or null when there is none.
        /// </summary>
        private async Task<usuario> funcGetUsuarioAsync(intDatabase pclsDatabase, int pCodUser)
        {
            usuario varclsReturnFunc = null;

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetUsuarioAsync");

            string varSqlText = " SELECT codusuario, nomebanco ";
            varSqlText = varSqlText + " FROM usuario WHERE ";
            varSqlText = varSqlText + string.Format(" codusuario = {0} ", pCodUser);

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlText, "funcGetUsuarioAsync");
            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, "Conexão via " + _ConType, "--> Get Usuário from Database", "funcGetUsuarioAsync");

            var varUsuarioList = await pclsDatabase.funcQueryAsync<usuario>(varSqlText);
            
            if (varUsuarioList == null) return varclsReturnFunc;
            
            usuario varProcess = varUsuarioList.FirstOrDefault();

            varclsReturnFunc = varProcess;

            return varclsReturnFunc;
        }
        #endregion

        #region Classes
        /// <summary>
        /// Row types filled from the queries by column name; their property names must match the
        /// columns selected.
        /// </summary>
        private class empresa
        {
            public int codempresa { get; set; }
            public string nome { get; set; }
            public int codcidade { get; set; }
            public string inscricao { get; set; }
        }
        private class cidade
        {
            public int codcidade { get; set; }
            public string uf { get; set; }
        }

        /// <summary>
        /// One changed fiscal document row; chavenfe is the document key, and datahoraalt drives
        /// both the date filter and the pointer.
        /// </summary>
        private class transacao
        {
            public string chavenfe { get; set; }
            public int codfilial { get; set; }
            public string nota { get; set; }
            public DateTime datahoraalt { get; set; }
            public int codusualt { get; set; }
        }
        private class usuario
        {
            public int codusuario { get; set; }
            public string nomebanco { get; set; }
        }
        #endregion

        #endregion

    }
}
