/*
 * Measures how much of the database each storage category uses, and frees old data category by
 * category. funcGetTableSizeAsync reads raw table sizes and row counts from a database object
 * built by clsDbaFactory. It drops tables whose name contains "_Old" and keeps only tables mapped
 * to a category. It then scales their sizes to add up to the whole database size and spreads the
 * DocBinary share over three document tables. funcSumCategorySize folds those rows into a fresh
 * category list with sizes and percentages. funcSimulateAsync and funcReleaseAsync run the same
 * five per-area services in a fixed order over a month-aligned range, and release ends with a
 * database shrink.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using srv.fiscal.io.Storage;
using System.Windows.Forms;
using static data.fiscal.io.clsAbsEngineer;


namespace srv.fiscal.io
{
    /// <summary>
    /// Keeps no database connection between calls: each method that needs the database asks
    /// clsDbaFactory for a new intDatabase and disposes it when its using block ends.
    /// </summary>
    public class clsDbaStorageService
    {

        #region DECLARATION
        /// <summary>
        /// Signature of the progress callback; e carries the step message and a "Processando : n /
        /// 7" counter.
        /// </summary>
        public delegate void EventDbaStorageHandler(object sender, EventDbaStorageEventArgs e);

        /// <summary>
        /// Raised once at the start of each of the seven steps of funcSimulateAsync and
        /// funcReleaseAsync, before that step's work is awaited.
        /// </summary>
        public event EventDbaStorageHandler EventTabStorage;

        /// <summary>
        /// Within one simulate or release run a single instance is reused and overwritten for each
        /// step, so a handler that keeps the reference sees the latest step's text, not the text it
        /// was raised with.
        /// </summary>
        public class EventDbaStorageEventArgs : EventArgs
        {
            public string UserMessage { get; set; }
            public string TaskProgress { get; set; }
        }
        /// <summary>
        /// Handlers run synchronously inside the calling method, so a slow handler delays the next
        /// storage step.
        /// </summary>
        protected virtual void OnEventTabManager(EventDbaStorageEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call can't turn the call into a null reference.
            EventDbaStorageHandler handler = EventTabStorage;
            handler?.Invoke(this, e);
        }
        /// <summary>
        /// Shared by funcIsFilesOnDbaAsync and funcGetDbaSizeAsync to load and save the stored
        /// configuration item.
        /// </summary>
        private clsDataConfig _clsDataConfig = new clsDataConfig();
        #endregion DECLARATION


        /// <summary>Esta função verifica se o banco de dados é do tipo local.</summary>
        public async Task<bool> funcIsLocalDbaAsync()
        {
            using (intDatabase _clsDatabase = await new clsDbaFactory().funcGetClassAsync())
                return _clsDatabase.funcIsLocalDba();
        }

        /// <summary>Esta função verifica se o banco de dados atual é local, em nuvem ou de terceiro.</summary>
        public async Task<string> funcGetDbaTypeAsync()
        {
            using (intDatabase _clsDatabase = await new clsDbaFactory().funcGetClassAsync())
                return _clsDatabase.funcGetDbaType();
        }
        /// <summary>Esta função obtém a data de criação do banco de dados atual.</summary>
        public async Task<string> funcGetDbaDateCreateAsync()
        {
            using (intDatabase _clsDatabase = await new clsDbaFactory().funcGetClassAsync())
                return _clsDatabase.funcGetCreationDate();
        }

        /// <summary>Esta função informa se estão sedo gravados arquivos no banco de dados.</summary>
        public async Task<bool> funcIsFilesOnDbaAsync()
        {
            // The configuration is loaded again on each call rather than cached, so a changed
            // DbaFileStore value is seen at once.
            Configuration varDataConfigLoad = await _clsDataConfig.funcGetItemByKeyAsync(string.Empty, true);
            // True only when DbaFileStore matches "DBASRV" under clsFunction.IsEqual; any other
            // value gives false.
            if (clsFunction.IsEqual(varDataConfigLoad.DbaFileStore, "DBASRV", true))
                return true;
            else
                return false;
        }

        /// <summary>Esta função obtém o tamanho atual do banco de dados (MB).</summary>
        public async Task<long> funcGetDbaSizeAsync()
        {
            using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
            {
                // Measured first, so the same figure is both saved and returned.
                long varDbaSizeInMbActual = await varclsDatabase.funcGetDbaSizeAsync();

                #region DATABASE
                Configuration varDataConfigLoad = await _clsDataConfig.funcGetItemByKeyAsync(string.Empty, true);
                // The previously saved size is kept as text in the configuration and converted to
                // long only for the comparison below.
                long varDbaSizeInMbBefore = clsFunction.funcConvStrToLong(varDataConfigLoad.DatabaseSize);

                // The new size is written back on every call, even when it hasn't changed.
                varDataConfigLoad.DatabaseSize = $"{varDbaSizeInMbActual}";
                await _clsDataConfig.funcUpdateAsync(varDataConfigLoad);

                // Only a real change asks the "BALANCE" screen to refresh: for example, 512 saved
                // and 530 measured triggers it, while 512 and 512 doesn't.
                if (varDbaSizeInMbActual != varDbaSizeInMbBefore)
                    clsFunction.funcSetToUpdateScreen("BALANCE");
                #endregion

                return varDbaSizeInMbActual;
            }
        }

        /// <summary>Esta função simula a liberação de espaço para a aplicação e retorna o uso do banco de dados para cada categoria após a liberação.</summary>
        public async Task<List<clsDbaCategorySizeModel>> funcSimulateAsync(DateTime pDateStart, DateTime pDateEndOf)
        {
            #region DATETIME
            // Widens the range to whole months with no time of day. The start moves to day 1 of
            // its month and the end to the last day of its month, so an end in April becomes day
            // 30 and an end in a non-leap February becomes day 28.
            var varMonthDays = DateTime.DaysInMonth(pDateEndOf.Year, pDateEndOf.Month);
            var varDateStart = new DateTime(pDateStart.Year, pDateStart.Month, 1);
            var varDateEndOf = new DateTime(pDateEndOf.Year, pDateEndOf.Month, varMonthDays);
            #endregion

            #region EVENT CAPTURE
            // One args object is reused for all seven progress events.
            EventDbaStorageEventArgs varEventArgs = new EventDbaStorageEventArgs();
            #endregion EVENT CAPTURE

            #region ONE - TABLE SIZE
            varEventArgs.UserMessage = "Obtendo tamanho do banco de dados ...";
            varEventArgs.TaskProgress = $"Processando : 1 / 7";
            OnEventTabManager(varEventArgs);
            // The categorized, rescaled table list becomes the baseline that each per-area service
            // receives.
            var varTableListStart = await this.funcGetTableSizeAsync();
            // Collects only the rows the services return as their simulated outcome; the baseline
            // itself is never added.
            var varTableListFinal = new List<clsDbaTableRowSizeModel>();
            #endregion

            #region TWO - STORAGE TEMPORARY
            varEventArgs.UserMessage = "Calculando espaço : Dados Temporários ...";
            varEventArgs.TaskProgress = $"Processando : 2 / 7";
            OnEventTabManager(varEventArgs);
            // Each of the five services is built from the same varTableListStart instance and
            // awaited before the next one starts; their returned rows are appended in step order.
            clsDbaStoreChangeService varStoreChangeService = new clsDbaStoreChangeService(varTableListStart);
            varTableListFinal.AddRange(await varStoreChangeService.funcSimulateAsync(varDateStart, varDateEndOf));
            #endregion

            #region THREE - STORAGE AUDIT
            varEventArgs.UserMessage = "Calculando espaço : Auditoria Fiscal ...";
            varEventArgs.TaskProgress = $"Processando : 3 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreAuditService varStoreAuditService = new clsDbaStoreAuditService(varTableListStart);
            varTableListFinal.AddRange(await varStoreAuditService.funcSimulateAsync(varDateStart, varDateEndOf));
            #endregion

            #region FOUR - STORAGE PROC
            varEventArgs.UserMessage = "Calculando espaço : Controle de Processos ...";
            varEventArgs.TaskProgress = $"Processando : 4 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreProcService varStoreProcService = new clsDbaStoreProcService(varTableListStart);
            varTableListFinal.AddRange(await varStoreProcService.funcSimulateAsync(varDateStart, varDateEndOf));
            #endregion

            #region FIVE - STORAGE COMEX
            varEventArgs.UserMessage = "Calculando espaço : Controle de Exportação ...";
            varEventArgs.TaskProgress = $"Processando : 5 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreComexService varStoreComexService = new clsDbaStoreComexService(varTableListStart);
            varTableListFinal.AddRange(await varStoreComexService.funcSimulateAsync(varDateStart, varDateEndOf));
            #endregion

            #region SIX - STORAGE DOCFISCAL
            varEventArgs.UserMessage = "Calculando espaço : Documentos Fiscais ...";
            varEventArgs.TaskProgress = $"Processando : 6 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreDocFiscService varStoreDocFiscService = new clsDbaStoreDocFiscService(varTableListStart);
            varTableListFinal.AddRange(await varStoreDocFiscService.funcSimulateAsync(varDateStart, varDateEndOf));
            #endregion

            #region SEVEN - CATEGORY
            varEventArgs.UserMessage = "Classificando espaço calculado ...";
            varEventArgs.TaskProgress = $"Processando : 7 / 7";
            OnEventTabManager(varEventArgs);
            // A fresh category list, so sizes summed here don't add onto totals from an earlier
            // call.
            var varCategoryList = this.funcGetCategoryList();
            // Sets Category on the matching row objects of varTableListFinal itself, which
            // funcSumCategorySize reads next; rows that don't match keep any Category they already
            // had, and rows with none are skipped by the sum.
            varTableListStart = this.funcSetTableCategory(varCategoryList, varTableListFinal);
            // Result holds the simulated size and percentage per category, without the Binary
            // category.
            varCategoryList = this.funcSumCategorySize(varCategoryList, varTableListFinal);
            #endregion

            return varCategoryList;
        }

        /// <summary>Esta função libera o espaço do banco de dados eliminando informações obsoletas.</summary>
        public async Task<bool> funcReleaseAsync(DateTime pDateStart, DateTime pDateEndOf)
        {
            #region DATETIME
            // Same month alignment as funcSimulateAsync, so a simulation and a release over the
            // same dates cover the same range.
            var varMonthDays = DateTime.DaysInMonth(pDateEndOf.Year, pDateEndOf.Month);
            var varDateStart = new DateTime(pDateStart.Year, pDateStart.Month, 1);
            var varDateEndOf = new DateTime(pDateEndOf.Year, pDateEndOf.Month, varMonthDays);
            #endregion

            #region EVENT CAPTURE
            EventDbaStorageEventArgs varEventArgs = new EventDbaStorageEventArgs();
            #endregion EVENT CAPTURE

            #region ONE - TABLE SIZE
            varEventArgs.UserMessage = "Obtendo tamanho do banco de dados ...";
            varEventArgs.TaskProgress = $"Processando : 1 / 7";
            OnEventTabManager(varEventArgs);
            // Measured again here rather than reused from an earlier simulate call, so the release
            // services see the current sizes.
            var varTableListStart = await this.funcGetTableSizeAsync();
            var varTableListFinal = new List<clsDbaTableRowSizeModel>();
            #endregion

            #region TWO - STORAGE TEMPORARY
            varEventArgs.UserMessage = "Liberando espaço : Dados Temporários ...";
            varEventArgs.TaskProgress = $"Processando : 2 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreChangeService varStoreChangeService = new clsDbaStoreChangeService(varTableListStart);
            // Each release is awaited before the next one starts; an exception in any step
            // propagates, and the later steps and the shrink don't run.
            await varStoreChangeService.funcReleaseAsync(varDateStart, varDateEndOf);
            #endregion

            #region THREE - STORAGE AUDIT
            varEventArgs.UserMessage = "Liberando espaço : Auditoria Fiscal ...";
            varEventArgs.TaskProgress = $"Processando : 3 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreAuditService varStoreAuditService = new clsDbaStoreAuditService(varTableListStart);
            await varStoreAuditService.funcReleaseAsync(varDateStart, varDateEndOf);
            #endregion

            #region FOUR - STORAGE PROC
            varEventArgs.UserMessage = "Liberando espaço : Controle de Processos ...";
            varEventArgs.TaskProgress = $"Processando : 4 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreProcService varStoreProcService = new clsDbaStoreProcService(varTableListStart);
            await varStoreProcService.funcReleaseAsync(varDateStart, varDateEndOf);
            #endregion

            #region FIVE - STORAGE COMEX
            varEventArgs.UserMessage = "Liberando espaço : Controle de Exportação ...";
            varEventArgs.TaskProgress = $"Processando : 5 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreComexService varStoreComexService = new clsDbaStoreComexService(varTableListStart);
            await varStoreComexService.funcReleaseAsync(varDateStart, varDateEndOf);
            #endregion

            #region SIX - STORAGE DOCFISCAL
            varEventArgs.UserMessage = "Liberando espaço : Documentos Fiscais ...";
            varEventArgs.TaskProgress = $"Processando : 6 / 7";
            OnEventTabManager(varEventArgs);
            clsDbaStoreDocFiscService varStoreDocFiscService = new clsDbaStoreDocFiscService(varTableListStart);
            await varStoreDocFiscService.funcReleaseAsync(varDateStart, varDateEndOf);
            #endregion

            #region SEVEN - SHRINK
            varEventArgs.UserMessage = "Reorganizando estrutura de dados ...";
            varEventArgs.TaskProgress = $"Processando : 7 / 7";
            OnEventTabManager(varEventArgs);
            // The shrink runs only after all five releases, on its own database object.
            using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
                await varclsDatabase.funcDatabaseShrinkAsync(true);
            #endregion

            // Always true when reached; a failure surfaces as an exception instead of false.
            return true;
        }

        /// <summary>Esta função distribui as tabelas do banco de dados em suas respectivas categorias.</summary>
        public List<clsDbaTableRowSizeModel> funcSetTableCategory(List<clsDbaCategorySizeModel> pCategoryList, List<clsDbaTableRowSizeModel> pTableList)
        {
            #region CLASSIFICATION
            // The new list holds the same row objects as pTableList, in the same order, minus
            // those that can't be classified.
            var varTableListFinal = new List<clsDbaTableRowSizeModel>();
            foreach (var varTabletemp in pTableList)
            {
                // Rows whose table name resolves to no type are left out of the result.
                var varTypeClass = clsDataGeral.funcGetType(varTabletemp.TableName);
                if (varTypeClass != null)
                {
                    // The StorageType of the type's buffered entry decides the category; an empty
                    // StorageType drops the table.
                    ObjItemBuffer varObjBuffer = clsObjectBuffer.funcGet(varTypeClass);
                    if (!clsFunction.IsEmpty(varObjBuffer.StorageType))
                    {
                        // Compares the text of the CatIdent enum value with StorageType, so a
                        // stored value must match an enStorageType name under clsFunction.IsEqual
                        // to be kept.
                        var varCategoryModel = pCategoryList.FirstOrDefault(r => clsFunction.IsEqual($"{r.CatIdent}", varObjBuffer.StorageType, true));
                        if (varCategoryModel != null)
                        {
                            // Mutates the row object, which is shared with pTableList, so the
                            // caller's rows change too.
                            varTabletemp.Category = varCategoryModel;
                            varTableListFinal.Add(varTabletemp);
                        }
                    }
                }
            }
            #endregion
            return varTableListFinal;
        }
        /// <summary>Esta função e responsavel por obter o resumo de todas as categorias armazenadas no banco de dados.</summary>
        public async Task<List<clsDbaCategorySizeModel>> funcGetCategorySizeAsync()
        {
            #region LIST
            // A fresh list, so the sums below start from the values set in funcGetCategoryList and
            // not from an earlier call's totals.
            var varCategoryList = this.funcGetCategoryList();
            #endregion

            #region TABLE SIZE
            // These rows come back categorized against a different list instance;
            // funcSumCategorySize links them to this list by CatIdent text, not by reference.
            var varTableListAll = await this.funcGetTableSizeAsync();
            varCategoryList = this.funcSumCategorySize(varCategoryList, varTableListAll);
            #endregion

            return varCategoryList;
        }
        /// <summary>Esta função soma o resumo para cada categoria do banco de dados </summary>
        private List<clsDbaCategorySizeModel> funcSumCategorySize(List<clsDbaCategorySizeModel> pCategoryList, List<clsDbaTableRowSizeModel> pTableList)
        {
            #region CATEGORY SUM
            // Mutates and returns pCategoryList itself.
            foreach (var varTableRowSize in pTableList)
            {
                if (varTableRowSize.Category != null)
                {
                    var varCatIdent = $"{varTableRowSize.Category.CatIdent}";
                    // Lookup by CatIdent text, so a row whose category object came from another
                    // list still lands in the matching entry here; a row whose category has no
                    // entry here is ignored.
                    var varCatDefault = pCategoryList.FirstOrDefault(r => clsFunction.IsEqual($"{r.CatIdent}", varCatIdent, true));
                    if (varCatDefault != null)
                    {
                        varCatDefault.CateSize += varTableRowSize.TableSize;
                    }
                }
            }

            #region ROUNDING
            foreach (var varCategorySize in pCategoryList)
            {
                // Sizes are rounded to two places before the percentages are computed, so the
                // percentages rest on the rounded values.
                varCategorySize.CateSize = Math.Round(varCategorySize.CateSize, 2);
            }
            #endregion

            // Binary is removed after summing but before the percentages, so its size counts
            // toward neither the total nor any share.
            pCategoryList.RemoveAll(r => r.CatIdent == enStorageType.Binary);
            #endregion

            #region CATEGORY PERCENT
            // Total of the remaining categories; for example, 30 and 10 MB give 40.
            var varDbaTableSize = pCategoryList.Sum(r => r.CateSize);
            foreach (var varCategorySize in pCategoryList)
            {
                // With a zero or negative total, CatePerc keeps its previous value instead of
                // dividing by zero.
                if (varDbaTableSize <= 0) continue;
                // With the 30 and 10 MB example this gives 75.00 and 25.00; rounding each share
                // can make the shares add to slightly more or less than 100.
                varCategorySize.CatePerc = Math.Round(((varCategorySize.CateSize / varDbaTableSize) * 100), 2);
            }
            #endregion

            return pCategoryList;
        }

        /// <summary>Esta função e responsavel por obter o resumo de todas as tabelas armazenadas no banco de dados.</summary>
        public async Task<List<clsDbaTableRowSizeModel>> funcGetTableSizeAsync()
        {
            #region DATABASE
            long varDbaSizeInMb = 0;
            List<clsDbaTableRowSizeModel> varTableListAll = new List<clsDbaTableRowSizeModel>();
            // The total database size and the per-table list come from the same database object,
            // which is disposed before the list is processed.
            using (intDatabase varclsDatabase = await new clsDbaFactory().funcGetClassAsync())
            {
                varDbaSizeInMb = await varclsDatabase.funcGetDbaSizeAsync();
                varTableListAll = await varclsDatabase.funcGetTableRowSizeAsync();
            }
            #endregion

            #region LIST
            var varCategoryList = this.funcGetCategoryList();
            #endregion

            #region REMOVE TABLE
            // Tables with "_Old" in their name are removed before classification and scaling, so
            // they take no share of the database size.
            varTableListAll.RemoveAll(r => clsFunction.Contains(r.TableName, "_Old", true));
            // Sorted by table name; later steps keep this order.
            varTableListAll = varTableListAll.OrderBy(r => r.TableName).ToList();
            #endregion

            #region TABLE CATEGORY
            // Classification comes before scaling, so only categorized tables divide the total
            // database size among themselves, and space used by other tables is spread over them.
            varTableListAll = this.funcSetTableCategory(varCategoryList, varTableListAll);
            #endregion

            #region TABLE SIZE
            // Converts raw sizes so they add up to the database size in MB, then moves DocBinary's
            // share onto the document tables.
            varTableListAll = this.funGetTableSizeBaseOnDbaSize((decimal)varDbaSizeInMb, varTableListAll);
            decimal varDbaTableSize = Math.Round(varTableListAll.Sum(r => r.TableSize), 2);
            #endregion

            return varTableListAll;
        }

        /// <summary>Esta função calcula o tamanho de cada tabela com base no tamanho total do banco de dados.</summary>
        private List<clsDbaTableRowSizeModel> funGetTableSizeBaseOnDbaSize(decimal pDbaSize, List<clsDbaTableRowSizeModel> pTableList)
        {
            #region SUM
            // Sum of the raw sizes of all rows, taken once before any row is rescaled.
            var varSum = pTableList.Sum(r => r.TableSize);
            foreach (var varTableNew in pTableList)
            {
                // Rows with zero or negative size are left unchanged.
                if (varTableNew.TableSize <= 0) continue;
                // Gives each row its proportional share of the database size: raw sizes 30 and 10
                // (sum 40) in an 80 MB database become 60 and 20 MB.
                varTableNew.TableSize = (varTableNew.TableSize * pDbaSize) / varSum;
            }
            #endregion

            #region SECURITY
            // DocBinary is taken out of the list, but its scaled size stays in varDocBinary and is
            // handed on below.
            var varDocBinary = pTableList.FirstOrDefault(r => clsFunction.IsEqual(r.TableName, typeof(DocBinary).Name, true));
            pTableList.Remove(varDocBinary);

            var varGeneralSett = pTableList.FirstOrDefault(r => clsFunction.IsEqual(r.TableName, typeof(Parameter).Name, true));
            var varDocumentsDts = pTableList.FirstOrDefault(r => clsFunction.IsEqual(r.TableName, typeof(Document).Name, true));
            var varCustomerContact = pTableList.FirstOrDefault(r => clsFunction.IsEqual(r.TableName, typeof(DueHeader).Name, true));
            var varAccMov = pTableList.FirstOrDefault(r => clsFunction.IsEqual(r.TableName, typeof(DocFiscal).Name, true));

            // The row counts of the Document, DueHeader and DocFiscal tables decide how the binary
            // size is split.
            long varSumRows = varDocumentsDts.TableRows + varCustomerContact.TableRows + varAccMov.TableRows;
            if (varSumRows > 0)
            {
                // Each table gets its fraction of the rows: 100, 300 and 600 rows with a 50 MB
                // DocBinary add 5, 15 and 30 MB, so the overall total is unchanged.
                varDocumentsDts.TableSize += (decimal)varDocumentsDts.TableRows * varDocBinary.TableSize / varSumRows;
                varCustomerContact.TableSize += (decimal)varCustomerContact.TableRows * varDocBinary.TableSize / varSumRows;
                varAccMov.TableSize += (decimal)varAccMov.TableRows * varDocBinary.TableSize / varSumRows;
            }
            else
            {
                // When the three tables have no rows, their sizes are zeroed and the whole
                // DocBinary size goes to the Parameter table instead.
                varDocumentsDts.TableSize = varCustomerContact.TableSize = varAccMov.TableSize = 0;
                varGeneralSett.TableSize += varDocBinary.TableSize;
            }

            var varDbaTableSizeFinal = pTableList.Sum(r => r.TableSize);
            #endregion

            return pTableList;
        }

        /// <summary>Esta função lista as categorias da aplicação.</summary>
        private List<clsDbaCategorySizeModel> funcGetCategoryList()
        {
            // Seven categories are built anew on each call, so callers can mutate and trim the
            // list freely; only Internal has CatLock set. Binary stays listed so tables whose
            // StorageType is Binary are still classified, even though funcSumCategorySize drops it
            // from the summary.
            return new List<clsDbaCategorySizeModel> {
                new clsDbaCategorySizeModel{ CatIdent = enStorageType.Internal, Category = "Dados Mestre" , CateDesc = "Informações cadastrais : CNPJ, Configurações, Integrações, etc.", CatLock = true},
                new clsDbaCategorySizeModel{ CatIdent = enStorageType.Change, Category = "Dados Temporários" , CateDesc = "Log de modificações, Dados de Sincronização, etc.", CatLock = false},
                new clsDbaCategorySizeModel{ CatIdent = enStorageType.Comex, Category = "Dados Siscomex" , CateDesc = "Declarações de Exportação, Averbações, Anexos, Dossies, etc.", CatLock = false},
                new clsDbaCategorySizeModel{ CatIdent = enStorageType.DocFiscal, Category = "Documentos Fiscais" , CateDesc = "NFe, CTe, NFCe, NFSe, CFe SAT, Eventos, XMLs, PDFs, etc", CatLock = false},
                new clsDbaCategorySizeModel{ CatIdent = enStorageType.Proc, Category = "Controle de Processos" , CateDesc = "Dados transacionais da funcionalidade Controle de Processos", CatLock = false},
                new clsDbaCategorySizeModel{ CatIdent = enStorageType.Audit, Category = "Auditor Fiscal" , CateDesc = "Dados de Auditoria fiscal, arquivos SPED, etc.", CatLock = false},
                new clsDbaCategorySizeModel{ CatIdent = enStorageType.Binary, Category = "Dados Binários" , CateDesc = "Dados Binários de XMLs, PDFs, Arquivos SPED, Siscomex, etc", CatLock = false},
            };
        }
    }
}
