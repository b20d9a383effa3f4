/*
 * Pulls branch companies and inbound fiscal documents from an external database and passes each
 * document on for processing. The parameterless funcExecuteAsync first imports companies from the
 * PESSOAS table, resuming from a stored code pointer. It then scans the NOTAS table for every
 * branch from a stored date pointer. The overload that takes a document list instead looks up each
 * listed document by its access key, within its own branch. Both overloads open the database
 * connection from clsDbaFactory, hand it down through funcGetBoundAsync, funcGetDFeTableInAsync
 * and funcGetBoundListItemAsync, and close it at the end; clsReturn messages are merged upward at
 * every level.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsAgroGestaoService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "Agro1 : AgroGestão";

        public const string CONNECTION_ID = "PROC-FISCAL-AGROGESTAO";

        /// <summary>
        /// Cache of user rows, keyed in practice by CODIGO, filled while one page of NOTAS is
        /// processed and cleared at the end of funcGetBoundListItemAsync. It is an instance field,
        /// so rows stay in it across calls when a page ends early with an error.
        /// </summary>
        private List<USUARIOS> _UserListBuffer = new List<USUARIOS>();

        /// <summary>
        /// Stores the external system settings and the tracer, and builds the connection label used
        /// in every trace line. For example, SysType "A" and DbaType "ORACLE" give _ConType "A -
        /// ORACLE".
        /// </summary>
        public clsAgroGestaoService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;

            _ConType = varclsExtSyst.SysType + 
                " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Unconditionally reports true; the body performs no check.
        /// </summary>
        public Boolean funcHasTablePrefixName()
        {
            // Verifica se existe o prefixo das tabelas
            return true;
        }

        /// <summary>
        /// Targeted run: processes only the given documents, each looked up by its key within the
        /// branches that belong to that document's branch.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            FilialView varclsFilial = new FilialView();

            try
            {
                // Execução
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // Verifica se existe importação
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) == true &&
                    clsFunction.IsEmpty(varclsExtSyst.DFeDocOut) == true)
                {
                    // Nothing is configured for import, so an empty result is returned; the
                    // finally block still writes the closing trace line.
                    return varclsReturnFunc;
                }

                // Estabelece a classe de conexão
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType,
                        "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                // The factory picks the database class from the external system settings; it must
                // be opened before any query and closed at the end.
                clsDbaFactory varclsDbaFactor = new clsDbaFactory();
                intDatabase varclsDatabase =
                    await varclsDbaFactor.funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc =
                    await varclsDatabase.funcOpenAsync();
                // If the connection cannot be opened, the error result is returned straight away
                // and no document is processed.
                if (varclsReturnFunc.HasError == true)
                {
                    return varclsReturnFunc;
                }

                // Processamento
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType,
                        "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                // The branch list is reused for consecutive documents of the same branch and
                // rebuilt only when the branch changes.
                List<FilialView> varFilialList = new List<FilialView>();
                foreach (Document varclsDoc in pDocList)
                {
                    // If funcGetFilialAsync returned null for an earlier document, an empty
                    // FilialView is put back so that the CNPJ comparison below still has an object
                    // to read.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // Compares the current branch CNPJ with the document's Filial. Documents A, A,
                    // B cost two lookups, while A, B, A cost three, because only the previous
                    // branch is remembered.
                    if (clsFunction.IsEqual(varclsFilial.CNPJ,
                        varclsDoc.Filial) == false)
                    {
                        varclsFilial =
                            await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);

                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Passing the document makes funcGetDFeTableInAsync filter by its access key
                    // instead of by date.
                    varclsReturnFunc.AddRange(
                        await funcGetBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                }

                // The close result is merged so that errors raised while closing also reach the
                // caller.
                clsReturn varclsCloseFunc =
                    await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsCloseFunc);
            }
            catch (Exception ex)
            {
                // Trace
                varclsTracer.funcTrace(NLog.LogLevel.Error,
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                // Trace
                String varMsg = "Erro na Integração via  " +
                    _ConType + " " + ex.Message;
                // Any exception escaping the steps above becomes one error message with code 9999,
                // so the caller gets a result instead of an exception.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999",
                    varMsg, ex));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full run: imports companies first, then scans inbound documents for the branch list from
        /// a date pointer, with no document filter.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Execução
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // Estabelece a classe de conexão
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                clsDbaFactory varclsDbaFactor = new clsDbaFactory();
                intDatabase varclsDatabase = 
                    await varclsDbaFactor.funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = 
                    await varclsDatabase.funcOpenAsync();
                // An open failure ends the run before the company import.
                if (varclsReturnFunc.HasError == true)
                {
                    return varclsReturnFunc;
                }

                // The company import runs before the branch list is built, so branches created or
                // updated by it can appear in that list.
                varclsReturnFunc.AddRange(
                    await funcGetCompaniesAsync(varclsDatabase));

                // Processamento
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType,
                        "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                // Called with null rather than a specific branch, and funcGetBoundAsync gets a
                // null document, which selects the date-window scan.
                List<FilialView> varFilialList = await funcGetFilialListAsync(null);
                varclsReturnFunc.AddRange(
                    await funcGetBoundAsync(varclsDatabase, varFilialList, null));

                clsReturn varclsCloseFunc =
                    await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsCloseFunc);
            }
            catch (Exception ex)
            {
                // Trace
                varclsTracer.funcTrace(NLog.LogLevel.Error,
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                // Trace
                String varMsg = "Erro na Integração via  " +
                    _ConType + " " + ex.Message;
                // Exceptions escaping the run are turned into an error message with code 9999.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999",
                    varMsg, ex));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        #region Classes

        /// <summary>
        /// Row shape for the PESSOAS table, which the company import reads with SELECT *.
        /// </summary>
        private class PESSOAS
        {
            public Int32 CODIGO { get; set; }

            public String D_RAZAO_SOCIAL { get; set; }

            public String D_UF { get; set; }

            public String D_CNPJ_CPF { get; set; }

            public String D_IE { get; set; }
        }

        /// <summary>
        /// Row shape for the NOTAS table. It is passed to funcGetSqlPage and funcQueryAsync when
        /// paging through inbound documents.
        /// </summary>
        private class NOTAS
        {
            public String NFECHAVEACESSO { get; set; }

            public System.DateTime DATA_REGISTRO { get; set; }

            public System.DateTime DATA_SAIDA { get; set; }

            public Int32 CD_USUARIO { get; set; }

            public Int32 CD_EMITENTE { get; set; }

            public Int32 NUMERO_NF { get; set; }

            public String ST_ENTRADA_SAI { get; set; }
        }

        /// <summary>
        /// Row shape for the USUARIOS table, used to turn CD_USUARIO into a user name.
        /// </summary>
        private class USUARIOS
        {
            public Int32 CODIGO { get; set; }

            public String NOME { get; set; }
        }

        #endregion

        #region Processamento de Cadastro (Importação)

        // funcGetCompaniesAsync
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            // Imports PESSOAS rows whose CODIGO is at or above the stored pointer, then creates or
            // updates the matching branches.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Counts rows since the last pointer save; the pointer is saved once every 100
                // rows.
                Int32 varCounter = 0;
                String varDbaType = pclsDatabase.funcGetDbaType();

                // Carrega o ponteiro
                String varPointerStr =
                    await funcGetFilialPointerAsync();
                // The stored pointer is a string; its integer form is the lowest CODIGO still to
                // be read.
                Int32 varPointerInt =
                    clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(NLog.LogLevel.Info,
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                String varOptSqlPointerLessThen =
                    clsFunction.funcGetSqlLessThenChar(varPointerInt);

                // Processamento
                String varTableName = varclsExtSyst.TableSufixName + "PESSOAS";

                // The whole table is read and the pointer is applied in memory below, not in the
                // SQL.
                String varSql = "SELECT * FROM " + varTableName + " ";
                varSql += "ORDER BY CODIGO ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info,
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                IEnumerable<PESSOAS> varPessoaList =
                    await pclsDatabase.funcQueryAsync<PESSOAS>(varSql);

                // Keeps codes at or above the pointer. With pointer 57, code 57 is read again,
                // because the pointer holds the last code saved, not the next one.
                varPessoaList =
                    varPessoaList.Where(d => d.CODIGO >= varPointerInt);

                // Percorre a lista que foi obtida do faturamento
                foreach (PESSOAS varItem in varPessoaList)
                {
                    try
                    {
                        Boolean isNewFilial = false;

                        // Converte o campo CODIGO para inteiro
                        varItem.CODIGO = int.Parse(
                            clsFunction.funcClearSpecialCaracter(
                                String.Format("{0}", varItem.CODIGO)).Trim());
                        // Null text fields become empty strings so that the Trim calls and the key
                        // lookups below get a string.
                        varItem.D_RAZAO_SOCIAL = clsFunction.funcGetValue(varItem.D_RAZAO_SOCIAL, "");
                        varItem.D_UF = clsFunction.funcGetValue(varItem.D_UF, "").Trim();
                        varItem.D_IE = clsFunction.funcGetValue(varItem.D_IE, "").Trim();

                        // Valida os tipos dos campos obrigatórios
                        if (clsFunction.IsEmpty(varItem.CODIGO) == true)
                        {
                            continue;
                        }

                        // Atualiza o ponteiro
                        if (varCounter >= 100)
                        {
                            // The pointer string can still be empty when nothing was stored yet
                            // and no row has been saved in this run; nothing is written in that
                            // case.
                            if (clsFunction.IsEmpty(varPointerStr) == false)
                            {
                                await funcSetFilialPointerAsync(varPointerStr);
                                varCounter = 0;
                            }
                        }
                        varCounter = varCounter + 1;

                        // Verifica se a filial precisa ser integrada
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies) == true)
                        {
                            ExtSystFilial varclsExtSystFilial =
                                await _clsDataExtSystFilial.funcGetItemByKeyAsync(
                                    varclsExtSyst.ID, varItem.D_IE.ToString());

                            // Caso a filial não esteja configurada para leitura de documentos,
                            // ignora o processamento
                            if (varclsExtSystFilial == null)
                            {
                                continue;
                            }
                        }

                        // Atualiza os dados da filial
                        FilialView varclsFilial =
                            await _clsDataFilial.funcGetItemByKeyAsync(varItem.D_CNPJ_CPF, false);
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                            // Obtem a Unidade Federativa
                            Estado pclsEstado =
                                await _clsDataEstado.funcGetItemBySiglaAsync(varItem.D_UF);
                            // A new branch needs a known state from D_UF; if the state is unknown
                            // the row is skipped without being saved and without moving the
                            // pointer.
                            if (pclsEstado == null)
                            {
                                continue;
                            }

                            varclsFilial.Estado = pclsEstado.Code;
                            isNewFilial = true;
                        }
                        else
                        {
                            isNewFilial = false;
                        }

                        // Atualiza os atributos
                        varclsFilial.CNPJ = varItem.D_CNPJ_CPF;
                        varclsFilial.Nome = varItem.D_RAZAO_SOCIAL;
                        // ExtIdent keeps the PESSOAS code. The document scan later compares it
                        // with CD_EMITENTE.
                        varclsFilial.ExtIdent = varItem.CODIGO.ToString();

                        varclsFilial =
                            await funcSaveFilialExtByExtSystAsync(varclsFilial, isNewFilial);

                        // The pointer moves only after the branch has been saved, so it always
                        // names the last code that was stored.
                        varPointerStr = varItem.CODIGO.ToString();
                    }
                    catch (Exception ex)
                    {
                        // The failing row is serialized into the message so that it can be found
                        // in the log.
                        String varMsg = "Erro " + ex.Message + " on Object " +
                            JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999",
                            varMsg, ex));
                    }

                    // The first row error ends the import. The final pointer save below is
                    // skipped, so only the last 100-row save remains.
                    if (varclsReturnFunc.HasError == true)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Valida o ponteiro
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                // Failures outside the row loop, such as the query itself, are recorded as an
                // exception in the result.
                varclsReturnFunc.AddException(ex);
            }

            // Trace
            if (varclsReturnFunc.HasError == true)
            {
                String varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, 
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "-> Erro " + varMsg, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region Processamento de documentos de entrada

        /// <summary>
        /// Runs the inbound scan once for each branch in the list. A branch that fails does not
        /// stop the others, and every branch's messages are merged.
        /// </summary>
        private async Task<clsReturn> funcGetBoundAsync(intDatabase pclsDatabase,
            List<FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Efetua o processamento para cada uma das filiais
                foreach (FilialView varclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(
                        await funcGetDFeTableInAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            // Trace
            if (varclsReturnFunc.HasError == true)
            {
                String varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, 
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "-> Erro " + varMsg, "funcGetBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads the NOTAS rows of one branch in pages of 1000, ordered by DATA_REGISTRO, and
        /// passes each page to funcGetBoundListItemAsync.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase,
            FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The database type chooses the date syntax and whether the SQL is upper-cased.
                String varDbaType = pclsDatabase.funcGetDbaType();

                // Carrega o ponteiro e data inicial
                String varPointerStr =
                    await funcGetDFePointerAsync(pclsFilial.CNPJ + "-POINT");
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");

                // Carrega o ponteiro e data inicial
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");
                // Without a stored pointer the scan starts 90 days before the current time; with
                // one, it starts on the stored date.
                DateTime varDttStart = DateTime.Now.AddDays(-90);
                if (clsFunction.IsEmpty(varPointerStr) == false)
                {
                    varDttStart =
                        clsFunction.funcGetDate(varPointerStr);
                }

                // Cria o template do SQL
                String varSqlTemplate =
                    " CD_EMITENTE = '" + (pclsFilial.ExtIdent ?? "").Replace("'", "''") + "' ";

                // With a single document the filter is only the access key: no date window and no
                // non-empty key condition.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND NFECHAVEACESSO = '" + (pclsDoc.Chave ?? "").Replace("'", "''") + "' ";
                }
                else
                {
                    // Oracle compares the date formatted as yyyy-MM-dd text, which sorts the same
                    // way the dates do.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE") == true)
                    {
                        varSqlTemplate +=
                            String.Format(" AND to_char(DATA_REGISTRO, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDttStart);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") == true ||
                             clsFunction.IsEqual(varDbaType, "SQLSRVLOC") == true)
                    {
                        // SQL Server types compare against the date literal cast to Date.
                        varSqlTemplate +=
                            String.Format(" AND DATA_REGISTRO >= cast('{0:yyyy-MM-dd}' as Date)", varDttStart);
                    }
                    else
                    {
                        // Other databases get a plain date literal; the date part of the filter
                        // includes rows on the start date itself.
                        varSqlTemplate +=
                            String.Format(" AND DATA_REGISTRO >= '{0:yyyy-MM-dd}'", varDttStart);
                    }

                    // Adds the condition built by funcGetSqlNotEmpty for NFECHAVEACESSO, which
                    // differs by database type.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "NFECHAVEACESSO");
                }

                // Ordenacao
                    String varSqlOrder = " DATA_REGISTRO ASC";

                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "--> Data base inicial : " + varPointerStr, "funcGetDFeTableInAsync");

                Boolean varExitLoop = false;
                // Row offset for paging; the filter stays fixed, so pointer saves during the scan
                // do not change later pages.
                Int32 varStartPosit = 0;

                // Adiciona o sufixo da tabela
                String varTableName = varclsExtSyst.TableSufixName + "NOTAS";

                /*
                    Processamento em SQLSERVER pode falhar por conta de mapeamento em caixa baixa
                    e em caixa alta, nesse modelo abaixo esse processo existe para que a busca dos dados
                    seja bem sucedida mesmo quando os atributos tem nomenclaturas diferentes
                */

                // Inicializa o LOOP para busca dos documentos
                while (varExitLoop != true)
                {
                    // Trace
                    varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType,
                        "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");

                    // Monta o texto SQL
                    String varSql =
                        pclsDatabase.funcGetSqlPage<NOTAS>(varSqlTemplate, varSqlOrder, 1000, varStartPosit,
                        null, varTableName);

                    varclsTracer.funcTrace(NLog.LogLevel.Info,
                            varclsExtSyst, "Conexão via " + _ConType,
                            "--> Comando SQL de Busca : " + varSql, "funcGetDFeTableInAsync");

                    // Obtem a lista de acordo com a paginação
                    varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "--> Get Documents from Database", "funcGetDFeTableInAsync");

                    // Pecularidade do SQL Server que necessita de CAIXA ALTA para buscar em Stored Procedure
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true) == true)
                    {
                        // The whole statement is upper-cased, including the text of the quoted
                        // values.
                        varSql = varSql.ToUpper();
                    }

                    IEnumerable<NOTAS> varDocList =
                        await pclsDatabase.funcQueryAsync<NOTAS>(varSql);

                    // Verifica se a quantidade de documentos não é nula
                    if (varDocList == null)
                    {
                        // Sai do LOOP
                        varExitLoop = true;
                        break;
                    }

                    // Valida a quantidade de documentos
                    if (varDocList.Count() <= 0)
                    {
                        // Sai do LOOP
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType, 
                        "--> Process Document List", "funcGetDFeTableInAsync");

                    clsReturn varclsReturnTemp =
                        await funcGetBoundListItemAsync(pclsDatabase, varDocList, 
                            pclsFilial, pclsDoc);
                    // An error in a page stops the paging for this branch and its messages are
                    // returned.
                    if (varclsReturnTemp.HasError == true)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTemp);
                        break;
                    }

                    // Moves the offset by the rows read. Pages of 1000, 1000 and 400 give offsets
                    // 1000, 2000 and 2400, and the empty page at 2400 ends the loop.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                // The exception is traced at Info level here; the Error trace below then repeats
                // it together with the result messages.
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType,
                        "--> Houve um erro em funcGetDFeTableInAsync: " + ex.Message, "funcGetDFeTableInAsync");

                varclsReturnFunc.AddException(ex);
            }

            // Trace
            if (varclsReturnFunc.HasError == true)
            {
                String varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error, 
                    varclsExtSyst, "Conexão via " + _ConType, 
                    "-> Erro " + varMsg, "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each NOTAS row of one page into a document model, adds the user name and calls
        /// funcProcessDocAsync; in scan mode it also saves the date pointer.
        /// </summary>
        private async Task<clsReturn> funcGetBoundListItemAsync(intDatabase pclsDatabase,
            IEnumerable<NOTAS> pDocList,
            FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Int32 varCounter = 0;
                String varDbaType = pclsDatabase.funcGetDbaType();

                // Stays empty when the page has no rows, and then no pointer is written.
                String varPointerStr = String.Empty;

                // Percorre a lista que foi obtida do faturamento
                foreach (NOTAS varItem in pDocList)
                {
                    try
                    {
                        // Atualiza o ponteiro
                        varPointerStr = varItem.DATA_REGISTRO.ToString("yyyy-MM-dd");
                        varclsTracer.funcTrace(NLog.LogLevel.Info,
                            varclsExtSyst, "Conexão via " + _ConType,
                            "--> Check Record Pointer Pointer", "funcGetBoundListItemAsync");

                        // Every 100 rows the date pointer is saved, but only in scan mode; a run
                        // for a single document never moves it.
                        if (varCounter >= 100)
                        {
                            if (clsFunction.IsEmpty(varPointerStr) == false)
                            {
                                if (pclsDoc == null)
                                {
                                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-POINT", varPointerStr);
                                    varCounter = 0;
                                }
                            }
                        }
                        varCounter = varCounter + 1;

                        varclsTracer.funcTrace(NLog.LogLevel.Info,
                            varclsExtSyst, "Conexão via " + _ConType,
                            "--> Process DocKey " + varItem.NFECHAVEACESSO, "funcGetBoundListItemAsync");

                        // Validação para nota sem chave de acesso
                        if(clsFunction.IsEmpty(varItem.NFECHAVEACESSO) == true)
                        {
                            continue;
                        }
                        // Only keys of at least 44 characters go on, the length of an NF-e access
                        // key; shorter keys are skipped.
                        if(varItem.NFECHAVEACESSO.Length < 44)
                        {
                            continue;
                        }

                        // Tratar usuário para pegar o nome
                        String varSqlUsuario =
                            "CODIGO = " + varItem.CD_USUARIO + "";

                        // Adiciona o sufixo da tabela
                        String varTableNameUsuario = varclsExtSyst.TableSufixName + "USUARIOS";

                        varclsTracer.funcTrace(NLog.LogLevel.Info,
                            varclsExtSyst, "Conexão via " + _ConType,
                            string.Format("--> Procurando usuário {0}", varItem.CD_USUARIO), "funcGetBoundListItemAsync");

                        // Looks in the cache first so that each user is queried at most once per
                        // page.
                        USUARIOS varUsuario = _UserListBuffer
                            .Where(u => u.CODIGO == varItem.CD_USUARIO)
                            .FirstOrDefault();
                        if (varUsuario == null)
                        {
                            // Reads the matching user rows through the paging helper, starting at
                            // offset 0, with no ordering.
                            String varSqlUse =
                                pclsDatabase.funcGetSqlPage<USUARIOS>(varSqlUsuario, "", 1000, 0, null, varTableNameUsuario);

                            IEnumerable<USUARIOS> varUsuarioList =
                                await pclsDatabase.funcQueryAsync<USUARIOS>(varSqlUse);
                            // Everything returned is cached. A code that returns no rows adds
                            // nothing, so it is queried again for each later row.
                            _UserListBuffer.AddRange(varUsuarioList);

                            varUsuario = varUsuarioList.FirstOrDefault();
                        }
                        
                        // When no user is found the name stays empty and the document is still
                        // processed.
                        String varNomeUsuario = string.Empty;
                        if (varUsuario != null)
                        {
                            varNomeUsuario = varUsuario.NOME;
                        }

                        // Prepara o documento
                        var varExtDocModel = new Connect.ExtDocModel
                        {
                            Chave = varItem.NFECHAVEACESSO,
                            DtEntFisc = varItem.DATA_REGISTRO.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.DATA_SAIDA.ToString("yyyy.MM.dd"),
                            UsRegFisc = varNomeUsuario,
                            DcNumFisc = varItem.NUMERO_NF.ToString()
                        };

                        // Chama a rotina de processamento básica
                        clsReturn varclsReturnTemp =
                            await funcProcessDocAsync(pclsFilial, varExtDocModel, pclsDoc);
                        // Errors from processing are kept and end the page at the check below.
                        if (varclsReturnTemp.HasError == true)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTemp);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on one row becomes a message that contains the serialized
                        // row.
                        String varMsg = "Erro " + ex.Message + " on Object " +
                            JsonConvert.SerializeObject(varItem);

                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999",
                            varMsg, ex));
                    }

                    // The first error returns at once, which skips both the final pointer save and
                    // the cache clear below.
                    if (varclsReturnFunc.HasError == true)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Atualiza o ponteiro
                if (clsFunction.IsEmpty(varPointerStr) == false)
                {
                    if (pclsDoc == null)
                    {
                        await funcSetDFePointerAsync(pclsFilial.CNPJ + "-POINT", varPointerStr);
                    }
                }

                // Empties the user cache after a page that ended without error.
                _UserListBuffer.Clear();
            }
            catch (Exception ex)
            {
                // Errors from outside the row loop are traced at Info level and added as an
                // exception.
                varclsTracer.funcTrace(NLog.LogLevel.Info,
                        varclsExtSyst, "Conexão via " + _ConType,
                        "--> Houve um erro em funcGetBoundListItemAsync: " + ex.Message,
                        "funcGetBoundListItemAsync");

                varclsReturnFunc.AddException(ex);
            }

            // Trace
            if (varclsReturnFunc.HasError == true)
            {
                // Collects every message of the result into one text for the error trace.
                String varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(NLog.LogLevel.Error,
                    varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMsg, "funcGetBoundListItemAsync");
            }

            return varclsReturnFunc;
        }
        #endregion
    }
}
