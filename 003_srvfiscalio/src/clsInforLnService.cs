/*
 * Reads fiscal document keys from an external database of type INFOR LN and hands each one to
 * funcProcessDocAsync, either for a given list of documents or as a periodic sync. Both
 * funcExecuteAsync overloads open a database from clsDbaFactory, resolve the filiais to process,
 * then call funcGetDataAsync once per enabled direction: ttdrec940 when DFeDocIn is set, tcisli940
 * when DFeDocOut is set. funcGetDataAsync walks the filiais, funcGetDataByFilialAsync builds and
 * pages the SQL for one filial, and funcGetDataListItemAsync turns each row into an ExtDocModel.
 * During a sync, a per-filial, per-table date pointer sets where the next run starts.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsInforLnService : clsAbsConnect, intConnectType
    {
        public const string CONNECTION_NAME = "INFOR : LN Sistemas";
        public const string CONNECTION_ID = "PROC-INFOR-LNSISTEM";

        /// <summary>
        ///     Class construct
        /// </summary>
        /// <param name="pclsExtSyst"></param>
        /// <param name="pclsTracer"></param>
        public clsInforLnService(data.fiscal.io.ExtSyst pclsExtSyst, util.fiscal.io.clsTraceService pclsTracer) 
            : base()
        {
            // _ConType joins SysType and DbaType, so SysType "A" with DbaType "ORACLE" gives "A -
            // ORACLE"; it labels every trace line written by this class.
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        ///     Function to check if this connection use a Filial Ext Sync
        /// </summary>
        /// <returns></returns>
        public bool funcHasFilialSync()
        {
            // Always reports that this connection has no filial sync.
            return false;
        }

        /// <summary>
        ///     Function to check if this connection requires a table prefix name with environment
        /// </summary>
        /// <returns></returns>
        public bool funcHasTablePrefixName()
        {
            // Always reports that table names need the environment prefix;
            // funcGetDataByFilialAsync builds its table names from TableSufixName.
            return true;
        }

        /// <summary>
        ///     Function to execute process by specific document on list
        /// </summary>
        /// <param name="pDocList"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            // The result object is replaced by the result of funcOpenAsync, so messages from
            // opening the database are part of what the caller receives.
            clsReturn varclsReturnFunc = new clsReturn();
            // Starts as an empty instance so that the first document's Filial is compared against
            // it and its filial list gets loaded.
            FilialView varclsFilial = new FilialView();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ");
                var varclsDbaFactory = new clsDbaFactory();
                var varclsDatabase = await varclsDbaFactory.funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // On an open failure, the method returns at once and skips the per-document work
                // and the close step.
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento");
                List<data.fiscal.io.FilialView> varFilialList = new List<data.fiscal.io.FilialView>();
                foreach (Document varclsDoc in pDocList)
                {
                    // If an earlier lookup returned null, a fresh empty instance lets the CNPJ
                    // comparison run again instead of failing.
                    if (varclsFilial == null) { varclsFilial = new FilialView(); }
                    // Filial data and its list are only looked up again when the filial changes,
                    // so consecutive documents of the same filial reuse one lookup.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    {
                        // Passing the document switches funcGetDataByFilialAsync to a lookup by
                        // key, with no date window and no pointer updates.
                        var varReturn = await funcGetDataAsync<ttdrec940>(varclsDatabase, varFilialList, varclsDoc);
                        varclsReturnFunc.AddRange(varReturn);
                    }
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    {
                        var varReturn = await funcGetDataAsync<tcisli940>(varclsDatabase, varFilialList, varclsDoc);
                        varclsReturnFunc.AddRange(varReturn);
                    }
                }

                // Close results are merged in and not checked; the close step is reached only if
                // nothing above threw.
                var varResultClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varResultClose);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                // Any exception becomes an error message with code 9999 and is returned, and the
                // finally block still writes the end trace.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
                return varclsReturnFunc;
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ");
            }
            
            return varclsReturnFunc;
        }

        /// <summary>
        ///     Function to execute process to synchronize data
        /// </summary>
        /// <returns></returns>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Inicio --------------------------------------------------- ");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Conectando no Banco de Dados ");
                var varclsDbaFactory = new clsDbaFactory();
                var varclsDatabase = await varclsDbaFactory.funcGetClassAsync(varclsExtSyst);                
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Obtem a Lista de Empresas para processamento");                
                // With no document list, every filial returned by funcGetFilialListAsync is
                // scanned.
                List<data.fiscal.io.FilialView> varFilialList = await funcGetFilialListAsync();
                
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                {
                    // A null document puts the reads in sync mode: rows are filtered by date from
                    // the stored pointer and the pointer is moved forward.
                    var varReturn = await funcGetDataAsync<ttdrec940>(varclsDatabase, varFilialList, null);
                    varclsReturnFunc.AddRange(varReturn);
                }
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                {
                    var varReturn = await funcGetDataAsync<tcisli940>(varclsDatabase, varFilialList, null);
                    varclsReturnFunc.AddRange(varReturn);
                }

                var varResultClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varResultClose);

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + ex.Message + " - " + ex.StackTrace);
                string varMessage = "Erro na Integração via  " + _ConType + " " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
                return varclsReturnFunc;
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "-> Fim ------------------------------------------------------- ");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        ///     Function to get data in this dbase
        /// </summary>
        /// <param name="pFilialList"></param>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetDataAsync<T>(intDatabase pclsDatabase, List<data.fiscal.io.FilialView> pFilialList, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Filiais run one after another. A failing filial only adds its messages here and
                // the loop goes on with the next, so one bad filial does not stop the rest.
                foreach (FilialView varclsFilial in pFilialList)
                {
                    var varResult = await this.funcGetDataByFilialAsync<T>(pclsDatabase, varclsFilial, pclsDoc);
                    if (varResult.HasError)
                    {
                        varclsReturnFunc.AddRange(varResult);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here, for example a null filial list, ends the loop and is reported
                // together with any errors already collected.
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varError);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        ///     Get Data by Filial
        /// </summary>
        /// <param name="pclsFilial"></param>
        /// <param name="pclsDoc"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetDataByFilialAsync<T>(intDatabase pclsDatabase, FilialView pclsFilial, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The dialect name picks the date syntax, the non-empty filter and whether the
                // query is uppercased.
                string varDbaType = pclsDatabase.funcGetDbaType();

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Processando empresa " + pclsFilial.CNPJ + " : " + pclsFilial.Nome);
                // Filiais without ExtIdent are skipped and counted as success, because the table
                // name and the t$sfcp$l filter both need it.
                if (clsFunction.IsEmpty(pclsFilial.ExtIdent))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Empresa sem identificador externo");
                    return varclsReturnFunc;
                }

                // The table name is TableSufixName, then the model class name in lower case, then
                // ExtIdent; "p_", ttdrec940 and "100" give "p_ttdrec940100".
                string varTableName = varclsExtSyst.TableSufixName + typeof(T).Name.ToLower() + pclsFilial.ExtIdent;
                // There is one pointer per filial and direction, for example CNPJ "X" with
                // tcisli940 gives "X-TCISLI940".
                string varPointerName = pclsFilial.CNPJ + "-" + typeof(T).Name.ToUpper();
                string varPointerValue = await funcGetDFePointerAsync(varPointerName);
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Procurando de documentos de entrada");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Definindo o template da Consulta SQL");
                // Without a stored pointer, the scan goes back 90 days from now; a stored value in
                // "yyyy.MM.dd" form replaces that floor.
                DateTime varMinExemisDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerValue))
                {
                    varMinExemisDate = clsFunction.funcGetDate(varPointerValue);
                }

                // ExtIdent is written into the filter without quotes, so its value must be valid
                // as a numeric literal.
                string varSqlTemplate = " t$sfcp$l = " + pclsFilial.ExtIdent + " ";
                if (pclsDoc != null)
                {
                    // Single quotes in the key are doubled so the key stays one quoted literal.
                    varSqlTemplate += " AND t$cnfe$l = '" + (pclsDoc.Chave ?? string.Empty).Replace("'", "''") + "' ";
                }
                else
                {
                    // In sync mode the date floor is inclusive, so rows on the pointer date are
                    // read again each run.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                    {
                        varSqlTemplate += string.Format(" AND to_char(t$date$l, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varMinExemisDate);
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varSqlTemplate += string.Format(" AND t$date$l >= cast('{0:yyyy-MM-dd}' as Date)", varMinExemisDate);
                    }
                    else
                    {
                        varSqlTemplate += string.Format(" AND t$date$l >= '{0:yyyy-MM-dd}'", varMinExemisDate);
                    }
                    // funcGetSqlNotEmpty adds its condition on t$cnfe$l for the current dialect,
                    // so only rows with a key value are fetched.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "t$cnfe$l");
                }
                // Ascending date order is what lets the pointer, which is taken from the last row
                // handled, move only forward.
                string varSqlOrder = " t$date$l ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Registro Inicial : " + varPointerValue);
                bool varExitLoop = false;
                int varStartPosit = 0;
                while (!varExitLoop)
                {
                    // The same column t$date$l feeds both dtregfisc and dtentfisc, so DtRegFisc
                    // and DtEntFisc are always equal.
                    string varFieldSelect = " t$sfcp$l as filial, t$cnfe$l as chave, t$date$l as dtregfisc, t$date$l as dtentfisc, t$fire$l as dcnumfisc ";
                    if (typeof(T).Equals(typeof(ttdrec940)))
                    {
                        // Only ttdrec940 rows carry a user column; tcisli940 selects an empty
                        // literal so that both map to the same model fields.
                        varFieldSelect += ", t$logn$l as usregfisc ";
                    }
                    else if (typeof(T).Equals(typeof(tcisli940)))
                    {
                        varFieldSelect += ", '' as usregfisc ";
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL Template : " + varSqlTemplate);
                    // Pages hold 1000 rows and start at varStartPosit, so the second call starts
                    // at row 1000 when the first page was full.
                    string varSqlQuery = pclsDatabase.funcGetSqlPage<T>(varSqlTemplate, varSqlOrder, 1000, varStartPosit, null, varTableName, varFieldSelect);
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Comando SQL de Busca : " + varSqlQuery);

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Get Documents from Database");
                    // Only the exact dialect "SQLSERVER" gets an uppercased query; "SQLSRVLOC" is
                    // sent unchanged.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                    {
                        varSqlQuery = varSqlQuery.ToUpper();
                    }
                    var varDocList = await pclsDatabase.funcQueryAsync<T>(varSqlQuery);
                    // A null or empty page ends paging. This is the normal exit once all rows have
                    // been read.
                    if (varDocList == null) { varExitLoop = true;  break; }
                    if (varDocList.Count() <= 0) { varExitLoop = true; break; }

                    // The cast works because both model types derive from clsAbsModel; it lets a
                    // single item routine read the shared fields.
                    var varListItem = varDocList as IEnumerable<clsAbsModel>;
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process Document List");
                    var varResult = await this.funcGetDataListItemAsync<T>(pclsFilial, varListItem, varPointerName, pclsDoc);
                    // The first failing page stops paging for this filial, so later pages are left
                    // for a later run.
                    if (varResult.HasError) { 
                        varclsReturnFunc.AddRange(varResult);
                        break;
                    }

                    // The offset grows by the rows actually returned; a page of 1000 followed by
                    // one of 237 ends with the next query returning nothing.
                    varStartPosit += varDocList.Count();
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varError);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        ///     Create Json Document on List
        /// </summary>
        /// <param name="pclsFilial"></param>
        /// <param name="pDocList"></param>
        /// <param name="pPointerName"></param>
        /// <returns></returns>
        private async Task<clsReturn> funcGetDataListItemAsync<T>(FilialView pclsFilial, IEnumerable<clsAbsModel> pDocList, string pPointerName, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varCounter = 0;
                string varPointerValue = string.Empty;
                foreach (var varItem in pDocList)
                {
                    try
                    {
                        #region Check Record Pointer
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Check Record Pointer Pointer");
                        // Every 100 items in sync mode the pointer is saved before the next item.
                        // With 250 rows it is saved when item 101 starts (date of item 100), again
                        // when item 201 starts, and at the end with the date of item 250.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerValue) && pclsDoc == null)
                        {
                            await funcSetDFePointerAsync(pPointerName, varPointerValue);
                            varCounter = 0;
                        }
                        varCounter += 1;

                        // The pointer takes this row's date before the key checks, so rows skipped
                        // below still move it forward.
                        varPointerValue = varItem.DtRegFisc.ToString("yyyy.MM.dd");
                        #endregion

                        #region Altera o Body Text do Evento para Nova Versao
                        // Keys are cleaned and trimmed, then any key under 44 characters is
                        // skipped without error.
                        varItem.chave = clsFunction.funcClearSpecialCaracter(varItem.chave).Trim();
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType, "--> Process DocKey " + varItem.chave);
                        if (clsFunction.IsEmpty(varItem.chave)) { continue; }
                        if (varItem.chave.Length < 44) { continue; }
                        #endregion

                        #region Montar DfeDadosEntrada
                        // The model's dates are written as "yyyy.MM.dd" text and the document
                        // number as plain digits.
                        srv.fiscal.io.Connect.ExtDocModel varDocEntrada = new srv.fiscal.io.Connect.ExtDocModel()
                        {
                            Chave = varItem.chave,
                            DtEntFisc = varItem.DtEntFisc.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.DtRegFisc.ToString("yyyy.MM.dd"),
                            UsRegFisc = varItem.UsRegFisc,
                            DcNumFisc = varItem.DcNumFisc.ToString()
                        };
                        #endregion

                        var varResult = await funcProcessDocAsync(pclsFilial, varDocEntrada, pclsDoc);
                        if (varResult.HasError)
                        {
                            varclsReturnFunc.AddRange(varResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failing row is serialized into the message so it can be identified
                        // from the log.
                        string varMessage = "Erro " + ex.Message + " on Object " + Newtonsoft.Json.JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, ex));
                    }

                    // Any error, whether returned or thrown, stops the page at once, and the final
                    // pointer save below is skipped for that page.
                    if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                }

                // Pointers are saved only in sync mode; a lookup by key never changes where the
                // next sync starts.
                if (!clsFunction.IsEmpty(varPointerValue) && pclsDoc == null) {
                    await funcSetDFePointerAsync(pPointerName, varPointerValue);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            if (varclsReturnFunc.HasError)
            {
                string varError = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType, "-> Erro " + varError);
            }
            return varclsReturnFunc;
        }

        #region Objetos Auxiliares

        /// <summary>
        /// Has no members of its own; its class name supplies the table name and pointer name, and
        /// decides that t$logn$l is selected as the user.
        /// </summary>
        private class ttdrec940 : clsAbsModel
        {
        }

        /// <summary>
        /// Has no members of its own; its class name supplies the table name and pointer name, and
        /// gets an empty user column.
        /// </summary>
        private class tcisli940 : clsAbsModel
        {
        }

        /// <summary>
        /// Properties are filled from the aliases in the select list (filial, chave, dtregfisc,
        /// dtentfisc, dcnumfisc, usregfisc), so any change to the SQL aliases must match these
        /// names.
        /// </summary>
        private abstract class clsAbsModel
        {
            //NFE
            public int filial { get; set; }
            public string chave { get; set; }
            public DateTime DtRegFisc { get; set; }
            public DateTime DtEntFisc { get; set; }
            public long DcNumFisc { get; set; }
            public string UsRegFisc { get; set; }
        }

        #endregion
    }
}
