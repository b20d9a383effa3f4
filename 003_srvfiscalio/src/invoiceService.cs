/*
 * Downloads this installation's invoices from the fiscal API, mirrors them into the local invoice
 * table and keeps the invoice-locker flag in step. funcGetInvoiceAsync and funcSyncInvoicesAsync
 * differ only in the endpoint they call. Both load the configuration if none was given, stop
 * quietly when there is no InstallId, and hand the decoded InvoiceResponseModel to
 * funcSaveLocalDataAsync. That method stores the server's mustLockScreen value as the
 * "HasInvoiceLocker" parameter, which funcCheckInvoiceLockerAsync later reads back into
 * clsFunction.HasInvoiceLocker without a network call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsInvoiceService : clsFiscalApi
    {
        #region Declarations

        /// <summary>
        /// Built in the constructor from the configuration passed in, even when that configuration
        /// is null.
        /// </summary>
        clsDataInvoice _clsDataInvoice;
        /// <summary>
        /// May start null; the fetch methods load it on first use and keep it for later calls.
        /// </summary>
        Configuration _clsConfig;
        clsDataConfig _clsDataConfig = new clsDataConfig();
        clsDataParameter _clsDataParam = new clsDataParameter();
        const string consApiService = "v1/invoice";

        #endregion

        #region Constructor

        public clsInvoiceService(Configuration pclsConfig)
        {
            _clsConfig = pclsConfig;
            _clsDataInvoice = new clsDataInvoice(_clsConfig);
        }

        #endregion

        #region Invoice

        /// <summary>
        /// Returns an empty clsReturn when no InstallId is set. When the API result carries an
        /// error or a "NOTFOUND" message, it is returned unchanged. In none of these cases is local
        /// data touched.
        /// </summary>
        public async Task<clsReturn> funcGetInvoiceAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if(_clsConfig == null)
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync();
                if (clsFunction.IsEmpty(_clsConfig.InstallId))
                    return varclsReturnFunc;

                string varInsId = _clsConfig.InstallId;
                string varEndPoint = $"{consApiService}/getByInstall/{varInsId}";

                varclsReturnFunc = await funcApiGetAsync(varEndPoint);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                    return varclsReturnFunc;

                HttpResponseMessage varService = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");
                InvoiceResponseModel varModel = JsonConvert.DeserializeObject<InvoiceResponseModel>(await funcGetResponseContentAsync(varService));

                // The save result replaces the API result, so on success the caller sees only
                // messages from the local write.
                varclsReturnFunc = await funcSaveLocalDataAsync(varModel);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Same steps as funcGetInvoiceAsync, but against the syncByInstall endpoint.
        /// </summary>
        public async Task<clsReturn> funcSyncInvoicesAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (_clsConfig == null)
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync();
                if (clsFunction.IsEmpty(_clsConfig.InstallId))
                    return varclsReturnFunc;

                string varInsId = _clsConfig.InstallId;
                string varEndPoint = $"{consApiService}/syncByInstall/{varInsId}";

                varclsReturnFunc = await funcApiGetAsync(varEndPoint);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                    return varclsReturnFunc;

                HttpResponseMessage varService = varclsReturnFunc.GetObject<HttpResponseMessage>("HttpResponse");
                InvoiceResponseModel varModel = JsonConvert.DeserializeObject<InvoiceResponseModel>(await funcGetResponseContentAsync(varService));

                varclsReturnFunc = await funcSaveLocalDataAsync(varModel);
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region InvoiceLocker

        /// <summary>
        /// Reads only the locally stored parameter, so the flag reflects the last mustLockScreen
        /// value saved by funcSaveLocalDataAsync.
        /// </summary>
        public async Task<clsReturn> funcCheckInvoiceLockerAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsFunction.HasInvoiceLocker = clsFunction.funcConvStrToBool(await _clsDataParam.funcGetAsync("HasInvoiceLocker"));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Auxiliar

        /// <summary>
        /// Upserts every invoice in the response, then deletes every local invoice whose InvId is
        /// not in it. Example: the response has invoices 1 and 2, and the local table holds 2 and
        /// 3; 1 is inserted, 2 is updated and 3 is deleted.
        /// </summary>
        private async Task<clsReturn> funcSaveLocalDataAsync(InvoiceResponseModel pclsObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            Invoice varObjItemDb;
            Boolean varNewRecord = false;

            try
            {
                if(pclsObject == null)
                    return varclsReturnFunc;

                // A missing mustLockScreen is stored as an empty string, so the parameter is
                // rewritten on every save and the static flag follows it.
                string varMustLockScreen = pclsObject.mustLockScreen ?? "";
                await _clsDataParam.funcSetAsync("HasInvoiceLocker", varMustLockScreen);
                clsFunction.HasInvoiceLocker = clsFunction.funcConvStrToBool(varMustLockScreen);

                List<InvoiceModel> varObjList = pclsObject.invoiceList;
                // A null list is treated as empty, so the delete pass below removes every invoice
                // funcGetListAsync returns.
                if (varObjList == null)
                    varObjList = new List<InvoiceModel>();

                foreach (InvoiceModel varInvoice in varObjList)
                {
                    varNewRecord = false;
                    // This lookup only decides between insert and update; the row read here is
                    // replaced by the copy below.
                    varObjItemDb = await _clsDataInvoice.funcGetItemByKeyAsync(varInvoice.InvId);
                    if (varObjItemDb == null)
                        varNewRecord = true;

                    //Localizo os campos equivalentes, somente desta classe no database
                    varObjItemDb = _clsDataInvoice.funcCopy<InvoiceModel, Invoice>(varInvoice);
                    // Tags each stored invoice with the ID of the configuration in use.
                    varObjItemDb.Profile = _clsConfig.ID;

                    if (varNewRecord)
                        await _clsDataInvoice.funcInsertAsync(varObjItemDb);
                    else
                        await _clsDataInvoice.funcUpdateAsync(varObjItemDb);
                }

                // Read after the upserts, so invoices just inserted match the response and are
                // kept.
                List<Invoice> varObjLocalList = await _clsDataInvoice.funcGetListAsync();
                foreach (Invoice varObjItem in varObjLocalList)
                {
                    if (!varObjList.Any(r => clsFunction.IsEqual(r.InvId, varObjItem.InvId)))
                        await _clsDataInvoice.funcDeleteAsync(varObjItem);
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        #endregion

    }

    /// <summary>
    /// The constructor's empty list stays when the JSON has no invoiceList key. An explicit null
    /// still overwrites it, which is why funcSaveLocalDataAsync checks for null.
    /// </summary>
    public class InvoiceResponseModel
    {
        public List<InvoiceModel> invoiceList { get; set; }
        public string mustLockScreen { get; set; }

        public InvoiceResponseModel()
        {
            invoiceList = new List<InvoiceModel>();
        }

    }

    /// <summary>
    /// Every field is kept as text, as received, and funcCopy maps the fields onto Invoice.
    /// Json.NET matches names case-insensitively when reading, so mixed casing such as invDFeDate
    /// still binds.
    /// </summary>
    public class InvoiceModel
    {
        public string InvId { get; set; }
        public string InvTyp { get; set; }
        public string InvKey { get; set; }
        public string InvIugu { get; set; }
        public string InvDesc { get; set; }
        public string InvAmount { get; set; }
        public string InvDFeValue { get; set; }
        public string InvDueDate { get; set; }
        public string InvStatus { get; set; }
        public string InvSource { get; set; }
        public string InvDate { get; set; }
        public string InvTime { get; set; }
        public string InvUrlSlip { get; set; }
        public string InvPayDate { get; set; }
        public string InvPayTime { get; set; }
        public string InvDFeKey { get; set; }
        public string InvDFeNum { get; set; }
        public string InvDFeUrl { get; set; }
        public string InvDFeXml { get; set; }
        public string invDFeDate { get; set; }
        public string InvDFeWhen { get; set; }
        public string InvDFeNotes { get; set; }
        public string InvPostPaid { get; set; }
        public string invMailCancel { get; set; }
        public string invDateCancel { get; set; }
        public string invTimeCancel { get; set; }
        public string InvSendToCrm { get; set; }
        public string InvSendToCrmDate { get; set; }
        public string InvSendToCrmStatus { get; set; }
        public string InvNiboInvoice { get; set; }
        public string InvNiboActive { get; set; }
        public string InvNiboNFSeTrigger { get; set; }
        public string InvNiboNFSeProfile { get; set; }
    }

}
