/*
 * Moves records between the local database and the sync server in both directions.
 * funcGetListAsync pulls pages of server changes after a stored pointer and applies each one
 * through funcSaveItemAsync. funcSendListAsync drains the local ObjectSync queue in shrinking
 * batches through funcSendItemAsync, which builds a payload with funcGetModelItemAsync, posts it,
 * and on success calls funcRemoveItemAsync to drop the queue row and mark the local row synced.
 * funcSendItemNowAsync and funcSendListNowAsync queue and send objects at once, the list form in
 * parallel under a semaphore. The three funcFixList methods each run a job guarded by a parameter
 * flag that is written after the job returns.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsDataSyncService
    {
        /// <summary>
        /// Shared data-access helper used by the send paths, funcRemoveItemAsync and
        /// funcGetModelItemAsync; funcSaveItemAsync creates its own instance instead of using this
        /// one.
        /// </summary>
        private clsDataGeneric varclsDataGeneric = new clsDataGeneric();
        /// <summary>
        /// Access to the local ObjectSync queue of pending outgoing changes, read in batches and
        /// deleted row by row or batch by batch.
        /// </summary>
        private clsDataObjectSync varclsDataObjSync = new clsDataObjectSync();
        private clsObjSyncService varclsSyncService = new clsObjSyncService();
        private clsDataParameter varclsDataParam = new clsDataParameter();
        private clsDataConfig varclsDataConfig = new clsDataConfig();
        /// <summary>
        /// Serialises merges into the shared result in funcSendListNowAsync, whose per-item tasks
        /// can finish on different threads at the same time.
        /// </summary>
        private object varObjLock = new object();
        /// <summary>
        /// Busca a lista de itens no servidor e aplica na base local conforme
        /// informação do ponteiro.
        /// </summary>
        /// <param name="pclsTaskAction"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcGetListAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //---
                if (pclsTaskAction == null) { return varclsReturnFunc; }
                Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
                // Without an install id the pull is skipped, and the caller gets an empty result
                // with no error.
                if (clsFunction.IsEmpty(varclsConfig.InstallId)) { return varclsReturnFunc; }
                // The stored pointer marks the last server item applied locally; the server is
                // asked only for items after it.
                string varPointer = await varclsDataParam.funcGetAsync("DATA-SYNC-POINTER", false, true, false);
                bool varExitLoop = false;
                while (!varExitLoop)
                {
                    // The result object is replaced on every pass, so only the messages of the
                    // last pass are returned. The loop keeps asking for pages after the advancing
                    // pointer until a page comes back empty.
                    varclsReturnFunc = await varclsSyncService.funcGetListAsync(varPointer);
                    // Leaving through LabelExit here skips the pointer write below, which is fine
                    // because nothing from this pass has been applied yet.
                    if (varclsReturnFunc.HasError) { varExitLoop = true;  goto LabelExit; }
                    SrvDataSyncHeaderModel varsrvSyncHeader = (SrvDataSyncHeaderModel)varclsReturnFunc.GetObject("ObjData");
                    if (varsrvSyncHeader == null) { varExitLoop = true; goto LabelExit; }
                    if (varsrvSyncHeader.ItemList == null) { varExitLoop = true; goto LabelExit; }
                    if (varsrvSyncHeader.ItemList.Count <= 0) { varExitLoop = true; goto LabelExit; }
                    foreach (var varclsItem in varsrvSyncHeader.ItemList)
                    {
                        clsReturn varclsRetItem = await funcSaveItemAsync(varclsItem);
                        // The item result is merged into the pass result, so one failing item
                        // marks the whole pass as failed and stops the foreach.
                        varclsReturnFunc.AddRange(varclsRetItem);
                        if (varclsReturnFunc.HasError) { break; }
                        // Advanced only after the item was applied without error; for items A, B,
                        // C where B fails, the pointer stays at A's value.
                        varPointer = varclsItem.Pointer;
                    }
                    // The pointer is saved after every pass, even one cut short by an error. The
                    // loop then stops on an error, and the next run retries the failed item.
                    await varclsDataParam.funcSetAsync("DATA-SYNC-POINTER", varPointer, true, false);
                    if (varclsReturnFunc.HasError) { varExitLoop = true; }
                }
                //---
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }

        //---
        LabelExit:
            //---
            return varclsReturnFunc;
            //---
        }
        /// <summary>
        /// Applies one server item to the local database as an upsert: the action is corrected
        /// against whether the row already exists, then Delete, Insert or Update runs with the
        /// item's Content.
        /// </summary>
        private async Task<clsReturn> funcSaveItemAsync(SrvDataSyncItemModel pclsObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsDataGeneric varclsDataGeneric = new clsDataGeneric();

                // Object names containing Filial or Certificate are skipped with an empty result,
                // so those tables are never written from the server here.
                if (clsFunction.Contains(pclsObject.Object, "Filial", true)) { return varclsReturnFunc; }
                if (clsFunction.Contains(pclsObject.Object, "Certificate", true)) { return varclsReturnFunc; }

                Type varObjType = clsDataGeral.funcGetType(pclsObject.Object);
                // The key JSON is deserialised into the entity type named by the item; a null key
                // ends the item with ActionDone left false and no error, which the caller counts
                // as success.
                object varObjKey = JsonConvert.DeserializeObject(pclsObject.ObjKey, varObjType);
                if (varObjKey == null) { return varclsReturnFunc; }
                string varStInsert = enSyncType.Insert.ToString();
                string varStUpdate = enSyncType.Update.ToString();
                string varStDelete = enSyncType.Delete.ToString();
                object varObjDb = await varclsDataGeneric.funcGetItemAsync(varObjKey);
                // Example: an Update whose key is not found locally becomes an Insert, and an
                // Insert whose key already exists becomes an Update, so applying the same item
                // twice ends in an update rather than a second insert.
                if (clsFunction.IsEqual(pclsObject.Action, varStUpdate))
                {
                    if (varObjDb == null) { pclsObject.Action = varStInsert; }
                }
                else if (clsFunction.IsEqual(pclsObject.Action, varStInsert))
                {
                    if (varObjDb != null) { pclsObject.Action = varStUpdate; }
                }
                //---
                if (clsFunction.IsEqual(pclsObject.Action, varStDelete))
                {
                    await varclsDataGeneric.funcDeleteAsync(varObjKey);
                }
                //---
                if (clsFunction.IsEqual(pclsObject.Action, varStInsert))
                {
                    await varclsDataGeneric.funcInsertAsync(varObjKey, pclsObject.Content);
                }
                else if (clsFunction.IsEqual(pclsObject.Action, varStUpdate))
                {
                    await varclsDataGeneric.funcUpdateAsync(varObjKey, pclsObject.Content);
                }
                //---
                varclsReturnFunc.ActionDone = true;
                //---
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }
            //---
            return varclsReturnFunc;
            //---
        }
        /// <summary>
        /// Expurga os registros da fila de sincronização.
        /// </summary>
        /// <param name="pclsTaskAction"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcFixList01Async(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //---
                if (pclsTaskAction == null) { return varclsReturnFunc; }
                // The flag key ObjectSync-HotFix-02 guards this purge; any non-empty stored value
                // means it already ran.
                string varCurrHotFix = await varclsDataParam.funcGetAsync("ObjectSync-HotFix-02", true, true, false);
                if (!clsFunction.IsEmpty(varCurrHotFix)) { return varclsReturnFunc; }
                bool varExitLoop = false;
                int varTotalSize = 500;
                // Batches are 500 rows, or 100 when clsFunction.IsAdmin is set; each pass fetches
                // a batch and deletes it, repeating until a fetch returns nothing.
                if (clsFunction.IsAdmin) { varTotalSize = 100; }
                while (!varExitLoop)
                {
                    var varObjList = await varclsDataObjSync.funcGetListAsync(varTotalSize);
                    if (varObjList.Count <= 0) { varExitLoop = true; break; }
                    await varclsDataObjSync.funcDeleteAsync(varObjList);
                }
                //---
                await varclsDataParam.funcSetAsync("ObjectSync-HotFix-02", "X", true, false);
                //---
            }
            catch (Exception exApi)
            {
                // Reaching here leaves the flag unset, so the purge runs again on a later call.
                varclsReturnFunc.AddException(exApi);
            }
            //---
            return varclsReturnFunc;
            //---
        }
        /// <summary>
        /// Sincroniza os dados uma vez.
        /// </summary>
        /// <param name="pclsTaskAction"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcFixList02Async(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //---
                if (pclsTaskAction == null) { return varclsReturnFunc; }
                // Same one-time guard as funcFixList01Async, keyed on ObjectSync-HotFix-03.
                string varCurrHotFix = await varclsDataParam.funcGetAsync("ObjectSync-HotFix-03", true, true, false);
                if (!clsFunction.IsEmpty(varCurrHotFix)) { return varclsReturnFunc; }
                varclsReturnFunc = await clsSrvGeral.funcSyncWebDataAsync(string.Empty, true, "");
                // The flag is written once the sync call returns, even if its result carries
                // errors; only an exception leaves it unset.
                await varclsDataParam.funcSetAsync("ObjectSync-HotFix-03", "X", true, false);
                //---
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }
            //---
            return varclsReturnFunc;
            //---
        }
        /// <summary>
        /// Reprocessa os lotes uma vez.
        /// </summary>
        /// <param name="pclsTaskAction"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcFixList03Async(TaskAction pclsTaskAction)
        {
            //---
            clsReturn varclsReturnFunc = new clsReturn();
            clsBatchService varBatchService = new clsBatchService();
            //---
            try
            {
                //---
                if (pclsTaskAction == null) { return varclsReturnFunc; }
                // Same one-time guard, keyed on ObjectSync-HotFix-04.
                string varCurrHotFix = await varclsDataParam.funcGetAsync("ObjectSync-HotFix-04", true, true, false);
                if (!clsFunction.IsEmpty(varCurrHotFix)) { return varclsReturnFunc; }
                varclsReturnFunc = await varBatchService.funcReprocessAsync();
                // Written whatever the reprocess result holds; only an exception leaves the flag
                // unset.
                await varclsDataParam.funcSetAsync("ObjectSync-HotFix-04", "X", true, false);
                //---
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }
            //---
            return varclsReturnFunc;
            //---
        }
        /// <summary>
        /// Pega o lote de dados de envio e envia.
        /// </summary>
        /// <param name="pclsTaskAction"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcSendListAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //---
                if (pclsTaskAction == null) { return varclsReturnFunc; }
                //---
                bool varExitLoop = false;
                // The batch size also counts the passes. It drops by one before every fetch: from
                // 50, the passes request 49, 48 and so on down to 1 rows, and the loop ends at 0,
                // so at most 49 passes run (24 from the admin start of 25).
                int varTotalSize = 50;
                if (clsFunction.IsAdmin) { varTotalSize = 25; }
                while (!varExitLoop)
                {
                    varTotalSize -= 1;
                    if (varTotalSize <= 0) { varExitLoop = true; goto LabelExit; }
                    //---
                    List<ObjectSync> varObjList = await varclsDataObjSync.funcGetListAsync(varTotalSize);
                    // An empty queue ends the loop at once through LabelExit.
                    if (varObjList.Count <= 0) { varExitLoop = true; goto LabelExit; }
                    foreach (ObjectSync varObjSync in varObjList)
                    {
                        clsReturn varclsRetItem = await funcSendItemAsync(varObjSync);
                        // Only results with errors are merged, and the first one ends both loops;
                        // successful sends remove their queue rows through funcRemoveItemAsync.
                        if (varclsRetItem.HasError) { varclsReturnFunc.AddRange(varclsRetItem); }
                        if (varclsReturnFunc.HasError) { varExitLoop = true; break; }
                    }
                    //---
                }
                //---
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }
        //---
        LabelExit:
            //---
            return varclsReturnFunc;
            //---
        }
        //---
        public async Task<clsReturn> funcSendItemAsync(ObjectSync pclsObjSync)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //---
                SrvDataSyncItemModel varModel = await funcGetModelItemAsync(pclsObjSync);
                // A key that cannot be deserialised yields no model, so the item is neither posted
                // nor removed from the queue.
                if (varModel == null) { return varclsReturnFunc; }
                //---
                SrvDataSyncHeaderModel varModelView = new SrvDataSyncHeaderModel();
                // Each post carries exactly this one item.
                varModelView.ItemList.Add(varModel);
                //---
                List<Configuration> varConfigList = await varclsDataConfig.funcGetListAsync();
                varConfigList.RemoveAll(r => clsFunction.IsEmpty(r.InstallId));
                // Only configurations with both an install id and a contact id are listed as
                // recipients; with none left, the post still goes out with an empty user list.
                varConfigList.RemoveAll(r => clsFunction.IsEmpty(r.ContactId));
                foreach (var varConfig in varConfigList)
                {
                    SrvDataSyncUserModel varUserModel = new SrvDataSyncUserModel { InstId = varConfig.InstallId, CntId = varConfig.ContactId };
                    varModelView.UserList.Add(varUserModel);
                }
                //---
                clsReturn varReturn = await varclsSyncService.funcPostListAsync(varModelView);
                // A failed or unconfirmed post returns the fresh empty result, so the caller sees
                // no error and the queue row stays for a later pass.
                if (varReturn.HasError) { goto LabelExit; }
                if (!varReturn.ActionDone) { goto LabelExit; }
                //---
                varclsReturnFunc = await funcRemoveItemAsync(pclsObjSync);
                //---
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }
        //---
         LabelExit:
            //---
            return varclsReturnFunc;
            //---
        }
        //---
        private async Task<clsReturn> funcRemoveItemAsync(ObjectSync pclsObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //---
                string varStDelete = enSyncType.Delete.ToString();
                // The queue row is deleted before the local row is inspected, so a failure further
                // down does not put the item back in the queue.
                await varclsDataObjSync.funcDeleteAsync(pclsObject);
                //---
                if (clsFunction.IsEqual(pclsObject.DsAction, varStDelete)) { return varclsReturnFunc; }
                //---
                Type varObjType = clsDataGeral.funcGetType(pclsObject.DsObject);
                object varObjKey = JsonConvert.DeserializeObject(pclsObject.DsObjKey, varObjType);
                if (varObjKey == null) { return varclsReturnFunc; }
                //---
                object varObjDb = await varclsDataGeneric.funcGetItemAsync(varObjKey);
                if (varObjDb == null) { return varclsReturnFunc; }
                //---
                IDictionary<string, object> varDataDic = (IDictionary<string, object>)varObjDb;
                varDataDic.TryGetValue("synced", out object varSynced);
                // Rows that already carry a synced value are left alone; otherwise
                // funcSetSyncedAsync marks them.
                if (!clsFunction.IsEmpty(varSynced)) { return varclsReturnFunc; }
                //---
                await varclsDataGeneric.funcSetSyncedAsync(varObjKey);
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }
            //---
            return varclsReturnFunc;
            //---
        }
        /// <summary>
        /// Busca o objeto para converter em modelo de dados.
        /// </summary>
        /// <param name="pclsObject"></param>
        /// <returns></returns>
        private async Task<SrvDataSyncItemModel> funcGetModelItemAsync(ObjectSync pclsObject)
        {
            clsDataConfig varDataConfig = new clsDataConfig();
            Configuration varConfig = await varDataConfig.funcGetItemByKeyAsync();
            //---
            Type varObjType = clsDataGeral.funcGetType(pclsObject.DsObject);
            object varObjKey = JsonConvert.DeserializeObject(pclsObject.DsObjKey, varObjType);
            // A null key makes the caller skip the item entirely.
            if (varObjKey == null) { return null; }
            //---
            string varStInsert = enSyncType.Insert.ToString();
            string varStUpdate = enSyncType.Update.ToString();
            string varStDelete = enSyncType.Delete.ToString();
            //---
            if (clsFunction.IsEqual(pclsObject.DsAction, varStDelete))
            {
                // Deletes send only the object name and key, with no Content.
                return new SrvDataSyncItemModel
                {
                    Action = pclsObject.DsAction,
                    Object = pclsObject.DsObject,
                    ObjKey = pclsObject.DsObjKey
                };
            }
            //---
            object varObjDb = await varclsDataGeneric.funcGetItemAsync(varObjKey);
            // A queued Insert or Update whose local row is gone is sent as a Delete, while the
            // queue record's own DsAction stays unchanged.
            if (varObjDb == null)
            {
                return new SrvDataSyncItemModel
                {
                    Action = enSyncType.Delete.ToString(),
                    Object = pclsObject.DsObject,
                    ObjKey = pclsObject.DsObjKey
                };
            }
            //---
            IDictionary<string, object> varDataDic = (IDictionary<string, object>)varObjDb;
            varDataDic.TryGetValue("synced", out object varSynced);
            string varStSynced = clsFunction.funcGetValue(varSynced);
            //---
            if (!clsFunction.IsEmpty(pclsObject.DsIsXml)) { varStSynced = string.Empty; }
            if (clsFunction.IsEqual(pclsObject.DsAction, varStUpdate))
            {
                // This mutates the queue record that funcRemoveItemAsync later reads. Example:
                // DsAction Update with synced empty becomes DsAction Insert with DsUptSql cleared,
                // and the server receives an Insert.
                if (clsFunction.IsEmpty(varStSynced))
                {
                    pclsObject.DsAction = enSyncType.Insert.ToString();
                    pclsObject.DsUptSql = string.Empty;
                }
            }
            if (clsFunction.IsEqual(pclsObject.DsAction, varStInsert)) { pclsObject.DsUptSql = string.Empty; }
            // Updates take their update SQL from clsObjectBuffer for the entity type, replacing
            // any DsUptSql already stored.
            if (clsFunction.IsEqual(pclsObject.DsAction, varStUpdate)) { pclsObject.DsUptSql = clsObjectBuffer.funcGetUpdateSql(varObjType); }
            //---
            SrvDataSyncItemModel varModel = new SrvDataSyncItemModel
            {
                Action = pclsObject.DsAction,
                Object = pclsObject.DsObject,
                ObjKey = pclsObject.DsObjKey
            };
            //---
            List<string> varFieldList = clsObjectBuffer.funcGetFieldList(varObjKey, pclsObject.DsUptSql);
            // Each field name is looked up in the row as given, then lower-case, then upper-case;
            // the first match is stored under the original name, and a field found under none of
            // them is left out of Content.
            foreach (string varStField in varFieldList)
            {
                if (varDataDic.TryGetValue(varStField, out object varFieldData))
                {
                    varModel.Content.Add(varStField, varFieldData);
                }
                else if (varDataDic.TryGetValue(varStField.ToLower(), out varFieldData))
                {
                    varModel.Content.Add(varStField, varFieldData);
                }
                else if (varDataDic.TryGetValue(varStField.ToUpper(), out varFieldData))
                {
                    varModel.Content.Add(varStField, varFieldData);
                }
            }
            //---
            if (clsFunction.IsEqual(varObjType.Name, "Certificate", true))
            {
                // Certificate rows get their stored certificate bytes and password merged into
                // Content.
                varModel = await funcGetCertContentAsync(varModel, varDataDic);
            }
            //---
            return varModel;
        }
        /// <summary>
        /// Envio do dado de uma vez de modo prioritario.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pclsObject"></param>
        /// <param name="pForce"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcSendItemNowAsync<T>(T pclsObject, bool pForce = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //---
                if (pclsObject == null) { return varclsReturnFunc; }
                //---
                string varSynced = funcGetObjValue(pclsObject, "Synced");
                // Because T is unconstrained, the reflection-based overload of funcGetObjValue
                // reads Synced above. An object that is already synced is skipped with an empty
                // result unless pForce is set.
                if (!clsFunction.IsEmpty(varSynced) && !pForce) { goto LabelExit; }
                //---
                ObjectSync varObjSync = null;
                // A never-synced object is queued as an Insert; a synced one, reachable only with
                // pForce, is queued as an Update. funcGetModelItemAsync may still turn that Update
                // into an Insert if the stored row's synced column is empty.
                if (clsFunction.IsEmpty(varSynced))
                {
                    varObjSync = await varclsDataGeneric.funcAddSyncAsync(pclsObject, enSyncType.Insert);
                }
                else
                {
                    varObjSync = await varclsDataGeneric.funcAddSyncAsync(pclsObject, enSyncType.Update);
                }
                //---
                varclsReturnFunc = await funcSendItemAsync(varObjSync);
                //---
            }
            catch (Exception exApi)
            {
                varclsReturnFunc.AddException(exApi);
            }

        //---
        LabelExit:
            //---
            return varclsReturnFunc;
            //---
        }
        /// <summary>
        /// Envio em lote de modo prioritario.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="pObjList"></param>
        /// <param name="pForce"></param>
        /// <returns></returns>
        public async Task<clsReturn> funcSendListNowAsync<T>(List<T> pObjList, bool pForce = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //---
                Configuration varConfig = await varclsDataConfig.funcGetItemByKeyAsync();
                int varThreads = clsFunction.funcConvStrToInt(varConfig.ParallelThreads);
                // Example: ParallelThreads "4" with parallel mode on lets four sends run together;
                // a value of zero or below, or parallel mode off, gives one at a time.
                if (!varConfig.IsParallel() || varThreads <= 0) { varThreads = 1; }
                //---
                var varSemaphore = new SemaphoreSlim(varThreads);
                //---
                await Task.WhenAll(pObjList.Select(async varObjItem =>
                {
                    clsReturn varclsRetItem = new clsReturn();
                    try
                    {
                        await varSemaphore.WaitAsync();
                        varclsRetItem = await funcSendItemNowAsync(varObjItem, pForce);
                    }
                    catch (Exception exApi)
                    {
                        varclsReturnFunc.AddException(exApi);
                    }
                    finally
                    {
                        // Released in finally so a failing item still frees its slot for the tasks
                        // that are waiting.
                        varSemaphore.Release();
                    }
                    //---
                    if (varclsRetItem.HasError)
                    {
                        // Only failed item results are merged, under the shared lock because
                        // several tasks may finish together.
                        lock (varObjLock)
                        {
                            varclsReturnFunc.AddRange(varclsRetItem);
                        }
                    }
                    //---
                    return;
                    //---
                }));
                //---
            }
            catch (Exception exApi)
            {
                // A null pObjList fails inside Select and is reported here.
                varclsReturnFunc.AddException(exApi);
            }
            //---
            return varclsReturnFunc;
            //---
        }
        //---
        private async Task<SrvDataSyncItemModel> funcGetCertContentAsync(SrvDataSyncItemModel pModel, IDictionary<string, object> pDataDic)
        {
            // Adds the certificate content and its stored password to the payload, found through
            // the row's CrtSerial. The content bytes go through funcEncryptBytesSymetric.
            clsSecurity varclsSecurity = new clsSecurity();
            //---
            string varSerial = funcGetObjValue(pDataDic, "CrtSerial");
            clsDataCertContent varDataCertContent = new clsDataCertContent();
            data.fiscal.io.CertContent varDataContent = await varDataCertContent.funcGetItemByKeyAsync(clsFunction.funcGetValue(varSerial));
            // No stored content for the serial leaves the model unchanged.
            if (varDataContent == null) { return pModel; }
            //---
            string varKeyName = "CrtContent";
            // An existing key in exact, lower- or upper-case form is overwritten so Content keeps
            // a single entry; otherwise the key is added in mixed case.
            if (pModel.Content.ContainsKey(varKeyName)) { pModel.Content[varKeyName] = varclsSecurity.funcEncryptBytesSymetric(varDataContent.Content.ToArray()); }
            else if (pModel.Content.ContainsKey(varKeyName.ToLower())) { pModel.Content[varKeyName.ToLower()] = varclsSecurity.funcEncryptBytesSymetric(varDataContent.Content.ToArray()); }
            else if (pModel.Content.ContainsKey(varKeyName.ToUpper())) { pModel.Content[varKeyName.ToUpper()] = varclsSecurity.funcEncryptBytesSymetric(varDataContent.Content.ToArray()); }
            else { pModel.Content.Add(varKeyName, varclsSecurity.funcEncryptBytesSymetric(varDataContent.Content.ToArray())); }
            // The password key follows the same overwrite-or-add rule.
            varKeyName = "CrtMastKey";
            if (pModel.Content.ContainsKey(varKeyName)) { pModel.Content[varKeyName] = varDataContent.Password; }
            else if (pModel.Content.ContainsKey(varKeyName.ToLower())) { pModel.Content[varKeyName.ToLower()] = varDataContent.Password; }
            else if (pModel.Content.ContainsKey(varKeyName.ToUpper())) { pModel.Content[varKeyName.ToUpper()] = varDataContent.Password; }
            else { pModel.Content.Add(varKeyName, varDataContent.Password); }
            //---
            return pModel;
        }
        /// <summary>
        /// Reads a dictionary field trying the name as given, then lower-case, then upper-case; a
        /// missing or null value gives an empty string.
        /// </summary>
        private string funcGetObjValue(IDictionary<string, object> pDataDic, string pclsField)
        {
            pDataDic.TryGetValue(pclsField, out object varValue);
            if (varValue == null) { pDataDic.TryGetValue(pclsField.ToLower(), out varValue); }
            if (varValue == null) { pDataDic.TryGetValue(pclsField.ToUpper(), out varValue); }
            if (varValue == null) { return string.Empty; }
            return clsFunction.funcGetValue(varValue);
        }
        /// <summary>
        /// Reads a property through the field metadata clsObjectBuffer holds for the object's
        /// runtime type, matching the name with clsFunction.IsEqual and its third argument true;
        /// missing metadata or no matching field gives an empty string.
        /// </summary>
        private string funcGetObjValue(object pclsObject, string pclsField)
        {
            ObjItemBuffer varItemBuffer = clsObjectBuffer.funcGet(pclsObject.GetType());
            if (varItemBuffer == null) { return string.Empty; }
            if (varItemBuffer.Fields == null) { return string.Empty; }
            ObjFieldBuffer varFieldBuffer = varItemBuffer.Fields.FirstOrDefault(r => clsFunction.IsEqual(r.Name, pclsField, true));
            if (varFieldBuffer == null) { return string.Empty; }
            return clsFunction.funcGetValue(varFieldBuffer.Property.GetValue(pclsObject));
        }
    }
}
