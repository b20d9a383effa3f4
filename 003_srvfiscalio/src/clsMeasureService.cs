/*
 * Pulls a list for the current install from the balance route and reconciles it into the local
 * ObjectMeasure table, then calls clsFunction.funcSetToUpdateScreen("BALANCE"). funcSyncAsync
 * loads configuration lazily when the constructor received null. It fetches through funcGetAsync
 * and saves through funcSaveLocalDataAsync, and sets the screen flag only when both steps report
 * no error and an object came back. Reconciling inserts unseen ObmIds, updates changed ones, skips
 * unchanged ones and deletes local rows whose ObmId is no longer in the server list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using Newtonsoft.Json;
using util.fiscal.io;
using plugin.fiscal.io;
using System.Collections.Generic;
using System.Net.Http;

namespace srv.fiscal.io
{
    public class clsMeasureService : clsFiscalApi
    {
        const string consApiService = "v1/measure/v2/balance";

        /// <summary>
        /// Shared by both steps and loaded lazily when the constructor got null; its ID becomes
        /// Profile on each saved row.
        /// </summary>
        private Configuration _clsConfig = null;
        private clsDataConfig _clsDataConfig = new clsDataConfig();

        public clsMeasureService(Configuration pclsConfig)
        {
            _clsConfig = pclsConfig;
        }

        public async Task<clsReturn> funcSyncAsync()
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                if (_clsConfig == null)
                { _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true); }

                // An empty InstallId ends the sync with an empty result, no error and no screen
                // refresh.
                if (clsFunction.IsEmpty(_clsConfig.InstallId))
                { return varclsReturnFunc; }

                varclsReturnFunc = await funcGetAsync(_clsConfig.InstallId);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                var varReturnObject = varclsReturnFunc.GetObject("Object");
                // Without an "Object" value, as after a NOTFOUND reply, the sync ends without
                // saving or refreshing.
                if (varReturnObject == null)
                { return varclsReturnFunc; }

                var varListObjMeasure = (List<ObjectMeasureModel>)varReturnObject;

                varclsReturnFunc = await funcSaveLocalDataAsync(varListObjMeasure);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                // Reached only when the fetch and the save both reported no error, so a failed
                // save never sets the "BALANCE" flag.
                clsFunction.funcSetToUpdateScreen("BALANCE");
            }
            catch (Exception erro)
            {
                // Uses AddException, while the helper methods use AddMessage with code 9999.
                varclsReturnFunc.AddException(erro);
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcGetAsync(string pInstallId)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // Also covers direct calls: an empty id returns an empty result without sending
                // any request.
                if (clsFunction.IsEmpty(pInstallId))
                { return varclsReturnFunc; }

                string varUrlPath = consApiService + "/insid/" + pInstallId;

                varclsReturnFunc = await funcApiGetAsync(varUrlPath);

                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                // NOTFOUND is returned without an "Object" value, so funcSyncAsync stops before
                // saving.
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                { return varclsReturnFunc; }

                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varResult = await funcGetResponseContentAsync(varResponse, true);

                var varObjsGetResult = JsonConvert.DeserializeObject<List<ObjectMeasureModel>>(varResult);

                varclsReturnFunc.AddValue(new clsValue("Object", varObjsGetResult));
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }
        private async Task<clsReturn> funcSaveLocalDataAsync(List<ObjectMeasureModel> pObjList)
        {
            var varclsReturnFunc = new clsReturn();
            bool varNewRecord = false;

            try
            {
                if (_clsConfig == null)
                { _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true); }

                var varclsDataObjMeasure = new clsDataObjectMeasure(_clsConfig);
                var varObjListToInsert = new List<ObjectMeasure>();
                var varObjListToUpdate = new List<ObjectMeasure>();

                foreach (var varclsMeasure in pObjList)
                {
                    varNewRecord = false;

                    // Each item is looked up by ObmId on its own, so there is one local read per
                    // server item rather than one read of the whole table.
                    var varObj = await varclsDataObjMeasure.funcGetItemByKeyAsync(varclsMeasure.ObmId);

                    if (varObj == null)
                    {
                        varObj = new ObjectMeasure();
                        varNewRecord = true;
                    }

                    var varObjDataCompare = varObj.GetClone();

                    // varObj is reassigned to what funcCopy builds from the server model alone;
                    // the row looked up above only decides between insert and update.
                    varObj = varclsDataObjMeasure.funcCopy<ObjectMeasureModel, ObjectMeasure>(varclsMeasure);

                    varObj.Profile = _clsConfig.ID;

                    // A row equal to its baseline is skipped, so unchanged items cause no write.
                    // For a new ObmId the baseline is a blank ObjectMeasure.
                    if (varclsDataObjMeasure.funcIsEqual(varObjDataCompare, varObj))
                    { continue; }

                    if (varNewRecord)
                    {
                        varObjListToInsert.Add(varObj);
                        continue;
                    }

                    varObjListToUpdate.Add(varObj);
                }

                if (varObjListToInsert.Count > 0)
                { await varclsDataObjMeasure.funcInsertByListAsync(varObjListToInsert); }

                if (varObjListToUpdate.Count > 0)
                { await varclsDataObjMeasure.funcUpdateByListAsync(varObjListToUpdate); }

                var varObjListToDelete = new List<ObjectMeasure>();

                // After the writes, local rows whose ObmId is missing from the server list are
                // deleted. Example: server ids 5 and 6 against local ids 6 and 7 give 5 inserted,
                // 6 updated if changed and 7 deleted. An empty server list deletes every local
                // row.
                foreach (var varObjItem in await varclsDataObjMeasure.funcGetListAsync())
                {
                    if (!pObjList.Any(r => clsFunction.IsEqual(r.ObmId, varObjItem.ObmId)))
                    {
                        varObjListToDelete.Add(varObjItem);
                    }
                }

                if (varObjListToDelete.Count > 0)
                { await varclsDataObjMeasure.funcDeleteByListAsync(varObjListToDelete); }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }
    }
}
