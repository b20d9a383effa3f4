/*
 * Corrects stored fiscal document rows and their events through the document data classes. Most
 * methods take a list of Document rows loaded by the caller, change fields such as the tomador,
 * emitter or HasXml flag, and write each row back one at a time through clsDataDoc.funcUpdateAsync
 * or remove it with funcDeleteAsync. Changes already written stay in place if a later row fails.
 * The filial-wide tomador method builds SQL per filial and passes each result to the list
 * overload. Other methods queue scheduler tasks per key, rebuild audit tables, or page through the
 * whole document table deleting rows held by a filial the row does not name.
 */
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;
using srv.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;

using System.Threading.Tasks;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
    public class clsCmdService
    {
        /// <summary>
        /// For every filial, selects documents of the requested type whose emitid equals tomaid and
        /// hands them to the list overload, gathering its messages into one result. pPageSize is
        /// passed as the page size with offset 0, so each filial contributes one page of rows per
        /// call.
        /// </summary>
        public async Task<clsReturn> funcFixTomadorAsync(string pDocType, long pPageSize)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // ##FILIAL## is a placeholder filled per filial in the loop below, so the template
                // is built once and reused.
                string varSqlTemplate01 = " SELECT * FROM document WHERE Filial = '##FILIAL##'";
                varSqlTemplate01 += " AND emitid = tomaid ";

                // The comparison is case-sensitive. A null pDocType throws here and ends up as an
                // error message from the catch. "CTe" selects two model codes at once, while any
                // other type maps to a single model through clsFunction.funcGetDocModel.
                if (pDocType.Equals("CTe"))
                {
                    varSqlTemplate01 += " AND ( Model = '57' OR Model = '67' )";
                }
                else
                {
                    // Single quotes are doubled before the value enters the SQL literal, so a'b
                    // becomes 'a''b'. If funcGetDocModel returns null, the ?. yields null and the
                    // concatenation adds nothing, giving Model = ''.
                    varSqlTemplate01 += " AND Model = '" + clsFunction.funcGetDocModel(pDocType)?.Replace("'", "''") + "'";
                }

                clsDataFilial varclsDataFilial = new clsDataFilial();
                List<FilialView> varFilialList = await varclsDataFilial.funcGetListAsync(returnListChild: false, pReloadFilialData: false);

                List<Document> varDocList = new List<Document>();
                foreach (Filial varclsIteamFilial in varFilialList)
                {
                    // The CNPJ gets the same quote doubling. With a null CNPJ, string.Replace
                    // treats the null as empty, so the filter becomes Filial = ''.
                    string varSql = varSqlTemplate01.Replace("##FILIAL##", varclsIteamFilial.CNPJ?.Replace("'", "''"));

                    varDocList = await new clsDataDoc().funcGetListByFullSqlAsync(varSql, pPageSize, 0);
                    // The list overload catches its own exceptions, so a failure for one filial
                    // comes back as messages and the loop goes on with the next filial.
                    clsReturn varclsReturnAux = await funcFixTomadorAsync(varDocList);
                    varclsReturnFunc.AddRange(varclsReturnAux.Messages);
                }
            }
            catch (Exception ex)
            {
                // An exception here, such as from the filial list or the query, ends the loop.
                // Messages already gathered stay in the result alongside this one.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", ex.Message, ex.InnerException, ""));
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// For each document whose emitter and tomador are the same, looks for the same key under
        /// another filial with a distinct tomador. It then clears this row's tomador fields, copies
        /// them from that other row, or deletes the row. Errors are collected into the returned
        /// messages rather than thrown.
        /// </summary>
        public async Task<clsReturn> funcFixTomadorAsync(List<Document> pDocList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsDataDoc varclsDataDoc = new clsDataDoc();

                // Matches rows of the same chave held by any other filial where emitid differs
                // from tomaid.
                string varSqlTemplate02 = " SELECT * FROM document WHERE Filial <> '##FILIAL##'";
                varSqlTemplate02 += " AND chave = '##CHAVE##' AND emitid <> tomaid ";

                List<Document> varDocReloadList = new List<Document>();

                foreach (Document varDocument in pDocList)
                {

                    // Both IDs pass through clsFunction.funcGetValue with an empty default before
                    // Equals is called on EmitID. Rows where the two differ are skipped untouched.
                    varDocument.EmitID = clsFunction.funcGetValue(varDocument.EmitID, "");
                    varDocument.TomaID = clsFunction.funcGetValue(varDocument.TomaID, "");
                    if (varDocument.EmitID.Equals(varDocument.TomaID))
                    {
                        string varSql = varSqlTemplate02.Replace("##FILIAL##", varDocument.Filial?.Replace("'", "''"));
                        varSql = varSql.Replace("##CHAVE##", varDocument.Chave?.Replace("'", "''"));


                        // Page size and offset are both 0 here, unlike the paged call in the
                        // filial overload.
                        List<Document> varLocalDocList = await varclsDataDoc.funcGetListByFullSqlAsync(varSql, 0, 0);
                        // With no matching row elsewhere, the row is judged on its own flags in
                        // this order: HasXml, then Protc or Emitida, and otherwise it is deleted.
                        if (varLocalDocList.Count == 0)
                        {
                            if (!string.IsNullOrEmpty(varDocument.HasXml))
                            {
                                varDocReloadList.Add(varDocument);
                                // Emptying all six tomador fields keeps the row but drops its
                                // tomador data. The continue skips the branches below.
                                varDocument.TomaID = varDocument.TomaNome = varDocument.TomaIE = string.Empty;
                                varDocument.TomacMun = varDocument.TomaxMun = varDocument.TomaUf = string.Empty;
                                await varclsDataDoc.funcUpdateAsync(varDocument);
                                continue;
                            }
                            else //! Caso não tenha, apeanas libera o chave para ser usada por outra filial.
                            if (!string.IsNullOrEmpty(varDocument.Protc) || !string.IsNullOrEmpty(varDocument.Emitida))
                            {
                                varDocument.TomaID = varDocument.TomaNome = varDocument.TomaIE = string.Empty;
                                varDocument.TomacMun = varDocument.TomaxMun = varDocument.TomaUf = string.Empty;
                                await varclsDataDoc.funcUpdateAsync(varDocument);
                                continue;
                            }
                            else
                            {
                                // Reached only when HasXml, Protc and Emitida are all null or
                                // empty.
                                await varclsDataDoc.funcDeleteAsync(varDocument);
                            }
                        }
                        else
                        {
                            // Matches are walked in returned order. The first match without stored
                            // XML supplies the tomador fields and stops the walk. Each match with
                            // XML before it clears and rewrites the current row. Example: matches
                            // [withXml, withoutXml] cause one clearing update, then a copy from
                            // the second match and another update.
                            foreach (Document varDocLocal in varLocalDocList)
                            {
                                //! Caso a filial local não tenha XML armazenado, aproveita os dados dela.
                                if (string.IsNullOrEmpty(varDocLocal.HasXml))
                                {
                                    varDocument.TomaID = varDocLocal.TomaID;
                                    varDocument.TomaNome = varDocLocal.TomaNome;
                                    varDocument.TomaIE = varDocLocal.TomaIE;
                                    varDocument.TomacMun = varDocLocal.TomacMun;
                                    varDocument.TomaxMun = varDocLocal.TomaxMun;
                                    varDocument.TomaUf = varDocLocal.TomaUf;
                                    await varclsDataDoc.funcUpdateAsync(varDocument);
                                    break;
                                }
                                else //!Caso a filial local tenha XML armazenado, descarta a atual e armazena a local.
                                {
                                    varDocReloadList.Add(varDocLocal);
                                    varDocument.TomaID = varDocument.TomaNome = varDocument.TomaIE = string.Empty;
                                    varDocument.TomacMun = varDocument.TomaxMun = varDocument.TomaUf = string.Empty;
                                    await varclsDataDoc.funcUpdateAsync(varDocument);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Processing stops at the first exception, and rows updated or deleted before it
                // stay changed.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", ex.Message, ex.InnerException, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// For each document with a non-empty Emitida, rebuilds EmitID from the key, refreshes
        /// EmitNome from the partner table, and recomputes Emitida by comparing EmitID with the
        /// filial. Rows with empty Emitida are left alone, so a row cleared here is not touched by
        /// a later run. No try/catch: exceptions propagate, and earlier rows stay updated.
        /// </summary>
        public async Task<bool> funcFixEmissorAsync(List<Document> pDocList)
        {

            clsDataPartner varclsDatapartner = new clsDataPartner();

            foreach (Document varDocument in pDocList)
            {

                if (!string.IsNullOrEmpty(varDocument.Emitida))
                {
                    // Takes the 14 characters starting at index 6 of Chave. A Chave shorter than
                    // 20 characters throws ArgumentOutOfRangeException.
                    varDocument.EmitID = varDocument.Chave.Substring(6, 14);
                    Partner varEmit = await varclsDatapartner.funcGetItemByKeyAsync(varDocument.EmitID);
                    // When no partner is found, EmitNome keeps its current value.
                    if (varEmit != null)
                    {
                        varDocument.EmitNome = varEmit.Name;
                    }
                    if (varDocument.EmitID.Equals(varDocument.Filial))
                    {
                        varDocument.Emitida = "X";
                    }
                    else
                    {
                        varDocument.Emitida = string.Empty;
                    }
                    // The row is written even when no field changed.
                    await new clsDataDoc().funcUpdateAsync(varDocument);
                }

            }
            return true;
        }
        /// <summary>
        /// Drops four tables and then runs database initialization with both alter flags set. The
        /// initialization result becomes the method's result.
        /// </summary>
        public async Task<clsReturn> funcFixAuditTablesAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
                {
                    // Each DROP has its own empty catch, so a table that cannot be dropped does
                    // not stop the remaining drops or the initialization.
                    try { await varclsDatabase.funcExecuteNonQueryAsync("DROP TABLE docfiscal;"); } catch { }
                    try { await varclsDatabase.funcExecuteNonQueryAsync("DROP TABLE docfisclink;"); } catch { }
                    try { await varclsDatabase.funcExecuteNonQueryAsync("DROP TABLE docaudit;"); } catch { }
                    try { await varclsDatabase.funcExecuteNonQueryAsync("DROP TABLE auditrole;"); } catch { }

                    // This replaces the result created above. If funcInitializeAsync throws, the
                    // original result receives the exception instead.
                    varclsReturnFunc = await varclsDatabase.funcInitializeAsync(pAlterDatabase: true, pAlterStrut: true);
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// For each document, asks the XML object for its key to check event links on a clone, and
        /// saves the clone only when it differs from the original. Always returns true, and
        /// exceptions propagate.
        /// </summary>
        public async Task<bool> funcFixDocCancelAsync(List<Document> pDocList)
        {
            clsDFeCodes varclsCodes = new clsDFeCodes();
            clsDataDoc varclsDataDoc = new clsDataDoc();
            // The configuration is read once, with an empty key, and reused for every document.
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            foreach (Document varclsDocItem in pDocList)
            {
                // Working on a clone leaves varclsDocItem unchanged, so the comparison below still
                // sees the values from before the check.
                Document varclsDocClone = varclsDocItem.GetClone();
                varclsDataDoc.funcSetBuffer(varclsDocClone);

                intXmlObject varclsXmlObjectDoc = new clsXmlFactory()
                                                        .funcGetClassByKey(varclsConfig, varclsDocClone.Chave, true);

                // The returned document replaces the clone reference, and it is this result that
                // is compared and saved.
                varclsDocClone = await varclsXmlObjectDoc.funcCheckDocEventLinkAsync(varclsDocClone);
                if (!varclsDataDoc.funcIsEqual(varclsDocItem, varclsDocClone))
                {
                    await varclsDataDoc.funcUpdateAsync(varclsDocClone);
                }
            }
            return true;
        }

        /// <summary>
        /// Sets HasXml to "X" or to empty for each document, depending on whether its stored XML
        /// file exists, and writes every row back. Tracing happens only when pWithLog is true.
        /// </summary>
        public async Task<bool> funcFixHasXmlAsync(List<Document> pDocList, bool pWithLog = false)
        {

            // When the tracer is null, each ?. call below is skipped along with its argument, so
            // the interpolated strings are never built.
            clsTraceService varclsTracer = pWithLog ? new clsTraceService() : null;

            clsDataDoc varclsDataDoc = new clsDataDoc();

            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            string varSource = "FixHasXmlCommand";

            varclsTracer?.funcTrace(varSource, $"Config retornada: {varclsConfig.ID}");

            foreach (Document varclsDocItem in pDocList)
            {
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(varclsDocItem.Filial);
                varclsTracer?.funcTrace(varSource, $"Filial retornada: {varclsFilial.CNPJ}");

                varclsDataDoc.funcSetBuffer(varclsDocItem);

                string varXmlFilePath = await new clsXmlFactory()
                                                    .funcGetDocClass(varclsConfig, varclsDocItem.Model, false)
                                                    .funcGetBinaryFileAsync(varclsFilial,
                                                                   varclsDocItem.Chave,
                                                                   varclsDocItem);

                varclsTracer?.funcTrace(varSource, $"Path do arquivo: {varXmlFilePath}");

                // A path containing "DFeDist" counts as having no XML, even when the file exists.
                if (File.Exists(varXmlFilePath)
                    && !varXmlFilePath.Contains("DFeDist"))
                {
                    varclsDocItem.HasXml = "X";
                    varclsTracer?.funcTrace(varSource, $"Arquivo existe, logo HasXml: true");
                }
                else
                {
                    varclsDocItem.HasXml = string.Empty;
                    varclsTracer?.funcTrace(varSource, $"Arquivo não existe, logo HasXml: false ");
                }

                // The update runs for every row, changed or not. The returned value is only
                // traced.
                var varRowAffected = await varclsDataDoc.funcUpdateAsync(varclsDocItem);
                varclsTracer?.funcTrace(varSource, $"Resultado do updade: {varRowAffected}");
                // The binary is released once per document, after the update, for the path just
                // checked.
                clsDataGeral.funcReleaseBinary(varclsConfig, varXmlFilePath);
            }
            return true;

        }

        /// <summary>
        /// For each document, loads its events by key and deletes every event that repeats another
        /// event's type and protocol under a different sequence number, together with its 790700
        /// detail rows. Example: with A(type T, seq 1, protocol P) then B(type T, seq 2, protocol
        /// P), processing A deletes and records B, and B is then skipped, so the earlier event in
        /// list order survives.
        /// </summary>
        public async Task<bool> funcFixDuplEventAsync(List<Document> pDocList, bool pWithLog = false)
        {

            clsTraceService varclsTracer = pWithLog ? new clsTraceService() : null;

            clsDataDoc varclsDataDoc = new clsDataDoc();
            clsDataEvent varclsDataEvt = new clsDataEvent();
            clsDataEvent790700 varclsDataEvt790700 = new clsDataEvent790700();

            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            string varSource = "FixDuplEvent";

            List<Event> varDelList = new List<Event>();

            varclsTracer?.funcTrace(varSource, $"Config retornada: {varclsConfig.ID}");

            foreach (Document varDocItem in pDocList)
            {

                varclsTracer?.funcTrace(varSource, $"Obtem a lista de eventos : {varDocItem.Chave}");
                // Reset for each document, so recorded deletions never carry over to another key.
                varDelList.Clear();
                // Deletions below change only the database and not this in-memory list, so the
                // lazy query over it stays stable for the current document.
                List<Event> varEvtList = await varclsDataEvt.funcGetListByChaveAsync(varDocItem.Chave);
                varclsTracer?.funcTrace(varSource, $"Processando a lista de eventos : {varDocItem.Chave}");

                foreach (Event varEvtItem in varEvtList)
                {

                    // The deleted list holds the events deleted for the current document. An event
                    // whose type and sequence match any of them is skipped.
                    if (varDelList.Any(r => clsFunction.IsEqual(r.tpEvento, varEvtItem.tpEvento) &&
                                            clsFunction.IsEqual(r.nSeqEvento, varEvtItem.nSeqEvento)))
                    {
                        continue;
                    }

                    // The query is lazy, so Count() and the foreach each enumerate it again. An
                    // event with the same sequence number, including the current one, or with a
                    // different protocol, is never counted as a duplicate.
                    var varDupl = varEvtList.Where(r => clsFunction.IsEqual(r.tpEvento, varEvtItem.tpEvento) &&
                                                        !clsFunction.IsEqual(r.nSeqEvento, varEvtItem.nSeqEvento) &&
                                                        clsFunction.IsEqual(r.Protc, varEvtItem.Protc));

                    if (varDupl.Count() > 0)
                    {
                        foreach (Event varDupItem in varDupl)
                        {
                            await varclsDataEvt.funcDeleteAsync(varDupItem);

                            varDelList.Add(varDupItem);

                            // Only events of type 790700 have detail rows removed here. They are
                            // loaded from the deleted event and deleted one by one.
                            if (clsFunction.IsEqual(varDupItem.tpEvento, "790700"))
                            {
                                List<Event790700> varItems = await varclsDataEvt790700.funcGetListByEventAsync(varDupItem);
                                foreach (Event790700 varItem in varItems)
                                {
                                    await varclsDataEvt790700.funcDeleteAsync(varItem);
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Queues a scheduler task for each document's key, after resolving the filial from the
        /// document's Filial value. Returns true after the loop, and exceptions propagate.
        /// </summary>
        public async Task<bool> funcAddEventCienciaDownAsync(List<Document> pDocList)
        {

            clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();
            clsDataFilial varclsDataFilial = new clsDataFilial();

            FilialView varclsFilial = null;
            foreach (Document varclsDoc in pDocList)
            {
                // The filial is cached and looked up again only when the cached CNPJ differs from
                // the document's Filial. Example: documents for filiais A, A, B, A cause three
                // lookups.
                if (varclsFilial == null)
                {
                    varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varclsDoc.Filial);
                }
                else
                {
                    if (!varclsFilial.CNPJ.Equals(varclsDoc.Filial))
                    {
                        varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varclsDoc.Filial);
                    }
                }

                // A document whose filial is not found is skipped. The cache is then null, so the
                // next document triggers a fresh lookup.
                if (varclsFilial != null)
                {
                    await varclsTaskScheduler.funcAddTaskToCienciaDownloadAsync(
                        varclsFilial, varclsDoc.Chave, string.Empty, 240);
                }
            }

            return true;
        }

        /// <summary>
        /// Same filial caching and skipping as the method above, but queues an XML download task
        /// for each key.
        /// </summary>
        public async Task<bool> funcAddEventDownloadWbsAsync(List<Document> pDocList)
        {

            clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();
            clsDataFilial varclsDataFilial = new clsDataFilial();

            FilialView varclsFilial = null;
            foreach (Document varclsDoc in pDocList)
            {
                if (varclsFilial == null)
                {
                    varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varclsDoc.Filial);
                }
                else
                {
                    if (!varclsFilial.CNPJ.Equals(varclsDoc.Filial))
                    {
                        varclsFilial = await varclsDataFilial.funcGetItemByKeyAsync(varclsDoc.Filial);
                    }
                }

                if (varclsFilial != null)
                {
                    await varclsTaskScheduler.funcAddTasktoDownloadXmlWbsAsync(
                                                        varclsFilial, varclsDoc.Chave, "", 3);
                }
            }

            return true;
        }
        /// <summary>
        /// Pages through rows with HASXML 'X' whose filial matches none of the party ID columns. It
        /// deletes each such row whose stored XML text does not contain the filial, when another
        /// filial holds the same key. Returns false on any exception, keeping deletions made so
        /// far, and true otherwise.
        /// </summary>
        public async Task<bool> funcDeleteDocsWithWrongFilial()
        {
            try
            {
                clsDataDoc varclsDataDoc = new clsDataDoc();
                Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);

                int varPageSize = 1000;
                int varOffSet = 0;
                while (true)
                {
                    // EmitID and TomaID use a plain <>, so under SQL three-valued logic a row with
                    // NULL in either column fails and is never selected. The other ID columns
                    // accept NULL or empty explicitly.
                    List<Document> varListDoc = await varclsDataDoc.funcGetListByFullSqlAsync(@"SELECT * FROM document 
                        WHERE (EmitID    <> filial AND TomaID <> filial) AND 
                        (
                            (TranspID <> filial OR TranspID IS NULL OR TranspID = '') AND 
                            (DestinID  <> filial OR DestinID IS NULL OR DestinID = '') AND    
                            (RetiraID  <> filial OR RetiraID IS NULL OR RetiraID = '')  AND
                            (EntregID  <> filial OR EntregID IS NULL OR EntregID = '')  AND
                            (RemeteID  <> filial OR RemeteID IS NULL OR RemeteID = '')  AND
                            (RecebeID  <> filial OR RecebeID IS NULL OR RecebeID = '')  AND
                            (PrestID   <> filial OR PrestID IS NULL OR PrestID = '')    AND
                            (InterID   <> filial OR InterID IS NULL OR InterID = '')    AND
                            (ExpediID  <> filial OR ExpediID IS NULL OR ExpediID = '')
                        ) AND filial <> '99999999999999' AND HASXML = 'X'", varPageSize, varOffSet);

                    // An empty page ends the loop. The offset grows by 1000 after every page,
                    // less the rows deleted from that page.
                    if (varListDoc.Count <= 0)
                    {
                        break;
                    }

                    int varDelCnt = 0;
                    foreach (Document varDocItem in varListDoc)
                    {
                        intXmlObject varXmlObjectDoc = new clsXmlFactory().funcGetDocClass(varclsConfig, varDocItem.Model, true);

                        FilialView varFilial = await clsSrvGeral.funcGetFilialAsync(varDocItem.Filial);
                        string varXmlFilePathDoc = await varXmlObjectDoc.funcGetBinaryFileAsync(varFilial, varDocItem.Chave, varDocItem);

                        // The whole file is read into memory for the check. A missing file leaves
                        // the row in place.
                        if (File.Exists(varXmlFilePathDoc) &&
                            !clsFunction.Contains(File.ReadAllText(varXmlFilePathDoc), varDocItem.Filial))
                        {
                            //!Procuro o mesmo documento na filial local
                            long varCnt = await varclsDataDoc.funcGetTotalBySql($"chave = '{varDocItem.Chave?.Replace("'", "''")}' AND filial <> '{varDocItem.Filial?.Replace("'", "''")}'");

                            // A key that exists only under this filial is kept. Deletion needs at
                            // least one row with the same key under another filial.
                            if (varCnt > 0)
                            {
                                await varclsDataDoc.funcDeleteAsync(varDocItem);
                                varDelCnt++;
                            }
                        }
                    }
                    // Deleted rows shift later rows up by the same count. Example: at offset 0
                    // with 3 deletions, the next offset is 997, which now holds what was row 1000.
                    varOffSet += varPageSize - varDelCnt;
                }
            }
            catch
            {
                // Any exception, including one from file access or from the SQL, ends the scan.
                return false;
            }
            return true;

        }
    }
}
