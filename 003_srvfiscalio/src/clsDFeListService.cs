/*
 * Downloads the fiscal documents of one batch scan from the API page by page and saves each one
 * locally. funcGetDFeDataAsync loops for about an hour, requesting the page that starts at the
 * TaskAction's saved NSU position. Each page's zipped documents go to funcProcessNodeListAsync,
 * which unzips, parses and saves them in parallel through clsXmlFactory; progress is then recorded
 * on both the BatchScan and the TaskAction. Config and filial are loaded into fields that the
 * per-document workers read. The loop ends when the last NSU reaches the maximum, and only then is
 * a "Finished" value added.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// One page of the reply: a status code checked against clsDFeCodes, the last and maximum NSU
    /// as text, and the documents, each a zipped XML string with its NSU number.
    /// </summary>
    public class DFeHeaderModel
    {
        public string DFeBtsId { get; set; }
        public string DFeStatCode { get; set; }
        public string DFeStatDesc { get; set; }
        public string DFeLastNSU { get; set; }
        public string DFeMaxNSU { get; set; }
        public List<DFeItemModel> DocList { get; set; }
    }
    public class DFeItemModel
    {
        public string docZip { get; set; }
        public string NSUNum { get; set; }
    }

    public class clsDFeListService : clsFiscalApi
    {
        private const string consApiService = "v1/dfelist";
        private Configuration _clsConfig = null;
        private FilialView _clsFilial = null;

        /// <summary>
        /// Returns an empty result when the scan is not stored locally. pclsTaskAction is both
        /// input and output: its StartPosit picks the page and is saved after each page, so a run
        /// stopped by the time limit or an error resumes from the last saved position.
        /// </summary>
        public async Task<clsReturn> funcGetDFeDataAsync(string pBstId, TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();
            clsTraceService varclsTraceService = new clsTraceService();

            BatchScan varclsBatchScan;
            varclsBatchScan = await new clsDataBatchScan().funcGetItemByKeyAsync(pBstId);
            if (varclsBatchScan == null)
            {
                return varclsReturnFunc;
            }
            // One-hour wall-clock budget, checked only at the top of each pass, so a slow page can
            // run past it; hitting it returns without the "Finished" value.
            DateTime varTimeOut = DateTime.Now.AddHours(1);

            _clsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);

            _clsFilial = await new clsDataFilial().funcGetItemByKeyAsync(varclsBatchScan.BtsComIdnt, false);

            bool varExitLoop = false;

            while (varExitLoop == false)
            {
                if(varTimeOut <= DateTime.Now)
                {
                    return varclsReturnFunc;
                }

                DateTime varTimeBefore = DateTime.Now;
                // Round-tripped through an int so the route gets a plain integer string.
                string varStartPositStr = clsFunction.funcConvStrToInt(pclsTaskAction.StartPosit).ToString();

                clsReturn varclsRetRequest = await funcGetListByBatchScanAsync(varclsBatchScan.BtsId, varStartPositStr);
                if (varclsRetRequest.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetRequest.Messages);
                    return varclsReturnFunc;
                }
                DFeHeaderModel varDFeHeader = (DFeHeaderModel)varclsRetRequest.GetObject("Object");
                if (varDFeHeader == null)
                {
                    clsMessage varclsMessage = new clsMessage("W", "9999", "Objeto DFeHeaderModel não retornado e/ou encontrado");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    varclsReturnFunc.AddRange(varclsRetRequest.Messages);
                    return varclsReturnFunc;
                }

                // A status outside the OK set ends the run with a W message and no progress
                // update.
                if (varclsDFeCodes.IsStatusOKDFeDist(varDFeHeader.DFeStatCode))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("S", varDFeHeader.DFeStatCode, varDFeHeader.DFeStatDesc));
                }
                else
                {
                    varclsReturnFunc.AddMessage(new clsMessage("W", varDFeHeader.DFeStatCode, varDFeHeader.DFeStatDesc));
                    return varclsReturnFunc;
                }

                // funcProcessNodeListAsync appends to and returns this same clsReturn. If any
                // document failed, the run stops before progress is saved, so the same page is
                // requested next time.
                varclsReturnFunc = await funcProcessNodeListAsync(varclsReturnFunc, varDFeHeader.DocList);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                int varLastNSU = clsFunction.funcConvStrToInt(varDFeHeader.DFeLastNSU);
                int varMaxNSU = clsFunction.funcConvStrToInt(varDFeHeader.DFeMaxNSU);

                DateTime varTimeAfter = DateTime.Now;
                // DocList must be non-null here and in funcProcessNodeListAsync.
                int varTotalDocs = varDFeHeader.DocList.Count;
                clsMetrics varclsMetrics = funcGetMetrics(varLastNSU, varMaxNSU, varTimeBefore, varTimeAfter, varTotalDocs);

                varclsBatchScan.BtsDownPerc = varclsMetrics.Percent.ToString();
                // At 100 % or more the local scan is marked finished; the loop itself exits on the
                // NSU comparison below.
                if (varclsMetrics.Percent >= 100)
                {
                    varclsBatchScan.BtsStCode = "DOWN-FINISHED";
                    varclsBatchScan.BtsStDesc = "Download local concluído";
                }
                
                await new clsDataBatchScan().funcUpdateAsync(varclsBatchScan);

                // The next pass, or a later run, starts from the last NSU returned.
                pclsTaskAction.StartPosit = varDFeHeader.DFeLastNSU;
                pclsTaskAction.EndPosit = varDFeHeader.DFeMaxNSU;
                pclsTaskAction.TaskPerc = varclsMetrics.Percent.ToString();
                // TimeStr is empty when no time remains, and then the message is cleared.
                if (!string.IsNullOrEmpty(varclsMetrics.TimeStr))
                {
                    pclsTaskAction.Message = $"Percentual : {varclsMetrics.Percent} %";
                    pclsTaskAction.Message += $" -> Restante : {varclsMetrics.TimeStr}";
                }
                else
                {
                    pclsTaskAction.Message = string.Empty;
                }
                await new clsDataTaskAction().funcUpdateAsync(pclsTaskAction);

                if (varLastNSU >= varMaxNSU)
                {
                    varExitLoop = true;
                }
            }
            varclsReturnFunc.AddValue(new clsValue("Finished", "X"));
            return varclsReturnFunc;
        }

        private class clsMetrics
        {
            public double Percent { get; set; }
            public string TimeStr { get; set; }
        }
        /// <summary>
        /// Percent is the last NSU over the maximum NSU, times 100 and rounded to two places: 2500
        /// of 10000 gives 25. The arithmetic is in double, so a zero maximum or zero document count
        /// yields NaN or Infinity instead of throwing.
        /// </summary>
        private clsMetrics funcGetMetrics(int pLastNSU, int pMaxNSU, DateTime pTimeBefore, DateTime pTimeAfter, int pTotalDocs)
        {
            clsMetrics varclsMetrics = new clsMetrics();
            try
            {
                double varLastNSU = Convert.ToDouble(pLastNSU);
                double varMaxNSU = Convert.ToDouble(pMaxNSU);

                varclsMetrics.Percent = Math.Round((varLastNSU / varMaxNSU) * 100, 2);

                TimeSpan varSpanTime = pTimeAfter.Subtract(pTimeBefore);
                // Despite its name this is minutes per document: a page of 50 documents taking 2
                // minutes gives 0.04.
                double varMetTotSecs = varSpanTime.TotalMinutes / pTotalDocs;

                double varNSURestantes = pMaxNSU - pLastNSU;
                // Remaining NSUs times minutes per document, counting each NSU as one document.
                // For example, 3000 left at 0.04 gives 120 minutes, shown as "2 hrs", while 900
                // left gives 36, shown as "36 min".
                double varTimeMins = (varNSURestantes * varMetTotSecs);

                double varTimeHrs = varTimeMins / 60;

                if (varTimeMins <= 0)
                {
                    varclsMetrics.TimeStr = string.Empty;
                    return varclsMetrics;
                }

                if (varTimeMins < 60)
                {
                    varclsMetrics.TimeStr = $"{Math.Round(varTimeMins, 2)} min";
                    return varclsMetrics;
                }

                varclsMetrics.TimeStr = $"{Math.Round(varTimeHrs, 2)} hrs";
            }
            catch { }
            return varclsMetrics;
        }
        public enum enBatchType
        {
            All,
            NotFinished
        }

        /// <summary>
        /// Starts every document of the page at once, each waiting for a semaphore slot sized from
        /// ParallelThreads. With parallel mode off, or a count of zero or less, the cap is 1 and
        /// documents are saved one at a time.
        /// </summary>
        private async Task<clsReturn> funcProcessNodeListAsync(clsReturn pclsReturnFunc, List<DFeItemModel> pDocList)
        {
            var varXMLFactory = new clsXmlFactory();

            int varMaxParallel = clsFunction.funcConvStrToInt(_clsConfig.ParallelThreads);
            if (!_clsConfig.IsParallel() || varMaxParallel <= 0) varMaxParallel = 1;
            var varSemaphore = new SemaphoreSlim(varMaxParallel);

            await Task.WhenAll(pDocList.Select(async varObjItem =>
            {
                clsReturn varclsRetItem = new clsReturn();
                try
                {
                    await varSemaphore.WaitAsync();
                    varclsRetItem = await funcProcessNodeItemAsync(varXMLFactory, varObjItem);
                }
                catch (Exception ex)
                {
                    pclsReturnFunc.AddException(ex);
                }
                finally
                {
                    varSemaphore.Release();
                }
                // Per-document errors are merged under varObjLock because several documents can
                // finish at the same time; a document without an error adds nothing.
                if (varclsRetItem.HasError)
                {
                    lock (varObjLock)
                    {
                        pclsReturnFunc.AddRange(varclsRetItem);
                    }
                }
            }));
            return pclsReturnFunc;
        }

        /// <summary>
        /// Lock for merging per-document results into the page's clsReturn.
        /// </summary>
        protected object varObjLock = new object();
        /// <summary>
        /// Unzips the document text, parses it as XML and lets clsXmlFactory pick a handler for it.
        /// A null handler means the document is skipped and an empty, error-free result is
        /// returned.
        /// </summary>
        protected async Task<clsReturn> funcProcessNodeItemAsync(clsXmlFactory pclsXmlFactory, DFeItemModel pDFeItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varXMLContent = clsCompress.funcUnzipText(pDFeItem.docZip);

                XmlDocument varXmlDocument = clsXmlHandler.funcGetStr(varXMLContent);

                intXmlObject varIXmlObject = await pclsXmlFactory.funcGetClassAsync(_clsConfig, varXmlDocument, false);
                if (varIXmlObject == null)
                {
                    return varclsReturnFunc;
                }

                // The save receives the scan's filial, the parsed document, its NSU and "Sefaz" as
                // the source.
                clsXmlObjOption varclsXmlObjOption = new clsXmlObjOption
                {
                    ParFilial = _clsFilial,
                    ParXmlObject = varXmlDocument,
                    ParNSUGov = pDFeItem.NSUNum,
                    ParDFeSource = "Sefaz"
                };

                clsReturn varclsRetSave;
                varclsRetSave = await varIXmlObject.funcSaveXmlObjAsync(varclsXmlObjOption);
                if (varclsRetSave.HasError)
                {
                    return varclsRetSave;
                }

                // On success only values are passed up; the save's non-error messages are dropped.
                varclsReturnFunc.Values.AddRange(varclsRetSave.Values);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// An empty id or NSU, or a not-found reply, returns no "Object", which the caller reports
        /// as a warning.
        /// </summary>
        private async Task<clsReturn> funcGetListByBatchScanAsync(string pBtsId, string pNSUNumber)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (string.IsNullOrEmpty(pBtsId))
                {
                    return varclsReturnFunc;
                }
                if (string.IsNullOrEmpty(pNSUNumber))
                {
                    return varclsReturnFunc;
                }

                string varApiRoute = $"{consApiService}/batchscan/{pBtsId}/{pNSUNumber}";
                varclsReturnFunc = await funcApiGetAsync(varApiRoute);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                {
                    return varclsReturnFunc;
                }

                HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varDFeHeader = JsonConvert.DeserializeObject<DFeHeaderModel>(await funcGetResponseContentAsync(varHttpResponse, true));

                varclsReturnFunc.AddValue(new clsValue("Object", varDFeHeader));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
                return varclsReturnFunc;
            }
            return varclsReturnFunc;
        }
    }
}
