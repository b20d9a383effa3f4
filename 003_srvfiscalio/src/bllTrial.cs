/*
 * Keeps a trial period's begin and end dates in step between the stored configuration and a remote
 * trial API. funcSyncAsync first looks up the trial by installation. If none is found it looks it
 * up by contact and posts it for this installation. funcRecoveryAsync re-posts the stored dates of
 * each configuration that has both an email and an installation id. Both hand the model from the
 * response to funcSaveTrialDataAsync, which stores the returned dates or, when there is no model,
 * keeps the stored dates or starts a trial locally from today. The request methods share one
 * pattern: errors and NOTFOUND are returned as they are, and otherwise the body becomes a
 * TrialModel under "Object", which funcObjItem reads back.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsTrialService : clsFiscalApi
    {
        const string consApiService = @"v1/trial";
        private clsDataConfig _clsDataConfig = new clsDataConfig();



        #region Native Service 

        /// <summary>
        /// Skips any configuration whose email or installation id is empty and posts the stored
        /// dates of each other one. The first failed post stops the loop and is returned. Otherwise
        /// the result comes from the last save, so results of earlier iterations are not carried
        /// over. If no configuration qualifies, an empty result is returned.
        /// </summary>
        public async Task<clsReturn> funcRecoveryAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                IEnumerable<Configuration> varclsConfigList = await _clsDataConfig.funcGetListAsync();
                foreach (var varclsItem in varclsConfigList)
                {
                    if (!(clsFunction.IsEmpty(varclsItem.UserEmail) || clsFunction.IsEmpty(varclsItem.InstallId)))
                    {
                        TrialModel varclsModel = new TrialModel();
                        varclsModel.InsId = varclsItem.InstallId;
                        varclsModel.CotBeginDate = varclsItem.TrialBeginDate;
                        varclsModel.CotEndDate = varclsItem.TrialEndDate;
                        varclsReturnFunc = await funcPostAsync(varclsModel);
                        if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                        varclsModel = funcObjItem(varclsReturnFunc);
                        varclsReturnFunc = await funcSaveTrialDataAsync(varclsItem, varclsModel);
                    }
                }
                return varclsReturnFunc;
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddException(Ex);
            }
            return varclsReturnFunc;
        }



        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                bool varIsNewObject = false;
                // An empty InstallId makes funcGetByInstallAsync return an empty result with no
                // "Object", so the flow falls through to the contact lookup.
                varclsReturnFunc = await funcGetByInstallAsync(varclsConfig.InstallId);
                // On an API error the save runs with a null model, which keeps the stored dates or
                // starts a local trial.
                if (varclsReturnFunc.HasError) { return await funcSaveTrialDataAsync(varclsConfig, null); }
                TrialModel varclsModel = funcObjItem(varclsReturnFunc);
                if (varclsModel == null)
                {
                    varclsReturnFunc = await funcGetByContactAsync(varclsConfig.ContactId);
                    if (varclsReturnFunc.HasError) { return await funcSaveTrialDataAsync(varclsConfig, null); }
                    varclsModel = funcObjItem(varclsReturnFunc);
                    varIsNewObject = true;
                }

                // A trial found by contact is posted again under this installation's id. When the
                // contact lookup also finds nothing, a blank model holding only InsId is posted.
                if (varIsNewObject)
                {
                    if (varclsModel == null) { varclsModel = new TrialModel(); }
                    varclsModel.InsId = varclsConfig.InstallId;
                    varclsReturnFunc = await funcPostAsync(varclsModel);
                }
                // Reads the model from the latest result: the installation lookup if it matched,
                // otherwise the post response. A failed post has no "Object", so the save gets
                // null and uses the local fallback.
                varclsModel = funcObjItem(varclsReturnFunc);
                varclsReturnFunc = await funcSaveTrialDataAsync(varclsConfig, varclsModel);

            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddException(Ex);
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// With a model, it copies the returned dates into the configuration and saves it. Without
        /// one, it writes only when no begin date is stored. In that case the trial length comes
        /// from the software's SoftTrial, with a default of 15 days. Example: SoftTrial "30" gives
        /// begin today and end today plus 30 days, both as yyyy-MM-dd. A stored begin date with an
        /// empty end date is left as it is. The result carries only an exception, if any.
        /// </summary>
        private async Task<clsReturn> funcSaveTrialDataAsync(Configuration pclsConfig, TrialModel pclTrialModel)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsDataSoftware varclsDataSoftware = new clsDataSoftware();
                TrialModel varTrialModel = pclTrialModel;
                if (pclTrialModel != null)
                {
                    pclsConfig.TrialBeginDate = clsFunction.funcGetValue(pclTrialModel.CotBeginDate, "");
                    pclsConfig.TrialEndDate = clsFunction.funcGetValue(pclTrialModel.CotEndDate, "");
                    await _clsDataConfig.funcUpdateAsync(pclsConfig);
                }
                else
                {
                    varTrialModel = new TrialModel();
                    if (!string.IsNullOrEmpty(pclsConfig.TrialBeginDate))
                    {
                        varTrialModel.CotBeginDate = pclsConfig.TrialBeginDate;
                    }
                    if (!string.IsNullOrEmpty(pclsConfig.TrialEndDate))
                    {
                        varTrialModel.CotEndDate = pclsConfig.TrialEndDate;
                    }
                    if (string.IsNullOrEmpty(varTrialModel.CotBeginDate))
                    {
                        int varTrialDays = 15;
                        Software varObject = await varclsDataSoftware.funcGetItemByExtIdAsync(clsFunction.funcGetSoftExtId());
                        if ((varObject != null) && !string.IsNullOrEmpty(varObject.SoftTrial))
                        {
                            varTrialDays = clsFunction.funcConvStrToInt(varObject.SoftTrial);
                        }
                        // Any non-positive value from funcConvStrToInt, such as one from "0",
                        // falls back to 15 days.
                        if (varTrialDays <= 0) { varTrialDays = 15; }
                        // Uses local time, so the dates follow the machine's clock and time zone.
                        varTrialModel.CotBeginDate = DateTime.Now.ToString("yyyy-MM-dd");
                        varTrialModel.CotEndDate = DateTime.Now.AddDays(varTrialDays).ToString("yyyy-MM-dd");
                        pclsConfig.TrialBeginDate = clsFunction.funcGetValue(varTrialModel.CotBeginDate, "");
                        pclsConfig.TrialEndDate = clsFunction.funcGetValue(varTrialModel.CotEndDate, "");

                        await _clsDataConfig.funcUpdateAsync(pclsConfig);
                    }
                }
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddException(Ex);
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Returns null when the result has no "Object", as after an error, NOTFOUND or an empty
        /// id. Any other stored type would make the cast throw.
        /// </summary>
        private TrialModel funcObjItem(clsReturn pclsReturn)
        {
            var varObj = pclsReturn.GetObject("Object"); if (varObj == null) { return null; }
            return (TrialModel)varObj;
        }


        #endregion



        #region Request 

        /// <summary>
        /// Posts the model as the body to the base path and returns the body of the response as a
        /// TrialModel under "Object".
        /// </summary>
        private async Task<clsReturn> funcPostAsync(TrialModel pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varURLPath = consApiService;
                varclsReturnFunc = await funcApiPostAsync(varURLPath, pObject);
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                System.Net.Http.HttpResponseMessage varHttpResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varJson = await funcGetResponseContentAsync(varHttpResponse, true);
                TrialModel varObject = JsonConvert.DeserializeObject<TrialModel>(varJson);
                varclsReturnFunc.AddValue(new clsValue("Object", varObject));
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", Ex.Message, Ex, ""));
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// An empty installation id returns an empty, error-free result without calling the API;
        /// callers read this as not found because funcObjItem then yields null.
        /// </summary>
        public async Task<clsReturn> funcGetByInstallAsync(string pInstall)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (string.IsNullOrEmpty(pInstall)) { return varclsReturnFunc; }
                string varURLPath = $"{consApiService}/install/{pInstall}";
                varclsReturnFunc = await funcApiGetAsync(varURLPath);
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                if (varclsReturnFunc.funcHasNumber("NOTFOUND")) { return varclsReturnFunc; }
                System.Net.Http.HttpResponseMessage varHttpResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                string varJson = await funcGetResponseContentAsync(varHttpResponse, true);
                TrialModel varObject = JsonConvert.DeserializeObject<TrialModel>(varJson);
                varclsReturnFunc.AddValue(new clsValue("Object", varObject));
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", Ex.Message, Ex, ""));
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Same rules as funcGetByInstallAsync, keyed by contact id; it is reached only when the
        /// installation lookup finds nothing.
        /// </summary>
        public async Task<clsReturn> funcGetByContactAsync(string pContact)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (string.IsNullOrEmpty(pContact)) { return varclsReturnFunc; }
                string varURLPath = $"{consApiService}/contact/{pContact}";
                varclsReturnFunc = await funcApiGetAsync(varURLPath);
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                if (varclsReturnFunc.funcHasNumber("NOTFOUND")) { return varclsReturnFunc; }
                System.Net.Http.HttpResponseMessage varHttpResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                string varJson = await funcGetResponseContentAsync(varHttpResponse, true);
                TrialModel varObject = JsonConvert.DeserializeObject<TrialModel>(varJson);
                varclsReturnFunc.AddValue(new clsValue("Object", varObject));
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", Ex.Message, Ex, ""));
            }
            return varclsReturnFunc;
        }

        #endregion

    }





    /// <summary>
    /// Sent to and received from the trial API. The dates are strings, and the local fallback
    /// writes them as yyyy-MM-dd.
    /// </summary>
    public class TrialModel
    {
        public string InsId { get; set; }
        public string CotBeginDate { get; set; }
        public string CotEndDate { get; set; }
    }

}
