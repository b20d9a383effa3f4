using data.fiscal.io;

using srv.fiscal.io.Connect.AuditorNet.Models;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

using util.fiscal.io;

using static srv.fiscal.io.clsSrvGeral;

namespace srv.fiscal.io.Connect.AuditorNet
{
    /// <summary>
    /// Each instance serves one external system record, whose DFeDocIn, DFeDocOut, DFeFilial and
    /// ForAllCompanies fields switch whole stages on or off, as the methods below show.
    /// </summary>
    public class clsAuditorNetService : clsAbsConnect, intConnectType
    {
        /// <summary>
        /// Only stores the system and tracer; no database is opened until an execute method runs.
        /// _ConType joins SysType and DbaType, e.g. "X" and "Y" give "X - Y".
        /// </summary>
        public clsAuditorNetService(ExtSyst pclsExtSyst, clsTraceService pclsTracer)
        {
            varclsExtSyst = pclsExtSyst;
            varclsTracer = pclsTracer;

            _ConType = varclsExtSyst.SysType + " - " + varclsExtSyst.DbaType;
        }

        /// <summary>
        /// Shared by ExtIdent ("EMPRESA_FILIAL", split again in funcSyncDocsAsync) and by pointer
        /// keys ("TABLE_CNPJ"), so changing it breaks the split of stored ExtIdents and the lookup
        /// of stored pointers.
        /// </summary>
        public const char EXT_IDENT_SEPARATOR = '_';
        public const string CONNECTION_NAME = "AS Sistemas: Auditor Net";
        public const string CONNECTION_ID = "AUDITOR_NET";

        /// <summary>
        /// Targeted run for given documents: companies are not synced, and each document is
        /// searched by access key in every branch table of its company, so no pointer moves. An
        /// empty list only opens and closes the database.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Starts as an object rather than null, so the CNPJ comparison below has something to
            // read on the first document.
            FilialView varclsFilial = new FilialView();
            try
            {
                funcSetLog("-> Iniciando execução da tarefa");
                funcSetLog("-> Tentando abrir a conexão com base de dados");

                // clsDbaFactory picks the database class from the external system's settings; the
                // open here and the close at the end of the try bracket all work on this
                // connection.
                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                // On a failed open the open result itself is returned, and no document is touched.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                funcSetLog("-> Iniciando sincronização de empresas");
                funcSetLog("-->  Obtem a Lista de Empresas para processamento");

                List<FilialView> varFilialList = new List<FilialView>();

                foreach (Document varclsDoc in pDocList)
                {
                    // A null left by an earlier funcGetFilialAsync lookup is replaced here, so the
                    // CNPJ comparison below never reads a null reference.
                    if (varclsFilial == null)
                    {
                        varclsFilial = new FilialView();
                    }
                    // The branch list is reloaded only when the document's CNPJ differs from the
                    // previous one, so grouping documents by company avoids repeated lookups.
                    if (!varclsFilial.CNPJ.IsEqual(varclsDoc.Filial))
                    {
                        // Company and branch list are refreshed together, so varFilialList always
                        // belongs to the company in varclsFilial.
                        varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDoc.Filial, false);
                        varFilialList = await funcGetFilialListAsync(varclsFilial);
                    }
                    // Results of each document are appended; an error in one document does not
                    // stop the next, because funcSyncDocsAsync returns its errors instead of
                    // throwing.
                    varclsReturnFunc.AddRange(await funcSyncDocsAsync(varclsDatabase, varFilialList, varclsDoc));
                }

                // Close errors are merged into the run's result rather than replacing it.
                clsReturn varclsClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsClose);
            }
            catch (System.Exception ex)
            {
                // An exception here ends the run: it is logged, stored in the result, and the
                // documents after the failing one are not processed.
                funcSetLog("-> Erro ao sincronizar dados: " + ex.Message);
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Scheduled full run: open, sync companies, load the branch list by passing null, then
        /// sync each document table from its date pointer.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                funcSetLog("-> Iniciando execução da tarefa");
                funcSetLog("-> Tentando abrir a conexão com base de dados");

                intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync(varclsExtSyst);
                // The open result becomes the base result, so messages from a successful open
                // travel on with the rest.
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                funcSetLog("-> Iniciando sincronização de empresas");

                // Companies are synced before reading the branch list so newly registered
                // companies get their documents in the same run.
                clsReturn varclsReturn = await funcSyncCompanies(varclsDatabase);

                // Company errors are kept but do not stop the document sync that follows.
                varclsReturnFunc.AddRange(varclsReturn);

                funcSetLog("-> Sincronização de empresas finalizada");
                funcSetLog("--> Obtem a Lista de Empresas para processamento");

                List<FilialView> varFilialList = await funcGetFilialListAsync(null);
                funcSetLog("-> Iniciando sincronização dos documentos");

                // pclsDoc is left out here, so funcSyncDocsAsync and funcProcessDocAsync take
                // their date-pointer path.
                varclsReturnFunc.AddRange(await funcSyncDocsAsync(varclsDatabase, varFilialList));

                clsReturn varclsClose = await varclsDatabase.funcCloseAsync();
                varclsReturnFunc.AddRange(varclsClose);
            }
            catch (System.Exception ex)
            {
                // Same handling as the targeted overload: the exception is logged and returned,
                // not rethrown.
                funcSetLog("-> Erro ao sincronizar dados: " + ex.Message);
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Walks branches in list order; for each branch with a usable ExtIdent it runs inbound
        /// NFe, then outbound NFe, CTe and MDFe. A failing type is logged and recorded, yet the
        /// next type and branch still run, since each wrapper returns errors instead of throwing. A
        /// null pclsDoc means a pointer-driven scan; otherwise every table of every listed branch
        /// is searched for that one key.
        /// </summary>
        private async Task<clsReturn> funcSyncDocsAsync(intDatabase pclsDatabase, List<FilialView> pFilialList, Document pclsDoc = null)
        {
            clsReturn varclsReturn = new clsReturn();
            try
            {
                foreach (var filial in pFilialList)
                {
                    funcSetLog("funcSyncDocsAsync -> Extraindo ids externos");
                    // e.g. "3_12" gives ["3","12"]; an ExtIdent with no separator gives a single
                    // element.
                    string[] extIdent = filial.ExtIdent.Split(EXT_IDENT_SEPARATOR);
                    // Companies whose ExtIdent lacks a separator are skipped silently; ExtIdent is
                    // written as EMPRESA_FILIAL when the company is saved on the monitor.
                    if (extIdent.Count() >= 2)
                    {
                        // Table suffix is the first and last ext-ident parts zero-padded to 2 and
                        // 3 digits, e.g. ExtIdent "1_5" gives "01005", so CMPNFREC is read from
                        // CMPNFREC01005. Middle parts are ignored when there are more than two.
                        string varTableSufix = extIdent.First().PadLeft(2, '0') + extIdent.Last().PadLeft(3, '0');
                        funcSetLog("funcSyncDocsAsync -> Sufixo do nome das tabelas para empresa " + filial.CNPJ + ": " + varTableSufix);

                        // Inbound NFes run only when DFeDocIn is set; outbound NFe, CTe and MDFe
                        // all depend on DFeDocOut.
                        if (!varclsExtSyst.DFeDocIn.IsEmpty())
                        {
                            funcSetLog("funcSyncDocsAsync -> Processando NFes de entrada:");
                            // Only errors are merged into the result; a successful result from a
                            // type is dropped here, so its messages do not reach the caller.
                            clsReturn varReturn = await funcProcessInboundNFeAsync(pclsDatabase, filial, pclsDoc, varTableSufix);
                            if (varReturn.HasError)
                            {
                                varclsReturn.AddRange(varReturn);
                                funcSetLog("funcSyncDocsAsync-> Erro ao processar NFes de entrada: " + varReturn.funcGetAllMessageResult(true));
                            }
                            funcSetLog("funcSyncDocsAsync -> Processamento de NFes de entrada Finalizado");

                        }

                        if (!varclsExtSyst.DFeDocOut.IsEmpty())
                        {
                            funcSetLog("funcSyncDocsAsync -> Processando NFes de saída:");
                            // Outbound NFe, CTe and MDFe share the DFeDocOut switch and the same
                            // table suffix as the inbound pass.
                            clsReturn varReturn = await funcProcessOutboundNFeAsync(pclsDatabase, filial, pclsDoc, varTableSufix);
                            if (varReturn.HasError)
                            {
                                varclsReturn.AddRange(varReturn);
                                funcSetLog("funcSyncDocsAsync-> Erro ao processar NFes de saída: " + varReturn.funcGetAllMessageResult(true));
                            }
                            funcSetLog("funcSyncDocsAsync -> Processamento de NFes de saída Finalizado");
                            funcSetLog("funcSyncDocsAsync -> Processando CTes de saída:");
                            // Runs even when outbound NFe failed, since only HasError is checked
                            // for logging and nothing returns early.
                            clsReturn varReturn2 = await funcSyncOutboundCtesAsync(pclsDatabase, filial, pclsDoc, varTableSufix);
                            if (varReturn2.HasError)
                            {
                                varclsReturn.AddRange(varReturn2);
                                funcSetLog("funcSyncDocsAsync-> Erro ao processar CTes: " + varReturn2.funcGetAllMessageResult(true));
                            }
                            funcSetLog("funcSyncDocsAsync -> Processamento de CTes de saída Finalizado");
                            funcSetLog("funcSyncDocsAsync -> Processando MDFes de saída:");
                            clsReturn varReturn3 = await funcSyncOutboundMDFeAsync(pclsDatabase, filial, pclsDoc, varTableSufix);
                            if (varReturn3.HasError)
                            {
                                varclsReturn.AddRange(varReturn3);
                                funcSetLog("funcSyncDocsAsync-> Erro ao processar MDFes: " + varReturn3.funcGetAllMessageResult(true));
                            }
                            funcSetLog("funcSyncDocsAsync -> Processamento de MDFes de saída Finalizado");
                        }

                    }
                }
            }
            catch (System.Exception e)
            {
                // Only an exception outside the wrappers lands here, and it ends the remaining
                // branches of this call.
                funcSetLog("funcSyncDocsAsync -> Erro gerado no processamento de documentos:" + e.Message);
                varclsReturn.AddException(e);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Reads FATMANIF plus suffix, filtered by DATAEMISSAO and ordered by CONT_MANIFESTO. Both
        /// ExtDocModel dates come from the emission date, the number is the manifest counter and
        /// the user code is USUARIO.
        /// </summary>
        private async Task<clsReturn> funcSyncOutboundMDFeAsync(intDatabase pclsDatabase, FilialView filial, Document pclsDoc, string tableSufix)
        {
            clsReturn varclsReturn = new clsReturn();
            try
            {
                funcSetLog("funcSyncOutboundMDFeAsync -> Iniciando processamento dos documentos");
                // The column names are passed as strings; the date one must also be a property
                // name of FATMANIF, because funcProcessDocAsync reads it back by reflection for
                // the pointer.
                clsReturn varReturn = await funcProcessDocAsync<FATMANIF>(pclsDatabase,
                                                             filial,
                                                             pclsDoc,
                                                             tableSufix,
                                                             "CHAVEACESSOMDFE",
                                                             "DATAEMISSAO",
                                                             "CONT_MANIFESTO",
                                                             doc => new ExtDocModel
                                                             {
                                                                 Chave = doc.CHAVEACESSOMDFE.funcClear(),
                                                                 DcNumFisc = doc.CONT_MANIFESTO.ToString(),
                                                                 DtEntFisc = !doc.DATAEMISSAO.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATAEMISSAO) : "",
                                                                 DtRegFisc = !doc.DATAEMISSAO.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATAEMISSAO) : "",

                                                             },
                                                             doc => $"{doc.USUARIO}");

                // Only errors are passed up to funcSyncDocsAsync, which logs them by type.
                if (varReturn.HasError)
                {
                    varclsReturn.AddRange(varReturn);
                }
            }
            catch (System.Exception e)
            {
                varclsReturn.AddException(e);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Same pattern as the MDFe wrapper on FATCNHTR, using DATAEMISSAO for both dates and
        /// CONT_CONHECIMENTO as number and page order.
        /// </summary>
        private async Task<clsReturn> funcSyncOutboundCtesAsync(intDatabase pclsDatabase, FilialView filial, Document pclsDoc, string tableSufix)
        {
            clsReturn varclsReturn = new clsReturn();
            try
            {
                funcSetLog("funcSyncOutboundCtesAsync -> Iniciando processamento dos documentos");
                // DATAEMISSAO here must match a FATCNHTR property, since the pointer is read by
                // reflection from that name.
                clsReturn varReturn = await funcProcessDocAsync<FATCNHTR>(pclsDatabase,
                                                             filial,
                                                             pclsDoc,
                                                             tableSufix,
                                                             "CHAVEACESSOCTE",
                                                             "DATAEMISSAO",
                                                             "CONT_CONHECIMENTO",
                                                             doc => new ExtDocModel
                                                             {
                                                                 Chave = doc.CHAVEACESSOCTE.funcClear(),
                                                                 DcNumFisc = doc.CONT_CONHECIMENTO.ToString(),
                                                                 DtEntFisc = !doc.DATAEMISSAO.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATAEMISSAO) : "",
                                                                 DtRegFisc = !doc.DATAEMISSAO.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATAEMISSAO) : "",

                                                             },
                                                             doc => $"{doc.USUARIO}");

                if (varReturn.HasError)
                {
                    varclsReturn.AddRange(varReturn);
                }
            }
            catch (System.Exception e)
            {
                varclsReturn.AddException(e);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Outbound NFe dates and pointer come from DATACADASTRO, so the FATNOTAF pointer follows
        /// when the invoice was registered, not an emission date.
        /// </summary>
        private async Task<clsReturn> funcProcessOutboundNFeAsync(intDatabase pclsDatabase, FilialView filial, Document pclsDoc, string tableSufix)
        {
            clsReturn varclsReturn = new clsReturn();
            try
            {
                funcSetLog("funcProcessOutboundNFeAsync -> Iniciando processamento dos documentos");
                clsReturn varReturn = await funcProcessDocAsync<FATNOTAF>(pclsDatabase,
                                                             filial,
                                                             pclsDoc,
                                                             tableSufix,
                                                             "CHAVEACESSONFE",
                                                             "DATACADASTRO",
                                                             "CONT_NOTA",
                                                             doc => new ExtDocModel
                                                             {
                                                                 Chave = doc.CHAVEACESSONFE.funcClear(),
                                                                 DcNumFisc = doc.CONT_NOTA.ToString(),
                                                                 DtEntFisc = !doc.DATACADASTRO.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATACADASTRO) : "",
                                                                 DtRegFisc = !doc.DATACADASTRO.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATACADASTRO) : "",

                                                             },
                                                             doc => $"{doc.USUARIO}");

                if (varReturn.HasError)
                {
                    varclsReturn.AddRange(varReturn);
                }
            }
            catch (System.Exception e)
            {
                varclsReturn.AddException(e);
            }
            return varclsReturn;
        }

        /// <summary>
        /// The only wrapper whose dates differ: DtEntFisc comes from DATAENTRADA and DtRegFisc from
        /// DATACADASTRO, while the pointer follows DATE_COLUMN, i.e. DATAENTRADA. Column names come
        /// from the CMPNFREC constants.
        /// </summary>
        private async Task<clsReturn> funcProcessInboundNFeAsync(intDatabase pclsDatabase, FilialView filial, Document pclsDoc, string tableSufix)
        {
            clsReturn varclsReturn = new clsReturn();
            try
            {
                funcSetLog("funcProcessInboundNFeAsync -> Iniciando processamento dos documentos");
                clsReturn varReturn = await funcProcessDocAsync<CMPNFREC>(pclsDatabase,
                                                             filial,
                                                             pclsDoc,
                                                             tableSufix,
                                                             CMPNFREC.KEY_COLUMN,
                                                             CMPNFREC.DATE_COLUMN,
                                                             CMPNFREC.ID_COLUMN,
                                                             doc => new ExtDocModel
                                                             {
                                                                 Chave = doc.CHAVEACESSONFE.funcClear(),
                                                                 DcNumFisc = doc.CONT_NOTA.ToString(),
                                                                 DtEntFisc = !doc.DATAENTRADA.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATAENTRADA) : "",
                                                                 DtRegFisc = !doc.DATACADASTRO.IsEmpty() ? funcConvBdDateToFiscalFormat(doc.DATACADASTRO) : "",

                                                             },
                                                             doc => $"{doc.USUARIOCADASTROU}");

                // As in the other wrappers, a successful result is not copied.
                if (varReturn.HasError)
                {
                    varclsReturn.AddRange(varReturn);
                }
            }
            catch (System.Exception e)
            {
                varclsReturn.AddException(e);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Each of these helpers gives the pointer key funcProcessDocAsync uses for that table,
        /// e.g. "FATMANIF_" plus the CNPJ; the table names must equal the model class names for the
        /// keys to match.
        /// </summary>
        public static string funcGetMDFePointerName(string cnpj)
        {
            return funcGetDfePointerName("FATMANIF", cnpj);
        }

        public static string funcGetCtePointerName(string cnpj)
        {
            return funcGetDfePointerName("FATCNHTR", cnpj);
        }

        public static string funcGetOutboundNfePointerName(string cnpj)
        {
            return funcGetDfePointerName("FATNOTAF", cnpj);
        }

        public static string funcGetInboundNfePointerName(string cnpj)
        {
            return funcGetDfePointerName("CMPNFREC", cnpj);
        }

        /// <summary>
        /// Pointer key is table name, separator, CNPJ, e.g. "FATNOTAF_12345678000199";
        /// funcProcessDocAsync builds the same key from typeof(T).Name.
        /// </summary>
        static string funcGetDfePointerName(string tableName, string cnpj)
        {
            // The CNPJ is used exactly as given, so callers must pass the same form stored in
            // FilialView.CNPJ.
            return $"{tableName}{EXT_IDENT_SEPARATOR}{cnpj}";
        }
        /// <summary>
        /// T's class name is the base table name and its properties receive the selected columns;
        /// the table read is typeof(T).Name plus tableSufix. Each loop pass builds a filter from
        /// the pointer or the key, reads a page, fetches each row's user, adapts the row, passes it
        /// on and may save the pointer. The loop repeats while a page is full and returns at the
        /// first document error.
        /// </summary>
        private async Task<clsReturn> funcProcessDocAsync<T>(intDatabase pclsDatabase,
                                    FilialView filial, Document pclsDoc,
                                    string tableSufix,
                                    string docKeyColumn,
                                    string dateColumn,
                                    string idColumn,
                                    System.Func<T, ExtDocModel> funcAdapt,
                                    System.Func<T, string> funcGetUserId) where T : new()
        {
            // The user code is appended after a space, e.g. code 17 gives "... where CODIGO = 17".
            string varUserTableBaseCode = "SELECT * FROM AUDUSUAR where CODIGO =";
            clsReturn varclsReturn = new clsReturn();
            string tableName = typeof(T).Name;
            try
            {
                // varStart counts rows processed in this call across all pages; it is both the
                // paging offset and the counter for the save every 20 rows.
                int varStart = 0;
                // Holds the raw date of the last processed row; it stays empty when no row is
                // processed, which keeps the final save from running.
                string currentPointer = string.Empty;
                // Read once before the loop; saves made while paging do not change varPointerDate
                // for later pages, so every page uses the same date filter.
                string inboundPointer = await funcGetDFePointerAsync($"{typeof(T).Name}{EXT_IDENT_SEPARATOR}{filial.CNPJ}");
                while (true)
                {
                    // With no stored pointer the scan starts 90 days back from now. The filter is
                    // ">=" on a date, so rows on the pointer day are read again on the next run.
                    DateTime varPointerDate = DateTime.Now.AddDays(-90);
                    // funcGetDate parses the stored text, which funcConvBdDateToFiscalFormat
                    // writes as yyyy.MM.dd, e.g. "2023.04.05".
                    if (!inboundPointer.IsEmpty())
                    {
                        varPointerDate = inboundPointer.funcGetDate();
                    }

                    string filter = string.Empty;
                    if (pclsDoc != null)
                    {
                        // A single-document run filters by access key instead of date; quotes are
                        // doubled so the key stays inside the SQL literal.
                        filter = $"{docKeyColumn} = '{pclsDoc.Chave?.Replace("'", "''")}'";
                    }
                    else
                    {
                        // e.g. a stored pointer of 2023.04.05 on CMPNFREC gives DATAENTRADA >=
                        // '2023-04-05'.
                        filter = $"{dateColumn} >= '{varPointerDate.ToString("yyyy-MM-dd")}'";
                    }
                    // Pages are 1000 rows ordered by idColumn, while continuation below compares
                    // with PERPAGE. varStart counts processed rows and serves as the page offset.
                    string varSql = pclsDatabase.funcGetSqlPage<T>(filter, idColumn, 1000, varStart, null, $"{tableName}{tableSufix}");
                    funcSetLog($"funcProcessDocAsync -> Query de processamento dos documentos: {varSql}");
                    var varInBoundList = await pclsDatabase.funcQueryAsync<T>(varSql);

                    // An empty page ends the loop; a key search that finds nothing in this
                    // branch's table stops here too.
                    if (varInBoundList.Count() != 0)
                    {
                        foreach (T doc in varInBoundList)
                        {
                            // The lambda renders the user column as text, e.g. USUARIO 17 gives
                            // "17"; an int 0 gives "0" and is still looked up.
                            string varUserCode = funcGetUserId(doc);
                            funcSetLog($"funcProcessDocAsync -> Codigo do usuario obtido: {varUserCode}");
                            AUDUSUAR varUser = null;
                            if (!varUserCode.IsEmpty())
                            {
                                // User code is concatenated straight into the SQL; an empty code
                                // leaves the user name null.
                                varUser = (await pclsDatabase.funcQueryAsync<AUDUSUAR>(varUserTableBaseCode + " " + varUserCode))?.FirstOrDefault();
                                funcSetLog($"funcProcessDocAsync -> Usuario retornado: {varUser?.NOME}");
                            }
                            funcSetLog($"funcProcessDocAsync -> Obtendo modelo adaptado do documento:");
                            // The adapter fills key, number and dates; the user name is set
                            // afterwards and overrides whatever UsRegFisc held.
                            ExtDocModel varDoc = funcAdapt(doc);
                            varDoc.UsRegFisc = varUser?.NOME;
                            funcSetLog($"funcProcessDocAsync -> Iniciando processamento do documento {varDoc.Chave}");
                            // The non-generic overload gets the branch, the adapted document and
                            // the original pclsDoc, which is null on pointer scans.
                            clsReturn varReturn = await funcProcessDocAsync(filial, varDoc, pclsDoc);
                            if (varReturn.HasError)
                            {
                                varclsReturn.AddRange(varReturn);
                            }
                            // Stops the whole table at the first document that fails, leaving the
                            // pointer at its last saved value so the next run retries from there.
                            if (varclsReturn.HasError)
                            {
                                return varclsReturn;
                            }
                            funcSetLog($"funcProcessDocAsync -> Processamento finalizado");
                            // The pointer is the raw value of the date column of the last
                            // processed row, read by reflection, so dateColumn must name a
                            // property of T.
                            currentPointer = typeof(T).GetProperty(dateColumn)?.GetValue(doc)?.ToString();
                            // The pointer is saved only every 20th document (varStart 0, 20,
                            // 40...) to limit writes. A crash between saves reprocesses from the
                            // last saved date, so document processing has to tolerate repeats.
                            // Single-document runs never move the pointer.
                            if (currentPointer != null && varStart % 20 == 0 && pclsDoc == null)
                            {
                                funcSetLog($"funcProcessDocAsync -> Definindo valor do ponteiro atual: {currentPointer}");
                                // The stored value is the converted yyyy.MM.dd date, not the raw
                                // column text; when conversion gives empty, an empty string is
                                // passed. Trace for 45 rows: saves follow the 1st, 21st and 41st
                                // rows, then the final save after the loop stores the 45th row's
                                // date.
                                await funcSetDFePointerAsync($"{tableName}{EXT_IDENT_SEPARATOR}{filial.CNPJ}", funcConvBdDateToFiscalFormat(currentPointer));
                            }
                            // Incremented only after a successful row, so an early return leaves
                            // the count at the rows that passed.
                            varStart++;
                        }
                        funcSetLog($"funcProcessDocAsync -> Numero de documentos processados: {varInBoundList.Count()}");
                        // A full page means more rows may remain, so the next page is read from
                        // offset varStart; a shorter page ends the scan.
                        if (varInBoundList.Count() >= PERPAGE)
                        {
                            continue;
                        }
                        else
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                // After a full pass the final pointer is written when a row gave one; with no row
                // read the stored pointer stays.
                if (pclsDoc == null && !currentPointer.IsEmpty())
                {
                    funcSetLog($"funcProcessDocAsync -> Definindo valor do ponteiro final: {currentPointer}");
                    // Same key and conversion as the periodic save, so it overwrites the last
                    // periodic value with the date of the last row.
                    await funcSetDFePointerAsync($"{tableName}{EXT_IDENT_SEPARATOR}{filial.CNPJ}", funcConvBdDateToFiscalFormat(currentPointer));
                }

                funcSetLog($"funcProcessDocAsync -> Processamento de documentos finalizado para a tabela {tableName + tableSufix}");
                funcSetLog($"--------------------------------------------------------------------");
            }
            catch (System.Exception ex)
            {
                funcSetLog($"funcProcessDocAsync -> Erro gerado no processamento de documentos: {ex.Message}");
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }
        /// <summary>
        /// funcGetBrlDate is tried first on the raw text; empty input gives an empty result, which
        /// cannot match 1999.01.01, so it stays empty.
        /// </summary>
        private string funcConvBdDateToFiscalFormat(string pBdDate)
        {
            string varDataAdc = string.Empty;
            // exception keeps the input with null turned into empty, for the second parse attempt
            // below.
            string exception = pBdDate ?? "";
            if (pBdDate.IsEmpty())
            {
                varDataAdc = string.Empty;
            }
            else
            {
                varDataAdc = pBdDate.funcGetBrlDate().ToString("yyyy.MM.dd");
            }
            // A result of 1999.01.01 is taken as a failed Brazilian-format parse, so the raw value
            // is parsed again with the general date parser; if that also yields 1999.01.01 the
            // date is returned empty. Output format is yyyy.MM.dd, e.g. "2023.04.05".
            if (varDataAdc.IsEqual("1999.01.01"))
            {
                varDataAdc = exception.funcGetDate().ToString("yyyy.MM.dd");
            }

            if (varDataAdc.IsEqual("1999.01.01"))
            {
                varDataAdc = string.Empty;
            }
            return varDataAdc;
        }

        /// <summary>
        /// Pages through GERJURID above the stored filial pointer, finds each company's first
        /// active branch and its state, and registers or updates the company on the monitor. Pages
        /// repeat while one holds PERPAGE or more rows. An error saving one company is collected
        /// and the rest go on; a query exception ends the sync.
        /// </summary>
        private async Task<clsReturn> funcSyncCompanies(intDatabase pclsDatabase)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            IEnumerable<GERJURID> empresas;
            try
            {
                int varStart = 0;
                // The pointer holds the last CODIGO seen as text, e.g. "250" gives " AND CODIGO >
                // 250" below.
                string varPointerStr = await funcGetFilialPointerAsync();
                do
                {
                    // Company paging resumes after the last CODIGO seen, stored as the filial
                    // pointer; varPointerStr is updated per row, so each page starts at offset 0.
                    string varPointerSql = string.IsNullOrEmpty(varPointerStr) ? string.Empty : " AND CODIGO > " + varPointerStr;
                    funcSetLog($"funcSyncCompanies -> Gerando query de busca de empresas:");
                    // Only ERP companies with a non-empty CGC are read.
                    string varSql = pclsDatabase.funcGetSqlPage<GERJURID>("CGC <> ''" + varPointerSql, "CODIGO", 1000, 0);
                    funcSetLog($"funcSyncCompanies -> Query gerada: " + varSql);
                    empresas = await pclsDatabase.funcQueryAsync<GERJURID>(varSql);

                    funcSetLog($"funcSyncCompanies -> Número de empresas retornadas: {empresas?.Count()}");

                    // null or empty ends the loop before the while test reads Count; the final
                    // pointer save after the loop still runs.
                    if (empresas == null || empresas.Count() == 0)
                    {
                        break;
                    }

                    foreach (GERJURID item in empresas)
                    {
                        funcSetLog($"funcSyncCompanies -> Iniciando busca de filial");
                        // The branch is looked up for every company, but only one with an active
                        // branch reaches the save below.
                        CFGFILIA filial = await funcGetFilialAsync(pclsDatabase, item);

                        // Pointer saved every 20 companies and once more after the loop with the
                        // last CODIGO read.
                        if (varStart % 20 == 0)
                        {
                            await funcSetFilialPointerAsync($"{item.CODIGO}");
                        }

                        varStart++;
                        // The pointer advances for every company, even one without an active
                        // branch, so such a company is not read again on later runs.
                        varPointerStr = $"{item.CODIGO}";

                        if (filial != null)
                        {
                            funcSetLog($"funcSyncCompanies -> Filial retornada");
                            funcSetLog($"funcSyncCompanies -> Iniciando busca de estado");
                            // State comes from GERVSEND by the branch's CODPESSOA; when none is
                            // found, a newly inserted company gets no state.
                            GERVSEND estado = (await pclsDatabase.funcQueryAsync<GERVSEND>($"select CODIGO, SIGLAESTADO from GERVSEND where CODIGO = {filial.CODPESSOA}"))?.FirstOrDefault();
                            funcSetLog($"funcSyncCompanies -> Estado encontrado: {estado?.SIGLAESTADO}");
                            funcSetLog($"funcSyncCompanies -> Iniciando busca Salvamento dos dados da empresa");

                            // Only failures are kept, so companies that save cleanly add nothing
                            // to the result.
                            clsReturn varclsReturn = await funcSaveExtFilialOnMonitor(item, filial, estado);
                            if (varclsReturn.HasError)
                            {
                                varclsReturnFunc.AddRange(varclsReturn);
                            }
                        }
                    }
                } while (empresas.Count() >= PERPAGE);
                // Written after the last page with the last CODIGO read; when nothing new was
                // read, varPointerStr still holds the value loaded at the start and that value is
                // written back.
                await funcSetFilialPointerAsync(varPointerStr ?? "");

                funcSetLog("funcSyncCompanies -> Sincronização de empresas finalizada");
            }
            catch (System.Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcSaveExtFilialOnMonitor(GERJURID empresa, CFGFILIA filial, GERVSEND estado)
        {
            clsReturn varclsReturn = new clsReturn();
            // With DFeFilial empty nothing is written and an empty result is returned, yet
            // funcSyncCompanies still moves the pointer past the company.
            if (varclsExtSyst.DFeFilial.IsEmpty())
            {
                return varclsReturn;
            }
            funcSetLog("funcSaveExtFilialOnMonitor -> Iniciando processo de sincronização de dados da empresa");
            try
            {
                funcSetLog("funcSaveExtFilialOnMonitor -> Removendo caracteres especiais do CNPJ");
                // The cleaned CNPJ is the key both for the link to this external system and for
                // the monitor's company lookup.
                string varcnpj = empresa.CGC.funcClear();

                // Unless ForAllCompanies is set, only companies already linked to this external
                // system by CNPJ are registered.
                if (varclsExtSyst.ForAllCompanies.IsEmpty() && await _clsDataExtSystFilial.funcGetItemByKeyAsync(varclsExtSyst.ID, varcnpj) == null)
                {
                    return varclsReturn;
                }
                funcSetLog("funcSaveExtFilialOnMonitor -> Buscando empresa " + varcnpj + " na base de dados da ZalsaRia");
                // A company already on the monitor keeps its name, CNPJ and state; only ExtIdent
                // changes below.
                FilialView varMonitorDbFilial = await _clsDataFilial.funcGetItemByKeyAsync(varcnpj, false);
                bool IsInsert = false;

                // New companies take name, CNPJ and state from the ERP; existing ones only have
                // ExtIdent refreshed.
                if (varMonitorDbFilial == null)
                {
                    funcSetLog("funcSaveExtFilialOnMonitor -> Empresa não encontrada, preenchendo dados da empresa");
                    varMonitorDbFilial = new FilialView();
                    varMonitorDbFilial.Nome = empresa.FANTASIA;
                    varMonitorDbFilial.CNPJ = varcnpj;
                    // GetUFCode turns the state row into the monitor's state code; a missing state
                    // leaves Estado null.
                    varMonitorDbFilial.Estado = estado != null ? await estado.GetUFCode() : null;
                    IsInsert = true;
                }

                funcSetLog("funcSaveExtFilialOnMonitor -> Salvando dados de identificação externos da empresa");
                // Rebuilt on every sync, e.g. EMPRESA 1 and FILIAL 5 give "1_5", which
                // funcSyncDocsAsync turns into table suffix "01005".
                varMonitorDbFilial.ExtIdent = $"{filial.EMPRESA}{EXT_IDENT_SEPARATOR}{filial.FILIAL}";

                // Existing companies are updated with the second argument true; new ones go
                // through the insert branch.
                if (!IsInsert)
                {
                    await _clsDataFilial.funcUpdateAsync(varMonitorDbFilial, true);
                }
                else if (!varclsExtSyst.DFeFilial.IsEmpty())
                {
                    await _clsDataFilial.funcInsertAsync(varMonitorDbFilial);
                }

            }
            catch (System.Exception e)
            {
                varclsReturn.AddException(e);
            }
            return varclsReturn;
        }

        /// <summary>
        /// The branch found here supplies EMPRESA and FILIAL for ExtIdent and CODPESSOA for the
        /// state lookup.
        /// </summary>
        private async Task<CFGFILIA> funcGetFilialAsync(intDatabase pclsDatabase, GERJURID empresa)
        {
            funcSetLog($"funcGetFilialAsync-> Gerando query para busca de filial:");
            // Takes the first active branch of the company, ordered by EMPRESA; null when there is
            // none, and the company is then not saved.
            string varInboundSql = pclsDatabase.funcGetSqlPage<CFGFILIA>($"CODPESSOA = {empresa.CODIGO} AND SITUACAO='A'", CFGFILIA.ID_COLUMN, 1, 0);
            funcSetLog($"funcSyncCompanies -> Query gerada: " + varInboundSql);
            // Page size 1 from offset 0 limits the query to one row, which FirstOrDefault returns.
            return (await pclsDatabase.funcQueryAsync<CFGFILIA>(varInboundSql))?.FirstOrDefault();
        }
    }
}
