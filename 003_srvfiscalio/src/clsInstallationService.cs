/*
 * Sends a snapshot of the local installation to the remote installation endpoint and keeps the
 * stored installation id in line with what the server returns. funcGetDataAsync builds an
 * InstallationModel from a Configuration record plus counts read from the storage, branch and
 * parameter data classes. funcSyncAsync compares that snapshot with the server's copy and picks a
 * lookup, and funcSaveAsync then POSTs or PUTs it. funcSaveAsync writes the server's InsId back
 * into the configuration. funcRecoveryAsync re-sends every configuration that already has an id
 * and an email. All calls share the base path and the data-access fields, and report through a
 * clsReturn instead of throwing.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Gets funcApiGetAsync, funcApiPostAsync, funcApiPutAsync and funcGetResponseContentAsync from
    /// clsFiscalApi; each request URL here is relative to consApiService.
    /// </summary>
    public class clsInstallationService : clsFiscalApi
    {
        /// <summary>
        /// Base path for every request in this class, with the suffixes /{id}, /id/{id} and
        /// /softserialemail/{soft}/{serial}/{email}.
        /// </summary>
        private const string consApiService = "v1/installation/v2";

        /// <summary>
        /// One instance of each data-access class per service object, shared by all methods below.
        /// </summary>
        private clsDataConfig _clsDataConfig = new clsDataConfig();
        private clsDbaStorageService _clsDbaStorageService = new clsDbaStorageService();
        private clsDataFilial _clsDataFilial = new clsDataFilial();
        private clsDataParameter _clsDataParam = new clsDataParameter();

        /// <summary>
        /// Re-PUTs every configuration that already has an InsId and an email, in list order; the
        /// result is that of the last PUT, or an empty clsReturn when no record qualifies.
        /// </summary>
        public async Task<clsReturn> funcRecoveryAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varConfigList = await _clsDataConfig.funcGetListAsync();
                foreach (Configuration varclsConfig in varConfigList)
                {
                    // A record without an email or an id is never sent, so records that were never
                    // registered are left alone.
                    if (clsFunction.IsEmpty(varclsConfig.UserEmail) || clsFunction.IsEmpty(varclsConfig.InstallId))
                    {
                        continue;
                    }

                    InstallationModel varInstall = await funcGetDataAsync(varclsConfig);

                    string varUrl = string.Concat(consApiService, "/", varInstall.InsId);
                    // The first failing PUT returns at once, leaving later records unsent and the
                    // buffer reset below skipped.
                    varclsReturnFunc = await funcApiPutAsync(varUrl, varInstall);
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }

                    HttpResponseMessage varResponseMessage = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                }

                // Runs only after every qualifying record has been sent.
                _clsDataConfig.funcResetBuffer(false);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the local snapshot and checks it against the server before saving, so a changed
        /// serial or email leads to a fresh lookup rather than updating the old record.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);

                InstallationModel varInstall = await funcGetDataAsync(varclsConfig);

                // With no local id the GET is skipped, so varclsReturnFunc stays empty and the
                // remote copy below becomes a blank model.
                if (!clsFunction.IsEmpty(varInstall.InsId))
                {
                    varclsReturnFunc = await funcGetAsync(varInstall.InsId);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                InstallationModel varInstallRemote = varclsReturnFunc.GetObject<InstallationModel>("Object");
                if (varInstallRemote == null) { varInstallRemote = new InstallationModel(); }

                // Either a serial that funcIsNewSerial reports as new or an email that differs
                // from the server's clears the local id and looks the installation up by software
                // id, serial and email. Example: local id "A" with a changed email yields a blank
                // InsId; if the lookup attaches no Object, the save below POSTs a new record.
                if (_clsDataConfig.funcIsNewSerial(varInstall.DevSerial, varInstallRemote.DevSerial))
                {
                    varInstall.InsId = string.Empty;
                    varclsReturnFunc = await funcGetAsync(varInstall.SoftExtId, varInstall.DevSerial, varInstall.CntEmail);
                }
                else if (!clsFunction.IsEqual(varInstallRemote.CntEmail, varInstall.CntEmail))
                {
                    varInstall.InsId = string.Empty;
                    varclsReturnFunc = await funcGetAsync(varInstall.SoftExtId, varInstall.DevSerial, varInstall.CntEmail);
                }

                // When neither branch ran, this re-checks the result of the GET by id, and the
                // remote copy read next is the same one.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varInstallRemote = varclsReturnFunc.GetObject<InstallationModel>("Object");
                if (varInstallRemote == null) { varInstallRemote = new InstallationModel(); }

                // A remote id found by either lookup replaces the local one, so the save becomes a
                // PUT to that record.
                if (!clsFunction.IsEmpty(varInstallRemote.InsId))
                {
                    varInstall.InsId = varInstallRemote.InsId;
                }

                varclsReturnFunc = await funcSaveAsync(varclsConfig, varInstall);
            }
            catch (Exception ex)
            {
                // Exceptions become an error message with number 9999 rather than propagating.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Chooses POST to the base path when InsId is null or empty and PUT to base/InsId
        /// otherwise, then stores the id from the response body.
        /// </summary>
        public async Task<clsReturn> funcSaveAsync(Configuration pclsConfig, InstallationModel pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varUrl = string.Empty;
                if (string.IsNullOrEmpty(pObject.InsId))
                {
                    varUrl = consApiService;
                    varclsReturnFunc = await funcApiPostAsync(varUrl, pObject);
                }
                else
                {
                    varUrl = string.Concat(consApiService, "/", pObject.InsId);
                    varclsReturnFunc = await funcApiPutAsync(varUrl, pObject);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                HttpResponseMessage varResponseMessage = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                // The body is parsed into an InstallationModel to pick up the id the server
                // assigned.
                string varResponseContent = await funcGetResponseContentAsync(varResponseMessage, true);

                InstallationModel varInstall = JsonConvert.DeserializeObject<InstallationModel>(varResponseContent);
                // An empty or "null" body deserializes to null; the configuration is then left
                // unchanged and the HTTP result is returned as is.
                if (varInstall == null)
                {
                    return varclsReturnFunc;
                }

                // The returned InsId overwrites the stored one, which is what funcRecoveryAsync
                // and later syncs read.
                pclsConfig.InstallId = varInstall.InsId;
                await _clsDataConfig.funcUpdateAsync(pclsConfig);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Looks up one installation by id; when found, the parsed model is attached under the key
        /// "Object", which is where funcSyncAsync reads it.
        /// </summary>
        public async Task<clsReturn> funcGetAsync(string pInsId)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varUrl = string.Concat(consApiService, "/id/", pInsId);
                varclsReturnFunc = await funcApiGetAsync(varUrl);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // A NOTFOUND result returns without an "Object" value, so callers get null from
                // GetObject and fall back to a blank model.
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                {
                    return varclsReturnFunc;
                }

                HttpResponseMessage varResponseMessage = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                string varResponseContent = await funcGetResponseContentAsync(varResponseMessage, true);

                InstallationModel varInstall = JsonConvert.DeserializeObject<InstallationModel>(varResponseContent);

                varclsReturnFunc.AddValue(new clsValue("Object", varInstall));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Looks up an installation by software id, serial and email joined as path segments;
        /// error, NOTFOUND and "Object" handling match the lookup by id.
        /// </summary>
        public async Task<clsReturn> funcGetAsync(string pSoft, string pSerial, string pEmail)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varUrl = string.Concat(consApiService, "/softserialemail/", pSoft, "/", pSerial, "/", pEmail);
                varclsReturnFunc = await funcApiGetAsync(varUrl);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                {
                    return varclsReturnFunc;
                }

                HttpResponseMessage varResponseMessage = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                string varResponseContent = await funcGetResponseContentAsync(varResponseMessage, true);

                InstallationModel varInstall = JsonConvert.DeserializeObject<InstallationModel>(varResponseContent);

                varclsReturnFunc.AddValue(new clsValue("Object", varInstall));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Fills the model from the configuration and live database statistics, and may persist the
        /// configuration as a side effect.
        /// </summary>
        private async Task<InstallationModel> funcGetDataAsync(Configuration pclsConfig)
        {
            InstallationModel varInstall = new InstallationModel();
            varInstall.InsId = pclsConfig.InstallId;
            varInstall.DevSerial = pclsConfig.ID;
            varInstall.SoftExtId = "MON-DFE";
            varInstall.CntEmail = clsFunction.funcFixEmail(pclsConfig.UserEmail);
            varInstall.InsSoftVer = System.Windows.Forms.Application.ProductVersion;
            string varDtInstall;
            // A missing first-access date is filled once from the database creation date and
            // saved, so later calls reuse the stored value.
            if (clsFunction.IsEmpty(pclsConfig.FirstAccessDate))
            {
                pclsConfig.FirstAccessDate = await _clsDbaStorageService.funcGetDbaDateCreateAsync();
                await _clsDataConfig.funcUpdateAsync(pclsConfig);
            }
            // If the creation date is also empty, today's date in yyyy-MM-dd is sent without being
            // saved, so the next call tries the database again.
            if (!clsFunction.IsEmpty(pclsConfig.FirstAccessDate))
            {
                varInstall.InsFirstAccess = pclsConfig.FirstAccessDate;
            }
            else
            {
                varInstall.InsFirstAccess = System.DateTime.Now.ToString("yyyy-MM-dd");
            }
            // The last access date is always the time of the call.
            varInstall.InsLastAccess = System.DateTime.Now.ToString("yyyy-MM-dd");
            varInstall.InsUninstallDate = string.Empty;
            varInstall.ParPubKey = pclsConfig.PartnerCode;
            varInstall.InsDbaType = await _clsDbaStorageService.funcGetDbaTypeAsync();
            long varDbaSizeMb = await _clsDbaStorageService.funcGetDbaSizeAsync();
            varInstall.InsDbaSizeMb = varDbaSizeMb;
            bool varDbaFilesOnDb = await _clsDbaStorageService.funcIsFilesOnDbaAsync();
            varInstall.InsDbaHasBin = clsFunction.funcConvBoolToStr(varDbaFilesOnDb);
            long varTotalFils = await _clsDataFilial.funcGetTotalAsync();
            // Convert.ToInt16 throws OverflowException above 32767 branches; the exception is not
            // caught here and ends in the caller's catch.
            varInstall.insTotalFiliais = Convert.ToInt16(varTotalFils);
            string varTotalNFeTotalDocs = await _clsDataParam.funcGetAsync("TOTAL_DOCS_55", true, true, false);
            string varTotalCTeModel57 = await _clsDataParam.funcGetAsync("TOTAL_DOCS_57", true, true, false);
            string varTotalCTeModel67 = await _clsDataParam.funcGetAsync("TOTAL_DOCS_67", true, true, false);
            string varTotalMDFeTotalDocs = await _clsDataParam.funcGetAsync("TOTAL_DOCS_58", true, true, false);
            string varTotalNFCeTotalDocs = await _clsDataParam.funcGetAsync("TOTAL_DOCS_65", true, true, false);
            string varTotalCFeTotalDocs = await _clsDataParam.funcGetAsync("TOTAL_DOCS_59", true, true, false);
            varDtInstall = await _clsDataParam.funcGetAsync("TOTAL_DOCS_95", true, true, false);
            // The total is the sum of the seven TOTAL_DOCS_ parameters read above, including the
            // one held in varDtInstall; "10", "5" and five zeros give 15.
            varInstall.insTotalDocs = clsFunction.funcConvStrToLong(varTotalNFeTotalDocs);
            varInstall.insTotalDocs += clsFunction.funcConvStrToLong(varTotalCTeModel57);
            varInstall.insTotalDocs += clsFunction.funcConvStrToLong(varTotalCTeModel67);
            varInstall.insTotalDocs += clsFunction.funcConvStrToLong(varTotalMDFeTotalDocs);
            varInstall.insTotalDocs += clsFunction.funcConvStrToLong(varTotalNFCeTotalDocs);
            varInstall.insTotalDocs += clsFunction.funcConvStrToLong(varTotalCFeTotalDocs);
            varInstall.insTotalDocs += clsFunction.funcConvStrToLong(varDtInstall);
            return varInstall;
        }
    }

    /// <summary>
    /// Payload for the installation endpoint; Newtonsoft serializes the property names as written,
    /// so renaming a property changes the JSON field sent.
    /// </summary>
    public class InstallationModel
    {
        public string InsId { get; set; }
        public string DevSerial { get; set; }
        public string SoftExtId { get; set; }
        public string CntEmail { get; set; }
        public string InsSoftVer { get; set; }
        public string InsFirstAccess { get; set; }
        public string InsLastAccess { get; set; }
        public string InsUninstallDate { get; set; }
        public string ParPubKey { get; set; }
        public string InsDbaType { get; set; }
        public Int64 InsDbaSizeMb { get; set; }
        public string InsDbaHasBin { get; set; }
        public Int32 insTotalFiliais { get; set; }
        public Int64 insTotalDocs { get; set; }
    }
}
