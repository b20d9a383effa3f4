/*
 * Imports companies and the keys of their fiscal documents from an external database into the
 * local data. The parameterless funcExecuteAsync first copies company rows into local filials,
 * resuming from a stored company pointer. For each filial in the list it then pages through the
 * entry table (vef_emp_tmovent) and the exit table (vef_emp_tmovsai) from a stored date pointer,
 * and hands each row with a usable key to funcProcessDocAsync as an ExtDocModel. The overload that
 * takes a document list skips the company import and looks up only the key of each given document,
 * leaving every pointer unchanged. Both overloads open the database, do their work and close it,
 * and gather results in one clsReturn.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;

namespace srv.fiscal.io.Connect
{
    /// <summary>
    /// Connector for one external system type. The base class supplies varclsExtSyst, varclsTracer,
    /// _ConType and the pointer, filial and processing helpers these methods call.
    /// </summary>
    public class clsSCIUnicoService : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// Display name and identifier constants for this connection type; nothing in this class
        /// reads them.
        /// </summary>
        public const string CONNECTION_NAME = "SCI : Único";
        public const string CONNECTION_ID = "SCI-UNICO";

        /// <summary>
        /// Stores the external system settings and the tracer, then builds the label used in every
        /// trace message.
        /// </summary>
        public clsSCIUnicoService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;
            // Joins the system and database types with " - ", so SysType "A" and DbaType "B" give
            // "A - B".
            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Both capability queries return a constant true for this connector, whatever the
        /// settings.
        /// </summary>
        public bool funcHasInOutSync()
        {
            return true;
        }

        public bool funcHasTablePrefixName()
        {
            return true;
        }

        /// <summary>
        /// Processes only the given documents. The filial list is recomputed only when a document's
        /// Filial differs from that of the one before, so grouping the list by filial avoids
        /// repeated lookups.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Starts as an empty FilialView so the CNPJ comparison below has an object to read on
            // the first document.
            FilialView? varclsFilial = new FilialView();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Inicio " +
                    "--------------------------------------------------- ", "funcExecuteAsync");

                // If neither inbound nor outbound document types are configured, the method
                // returns an empty result before any database is opened.
                if (clsFunction.IsEmpty(varclsExtSyst.DFeDocIn) &&
                    clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                // The factory picks the database implementation from the external system settings.
                // Every query below runs on this one opened connection.
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // Empty until the first document triggers a filial lookup.
                List<FilialView> varFilialList = new List<FilialView>();

                // For each document, both directions are searched across every filial in the
                // current list, and the results are accumulated.
                foreach (Document varclsDoc in pDocList)
                {
                    // funcGetFilialAsync can return null. The null is replaced here so that
                    // reading CNPJ on the next document does not fail; the empty CNPJ then forces
                    // a fresh lookup.
                    varclsFilial ??= new FilialView();

                    // Example: documents for filials X, X, Y cause two lookups, one for X and one
                    // for Y. The second X reuses the list already built.
                    if (!clsFunction.IsEqual(varclsFilial.CNPJ, varclsDoc.Filial))
                    {
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }

                    // Passing varclsDoc switches the table readers into single-key mode, which
                    // skips the date filter and pointer saving.
                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                        varclsReturnFunc.AddRange(
                            await funcGetInBoundAsync(varclsDatabase, varFilialList, varclsDoc));

                    if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                        varclsReturnFunc.AddRange(
                            await funcGetOutBoundAsync(varclsDatabase, varFilialList, varclsDoc));
                }

                // Reached only when no exception was thrown. A failed open returns earlier, at the
                // HasError check above.
                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());

            }
            catch (Exception exception)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + exception.Message + " - " + exception.StackTrace, "funcExecuteAsync");

                string varError = "Erro na Integração via  " + _ConType + " " + exception.Message;
                // Any exception in the whole run becomes one error message with code 9999. The
                // finally block still writes the end trace.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varError, exception));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Full synchronization run: company import first, then inbound and outbound documents for
        /// every filial that funcGetFilialListAsync returns.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Inicio " +
                    "--------------------------------------------------- ", "funcExecuteAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Conectando no Banco de Dados ", "funcExecuteAsync");
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                // The company import runs before the filial list is built, so filials created or
                // updated by it can be part of that list. Its errors are added to the result, but
                // the document passes still run.
                varclsReturnFunc.AddRange(await funcGetCompaniesAsync(varclsDatabase));
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Obtem a Lista de Empresas para processamento", "funcExecuteAsync");
                // A null argument asks for the list without limiting it to one filial.
                List<FilialView> varFilialList = await funcGetFilialListAsync(null);

                // Each direction runs only when its document setting is not empty. Unlike the
                // document overload, this method opens the database even when both settings are
                // empty.
                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocIn))
                    varclsReturnFunc.AddRange(
                        await funcGetInBoundAsync(varclsDatabase, varFilialList));

                if (!clsFunction.IsEmpty(varclsExtSyst.DFeDocOut))
                    varclsReturnFunc.AddRange(
                        await funcGetOutBoundAsync(varclsDatabase, varFilialList));

                varclsReturnFunc.AddRange(await varclsDatabase.funcCloseAsync());
            }
            catch (Exception exception)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + exception.Message + " - " + exception.StackTrace, "funcExecuteAsync");

                string varError = "Erro na Integração via  " + _ConType + " " + exception.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varError, exception));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads company codes and CNPJs from the external company table, from the stored pointer
        /// upward, and creates or updates a local filial for each one that passes the filters. It
        /// saves the pointer every 100 counted rows and again at the end, so the next run resumes
        /// near where this one stopped.
        /// </summary>
        private async Task<clsReturn> funcGetCompaniesAsync(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;

                string varDbaType = pclsDatabase.funcGetDbaType();
                // The company pointer holds the last saved company code as text, and that value is
                // the lower bound of the query.
                string varPointerStr = await funcGetFilialPointerAsync();
                int varBegEmp = clsFunction.funcConvStrToInt(varPointerStr);

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Procurando empresas cadastradas", "funcGetCompaniesAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Ponteiro inicial : " + varPointerStr, "funcGetCompaniesAsync");
                // TableSufixName is put in front of the lowercased class name. For example, a
                // value "p_" gives the table p_tempresas. The same rule builds every table name in
                // this class.
                string varTableName = varclsExtSyst.TableSufixName + typeof(tempresas).Name.ToLower();
                string varSqlStr = "SELECT bdcodemp, bdcnpjemp ";
                // The comparison is >=, so the company recorded in the pointer is read and saved
                // again on the next run. Example: pointer "150" reads codes 150, 151 and upward.
                varSqlStr += "FROM " + varTableName + " WHERE bdcodemp >= " + varBegEmp.ToString();
                varSqlStr += " ORDER BY bdcodemp ASC";
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Comando SQL de Busca : " + varSqlStr, "funcGetCompaniesAsync");

                IEnumerable<tempresas> varEnumerable = await pclsDatabase.funcQueryAsync<tempresas>(varSqlStr);
                foreach (tempresas varItem in varEnumerable)
                {
                    try
                    {
                        bool varNewItem = false;
                        // Special characters are stripped and the result trimmed before the
                        // emptiness check. Rows whose CNPJ has nothing left are skipped without
                        // being counted.
                        varItem.bdcnpjemp = clsFunction.funcClearSpecialCaracter(varItem.bdcnpjemp).Trim();
                        if (clsFunction.IsEmpty(varItem.bdcnpjemp))
                            continue;

                        // The check comes before the increment. With 150 saved companies, codes 1
                        // to 150, the 101st row finds the counter at 100 and stores pointer "100".
                        // The counter restarts, and the end of the loop stores "150".
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr))
                        {
                            await funcSetFilialPointerAsync(varPointerStr);
                            varCounter = 0;
                        }

                        // The count includes rows later skipped by the link or reference lookups,
                        // so a save can happen after fewer than 100 saved companies.
                        varCounter++;
                        // When ForAllCompanies is empty, only CNPJs linked to this external system
                        // by ID are imported. All others are skipped.
                        if (clsFunction.IsEmpty(varclsExtSyst.ForAllCompanies))
                        {
                            ExtSystLinkedFilialView varclsDataExtSyFilial = await _clsDataExtSystFilial.funcGetItemByKeyAsync
                                (varclsExtSyst.ID, varItem.bdcnpjemp);
                            // An unlinked company is skipped and the pointer is left where it was.
                            if (varclsDataExtSyFilial is null)
                                continue;
                        }

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Get TEmpresasRef Information", "funcGetCompaniesAsync");
                        // The name, city, state chain below must resolve fully. A missing link at
                        // any step skips the company.
                        tempresas_ref? varclsTEmpresasRef = await funcGetTEmpresasRefAsync(pclsDatabase, varItem.bdcodemp);
                        if (varclsTEmpresasRef is null)
                            continue;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Get TCidade Information", "funcGetCompaniesAsync");
                        tcidade? varclsTCidade = await funcGetTCidadeAsync(pclsDatabase, varclsTEmpresasRef.bdcodcid);
                        if (varclsTCidade is null)
                            continue;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Get TUf Information", "funcGetCompaniesAsync");
                        tuf? varclsTUf = await funcGetTUfAsync(pclsDatabase, varclsTCidade.bdcoduf);
                        if (varclsTUf is null)
                            continue;

                        // The filial is matched locally by CNPJ. A match is updated, and no match
                        // creates a new one.
                        FilialView? varclsFilial = await _clsDataFilial.funcGetItemByKeyAsync(varItem.bdcnpjemp, false);
                        if (varclsFilial is null)
                        {
                            // A new filial takes its Estado from the state abbreviation in tuf. If
                            // no local Estado has that abbreviation, nothing is saved for that
                            // company.
                            varclsFilial = await _clsDataFilial.funcNewFilialAsync(null);
                            Estado? varclsEstado = await _clsDataEstado.funcGetItemBySiglaAsync(varclsTUf.bdsiglauf);
                            if (varclsEstado is null)
                                continue;
                            // Existing filials keep their stored Estado; only new ones get it from
                            // the external database.
                            varclsFilial.Estado = varclsEstado.Code;
                            varNewItem = true;
                        }
                        else
                            varNewItem = false;

                        // The CNPJ, trimmed name and external company code are overwritten on
                        // every run. ExtIdent later becomes the bdcodemp filter of the document
                        // queries.
                        varclsFilial.CNPJ = varItem.bdcnpjemp;
                        varclsFilial.Nome = clsFunction.funcGetValue(varclsTEmpresasRef.bdnomemp, "").Trim();
                        varclsFilial.ExtIdent = varItem.bdcodemp.ToString();
                        // The flag tells the save helper whether to insert or update.
                        varclsFilial = await funcSaveFilialExtByExtSystAsync(varclsFilial, varNewItem);

                        // The pointer moves only after a successful save, so skipped companies
                        // never advance it.
                        varPointerStr = varItem.bdcodemp.ToString();
                    }
                    catch (Exception exception)
                    {
                        // The failing row is serialized into the message so its values can be
                        // found in the log.
                        string varError = "Erro " + exception.Message + " on Object " +
                                          JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varError, exception));
                    }

                    // The first recorded error ends the import here, before the final pointer
                    // save. Only the periodic saves already made remain.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // The end-of-loop save. If every row was skipped, this writes back the pointer
                // value that was read at the start.
                await funcSetFilialPointerAsync(varPointerStr);
            }
            catch (Exception exception)
            {
                // Errors from reading the pointer or querying the company list land here; the
                // saved pointer is not changed.
                varclsReturnFunc.AddException(exception);
            }

            // Only failures are traced here; a successful import writes no summary line.
            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMessage, "funcGetCompaniesAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns the first reference row for a company code, or null when the query returns null
        /// or no rows. The integer is written straight into the WHERE clause.
        /// </summary>
        private async Task<tempresas_ref?> funcGetTEmpresasRefAsync(intDatabase pclsDatabase, int pBdCodEmp)
        {
            tempresas_ref? varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Definindo o template da Consulta SQL", "funcGetTEmpresasRefAsync");
            // The city code read here leads to funcGetTCidadeAsync. The name becomes the filial
            // name.
            string varTableName = varclsExtSyst.TableSufixName + typeof(tempresas_ref).Name.ToLower();
            string varSqlTemplate = " SELECT bdnomemp, bdieemp, bdcodcid ";
            varSqlTemplate += " FROM " + varTableName + "  WHERE ";
            varSqlTemplate += $" bdcodemp = {pBdCodEmp} ";

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Comando SQL de Busca : " + varSqlTemplate, "funcGetTEmpresasRefAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Get TEmpresas_Ref from Database", "funcGetTEmpresasRefAsync");
            IEnumerable<tempresas_ref>? varEnumerable = await pclsDatabase.funcQueryAsync<tempresas_ref>(varSqlTemplate);
            // A null result set and an empty one both come back as null, and the caller treats
            // both as "skip this company".
            if (varEnumerable is null)
                return varclsReturnFunc;

            // If several rows match, the first one in database order is used; the query sets no
            // ORDER BY.
            tempresas_ref? varItem = varEnumerable.FirstOrDefault();
            varclsReturnFunc = varItem;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Looks up the state abbreviation for a state code. It returns the first row, or null when
        /// the query gives nothing.
        /// </summary>
        private async Task<tuf?> funcGetTUfAsync(intDatabase pclsDatabase, int pBdCodUf)
        {
            tuf? varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Definindo o template da Consulta SQL", "funcGetTUfAsync");
            string varTableName = varclsExtSyst.TableSufixName + typeof(tuf).Name.ToLower();
            string varSqlTemplate = " SELECT bdsiglauf ";
            varSqlTemplate += " FROM " + varTableName + "  WHERE ";
            varSqlTemplate += $" bdcoduf = {pBdCodUf} ";

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Comando SQL de Busca : " + varSqlTemplate, "funcGetTUfAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Get TUf from Database", "funcGetTUfAsync");
            IEnumerable<tuf>? varEnumerable = await pclsDatabase.funcQueryAsync<tuf>(varSqlTemplate);
            if (varEnumerable is null)
                return varclsReturnFunc;

            tuf? varItem = varEnumerable.FirstOrDefault();
            varclsReturnFunc = varItem;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Looks up a city's state code, the middle link between the company reference and the
        /// state. It returns the first row, or null.
        /// </summary>
        private async Task<tcidade?> funcGetTCidadeAsync(intDatabase pclsDatabase, int pBdCodCid)
        {
            tcidade? varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Definindo o template da Consulta SQL", "funcGetTCidadeAsync");

            string varTableName = varclsExtSyst.TableSufixName + typeof(tcidade).Name.ToLower();
            string varSqlTemplate = " SELECT bdcoduf ";
            varSqlTemplate += " FROM " + varTableName + " WHERE ";
            varSqlTemplate += $" bdcodcid = {pBdCodCid} ";

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Comando SQL de Busca : " + varSqlTemplate, "funcGetTCidadeAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Get TCidade from Database", "funcGetTCidadeAsync");
            IEnumerable<tcidade>? varEnumerable = await pclsDatabase.funcQueryAsync<tcidade>(varSqlTemplate);
            if (varEnumerable is null)
                return varclsReturnFunc;

            var varItem = varEnumerable.FirstOrDefault();
            varclsReturnFunc = varItem;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the inbound table scan once per filial. Errors from one filial are added to the
        /// result, and the loop still goes on to the next filial.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundAsync(intDatabase pclsDatabase,
            List<FilialView> pFilialList, Document? pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // An empty filial list yields an empty result with no queries run.
                foreach (FilialView varclsFilial in pFilialList)
                    varclsReturnFunc.AddRange(await funcGetDFeTableInAsync(
                        pclsDatabase, varclsFilial, pclsDoc));
            }
            catch (Exception exception)
            {
                varclsReturnFunc.AddException(exception);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMessage, "funcGetInBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Pages through the entry table for one filial, 1000 rows at a time, and passes each page
        /// to funcGetInBoundListItemAsync. In full mode rows start from the stored entry date. In
        /// single-document mode only the row whose cleaned key matches the document's key is read.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableInAsync(intDatabase pclsDatabase,
            FilialView pclsFilial, Document? pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Entry and exit pointers are kept apart by the suffixes -VEF_EMP_TMOVENT and
                // -VEF_EMP_TMOVSAI on the filial CNPJ.
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-VEF_EMP_TMOVENT");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Procurando de documentos de entrada", "funcGetDFeTableInAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Definindo o template da Consulta SQL", "funcGetDFeTableInAsync");

                // With no stored pointer, the first run reaches back 90 days from now. After that,
                // the stored date of the last processed row becomes the lower bound.
                DateTime varDate = DateTime.Now.AddDays(-90);
                if (!clsFunction.IsEmpty(varPointerStr))
                    varDate = clsFunction.funcGetDate(varPointerStr);

              
                // Strips '-', '/' and '.' from the stored key inside SQL. A stored "1234-5678.90"
                // then compares equal to a document key "1234567890".
                string varExprSql = "REPLACE(REPLACE(REPLACE(bdchavenfe, '-', ''), '/', ''), '.', '')";

                // Every query is limited to this filial's external company code, which the company
                // import stored in ExtIdent.
                string varSqlTemplate = " " +
                                        "bdcodemp = " + pclsFilial.ExtIdent + " ";
                // Single quotes in the document key are doubled so the key stays a single SQL
                // string literal. A null key becomes an empty literal.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND " + varExprSql + " = '" + (pclsDoc.Chave ?? "").Replace("'", "''") + "' ";
                }
                else
                {
                    // Oracle compares the date as YYYY-MM-DD text, SQL Server (either type name)
                    // casts the literal to Date, and any other database gets a plain literal. The
                    // comparison is >= in every case, so rows dated on the pointer day are read
                    // again.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        varSqlTemplate += String.Format(" AND to_char(bddataentradaent, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDate);
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        varSqlTemplate += String.Format(" AND bddataentradaent >= cast('{0:yyyy-MM-dd}' as Date)", varDate);
                    else
                        varSqlTemplate += String.Format(" AND bddataentradaent >= '{0:yyyy-MM-dd}'", varDate);

                    // In full mode, the empty-key clause built for this database type is added for
                    // bdchavenfe. Single-key mode relies on the key match instead.
                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "bdchavenfe");
                }
                // The order is by entry date, so the last row of each page carries the latest
                // date. That date is what the list step saves as the pointer.
                string varSqlOrder =  " bddataentradaent ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Data base inicial : " + varPointerStr, "funcGetDFeTableInAsync");

                // The loop ends on a null or empty page, or on the first page that returns an
                // error.
                bool varExitLoop = false;
                int varStartPosit = 0;
                string varTableName = varclsExtSyst.TableSufixName + typeof(vef_emp_tmovent).Name.ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableInAsync");

                    // Builds one page: the WHERE template, the order, a page size of 1000, an
                    // offset of varStartPosit and the prefixed table name. Offsets run 0, 1000,
                    // 2000 and so on. A final partial page is followed by one more query that
                    // returns nothing.
                    string varSqlStr = pclsDatabase.funcGetSqlPage<vef_emp_tmovent>(varSqlTemplate, varSqlOrder,
                        1000, varStartPosit, null, varTableName);

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Comando SQL de Busca : " + varSqlStr, "funcGetDFeTableInAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Get Documents from Database",  "funcGetDFeTableInAsync");

                    // For the "SQLSERVER" type, the whole statement is uppercased, including any
                    // literal values embedded in it. "SQLSRVLOC" is not uppercased here.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                        varSqlStr = varSqlStr.ToUpper();


                    IEnumerable<vef_emp_tmovent>? varDocList =
                        await pclsDatabase.funcQueryAsync<vef_emp_tmovent>(varSqlStr);
                    // A null result ends the scan for this filial without an error.
                    if (varDocList is null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    // An empty page means every matching row has been read.
                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Process Document List", "funcGetDFeTableInAsync");
                    // The whole page goes to the list step. That step may save the date pointer as
                    // it works, and its errors stop the paging.
                    clsReturn varclsReturnTmp = await funcGetInBoundListItemAsync(pclsDatabase,
                        varDocList, pclsFilial, pclsDoc);
                    // On error, the remaining pages for this filial are not read. Rows already
                    // processed stay processed.
                    if (varclsReturnTmp.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTmp);
                        break;
                    }

                    // The offset advances by the rows actually returned, not by the fixed page
                    // size of 1000.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception exception)
            {
                varclsReturnFunc.AddException(exception);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMessage, "funcGetDFeTableInAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns each entry row into an ExtDocModel and sends it to funcProcessDocAsync. In full
        /// mode it saves the entry date pointer every 100 rows and after the last row. It returns
        /// at the first error.
        /// </summary>
        private async Task<clsReturn> funcGetInBoundListItemAsync(intDatabase pclsDatabase, IEnumerable<vef_emp_tmovent> pDocList,
            FilialView pclsFilial, Document? pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // These are local to one page, so each page starts its count again from zero.
                int varCounter = 0;
                string varPointerStr = String.Empty;
                foreach (vef_emp_tmovent varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Check Record Pointer Pointer", "funcGetInBoundListItemAsync");
                        // The pointer is saved only in full mode and only after a previous row has
                        // set a date. Single-document runs never move it.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc is null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-VEF_EMP_TMOVENT", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;
                        // The date is recorded before any skip check, so rows skipped for a
                        // missing user or a short key still advance the pointer. When the 101st
                        // row arrives, the date saved is that of the 100th.
                        varPointerStr = varItem.bddataentradaent.ToString("yyyy-MM-dd");
                        // The key is cleaned of special characters before the length check and
                        // before it is sent on.
                        varItem.bdchavenfe = clsFunction.funcClearSpecialCaracter(varItem.bdchavenfe).Trim();
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Get TUsuario Information", "funcGetInBoundListItemAsync");
                        // A row whose user code has no user record is skipped entirely.
                        tusuario? varclsTUsuario = await funcGetTUsuarioAsync(pclsDatabase, varItem.bdcodusu);
                        if (varclsTUsuario is null)
                            continue;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Process DocKey " + varItem.bdchavenfe, "funcGetInBoundListItemAsync");

                        // An empty key after cleaning is skipped. The length check below would
                        // fail on a null key, so this test comes first.
                        if (clsFunction.IsEmpty(varItem.bdchavenfe))
                            continue;

                        // Keys shorter than 44 characters are dropped. Longer ones are passed on
                        // unchanged.
                        if (varItem.bdchavenfe.Length < 44)
                            continue;

                        // For entries, DtEntFisc comes from the entry date and DtRegFisc from the
                        // posting date bddatalan, both formatted yyyy.MM.dd. The exit mapping
                        // reverses which source date fills each field.
                        ExtDocModel varExtDocModelItem = new ExtDocModel()
                        {
                            Chave = varItem.bdchavenfe,
                            DtEntFisc = varItem.bddataentradaent.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.bddatalan.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsTUsuario.bdnomusu,
                            DcNumFisc = varItem.bdnumdocini.ToString()
                        };

                        // pclsDoc is passed through so processing can tell a single-document run
                        // from a full one.
                        clsReturn varclsReturnTmpItem = await funcProcessDocAsync(pclsFilial,
                            varExtDocModelItem, pclsDoc);
                        // Only failing results are kept; messages from successful processing are
                        // dropped.
                        if (varclsReturnTmpItem.HasError)
                            varclsReturnFunc.AddRange(varclsReturnTmpItem);
                    }
                    catch (Exception exception)
                    {
                        string varError = "Erro " + exception.Message + " on Object " +
                                          JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varError, exception));
                    }

                    // Any error returns before the final pointer save. The pointer then stays at
                    // the last periodic save, and the failed rows are read again next run.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // Saves the date of the last row on this page. The next page's call saves a later
                // or equal date, because rows are read in ascending date order.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc is null)
                        await funcSetDFePointerAsync(pclsFilial.CNPJ + "-VEF_EMP_TMOVENT", 
                            varPointerStr);
            }
            catch (Exception exception)
            {
                varclsReturnFunc.AddException(exception);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMessage, "funcGetInBoundListItemAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Looks up the user name by user code for the ExtDocModel. It returns the first row, or
        /// null when the query gives nothing.
        /// </summary>
        private async Task<tusuario?> funcGetTUsuarioAsync(intDatabase pclsDatabase, int pBdCodUsu)
        {
            tusuario? varclsReturnFunc = null;

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Definindo o template da Consulta SQL", "funcGetTUsuarioAsync");
            string varTableName = varclsExtSyst.TableSufixName + typeof(tusuario).Name.ToLower();
            string varSqlTemplate = " SELECT bdcodusu, bdnomusu ";
            varSqlTemplate += " FROM  " + varTableName + "   WHERE ";
            varSqlTemplate += $" bdcodusu = {pBdCodUsu} ";

            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Comando SQL de Busca : " + varSqlTemplate, "funcGetTUsuarioAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                "--> Get TUsuario from Database", "funcGetTUsuarioAsync");
            IEnumerable<tusuario>? varEnumerable = await pclsDatabase.funcQueryAsync<tusuario>(varSqlTemplate);
            if (varEnumerable is null)
                return varclsReturnFunc;

            tusuario? varItem = varEnumerable.FirstOrDefault();
            varclsReturnFunc = varItem;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Runs the outbound table scan once per filial, continuing past any filial that reports
        /// errors, in the same way as the inbound pass.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundAsync(intDatabase pclsDatabase,
            List<FilialView> pFilialList, Document? pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                foreach (FilialView varclsFilial in pFilialList)
                    varclsReturnFunc.AddRange(await funcGetDFeTableOutAsync(pclsDatabase,
                        varclsFilial, pclsDoc));
            }
            catch (Exception exception)
            {
                varclsReturnFunc.AddException(exception);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMessage, "funcGetOutBoundAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Pages through the exit table for one filial in the same way as the entry scan. Here the
        /// issue date bddataemissao drives the filter, the order and the pointer.
        /// </summary>
        private async Task<clsReturn> funcGetDFeTableOutAsync(intDatabase pclsDatabase,
            FilialView pclsFilial, Document? pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varDbaType = pclsDatabase.funcGetDbaType();
                // Uses its own pointer key, so inbound and outbound progress for a filial advance
                // separately.
                string varPointerStr = await funcGetDFePointerAsync(pclsFilial.CNPJ + "-VEF_EMP_TMOVSAI");
                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Procurando de documentos de saida", "funcGetDFeTableOutAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Definindo o template da Consulta SQL", "funcGetDFeTableOutAsync");

                // With no stored pointer, the lower bound is the current day, so a first run reads
                // only exits issued today or later. This differs from the 90-day start of the
                // entry scan.
                DateTime varDate = DateTime.Now;
                if (!clsFunction.IsEmpty(varPointerStr))
                    varDate = clsFunction.funcGetDate(varPointerStr);

                // The same key cleaning as the entry scan, so single-key lookups match keys stored
                // with separators.
                string varExprSql = "REPLACE(REPLACE(REPLACE(bdchavenfe, '-', ''), '/', ''), '.', '')";

                string varSqlTemplate = " " +
                                        "bdcodemp = " + pclsFilial.ExtIdent + " ";
                // Single-key mode: quotes are doubled, the date filter is not applied, and the
                // pointer is never saved for this call.
                if (pclsDoc != null)
                {
                    varSqlTemplate += " AND " + varExprSql + " = '" + (pclsDoc.Chave ?? "").Replace("'", "''") + "' ";
                }
                else
                {
                    // The same per-database date comparison as the entry scan, applied to
                    // bddataemissao, with rows on the pointer day read again.
                    if (clsFunction.IsEqual(varDbaType, "ORACLE"))
                        varSqlTemplate += String.Format(" AND to_char(bddataemissao, 'YYYY-MM-DD') >= '{0:yyyy-MM-dd}'", varDate);
                    else if (clsFunction.IsEqual(varDbaType, "SQLSERVER") || clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                        varSqlTemplate += String.Format(" AND bddataemissao >= cast('{0:yyyy-MM-dd}' as Date)", varDate);
                    else
                        varSqlTemplate += String.Format(" AND bddataemissao >= '{0:yyyy-MM-dd}'", varDate);

                    varSqlTemplate += funcGetSqlNotEmpty(varDbaType, "bdchavenfe");
                }
                string varSqlOrder =  " bddataemissao ASC";

                varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                    "--> Data base inicial : " + varPointerStr, "funcGetDFeTableOutAsync");

                bool varExitLoop = false;
                int varStartPosit = 0;
                // Table name built from the prefix and the lowercased row class name.
                string varTableName = varclsExtSyst.TableSufixName + typeof(vef_emp_tmovsai).Name.ToLower();
                while (!varExitLoop)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Comando SQL Template : " + varSqlTemplate, "funcGetDFeTableOutAsync");

                    // Pages of 1000 rows, with the offset advanced by each page's row count until
                    // a page comes back empty.
                    string varSqlStr = pclsDatabase.funcGetSqlPage<vef_emp_tmovsai>(varSqlTemplate, varSqlOrder,
                        1000, varStartPosit, null, varTableName);

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Comando SQL de Busca : " + varSqlStr, "funcGetDFeTableOutAsync");

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Get Documents from Database", "funcGetDFeTableOutAsync");

                    // The "SQLSERVER" type gets the same whole-statement uppercasing as the entry
                    // scan.
                    if (clsFunction.IsEqual(varDbaType, "SQLSERVER", true))
                        varSqlStr = varSqlStr.ToUpper();

                    IEnumerable<vef_emp_tmovsai>? varDocList =
                        await pclsDatabase.funcQueryAsync<vef_emp_tmovsai>(varSqlStr);
                    if (varDocList is null)
                    {
                        varExitLoop = true;
                        break;
                    }

                    if (varDocList.Count() <= 0)
                    {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                        "--> Process Document List", "funcGetDFeTableOutAsync");
                    // The list step saves the exit pointer and reports errors. An error ends this
                    // filial's paging.
                    clsReturn varclsReturnTmp = await funcGetOutBoundListAsync(pclsDatabase,
                        varDocList, pclsFilial, pclsDoc);
                    if (varclsReturnTmp.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTmp);
                        break;
                    }

                    // Advances by the number of rows returned, so a short page still moves the
                    // offset correctly before the final empty query.
                    varStartPosit += varDocList.Count();
                }
            }
            catch (Exception exception)
            {
                varclsReturnFunc.AddException(exception);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMessage, "funcGetDFeTableOutAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The exit counterpart of funcGetInBoundListItemAsync. It saves the issue-date pointer
        /// every 100 rows and at the end in full mode, and returns at the first error.
        /// </summary>
        private async Task<clsReturn> funcGetOutBoundListAsync(intDatabase pclsDatabase, IEnumerable<vef_emp_tmovsai> pDocList,
            FilialView pclsFilial, Document? pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 0;
                string varPointerStr = String.Empty;
                foreach (vef_emp_tmovsai varItem in pDocList)
                {
                    try
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Check Record Pointer Pointer", "funcGetOutBoundListAsync");
                        // As with entries, the date saved at the 101st row is that of the 100th.
                        // Single-document mode skips it.
                        if (varCounter >= 100 && !clsFunction.IsEmpty(varPointerStr) && pclsDoc is null)
                        {
                            await funcSetDFePointerAsync(pclsFilial.CNPJ + "-VEF_EMP_TMOVSAI", varPointerStr);
                            varCounter = 0;
                        }

                        varCounter++;
                        // Set before the skip checks, so skipped rows still advance the issue-date
                        // pointer.
                        varPointerStr = varItem.bddataemissao.ToString("yyyy-MM-dd");
                        varItem.bdchavenfe = clsFunction.funcClearSpecialCaracter(varItem.bdchavenfe).Trim();
                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Get TUsuario Information", "funcGetOutBoundListAsync");
                        tusuario? varclsTUsuario = await funcGetTUsuarioAsync(pclsDatabase, varItem.bdcodusu);
                        if (varclsTUsuario is null)
                            continue;

                        varclsTracer.funcTrace(LogLevel.Info, varclsExtSyst, "Conexão via " + _ConType,
                            "--> Process DocKey " + varItem.bdchavenfe, "funcGetOutBoundListAsync");

                        // The empty check must come before the length check, which would throw on
                        // a null key.
                        if (clsFunction.IsEmpty(varItem.bdchavenfe))
                            continue;

                        if (varItem.bdchavenfe.Length < 44)
                            continue;

                        // For exits, DtEntFisc is taken from bddatalan and DtRegFisc from the
                        // issue date, both formatted yyyy.MM.dd.
                        ExtDocModel varExtDocModelItem = new ExtDocModel()
                        {
                            Chave = varItem.bdchavenfe,
                            DtEntFisc = varItem.bddatalan.ToString("yyyy.MM.dd"),
                            DtRegFisc = varItem.bddataemissao.ToString("yyyy.MM.dd"),
                            UsRegFisc = varclsTUsuario.bdnomusu,
                            DcNumFisc = varItem.bdnumdocini.ToString()
                        };

                        // Only error results are merged; the document number is passed on as text.
                        clsReturn varclsReturnTmpItem = await funcProcessDocAsync(pclsFilial,
                            varExtDocModelItem, pclsDoc);
                        if (varclsReturnTmpItem.HasError)
                            varclsReturnFunc.AddRange(varclsReturnTmpItem);
                    }
                    catch (Exception exception)
                    {
                        string varError = "Erro " + exception.Message + " on Object " +
                                          JsonConvert.SerializeObject(varItem);
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varError, exception));
                    }

                    // The first error ends the page and prevents the end-of-page pointer save.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;
                }

                // Records the last row's issue date so the next run starts from that day.
                if (!clsFunction.IsEmpty(varPointerStr) && pclsDoc is null)
                    await funcSetDFePointerAsync(pclsFilial.CNPJ + "-VEF_EMP_TMOVSAI",
                        varPointerStr);
            }
            catch (Exception exception)
            {
                varclsReturnFunc.AddException(exception);
            }

            if (varclsReturnFunc.HasError)
            {
                string varMessage = varclsReturnFunc.funcGetAllMessageResult(true);
                varclsTracer.funcTrace(LogLevel.Error, varclsExtSyst, "Conexão via " + _ConType,
                    "-> Erro " + varMessage, "funcGetOutBoundListAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Row shape for the company query. Property names match the columns selected there.
        /// </summary>
        private class tempresas
        {
            public int bdcodemp { get; set; }
            public string? bdcnpjemp { get; set; }
        }

        /// <summary>
        /// Row shape for the company reference query: the name, bdieemp and the city code that
        /// leads to the state lookup.
        /// </summary>
        private class tempresas_ref
        {
            public string? bdnomemp { get; set; }
            public string? bdieemp { get; set; }
            public int bdcodcid { get; set; }
        }

        /// <summary>
        /// Row shape for the state query: only the abbreviation that is matched to a local Estado.
        /// </summary>
        private class tuf
        {
            public string? bdsiglauf { get; set; }
        }

        /// <summary>
        /// Row shape for the city query. Only bdcoduf is selected, so bdcodcid keeps its default
        /// value.
        /// </summary>
        private class tcidade
        {
            public int bdcodcid { get; set; }
            public int bdcoduf { get; set; }
        }

        /// <summary>
        /// Entry table row. The entry date drives the filter, the order and the pointer, and
        /// bdcodusu drives the user lookup.
        /// </summary>
        private class vef_emp_tmovent
        {
            public int bdcodemp { get; set; }
            public int bdnumdocini { get; set; }
            public string? bdchavenfe { get; set; }
            public DateTime bddataentradaent { get; set; }
            public DateTime bddatalan { get; set; }
            public int bdcodusu { get; set; }
        }

        /// <summary>
        /// Exit table row. Unlike the entry row, the issue date bddataemissao drives the filter,
        /// the order and the pointer.
        /// </summary>
        private class vef_emp_tmovsai
        {
            public int bdcodemp { get; set; }
            public int bdnumdocini { get; set; }

            public string? bdchavenfe { get; set; }
            public DateTime bddataemissao { get; set; }
            public DateTime bddatalan { get; set; }
            public int bdcodusu { get; set; }
        }

        /// <summary>
        /// Row shape for the user query. The name becomes UsRegFisc in the ExtDocModel.
        /// </summary>
        private class tusuario
        {
            public int bdcodusu { get; set; }
            public string? bdnomusu { get; set; }
        }
    }
}
