/*
 * Brings two local tables in line with lists fetched for the current install. funcSyncAsync loads
 * configuration if the constructor received null, and skips when InstallId is empty. It then
 * fetches a MeasurePriceModel from the price route through funcGetAsync and hands it to
 * funcSaveLocalDataAsync. That method reconciles MeaPriceList through clsDataMeasurePrice and
 * MeaDowItList through clsDataMeaDownItem. Each reconcile inserts ids not stored yet, updates
 * stored ones and deletes local rows whose id is missing from the server list, so every fetched
 * list is treated as complete. The shared _clsConfig supplies the Profile written on each saved
 * row.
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
    /// <summary>
    /// Holds both lists returned by one request; each list is reconciled against its own local
    /// table.
    /// </summary>
    public class MeasurePriceModel
    {
        public List<MeaPriceModel> MeaPriceList { get; set; }
        public List<MeaDowItModel> MeaDowItList { get; set; }
    }

    public class MeaPriceModel
    {
        public string MepId { get; set; }
        public string MeaId { get; set; }
        public string MdhId { get; set; }
        public string MepMaxPlan { get; set; }
        public string MepPriceByUnit { get; set; }
    }

    public class MeaDowItModel
    {
        public string MdiId { get; set; }
        public string MdhId { get; set; }
        public string MdiDcType { get; set; }
        public string MdiSource { get; set; }
        public string MdiHasVal { get; set; }
        public string MdiCertA1 { get; set; }
        public string MdiCertA3 { get; set; }
        public string MdiOnScan { get; set; }
    }

    public class clsMeaPriceService : clsFiscalApi
    {
        const string consApiService = "v1/measure/v2/price";

        /// <summary>
        /// Null until the constructor receives a value or a method loads one through
        /// _clsDataConfig. Once set, every later call on this instance reuses it.
        /// </summary>
        private Configuration _clsConfig = null;
        private clsDataConfig _clsDataConfig = new clsDataConfig();

        public clsMeaPriceService(Configuration pclsConfig)
        {
            _clsConfig = pclsConfig;
        }

        public async Task<clsReturn> funcSyncAsync()
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // The lazy load covers the case where the constructor was given null.
                if (_clsConfig == null)
                { _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true); }

                // An empty InstallId ends the sync with an empty result: no request, no error, and
                // the local tables are left unchanged.
                if (clsFunction.IsEmpty(_clsConfig.InstallId))
                { return varclsReturnFunc; }

                varclsReturnFunc = await funcGetAsync(_clsConfig.InstallId);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                var varReturnObject = varclsReturnFunc.GetObject("Object");
                // Without an "Object" value nothing is saved; funcGetAsync adds one only after a
                // reply that is neither an error nor NOTFOUND.
                if (varReturnObject == null)
                { return varclsReturnFunc; }

                var varMeaObject = (MeasurePriceModel)varReturnObject;

                varclsReturnFunc = await funcSaveLocalDataAsync(varMeaObject);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddException(erro);
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcGetAsync(string pInstallId)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // Example: InstallId "42" gives the route "v1/measure/v2/price/insid/42".
                string varUrlPath = consApiService + "/insid/" + pInstallId;

                varclsReturnFunc = await funcApiGetAsync(varUrlPath);

                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                // A NOTFOUND result is returned without an "Object" value, so funcSyncAsync stops
                // before saving.
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                { return varclsReturnFunc; }

                var varResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varResult = await funcGetResponseContentAsync(varResponse, true);

                var varsObjGetResult = JsonConvert.DeserializeObject<MeasurePriceModel>(varResult);

                varclsReturnFunc.AddValue(new clsValue("Object", varsObjGetResult));
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcSaveLocalDataAsync(MeasurePriceModel pclsObject)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // MeaPriceList is saved first, then MeaDowItList. An error in the first is
                // collected with AddRange but does not stop the second, so the caller can receive
                // errors from both.
                var varRetorno = await funcSaveMeaPriceAsync(pclsObject.MeaPriceList);

                if (varRetorno.HasError)
                { varclsReturnFunc.AddRange(varRetorno); }

                varRetorno = await funcMeaDowItDataAsync(pclsObject.MeaDowItList);

                if (varRetorno.HasError)
                { varclsReturnFunc.AddRange(varRetorno); }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }
        private async Task<clsReturn> funcSaveMeaPriceAsync(List<MeaPriceModel> pObjList)
        {
            var varclsReturnFunc = new clsReturn();
            bool varNewRecord = false;

            try
            {
                if (_clsConfig == null)
                { _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true); }

                var varclsDataObject = new clsDataMeasurePrice(_clsConfig);
                var varObjListToInsert = new List<MeasurePrice>();
                var varObjListToUpdate = new List<MeasurePrice>();

                // Local rows are read once, before the loop. Two server entries with the same new
                // MepId are therefore both queued for insert.
                var varObjLclList = await varclsDataObject.funcGetListAsync();

                foreach (var varclsObject in pObjList)
                {
                    varNewRecord = false;

                    var varObj = varObjLclList.FirstOrDefault(r => clsFunction.IsEqual(r.MepId, varclsObject.MepId));

                    if (varObj == null)
                    {
                        varObj = new MeasurePrice();
                        varNewRecord = true;
                    }

                    var varObjDataCompare = varObj.GetClone();

                    // varObj is reassigned to what funcCopy builds from the server model alone;
                    // the local row found above only decides between insert and update.
                    varObj = varclsDataObject.funcCopy<MeaPriceModel, MeasurePrice>(varclsObject);

                    varObj.Profile = _clsConfig.ID;

                    if (varNewRecord)
                    {
                        varObjListToInsert.Add(varObj);
                        continue;
                    }

                    // There is no equality check in this method, so every MepId already stored is
                    // updated on each sync. funcMeaDowItDataAsync, by contrast, skips equal rows.
                    varObjListToUpdate.Add(varObj);
                }

                // Insert, update and delete results are awaited but not inspected; only an
                // exception becomes an error message here.
                if (varObjListToInsert.Count > 0)
                { await varclsDataObject.funcInsertByListAsync(varObjListToInsert); }

                if (varObjListToUpdate.Count > 0)
                { await varclsDataObject.funcUpdateByListAsync(varObjListToUpdate); }

                var varObjListToDelete = new List<MeasurePrice>();

                // The local list is read again after the writes, and any row whose MepId is
                // missing from the server list is deleted. Example: server ids 1 and 2 against
                // local ids 2 and 3 give 1 inserted, 2 updated and 3 deleted. An empty server list
                // deletes every local row.
                foreach (var varObjItem in await varclsDataObject.funcGetListAsync())
                {
                    if (!pObjList.Any(r => clsFunction.IsEqual(r.MepId, varObjItem.MepId)))
                    {
                        varObjListToDelete.Add(varObjItem);
                    }
                }

                if (varObjListToDelete.Count > 0)
                { await varclsDataObject.funcDeleteByListAsync(varObjListToDelete); }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }
        private async Task<clsReturn> funcMeaDowItDataAsync(List<MeaDowItModel> pObjList)
        {
            var varclsReturnFunc = new clsReturn();
            bool varNewRecord = false;

            try
            {
                if (_clsConfig == null)
                { _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true); }

                var varclsDataObject = new clsDataMeaDownItem(_clsConfig);
                var varObjListToInsert = new List<MeaDownItem>();
                var varObjListToUpdate = new List<MeaDownItem>();

                var varObjLclList = await varclsDataObject.funcGetListAsync();

                foreach (var varclsObject in pObjList)
                {
                    varNewRecord = false;

                    var varObj = varObjLclList.FirstOrDefault(r => clsFunction.IsEqual(r.MdiId, varclsObject.MdiId));

                    if (varObj == null)
                    {
                        varObj = new MeaDownItem();
                        varNewRecord = true;
                    }

                    // A clone of the stored row, or of a blank MeaDownItem for a new id, is the
                    // baseline for the equality check below.
                    var varObjDataCompare = varObj.GetClone();

                    // As in funcSaveMeaPriceAsync, the saved object is built only from the server
                    // model.
                    varObj = varclsDataObject.funcCopy<MeaDowItModel, MeaDownItem>(varclsObject);

                    varObj.Profile = _clsConfig.ID;

                    // A row whose copied values, Profile included, equal the baseline is skipped,
                    // so an unchanged item causes no write.
                    if (varclsDataObject.funcIsEqual(varObjDataCompare, varObj))
                    { continue; }

                    if (varNewRecord)
                    {
                        varObjListToInsert.Add(varObj);
                        continue;
                    }

                    varObjListToUpdate.Add(varObj);
                }

                if (varObjListToInsert.Count > 0)
                { await varclsDataObject.funcInsertByListAsync(varObjListToInsert); }

                if (varObjListToUpdate.Count > 0)
                { await varclsDataObject.funcUpdateByListAsync(varObjListToUpdate); }

                var varObjListToDelete = new List<MeaDownItem>();

                // The same deletion rule as in funcSaveMeaPriceAsync, keyed on MdiId and applied
                // after the inserts and updates.
                foreach (var varObjItem in await varclsDataObject.funcGetListAsync())
                {
                    if (!pObjList.Any(r => clsFunction.IsEqual(r.MdiId, varObjItem.MdiId)))
                    {
                        varObjListToDelete.Add(varObjItem);
                    }
                }

                if (varObjListToDelete.Count > 0)
                { await varclsDataObject.funcDeleteByListAsync(varObjListToDelete); }
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }
    }
}
