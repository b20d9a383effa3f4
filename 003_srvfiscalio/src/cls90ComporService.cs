/*
 * Copies fiscal document data from an external database into the local branch and document
 * records, either in bulk or for a given list of documents. The bulk run first opens the database.
 * It then syncs companies from empresa_financeiro into local branches, resuming from a stored id
 * pointer. Next it walks, for each branch, inbound electronic documents, inbound service invoices
 * (model '97') and outbound authorized documents. Each table is read in pages of 1000 rows ordered
 * by dataregistrofiscal, and progress is stored as a per-branch date pointer keyed by CNPJ plus
 * "-ENTRADAS", "-NFSe-ENTRADAS" or "-SAIDAS". Targeted runs reuse the same query methods with a
 * Document that narrows the filter and suppresses every pointer write. Errors collect in clsReturn
 * objects, and the first failing row stops its page and table.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using srv.fiscal.io.Connect;

namespace srv.fiscal.io
{
    public class cls90ComporService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "PELROLIA : ERP 90 Compor";
        public const string CONNECTION_ID = "ERP-90-COMPOR";

        #region -> Construtores
        /// <summary>
        /// Keeps the external system settings and tracer for every later call; _ConType joins
        /// SysType and DbaType and prefixes each trace line, so changing either setting changes the
        /// log text.
        /// </summary>
        public cls90ComporService(data.fiscal.io.ExtSyst pclsExtSyst, clsTraceService pclsTracer) : base()
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }
        #endregion

        #region -> Implementação dos metodos da intCommand8

        public bool funcHasInOutSync()
        {
            return true;
        }

        /// <summary>
        /// Both flags are constant; every table name this class builds is prefixed with
        /// varclsExtSyst.TableSufixName, and the class reads inbound and outbound data in the same
        /// run.
        /// </summary>
        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Targeted run: for each Document it reruns the inbound and outbound queries narrowed to
        /// that document, and no date pointer is read for filtering or written back. Results of all
        /// documents are merged into one clsReturn.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            var varclsReturnFunc = new clsReturn();
            var varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                // With neither direction configured there is nothing to query, so it returns an
                // empty result before opening any connection.
                if (clsFunction.IsEmpty(this.varclsExtSyst.DFeDocIn) && clsFunction.IsEmpty(this.varclsExtSyst.DFeDocOut))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                var varDBRegr = new clsDbaFactory();
                // The factory picks the database class from varclsExtSyst; the result of opening
                // it replaces the return object, so an open error is returned at once and no query
                // or close is attempted.
                var varclsDatabase = await varDBRegr.funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType,
                    "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                var varFilialList= new List<FilialView>();
                // The branch and its list are reloaded only when a Document names a CNPJ different
                // from the last loaded branch, so consecutive documents of one branch share one
                // lookup.
                foreach (var varclsDoc in pDocList)
                {
                    // A null from the previous branch lookup is replaced by a blank view, so the
                    // CNPJ comparison below has an object to read and the lookup runs again.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }

                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Each Document is checked in both directions when both are configured; a
                    // document found in neither table adds nothing to the result.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                    }
                }

                // The close result is appended to what the queries returned; this line runs only
                // when no exception reached the outer catch.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception pErro)
            {
                // Any exception escaping the loop becomes a single code 9999 error message added
                // to whatever results were already collected, and the finally block still writes
                // the end trace.
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + pErro.Message + " - " + pErro.StackTrace, "funcExecuteAsync");
                string varMsg = "Erro na Integração via  " + this._ConType + " " + pErro.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E","9999",varMsg, pErro));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Bulk run: open the database, sync companies, build the branch list, then process every
        /// branch inbound and outbound from its stored date pointers.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType, "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType, "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                var varDBRegr = new clsDbaFactory();
                var varclsDatabase = await varDBRegr.funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Company sync runs before the branch list is built; its errors are added to the
                // result but do not stop the document passes that follow.
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType,
                    "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // null is passed where the targeted run passes the branch of the current Document.
                var varFilialList = await funcGetFilialListAsync(null);

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    // A null Document makes each query method filter by the stored date pointer
                    // and write the pointer back as rows are processed.
                    varclsReturnFunc.AddRange(await funcGetInBoundAsync(varclsDatabase, varFilialList, null));
                }
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    varclsReturnFunc.AddRange(await funcGetOutBoundAsync(varclsDatabase, varFilialList, null));
                }

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception pErro)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + this._ConType, "-> Erro " + pErro.Message + " - " + pErro.StackTrace, "funcExecuteAsync");
                string varMsg = "Erro na Integração via  " + this._ConType + " " + pErro.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E","9999",varMsg, pErro));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType, "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Metodo para ler a tabela de cadastro de empresas e, com base nos ponteiros, registrar na tabela de empresas do registrador
        /// </summary>
        /// <param name="pclsDatabase"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            // Rows are read by ascending id starting at the stored pointer, and only rows that
            // pass every check and are saved move the pointer forward.
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                pclsDatabase.funcGetDbaType();

                // The pointer is kept as text and converted to int for the filter; since the
                // filter is id >= pointer, the last saved company is read again on each run and
                // simply saved once more.
                string varPointerStr = await funcGetFilialPointerAsync();
                int varPointerInt = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");

                // The table name is the class name lowercased with the system prefix in front, so
                // renaming empresa_financeiro changes the table this query reads.
                var varClassName = varclsExtSyst.TableSufixName + nameof(empresa_financeiro).ToLower();
                var varSqlStm = $"SELECT * FROM {varClassName} ";
                varSqlStm += $"WHERE id >= {varPointerInt}";
                varSqlStm += $" ORDER BY id ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                   "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStm, "funcGetCompaniesAsync");

                var varList = await pclsDatabase.funcQueryAsync<empresa_financeiro>(varSqlStm);
                foreach (var varItem in varList)
                {
                    try
                    {
                        // A company with no empresa row has no state to assign and is skipped
                        // before it counts toward the checkpoint.
                        var varUFInfo = await funcGetUFCompanyAsync(pclsDatabase, varItem.id);
                        if (varUFInfo == null)
                        {
                            continue;
                        }

                        bool varIsNewFilial= false;

                        // The CNPJ is cleaned before the empty check and then serves as the key
                        // for the branch and enablement lookups below.
                        varItem.cnpj = clsFunction.funcClearSpecialCaracter(varItem.cnpj).Trim();
                        varItem.razaosocial = clsFunction.funcGetValue(varItem.razaosocial, "");
                        varUFInfo.uf_demp = clsFunction.funcGetValue(varUFInfo.uf_demp, "").Trim();

                        if (clsFunction.IsEmpty(varItem.cnpj))
                        {
                            continue;
                        }

                        // Checkpoint every 100 counted rows: counter values 1 through 100 cover
                        // rows 1 to 100, and at row 101 the pointer of the last saved row is
                        // written and the counter restarts at 1. Rows skipped after this point
                        // still count.
                        if (varCounter >= 100)
                        {
                            if (!clsFunction.IsEmpty(varPointerStr))
                            {
                                await funcSetFilialPointerAsync(varPointerStr);
                                varCounter = 0;
                            }
                        }
                        varCounter += 1;

                        // An empty ForAllCompanies setting restricts sync to companies that have
                        // an enablement record for this system and CNPJ.
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            var varclsExtSystFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varItem.cnpj);
                            if (varclsExtSystFilial == null)
                            {
                                // Caso a Filial não esteja marcada para baixar os XML's não faz nada!
                                continue;
                            }
                        }

                        // A new branch needs a state code; when the UF sigla is unknown the row is
                        // skipped and the newly created branch object is never saved. Existing
                        // branches keep their stored Estado.
                        var varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.cnpj, false);
                        if (varclsFilial == null)
                        {
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);

                            var varUF = await _clsDataEstado.funcGetItemBySiglaAsync(varUFInfo.uf_demp);
                            if (varUF == null)
                            {
                                continue;
                            }

                            varclsFilial.Estado = varUF.Code;
                            varIsNewFilial = true;
                        }
                        else
                        {
                            varIsNewFilial = false;
                        }

                        // ExtIdent stores the external id; every document query later filters
                        // empresa_id by this value, so it must match the id column of
                        // empresa_financeiro.
                        varclsFilial.CNPJ = varItem.cnpj;
                        varclsFilial.Nome = varItem.razaosocial;
                        varclsFilial.ExtIdent = varItem.id.ToString();

                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varIsNewFilial);
                        // The pointer moves only after a successful save, so rows skipped above
                        // never advance it.
                        varPointerStr = varItem.id.ToString();

                    }
                    catch (Exception pErro)
                    {
                        string varMsg = "Erro " + pErro.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E","9999",varMsg, pErro));
                    }

                    // The first row error ends the sync here, which skips the final pointer write;
                    // only checkpoints already written persist.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // After the last row, the id of the last saved company is stored so the next run
                // starts from it.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            // Runs, for each branch in turn, the electronic-document table and then the
            // service-invoice table. An error in one branch is collected, and the loop still moves
            // on to the remaining branches.
            var varclsReturnFunc = new clsReturn();

            try
            {                
                foreach (var varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(pclsDatabase, varclsItem, pclsDoc));
                    varclsReturnFunc.AddRange(await funcGetNFSeTableInAsync(pclsDatabase, varclsItem, pclsDoc));
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcGetNFSeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();
                // The service-invoice pointer is kept under its own key, separate from the
                // "-ENTRADAS" key used for electronic documents of the same branch.
                var varHistoryIndexKey = pclsFilial.CNPJ + "-NFSe-ENTRADAS";
                string varDhBasePointerStr = await funcGetDFePointerAsync(varHistoryIndexKey);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> Procurando NFSe de entrada", "funcGetNFSeTableInAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                  "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL", "funcGetNFSeTableInAsync");

                // With no stored pointer the search starts 90 days before now; a stored pointer in
                // yyyy-MM-dd form replaces it.
                var varDhBase = DateTime.Now.AddDays(-90);

                if (!clsFunction.IsEmpty(varDhBasePointerStr))
                {
                    varDhBase = clsFunction.funcGetDate(varDhBasePointerStr);
                }

                // Every query is limited to the branch's external id saved by the company sync.
                string varSqlTemplate = " empresa_id = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // Targeted mode matches number, value and issuer exactly and drops the date
                    // filter. The value's decimal comma becomes a dot, for example "150,75"
                    // becomes "150.75", and each value has its quotes doubled.
                    varSqlTemplate += " AND Numero = '" + funcSqlEscape(pclsDoc.Num) + "' AND Valor = '" + funcSqlEscape(pclsDoc.Valor.Replace(',', '.')) + "' AND CGCEmitente = '" + funcSqlEscape(pclsDoc.EmitID) + "' ";
                }
                else
                {
                    // The date filter differs by dialect. Oracle compares to_char text, which
                    // orders correctly because yyyy-MM-dd text sorts in date order. SQL Server
                    // casts the literal to Date, and other types compare against the plain
                    // literal. The >= means the pointer day itself is read again.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dataregistrofiscal , 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDhBase);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") ||
                                clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dataregistrofiscal  >= cast('{0:yyyy-MM-dd}' as Date)", varDhBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dataregistrofiscal  >= '{0:yyyy-MM-dd}'", varDhBase);
                    }

                    // Rows without a number are excluded in incremental mode only; the row loop
                    // checks the number again for targeted results.
                    varSqlTemplate += " AND Numero IS NOT NULL ";
                }
                // Serviço
                varSqlTemplate += " AND ModeloDocumentoFiscal = '97'";

                var varSqlOrder = " dataregistrofiscal  ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                 "Conexão via " + this._ConType, "--> Data base inicial : " + varDhBasePointerStr, "funcGetNFSeTableInAsync");

                // Pages of 1000 rows are fetched from offset 0 in dataregistrofiscal order until a
                // page comes back null or empty.
                bool varExitLoop = false;
                int varStartPosit = 0;
                string varTableName = varclsExtSyst.TableSufixName + nameof(documento);

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetNFSeTableInAsync");

                    string varSqlStm = pclsDatabase.funcGetSqlPage<documento>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStm, "funcGetNFSeTableInAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Get Documents from Database", "funcGetNFSeTableInAsync");
                    // For SQLSERVER the whole statement, including its quoted values, is
                    // uppercased before it runs; SQLSRVLOC statements are left as built.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlStm = varSqlStm.ToUpper();
                    }
                    var varDocList = await pclsDatabase.funcQueryAsync<documento>(varSqlStm);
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

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Process Document List", "funcGetNFSeTableInAsync");
                    // When a page reports an error, the error is kept and paging stops, so later
                    // pages of this branch are not read in this run.
                    var varReturn = await funcGetNFSeInBoundListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    // The offset grows by the rows actually returned: after full pages it goes 0,
                    // 1000, 2000, and a short last page is followed by an empty one that ends the
                    // loop.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetNFSeTableInAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each service-invoice row into an ExtDocModel identified by number, issuer and
        /// value rather than by an access key. While it does so, it checkpoints the
        /// "-NFSe-ENTRADAS" date pointer in incremental mode.
        /// </summary>
        private async Task<clsReturn> funcGetNFSeInBoundListItemAsync(intDatabase pclsDatabase, IEnumerable<documento> pDocList,
           FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                            "Conexão via " + this._ConType, "--> Buscando os ponteiros gravados de NFSe", "funcGetNFSeInBoundListItemAsync");
                        // The checkpoint is written before handling the 101st, 201st and later
                        // rows and holds the date of the row before, so a restart at that date
                        // rereads at most that day.
                        if (varCounter >= 100)
                        {
                            if (!clsFunction.IsEmpty(varPointerStr) &&
                                pclsDoc == null)
                            {
                                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-NFSe-ENTRADAS", varPointerStr);
                                varCounter = 0;
                            }
                        }
                        varCounter += 1;
                        // The pointer date is taken before the skip checks, so rows without a
                        // number still move it forward.
                        varPointerStr = varItem.dataregistrofiscal.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + this._ConType,
                            "--> Processsando documento: " + varItem.Numero + ", Serie: '97', CGCEmitente: " + varItem.CGCEmitente + " , Valor: " + varItem.Valor,
                            "funcGetNFSeInBoundListItemAsync");
                        if (clsFunction.IsEmpty(varItem.Numero))
                        {
                            // Não existe o numero
                            continue;
                        }

                        // idusuario is text and must convert to an int; otherwise the exception is
                        // recorded for this row and ends the page. If the user row is missing the
                        // result is null and the document is booked with no user.
                        var varUserData = await funcGetUserNameAsync(pclsDatabase, Convert.ToInt32(varItem.idusuario));
                        // Dates go to the model as yyyy.MM.dd while the pointer uses yyyy-MM-dd;
                        // the model has no Chave, and the last argument of the number-based
                        // processor is passed as null.
                        var varclsExtDoc = new ExtDocModel
                        {
                            DtEntFisc = varItem.datainclusao.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dataregistrofiscal.ToString("yyyy.MM.dd"),
                            UsRegFisc = varUserData?.login,
                            DcNumFisc = varItem.Numero,
                            CnpjEmit = varItem.CGCEmitente,
                            Valor = varItem.Valor,
                        };

                        var varReturnIn = await funcProcessDocNumAsync(pclsFilial, varclsExtDoc, pclsDoc, null);
                        if (varReturnIn.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturnIn);
                        }
                    }
                    catch (Exception pErro)
                    {
                        string varMsg = "Erro " + pErro.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E","9999",varMsg, pErro));
                    }

                    // Any error from processing or from the row's own exception returns at once,
                    // leaving the remaining rows of the page and the end-of-page pointer write for
                    // a later run.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                // The last row's date is stored after a complete page, but only in incremental
                // mode; targeted lookups never move the pointer.
                if (!clsFunction.IsEmpty(varPointerStr) && 
                    pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-NFSe-ENTRADAS", varPointerStr);
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetNFSeInBoundListItemAsync");
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Inbound electronic documents keyed by access key; it mirrors the service-invoice reader
        /// except for the pointer key, the key filter and the row handler.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();
                var varHistoryIndexKey = pclsFilial.CNPJ + "-ENTRADAS";
                string varDhBasePointerStr = await funcGetDFePointerAsync(varHistoryIndexKey);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                   "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");

                var varDhBase = DateTime.Now.AddDays(-90);

                if (!clsFunction.IsEmpty(varDhBasePointerStr))
                {
                    varDhBase = clsFunction.funcGetDate(varDhBasePointerStr);
                }

                string varSqlTemplate = " empresa_id = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // Targeted mode looks up only the Document's access key and skips the date
                    // filter and non-empty condition.
                    varSqlTemplate += " AND ChaveNotaEletronica = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dataregistrofiscal , 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDhBase);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") ||
                                clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dataregistrofiscal  >= cast('{0:yyyy-MM-dd}' as Date)", varDhBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dataregistrofiscal  >= '{0:yyyy-MM-dd}'", varDhBase);
                    }

                    // The non-empty condition on the key column comes from funcGetSqlNotEmpty for
                    // the current database type, because empty-text tests differ by dialect.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "ChaveNotaEletronica");
                }

                var varSqlOrder = " dataregistrofiscal  ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                 "Conexão via " + this._ConType, "--> Data base inicial : " + varDhBasePointerStr, "funcGetDFeTableInAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;
                string varTableName = varclsExtSyst.TableSufixName + nameof(documento);

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");

                    string varSqlStm = pclsDatabase.funcGetSqlPage<documento>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStm, "funcGetDFeTableInAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Get Documents from Database", "funcGetDFeTableInAsync");
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlStm = varSqlStm.ToUpper();
                    }
                    var varDocList = await pclsDatabase.funcQueryAsync<documento>(varSqlStm);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }
                    else if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Process Document List", "funcGetDFeTableInAsync");
                    // The row handler checkpoints "-ENTRADAS" itself, so this loop only handles
                    // paging and error stop.
                    var varReturn = await funcGetInBoundListItemAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Handles one page of inbound rows: rows with a missing or short key are skipped, and rows
        /// issued by any company in the ERP are skipped. The rest are sent with user and dates to
        /// funcProcessDocAsync.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundListItemAsync(intDatabase pclsDatabase, IEnumerable<documento> pDocList,
            FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                            "Conexão via " + this._ConType, "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");
                        if (varCounter >= 100)
                        {
                            if (!clsFunction.IsEmpty(varPointerStr) &&
                                pclsDoc == null)
                            {
                                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                                varCounter = 0;
                            }
                        }
                        varCounter += 1;
                        varPointerStr = varItem.dataregistrofiscal.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                            "Conexão via " + this._ConType, "--> Process DocKey " + varItem.ChaveNotaEletronica
                            , "funcGetInBoundListItemAsync");
                        if (clsFunction.IsEmpty(varItem.ChaveNotaEletronica))
                        {
                            // Não existe a chave
                            continue;
                        }

                        // Keys shorter than 44 characters are dropped; longer keys are passed on
                        // unchanged.
                        if (varItem.ChaveNotaEletronica.Length < 44)
                        {
                            // Chave com tamanho inválido
                            continue;
                        }

                        // Convert.ToInt32 turns a null idusuario into 0 and throws on non-numeric
                        // text, which the catch below records as a row error ending the page.
                        var varclsUserData = await funcGetUserNameAsync(pclsDatabase, Convert.ToInt32(varItem.idusuario));
                        // An issuer found in empresa_financeiro is one of the ERP's own companies,
                        // so the document is not treated as inbound and is skipped.
                        var varclsUFCompany = await funcGetCNPJCompanyAsync(pclsDatabase, varItem.CGCEmitente);
                        if (varclsUFCompany != null)
                        {
                            // É da empresa mesmo, não tem que validar 
                            continue;
                        }

                        var varclsExtDoc = new ExtDocModel
                        {
                            Chave = varItem.ChaveNotaEletronica,
                            DtEntFisc = varItem.datainclusao.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dataregistrofiscal.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsUserData?.login,
                            DcNumFisc = varItem.Numero,
                        };

                        var varReturnIn = await funcProcessDocAsync(pclsFilial, varclsExtDoc, pclsDoc);
                        if (varReturnIn.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturnIn);
                        }
                    }
                    catch (Exception pErro)
                    {
                        string varMsg = "Erro " + pErro.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E","9999",varMsg, pErro));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                if (!clsFunction.IsEmpty(varPointerStr) &&
                    pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-ENTRADAS", varPointerStr);
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetInBoundListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Outbound pass over every branch; as with inbound, an error in one branch is collected
        /// and the remaining branches still run.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                foreach (var varclsItem in pFilialList)
                {
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase, varclsItem, pclsDoc));
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varDbaType = pclsDatabase.funcGetDbaType();
                var varHistoryIndexKey = pclsFilial.CNPJ + "-SAIDAS";
                string varDhBasePointerStr = await funcGetDFePointerAsync(varHistoryIndexKey);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> Procurando de documentos de saida", "funcGetDFeTableOutAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                   "Conexão via " + this._ConType, "--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");
                // With no stored "-SAIDAS" pointer the search starts today, not 90 days back as
                // inbound does, so earlier outbound documents are read only through targeted runs.
                var varDhBase = DateTime.Now;
                if (!clsFunction.IsEmpty(varDhBasePointerStr))
                {
                    varDhBase = clsFunction.funcGetDate(varDhBasePointerStr);
                }

                string varSqlTemplate = " empresa_id = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND ChaveNotaEletronica = '" + funcSqlEscape(pclsDoc.Chave) + "' ";
                }
                else
                {
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(dataregistrofiscal, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDhBase);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") ||
                                clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND dataregistrofiscal >= cast('{0:yyyy-MM-dd}' as Date)", varDhBase);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND dataregistrofiscal >= '{0:yyyy-MM-dd}'", varDhBase);
                    }

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "ChaveNotaEletronica");
                }
                // Only rows whose SituacaoNFe is 'Autorizada' are read, in both incremental and
                // targeted mode.
                varSqlTemplate += " AND SituacaoNFe = 'Autorizada'";

                var varSqlOrder = " dataregistrofiscal ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                 "Conexão via " + this._ConType, "--> Data base inicial : " + varDhBasePointerStr, "funcGetDFeTableOutAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;
                string varTableName = varclsExtSyst.TableSufixName + nameof(documento);

                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");

                    string varSqlStm = pclsDatabase.funcGetSqlPage<documento>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, "*");
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStm, "funcGetDFeTableOutAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Get Documents from Database", "funcGetDFeTableOutAsync");
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlStm = varSqlStm.ToUpper();
                    }
                    var varDocList = await pclsDatabase.funcQueryAsync<documento>(varSqlStm);
                    if (varDocList == null)
                    {
                        varExitLoop = true;
                        break;
                    }
                    else if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                        "Conexão via " + this._ConType, "--> Process Document List", "funcGetDFeTableOutAsync");
                    var varReturn = await funcGetOutBoundListAsync(pclsDatabase, varDocList, pclsFilial, pclsDoc);
                    if (varReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturn);
                        break;
                    }

                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetDFeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Handles one page of outbound rows; it keeps only documents issued by an ERP company and
        /// checkpoints the "-SAIDAS" pointer every 100 rows and at the end of the page.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundListAsync(intDatabase pclsDatabase, IEnumerable<documento> pDocList,
             FilialView pclsFilial, Document pclsDoc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varCounter = 0;
                string varPointerStr = string.Empty;

                foreach (var varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                            "Conexão via " + this._ConType, "--> Check Record Pointer Pointer", "funcGetOutBoundListAsync");
                        if (varCounter >= 100)
                        {
                            if (!clsFunction.IsEmpty(varPointerStr) &&
                                pclsDoc == null)
                            {
                                await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                                varCounter = 0;
                            }
                        }
                        varCounter += 1;
                        varPointerStr = varItem.dataregistrofiscal.ToString("yyyy-MM-dd");

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                            "Conexão via " + this._ConType, "--> Process DocKey " + varItem.ChaveNotaEletronica
                            , "funcGetOutBoundListAsync");
                        if (clsFunction.IsEmpty(varItem.ChaveNotaEletronica))
                        {
                            // Não existe a chave
                            continue;
                        }

                        if (varItem.ChaveNotaEletronica.Length < 44)
                        {
                            // Chave com tamanho inválido
                            continue;
                        }

                        // A null idusuario maps to user id 0, and a non-numeric one raises a row
                        // error that ends the page.
                        var varclsUserData = await funcGetUserNameAsync(pclsDatabase, Convert.ToInt32(varItem.idusuario));
                        var varclsUFCompany = await funcGetCNPJCompanyAsync(pclsDatabase, varItem.CGCEmitente);
                        // An issuer not found among ERP companies is not one of the companies: the
                        // row is skipped and the rest of the page goes on.
                        if (varclsUFCompany == null)
                        {
                            continue;
                        }
                        else
                        {
                            // The database matched the CNPJ, but this check also requires an exact
                            // ordinal match, so a stored value that differs only in case or
                            // trailing spaces is skipped.
                            if (varclsUFCompany.cnpj != varItem.CGCEmitente)
                            {
                                // O XML não é da empresa atual, não tem que baixar ele
                                continue;
                            }
                        }

                        var varclsExtDoc = new ExtDocModel
                        {
                            Chave = varItem.ChaveNotaEletronica,
                            DtEntFisc = varItem.datainclusao.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.dataregistrofiscal.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsUserData?.login,
                            DcNumFisc = varItem.Numero,
                        };

                        // Outbound documents go through the same key-based processor as inbound
                        // ones, so direction is decided by which query produced the row.
                        var varReturnOut = await funcProcessDocAsync(pclsFilial, varclsExtDoc, pclsDoc);
                        if (varReturnOut.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturnOut);
                        }
                    }
                    catch (Exception pErro)
                    {
                        string varMsg = "Erro " + pErro.Message + " on Object " + JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E","9999",varMsg, pErro));
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }

                if (!clsFunction.IsEmpty(varPointerStr) &&
                    pclsDoc == null)
                {
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-SAIDAS", varPointerStr);
                }
            }
            catch (Exception pErro)
            {
                varclsReturnFunc.AddException(pErro);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst,
                    "Conexão via " + this._ConType, "-> Erro " + varMessage, "funcGetOutBoundListAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region -> Metodos de DAO para buscar informações no Banco de Dados de Origem

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal: A'B becomes A''B.
        /// A null input returns null, which string concatenation writes as an empty literal.
        /// </summary>
        private static string funcSqlEscape(string pValue)
        {
            return pValue?.Replace("'", "''");
        }

        /// <summary>
        /// Returns null when the user id has no row; the document is then booked with no user.
        /// </summary>
        private async Task<usuario> funcGetUserNameAsync(intDatabase pclsDatabase, int pUserId)
        {
            // Returns the first matching user row; the id is an int, so it is placed in the SQL
            // unquoted.
            usuario varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                "Conexão via " + this._ConType, $"--> Procurando User Name {pUserId}", "funcGetUserNameAsync");
            string varUsuarioTableName = varclsExtSyst.TableSufixName + "usuario";
            var varSqlStm = $"SELECT * FROM {varUsuarioTableName} WHERE id = {pUserId}";
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStm, "funcGetUserNameAsync");

            var varList = await pclsDatabase.funcQueryAsync<usuario>(varSqlStm);
            // A null query result is treated like an empty one, so callers only ever see a user or
            // null.
            if (varList == null)
            {
                varList = new List<usuario>();
            }

            if (varList.Count() <= 0)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> Usuário não encontrado.", "funcGetUserNameAsync");
                return varclsReturnFunc;
            }

            varclsReturnFunc = varList.FirstOrDefault();
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                 "Conexão via " + this._ConType, "--> Usuario encontrado: " + varclsReturnFunc.login, "funcGetUserNameAsync");
            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the first empresa row linked to the given external company id, which supplies
        /// uf_demp; null means the company sync skips that company.
        /// </summary>
        private async Task<empresa> funcGetUFCompanyAsync(intDatabase pclsDatabase, int pCompanyId)
        {
            empresa varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                "Conexão via " + this._ConType, $"--> Procurando UF Empresa {pCompanyId}", "funcGetUFCompanyAsync");
            string varTableName = varclsExtSyst.TableSufixName + "empresa";
            var varSqlStm = $"SELECT * FROM {varTableName} WHERE empresafinanceiro_Id = {pCompanyId}";
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStm, "funcGetUFCompanyAsync");

            var varList = await pclsDatabase.funcQueryAsync<empresa>(varSqlStm);
            if (varList == null)
            {
                varList = new List<empresa>();
            }

            if (varList.Count() <= 0)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> UF da empresa não encontrado.", "funcGetUFCompanyAsync");
                return varclsReturnFunc;
            }

            varclsReturnFunc = varList.FirstOrDefault();
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                 "Conexão via " + this._ConType, "--> UF encontrado: " + varclsReturnFunc.uf_demp, "funcGetUFCompanyAsync");
            return varclsReturnFunc;
        }

        /// <summary>
        /// Looks up an ERP company by exact CNPJ text with quotes escaped; callers use null to mean
        /// the issuer is not one of the ERP companies.
        /// </summary>
        private async Task<empresa_financeiro> funcGetCNPJCompanyAsync(intDatabase pclsDatabase, string pCnpjId)
        {
            empresa_financeiro varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                "Conexão via " + this._ConType, "--> Procurando empresa com CNPJ " + pCnpjId, "funcGetCNPJCompanyAsync");
            string varTableName = varclsExtSyst.TableSufixName + "empresa_financeiro";
            var varSqlStm = $"SELECT * FROM {varTableName} WHERE cnpj = '{funcSqlEscape(pCnpjId)}'";
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                "Conexão via " + this._ConType, "--> Comando SQL de Busca : " + varSqlStm, "funcGetCNPJCompanyAsync");

            var varList = await pclsDatabase.funcQueryAsync<empresa_financeiro>(varSqlStm);
            if (varList == null)
            {
                varList= new List<empresa_financeiro>();
            }

            if (varList.Count() <= 0)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                    "Conexão via " + this._ConType, "--> CNPJ não encontrado.", "funcGetCNPJCompanyAsync");
                return varclsReturnFunc;
            }

            varclsReturnFunc = varList.FirstOrDefault();
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst,
                 "Conexão via " + this._ConType, "--> CNPJ encontrado: " + varclsReturnFunc.cnpj, "funcGetCNPJCompanyAsync");
            return varclsReturnFunc;
        }
        #region -> PELROLIA - Tabelas de Entidades

        /// <summary>
        /// Row shape for empresa_financeiro; its class name, lowercased, is also the table name
        /// used by the company sync query.
        /// </summary>
        class empresa_financeiro
        {
            public int id { get; set; }
            public string cnpj { get; set; }
            public string razaosocial { get; set; }
            public string inscricaoestadual { get; set; }
        }

        /// <summary>
        /// Row shape for empresa, linking a company id to its state sigla in uf_demp.
        /// </summary>
        class empresa
        {
            public int empresafinanceiro_Id { get; set; }
            public string uf_demp { get; set; }
        }

        class usuario
        {
            public int id { get; set; }
            public string login { get; set; }
        }

        /// <summary>
        /// Row shape for the documento table, whose name comes from this class name.
        /// dataregistrofiscal drives ordering and the date pointers, idusuario is text converted to
        /// an int per row, and Valor stays text.
        /// </summary>
        class documento
        {
            public string ChaveNotaEletronica { get; set; }
            public DateTime dataregistrofiscal { get; set; }
            public DateTime datainclusao { get; set; }
            public string idusuario { get; set; }
            public int empresa_id { get; set; }
            public string Numero { get; set; }
            public string Valor { get; set; }
            public string CGCEmitente { get; set; }
            public string SituacaoNFe { get; set; }
            public string ModeloDocumentoFiscal { get; set; }
            public int FormaMovimento { get; set; }
        }
        #endregion
        #endregion
    }
}
