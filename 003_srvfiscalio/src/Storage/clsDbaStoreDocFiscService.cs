/*
 * Estimates and purges fiscal documents and their dependent rows inside a date range.
 * funcSimulateAsync counts the documents, takes a sample of at most the configured query limit and
 * counts related rows in that sample. It scales those counts by total over sample and sizes each
 * table through the inherited funcCalculate, which needs the list given to the constructor.
 * funcReleaseAsync fetches documents in passes and deletes dependent rows, profile files and then
 * the documents themselves, until a fetch comes back empty. The data-access fields are created
 * once per instance and shared by both methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using System.IO;
using System.Threading;

namespace srv.fiscal.io.Storage
{
    public class clsDbaStoreDocFiscService : clsAbsDbaStoreService
    {
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        private clsDataDocHeadText varclsDataDocHeadText = new clsDataDocHeadText();
        private clsDataDocDuplicate varclsDataDocDuplic = new clsDataDocDuplicate();
        private clsDataDocLink varclsDataDocLink = new clsDataDocLink();
        private clsDataDocStatus varclsDataDocStatus = new clsDataDocStatus();
        private clsDataDocItem varclsDataDocItem = new clsDataDocItem();
        private clsDataEvent varclsDataEvent = new clsDataEvent();
        private clsDataEvent790700 varclsDataEvent790700 = new clsDataEvent790700();
        private clsDataBatchItem varclsDataBatchItem = new clsDataBatchItem();
        private clsDataBatchHead varclsDataBatchHead = new clsDataBatchHead();
        private clsDataBatchScan varclsDataBatchScan = new clsDataBatchScan();
        private clsDataDocBinary varclsDataDocBinary = new clsDataDocBinary();
        private clsDataTaskAction varclsDataTaskAction = new clsDataTaskAction();

        /// <summary>
        /// The reference is stored, not copied, so funcCalculate reads whatever entries the
        /// caller's list holds at call time.
        /// </summary>
        public clsDbaStoreDocFiscService(List<clsAbsEngineer.clsDbaTableRowSizeModel> pTableList)
        {
            _TableList = pTableList;
        }

        /// <summary>
        /// Returns one sizing row per table in a fixed order, Document first and then the same ten
        /// dependent tables in both branches.
        /// </summary>
        public async Task<List<clsAbsEngineer.clsDbaTableRowSizeModel>> funcSimulateAsync(
           DateTime pDateStart, DateTime pDateEndOf)
        {
            // Dotted dates feed the document queries. The same strings are changed to dashes
            // before the BatchScan count.
            string varDateStart = pDateStart.ToString("yyyy.MM.dd");
            string varDateEndOf = pDateEndOf.ToString("yyyy.MM.dd");

            int varQueryLimit = await clsDataGeral.funcGetQueryLimitAsync();

            List<clsAbsEngineer.clsDbaTableRowSizeModel> varReturn = new List<clsAbsEngineer.clsDbaTableRowSizeModel>();

            //Doc Fiscal
            long varDocTotal = await varclsDataDoc.funcGetTotalAsync(varDateStart, varDateEndOf);
            clsAbsEngineer.clsDbaTableRowSizeModel varDocRow = funcCalculate<Document>(varDocTotal);
            varReturn.Add(varDocRow);

            // With no documents in range, every dependent table is sized at zero rows. This also
            // keeps the ratio divisions below from dividing by zero.
            if (varDocTotal <= 0)
            {               
                varReturn.Add(funcCalculate<DocHeadText>(0));
                varReturn.Add(funcCalculate<DocDuplicate>(0));
                varReturn.Add(funcCalculate<DocLink>(0));
                varReturn.Add(funcCalculate<DocStatus>(0));
                varReturn.Add(funcCalculate<DocItem>(0));
                varReturn.Add(funcCalculate<Event>(0));
                varReturn.Add(funcCalculate<Event790700>(0));
                varReturn.Add(funcCalculate<BatchItem>(0));
                varReturn.Add(funcCalculate<BatchHead>(0));
                varReturn.Add(funcCalculate<BatchScan>(0));

                return varReturn;
            }

            // The sample is the smaller of total and limit. A total of 5000 with a limit of 1000
            // samples 1000 documents. A total of 300 samples 300, making the ratio 1.
            long varDocLimit = (varDocTotal < varQueryLimit ? varDocTotal : varQueryLimit);

            List<Document> varDocList = await varclsDataDoc.funcGetListAsync(varDateStart, varDateEndOf, varDocLimit);

            // Each dependent count is taken on the sample, then multiplied by the total and
            // divided by the sample size in integer arithmetic. For example, 150 rows in a
            // 1000-document sample of 5000 gives 150 * 5000 / 1000 = 750, truncated once at the
            // end.
            long varDocHeadTextTotal = await varclsDataDocHeadText.funcGetTotalAsync(varDocList) * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<DocHeadText>(varDocHeadTextTotal));

            long varDocDuplicTotal = await varclsDataDocDuplic.funcGetTotalAsync(varDocList) * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<DocDuplicate>(varDocDuplicTotal));

            long varDocLinkTotal = await varclsDataDocLink.funcGetTotalAsync(varDocList) * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<DocLink>(varDocLinkTotal));

            long varDocStatusTotal = await varclsDataDocStatus.funcGetTotalAsync(varDocList) * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<DocStatus>(varDocStatusTotal));

            long varDocItemTotal = await varclsDataDocItem.funcGetTotalAsync(varDocList) * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<DocItem>(varDocItemTotal));

            // Events and Event790700 follow the same sample-to-total scaling, with the count and
            // the scaled value held in separate variables.
            long varEventTotal = await varclsDataEvent.funcGetTotalAsync(varDocList);
            long varEventLimit = varEventTotal * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<Event>(varEventLimit));

            long varEvent790700Total = await varclsDataEvent790700.funcGetTotalAsync(varDocList);
            long varEvent790700Limit = varEvent790700Total * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<Event790700>(varEvent790700Limit));

            long varBatchItemTotal = await varclsDataBatchItem.funcGetTotalAsync(varDocList);
            long varBatchItemLimit = varBatchItemTotal * varDocTotal / varDocLimit;
            varReturn.Add(funcCalculate<BatchItem>(varBatchItemLimit));

            // Several batch items can share one BtiBatch, so the ids are made distinct before
            // counting.
            List<BatchItem> varBatchItemList = await varclsDataBatchItem.funcGetListAsync(varDocList);
            var varBatchIdList = (from r in varBatchItemList select r.BtiBatch).Distinct();
            int varBatchIdCount = varBatchIdList.Count();
            // Scales the distinct batch ids in the sample by the document ratio used for the
            // other tables.
            long varBatchHeadLimit = varBatchIdCount * varDocTotal / varDocLimit;
            // For example, 40 distinct ids in a 1000-document sample of 5000 size 200 batch heads.
            varReturn.Add(funcCalculate<BatchHead>(varBatchHeadLimit));

            // BatchScan is queried with dashed dates, and its count covers the whole range
            // directly instead of being scaled from the sample.
            varDateStart = varDateStart.Replace(".", "-");
            varDateEndOf = varDateEndOf.Replace(".", "-");

            long varBatchScanTotal = await varclsDataBatchScan.funcGetTotalAsync(varDateStart, varDateEndOf);
            varReturn.Add(funcCalculate<BatchScan>(varBatchScanTotal));

            return varReturn;
        }

        /// <summary>
        /// Deletes in passes of at most the query limit and returns true once a pass finds no
        /// documents.
        /// </summary>
        public async Task<bool> funcReleaseAsync(DateTime pDateStart, DateTime pDateEndOf)
        {
            string varDateStart = pDateStart.ToString("yyyy.MM.dd");
            string varDateEndOf = pDateEndOf.ToString("yyyy.MM.dd");

            int varQueryLimit = await clsDataGeral.funcGetQueryLimitAsync();

            clsDataConfig varclsDataConfig = new clsDataConfig();
            // The configuration is loaded once and reused by the profile-file step in every pass.
            Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);

            clsFileManager varclsFilMan = new clsFileManager();
            // The profile root is resolved once and is the base of every file path built in
            // funcReleaseSlfProfileItem.
            string varclsSLFProfile = varclsFilMan.funcGetFolderPath("");

            bool varExitLoop = false;
            // The loop ends only when the list query returns nothing. Each pass must take its
            // documents out of that query's results, and the last step of the pass releases the
            // Document rows.
            while (!varExitLoop)
            {
                // Dots are restored at the start of each pass because the previous pass switched
                // these strings to dashes for BatchScan.
                varDateStart = varDateStart.Replace("-", ".");
                varDateEndOf = varDateEndOf.Replace("-", ".");

                List<Document> varDocList = await varclsDataDoc.funcGetListAsync(varDateStart, varDateEndOf, varQueryLimit);

                if (varDocList.Count <= 0)
                {
                    varExitLoop = true;
                    break;
                }

                //Doc Fiscal
                await varclsDataDocHeadText.funcReleaseAsync(varDocList);
                // Rows that depend on each document are released before the documents at the end
                // of the pass.
                await varclsDataDocDuplic.funcReleaseAsync(varDocList);
                await varclsDataDocLink.funcReleaseAsync(varDocList);
                await varclsDataDocStatus.funcReleaseAsync(varDocList);
                await varclsDataDocItem.funcReleaseAsync(varDocList);
                await varclsDataTaskAction.funcReleaseAsync(varDocList);

                //Event
                List<Event> varEventList = await varclsDataEvent.funcGetListAsync(varDocList);

                await varclsDataEvent.funcReleaseAsync(varDocList);
                await varclsDataEvent790700.funcReleaseAsync(varDocList);
                await varclsDataTaskAction.funcReleaseAsync(varEventList);

                //Batch
                List<BatchItem> varBatchItemList = await varclsDataBatchItem.funcGetListAsync(varDocList);

                await varclsDataBatchItem.funcReleaseAsync(varDocList);
                // The query limit is passed on, so batch heads are handled in chunks of the same
                // size as the document passes.
                await varclsDataBatchHead.funcReleaseAsync(varBatchItemList, varQueryLimit);

                //BatchScan
                varDateStart = varDateStart.Replace(".", "-");
                varDateEndOf = varDateEndOf.Replace(".", "-");
                // BatchScan is released by date range, not by document, and this runs again on
                // every pass.
                await varclsDataBatchScan.funcReleaseAsync(varDateStart, varDateEndOf);

                //Binary
                await varclsDataDocBinary.funcReleaseDocFiscalAsync(varDocList);

                //SLF Profile
                await funcReleaseSlfProfileAsync(varclsConfig, varclsSLFProfile, varDocList, varEventList);

                //Doc Fiscal
                await varclsDataDoc.funcReleaseAsync(varDocList);
            }

            return true;
        }

        /// <summary>
        /// Deletes each document's profile files with at most the configured number running at
        /// once. Item messages and exceptions are gathered into one result instead of being thrown.
        /// </summary>
        private async Task<clsReturn> funcReleaseSlfProfileAsync(
            Configuration pclsConfig, 
            string pSlfProfile,
            List<Document> pDocList,
            List<Event> pclsEvtList)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            object varObjLock = new object();

            try
            {                
                // A DbaFileStore equal to DBASRV skips file deletion entirely and returns the
                // fresh result.
                if (clsFunction.IsEqual(pclsConfig.DbaFileStore, "DBASRV", true))
                {
                    return varclsReturnFunc;
                }

                if (pDocList.Count <= 0)
                {
                    return varclsReturnFunc;
                }

                // If the configuration is not parallel, or the converted count is zero or
                // negative, one slot is used and items run one at a time. With parallel on,
                // ParallelThreads "4" allows four at once.
                int varParallelThreads = clsFunction.funcConvStrToInt(pclsConfig.ParallelThreads);
                if (!pclsConfig.IsParallel() || varParallelThreads <= 0) 
                { 
                    varParallelThreads = 1; 
                }

                // Task.WhenAll starts one task per document, and the semaphore limits how many get
                // past WaitAsync together.
                var varSemaphore = new SemaphoreSlim(varParallelThreads);
                await Task.WhenAll(pDocList.Select(async (varclsDoc) =>
                {
                    clsReturn varclsRetItem = new clsReturn();

                    try
                    {
                        await varSemaphore.WaitAsync();

                        //Events
                        var varEvtListRef = pclsEvtList.Where(r => clsFunction.IsEqual(r.Chave, varclsDoc.Chave));

                        // funcReleaseSlfProfileItem is synchronous, so the slot stays held for all
                        // of this document's file deletes.
                        varclsRetItem = funcReleaseSlfProfileItem(pSlfProfile, varclsDoc, varEvtListRef);
                    }
                    catch (Exception ex)
                    {
                        varclsReturnFunc.AddException(ex);
                    }
                    finally
                    {
                        // Releasing in finally frees the slot even when the item throws.
                        varSemaphore.Release();
                    }

                    // The lock serialises appends from concurrent tasks. After a failure,
                    // varclsRetItem is still the empty result created at the start.
                    lock (varObjLock)
                    {
                        varclsReturnFunc.AddRange(varclsRetItem.Messages);
                    }
                }));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds profile\Filial\Chave as a base path and deletes files named from it. Each delete
        /// swallows its own error, so one missing or locked file does not stop the rest.
        /// </summary>
        private clsReturn funcReleaseSlfProfileItem(
            string pSlfProfile,
            Document pclsDoc,
            IEnumerable<Event> pclsEvtList)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //Folder
                string varFolder = pSlfProfile + @"\" + pclsDoc.Filial + @"\" + pclsDoc.Chave;
                // For example, profile P, Filial 01 and Chave K give the base P\01\K, and the
                // document file becomes P\01\K.xml.
                varFolder = clsFunction.funcFixFilePath(varFolder);

                //Document File
                string varDocFile = string.Empty;
                // HasXml takes precedence. If both are set only K.xml is targeted, if only
                // DFeDtLoad is set it is K_DFeDist.xml, and if neither is set no document file is
                // deleted.
                if (!clsFunction.IsEmpty(pclsDoc.HasXml))
                {
                    varDocFile = varFolder + ".xml";
                }
                else if (!clsFunction.IsEmpty(pclsDoc.DFeDtLoad))
                {
                    varDocFile = varFolder + @"_DFeDist.xml";
                }

                if (!clsFunction.IsEmpty(varDocFile))
                {
                    try
                    {
                        File.Delete(varDocFile);
                    }
                    catch { }
                }

                //NFS-e PDF
                if (!clsFunction.IsEmpty(pclsDoc.HasXml) && 
                    clsFunction.funcIsNFSe(pclsDoc.Model))
                {
                    //Folder NFS
                    string varFolderPDF = varFolder + ".pdf";

                    // The PDF exists only for NFS-e models with HasXml set, and it sits beside the
                    // XML as K.pdf.
                    try
                    {
                        File.Delete(varFolderPDF);
                    }
                    catch { }
                }

                //Event File
                foreach (Event varclsEvtItem in pclsEvtList)
                {
                    //Event File
                    if (!clsFunction.IsEmpty(varclsEvtItem.XmlDtLoad))
                    {
                        // Only events with XmlDtLoad set have a file. For example, tpEvento 5 and
                        // nSeqEvento 2 give P\01\K-5-2.xml.
                        string varEvtFile = varFolder +
                            "-" + varclsEvtItem.tpEvento +
                            "-" + varclsEvtItem.nSeqEvento + ".xml";
                        try
                        {
                            File.Delete(varEvtFile);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the individual deletes, such as while building paths or
                // enumerating events, end the item and are returned in its result.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
