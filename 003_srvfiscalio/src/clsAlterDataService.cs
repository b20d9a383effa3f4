using data.fiscal.io;
using NLog;
using Newtonsoft.Json;
using srv.fiscal.io.Connect;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsAlterDataService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "ALTERDATA : Fiscal";
        public const string CONNECTION_ID = "PROC-ALTERDATA-FISCAL";

        public clsAlterDataService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;

            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Runs only the given documents, each looked up by access key in its branch's table. No
        /// date pointers are written in this mode.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            FilialView varclsFilial = new FilialView();
            try
            {
                //
                // Trace Log
                //
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                //
                // Se o Sistema externo nao podem ver seus documentos não existe processamento à fazer.
                //
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn)
                    && clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    return varclsReturnFunc;

                ///
                /// Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                //
                // Seleciona o gateway do Banco de Dado
                //
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // On an open failure the close step is skipped. An exception later on also
                // bypasses funcCloseAsync, since closing is not done in finally.
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                ///
                /// Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                List<FilialView> varFilialList = new List<FilialView>();
                foreach (Document varclsDoc in pDocList)
                {
                    // Branch lookups are cached across documents by CNPJ. The branch list is only
                    // reloaded when a document's branch differs from the previous one, so
                    // documents grouped by branch cost fewer lookups.
                    if (varclsFilial == null)
                        varclsFilial = new FilialView();

                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    //
                    // Processa todos os documentos dentro da Filial Selecionada
                    //
                    clsReturn varReturnItem = await funcGetInOutAsync(varclsDatabase, varFilialList, varclsDoc);
                    varclsReturnFunc.AddRange(varReturnItem);
                }

                clsReturn varclsReturnClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnClose);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string vMsg = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", vMsg, ex, ""));
            }
            finally
            {
                //
                // Trace Log
                //
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full run: it syncs companies first, then reads documents for every linked branch. It
        /// returns early without closing the database when opening fails.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //
                // Trace Log
                //
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                ///
                /// Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");

                //
                // Seleciona o gateway do Banco de Dado
                //
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                ///
                /// Obtem a Lista de Empresas para Processar
                ///
                clsReturn varclsReturn = await funcGetCompaniesAsync(varclsDatabase);
                varclsReturnFunc.AddRange(varclsReturn);

                ///
                /// Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");

                //
                // Recupera todos os registros de todas as filiais
                // vinculada a esse Sistema Externo
                //
                List<FilialView> varFilialList = await funcGetFilialListAsync(null);

                //
                // Lista de Documentos Fiscais ( Entrada e Saída )
                // Se o Sistema de origem não tem entrada e saída de Documento na Tabela
                // Então não chama o registro das notas fiscais
                //
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn)
                    || !clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    //
                    // Processa todos os documentos dentro da Filial Selecionada
                    //
                    clsReturn varReturnItem = await funcGetInOutAsync(varclsDatabase, varFilialList);
                    varclsReturnFunc.AddRange(varReturnItem);
                }

                clsReturn varclsReturnClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsReturnClose);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string vMsg = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", vMsg, ex, ""));
            }
            finally
            {
                //
                // Trace Log
                //
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        ///
        /// Processamento dos dados Salvos na Base de Dados do Sistema Externo
        ///
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                // The company pointer is the last cdempresa handled. It is converted to an int,
                // and only companies with a greater code are read, in ascending code order.
                string varPointerStr = await funcGetFilialPointerAsync();

                int varPointer = clsFunction.funcConvStrToInt(varPointerStr);

                ///
                ///     Define o template da Consulta SQL
                ///     Procurando por todas as empresas na tabela de empresa
                ///     que tenha maior que o ponteiro anterior
                ///
                string varTableName = "WPHD.Empresa";
                string varTableColumn = "cdempresa, nmempresa, nrcgc, cduf ";
                string varSqlCommandText = string.Format("SELECT " + varTableColumn
                                                +       " FROM " + varTableName
                                                +       " WHERE cdempresa > {0}", varPointer);
                varSqlCommandText += string.Format(" ORDER BY cdempresa ASC");


                ///
                ///  Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlCommandText, "funcGetCompaniesAsync");

                IEnumerable<Empresa> varList = await pclsDatabase.funcQueryAsync<Empresa>(varSqlCommandText);

                //
                // Para cada linha da consulta SQL abaixo
                // Executa a criação do registro de filias em memoria
                // Caso não exista e salva em banco de dados
                //
                foreach (Empresa varItem in varList)
                {
                    try
                    {
                        bool varShouldAssociate = false;

                        //
                        // Formata os campos para não ter caracteres especiais ou nulos
                        //
                        varItem.nmempresa = clsFunction.funcGetValue(varItem.nmempresa, "").Trim();
                        varItem.nrcgc = clsFunction.funcClearSpecialCaracter(varItem.nrcgc);
                        varItem.cduf = clsFunction.funcGetValue(varItem.cduf, "").Trim();
                        
                        ///
                        /// Sem CNPJ não é possivel disser as notas fiscais
                        /// e portanto pulamos esse registro
                        ///
                        if (clsFunction.IsEmpty(varItem.nrcgc))
                            continue;

                        ///
                        /// Atualiza a variavel de ponteiro a cada 100 registros de empresas
                        /// encontrados dentro do Sistema Externo
                        ///
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }
                        ///
                        /// conta registros de empresa
                        /// Quando atingir 100 chama
                        /// o método de alteração de ponteiro
                        /// funcSetFilialPointer( varPointerStr )
                        ///
                        varCounter++;

                        ///
                        /// Caso o sistema externo seja marcado por empresa
                        /// Verifica se essa empresa esta relacionada com o sistema atual
                        ///
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            ExtSystLinkedFilialView varExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.nrcgc);
                            if (varExtSystFilial == null)
                                continue;     ///
                                              /// A Empresa não esta cadastrada no Sistema Externo
                                              /// Pula esse registro para o proximo que esta cadastrado
                                              ///
                        }

                        ///
                        /// Atualiza ou Cria a Empresa
                        ///
                        FilialView varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.nrcgc, false);
                        // A new branch needs a state found by the company's UF code. If the UF is
                        // unknown, the company is skipped and the pointer stays where it was. Only
                        // newly created branches are asked to be associated with the external
                        // system.
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                            Estado varclsEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varItem.cduf);
                            if (varclsEstado == null)
                                continue;

                            varclsFilial.Estado = varclsEstado.Code;
                            varShouldAssociate = true;
                        }
                        else
                            varShouldAssociate = false;

                        varclsFilial.CNPJ = varItem.nrcgc;
                        varclsFilial.Nome = varItem.nmempresa;
                        // ExtIdent keeps cdempresa as text. funcGetDFeTableFilialAsync later uses
                        // it to build the per-company table name.
                        varclsFilial.ExtIdent = varItem.cdempresa.ToString();      // Código da Empresa no Sistema Origem
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varShouldAssociate);

                        ///
                        /// Atualizacao do ponteiro de registro
                        ///
                        varPointerStr = varItem.cdempresa.ToString();
                    }
                    catch (Exception ex)
                    {
                        string vMsg = "Erro " + ex.Message
                                        + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", vMsg, ex, ""));
                    }

                    //
                    // Caso não inconsistência
                    // Prosegue para o proximo registro
                    //
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                //
                // Atualiza o ponteiro de registro processado
                // Esse ponteiro faz a pesquisa ter maior que
                // valores deste Ponteiro
                //
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            ///
            /// Trace Log
            ///
            if (varclsReturnFunc.HasError)
            {
                string vStrResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                                        , "-> Erro " + vStrResult, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Each branch is processed in turn. Errors from one branch are gathered and do not stop
        /// the others.
        /// </summary>
        private async Task<clsReturn> funcGetInOutAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    clsReturn varReturnItem = await funcGetDFeTableFilialAsync(pclsDatabase, varFilial, pclsDoc);
                    varclsReturnFunc.AddRange(varReturnItem);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            ///
            /// Trace Log
            ///
            if (varclsReturnFunc.HasError)
            {
                string vStrResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                                        , "-> Erro " + vStrResult, "funcGetInOutAsync");
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcGetDFeTableFilialAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                ///
                /// Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                        , "--> Processando empresa " + pclsFilial.CNPJ + " : " + pclsFilial.Nome
                                        , "funcGetDFeTableFilialAsync");

                ///
                /// Qualquer rotina deste processo depende do código da Empresa ( Seu Identificador no Sistema Externo )
                /// Caso não esteja corretamente preenchido, sair fora.
                /// De Onde? =======>================================>   WPHD.Empresa.cdempresa = Filial.Ident;
                ///
                if (clsFunction.IsEmpty(pclsFilial.ExtIdent))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                            , "--> Empresa sem identificador externo"
                                            , "funcGetDFeTableFilialAsync");
                    return varclsReturnFunc;
                }

                string varFilialCNPJPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ);

                ///
                /// Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                        , "--> Procurando de documentos de entrada e saída"
                                        , "funcGetDFeTableFilialAsync");

                ///
                /// Trace Log
                ///

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                        , "--> Definindo o template da Consulta SQL"
                                        , "funcGetDFeTableFilialAsync");

                // With no saved date pointer, the search starts 90 days back from the current
                // local time. A saved pointer replaces this and is parsed by funcGetDate from the
                // "yyyy-MM-dd" text written by funcGetTableListItemAsync.
                DateTime vDateInitSearch = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varFilialCNPJPointerStr))
                    vDateInitSearch = clsFunction.funcGetDate(varFilialCNPJPointerStr);

                ///
                /// Define o template de SQL para a Pesquisa
                ///
                pclsFilial.ExtIdent = clsFunction.funcGetValue(pclsFilial.ExtIdent, "");

                // The table name is built per company from ExtIdent left-padded with zeros to five
                // digits, so ExtIdent "42" reads " wfiscal.m00042". ExtIdent is not quoted or
                // escaped here, so it must stay a plain company code as set from cdempresa.
                string varTableName = " wfiscal.m" + pclsFilial.ExtIdent.PadLeft(5, '0');
                string varSqlTemplate = string.Empty;
                ///
                /// Caso seja passado o documento na assinatura da rotina
                /// Somente busca ele na base de dados
                ///
                if (pclsDoc != null)
                {
                    // In single-document mode the filter is only the access key, with single
                    // quotes doubled so the key stays one SQL string literal. Neither the date
                    // filter nor the non-empty key filter applies here.
                    varSqlTemplate += " chave_acesso_nota_eletronica = '" + (pclsDoc.Chave ?? "").Replace("'", "''") + "' ";
                }
                else
                {
                    ///
                    /// Busca de documentos maior que a ultima data do ponteiro
                    /// da empresa no Banco de ponteiro de filiais
                    ///
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        varSqlTemplate = varSqlTemplate + string.Format(" to_char(dtescrituracao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", vDateInitSearch);
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        varSqlTemplate = varSqlTemplate + string.Format(" dtescrituracao >= cast('{0:yyyy-MM-dd}' as Date)", vDateInitSearch);
                    else
                        varSqlTemplate = varSqlTemplate + string.Format(" dtescrituracao >= '{0:yyyy-MM-dd}'", vDateInitSearch);

                    // The key must be neither empty nor NULL. Oracle takes '' as NULL, so there
                    // only the NULL check is made.
                    varSqlTemplate = varSqlTemplate + funcGetSqlNotEmpty(varDbaType, "chave_acesso_nota_eletronica");
                }

                ///
                /// Pesquisa considerando ordenadas por campos que sempre estara prenchido
                /// Ex.: dtemissao / dtentrada
                ///
                string varSqlOrder = " dtescrituracao ASC ";

                ///
                /// Trace Log
                ///
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                        , "--> Registro Inicial : " + varFilialCNPJPointerStr
                                        , "funcGetDFeTableFilialAsync");

                ///
                /// Loop para processar todos os registros
                ///
                bool varExitLoop = false;
                int varStartPosit = 0;
                while (varExitLoop == false)
                {
                    ///
                    /// Busca de Notas Fiscais do Cliente
                    /// Considerando a ultima descrição
                    ///
                    ///
                    /// Trace Log
                    ///
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                            , "--> Comando SQL Template : " + varSqlTemplate
                                            , "funcGetDFeTableFilialAsync");

                    // Pages hold 10000 rows starting at varStartPosit, ordered by dtescrituracao.
                    // The offset moves forward by the number of rows actually returned.
                    string varSqlCommandText = pclsDatabase.funcGetSqlPage<moviment>(varSqlTemplate, varSqlOrder, 10000
                                                                        , varStartPosit, null, varTableName, "*");

                    // funcGetSqlPage is built for the moviment type, so its table name is swapped
                    // for the per-company table. This relies on the generated text holding "
                    // moviment " with spaces on both sides; without them the replace matches
                    // nothing.
                    varSqlCommandText = varSqlCommandText.Replace(" moviment ", " " + varTableName + " ");
                    // Likewise the " * " column list is narrowed to the four columns that moviment
                    // maps. This only takes effect if the paged SQL emits the star surrounded by
                    // single spaces.
                    varSqlCommandText = varSqlCommandText.Replace(" * ", " chave_acesso_nota_eletronica, dtescrituracao"
                                                + ", data_importacao, nome_usuario_importacao "
                    );                    

                    ///
                    /// Trace Log
                    ///
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                            , "--> Comando SQL de Busca : " + varSqlCommandText
                            , "funcGetDFeTableFilialAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                            , "--> Get Documents from Database"
                                            , "funcGetDFeTableFilialAsync");

                    IEnumerable<moviment> varDocList = await pclsDatabase.funcQueryAsync<moviment>(varSqlCommandText);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // An empty page ends the loop; a null result does the same above. A page that
                    // returns errors also stops paging, keeping the errors found so far.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    IEnumerable<moviment> varDocListClean = varDocList;

                    ///
                    /// Trace Log
                    ///
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                            , "--> Process Document List"
                                            , "funcGetDFeTableFilialAsync");

                    clsReturn varClsReturnIn = await funcGetTableListItemAsync(pclsDatabase, pclsFilial, varDocListClean, pclsDoc);
                    if (varClsReturnIn.HasError)
                    {
                        varclsReturnFunc.AddRange(varClsReturnIn);
                        break;
                    }
                    // Offset paging assumes the row set does not change between pages. Rows added
                    // or removed during the run can shift the offsets, so rows may be skipped or
                    // read twice.
                    varStartPosit = varStartPosit + varDocList.Count();
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            ///
            /// Trace Log
            ///
            if (varclsReturnFunc.HasError)
            {
                string vStrResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                                        , "-> Erro " + vStrResult, "funcGetDFeTableFilialAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each moviment row into an ExtDocModel and hands it to common processing. The
        /// per-company date pointer moves forward as rows are read.
        /// </summary>
        private async Task<clsReturn> funcGetTableListItemAsync(intDatabase pclsDatabase
                                            , FilialView pclsFilial, IEnumerable<moviment> pDocList
                                            , Document pclsDoc = null
        )
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = string.Empty;
                foreach (moviment varItem in pDocList)
                {
                    try
                    {
                        /// 
                        /// Trace Log
                        /// 
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                                , "--> Check Record Pointer Pointer"
                                                , "funcGetTableListItemAsync");

                        //  Processa o ponteiro de pesquisa quando for diferente da quantidade de registro
                        //  Ou quando atingir 100 registros varCounter;
                        //  Faz atualização da descrição de ponteiro de registro
                        //  Através da função funcSetDFePointer(pclsFilial.CNPJ, pPointer);

                        ///
                        /// Atualiza a variavel de ponteiro a cada 100 registros de empresas
                        /// encontrados dentro do Sistema Externo
                        ///
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ, varPointerStr);
                            varCounter = 0;
                        }
                        ///
                        /// conta registros de nota
                        /// Quando atingir 100 chama
                        /// o método de alteração de ponteiro
                        ///   funcSetDFePointer(pclsFilial.CNPJ, pPointer)
                        ///
                        varCounter++;

                        // The pointer is taken before the key checks, so a row later skipped for a
                        // bad key still moves the date pointer forward. Rows arrive in ascending
                        // date order, so the last row read holds the latest date.
                        varPointerStr = varItem.dtescrituracao.ToString("yyyy-MM-dd");

                        varItem.chave_acesso_nota_eletronica = clsFunction.funcClearSpecialCaracter(varItem.chave_acesso_nota_eletronica).Trim();

                        ///
                        /// TraceLog
                        ///
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType
                                            , "--> Process DocKey " + varItem.chave_acesso_nota_eletronica
                                            , "funcGetTableListItemAsync");
                        ///
                        /// Caso a chave de acesso deste registro esteja corrompida
                        /// Pula esse registro e prossegue com o proximo registro de Nota fiscal
                        ///
                        if (clsFunction.IsEmpty(varItem.chave_acesso_nota_eletronica))
                            continue;
                        // An access key shorter than 44 characters, after special characters are
                        // cleared, is skipped without any error being raised.
                        if (varItem.chave_acesso_nota_eletronica.Length < 44)
                            continue;

                        ///
                        /// Cria um novo documento usando um modelo generico
                        /// que sera processado por todos as conexões de sistema externo
                        ///
                        ExtDocModel varclsExtDoc = new ExtDocModel
                        {
                            Chave = varItem.chave_acesso_nota_eletronica,

                            ///
                            /// Numero interno do documento
                            /// Campo não está no Database
                            ///
                            ///
                            DcNumFisc = string.Empty,

                            ///
                            /// Data de entrada no sistema fiscal
                            ///
                            DtEntFisc = varItem.dtescrituracao.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.data_importacao.ToString("yyyy.MM.dd"),
                            UsRegFisc = clsFunction.funcGetValue(varItem.nome_usuario_importacao, "")
                        };

                        ///
                        /// Processa o Documento Fiscal
                        /// Adicionando ele na Base de Dados
                        ///
                        clsReturn varReturnFuncIn = await funcProcessDocAsync(pclsFilial, varclsExtDoc, pclsDoc);
                        if (varReturnFuncIn.HasError)
                            varclsReturnFunc.AddRange(varReturnFuncIn);
                    }
                    catch (Exception ex)
                    {
                        string vMsg = "Erro " + ex.Message
                                    + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", vMsg, ex, ""));
                    }

                    // The first failing document stops the rest of this page, and the final
                    // pointer save below is then skipped. The next run restarts from the last
                    // pointer saved at a 100-row step.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                ///
                /// Trace Log
                /// Ultima data processada nas notas fiscais de entrada
                /// E salva ela para uma proxima execução
                ///
                if (!clsFunction.IsEmpty(varPointerStr)
                    && pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ, varPointerStr);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            ///
            /// Trace Log
            ///
            if (varclsReturnFunc.HasError)
            {
                string vStrResult = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType
                                        , "-> Erro " + vStrResult, "funcGetTableListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Row shape for WPHD.Empresa, with property names that match the selected columns.
        /// </summary>
        private class Empresa
        {
            public int cdempresa { get; set; }
            public string nmempresa { get; set; }
            public string nrcgc { get; set; }
            public string cduf { get; set; }
        }
        /// <summary>
        /// Row shape for the per-company movement table, with columns fixed by the select list
        /// replaced above.
        /// </summary>
        private class moviment
        {
            public string chave_acesso_nota_eletronica { get; set; }
            public DateTime dtescrituracao { get; set; }
            public DateTime data_importacao { get; set; }
            public string nome_usuario_importacao { get; set; }
        }
    }
}
