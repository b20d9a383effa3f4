/*
 * Reads fiscal invoice rows from an external database obtained through the database factory, and
 * hands each usable one to funcProcessDocAsync as an ExtDocModel. Both funcExecuteAsync overloads
 * open the database and build a branch list. For each branch they page through the inbound table
 * rm155 and the outbound table ft118, 1000 rows at a time. Outbound headers first fetch their
 * access key from ne1106. The parameterless run also syncs branches from ge018 and scans by
 * emission date from stored pointers, saved every 100 items and at each page end. The
 * document-list run matches the given documents and never moves document pointers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using NLog;
using data.fiscal.io;
using util.fiscal.io;
using srv.fiscal.io.Connect;

namespace srv.fiscal.io
{
    /// <summary>
    /// Fields and helpers not declared here come from clsAbsConnect: varclsExtSyst, varclsTracer,
    /// _ConType, the _clsData objects, funcProcessDocAsync and the pointer get/set methods. The
    /// constructor must run first, because every trace and every table name reads varclsExtSyst and
    /// _ConType.
    /// </summary>
    public class clsWSGEService : clsAbsConnect, srv.fiscal.io.intConnectType
    {
        // informações da conexão
        public const string CONNECTION_NAME = "WSGE : JDSystem";
        public const string CONNECTION_ID = "PROC-FISCAL-WSGE";
        
        #region Metodos Publicos

        /// <summary>
        /// _ConType is built once and placed after "Conexão via " in every trace line. For example,
        /// a DbaType of ORACLE makes the label end in " - ORACLE".
        /// </summary>
        public clsWSGEService(data.fiscal.io.ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;
            this._ConType = this.varclsExtSyst.SysType + " - " + this.varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Returns a constant true. Every query in this class does prepend
        /// varclsExtSyst.TableSufixName to its table name.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Metodo chamado pelo botão Executar da tela de Cliente
        /// </summary>
        public async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            // Holds the branch of the previous document, so that consecutive documents of the same
            // branch reuse the branch list instead of fetching it again.
            data.fiscal.io.FilialView varclsFilial = new data.fiscal.io.FilialView();
            try
            {
                // If neither DFeDocIn nor DFeDocOut is set, the method returns an empty result
                // before any connection is made. The finally block still logs the end.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                // verifica se informado as notas de entrada/saida para processamento
                if (util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    return varclsReturnFunc;
                // criar a tag de log
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                // The factory picks the database class for this ExtSyst, and it must be opened
                // before any query. If the open fails, that result is returned as is and no
                // document is read.
                data.fiscal.io.intDatabase varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                // obter a lista de empresas
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                // This list is replaced only when the branch changes. funcGetFilialListAsync,
                // given the document's branch, decides which branches are searched for that
                // document.
                List<data.fiscal.io.FilialView> varFilialList = new List<data.fiscal.io.FilialView>();
                foreach (data.fiscal.io.Document varclsDoc in pDocList)
                {
                    // If the previous lookup left null here, a blank view is restored so that the
                    // CNPJ comparison below has an object to read.
                    if (varclsFilial == null)
                        varclsFilial = new data.fiscal.io.FilialView();
                    // For example, documents for branches A, A, B trigger two lookups: one at the
                    // first A and one at B. The second A reuses the list.
                    if (!util.fiscal.io.clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }
                    // When both directions are configured, each document is searched in both. The
                    // Document narrows the inbound query to its key and the outbound query to its
                    // number and series.
                    if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                }
                // The close result is merged so that its messages join those of the documents.
                // This line is reached only if no exception occurred earlier.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception except)
            {
                // An exception from the factory, open, loop or close ends the run with an E/9999
                // message. Messages gathered before it stay in varclsReturnFunc.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + except.Message + " - " + except.StackTrace, "funcExecuteAsync");

                string varMessage = "Erro na Integração via  " + this._ConType + " " + except.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, except, ""));
            }
            finally
            {
                // Runs on every exit, including the early returns, so each start trace has a
                // matching end trace.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }        

        /// <summary>
        /// Metodo chamado pelo botão Executar da tela de Cliente
        /// </summary>
        public async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcExecuteAsync()
        {
            // Unlike the list overload, this one does not check DFeDocIn/DFeDocOut before
            // connecting. Branch sync always runs, and only the scans depend on those settings.
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                data.fiscal.io.intDatabase varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
                // cria as empresas caso não exista
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));
                // obter a lista de empresas
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Passing null asks for the branch list without naming a branch. The null
                // documents below switch both scans into date-pointer mode.
                var varFilialList = await funcGetFilialListAsync(null);
                // entrada
                if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, null));
                // saida
                if (!util.fiscal.io.clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, null));
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch ( Exception except)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + except.Message + " - " + except.StackTrace, "funcExecuteAsync");

                string varMessage = "Erro na Integração via  " + this._ConType + " " + except.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, except, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }
        #endregion

        #region Metodos Privados

        /// <summary>
        /// Escapa as aspas simples de um valor usado em comando SQL
        /// </summary>
        private static string funcSqlQuote(string pValue)
        {
            // Doubles each single quote so the value stays inside one SQL literal; for example
            // d'agua becomes d''agua. Null is returned unchanged, and concatenating it into SQL
            // yields an empty literal ''.
            if (pValue == null)
                return pValue;
            return pValue.Replace("'", "''");
        }

        /// <summary>
        /// General Methods <br />
        /// Função para buscar as filiais existentes na tabela e inserir no cadastro de filiais
        /// </summary>
        private async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcGetCompaniesAsync(data.fiscal.io.intDatabase pclsDatabase)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                int varCounter = 0;
                string varDbaType = pclsDatabase.funcGetDbaType();
                // The stored branch pointer is the cd_filial text of the last branch saved. It is
                // converted to an int for the filter below.
                string varPointerStr = await this.funcGetFilialPointerAsync();
                int varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                string sqlLess = clsFunction.funcGetSqlLessThenChar(varPointerInt);
                // The table name is TableSufixName plus the lowercased class name, so renaming
                // ge018 would change the table that is queried.
                string varTableName = this.varclsExtSyst.TableSufixName + (typeof(ge018).Name).ToLower();
                string sqlBase = "SELECT * FROM " + varTableName + " ";
                sqlBase = sqlBase + "ORDER BY cd_filial ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + sqlBase, "funcGetCompaniesAsync");

                IEnumerable<ge018> resultado = await pclsDatabase.funcQueryAsync<ge018>(sqlBase);
                // The filter runs in memory after the whole table is read. For example, pointer
                // "57" keeps cd_filial 57, 58 and so on; 57 is processed again because the test is
                // >=.
                resultado = resultado.Where(x => x.cd_filial >= varPointerInt);
                foreach (var varItem in resultado)
                {
                    try
                    {
                        // The municipality code is trimmed before lookup; a null value finds no
                        // city, so that branch is skipped below.
                        varItem.cd_municipio = varItem.cd_municipio?.Trim();
                        //verificar o estado com base no municipio
                        var varclsEstado = await this.funcGetCidadeAsync(pclsDatabase, varItem.cd_municipio);
                        // A branch whose municipality has no ge013 row, or whose UF sigla
                        // _clsDataEstado does not know, is skipped without a message and without
                        // moving the pointer.
                        if (varclsEstado == null)
                            continue;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> SIGLA : " + varclsEstado.cd_uf, "funcGetCompaniesAsync");
                        // pesquisa a UF
                        var clsEstado = await this._clsDataEstado.funcGetItemBySiglaAsync(varclsEstado.cd_uf);
                        if (clsEstado == null)
                            continue;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, string.Format("--> COD UF : {0}", clsEstado), "funcGetCompaniesAsync");
                        // se não encontrou a filial insere
                        bool varHasInsert = false;
                        // trata os campos
                        varItem.dn_fantasia = clsFunction.funcGetValue(varItem.dn_fantasia, "");
                        // varUF holds the state's Code, not its sigla. Only a newly created branch
                        // receives it.
                        string varUF = clsFunction.funcGetValue(clsEstado.Code, "").Trim();
                        varItem.cd_cgcccpf = clsFunction.funcGetValue(varItem.cd_cgcccpf, "");
                        // The CNPJ is cleaned of special characters before it serves as the branch
                        // key and is stored. A CNPJ that is empty after cleaning skips the row.
                        varItem.cd_cgcccpf = clsFunction.funcClearSpecialCaracter(varItem.cd_cgcccpf);

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> CNPJ : " + varItem.cd_cgcccpf, "funcGetCompaniesAsync");

                        if (clsFunction.IsEmpty(varItem.cd_cgcccpf))
                            continue;

                        // Every 100 counted branches the pointer is saved, so an interrupted run
                        // resumes near where it stopped. For example, on the 101st branch the last
                        // saved cd_filial is stored and the counter restarts at 1. Branches later
                        // rejected by the link check still count.
                        if (varCounter >= 100)
                            if (!clsFunction.IsEmpty(varPointerStr))
                            {
                                await this.funcSetFilialPointerAsync(varPointerStr);
                                varCounter = 0;
                            }

                        varCounter = varCounter + 1;

                        // Verifica se pode iniciar para todas as empresas
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            // verifica a localiza filial do ERP
                            if (await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.cd_cgcccpf) == null)
                                continue;
                        }
                        // Existing branches are found by CNPJ and updated. Estado is set only when
                        // a branch is created, so an existing branch keeps its stored state.
                        var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.cd_cgcccpf, false);
                        // verifica se encontrou a filial
                        if (varclsFilial == null)
                        {
                            varclsFilial = await this._clsDataFilial.funcNewFilialAsync(null);
                            // localiza o estado
                            if (varclsEstado == null)
                                continue;

                            varclsFilial.Estado = varUF;
                            varHasInsert = true;
                        }
                        else
                            varHasInsert = false;

                        varclsFilial.CNPJ = varItem.cd_cgcccpf;
                        varclsFilial.Nome = varItem.dn_fantasia;
                        // ExtIdent keeps cd_filial as text. The inbound and outbound queries later
                        // filter cd_filial by this value.
                        varclsFilial.ExtIdent = varItem.cd_filial.ToString();
                        // varHasInsert tells the save whether this branch was just created or
                        // already existed.
                        varclsFilial = await this.funcSaveFilialExtByExtSystAsync(varclsFilial, varHasInsert);

                        // The pointer moves only after a successful save, so a failing row leaves
                        // it at the previous branch.
                        varPointerStr = varItem.cd_filial.ToString();

                    }
                    catch (Exception except)
                    {
                        // adiciona mensagem ao objeto de retorno
                        string varMessage = "Erro " + except.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        // Any error ends the sync through the HasError check below, and the final
                        // pointer save is skipped. The next run resumes from the last pointer
                        // stored, possibly one saved at a 100-row mark.
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, except, ""));

                    }
                    // verifica se deve sair do FOR de DATABASE
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // atualiza para não repetir novamento quando o objeto é null
                await this.funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception except)
            {
                // An exception outside the per-row handler, such as one from the query, is
                // recorded here and logged below together with all other messages.
                varclsReturnFunc.AddException(except);
            }
            if (varclsReturnFunc.HasError)
            {
                string varErrorResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorResult, "funcGetCompaniesAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Entrada de Nota
        /// </summary>
        private async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcGetInBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<data.fiscal.io.FilialView> pFilialList, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Branches are searched in list order. An error for one branch is kept, and the
                // next branch is still searched.
                foreach (data.fiscal.io.FilialView varclsFilial in pFilialList)
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsFilial, pclsDoc));
            }
            catch (Exception except)
            {
                varclsReturnFunc.AddException(except);
            }
            if (varclsReturnFunc.HasError)
            {
                string varErrorResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorResult, "funcGetInBoundAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Saida de Nota
        /// </summary>
        private async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcGetOutBoundAsync(data.fiscal.io.intDatabase pclsDatabase, List<data.fiscal.io.FilialView> pFilialList, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // Same order and error handling as the inbound loop, but over the outbound table.
                foreach (data.fiscal.io.FilialView varclsFilial in pFilialList)
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsFilial, pclsDoc));
            }
            catch (Exception except)
            {
                varclsReturnFunc.AddException(except);
            }
            if (varclsReturnFunc.HasError)
            {
                string varErrorResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorResult, "funcGetOutBoundAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Entrada de Nota
        /// </summary>
        private async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcGetDFeTableInAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Reads the pointer text for this branch and the inbound table. It holds a
                // day-first date, and rows are read from that moment on.
                string varDFePointer = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-RM155");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro encontrado: " + varDFePointer, "funcGetDFeTableInAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");
                DateTime varPointerDateTime;
                // With no pointer, the scan starts 90 days before now. The date is formatted and
                // parsed back with the same day-first pattern that saved pointers use.
                if (clsFunction.IsEmpty(varDFePointer))
                {
                    // define a data 90 dias atras
                    var varDate = DateTime.Now;
                    varDate = varDate.AddDays(-90);
                    var varPointerStr = varDate.ToString("dd-MM-yyyy HH:mm:ss");
                    varPointerDateTime = clsFunction.funGetBrDateTime(varPointerStr);
                }
                else
                    varPointerDateTime = clsFunction.funGetBrDateTime(varDFePointer);

                // cd_filial is compared with ExtIdent as a quoted literal. A given document adds
                // only its access key and no date filter, so it is found even when it is older
                // than the pointer.
                string varSqlTemplate = " cd_filial = '" + funcSqlQuote(pclsFilial.ExtIdent) + "' ";
                // verifica as datas
                if (pclsDoc != null)
                    varSqlTemplate = varSqlTemplate + " AND nr_nfe = '" + funcSqlQuote(pclsDoc.Chave) + "' ";
                else
                {
                    // The syntax of the date literal depends on the database type: ORACLE uses
                    // to_date, SQLSERVER and SQLSRVLOC use an ISO form with a T, and any other
                    // type uses a space-separated form.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        // The date is written in a fixed form for each database, whatever the
                        // process culture.
                        varSqlTemplate = varSqlTemplate + string.Format(System.Globalization.CultureInfo.InvariantCulture, " AND dt_emissao >= to_date('{0:yyyy-MM-dd HH:mm:ss}', 'YYYY-MM-DD HH24:MI:SS')", varPointerDateTime);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate = varSqlTemplate + string.Format(System.Globalization.CultureInfo.InvariantCulture, " AND dt_emissao >= '{0:yyyy-MM-ddTHH:mm:ss}'", varPointerDateTime);
                    }
                    else
                    {
                        varSqlTemplate = varSqlTemplate + string.Format(System.Globalization.CultureInfo.InvariantCulture, " AND dt_emissao >= '{0:yyyy-MM-dd HH:mm:ss}'", varPointerDateTime);
                    }
                    // Only in date mode is the condition from funcGetSqlNotEmpty for nr_nfe
                    // appended.
                    varSqlTemplate = varSqlTemplate + funcGetSqlNotEmpty(varDbaType, "nr_nfe");
                }
                // Ascending emission order keeps paging by offset stable and makes the last item
                // of each page the latest one, which is what the pointer records.
                string varSqlOrder = " dt_emissao ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDFePointer, "funcGetDFeTableInAsync");
                bool varExitLoop = false;

                // The template is fixed for the whole loop, so a pointer saved while paging does
                // not shift later pages. Only this offset moves.
                int varStartPosit = 0;
                string varTableName = this.varclsExtSyst.TableSufixName + (typeof(rm155).Name).ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");

                    // Pages hold 1000 rows at offsets 0, 1000, 2000 and so on. For example, a page
                    // of 340 after two full pages moves the offset to 2340, and the following
                    // empty page ends the loop.
                    string varSql = pclsDatabase.funcGetSqlPage<rm155>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableInAsync");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableInAsync");
                    // For SQLSERVER the whole statement is upper-cased, including the quoted
                    // ExtIdent and key literals.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                        varSql = varSql.ToUpper();
                    IEnumerable<rm155> varDocList = await pclsDatabase.funcQueryAsync<rm155>(varSql);
                    // A null page or an empty page ends the loop normally, without a message.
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
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableInAsync");

                    // Each page is handed over whole. If it fails, its messages are kept and
                    // paging stops, so later pages are not read.
                    clsReturn varReturnProcess = await this.funcGetInBoundListItemAsync(varDocList, pclsFilial, pclsDoc);
                    if (varReturnProcess.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnProcess);
                        break;
                    }
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception except)
            {
                varclsReturnFunc.AddException(except);
            }
            if (varclsReturnFunc.HasError)
            {
                string varErrorResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorResult, "funcGetDFeTableInAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Com base na lista de documentos
        /// </summary>
        private async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcGetInBoundListItemAsync(IEnumerable<rm155> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                // The counter and pointer restart for every page, so each page end saves its own
                // last item's pointer even when it held fewer than 100 items.
                int varCounter = 0;
                string varPointerStr = string.Empty;
                foreach (rm155 varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");
                        // This check runs before the current item updates the pointer, so the
                        // saved value comes from the previous item. Only the date scan, with
                        // pclsDoc null, writes pointers.
                        if (varCounter >= 100)
                            if (!clsFunction.IsEmpty(varPointerStr))
                                if (pclsDoc == null)
                                {
                                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro settado: " + varPointerStr, "funcGetInBoundListItemAsync");
                                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-rm155", varPointerStr);
                                    varCounter = 0;
                                }
                        varCounter = varCounter + 1;
                        string varDocKey = varItem.nr_nfe;
                        // The pointer is the emission time plus one minute, in day-first text. For
                        // example, an emission at 14:30:00 stores 14:31:00 of that day. It moves
                        // before the key checks, so rows skipped for an empty or short key still
                        // advance it.
                        varPointerStr = varItem.dt_emissao.AddMinutes(1).ToString("dd-MM-yyyy HH:mm:ss");
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varDocKey, "funcGetInBoundListItemAsync");
                        if (clsFunction.IsEmpty(varDocKey))
                            continue;

                        // Keys shorter than 44 characters, the length of an NF-e access key, are
                        // skipped without a message.
                        if (varDocKey.Length < 44)
                            continue;

                        // converte para documento
                        ExtDocModel varclsExtDocModel =
                            new ExtDocModel
                            {
                                Chave = varItem.nr_nfe,
                                DtEntFisc = varItem.dt_emissao.ToString("yyyy.MM.dd"),
                                DtRegFisc = varItem.dt_recebimento.ToString("yyyy.MM.dd"),
                                UsRegFisc = varItem.de_usu_atu,
                                DcNumFisc = varItem.nr_nota_fiscal.ToString()
                            };

                        // inicia o processo de gravação do documento
                        clsReturn varProcessReturn = await this.funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);
                        // Only failing results are merged, so messages from successful processing
                        // are dropped. Inbound dates above use dots (yyyy.MM.dd), and DtRegFisc
                        // takes the receipt date.
                        if (varProcessReturn.HasError)
                            varclsReturnFunc.AddRange(varProcessReturn);
                    }
                    catch (Exception except)
                    {
                        // adiciona mensagem ao objeto de retorno
                        string varMessage = "Erro " + except.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, except, ""));
                    }
                    // The first failing item ends the page and skips the pointer save below.
                    // Pointers already saved at 100-item marks remain.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }
                // After a complete page, the pointer of its last item is saved, and only in date
                // mode.
                if (!clsFunction.IsEmpty(varPointerStr))
                    if (pclsDoc == null)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro settado: " + varPointerStr, "funcGetInBoundListItemAsync");
                        await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-rm155", varPointerStr);
                    }
            }
            catch (Exception except)
            {
                varclsReturnFunc.AddException(except);
            }
            if (varclsReturnFunc.HasError)
            {
                string varErrorResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorResult, "funcGetInBoundListItemAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Saida de Nota
        /// </summary>
        private async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcGetDFeTableOutAsync(data.fiscal.io.intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // The outbound pointer uses the -ft118 suffix, the same one used when saving it in
                // funcGetOutBoundListAsync.
                string varDFePointer = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-ft118");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de saida", "funcGetDFeTableOutAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");
                DateTime varPointerDateTime;
                if (clsFunction.IsEmpty(varDFePointer))
                {
                    // define a data 90 dias atras
                    var varDate = DateTime.Now;
                    varDate = varDate.AddDays(-90);
                    var varPointerStr = varDate.ToString("dd-MM-yyyy HH:mm:ss");
                    varPointerDateTime = clsFunction.funGetBrDateTime(varPointerStr);
                }
                else
                    varPointerDateTime = clsFunction.funGetBrDateTime(varDFePointer);

                // Unlike the inbound scan, date mode adds no not-empty condition here. Headers
                // without a usable key are dropped later by funcGetDocDetailAsync and the length
                // check.
                string varSqlTemplate = " cd_filial = '" + funcSqlQuote(pclsFilial.ExtIdent) + "' ";
                // verifica as datas
                if (pclsDoc != null)
                    {
                    // pega o string do numero
                    string varDoc = clsFunction.funcConvStrToLong(pclsDoc.Num).ToString();
                    // Number and series are matched both unpadded and zero-padded. For example, if
                    // funcConvStrToLong gives 123 for Num and 1 for Serie, the filter accepts
                    // '123' or '000000123' together with '1' or '00001'.
                    varSqlTemplate = varSqlTemplate + " AND ( nr_nota_fiscal = '" + varDoc + "' OR nr_nota_fiscal = '" + varDoc.PadLeft(9, '0') + "' ) ";
                    // pega o string da serie
                    string varSerie = clsFunction.funcConvStrToLong(pclsDoc.Serie).ToString();
                    varSqlTemplate = varSqlTemplate + " AND ( cd_serie = '" + varSerie + "' OR cd_serie = '" + varSerie.PadLeft(5, '0') + "' ) ";
                }
                else if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    varSqlTemplate = varSqlTemplate + string.Format(System.Globalization.CultureInfo.InvariantCulture, " AND dt_emissao >= to_date('{0:yyyy-MM-dd HH:mm:ss}', 'YYYY-MM-DD HH24:MI:SS') ", varPointerDateTime);
                else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    varSqlTemplate = varSqlTemplate + string.Format(System.Globalization.CultureInfo.InvariantCulture, " AND dt_emissao >= '{0:yyyy-MM-ddTHH:mm:ss}'", varPointerDateTime);
                else
                    varSqlTemplate = varSqlTemplate + string.Format(System.Globalization.CultureInfo.InvariantCulture, " AND dt_emissao >= '{0:yyyy-MM-dd HH:mm:ss}'", varPointerDateTime);
                string varSqlOrder = " dt_emissao ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Data base inicial : " + varDFePointer, "funcGetDFeTableOutAsync");
                bool varExitLoop = false;

                int varStartPosit = 0;
                string varTableName = this.varclsExtSyst.TableSufixName + (typeof(ft118).Name).ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");
                    // Paging, the SQLSERVER upper-casing and the exit conditions work as in the
                    // inbound scan.
                    string varSql = pclsDatabase.funcGetSqlPage<ft118>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableOutAsync");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database", "funcGetDFeTableOutAsync");
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                        varSql = varSql.ToUpper();
                    IEnumerable<ft118> varDocList = await pclsDatabase.funcQueryAsync<ft118>(varSql);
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
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List", "funcGetDFeTableOutAsync");
                    // The connection is passed along because each header needs another query on
                    // ne1106 to find its key.
                    clsReturn varReturnProcess = await this.funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varReturnProcess.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnProcess);
                        break;
                    }

                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception except)
            {
                varclsReturnFunc.AddException(except);
            }
            if (varclsReturnFunc.HasError)
            {
                string varErrorResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorResult, "funcGetDFeTableOutAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Saida de Nota com lista de documentos
        /// </summary>
        private async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcGetOutBoundListAsync(data.fiscal.io.intDatabase pclsDatabase, IEnumerable<ft118> pDocList, data.fiscal.io.FilialView pclsFilial, data.fiscal.io.Document pclsDoc)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;
                foreach (ft118 varItem in pDocList)
                {
                    try
                    {
                        // One extra query per header finds its access key.
                        DocumentInformation varDocumentInformation = await this.funcGetDocDetailAsync(pclsDatabase, pclsFilial, varItem);
                        // A header whose access key cannot be matched is skipped and the rest of
                        // this page goes on.
                        if (varDocumentInformation == null)
                            continue;
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundListAsync");
                        if (varCounter >= 100)
                            if (!clsFunction.IsEmpty(varPointerStr))
                                if (pclsDoc == null)
                                {
                                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-ft118", varPointerStr);
                                    varCounter = 0;
                                }
                        // The counter only counts headers whose key lookup succeeded, so a save
                        // happens after 100 such headers, not 100 rows.
                        varCounter = varCounter + 1;

                        // The pointer advances here, after the access key lookup succeeded; an
                        // item skipped for lack of a matching key does not move the pointer.
                        varPointerStr = varItem.dt_emissao.AddMinutes(1).ToString("dd-MM-yyyy HH:mm:ss");
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varDocumentInformation.cd_chave, "funcGetOutBoundListAsync");
                        // A key shorter than 44 characters is skipped after the pointer has
                        // already moved past it.
                        if (clsFunction.IsEmpty(varDocumentInformation.cd_chave))
                            continue;

                        if (varDocumentInformation.cd_chave.Length < 44)
                            continue;

                        // converte para documento
                        ExtDocModel varclsExtDocModel =
                            new ExtDocModel
                            {
                                Chave = varDocumentInformation.cd_chave,
                                DtEntFisc = varDocumentInformation.dt_emissao,
                                DtRegFisc = varDocumentInformation.dt_emissao,
                                UsRegFisc = varDocumentInformation.de_usuario,
                                DcNumFisc = varDocumentInformation.nr_nota_fiscal
                            };

                        // inicia o processo de gravação do documento
                        clsReturn varProcessReturn = await this.funcProcessDocAsync(pclsFilial, varclsExtDocModel, pclsDoc);
                        // Both fiscal dates in the model are the emission date as yyyy-MM-dd text.
                        // Only failing process results are merged.
                        if (varProcessReturn.HasError)
                            varclsReturnFunc.AddRange(varProcessReturn);
                    }
                    catch (Exception except)
                    {
                        // adiciona mensagem ao objeto de retorno
                        string varMessage = "Erro " + except.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, except, ""));
                    }
                    // The first failure returns at once, without the end-of-page pointer save.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }
                // The last item's pointer is saved only when pclsDoc is null, so the document-list
                // run leaves it untouched.
                if (!clsFunction.IsEmpty(varPointerStr))
                    if (pclsDoc == null)
                        await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-ft118", varPointerStr);
            }
            catch (Exception except)
            {
                varclsReturnFunc.AddException(except);
            }
            if (varclsReturnFunc.HasError)
            {
                string varErrorResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varErrorResult, "funcGetOutBoundListAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the first ge013 row for the municipality code, or null when the query yields
        /// null or no rows. The table name is written literally here, not taken from the class
        /// name.
        /// </summary>
        private async System.Threading.Tasks.Task<ge013> funcGetCidadeAsync(intDatabase pclsDatabase, string pCodCidade)
        {
            ge013 varclsReturnFunc = null;
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL", "funcGetCidadeAsync");
            string sqlStmt = " SELECT cd_municipio, cd_uf ";
            sqlStmt += " FROM " + this.varclsExtSyst.TableSufixName + "ge013 WHERE ";
            sqlStmt = sqlStmt + " cd_municipio = '" + funcSqlQuote(pCodCidade) + "' ";
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + sqlStmt, "funcGetCidadeAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Cidade from Database", "funcGetCidadeAsync");
            IEnumerable<ge013> varResultList = await pclsDatabase.funcQueryAsync<ge013>(sqlStmt);
            if (varResultList == null)
                return varclsReturnFunc;
            ge013 clsEstadoTops = varResultList.FirstOrDefault();
            varclsReturnFunc = clsEstadoTops;
            if (varclsReturnFunc == null)
                return varclsReturnFunc;
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Estado encontrado: " + varclsReturnFunc.cd_uf, "funcGetCidadeAsync");
            return varclsReturnFunc;
        }

        /// <summary>
        /// Finds the access key of an outbound header in ne1106 using branch, number and series,
        /// each an int written without quotes. Of the rows returned, the first with a non-empty key
        /// is taken whose Ano + Mes, as read by funcGetDocFromKey, equals the header emission's
        /// yyMM text. Returns null when none matches.
        /// </summary>
        private async System.Threading.Tasks.Task<DocumentInformation> funcGetDocDetailAsync(intDatabase pclsDatabase, data.fiscal.io.FilialView pclsFilial, ft118 pDocHeader)
        {
            string sqlStmt = " SELECT cd_chave FROM ";
            sqlStmt = sqlStmt + " " + this.varclsExtSyst.TableSufixName + (typeof(ne1106).Name).ToLower() + " WHERE ";
            sqlStmt += string.Format(" cd_filial = {0} ", pDocHeader.cd_filial);
            int varOrderNumber = pDocHeader.nr_nota_fiscal;
            sqlStmt += string.Format(" AND nr_nota_fiscal = {0}", varOrderNumber);
            int varSerieNumber = pDocHeader.cd_serie;
            sqlStmt += string.Format(" AND cd_serie = {0} ", varSerieNumber);
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + sqlStmt, "funcGetDocDetailAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Document from Database", "funcGetDocDetailAsync");
            IEnumerable<ne1106> varResultList = await pclsDatabase.funcQueryAsync<ne1106>(sqlStmt);
            // A null query result is treated as no rows, which leads to the null return below.
            if (varResultList == null)
                varResultList = new List<ne1106>();

            // verificar a chave de acesso
            ne1106 varItem = null;                    
            // navega na nota para pegar as chaves de acesso
            foreach(var varItemDet in varResultList)
            {
                // yyMM gives two digits of year followed by two of month from the header's
                // emission date. It is compared as text with the Ano and Mes that
                // funcGetDocFromKey takes from the key and this branch's CNPJ.
                if (clsFunction.IsEmpty(varItemDet.cd_chave))
                    continue;
                // montar o AAMM da nota
                string varAAMM = pDocHeader.dt_emissao.ToString("yyMM");
                // verifica as informaç#oes da chave de acesso
                data.fiscal.io.Document varDoc = this._clsDataDoc.funcGetDocFromKey(pclsFilial.CNPJ, varItemDet.cd_chave.ToString());
                // verifica se a data é a mesma
                if (clsFunction.IsEqual(varDoc.Ano + varDoc.Mes, varAAMM))
                {
                    // The first match wins, and later rows are not examined.
                    varItem = varItemDet;
                    break;
                }
            }

            // No matching key means no document information; the caller then skips the header.
            if (varItem == null)
                return null;

            // retorna o objeto montado
            DocumentInformation varDocumentInformation =
                new DocumentInformation
                {
                    cd_chave = varItem.cd_chave.ToString(),
                    cd_filial = pDocHeader.cd_filial.ToString(),
                    dt_emissao = pDocHeader.dt_emissao.ToString("yyyy-MM-dd"),
                    de_usuario = pDocHeader.de_usuario?.ToString(),
                    nr_nota_fiscal = pDocHeader.nr_nota_fiscal.ToString()
                };
            // All fields are text. Dates become yyyy-MM-dd, and a null de_usuario stays null.
            return varDocumentInformation;
        }

        /// <summary>
        /// Classe de apresentações dos dados das filiais para o ETL DATACENTER
        /// </summary>
        private class ge018
        {
            /// <summary>
            /// Rows of the TableSufixName + ge018 table, read with SELECT *. cd_filial orders the
            /// sync and is the pointer value, and cd_cgcccpf becomes the cleaned branch CNPJ.
            /// </summary>
            public int cd_filial { get; set; }
            public string dn_fantasia { get; set; }
            public string cd_cgcccpf { get; set; }
            public string cd_insc_est { get; set; }
            public string cd_municipio { get; set; }
        }

        /// <summary>
        /// Classe de apresentações dos dados das cidades
        /// </summary>
        private class ge013
        {
            /// <summary>
            /// These are the two columns funcGetCidadeAsync selects. cd_uf is the sigla looked up
            /// through _clsDataEstado.
            /// </summary>
            public string cd_municipio { get; set; }
            public string cd_uf { get; set; }
        }

        /// <summary>
        /// Inbound row. Its lowercased name is the table name, nr_nfe is the access key, and
        /// dt_emissao drives the filter, the order and the pointer.
        /// </summary>
        private class rm155
        {
            public string nr_nfe { get; set; }
            public DateTime dt_emissao { get; set; }
            public DateTime dt_recebimento { get; set; }
            public string de_usu_atu { get; set; }
            public int cd_filial { get; set; }
            public int nr_nota_fiscal { get; set; }
        }

        /// <summary>
        /// Outbound header. cd_filial, nr_nota_fiscal and cd_serie locate its key rows in ne1106,
        /// and dt_emissao drives the filter, the order, the pointer and the year-month match.
        /// </summary>
        private class ft118
        {
            public DateTime dt_emissao { get; set; }
            public string de_usuario { get; set; }
            public int cd_filial { get; set; }
            public int nr_nota_fiscal { get; set; }
            public string cd_especie { get; set; }
            public int cd_serie { get; set; }
        }

        /// <summary>
        /// Key rows for outbound headers. Its lowercased name is the table name, and only cd_chave
        /// is selected by funcGetDocDetailAsync.
        /// </summary>
        private class ne1106
        {
            public string cd_chave { get; set; }
            public int cd_filial { get; set; }
            public int nr_nota_fiscal { get; set; }
            public int cd_especie { get; set; }
            public int cd_serie { get; set; }
        }

        /// <summary>
        /// Carries an outbound header and its matched key from funcGetDocDetailAsync to
        /// funcGetOutBoundListAsync, with every value already formatted as text.
        /// </summary>
        private class DocumentInformation
        {
            public string cd_chave { get; set; }
            public string cd_filial { get; set; }
            public string dt_emissao { get; set; }
            public string de_usuario { get; set; }
            public string nr_nota_fiscal { get; set; }
        }
        #endregion
    }
}
