/*
 * Keeps batch scans in step between the fiscal API under v1/batchscan and the local BatchScan
 * store. funcSendDataAsync posts a new scan with the user's email and certificate data, and
 * funcGetDataAsync fetches one scan by id. funcSyncAsync pulls every scan listed for the
 * configured email, inserts or updates each one locally, and schedules a past-scan task for the
 * paid or trial-released ones. Server replies are BatchScanModel objects, which funcGetBatchScan
 * turns into local BatchScan records with numeric totals as strings. Each public method returns a
 * clsReturn whose "Object" value holds the result and whose messages carry any error as code 9999.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsBatchScanService : clsFiscalApi
    {
        private const string consApiService = "v1/batchscan";
        /// <summary>
        /// Optional. When the constructor gets null, it is loaded through clsDataConfig on first
        /// use by funcSendDataAsync or funcGetListByEmailAsync and then kept for the service's
        /// lifetime.
        /// </summary>
        private Configuration _clsConfig = null;
        private clsDataConfig _clsDataConfig = new clsDataConfig();

        public clsBatchScanService(Configuration pclsConfig)
        {
            _clsConfig = pclsConfig;
        }

        public enum enBatchType
        {
            All,
            NotFinished
        }
        /// <summary>
        /// Copies the local scan into the wire model and adds the configured email, certificate
        /// content, master key and software id. Download progress starts at "0" before posting.
        /// Exceptions become an E/9999 message instead of being thrown.
        /// </summary>
        public async Task<clsReturn> funcSendDataAsync(BatchScan pBatchScan, string pCertContent, string pCertMastKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if(_clsConfig == null)
                {
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                }

                BatchScanModel varclsBatchScanModel = (BatchScanModel)new clsDataBatchScan().funcCopy<BatchScan, BatchScanModel>(pBatchScan);
                varclsBatchScanModel.CntEmail = _clsConfig.UserEmail;
                varclsBatchScanModel.CertContent = pCertContent;
                varclsBatchScanModel.CertMastKey = pCertMastKey;
                varclsBatchScanModel.SoftExtId = clsFunction.funcGetSoftExtId();
                varclsBatchScanModel.BtsDownPerc = "0";
                varclsReturnFunc = await funcPostAsync(varclsBatchScanModel);
                BatchScanModel varclsBatchScanModelRet = funcGetObjectItem(varclsReturnFunc);

                BatchScan varBatchScan = funcGetBatchScan(varclsBatchScanModelRet);

                // The server's raw values are replaced by a single "Object" holding the local
                // BatchScan. It is an empty scan if the post returned nothing, because funcGetObjectItem
                // falls back to an empty model.
                varclsReturnFunc.ClearValues();
                varclsReturnFunc.AddValue(new clsValue("Object", varBatchScan));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
                return varclsReturnFunc;
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Pulls the remote list for the configured email and mirrors it into the local store one
        /// scan at a time. An exception part-way stops the loop, and scans handled before it stay
        /// written.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync(enBatchType pBatchType = enBatchType.All)
        {
            clsDataBatchScan varclsDataBatchScan = new clsDataBatchScan();
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                await varclsDataBatchScan.funcGetListAsync();

                // With no configured email, an API error or a not-found reply, the list comes back
                // without an "Object". funcGetObjectList then yields an empty list and the loop
                // does nothing, while the returned clsReturn still carries any error.
                varclsReturnFunc = await funcGetListByEmailAsync();
                List<BatchScanModel> varclsBatchScanList = funcGetObjectList(varclsReturnFunc);

                foreach (BatchScanModel varclsBatchScan in varclsBatchScanList)
                {
                    BatchScan varBatchScanApi = funcGetBatchScan(varclsBatchScan);

                    // Matched on BtsId: a new id is inserted as received, and a known one is
                    // overwritten with the server's fields.
                    BatchScan varBatchScanExisting = await varclsDataBatchScan.funcGetItemByKeyAsync(varBatchScanApi.BtsId);
                    if(varBatchScanExisting == null)
                    {
                        await varclsDataBatchScan.funcInsertAsync(varBatchScanApi);
                    }
                    else
                    {
                        // Download progress is kept from the local row because funcGetDFeDataAsync
                        // advances it locally page by page; taking the server value would
                        // overwrite that progress.
                        varBatchScanApi.BtsDownPerc = varBatchScanExisting.BtsDownPerc;
                        await varclsDataBatchScan.funcUpdateAsync(varBatchScanApi);
                    }

                    string varStCode = string.Empty;
                    // Compared upper-cased, so "payment-done" matches as well as "PAYMENT-DONE".
                    varStCode = clsFunction.funcGetValue(varBatchScanApi.BtsStCode, "").ToUpper();
                    if (varStCode.Equals("PAYMENT-DONE") || varStCode.Equals("TRIAL-RELEASE"))
                    {
                        var varclsTaskSchedule = new clsTaskScheduler();
                        // Runs on every sync for each scan in either status, not only when the
                        // status first changes.
                        await varclsTaskSchedule.funcCreateTaskGetPastScanAsync(varBatchScanApi);
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
                return varclsReturnFunc;
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Fetches one scan by id and returns it converted under "Object". An empty id or a
        /// not-found reply gives a BatchScan whose text fields are null and whose totals read "0",
        /// coming from the empty fallback model.
        /// </summary>
        public async Task<clsReturn> funcGetDataAsync(string pBstId)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsReturnFunc = await funcGetAsync(pBstId);
                BatchScanModel varclsBatchScanModelRet = funcGetObjectItem(varclsReturnFunc);
                BatchScan varBatchScan = funcGetBatchScan(varclsBatchScanModelRet);

                varclsReturnFunc.ClearValues();
                varclsReturnFunc.AddValue(new clsValue("Object", varBatchScan));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
                return varclsReturnFunc;
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Returns null only for a null model. Totals are turned to text with the current culture,
        /// so a BtsTotAmount of 1234.5 reads "1234,5" under a culture using comma decimals.
        /// BtsDownPerc is already text and stays null if the server sent none.
        /// </summary>
        private BatchScan funcGetBatchScan(BatchScanModel pclsBatchScanModel)
        {
            if(pclsBatchScanModel == null)
            {
                return null;
            }
            BatchScan varBatchScan = new BatchScan
            {
                BtsId = pclsBatchScanModel.BtsId,
                BtsRootKey = pclsBatchScanModel.BtsRootKey,
                BtsComIdnt = pclsBatchScanModel.BtsComIdnt,
                BtsComDesc = pclsBatchScanModel.BtsComDesc,
                BtsUfCode = pclsBatchScanModel.BtsUfCode,
                BtsBeginDate = pclsBatchScanModel.BtsBeginDate,
                BtsEndDate = pclsBatchScanModel.BtsEndDate,
                BtsDocType = pclsBatchScanModel.BtsDocType,
                BtsStCode = pclsBatchScanModel.BtsStCode,
                BtsStDesc = pclsBatchScanModel.BtsStDesc,
                BtsStDate = pclsBatchScanModel.BtsStDate,
                BtsStTime = pclsBatchScanModel.BtsStTime,
                BtsTotDocsXml = pclsBatchScanModel.BtsTotDocsXml.ToString(),
                BtsTotDocsDFe = pclsBatchScanModel.BtsTotDocsDFe.ToString(),
                BtsTotEvents = pclsBatchScanModel.BtsTotEvents.ToString(),
                BtsTotAmount = pclsBatchScanModel.BtsTotAmount.ToString(),
                BtsDownPerc = pclsBatchScanModel.BtsDownPerc?.ToString()
            };
            return varBatchScan;
        }

        /// <summary>
        /// Posts to the bare v1/batchscan route. On success the response body is deserialized into
        /// a BatchScanModel and added as "Object"; on an API error the result is returned
        /// untouched.
        /// </summary>
        private async Task<clsReturn> funcPostAsync(BatchScanModel pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varApiRoute = $"{consApiService}";
                varclsReturnFunc = await funcApiPostAsync(varApiRoute, pObject);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                BatchScanModel varclsBatchScanModelRet = JsonConvert.DeserializeObject<BatchScanModel>(await funcGetResponseContentAsync(varHttpResponse, true));
                varclsReturnFunc.AddValue(new clsValue("Object", varclsBatchScanModelRet));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }
        private async Task<clsReturn> funcGetAsync(string pBstId)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // No request is made for an empty id; the caller receives an empty result with no
                // "Object".
                if(string.IsNullOrEmpty(pBstId))
                {
                    return varclsReturnFunc;
                }
                string varApiRoute = $"{consApiService}/id/{pBstId}";
                varclsReturnFunc = await funcApiGetAsync(varApiRoute);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                // A not-found reply is not an error: it returns without an "Object", leaving the
                // caller to fall back to an empty model.
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                {
                    return varclsReturnFunc;
                }
                HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                BatchScanModel varclsBatchScanModelRet = JsonConvert.DeserializeObject<BatchScanModel>(await funcGetResponseContentAsync(varHttpResponse, true));
                varclsReturnFunc.AddValue(new clsValue("Object", varclsBatchScanModelRet));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Lists scans by the configured user's email, which is passed through
        /// clsFunction.funcFixEmail before it goes into the route path.
        /// </summary>
        private async Task<clsReturn> funcGetListByEmailAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (_clsConfig == null)
                {
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                }
                // With no email configured there is nothing to list, and the empty result makes
                // funcSyncAsync a no-op.
                if (string.IsNullOrEmpty(_clsConfig.UserEmail))
                {
                    return varclsReturnFunc;
                }
                string varEmail = clsFunction.funcFixEmail(_clsConfig.UserEmail);

                string varApiRoute = $"{consApiService}/list/{varEmail}";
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
                List<BatchScanModel> varclsBatchScanList = JsonConvert.DeserializeObject<List<BatchScanModel>>(await funcGetResponseContentAsync(varHttpResponse, true));
                varclsReturnFunc.AddValue(new clsValue("Object", varclsBatchScanList));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Falls back to a new, empty model so callers never get null. A stored value of another
        /// type throws InvalidCastException, which the callers' catch turns into an error message.
        /// </summary>
        private BatchScanModel funcGetObjectItem(clsReturn pclsReturn)
        {
            object varObject = pclsReturn.GetObject("Object");
            if (varObject != null)
            {
                return (BatchScanModel)varObject;
            }
            return new BatchScanModel();
        }
        /// <summary>
        /// List counterpart of funcGetObjectItem, with the same empty fallback.
        /// </summary>
        private List<BatchScanModel> funcGetObjectList(clsReturn pclsReturn)
        {
            object varObject = pclsReturn.GetObject("Object");
            if(varObject != null)
            {
                return (List<BatchScanModel>)varObject;
            }
            return new List<BatchScanModel>();
        }
    }
    /// <summary>
    /// Wire shape of a batch scan. Totals are numeric here and become strings on the local
    /// BatchScan. CertContent and CertMastKey are only filled for the outgoing post and are not
    /// copied back by funcGetBatchScan.
    /// </summary>
    public class BatchScanModel
    {
        public string BtsId { get; set; }
        public string SoftExtId { get; set; }
        public string CntEmail { get; set; }

        public string BtsRootKey { get; set; }
        public string BtsComIdnt { get; set; }
        public string BtsComDesc { get; set; }
        public string BtsUfCode { get; set; }
        public string BtsBeginDate { get; set; }
        public string BtsEndDate { get; set; }
        public string BtsDocType { get; set; }
        public string BtsStCode { get; set; }
        public string BtsStDesc { get; set; }
        public string BtsStDate { get; set; }
        public string BtsStTime { get; set; }

        public string CertContent { get; set; }
        public string CertMastKey { get; set; }

        public long BtsTotDocsXml { get; set; }
        public long BtsTotDocsDFe { get; set; }
        public long BtsTotEvents { get; set; }
        public decimal BtsTotAmount { get; set; }
        public string BtsDownPerc { get; set; }
    }
}
