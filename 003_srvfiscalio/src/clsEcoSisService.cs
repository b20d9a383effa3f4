/*
 * Pulls fiscal documents out of an external system's database and hands them on for processing,
 * branch by branch. A run opens one connection through the database factory, walks the company
 * table to create or update Filial records, and then reads the inbound table br_boletim and the
 * outbound table fat_nf_e of each branch in pages of 1000 rows. Each row whose key has at least 44
 * characters becomes an ExtDocModel and goes to funcProcessDocAsync. The targeted overload looks
 * up single document keys and never moves any pointer. The scheduled overload reads a date window
 * that starts at a pointer saved per branch and table, and moves that pointer forward as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Resources;
using System.Reflection;
using NLog;
using FluentFTP;
using Renci.SshNet;
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;
using Newtonsoft.Json;
using srv.fiscal.io.Connect;

namespace srv.fiscal.io
{
    /// <summary>
    /// Connector built on clsAbsConnect. Each entry point opens and closes its own database
    /// connection, so one instance holds only the external system record, the tracer and the
    /// connection label between calls.
    /// </summary>
    public class clsEcoSisService : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// Public identifiers, so other code can name this connection type by display name or by id
        /// without creating an instance.
        /// </summary>
        public const string CONNECTION_NAME = "ECOSIS : Gerencial";
        public const string CONNECTION_ID = "PROC-ECOSIS-GERENCIAL";

        /// <summary>
        /// pclsExtSyst must not be null, because SysType and DbaType are read at once. For SysType
        /// "A" and DbaType "B", _ConType becomes "A - B", the label that starts every trace line
        /// and error message below.
        /// </summary>
        public clsEcoSisService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            this.varclsExtSyst = pclsExtSyst;
            this.varclsTracer = pclsTracer;
            this._ConType = this.varclsExtSyst.SysType + " - " + this.varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Always true. This connector can read the inbound and the outbound table in the same run.
        /// </summary>
        public bool funcHasInOutSync()
        {
            return true;
        }

        /// <summary>
        /// Always true. Every table name in this class is built as TableSufixName followed by the
        /// lowercase name of the matching row class.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        #region INTEGRA** COM ARQUIVO NFe.INI
        /// <summary>
        /// Targeted run. For each requested document it searches the tables of its branch by access
        /// key only, with no date window. Because the document is passed down as non-null, none of
        /// the DFe pointers is read as a window or saved.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            FilialView varclsFilial = new FilialView();

            try
            {
                //------------------------------------------------------------
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                // When neither direction is configured, an empty result comes back before any
                // connection is opened.
                if ((clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn)) && (clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut)))
                {
                    return varclsReturnFunc;
                }

                //------------------------------------------------------------
                /// <--- Estabelecendo a conexão com o Banco de Dados
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                clsDbaFactory varclsDataFactory = new clsDbaFactory();
                // The factory chooses the intDatabase implementation from the external system
                // settings. The result of opening then replaces the empty result, so messages from
                // the open step are kept.
                intDatabase varclsDatabase = await varclsDataFactory.funcGetClassAsync(this.varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // Opening failed, so there is nothing to close. The failure result is returned as
                // it is.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                /// <--- Atualizando a Lista de Empresas para Processamento
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                List<FilialView> varFilialList = new List<FilialView>();

                foreach (Document varclsDoc in pDocList)
                {
                    // Resets to an empty FilialView when the previous lookup left it null, so that
                    // reading CNPJ below cannot throw.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    // The branch and its list are fetched again only when a document's branch
                    // differs from the previous document's. Documents for branches A, A, B, A
                    // cause three lookups, so a list grouped by branch saves queries.
                    if (!util.fiscal.io.clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await this.funcGetFilialListAsync(varclsFilial);
                    }

                    /// <--- Obtem o os documentos de Entrada
                    if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn))
                    {
                        // Results are appended. Errors for one document do not stop the loop from
                        // moving on to the next document.
                        varclsReturnFunc.AddRange(await this.funcGetInbOundTableAsync(varclsDatabase, varFilialList, varclsDoc));
                    }

                    /// <--- Obtem o os documentos de Saida
                    if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await this.funcGetOutBoundTableAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                /// <--- Fechando a conexão com o Banco de Dados
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception varErro)
            {
                // Any exception is logged with its stack trace and turned into an "E" message with
                // code 9999. The caller therefore always gets a clsReturn instead of an exception.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", $"-> Erro {varErro.Message} - {varErro.StackTrace}", "funcExecuteAsync");
                var varMsg = $"Erro na Integração via  {this._ConType} {varErro.Message}";
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, varErro));
            }
            finally
            {
                // Runs on every path, including the early returns after the empty-configuration
                // check and a failed open.
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region INTEGRACAO SEM ARQUIVO NFE.INI ou NFCE.INI
        /// <summary>
        /// Scheduled run over every branch. Unlike the targeted overload, it does not return early
        /// when both directions are empty: it still opens the connection and refreshes the company
        /// list.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //------------------------------------------------------------
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                //------------------------------------------------------------
                /// <--- Estabelecendo a conexão com o Banco de Dados
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                clsDbaFactory varclsDataFactory = new clsDbaFactory();
                intDatabase varclsDatabase = await varclsDataFactory.funcGetClassAsync(this.varclsExtSyst);

                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                /// <--- Atualizando a Lista de Empresas Cadastradas
                varclsReturnFunc.AddRange(await this.funcGetCompaniesAsync(varclsDatabase));

                /// <--- Atualizando a Lista de Empresas para Processamento
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Receives null instead of a specific branch, unlike the targeted overload.
                List<FilialView> varFilialList = await this.funcGetFilialListAsync(null);

                /// <--- Obtem o os documentos de Entrada
                if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn))
                {
                    // A null document switches the item methods into date-window mode, where the
                    // per-branch pointers are read and saved.
                    varclsReturnFunc.AddRange(await this.funcGetInbOundTableAsync(varclsDatabase, varFilialList, null));
                }

                /// <--- Obtem o os documentos de Saida
                if (!clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                {
                    varclsReturnFunc.AddRange(await this.funcGetOutBoundTableAsync(varclsDatabase, varFilialList, null));
                }

                /// <--- Fechando a conexão com o Banco de Dados
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception varErro)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", $"-> Erro {varErro.Message} - {varErro.StackTrace}", "funcExecuteAsync");
                var varMsg = $"Erro na Integração via  {this._ConType} {varErro.Message}";
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, varErro));
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region "FILIAL"
        /// <summary>
        /// Função que atualiza a lista de empresas a partir da tabela de empresas do sistema externo
        /// </summary>
        /// <param name="pclsDatabase">Instância da classe para conexão com o banco de dados</param> 
        /// <returns>Retorna A lista de erros de profundidade 0 se não ouver erro</returns>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Counts the companies stored since the last checkpoint, to decide when to save
                // the pointer in the middle of a run.
                int varCounter = 0;
                var varDbaType = pclsDatabase.funcGetDbaType();
                // The pointer holds the id_cia of the last company stored. The query below starts
                // from it.
                string varPointerStr = await this.funcGetFilialPointerAsync();
                int varPointerNum = clsFunction.funcConvStrToInt(varPointerStr);

                /// <--- Obtendo as empresas cadastradas na plataforma
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", $"--> Procurando empresas cadastradas", "funcGetCompaniesAsync");

                /// <--- Preparando a string SQL para obter as empresas
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");
                // With TableSufixName "X_", this gives "X_emp_cia". The row class name is what
                // decides the table name.
                string varTableName = this.varclsExtSyst.TableSufixName + typeof(emp_cia).Name.ToLower();
                string varSql = "SELECT id_cia, cia_cgc, cia_descricao, cia_uf, cia_ativo ";
                // The filter is >=, so the company at the pointer is read again on every run. With
                // pointer "57" the query has WHERE id_cia >= 57 ORDER BY id_cia ASC, and row 57 is
                // found as an existing Filial and updated.
                varSql += " FROM " + varTableName + " WHERE id_cia >= " + varPointerNum.ToString();
                varSql += " ORDER BY id_cia ASC";
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Comando SQL de Busca : " + varSql, "funcGetCompaniesAsync");

                /// <--- Executando comando SQL
                IEnumerable<emp_cia> varEmpCiaList = await pclsDatabase.funcQueryAsync<emp_cia>(varSql);
                foreach (emp_cia varItem in varEmpCiaList)
                {
                    try
                    {
                        bool varEstado = false;

                        /// <--- Tratando as informações.
                        varItem.cia_cgc = clsFunction.funcClearSpecialCaracter(varItem.cia_cgc).Trim();
                        varItem.cia_descricao = clsFunction.funcGetValue(varItem.cia_descricao, "");
                        varItem.cia_uf = clsFunction.funcGetValue(varItem.cia_uf, "").Trim();

                        // Rows without a CNPJ or marked inactive are skipped before the counter.
                        // They never move the pointer themselves, but a later stored row with a
                        // higher id_cia moves it past them.
                        if (clsFunction.IsEmpty(varItem.cia_cgc))
                        {
                            continue;
                        }

                        if (varItem.cia_ativo == false)
                        {
                            continue;
                        }

                        /// <--- Atualizando o ponteiro.
                        if (varCounter >= 100)
                        {
                            if (!clsFunction.IsEmpty(varPointerStr))
                            {
                                await funcSetFilialPointerAsync(varPointerStr);
                                varCounter = 0;
                            }
                        }

                        varCounter++;

                        /// <--- Verificando se a empresa está liberada para o sistema.
                        if (clsFunction.IsEmpty(this.varclsExtSyst.ForAllCompanies))
                        {
                            ExtSystFilial varShopRel = await this._clsDataExtSystFilial.funcGetItemByKeyAsync(this.varclsExtSyst.ID, varItem.cia_cgc);
                            if (varShopRel == null)
                            {
                                continue;
                            }
                        }

                        /// <--- Verificando se o registro já existe.
                        FilialView varclsFilial = await this._clsDataFilial.funcGetItemByKeyAsync(varItem.cia_cgc, false);
                        if (varclsFilial == null)
                        {
                            /// <--- Criando nova Instancia de Filial.
                            varclsFilial = await this._clsDataFilial.funcNewFilialAsync(null);

                            /// <--- Obtendo a sigla do estado
                            Estado varEstadoCia = await this._clsDataEstado.funcGetItemBySiglaAsync(varItem.cia_uf);
                            if (varEstadoCia == null)
                            {
                                continue;
                            }

                            /// <--- Definindo o código do estado
                            varclsFilial.Estado = varEstadoCia.Code;
                            // The flag passed to funcSaveFilialExtByExtSystAsync is true only for
                            // a Filial created in this iteration.
                            varEstado = true;
                        }
                        else
                        {
                            varEstado = false;
                        }

                        /// <--- Atualizando atributos da filial.
                        varclsFilial.CNPJ = varItem.cia_cgc;
                        varclsFilial.Nome = varItem.cia_descricao;
                        // ExtIdent keeps id_cia as text. The inbound and outbound templates later
                        // put it unquoted into their SQL to filter each branch's rows.
                        varclsFilial.ExtIdent = varItem.id_cia.ToString();

                        /// <--- Salvando as alterações na table Filial
                        varclsFilial = await this.funcSaveFilialExtByExtSystAsync(varclsFilial, varEstado);

                        /// <--- Gravando o ponteiro na memoria
                        varPointerStr = varItem.id_cia.ToString();

                    }
                    catch (Exception varErro)
                    {
                        // The failing row is serialized into the message, so the log shows which
                        // company caused the error.
                        var varMsg = $"Erro {varErro.Message} on Object {JsonConvert.SerializeObject(varItem)}";
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, varErro));
                    }

                    /// <--- Validando ocorrência de erro na liberacao do código
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // Saves the id of the last stored company. If no row was stored, the original
                // pointer string is written back unchanged.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception varErro)
            {
                // Catches failures outside the per-row handling, such as the pointer read or the
                // company query itself.
                varclsReturnFunc.AddException(varErro);
            }

            /// <--- Obtendo as mensagens de erro
            if (varclsReturnFunc.HasError)
            {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Erro " + varMsg, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        #region "INBOUND TABLE"
        /// <summary>
        /// Função que tarnsfere as notas fiscais da tabela de movimento para a EDC
        /// </summary>
        /// <param name="pclsDatabase">Instância da classe para conexão com o banco de dados</param> 
        /// <param name="pFilialList">Lista de filiais a serem processadas</param>
        /// <returns>Retorna A lista de erros de profundidade 0 se não ouver erro</returns>
        private async Task<clsReturn> funcGetInbOundTableAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            // Processes the branches one after another. An error in one branch is appended but
            // does not stop the following branches.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    // The same document, possibly null, goes to every branch. In targeted mode
                    // each branch is searched for that one key.
                    varclsReturnFunc.AddRange(await this.funcGetInbOundTableItemAsync(pclsDatabase, varFilial, pclsDoc));
                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }

            /// <--- Obtendo as mensagens de erro
            if (varclsReturnFunc.HasError)
            {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Erro " + varMsg, "funcGetInbOundTableAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Função que tarnsfere o XML no INBOX da EDC
        /// </summary>
        /// <param name="pclsDatabase">Instância da classe para conexão com o banco de dados</param> 
        /// <param name="pclsFilial">Instância da classe da FilialView </param> 
        /// <returns>Retorna A lista de erros de profundidade 0 se não ouver erro</returns>
        private async Task<clsReturn> funcGetInbOundTableItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                /// <--- Obtendo o tipo da base de dados, esta informação será usada como parametro na geração do template da consulta SQL.
                string varDbaType = pclsDatabase.funcGetDbaType();

                /// <--- Obtendo o último ponteiro
                string varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-BR_BOLETIM");

                /// <--- Obtendo os documentos da Ecosis na tabela de movimento.
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", $"--> Procurando de documentos de entrada", "funcGetInbOundTableItemAsync");

                /// <--- Template da consulta SQL
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Definindo o template da Consulta SQL", "funcGetInbOundTableItemAsync");

                /// <---Obtendo a data inicial
                DateTime varStartDate = DateTime.Now.AddDays(-90.0d);
                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varStartDate = clsFunction.funcGetDate(varPointerStr);
                }

                /// <--- Preparando o template
                var varSqlTemplate = " id_cia = " + pclsFilial.ExtIdent + " ";

                /// <--- Validando se existe documento na propriedade
                if (pclsDoc != null)
                {
                    // In targeted mode the key alone filters the rows and no date window applies,
                    // so a document older than the window can still be fetched. Single quotes are
                    // doubled and a null key becomes an empty literal.
                    varSqlTemplate += " AND br_chv_nfe = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {
                    // Oracle compares to_char text. This works because "yyyy-MM-dd" sorts in the
                    // same order as the dates. SQL Server casts the literal to Date, and any other
                    // database compares against the plain literal.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(br_data_digitacao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varStartDate);
                    }
                    else if ((clsFunction.IsEqual(varDbaType, "SQLSERVER")) || (clsFunction.IsEqual(varDbaType, "SQLSRVLOC")))
                    {
                        varSqlTemplate += string.Format(" AND br_data_digitacao >= cast('{0:yyyy-MM-dd}' as Date)", varStartDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND br_data_digitacao >= '{0:yyyy-MM-dd}'", varStartDate);
                    }

                    // Appends a clause built for this database type on br_chv_nfe. It is added
                    // only in date-window mode.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "br_chv_nfe");
                }

                /// <--- Adicionando a ordem
                var varSqlOrder = " br_data_digitacao ASC";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Data base inicial : " + varPointerStr, "funcGetInbOundTableItemAsync");
                string varTableName = this.varclsExtSyst.TableSufixName + typeof(br_boletim).Name.ToLower();

                bool varExitLoop = false;
                // Offset paging. Each query asks for 1000 rows starting at varStartPosit, which
                // then grows by the rows returned. 2300 matching rows give offsets 0, 1000 and
                // 2000, and the empty page at 2300 ends the loop.
                int varStartPosit = 0;

                /// <--- Loop de processamento
                while (varExitLoop == false)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Comando SQL Template : " + varSqlTemplate, "funcGetInbOundTableItemAsync");

                    /// <--- Obtendo o comando com paginacao
                    string varSql = pclsDatabase.funcGetSqlPage<br_boletim>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName);
                    // Replaces the " * " in the generated paging statement with the five columns
                    // that br_boletim maps, so no other columns are read. If the generated text
                    // has no " * ", the statement stays as it is.
                    varSql = varSql.Replace(" * ", " id_cia, br_chv_nfe, br_data_contabil, br_data_digitacao, br_usuario ");

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Comando SQL de Busca : " + varSql, "funcGetInbOundTableItemAsync");

                    /// <--- Obtendo os Documentos
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Get Documents from Database", "funcGetInbOundTableItemAsync");
                    // For SQL Server the whole statement is uppercased, literals included, before
                    // it runs.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSql = varSql.ToUpper();
                    }

                    IEnumerable<br_boletim> varDocList = await pclsDatabase.funcQueryAsync<br_boletim>(varSql);
                    // A null result and an empty page both end paging for this branch.
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varDocList.Count<br_boletim>() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Process Document List", "funcGetInbOundTableItemAsync");
                    clsReturn varReturn = await this.funcGetInBoundTableListItemAsync(varDocList, pclsFilial, pclsDoc);
                    // An error stops paging for this branch without moving the offset. The
                    // enclosing branch loop still goes on to the next branch.
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count<br_boletim>();
                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }

            /// <--- Obtendo as mensagens de erro
            if (varclsReturnFunc.HasError)
            {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Erro " + varMsg, "funcGetInbOundTableItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Função que tarnsfere o XML no INBOX da EDC
        /// </summary>
        /// <param name="pDocList">Lista de documentos obtidos da tabela de movimento</param> 
        /// <param name="pclsFilial">Instância da classe da FilialView </param> 
        /// <returns>Retorna A lista de erros de profundidade 0 se não ouver erro</returns>
        private async Task<clsReturn> funcGetInBoundTableListItemAsync(IEnumerable<br_boletim> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Counts the rows handled since the last checkpoint, to decide when to save the
                // pointer during a page.
                int varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (br_boletim varItem in pDocList)
                {
                    try
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Check Record Pointer Pointer", "funcGetInBoundTableListItemAsync");
                        // Every 100 rows the pointer is saved, and only in date-window mode.
                        // Because varPointerStr is updated after this check, the 101st row saves
                        // the date of the 100th.
                        if (varCounter >= 100)
                        {
                            if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                            {
                                await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-BR_BOLETIM", varPointerStr);
                                varCounter = 0;
                            }
                        }

                        varCounter++;

                        /// <--- Gravando a informacao de ponteiro
                        varPointerStr = varItem.br_data_digitacao.ToString(@"yyyy-MM-dd");

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Process DocKey " + varItem.br_chv_nfe, "funcGetInBoundTableListItemAsync");
                        if (clsFunction.IsEmpty(varItem.br_chv_nfe))
                        {
                            continue;
                        }

                        // Keys shorter than 44 characters are skipped without an error.
                        if (varItem.br_chv_nfe.Length < 44)
                        {
                            continue;
                        }

                        // The accounting date becomes DtEntFisc and the entry date becomes
                        // DtRegFisc, both in "yyyy.MM.dd" form, unlike the dashed form of the
                        // pointer. No document number is known here, so it stays empty.
                        var varClsExtDoc = new ExtDocModel()
                        {
                            /// <--- Lendo os dados do Documento
                            Chave = varItem.br_chv_nfe,
                            DtEntFisc = varItem.br_data_contabil.ToString(@"yyyy.MM.dd"),
                            DtRegFisc = varItem.br_data_digitacao.ToString(@"yyyy.MM.dd"),
                            UsRegFisc = varItem.br_usuario,
                            DcNumFisc = string.Empty
                        };

                        /// <--- Processa o documento. Esta rotina Faz a leitura do XML e Trafega para o local certo 
                        clsReturn varReturn = await this.funcProcessDocAsync(pclsFilial, varClsExtDoc, pclsDoc);
                        if (varReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturn);
                        }
                    }
                    catch (Exception varErro)
                    {
                        // Catches a failure of one row, such as an exception in the processor, and
                        // records it with the row serialized.
                        var varMsg = $"Erro {varErro.Message} on Object {JsonConvert.SerializeObject(varItem)}";
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, varErro));
                    }

                    /// <--- Validando ocorrência de erro na liberacao do código
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                /// <--- Atualizando o ponteiro.
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                {
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-BR_BOLETIM", varPointerStr);
                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }

            /// <--- Obtendo as mensagens de erro
            if (varclsReturnFunc.HasError)
            {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Erro " + varMsg, "funcGetInBoundTableListItemAsync");
            }

            return varclsReturnFunc;
        }
        #endregion "INBOUND TABLE"

        #region "OUTBOUND TABLE"
        /// <summary>
        /// Função que tarnsfere as notas fiscais da tabela de movimento para a EDC
        /// </summary>
        /// <param name="pclsDatabase">Instância da classe para conexão com o banco de dados</param> 
        /// <returns>Retorna A lista de erros de profundidade 0 se não ouver erro</returns>
        private async Task<clsReturn> funcGetOutBoundTableAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            // Runs the outbound transfer for each branch in turn. Errors from one branch are
            // collected and the loop moves on.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varFilial in pFilialList)
                {
                    varclsReturnFunc.AddRange(await this.funcGetOutBoundTableItemAsync(pclsDatabase, varFilial, pclsDoc));
                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }

            /// <--- Obtendo as mensagens de erro
            if (varclsReturnFunc.HasError)
            {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Erro " + varMsg, "funcGetOutBoundTableAsync");
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Função que tarnsfere os arquivos na tabela de movimento para o OUTBOX da EDC
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableItemAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                /// <--- Obtendo o tipo da base de dados, esta informação será usada como parametro na geração do template da consulta SQL.
                string varDbaType = pclsDatabase.funcGetDbaType();

                /// <--- Obtendo o último ponteiro
                string varPointerStr = await this.funcGetDFePointerAsync(pclsFilial.CNPJ + "-FAT_NF_E");

                /// <--- Obtendo os documentos da Ecosis na tabela de movimento.
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", $"--> Procurando de documentos de saida", "funcGetOutBoundTableItemAsync");

                /// <--- Template da consulta SQL
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Definindo o template da Consulta SQL", "funcGetOutBoundTableItemAsync");

                /// <---Obtendo a data inicial
                DateTime varStartDate = DateTime.Now;
                if (!clsFunction.IsEmpty(varPointerStr))
                {
                    varStartDate = clsFunction.funcGetDate(varPointerStr);
                }


                /// <--- Preparando o template
                var varSqlTemplate = " nf_id_cia = " + pclsFilial.ExtIdent + " ";

                /// <--- Validando se existe documento na propriedade
                if (pclsDoc != null)
                {
                    // In targeted mode only the access key filters the rows, with quotes doubled
                    // and null treated as empty.
                    varSqlTemplate += " AND nfe_chave = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {
                    // Same three date syntaxes as the inbound side, applied here to the
                    // authorization date nfe_data_aut.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(nfe_data_aut, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varStartDate);
                    }
                    else if ((clsFunction.IsEqual(varDbaType, "SQLSERVER")) || (clsFunction.IsEqual(varDbaType, "SQLSRVLOC")))
                    {
                        varSqlTemplate += string.Format(" AND nfe_data_aut >= cast('{0:yyyy-MM-dd}' as Date)", varStartDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND nfe_data_aut >= '{0:yyyy-MM-dd}'", varStartDate);
                    }

                    // The database-specific clause on nfe_chave is added only in date-window mode.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "nfe_chave");
                }

                /// <--- Adicionando a ordem
                var varSqlOrder = " nfe_data_aut ASC ";

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Data base inicial : " + varPointerStr, "funcGetOutBoundTableItemAsync");
                string varTableName = this.varclsExtSyst.TableSufixName + typeof(fat_nf_e).Name.ToLower();

                bool varExitLoop = false;
                // Offset of the next 1000-row page. It grows by the number of rows each page
                // returns.
                int varStartPosit = 0;

                /// <--- Loop de processamento
                while (varExitLoop == false)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Comando SQL Template : " + varSqlTemplate, "funcGetOutBoundTableItemAsync");

                    /// <--- Obtendo o comando com paginacao
                    string varSql = pclsDatabase.funcGetSqlPage<fat_nf_e>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName);
                    // The explicit columns include nf_numero and nf_serie, which the detail lookup
                    // needs for each row.
                    varSql = varSql.Replace(" * ", " nf_numero, nf_serie, nf_id_cia, nfe_chave, nfe_data_aut ");
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Comando SQL de Busca : " + varSql, "funcGetOutBoundTableItemAsync");

                    /// <--- Obtendo os Documentos
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Get Documents from Database", "funcGetOutBoundTableItemAsync");
                    // SQL Server statements are fully uppercased before they run, as on the
                    // inbound side.
                    if  (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSql = varSql.ToUpper();
                    }

                    IEnumerable<fat_nf_e> varDocList = await pclsDatabase.funcQueryAsync<fat_nf_e>(varSql);
                    // No result or an empty page ends paging for this branch.
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varDocList.Count<fat_nf_e>() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Process Document List", "funcGetOutBoundTableItemAsync");
                    // The open connection is passed down because each row triggers one more query
                    // for its detail record.
                    clsReturn varReturn = await this.funcGetOutBoundTableListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    // An error in the page stops paging this branch, and the error is kept for the
                    // caller.
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count<fat_nf_e>();
                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }

            /// <--- Obtendo as mensagens de erro
            if (varclsReturnFunc.HasError)
            {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Erro " + varMsg, "funcGetOutBoundTableItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Função que obtem os detalhes da busca para o tablemove
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundTableListItemAsync(intDatabase pclsDatabase, IEnumerable<fat_nf_e> pDocList, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Counts the rows since the last mid-page pointer save.
                int varCounter = 0;
                string varPointerStr = string.Empty;
                


                foreach (fat_nf_e varItem in pDocList)
                {
                    try
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Check Record Pointer Pointer", "funcGetOutBoundTableListItemAsync");
                        // Checkpoint every 100 rows in date-window mode. It saves the date of the
                        // previous row, because the pointer is updated right after this check.
                        if (varCounter >= 100)
                        {
                            if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                            {
                                await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-FAT_NF_E", varPointerStr);
                                varCounter = 0;
                            }
                        }

                        varCounter++;

                        /// <--- Gravando a informacao de ponteiro
                        varPointerStr = varItem.nfe_data_aut.ToString(@"yyyy-MM-dd");

                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Process DocKey " + varItem.nfe_chave, "funcGetOutBoundTableListItemAsync");
                        if (clsFunction.IsEmpty(varItem.nfe_chave))
                        {
                            continue;
                        }

                        // Keys shorter than 44 characters are skipped, as on the inbound side.
                        if (varItem.nfe_chave.Length < 44)
                        {
                            continue;
                        }

                        // Both fiscal dates come from the authorization date, because the outbound
                        // row carries no separate entry date.
                        var varclsExtModel = new ExtDocModel()
                        {
                            /// <--- Lendo os dados do Documento
                            Chave = varItem.nfe_chave,
                            DcNumFisc = string.Empty,
                            DtEntFisc = varItem.nfe_data_aut.ToString(@"yyyy.MM.dd"),
                            DtRegFisc = varItem.nfe_data_aut.ToString(@"yyyy.MM.dd")
                        };

                        /// <--- Obtendo o nome do Usuário
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Get DFe Data Detail at table [fat_nota_fiscal]", "funcGetOutBoundTableListItemAsync");
                        // A missing detail row is only traced at Info level and the document is
                        // skipped. It does not count as an error.
                        fat_nota_fiscal varNfOut = await this.funcGetDFeOutDetailAsync(pclsDatabase, varItem);
                        if (varNfOut == null)
                        {
                            string varMsg2 = "--> Data not found in table [fat_nota_fiscal]";
                            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", varMsg2, "funcGetOutBoundTableListItemAsync");
                            continue;
                        }

                        /// <--- Atualizando as informações no documento
                        varclsExtModel.UsRegFisc = clsFunction.funcGetValue(varNfOut.nf_usuario, "");

                        /// <--- Processa o documento. Esta rotina Faz a leitura do XML e Trafega para o local certo 
                        clsReturn varReturn = await this.funcProcessDocAsync(pclsFilial, varclsExtModel, pclsDoc);
                        if (varReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturn);
                        }
                    }
                    catch (Exception varErro)
                    {
                        // A row failure, including an exception from the detail query, is recorded
                        // with the row serialized.
                        var varMsg = $"Erro {varErro.Message} on Object {JsonConvert.SerializeObject(varItem)}";
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, varErro));
                    }

                    /// <--- Validando ocorrência de erro na liberacao do código
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                /// <--- Atualizando o ponteiro.
                if ((!clsFunction.IsEmpty(varPointerStr)) && (pclsDoc == null))
                {
                    await this.funcSetDFePointerAsync(pclsFilial.CNPJ + "-FAT_NF_E", varPointerStr);
                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }

            /// <--- Obtendo as mensagens de erro
            if (varclsReturnFunc.HasError)
            {
                var varMsg = varclsReturnFunc.funcGetAllMessageResult(true);
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsExtSyst, $"Conexão via {this._ConType}", "-> Erro " + varMsg, "funcGetOutBoundTableListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Função para buscar o nome do usuario
        /// </summary>
        private async Task<fat_nota_fiscal> funcGetDFeOutDetailAsync(intDatabase pclsDatabase, fat_nf_e pDFeHeader)
        {
            // Stays null unless the query returns a list, so callers must handle a missing detail
            // row.
            fat_nota_fiscal varclsReturnFunc = null;

            /// <--- Template da consulta SQL
            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Definindo o template da Consulta SQL", "funcGetDFeOutDetailAsync");

            string varTableName = this.varclsExtSyst.TableSufixName + typeof(fat_nota_fiscal).Name.ToLower();
            string varSql = " SELECT nf_numero, nf_serie, id_cia, nf_usuario ";
            // Matches the detail row on company, number and series. The series is quoted with
            // quotes doubled, and a null series becomes ''.
            varSql += " FROM " + varTableName + " WHERE ";
            varSql += string.Format(" id_cia = {0} AND ", pDFeHeader.nf_id_cia);
            varSql += string.Format(" nf_numero = {0} AND ", pDFeHeader.nf_numero);
            varSql += " nf_serie = '" + (pDFeHeader.nf_serie ?? string.Empty).Replace("'", "''") + "' ";

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Comando SQL de Busca : " + varSql, "funcGetDFeOutDetailAsync");

            /// <--- Obtendo os Documentos
            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsExtSyst, $"Conexão via {this._ConType}", "--> Get Documents from Database", "funcGetDFeOutDetailAsync");
            // No try block here, so a failing query throws to the caller's per-row handler, which
            // records it as an error.
            IEnumerable<fat_nota_fiscal> varDocList = await pclsDatabase.funcQueryAsync<fat_nota_fiscal>(varSql);
            if (varDocList == null)
            {
                /// <--- Retornando o nulo
                return varclsReturnFunc;
            }

            // When several rows match, only the first is used. An empty list also gives null.
            fat_nota_fiscal varDfeDetail = varDocList.FirstOrDefault<fat_nota_fiscal>();
            varclsReturnFunc = varDfeDetail;

            return varclsReturnFunc;
        }
        #endregion "OUTBOUND TABLE"
        #endregion "FILIAL"

        #region "CLASSES"
        /// <summary>
        /// Row mapping for the company query. The property names match the selected columns, and
        /// the lowercase class name, after TableSufixName, gives the table name.
        /// </summary>
        private class emp_cia
        {
            public int id_cia { get; set; }
            public string cia_cgc { get; set; }
            public string cia_descricao { get; set; }
            public string cia_uf { get; set; }
            public bool cia_ativo { get; set; }
        }

        /// <summary>
        /// Inbound row. br_data_digitacao drives the date window, the order and the pointer, and
        /// br_data_contabil only fills DtEntFisc.
        /// </summary>
        private class br_boletim
        {
            public int id_cia { get; set; }
            public string br_chv_nfe { get; set; }
            public DateTime br_data_contabil { get; set; }
            public DateTime br_data_digitacao { get; set; }
            public string br_usuario { get; set; }
        }

        /// <summary>
        /// Outbound header row. nf_id_cia, nf_numero and nf_serie are the values used to find its
        /// detail row.
        /// </summary>
        private class fat_nf_e
        {
            public long nf_numero { get; set; }
            public string nf_serie { get; set; }
            public int nf_id_cia { get; set; }
            public string nfe_chave { get; set; }
            public DateTime nfe_data_aut { get; set; }
        }

        /// <summary>
        /// Outbound Table
        /// </summary>
        private class fat_nota_fiscal
        {
            /// <summary>
            /// Detail row, read only to get nf_usuario for the outbound document model.
            /// </summary>
            public long nf_numero { get; set; }
            public string nf_serie { get; set; }
            public int id_cia { get; set; }
            public string nf_usuario { get; set; }
        }
        #endregion
    }
}
