/*
 * Reads companies and NF-e access keys from an external system's database, whose table names carry
 * a configurable TABLE_SUFIX, and feeds them into the local branch data and the base class
 * document processing. The parameterless funcExecuteAsync opens the database and syncs EMPRESAS
 * rows into branches through funcSyncCompanies, funcSaveFilialAsync and GetAdditionalCompanyData.
 * It then scans EST_ENTRADAS and EST_SAIDAS per branch in pages, turning each row with a full key
 * into an ExtDocModel for funcProcessDocAsync. Progress is kept as stored pointers per branch and
 * table: LastScannedIn and LastScannedOut carry the last handled row id from the row loops to
 * SetUndoneSeq and SetLastSeq. The overload taking a document list skips the company sync, filters
 * each scan to one key and writes no pointers, and both entry points return errors as clsReturn
 * messages instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using NLog;

using data.fiscal.io;

namespace srv.fiscal.io.Connect
{
    public class clsUniSystemAgro : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// Id of the last inbound or outbound row handled for the branch being scanned. Each scan
        /// method resets its own field to null, the row loops advance it, and SetUndoneSeq and
        /// SetLastSeq store it. Null means no row was reached, so no pointer is written.
        /// </summary>
        private long? LastScannedOut;
        private long? LastScannedIn;

        public const string CONNECTION_NAME = "Unisystem : Compass e Mosayco";
        public const string CONNECTION_ID = "UNI-SYSTEM-AGRO";

        /// <summary>
        /// Stores the external-system settings and the tracer in fields inherited from
        /// clsAbsConnect. Nothing touches the database here.
        /// </summary>
        public clsUniSystemAgro(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {

            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            // _ConType labels the traces and error messages. For example, a SysType of "X" with a
            // DbaType of "ORACLE" gives "X - ORACLE".
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;

            // TABLE_SUFIX is static, so this assignment is seen by every table class and by every
            // instance of this connector, and the most recently constructed instance decides it.
            // It is placed in front of each table name when queries are built, e.g. "AB_" +
            // "EMPRESAS" gives "AB_EMPRESAS". The fallback passed to funcGetValue is "".
            clsAbsTablePrefix.TABLE_SUFIX = clsFunction.funcGetValue(varclsExtSyst.TableSufixName, "");

        }

        public bool funcHasTablePrefixName() => true;
        #region svc__IMPORTFORNAMENTO

        /// <summary>
        /// Targeted run for a given list of documents. Only the branches of those documents are
        /// scanned, and each scan is limited to the document's access key, so stored pointers are
        /// not used as filters and are never written. No company sync happens here.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {

            clsReturn varclsReturnFunc = new clsReturn();
            FilialView varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // With neither inbound nor outbound document types configured, there is nothing to
                // look up. An empty clsReturn comes back before any connection is made, and the
                // finally block still writes the end trace.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut)) return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                // clsDbaFactory picks the database class for this external system. An open failure
                // is returned as it is, and the document loop never starts.
                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                var varFilialList = new List<FilialView>();

                // varclsFilial and varFilialList persist across iterations, so consecutive
                // documents of the same branch reuse one lookup. Documents grouped by Filial
                // therefore need fewer reloads.
                foreach (Document varclsDoc in pDocList)
                {
                    // If the previous lookup produced null, a fresh empty view is put back so that
                    // varclsFilial.CNPJ can still be read in the comparison below.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        // A new branch is fetched by the document's Filial, and the branch list
                        // passed to the scans is rebuilt from that branch.
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Both directions run for each document when both are configured. Results,
                    // including errors, accumulate, and the loop goes on to the next document.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                        varclsReturnFunc.AddRange(await funcGetInBoundTableAsync(varclsDatabase, varFilialList, varclsDoc));

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                        varclsReturnFunc.AddRange(await funcGetOutBoundTableAsync(varclsDatabase, varFilialList, varclsDoc));

                }

                // The connection is closed once, after all documents, and its result messages are
                // merged too.
                var varclsResultDb = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsResultDb);

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                var varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }
            finally
            {
                // Runs on every exit, including the early returns above, so each start trace has a
                // matching end trace.
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        #endregion
        #region funcExecuteAsync

        /// <summary>
        /// Full scheduled run: it opens the database, syncs companies into branches, then scans the
        /// inbound and outbound tables for every branch from the stored pointers, or from a 90-day
        /// window when none is stored. Errors in one stage are collected but do not stop the later
        /// stages. Only a failed open or an exception escaping a stage ends the run early.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {

            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                #region Abrindo Conexao

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                var varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                #endregion

                #region Processando Integração

                #region Empresas

                // Companies are synced before the branch list is read below, so the list is
                // fetched after this sync has saved its branches. Errors from the sync are merged
                // without a HasError check, so the document scans still run.
                var varclsReturnEmpresa = await funcSyncCompanies(varclsDatabase);
                varclsReturnFunc.AddRange(varclsReturnEmpresa);

                #endregion

                #region Documentos de Entrada

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                // The null argument singles out no branch, unlike the document overload. The same
                // list serves both directions.
                var varFilialList = await funcGetFilialListAsync(null);
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    varclsReturnFunc.AddRange(await funcGetInBoundTableAsync(varclsDatabase, varFilialList, null));

                #endregion

                #region Documentos de Saida

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    varclsReturnFunc.AddRange(await funcGetOutBoundTableAsync(varclsDatabase, varFilialList, null));

                #endregion

                var varclsResultDb = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsResultDb);

                #endregion

            }
            catch (Exception ex)
            {
                // An exception that escapes the stages becomes one error message with code 9999.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");

                var varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
            }

            return varclsReturnFunc;
        }

        #endregion

        #region JobsAndFunction
        /// <summary>
        /// Copies companies from EMPRESAS into local branches, resuming from a stored company
        /// pointer. Rows come in COD_EMPRESA order and are each saved through funcSaveFilialAsync.
        /// The pointer follows the last company actually saved and is written every 20 rows and
        /// once more after the loop. The first error stops the loop and is returned without that
        /// final write.
        /// </summary>
        public async Task<clsReturn> funcSyncCompanies(intDatabase pclsDatabase)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Pegando o ponteiro da ultima filial lida", "funcSyncCompanies");

                var varPointerStr = await funcGetFilialPointerAsync();
                var varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"--> Procurando empresas cadastradas", "funcSyncCompanies");
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "--> Ponteiro inicial: " + varPointerStr, "funcSyncCompanies");

                // The comparison is inclusive, so the last saved company is read and saved again
                // on the next run. With no stored pointer there is no WHERE clause and every
                // company is read. The pointer text goes into the SQL unquoted; this class writes
                // it only from a numeric cod_empresa.
                var varCondicao = string.IsNullOrEmpty(varPointerStr) ? string.Empty : $"COD_EMPRESA >= {varPointerStr}";
                // Selects all columns of the suffixed EMPRESAS table ordered by COD_EMPRESA, so
                // the pointer only moves upward as rows are handled.
                var varSql = BuildQuery(clsAbsTablePrefix.TABLE_SUFIX+empresas._TABLE_NAME, varCondicao, "*", "COD_EMPRESA");

                var varEmpresaList = await pclsDatabase.funcQueryAsync<empresas>(varSql);

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Empresas buscadas, um total de {varEmpresaList?.ToList()?.Count}", "funcSyncCompanies");

                int varCounter = 0;

                foreach (var varItem in varEmpresaList)
                {
                    try
                    {
                        // Checkpoint. When 20 rows have been counted since the last write, the
                        // pointer of the last saved company is stored before the next row is
                        // handled. With a stored pointer, rows 1 to 20 raise the counter to 20,
                        // then at row 21 the pointer is written and the counter restarts at 1.
                        // With no stored pointer, writes wait until the first company is saved and
                        // the string stops being empty.
                        if (varCounter >= 20 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Atualizando o ponteiro de empresas", "funcSyncCompanies");
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;

                        varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Iniciando a função de salvar filiais" , "funcSyncCompanies");

                        FilialView varResult = await funcSaveFilialAsync(varItem, pclsDatabase);   

                        // A null result means the company was passed over, for example because it
                        // has no branch or client chain, is not linked to this external system, or
                        // would be a new branch while DFeFilial is empty. The pointer does not
                        // move past it. If the codes are 5, 6 and 7 and 7 is passed over, the
                        // pointer ends at 6 and the next run starts at COD_EMPRESA >= 6.
                        if (varResult == null) continue;

                        varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Filial salva e Ponteiro atualizado para: {varItem.cod_empresa} ", "funcSyncCompanies");

                        varPointerStr = varItem.cod_empresa.ToString();
                    }
                    catch (Exception ex)
                    {
                        varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Houve um erro ao efetuar a ação. Mensagem: " + ex.Message, "funcSyncCompanies");

                        // The failing row is serialized with Newtonsoft.Json so that the message
                        // shows which company broke.
                        var varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex, ""));
                    }

                    // Any error ends the sync at once, and the final pointer write after the loop
                    // is skipped. This leaves the last checkpoint, or the starting pointer, as the
                    // stored value.
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;

                }

                // ATUALIZO O PONTEIRO
                await funcSetFilialPointerAsync(varPointerStr);
                varCounter = 0;

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"->  Atualizando o ponteiro de empresas", "funcSyncCompanies");

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Integração de empresas finalizada", "funcSyncCompanies");

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, $"-> Erro: " + ex.Message, "funcSyncCompanies");
                // Failures outside the row loop, such as the pointer read or the company query,
                // land here as an exception entry.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Maps one EMPRESAS row to a local branch keyed by the client's CPF/CNPJ and saves it
        /// through funcSaveFilialExtByExtSystAsync. Returns null without saving when the row is
        /// null, when GetAdditionalCompanyData finds nothing, when the document is not linked to
        /// this external system (unless ForAllCompanies is set), or when the branch is new and
        /// DFeFilial is empty.
        /// </summary>
        private async Task<FilialView> funcSaveFilialAsync(empresas varItem, intDatabase pclsDatabase)
        {
            bool varNewRecord = false;

            if (varItem == null)
            {
                return null;
            }

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Pegando dados adicionais da empresa (CPF/CNPJ)", "funcSaveFilialAsync");

            CompanyAdditionalDataAdapter companyAdditionalData = await GetAdditionalCompanyData(pclsDatabase, varItem.cod_empresa);
            if (companyAdditionalData == null) return null;

            // With ForAllCompanies empty, only documents already registered in
            // _clsDataExtSystFilial for this external system's ID are imported, and any other
            // company is filtered out here.
            if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
            {
                if (await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, companyAdditionalData.Document) == null)
                {
                    return null;
                }
            }
            
            // The branch is looked up by the assembled document string, so the Document rules in
            // CompanyAdditionalDataAdapter decide which local branch a company matches.
            var varclsFilial   = await _clsDataFilial.funcGetItemByKeyAsync(companyAdditionalData.Document, false);

            if (varclsFilial == null)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Filial não existe na base de dados", "funcSaveFilialAsync");

                // Returning varclsFilial here returns null, because the lookup above found
                // nothing.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeFilial))
                    return varclsFilial;

                // varNewRecord tells the save call whether this is an insert. For an existing
                // branch, this method overwrites only CNPJ, Nome, ExtIdent and Estado.
                varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);
                varNewRecord = true;
            }

            varclsFilial.CNPJ = companyAdditionalData.Document;
            varclsFilial.Nome = varItem.nome_empresa;
            // ExtIdent keeps COD_EMPRESA as text. The document scans put it unquoted into their
            // COD_EMPRESA = ... conditions, so it must stay the numeric code set here.
            varclsFilial.ExtIdent = varItem.cod_empresa.ToString();

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Pega estado da filial " + varclsFilial.Nome, "funcSaveFilialAsync");

            // Estado gets the code of the state found from the city's UF abbreviation. It is null
            // when no city or no matching state was found.
            varclsFilial.Estado = await companyAdditionalData.GetUFCode();

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Estado da filial " + varclsFilial.Nome + " (Codigo / nome): " + varclsFilial.Estado + " / " + companyAdditionalData.UfName, "funcSaveFilialAsync");

            varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varNewRecord);

            return varclsFilial;
        }

        /// <summary>
        /// This follows a chain of lookups: the first branch of the company by COD_FILIAL, then its
        /// address, then the client, then the client's address, then the city. Every step up to the
        /// client must return a row, or null is returned. A missing address or city only leaves the state empty.
        /// </summary>
        private async Task<CompanyAdditionalDataAdapter> GetAdditionalCompanyData(intDatabase pclsDatabase, long pEmpresaCod)
        {
            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Buscando alguma filial da empresa", "GetAdditionalCompanyData"); 

            // Page size 1 at offset 0, ordered by COD_FILIAL ASC, fetches the company's branch
            // with the lowest code. The address of that branch is what leads to the client.
            var varQueryFilial = pclsDatabase.funcGetSqlPage<filiais>($"{filiais.COMPANY_ID_COLUMN} = {pEmpresaCod}", "COD_FILIAL ASC", 1, 0, null, clsAbsTablePrefix.TABLE_SUFIX + filiais._TABLE_NAME);
            var filial = (await pclsDatabase.funcQueryAsync<filiais>(varQueryFilial)).FirstOrDefault();
            if (filial == null) return null;

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Filial encontrada, id do endereco: {filial.seq_pla_endereco}", "GetAdditionalCompanyData");
            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Buscando dados de endereco do id {filial.seq_pla_endereco}", "GetAdditionalCompanyData");

            // This first address lookup uses the branch's own SEQ_PLA_ENDERECO and serves only to
            // find SEQ_PLA_CLIENTE. Its CNPJ complement fields are not used, because
            // clienteEndereco is replaced below.
            var varQueryClienteEndereco = BuildQuery(clsAbsTablePrefix.TABLE_SUFIX +  clientes_enderecos._TABLE_NAME, $"{clientes_enderecos.ID_COLUMN} = {filial.seq_pla_endereco}");
            var clienteEndereco = (await pclsDatabase.funcQueryAsync<clientes_enderecos>(varQueryClienteEndereco)).FirstOrDefault();
            if (clienteEndereco == null) return null;

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Dados do endereco da filial encontrados, client id: {clienteEndereco.seq_pla_cliente}", "GetAdditionalCompanyData");
            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Buscando dados do cliente id {clienteEndereco.seq_pla_cliente}", "GetAdditionalCompanyData");

            var varQueryCliente = BuildQuery(clsAbsTablePrefix.TABLE_SUFIX + clientes._TABLE_NAME, $"{clientes.COD_CLIENTE_COLUMN} = {clienteEndereco.seq_pla_cliente}");

            var client = (await pclsDatabase.funcQueryAsync<clientes>(varQueryCliente)).FirstOrDefault();
            if (client == null) return null;

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Dados do cliente encontrados, clientid : {client.seq_pla_cliente}", "GetAdditionalCompanyData");
            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Buscando dados de endereco do cliente id {client.seq_pla_cliente}", "GetAdditionalCompanyData");

            // The second lookup takes any address of the client, with no ORDER BY. If the client
            // has several addresses, which row FirstOrDefault picks depends on the database. That
            // row supplies the CNPJ complement, the check digits and the city id.
            varQueryClienteEndereco = BuildQuery(clsAbsTablePrefix.TABLE_SUFIX + clientes_enderecos._TABLE_NAME, $"{clientes.COD_CLIENTE_COLUMN} = {client.seq_pla_cliente}");
            clienteEndereco = (await pclsDatabase.funcQueryAsync<clientes_enderecos>(varQueryClienteEndereco)).FirstOrDefault();

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Dados encontrados, cidade id: {clienteEndereco?.seq_pla_cidades}", "GetAdditionalCompanyData");

            cidades cidade = null;

            // Without a client address there is no city id, so cidade stays null and the state
            // code later resolves to null.
            if (clienteEndereco != null)
            {
                string varQueryCidades = BuildQuery(clsAbsTablePrefix.TABLE_SUFIX + cidades._TABLE_NAME, $"{cidades.ID_COLUMN} = {clienteEndereco.seq_pla_cidades}");


                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"- Buscando dados da cidade id {clienteEndereco.seq_pla_cidades}", "GetAdditionalCompanyData");

                cidade = (await pclsDatabase.funcQueryAsync<cidades>(varQueryCidades)).FirstOrDefault();

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "- Dados da cidade encontrados uf: " + cidade?.uf, "GetAdditionalCompanyData");
            }

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "- Dados adicionais buscados, iniciando a adaptação dos dados", "GetAdditionalCompanyData");

            // client is non-null at this point; clienteEndereco and cidade may be null, and the
            // adapter handles both.
            return new CompanyAdditionalDataAdapter(client, clienteEndereco, cidade);
        }

        #endregion

        /// <summary>
        /// Builds a plain SELECT from placeholders. conditions and orderBy are inserted as given,
        /// so callers must pass only numeric values or text that is already escaped. Example:
        /// ("EMPRESAS", "COD_EMPRESA &gt;= 7", "*", "COD_EMPRESA") gives "SELECT * FROM EMPRESAS
        /// WHERE COD_EMPRESA &gt;= 7 order by COD_EMPRESA". With empty conditions and orderBy, both
        /// keywords are left out and only trailing spaces remain.
        /// </summary>
        private string BuildQuery(
           string table,
           string conditions = "",
           string columns = "*",
           string orderBy = ""
       )
        {
            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Gerando a query para a consulta.", "BuildQuery");

            var sql = $"SELECT #COLUMNS# FROM #TABLE# #CONDITIONS# #ORDERBY#";

            // The keyword is added in front of the placeholder while the placeholder is kept, so
            // the Replace chain below still fills in the text. An empty or null value gets no
            // keyword, and string.Replace removes the placeholder when given null.
            if (!string.IsNullOrEmpty(conditions))
            {
                sql = sql.Replace("#CONDITIONS#", "WHERE #CONDITIONS#");
            }

            if (!string.IsNullOrEmpty(orderBy))
            {
                sql = sql.Replace("#ORDERBY#", "order by #ORDERBY#");
            }

            sql = sql
                .Replace("#COLUMNS#", columns)
                .Replace("#TABLE#", table)
                .Replace("#CONDITIONS#", conditions)
                .Replace("#ORDERBY#", orderBy ?? "");

            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Query Gerada: {sql}", "BuildQuery");

            return sql;

        }

        #region AbstractClasses
        /// <summary>
        /// Ajuda a montar o nome da tabela com o sufixo na query
        /// </summary>
        private abstract class clsAbsTablePrefix
        {
            /// <summary>
            /// Static, so one value serves all table classes and all connector instances. The
            /// constructor sets it.
            /// </summary>
            public static string TABLE_SUFIX;
            protected static string _TABLE_NAME;
            public static string TABLE_NAME
            {
                get
                {
                    // Only null is rejected. An empty string is a valid suffix and means bare
                    // table names.
                    if(TABLE_SUFIX == null)
                    {
                        throw new Exception("TABLE_SUFIX deve ser preenchido com um valor ou com vázio(string.empty)");
                    }
                    return TABLE_SUFIX + _TABLE_NAME;
                } 
            }
        }

        #endregion

        #region CONSTANTS

        /// <summary>
        /// Row shape and names for EMPRESAS. Properties are named after the columns in lower case,
        /// and this _TABLE_NAME hides the base class field of the same name.
        /// </summary>
        private class empresas : clsAbsTablePrefix
        {
            //nome da tabela.
            public static string _TABLE_NAME = "EMPRESAS";

            //Colunas.
            public const string COD_COLUMN = "COD_EMPRESA";
            public const string NOME_COLUMN = "NOME_EMPRESA";
            public const string COD_CLIENTE_COLUMN = "SEQ_PLA_CLIENTE";

            private string _nome_empresa;

            //Propriedades mapeadas das colunas.
            public long cod_empresa { get; set; }
            public string nome_empresa
            {
                get => _nome_empresa;
                // Names are trimmed on assignment, with "" as the funcGetValue fallback, so the
                // branch Nome saved later carries no padding.
                set => _nome_empresa = clsFunction.funcGetValue(value, "").Trim();
            }
            public long seq_pla_cliente { get; set; }
        }

        /// <summary>
        /// From FILIAIS only the company link and the address id are needed, to reach the client
        /// behind a company.
        /// </summary>
        private class filiais : clsAbsTablePrefix
        {
            //nome da tabela.
            public static string _TABLE_NAME = "FILIAIS";

            //Colunas.
            public const string ID_COLUMN = "COD_FILIAL";
            public const string COMPANY_ID_COLUMN = "COD_EMPRESA";
            public const string ADDRESS_ID_COLUMN = "SEQ_PLA_ENDERECO";

            public long seq_pla_endereco { get; set; }
            public long cod_empresa { get; set; }

            public long cod_filial { get; set; }

        }
        /// <summary>
        /// Inbound document rows. NFE_DANFE holds the NF-e access key, and SEQ_PLA_ENTRADA is the
        /// id the scan orders by and the inbound pointer stores. seq_pla_usuario and cod_empresa
        /// are strings here; the user id is parsed before it is used in SQL.
        /// </summary>
        private class est_entradas : clsAbsTablePrefix
        {
            // TableName
            public static string _TABLE_NAME = "EST_ENTRADAS";
            // Columns
            public const string ENTRADA_COLUMN = "DATA_ENTRADA";
            public const string LANCAMENTO_COLUMN = "DATA_LANCAMENTO";
            public const string COD_EMPRESA_COLUMN = "COD_EMPRESA";
            public const string ID_COLUMN = "SEQ_PLA_ENTRADA";
            public const string USER_ID_COLUMN = "SEQ_PLA_USUARIO";
            public const string CHAVE_NFE_COLUMN = "NFE_DANFE";


            /// <summary>
            /// Lets the scan method take the suffixed table name and all column names in one tuple
            /// deconstruction. The out parameters are positional, so changing their order silently
            /// changes which name each variable at the call site receives.
            /// </summary>
            public void Deconstruct(out string tableName, out string entradaColumn, out string lancamentoColumn, out string codEmpresaColumn, out string idColumn, out string userIdColumn, out string chaveNfeColumn)
            {
                tableName = TABLE_SUFIX + _TABLE_NAME;
                entradaColumn = ENTRADA_COLUMN;
                lancamentoColumn = LANCAMENTO_COLUMN;
                codEmpresaColumn = COD_EMPRESA_COLUMN;
                idColumn = ID_COLUMN;
                userIdColumn = USER_ID_COLUMN;
                chaveNfeColumn = CHAVE_NFE_COLUMN;
            }

            public string nfe_danfe { get; set; }
            public DateTime data_entrada { get; set; }
            public DateTime data_lancamento { get; set; }
            public string seq_pla_usuario { get; set; }
            public string cod_empresa { get; set; }
            public long seq_pla_entrada { get; set; }
        }

        /// <summary>
        /// Outbound counterpart of est_entradas. DATA_SAIDA feeds DtEntFisc, DATA_EMISSAO feeds
        /// DtRegFisc, and SEQ_PLA_SAIDA is what the outbound pointer stores.
        /// </summary>
        private class est_saidas : clsAbsTablePrefix
        {
            // TableName
            public static string _TABLE_NAME = "EST_SAIDAS";
            // Columns
            public const string SAIDA_COLUMN = "DATA_SAIDA";
            public const string EMISSAO_COLUMN = "DATA_EMISSAO";
            public const string COD_EMPRESA_COLUMN = "COD_EMPRESA";
            public const string ID_COLUMN = "SEQ_PLA_SAIDA";
            public const string USER_ID_COLUMN = "SEQ_PLA_USUARIO";
            public const string CHAVE_NFE_COLUMN = "NFE_DANFE"; 

            /// <summary>
            /// The same positional rule as est_entradas.Deconstruct applies; here the second and
            /// third outputs are the two date columns.
            /// </summary>
            public void Deconstruct(out string tableName, out string saidaColumn, out string emissaoColuna, out string codEmpresaColumn, out string idColumn, out string userIdColumn, out string chaveNfeColumn)
            {
                tableName = TABLE_SUFIX + _TABLE_NAME;
                saidaColumn = SAIDA_COLUMN;
                emissaoColuna = EMISSAO_COLUMN;
                codEmpresaColumn = COD_EMPRESA_COLUMN;
                idColumn = ID_COLUMN; 
                userIdColumn = USER_ID_COLUMN;
                chaveNfeColumn = CHAVE_NFE_COLUMN;
            }

            public string nfe_danfe { get; set; }
            public DateTime data_saida { get; set; }
            public DateTime data_emissao { get; set; }
            public string seq_pla_usuario { get; set; }
            public string cod_empresa { get; set; }
            public long seq_pla_saida { get; set; }

        }
        /// <summary>
        /// Client row carrying the CPF/CNPJ parts. CGC_CPF plus DIGITO_CPF form the base document,
        /// and TIPO_CLIENTE decides whether the address complement is appended.
        /// </summary>
        private class clientes : clsAbsTablePrefix
        {
            //nome da tabela.
            public static string _TABLE_NAME = "clientes";
            //Colunas.
            public const string COD_CLIENTE_COLUMN = "SEQ_PLA_CLIENTE";
            public const string TIPO_CLIENTE_COLUMN = "TIPO_CLIENTE";
            public const string DOCUMENT_COLUMN = "CGC_CPF";
            public const string COMPLEMENTO_CPF_COLUMN = "DIGITO_CPF";

            /// <summary>
            /// Only the "J" value is compared against in this class. Any other type, including "F",
            /// yields the document without the address parts.
            /// </summary>
            public const string PESSOA_FISICA_TYPE = "F";
            public const string PESSOA_JURIDICA_TYPE = "J";

            //Propriedades mapeadas das colunas.
            public long seq_pla_cliente { get; set; }
            public string tipo_cliente { get; set; }
            public string cgc_cpf { get; set; }
            public string digito_cpf { get; set; }
        }

        /// <summary>
        /// Only the UF abbreviation is read from this table; it is turned into a state code through
        /// clsDataEstado.
        /// </summary>
        private class cidades : clsAbsTablePrefix
        {
            public static string _TABLE_NAME = "cidades";

            public const string ID_COLUMN = "SEQ_PLA_CIDADES";
            public const string UF_COLUMN = "UF";

            public long seq_pla_cidades { get; set; }
            public string uf { get; set; }
        }

        /// <summary>
        /// APELIDO is the text sent as the registering user of each document.
        /// </summary>
        private class usuarios : clsAbsTablePrefix
        {
            public static string _TABLE_NAME = "usuarios";

            public const string ID_COLUMN = "SEQ_PLA_USUARIO";
            public const string NICKNAME_COLUMN = "APELIDO";

            public long seq_pla_usuarios { get; set; }
            public string apelido { get; set; }
        }

        /// <summary>
        /// Address rows hold the city id, plus the CNPJ complement and check digit used for
        /// legal-entity documents.
        /// </summary>
        private class clientes_enderecos : clsAbsTablePrefix
        {
            //nome da tabela.
            public static string _TABLE_NAME = "clientes_enderecos";

            //Colunas.
            public const string COD_CLIENTE_COLUMN = "SEQ_PLA_CLIENTE";
            public const string ID_COLUMN = "SEQ_PLA_ENDERECO";
            public const string COMPLEMENTO_CNPJ_COLUMN = "CGC_COMPLEMENTO";
            public const string DIGITO_CGC_COLUMN = "DIGITO_CGC";
            public const string ID_CIDADE = "SEQ_PLA_CIDADES";

            public long seq_pla_cliente { get; set; }
            public long seq_pla_cidades { get; set; }
            public long seq_pla_endereco { get; set; }
            public string cgc_complemento { get; set; }
            public string digito_cgc { get; set; }

        }

        #endregion

        #region InboundTreatment

        /// <summary>
        /// Runs the inbound scan once per branch. A failing branch does not stop the others, and
        /// when any error is present all messages are traced together at the end.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundTableAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetInbOundTableItemAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varTextReturn = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varTextReturn, "funcGetInBoundTableAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Scans EST_ENTRADAS for one branch. It builds the filter, reads pages ordered by
        /// SEQ_PLA_ENTRADA, hands each page to funcGetInBoundTableListItemAsync, and finally stores
        /// LastScannedIn as the branch's inbound pointer.
        /// </summary>
        public async Task<clsReturn> funcGetInbOundTableItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            // Cleared for each branch so that a value left from the previous branch is never
            // written under this branch's pointer key.
            LastScannedIn = null;

            try
            {
                // The pointer key is the branch CNPJ, a hyphen and the bare table name without
                // TABLE_SUFIX, e.g. "<CNPJ>-EST_ENTRADAS".
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Pegando o ponteiro", "funcGetInbOundTableItemAsync");

                // PEGA O PONTEIRO
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + est_entradas._TABLE_NAME);

                var varDbaType = pclsDatabase.funcGetDbaType();

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Pegando os valores para gerar a query", "funcGetInbOundTableItemAsync");

                var (tableName, entradaColumn, lancamentoColumn, codEmpresaColumn, idColumn, userIdColumn, chaveNfeColumn) = new est_entradas();

                // Only these six columns are selected, matching the properties of est_entradas.
                var columns = $"{chaveNfeColumn}, {lancamentoColumn}, {entradaColumn}, {userIdColumn}, {codEmpresaColumn}, {idColumn}";

                // ExtIdent is inserted unquoted; funcSaveFilialAsync sets it to the numeric
                // COD_EMPRESA.
                var conditions = $" {codEmpresaColumn} = {pclsFilial.ExtIdent} ";

                // A given document narrows the scan to its access key, with single quotes doubled
                // for SQL. In that case the pointer, the date window and the not-empty filter are
                // not applied.
                if(pclsDoc != null)
                {
                    conditions = conditions + $" AND {chaveNfeColumn} = '{pclsDoc.Chave?.Replace("'", "''")}'";
                } else
                {
                    // The stored pointer is inclusive, so the row it names is read and processed
                    // again on each run.
                    if (!clsFunction.IsEmpty(varPointerStr))
                        conditions += $" AND {idColumn} >= {varPointerStr}";
                    else
                    {
                        // Without a pointer, for example on the first scan of a branch, the scan
                        // starts at rows dated within 90 days before DateTime.Now, written as
                        // yyyy-MM-dd.
                        var oneMonthAgo = DateTime.Now.AddDays(-90);
                        // The date filter is written per database. Oracle compares to_char text,
                        // which in YYYY-MM-DD form sorts like the dates themselves. The SQL Server
                        // types cast the literal to Date, and anything else compares against the
                        // plain literal.
                        if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        {
                            conditions += $" AND to_char(data_entrada, 'YYYY-MM-DD') >= '{oneMonthAgo:yyyy-MM-dd}'";
                        }
                        else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        {
                            conditions += $" AND data_entrada >= cast('{oneMonthAgo:yyyy-MM-dd}' as Date)";
                        }
                        else
                        {
                            conditions += $" AND data_entrada >= '{oneMonthAgo:yyyy-MM-dd}'";
                        }
                    }
                    // funcGetSqlNotEmpty adds a database-specific condition on the key column. It
                    // is appended only when no single document is given.
                    conditions = conditions + funcGetSqlNotEmpty(varDbaType, chaveNfeColumn);
                }

                // Ordering by the id keeps offset paging stable and makes LastScannedIn rise row
                // by row, which the pointer relies on.
                var orderBy = $"{idColumn}";

                int page = 0;

                while (true)
                {
                    // Each page asks for 1000 rows at offset page * PERPAGE, so page 0 starts at
                    // offset 0.
                    var varSql = pclsDatabase.funcGetSqlPage<est_entradas>(conditions, orderBy, 1000, (page * PERPAGE), null, clsAbsTablePrefix.TABLE_SUFIX + est_entradas._TABLE_NAME, columns);

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Query gerada: {varSql}", "funcGetInbOundTableItemAsync");

                    var varList = await pclsDatabase.funcQueryAsync<est_entradas>(varSql);

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Documentos retornados", "funcGetInbOundTableItemAsync");

                    // An empty or null page ends the loop.
                    if (varList == null || varList.Count() == 0)
                    {
                        break;
                    }

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Salvando documentos de entrada", "funcGetInbOundTableItemAsync");

                    varclsReturnFunc.AddRange(await funcGetInBoundTableListItemAsync(pclsDatabase, varList.ToList(), pclsFilial, pclsDoc));
                    // An error from the row loop stops paging. LastScannedIn then holds the last
                    // row handled before the error, so the failed row is read again on the next
                    // run.
                    if (varclsReturnFunc.HasError) break;

                    page++;
                }

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Leitura de documentos de entrada finalizada", "funcGetInbOundTableItemAsync");

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "----------------------------------------------", "funcGetInbOundTableItemAsync");

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Houve um erro durante a integração de documentos de entrada " + ex.Message, "funcGetInbOundTableItemAsync");

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "----------------------------------------------", "funcGetInbOundTableItemAsync");

                varclsReturnFunc.AddException(ex);
            }

            // Called after both success and exception, so the pointer records any progress made
            // before a failure. It does nothing for single-document runs or when no row was
            // reached.
            await SetLastSeq(pclsFilial, pclsDoc, true);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Handles one page of inbound rows. It passes over rows without a usable key, builds an
        /// ExtDocModel for each remaining row, hands it to funcProcessDocAsync, and advances
        /// LastScannedIn after each row.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundTableListItemAsync(intDatabase pclsDatabase, List<est_entradas> entradas, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();
            // count is local to the page, starts at 1 and rises by one per row, whether the row is
            // skipped or processed. A checkpoint is written when a processable row arrives while
            // count is a multiple of 20. With no skipped rows the 20th row triggers it, storing
            // the id of the 19th. A skipped row landing on a multiple of 20 misses that
            // checkpoint.
            int count = 1;

            try
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Iterando sobre os documentos", "funcGetInBoundTableListItemAsync");

                foreach (est_entradas varItem in entradas)
                {

                    // Rows with an empty key, or one shorter than the 44 characters of an NF-e
                    // access key, are passed over. LastScannedIn still moves past them, so they
                    // are not read again.
                    if (clsFunction.IsEmpty(varItem.nfe_danfe) || varItem.nfe_danfe?.Length < 44)
                    {
                        LastScannedIn = varItem.seq_pla_entrada;
                        count++;
                        continue;
                    }

                    if (count % 20 == 0)
                    {
                        await SetUndoneSeq(pclsFilial, pclsDoc, true);
                    }

                    // Dates are sent as yyyy.MM.dd text. The user nickname costs one USUARIOS
                    // query per row.
                    ExtDocModel varclsExtModel = new ExtDocModel()
                    {
                        Chave = varItem.nfe_danfe,
                        DtEntFisc = varItem.data_entrada.ToString("yyyy.MM.dd"),
                        DtRegFisc = varItem.data_lancamento.ToString("yyyy.MM.dd"),
                        DcNumFisc = string.Empty,
                        UsRegFisc = await GetDocumentUserNickname(pclsDatabase, varItem.seq_pla_usuario)
                    };

                    var varclsResultDoc = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);

                    // Only failing results are merged, so messages from a successful
                    // funcProcessDocAsync are dropped. An error returns at once, leaving
                    // LastScannedIn at the previous row and skipping the end-of-page checkpoint.
                    if (varclsResultDoc.HasError) varclsReturnFunc.AddRange(varclsResultDoc);

                    if (varclsReturnFunc.HasError) return varclsReturnFunc;

                    LastScannedIn = varItem.seq_pla_entrada;
                    count++;
                }

                // ATUALIZO O PONTEIRO
                await SetUndoneSeq(pclsFilial, pclsDoc, true);

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Houve um erro ao efetuar a ação. Mensagem: " + ex.Message, "funcGetInBoundTableListItemAsync");
                // An exception leaves LastScannedIn at the last fully handled row, which the
                // calling scan then stores.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region OutBoundTreatment
        /// <summary>
        /// Outbound counterpart of funcGetInBoundTableAsync: one scan per branch, with errors
        /// collected and traced together.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {

            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varclsFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetOutBoundTableItemAsync(pclsDatabase, varclsFilial, pclsDoc));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {

                string varTextReturn = varclsReturnFunc.funcGetAllMessageResult(true);

                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varTextReturn, "funcGetOutBoundTableAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same flow as the inbound scan, but on EST_SAIDAS. DATA_SAIDA bounds the 90-day window,
        /// rows are ordered by SEQ_PLA_SAIDA ascending, and the pointer key is
        /// "&lt;CNPJ&gt;-EST_SAIDAS".
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();

            // Cleared for each branch, as LastScannedIn is in the inbound scan.
            LastScannedOut = null;

            try
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Pegando o ponteiro", "funcGetOutBoundTableItemAsync");

                // PEGA O PONTEIRO
                var varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-" + est_saidas._TABLE_NAME);

                var varDbaType = pclsDatabase.funcGetDbaType();

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Pegando os valores para gerar a query", "funcGetOutBoundTableItemAsync");

                var (tableName, saidaColumn, emissaoColumn, codEmpresaColumn, idColumn, userIdColumn, chaveNfeColumn) = new est_saidas();

                var columns = $"{chaveNfeColumn}, {emissaoColumn}, {saidaColumn}, {userIdColumn}, {codEmpresaColumn}, {idColumn}";

                var conditions = $" {codEmpresaColumn} = {pclsFilial.ExtIdent} ";

                if (pclsDoc != null)
                {
                    conditions = conditions + $" AND {chaveNfeColumn} = '{pclsDoc.Chave?.Replace("'", "''")}'";
                } else
                {
                    if (!clsFunction.IsEmpty(varPointerStr))
                        conditions += $" AND {idColumn} >= {varPointerStr}";
                    else
                    {
                        // Without a pointer, the window is 90 days before DateTime.Now on
                        // DATA_SAIDA, written per database as in the inbound scan.
                        var oneMonthAgo = DateTime.Now.AddDays(-90);
                        if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        {
                            conditions += $" AND to_char(data_saida, 'YYYY-MM-DD') >= '{oneMonthAgo:yyyy-MM-dd}'";
                        }
                        else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        {
                            conditions += $" AND data_saida >= cast('{oneMonthAgo:yyyy-MM-dd}' as Date)";
                        }
                        else
                        {
                            conditions += $" AND data_saida >= '{oneMonthAgo:yyyy-MM-dd}'";
                        }
                    }
                    conditions = conditions + funcGetSqlNotEmpty(varDbaType, chaveNfeColumn);
                }

                var orderBy = idColumn+" ASC";

                int page = 0;
                
                while (true)
                {
                    var varSql = pclsDatabase.funcGetSqlPage<est_saidas>(conditions, orderBy, 1000, (page * PERPAGE), null, clsAbsTablePrefix.TABLE_SUFIX + est_saidas._TABLE_NAME, columns);

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Query gerada: {varSql}", "funcGetOutBoundTableItemAsync");

                    var varList = await pclsDatabase.funcQueryAsync<est_saidas>(varSql);

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Documentos retornados", "funcGetOutBoundTableItemAsync");

                    if (varList == null || varList.Count() == 0)
                    {
                        break;
                    }

                    varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Salvando documentos de saída", "funcGetOutBoundTableItemAsync");

                    varclsReturnFunc.AddRange(await funcGetOutBoundTableListItemAsync(pclsDatabase, varList.ToList(), pclsFilial, pclsDoc));
                    if (varclsReturnFunc.HasError) break;

                    page++;
                }

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Leitura de documentos de sadia finalizada", "funcGetOutBoundTableItemAsync");

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "----------------------------------------------", "funcGetOutBoundTableItemAsync");

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Houve um erro durante a integração de documentos de saida " + ex.Message, "funcGetOutBoundTableItemAsync");

                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "----------------------------------------------", "funcGetOutBoundTableItemAsync");

                varclsReturnFunc.AddException(ex);
            }

            // Stores LastScannedOut as the branch's outbound pointer after success or failure. It
            // is skipped for single documents or when no row was reached.
            await SetLastSeq(pclsFilial, pclsDoc, false);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Handles one page of outbound rows the same way as the inbound version, advancing
        /// LastScannedOut.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableListItemAsync(intDatabase pclsDatabase, List<est_saidas> saidas, FilialView pclsFilial, Document pclsDoc = null)
        {
            var varclsReturnFunc = new clsReturn();
            int count = 1;

            try
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Iterando sobre os documentos", "funcGetOutBoundTableListItemAsync");

                foreach (var varItem in saidas)
                {
                    // Here count rises at the top of every row and again after each processed row.
                    // From a start of 1, processed rows see 2, 4, 6 and so on at the check. So
                    // with no skipped rows a checkpoint comes at every 10th processed row, while
                    // each skipped row adds one and shifts the parity.
                    count++;

                    // Rows without a key of at least 44 characters only advance LastScannedOut.
                    if (clsFunction.IsEmpty(varItem.nfe_danfe) || varItem.nfe_danfe?.Length < 44)
                    {
                        LastScannedOut = varItem.seq_pla_saida;
                        continue;
                    }

                    if (count % 20 == 0)
                    {
                        await SetUndoneSeq(pclsFilial, pclsDoc, false);
                    }

                    // CRIA A CLASSE QUE PROCESSA
                    ExtDocModel varclsExtModel = new ExtDocModel()
                    {
                        Chave = varItem.nfe_danfe,
                        DtEntFisc = varItem.data_saida.ToString("yyyy.MM.dd"),
                        DtRegFisc = varItem.data_emissao.ToString("yyyy.MM.dd"),
                        DcNumFisc = string.Empty,
                        UsRegFisc = await GetDocumentUserNickname(pclsDatabase, varItem.seq_pla_usuario)
                    };

                    // CHAMA FUNCAO PARA PROCESSAR 
                    var varclsResultDoc = await funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);

                    // Only failing results are kept. The first error returns with LastScannedOut
                    // still at the previous row.
                    if (varclsResultDoc.HasError) varclsReturnFunc.AddRange(varclsResultDoc);

                    if (varclsReturnFunc.HasError) return varclsReturnFunc;

                    LastScannedOut = varItem.seq_pla_saida;
                    count++;
                }

                // ATUALIZO O PONTEIRO
                await SetUndoneSeq(pclsFilial, pclsDoc, false);

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, LogSource, "-> Houve um erro ao efetuar a ação. Mensagem: " + ex.Message, "funcGetOutBoundTableListItemAsync");
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        #endregion

        #region Pointers

        /// <summary>
        /// Mid-page pointer write, so a run that stops partway resumes from the last checkpoint.
        /// inboundPointer chooses between LastScannedIn and LastScannedOut and the matching key.
        /// </summary>
        private async Task SetUndoneSeq(Filial pclsFilial, Document pclsDoc, bool inboundPointer)
        {
            // A single-document lookup never moves the stored pointers.
            if (pclsDoc != null) return;

            if (inboundPointer && LastScannedIn.HasValue)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Atualiza ponteiro inacabado de entradas: {LastScannedIn}", "SetUndoneSeq");
                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + est_entradas._TABLE_NAME, LastScannedIn.ToString());
            }
            else if (!inboundPointer && LastScannedOut.HasValue)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Atualiza ponteiro inacabado de saídas: {LastScannedOut}", "SetUndoneSeq");
                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + est_saidas._TABLE_NAME, LastScannedOut.ToString());
            }
        }

        /// <summary>
        /// Writes the same value and key as SetUndoneSeq but with a different trace text. It is
        /// called once per branch, after the page loop.
        /// </summary>
        private async Task SetLastSeq(Filial pclsFilial, Document pclsDoc, bool inboundPointer)
        {
            if (pclsDoc != null) return;

            if (inboundPointer && LastScannedIn.HasValue)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Atualiza ponteiro final de entradas: {LastScannedIn}", "SetLastSeq");
                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + est_entradas._TABLE_NAME, LastScannedIn.ToString());
            }
            else if (!inboundPointer && LastScannedOut.HasValue)
            {
                varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, $"-> Atualiza ponteiro final de saidas: {LastScannedOut}", "SetLastSeq");
                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-" + est_saidas._TABLE_NAME, LastScannedOut.ToString());
            }
        }

        #endregion

        #region CreationOfRequestedEntities

        #region SaveMethods

        #endregion

        #region AdditionalRequests

        /// <summary>
        /// Returns the APELIDO of the user id stored on a document row. It returns "" when the id
        /// is empty or not a whole number, and null when no user row matches.
        /// </summary>
        private async Task<string> GetDocumentUserNickname(intDatabase pclsDatabase, string userId)
        {
            if (clsFunction.IsEmpty(userId)) return string.Empty;

            // Parsing into a long first means that only a number reaches the SQL text.
            if (!long.TryParse(userId, out var varUserId)) return string.Empty;

            var varSql = BuildQuery(clsAbsTablePrefix.TABLE_SUFIX + usuarios._TABLE_NAME, $"{usuarios.ID_COLUMN} = {varUserId}");
            var user = (await pclsDatabase.funcQueryAsync<usuarios>(varSql)).FirstOrDefault();
            varclsTracer.funcTrace(DefaultLogLevel, varclsExtSyst, LogSource, "-> Apelido retornado: " + user?.apelido, "GetDocumentUserNickname");

            return user?.apelido;
        }
        #endregion

        #endregion

        #region PrivateClasses

        /// <summary>
        /// Combines the client, its address and its city into the values a branch needs: the
        /// CPF/CNPJ document string and the state.
        /// </summary>
        private class CompanyAdditionalDataAdapter
        {
            public CompanyAdditionalDataAdapter(clientes cliente, clientes_enderecos clienteEndereco, cidades cidades)
            {
                _cliente = cliente;
                // The property initializer runs before this body, so a null address keeps the
                // empty clientes_enderecos instance. Its null string fields add nothing to
                // Document.
                _clienteEndereco = clienteEndereco ?? _clienteEndereco; 
                _cidades = cidades;
            }

            //Variaveis locais
            private clientes _cliente { get;  }
            private clientes_enderecos _clienteEndereco { get; } = new clientes_enderecos();
            private cidades _cidades { get; }
            private clsDataEstado varclsDataEstado = new clsDataEstado();

            /// <summary>
            /// Concatenates cgc_cpf and digito_cpf, then for type "J" appends the address's
            /// cgc_complemento and digito_cgc. Example: "111", "22", "0001" and "33" give
            /// "11122000133" for "J" and "11122" for any other type. Null parts add nothing.
            /// </summary>
            public string Document
            {
                get
                {
                    var doc = _cliente.cgc_cpf + _cliente.digito_cpf;
                    if (_cliente.tipo_cliente.Equals(clientes.PESSOA_JURIDICA_TYPE))
                    {
                        doc = doc + _clienteEndereco?.cgc_complemento + _clienteEndereco?.digito_cgc;
                    }
                    return doc;
                }
            }

            /// <summary>
            /// Raw UF abbreviation, used for tracing; null when there is no city.
            /// </summary>
            public string UfName => _cidades?.uf;

            /// <summary>
            /// Looks up the state by its abbreviation through clsDataEstado and returns its Code.
            /// It returns null when there is no city or no state matches.
            /// </summary>
            public async Task<string> GetUFCode()
            {
                if (_cidades == null) return null;
                return (await varclsDataEstado.funcGetItemBySiglaAsync(_cidades.uf))?.Code;
            }
        }

        #endregion
    }

}
