/*
 * Copies table contents in pages, adjusts key and amount columns table by table, drops tables and
 * indexes, and moves old task routes into the current task table. Both copy methods count the
 * source rows, choose a page size, resume from the StartPosit of a TaskAction, and then loop: read
 * a page, adjust its rows, insert them into the destination, advance the position and save it
 * through the shared clsDataTaskAction so that a later call can continue. Duplicate-key errors in
 * a page are dropped, and other errors are collected in the returned clsReturn rather than thrown.
 * The field, order and insert SQL come from helper methods called without qualification, and
 * clsObjectBuffer is reset before rows are read. The remaining methods each get a database from
 * clsDbaFactory, open it and run one statement.
 */
using data.fiscal.io;
using plugin.fiscal.io;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Migration steps built on clsAbsMigration. Each public method catches its exceptions and
    /// reports them through a clsReturn or a bool.
    /// </summary>
    public class clsTableMigration : clsAbsMigration
    {
        /// <summary>
        /// Shared by both copy methods to write the advanced StartPosit back after each page, which
        /// is what lets a later call resume.
        /// </summary>
        private clsDataTaskAction _clsDataTaskAction = new clsDataTaskAction();

        /// <summary>
        /// Fazer cópia da tabela
        /// </summary>
        /// <param name="pListIndex"></param>
        /// <param name="pTableName"></param>
        /// <param name="pDataSource"></param>
        /// <param name="pDataDestin"></param>
        /// <param name="pclsTaskAction"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcCopyTableAsync(int pListIndex, string pTableName, 
            intDatabase pDataSource, intDatabase pDataDestin, TaskAction pclsTaskAction = null)
        {
            // Collects every error of the copy. An empty result comes back both on success and on
            // the early returns for zero rows or an empty SQL text.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //*
                //* Recupera os dados para enviar para o servidor
                //*
                string varDbaType = pDataDestin.funcGetDbaType();

                // Zero-based offset of the next page. It advances by the number of rows actually
                // read in a page, not by varPageSize.
                long varStartPos = 0;
                int varPageSize = 500;
                // Never set to true, so the do-while ends only through one of its break
                // statements.
                bool varExitLoop = false;
                //*
                //* Verificar o número de linhas da tabela
                //* 
                string varSqlSelect = "Select COUNT(*) from " + pTableName.ToLower();
                // COUNT(*) covers the whole table, while several tables are later read with WHERE
                // filters, so this total can be larger than the number of rows that are paged.
                long varTotalRows = Convert.ToInt64(await pDataSource.funcEscalarAsync(varSqlSelect));
                if (varTotalRows <= 0) return varclsReturnFunc;
                // Example: 120 rows give pages of 50 (50, 50, 20); 5000 rows keep pages of 500.
                if (varTotalRows < varPageSize) varPageSize = 50;
                //*
                //* Verificar se a tabela pemite Ignore Duplicatas
                //*
                bool varCanIgnore = await pDataDestin.funcHasIgnoreDuplicAsync(pTableName);
                // Without ignore-duplicates support each page holds a single row, so a
                // duplicate-key error, which the page catch drops, is raised for one row at a
                // time.
                if (!varCanIgnore) varPageSize = 1;
                //*
                //* Continuar de onde parou
                //*
                if (pclsTaskAction != null)
                {
                    // StartPosit is kept as text. A null value converts to 0, and a non-numeric
                    // one throws and ends in the outer catch.
                    varStartPos = Convert.ToInt64(pclsTaskAction.StartPosit);
                }
                //*
                //* Montar o comando sql insert
                //*
                string varSqlInsert = funcGetInsertSql(pTableName, varCanIgnore, varDbaType);
                // An empty insert text ends the copy with no message in the result; an empty field
                // list at the next check does the same.
                if (clsFunction.IsEmpty(varSqlInsert)) return varclsReturnFunc;
                //*
                //* Montar os campos de select
                //*
                string varSqlFields = funcGetFieldsSql(pTableName);
                if (clsFunction.IsEmpty(varSqlFields)) return varclsReturnFunc;
                //*
                //* Executar o comando em loop
                //*
                do
                {
                    // Reset on every page. If an exception fires before a branch sets it, it stays
                    // 0 and the loop stops after the catch.
                    int varTotalRecords = 0;
                    try
                    {
                        //*
                        //* Mostrar o status
                        //* 
                        funcShowItemStatus(pListIndex, varPageSize, varTotalRows, varStartPos, pclsTaskAction);
                        //*
                        //* Limpa o buffer
                        //*
                        clsObjectBuffer.funcResetBuffer();
                        //*
                        //* Montar o comando sql select
                        //*
                        varSqlSelect = "Select " + varSqlFields + " from " + pTableName;
                        if (clsFunction.IsEqual(pTableName, "DOCBINARY", true))
                        {
                            // Every asterisk in the field list becomes docname, so a "*" list
                            // reads only the name column; the binary content is fetched per row
                            // further down.
                            varSqlSelect = varSqlSelect.Replace("*", "docname");
                            // Rows without a name are left out because the name is the key used to
                            // fetch the binary content.
                            varSqlSelect += " WHERE docname IS NOT NULL ";
                        }
                        else if (clsFunction.IsEqual(pTableName, "DOCUMENT", true))
                        {
                            // This filter and the ones that follow leave out rows whose key column
                            // is null; the PARTNER and PARTNERFILIAL filters also leave out empty
                            // strings.
                            varSqlSelect += " WHERE Filial IS NOT NULL ";
                        }
                        else if (clsFunction.IsEqual(pTableName, "DOCSTATUS", true))
                        {
                            varSqlSelect += " WHERE Filial IS NOT NULL ";
                        }
                        else if (clsFunction.IsEqual(pTableName, "SOFTWARE", true))
                        {
                            varSqlSelect += " WHERE SoftId IS NOT NULL ";
                        }
                        else if (clsFunction.IsEqual(pTableName, "PRODUCT", true))
                        {
                            varSqlSelect += " WHERE ProdId IS NOT NULL ";
                        }
                        else if (clsFunction.IsEqual(pTableName, "FEATURE", true))
                        {
                            varSqlSelect += " WHERE FeatId IS NOT NULL ";
                        }
                        else if (clsFunction.IsEqual(pTableName, "PARTNER", true))
                        {
                            //*
                            //* Excluir registros da matriz
                            //*
                            varSqlSelect += " WHERE ( ID IS NOT NULL AND ID <> '' )";
                        }
                        else if (clsFunction.IsEqual(pTableName, "PARTNERFILIAL", true))
                        {
                            //*
                            //* Excluir registros da matriz
                            //*
                            varSqlSelect += " WHERE ( PARTNER IS NOT NULL AND PARTNER <> '' )";
                        }
                        //*
                        //* Organiza os dados
                        //*
                        varSqlSelect += funcGetOrderBySql(pTableName, true);
                        string varDbaTypeSource = pDataSource.funcGetDbaType();
                        // Only SQLLITE and SQLSRVLOC sources get a paging clause; for any other
                        // source type the query has no limit or offset.
                        if (clsFunction.IsEqual(varDbaTypeSource, "SQLLITE", true))
                        {
                            // Example: page size 50 at position 100 appends " LIMIT 50 OFFSET
                            // 100;", which reads rows 101 to 150.
                            varSqlSelect += string.Format(" LIMIT {0} OFFSET {1};", varPageSize, varStartPos);
                        }
                        else if (clsFunction.IsEqual(varDbaTypeSource, "SQLSRVLOC", true))
                        {
                            // SQL Server syntax puts the offset first and the row count second,
                            // and OFFSET ... FETCH requires the ORDER BY appended above.
                            varSqlSelect += string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY ", varStartPos, varPageSize);
                        }
                        //*
                        //* TASKACTION - Atribuir valor aos campos vazios
                        //* pois são chaves
                        //*
                        if (clsFunction.IsEqual(pTableName, "TASKACTION", true))
                        {
                            // A break inside this try leaves the do-while itself, not just this
                            // branch, so a null or empty page ends the whole copy.
                            IEnumerable<TaskAction> clsListItem = await pDataSource.funcQueryAsync<TaskAction>(varSqlSelect);
                            if (clsListItem == null) break;
                            varTotalRecords = clsListItem.Count();
                            if (varTotalRecords <= 0) break;
                            foreach (TaskAction ItemFile in clsListItem)
                            {
                                // Example: a row with Channel "" and Machine null is inserted with
                                // both set to ".".
                                if (string.IsNullOrEmpty(ItemFile.Channel)) ItemFile.Channel = ".";
                                if (string.IsNullOrEmpty(ItemFile.Machine)) ItemFile.Machine = ".";
                            }
                            // The whole adjusted page goes to the destination in one call,
                            // together with the prepared insert text.
                            await pDataDestin.funcExecuteAsync(varSqlInsert, clsListItem);
                        }
                        //*
                        //* REGIONDEST - Atribuir valor aos campos vazios
                        //* pois são chaves
                        //*
                        else if (clsFunction.IsEqual(pTableName, "REGIONDEST", true))
                        {
                            IEnumerable<RegionDest> clsListItem = await pDataSource.funcQueryAsync<RegionDest>(varSqlSelect);
                            if (clsListItem == null) break;
                            if (clsListItem.Count() == 0) break;
                            varTotalRecords = clsListItem.Count();
                            foreach (RegionDest ItemFile in clsListItem)
                            {
                                if (string.IsNullOrEmpty(ItemFile.REGION)) ItemFile.REGION = ".";
                                // A REGION holding the literal text EMPTY is handled like a blank
                                // one and also becomes ".".
                                if (clsFunction.IsEqual(ItemFile.REGION, "EMPTY", true)) ItemFile.REGION = ".";
                            }
                            await pDataDestin.funcExecuteAsync(varSqlInsert, clsListItem);
                        }
                        //*
                        //* DOCLINK - tratar chaves null
                        //*
                        else if (clsFunction.IsEqual(pTableName, "DOCLINK", true))
                        {
                            IEnumerable<DocLink> clsListItem = await pDataSource.funcQueryAsync<DocLink>(varSqlSelect);
                            if (clsListItem == null) break;
                            if (clsListItem.Count() == 0) break;
                            varTotalRecords = clsListItem.Count();
                            foreach (DocLink ItemFile in clsListItem)
                            {
                                // Both keys of each link pass through clsFunction.funcGetDFeKey
                                // before the page is inserted in one call.
                                ItemFile.DocKey = clsFunction.funcGetDFeKey(ItemFile.DocKey);
                                ItemFile.RefKey = clsFunction.funcGetDFeKey(ItemFile.RefKey);
                            }
                            await pDataDestin.funcExecuteAsync(varSqlInsert, clsListItem);
                        }
                        //*
                        //* CERTCONTENT 
                        //* Especial se o banco é SQLite
                        //*
                        else if (clsFunction.IsEqual(pTableName, "CERTCONTENT", true) && clsFunction.IsEqual(varDbaTypeSource, "SQLLITE", true))
                        {
                            IEnumerable<CertContentText> clsListItem = await pDataSource.funcQueryAsync<CertContentText>(varSqlSelect);
                            if (clsListItem == null) break;
                            if (clsListItem.Count() == 0) break;
                            varTotalRecords = clsListItem.Count();
                            foreach (CertContentText clsCertContentText in clsListItem)
                            {
                                // Rows go in one by one through funcInsertBinaryAsync so that the
                                // content travels as a stream; varSqlInsert is not used for this
                                // table.
                                CertContent clsCertContent = new CertContent()
                                {
                                    Serial = clsCertContentText.Serial,
                                    Password = clsCertContentText.Password,
                                    Content = new System.IO.MemoryStream(Convert.FromBase64String(clsCertContentText.Content))
                                };
                                await pDataDestin.funcInsertBinaryAsync(
                                "certcontent", "serial", clsCertContent.Serial, "password", clsCertContent.Password,
                                "content", clsCertContent.Content);
                            }
                        }
                        //*
                        //* CERTCONTENT 
                        //* Especial se o banco é do arquivo texto
                        //*
                        else if (clsFunction.IsEqual(pTableName, "CERTCONTENT", true))
                        {
                            // For any other source the list comes from clsDataCertContent instead
                            // of pDataSource, and varSqlSelect with its paging is ignored; the
                            // whole list is inserted on each pass and its count advances the
                            // position.
                            List<CertContent> clsListItem = await (new clsDataCertContent()).funcGetListAsync();
                            if (clsListItem == null) break;
                            if (clsListItem.Count() == 0) break;
                            varTotalRecords = clsListItem.Count();
                            foreach (CertContent CertContentItem in clsListItem)
                            {
                                await pDataDestin.funcInsertBinaryAsync(
                                "certcontent", "serial", CertContentItem.Serial, "password", CertContentItem.Password,
                                "content", CertContentItem.Content);
                            }
                        }
                        //*
                        //* DOCBINARY - tratar campo binário
                        //*
                        else if (clsFunction.IsEqual(pTableName, "DOCBINARY", true))
                        {
                            IEnumerable<DocBinary> clsListItem = await pDataSource.funcQueryAsync<DocBinary>(varSqlSelect);
                            if (clsListItem == null) break;
                            if (clsListItem.Count() == 0) break;
                            varTotalRecords = clsListItem.Count();
                            //*
                            //* Recupera os arquivos binários
                            //*
                            clsDataDocBinary clsDataDocBinary = new clsDataDocBinary();
                            foreach (DocBinary varObjectItem in clsListItem)
                            {
                                // Each document's content is fetched by its name through
                                // clsDataDocBinary, not from the paged query, which carries only
                                // the names.
                                var docBinaryContent = await clsDataDocBinary.funcGetAsync(varObjectItem.DocName, false);
                                // A missing binary skips only that document, with no error. The
                                // position still advances by the full page count.
                                if (docBinaryContent == null) continue;
                                await pDataDestin.funcInsertBinaryAsync(
                                  "docbinary", "docname", varObjectItem.DocName,
                                  "content", docBinaryContent);
                            }
                        }
                        //*
                        //* DOCUMENT
                        //*
                        else if (clsFunction.IsEqual(pTableName, "DOCUMENT", true))
                        {
                            IEnumerable<Document> clsListItem = await pDataSource.funcQueryAsync<Document>(varSqlSelect);
                            if (clsListItem == null) break;
                            if (clsListItem.Count() == 0) break;
                            varTotalRecords = clsListItem.Count();
                            foreach (Document clsDocument in clsListItem)
                            {
                                // Empty amounts become "0". Example: Valor "" and ValorICMS null
                                // are both inserted as "0".
                                if (clsFunction.IsEmpty(clsDocument.Valor)) clsDocument.Valor = "0";
                                if (clsFunction.IsEmpty(clsDocument.BaseICMS)) clsDocument.BaseICMS = "0";
                                if (clsFunction.IsEmpty(clsDocument.ValorICMS)) clsDocument.ValorICMS = "0";
                            }
                            await pDataDestin.funcExecuteAsync(varSqlInsert, clsListItem);
                        }
                        //*
                        //* DOCFISCLINK
                        //* 
                        else if (clsFunction.IsEqual(pTableName, "DOCFISCLINK", true))
                        {
                            IEnumerable<DocFiscLink> clsListItem = await pDataSource.funcQueryAsync<DocFiscLink>(varSqlSelect);
                            if (clsListItem == null) break;
                            varTotalRecords = clsListItem.Count();
                            if (varTotalRecords <= 0) break;
                            foreach (DocFiscLink clsDocFiscLink in clsListItem)
                            {
                                // Each empty key part defaults to "."; a link with only DocKey set
                                // is stored with DocFisc, DocPart and DocStat as ".".
                                if (clsFunction.IsEmpty(clsDocFiscLink.DocKey)) clsDocFiscLink.DocKey = ".";
                                if (clsFunction.IsEmpty(clsDocFiscLink.DocFisc)) clsDocFiscLink.DocFisc = ".";
                                if (clsFunction.IsEmpty(clsDocFiscLink.DocPart)) clsDocFiscLink.DocPart = ".";
                                if (clsFunction.IsEmpty(clsDocFiscLink.DocStat)) clsDocFiscLink.DocStat = ".";
                            }
                            await pDataDestin.funcExecuteAsync(varSqlInsert, clsListItem);
                        }
                        //*
                        //* Montar comando sql para buscar
                        //*
                        else
                        {
                            // Tables without special handling are read as plain objects and passed
                            // unchanged to one insert call.
                            IEnumerable<object> clsDefault = await pDataSource.funcQueryAsync<object>(varSqlSelect);
                            if (clsDefault == null) break;
                            varTotalRecords = clsDefault.Count();
                            if (clsDefault.Count() == 0) break;
                            await pDataDestin.funcExecuteAsync(varSqlInsert, clsDefault);
                        }
                    }
                    catch (Exception Err)
                    {
                        // The message is upper-cased before funcIsDuplicKey checks it, and the
                        // upper-cased text is the one stored.
                        string varMessage = clsFunction.funcGetExceptionMessage("", Err).ToUpper();
                        // Duplicate-key failures leave no message at all; any other failure is
                        // recorded together with both SQL texts, and the loop goes on.
                        if (!clsFunction.funcIsDuplicKey(varMessage))
                        {
                            varMessage 
                                = (varMessage + Environment.NewLine
                                + ("SQL Select : " + varSqlSelect) + Environment.NewLine
                                + ("SQL Insert : " + varSqlInsert) + Environment.NewLine);
                            varclsReturnFunc.AddMessage(
                                new clsMessage("E", "9999", varMessage, Err, ""));
                        }
                    }

                    // varTotalRecords counts rows read, not rows inserted: a 50-row page whose
                    // insert fails still moves the position from 100 to 150.
                    varStartPos += varTotalRecords;
                    // Example: 120 rows in pages of 50 reach positions 50, 100 and 120, and 120 >=
                    // 120 ends the loop. An empty or uncounted page also ends it.
                    if (varStartPos >= varTotalRows || varTotalRecords == 0) break;
                    // The position is saved only when another page follows; the break above exits
                    // first, so the final position is not written.
                    if (pclsTaskAction != null)
                    {
                        // Kept as text; a later call reads it back through Convert.ToInt64 to
                        // resume at this offset.
                        pclsTaskAction.StartPosit = varStartPos.ToString();
                        await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                    }

                }
                while (!varExitLoop);

            }
            catch (Exception e)
            {
                // Failures outside the page loop, such as the count, the duplicate check, the SQL
                // helpers or saving the position, end the copy with just the exception message.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e, ""));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Fazer cópia da tabela Generic
        /// </summary>
        /// <typeparam name="Source"></typeparam>
        /// <typeparam name="Destin"></typeparam>
        /// <param name="pclsTaskAction"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcCopyTableAsync<Source, Destin>(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //*
                //* Limpa o buffer
                //*
                clsObjectBuffer.funcResetBuffer();
                //*
                //* Recupera os dados para enviar para o servidor
                //*
                intDatabase varclsDatabase = await (new clsDbaFactory()).funcGetClassAsync();
                String varDbaType = varclsDatabase.funcGetDbaType();
                // Table names are the lowercased type names; a type named Foo maps to table foo.
                string varSourceTable = typeof(Source).Name.ToLower();
                string varDestinTable = typeof(Destin).Name.ToLower();
                //*
                //* Abrir conexão
                //*
                varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                if (varclsReturnFunc.HasError) return varclsReturnFunc;
                //*
                //* Verificar o número de linhas da tabela
                //* 
                long varStartPos = 0;
                int varPageSize = 500;
                bool varExitLoop = false;
                //*
                //* Verificar o número de linhas da tabela
                //*
                long varTotalRows = 0;
                // Used by funcShowItemStatus in place of the list index that the first overload
                // passes.
                String varUserMessage = "Recriando tabela " + varDestinTable;
                //*
                //* Verificar o número de linhas da tabela
                //* 
                String varSqlSelect = "Select COUNT(*) from " + varSourceTable.ToLower();
                varTotalRows = Convert.ToInt64(await varclsDatabase.funcEscalarAsync(varSqlSelect));
                if (varTotalRows <= 0) return varclsReturnFunc;
                // Same sizing as the first overload: under 500 rows gives pages of 50, and no
                // ignore-duplicates support gives pages of 1.
                if (varTotalRows < varPageSize) varPageSize = 50;
                //*
                //* Verificar se a tabela pemite Ignore Duplicatas
                //*
                bool varCanIgnore = await varclsDatabase.funcHasIgnoreDuplicAsync(varDestinTable);
                if (!varCanIgnore) varPageSize = 1;
                //*
                //* Continuar de onde parou
                //*
                if (pclsTaskAction != null)
                {
                    varStartPos = Convert.ToInt64(pclsTaskAction.StartPosit);
                }
                //*
                //* Montar o comando sql order-by
                //*
                string varSqlOrder = funcGetOrderBySql(varSourceTable,false);
                //*
                //* Montar o comando sql insert
                //*
                string varSqlInsert = funcGetInsertSql(varDestinTable, varCanIgnore, varDbaType);
                if (clsFunction.IsEmpty(varSqlInsert))
                    return varclsReturnFunc;
                //*
                //* Executar o comando em loop
                //*
                do
                {
                    int varTotalRecords = 0;
                    try
                    {
                        //*
                        //* Mostrar o status
                        //* 
                        funcShowItemStatus(varUserMessage, varPageSize, varTotalRows, varStartPos, pclsTaskAction);
                        //*
                        //* Montar a query
                        //*
                        string varSql = varclsDatabase.funcGetSqlPage<Source>(
                                                "", varSqlOrder, varPageSize, varStartPos,
                                                typeof(Source), varSourceTable, "*");
                        //*
                        //* Buscar os dados
                        //*
                        IEnumerable<Source> varListSource = await varclsDatabase.funcQueryAsync<Source>(varSql);
                        // A break here leaves the do-while, so a null or empty page ends the copy.
                        if (varListSource == null) break;
                        varTotalRecords = varListSource.Count();
                        if (varTotalRecords <= 0) break;
                        //*
                        //* Montar comando sql para buscar
                        //*
                        ObjItemBuffer varclsObjItemBufferSource = clsObjectBuffer.funcGet<Source>();
                        ObjItemBuffer varclsObjItemBufferDestin = clsObjectBuffer.funcGet<Destin>();
                        //*
                        //* Busca dados
                        //*
                        foreach (var varObjectSource in varListSource)
                        {
                            foreach (ObjFieldBuffer varclsFieldSource in varclsObjItemBufferSource.Fields)
                            {
                                //*
                                //* O valor do campo origem
                                //*
                                Object varFieldSourcePropertyValue = varclsFieldSource.Property.GetValue(varObjectSource);
                                //*
                                //* Mapear o campo destino
                                //*
                                ObjFieldBuffer varclsFieldDestin = varclsObjItemBufferDestin.Fields
                                    .FirstOrDefault(x => clsFunction.IsEqual(x.Name, varclsFieldSource.Name));
                                //*
                                //* Verificar se o campo é Chave e se o campo está vazio
                                //* Colocar um ponto(.) de valor no campo de chave
                                //*
                                if (varclsFieldDestin != null
                                    && varclsFieldDestin.IsKey
                                    && clsFunction.IsEqual(varDbaType, "ORACLE")
                                    && clsFunction.IsEmpty(varFieldSourcePropertyValue))
                                {
                                    varFieldSourcePropertyValue = ".";
                                    varclsFieldSource.Property.SetValue(varObjectSource, varFieldSourcePropertyValue);
                                }

                                //*
                                //* Se o valor for nulo atribuir vazio
                                //*
                                if (varFieldSourcePropertyValue == null)
                                {
                                    varFieldSourcePropertyValue = clsFunction.funcGetValue(varFieldSourcePropertyValue, "");
                                    varclsFieldSource.Property.SetValue(varObjectSource, varFieldSourcePropertyValue);
                                }
                            }
                        }

                        //*
                        //* Salvar no destino
                        //*
                        await varclsDatabase.funcExecuteAsync(varSqlInsert, varListSource);
                    }
                    catch (Exception Err)
                    {
                        string varMessage = clsFunction.funcGetExceptionMessage("",Err).ToUpper();
                        // As in the first overload, duplicate-key failures leave no message and
                        // the position still advances.
                        if( !clsFunction.funcIsDuplicKey(varMessage))
                        {
                            varMessage
                                =varMessage 
                                + Environment.NewLine
                                + "SQL Select : "+varSqlSelect
                                + Environment.NewLine
                                + "SQL Insert : "+varSqlInsert
                                + Environment.NewLine;
                            varclsReturnFunc.AddMessage(
                                new clsMessage("E", "9999", varMessage, Err, ""));

                        }
                    }

                    // Advances by rows read; the loop stops at the COUNT(*) total or on an empty
                    // page, and saves the position only when another page follows.
                    varStartPos += varTotalRecords;
                    if (varStartPos >= varTotalRows || varTotalRecords == 0) break;
                    if (pclsTaskAction != null)
                    {
                        pclsTaskAction.StartPosit = varStartPos.ToString();
                        await _clsDataTaskAction.funcUpdateAsync(pclsTaskAction);
                    }

                }
                while (!varExitLoop);
                //*
                //* Fechar conexão
                //*
                await varclsDatabase.funcCloseAsync();
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e, ""));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Fazer a cópia da taskaction para task
        /// Versão anterior do TMS+
        /// </summary>
        /// <param name="pOldName"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcCopyTaskActionAsync(string pOldName)
        {
            // Copies rows of the table named pOldName into the task table through
            // clsDataTaskAction, skipping rows already present.
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataTaskAction varclsDataTaskAction = new clsDataTaskAction();
            try
            {
                clsObjectBuffer.funcResetBuffer();
                //*
                //* Selecionar as rotas cadastradas anteriormente
                //*
                List<TaskAction> varTaskActionList
                    = new List<TaskAction>();

                try
                {
                    String varSql = "Select * from " + pOldName;
                    // A failed read is only a warning: ActionDone becomes false, the list stays
                    // empty and no rows are copied.
                    varTaskActionList = await varclsDataTaskAction.funcGetListByFullSqlAsync(varSql);
                }
                catch (Exception ex)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("W", "9999", ex.Message, ex, ""));
                    varclsReturnFunc.ActionDone = false;
                }
                //*
                //* Verificar se existe dados
                //*
                if (varTaskActionList == null) return varclsReturnFunc;
                //*
                //* Copiando cada rota
                //*
                foreach (TaskAction varTaskItem in varTaskActionList)
                {
                    try
                    {
                        TaskAction clsTaskActionFind = null;
                        // An existing row is looked up by TaskId when one is set, otherwise by the
                        // whole item, using whatever key funcGetItemByKeyAsync takes from it.
                        if (!clsFunction.IsEmpty(varTaskItem.TaskId))
                        {
                            clsTaskActionFind = await varclsDataTaskAction.funcGetItemByKeyAsync(varTaskItem.TaskId);
                        }
                        else
                        {
                            clsTaskActionFind = await varclsDataTaskAction.funcGetItemByKeyAsync(varTaskItem);
                        }
                        // Rows already present are skipped, so running the copy twice does not
                        // insert them again.
                        if (clsTaskActionFind != null) continue;
                        if (String.IsNullOrEmpty(varTaskItem.TaskId))
                        {
                            // A row without TaskId gets a fresh upper-case GUID before insert.
                            varTaskItem.TaskId = Guid.NewGuid().ToString().ToUpper();
                        }
                        await varclsDataTaskAction.funcInsertAsync(varTaskItem);
                    }
                    catch (Exception ex)
                    {
                        varclsReturnFunc.AddException(ex);
                        // The first failing row stops the copy; rows inserted before it stay in
                        // place.
                        break;
                    }
                }

                if (!varclsReturnFunc.HasError)
                {
                    varclsReturnFunc.ActionDone = true;
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e, ""));
            }
            // Runs again after the catch, so the warning path can still end with ActionDone true
            // unless clsReturn.HasError counts the warning.
            if (!varclsReturnFunc.HasError)
            {
                varclsReturnFunc.ActionDone = true;
            }
            return varclsReturnFunc;

        }
        /// <summary>
        /// Verificar se a tabela existe
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<bool> funcIsTableExistAsync<T>()
        {
            // The table counts as present when a count query on it runs without error; any
            // exception, including a failed open turned into one, gives false.
            Boolean varResult = false;
            try
            {
                String varTableName = typeof(T).Name.ToLower();
                // The using block disposes the database object on every way out, including the
                // throw after a failed open.
                using (intDatabase varclsDatabase = await (new clsDbaFactory()).funcGetClassAsync())
                {
                    //*
                    //* Abrir conexão
                    //*
                    var varReturn = await varclsDatabase.funcOpenAsync();
                    if (varReturn.HasError)
                    {
                        throw (new Exception(varReturn.funcGetMessageResult()));
                    }
                    String varSql = "Select count(*) from " + varTableName;
                    // Run as a non-query, so only whether it throws matters; the count itself is
                    // never read.
                    await varclsDatabase.funcExecuteNonQueryAsync(varSql);
                }
                varResult = true;
            }
            catch (Exception)
            {
                varResult = false;
            }
            return varResult;
        }
        /// <summary>
        /// Excluir a tabela
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public async Task<clsReturn> funcDropTableAsync<T>()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Drops the table named after the lowercased type name; a failed open is returned
                // as it is, and any other error becomes an "E" message.
                String varTableName = typeof(T).Name.ToLower();
                using (intDatabase varclsDatabase = await (new clsDbaFactory()).funcGetClassAsync())
                {
                    //*
                    //* Abrir conexão
                    //*
                    varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;
                    String varSql = "DROP TABLE " + varTableName;
                    // A table that does not exist makes this statement fail, which ends in the
                    // catch with its message.
                    await varclsDatabase.funcExecuteNonQueryAsync(varSql);
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Excluir o índice
        /// </summary>
        /// <param name="pIndexName"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcDropIndexAsync(string pIndexName)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                using (intDatabase varclsDatabase = await (new clsDbaFactory()).funcGetClassAsync())
                {
                    //*
                    //* Abrir conexão
                    //*
                    varclsReturnFunc = await varclsDatabase.funcOpenAsync();
                    if (varclsReturnFunc.HasError) return varclsReturnFunc;
                    // The index name is lowercased and used alone, with no table name in the
                    // statement.
                    String varSql = "DROP INDEX " + pIndexName.ToLower();
                    await varclsDatabase.funcExecuteNonQueryAsync(varSql);
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", e.Message, e, ""));
            }
            return varclsReturnFunc;
        }


    }
}
