/*
 * Keeps a local copy of a software record, its products, its features and the links between
 * features and products in step with a remote API, and answers plan questions from the stored
 * products. funcSyncAsync loads the configuration, calls funcGetAsync with the installation id,
 * and passes the deserialized SoftwareModel to funcSaveLocalDataAsync. That method upserts the
 * software row first. For each of the three child sets it then inserts new rows, updates changed
 * ones and deletes stored rows that the payload no longer lists. The plan queries find the
 * software through a static cache, load the configuration on first need, and read products by
 * SoftId.
 */
using data.fiscal.io; 
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using util.fiscal.io; 

namespace srv.fiscal.io
{
    public class clsSoftwareService : clsFiscalApi
    {
        /// <summary>
        /// Base path for this service; funcGetAsync appends the installation id, so id "ABC" gives
        /// "v1/software/v2/installation/ABC".
        /// </summary>
        const string consApiService = @"v1/software/v2";
        /// <summary>
        /// Static, so every instance shares it. It is filled once by funcGetSoftwareAsync and then
        /// returned as it is; nothing here resets it, so a later sync does not change what the plan
        /// queries see through it.
        /// </summary>
        private static Software _clsSoftware = null;
        /// <summary>
        /// May arrive null from the constructor; each method that needs it loads it with
        /// funcGetItemByKeyAsync("", true) on first use and keeps it for later calls.
        /// </summary>
        private Configuration _clsConfig = null;
        private clsDataConfig _clsDataConfig = new clsDataConfig();

        public clsSoftwareService(Configuration pclsConfig)
        {
            this._clsConfig = pclsConfig;
        }

        #region App Services  

        /// <summary>
        /// Lazy lookup by the external software id; if the lookup returns null the cache stays null
        /// and the next call tries again.
        /// </summary>
        private async System.Threading.Tasks.Task<Software> funcGetSoftwareAsync()
        {
            if (_clsSoftware == null)
            {
                _clsSoftware = await new clsDataSoftware().funcGetItemByExtIdAsync(clsFunction.funcGetSoftExtId());
            }
            return _clsSoftware;
        }


        /// <summary>
        /// Drops products whose ProdExtId matches the free-all id, then looks at ProdType. With
        /// pWhtFree true, any remaining PAYED or FREE product counts; with false, only PAYED
        /// counts. Example: products [FREE with that id, FREE other] give true with pWhtFree true
        /// and false with pWhtFree false. A missing software record or a null list gives false.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> funcHasPayedPlanAsync(Software pSoftware = null, bool pWhtFree = true)
        {

            if (pSoftware == null) pSoftware = await funcGetSoftwareAsync();
            if (pSoftware == null) return false;
            if (_clsConfig == null) _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            List<Product> varProdList = await new clsDataProduct(_clsConfig).funcGetListBySoftwareAsync(pSoftware.SoftId);
            if (varProdList == null) return false;
            // Removed before either check, so this product never counts as a plan, even though its
            // type may be FREE.
            varProdList.RemoveAll(r => (clsFunction.IsEqual(r.ProdExtId, "MON-DFE-FREE-ALL")));
            bool varReturn = false;
            if (pWhtFree)
            {
                varReturn = varProdList.Any(r => (clsFunction.IsEqual(r.ProdType, "PAYED") || clsFunction.IsEqual(r.ProdType, "FREE")));
            }
            else
            {
                varReturn = varProdList.Any(r => (clsFunction.IsEqual(r.ProdType, "PAYED")));
            }
            return varReturn;
        }


        /// <summary>
        /// Starts from the header of the first FREE product and replaces it with the header of the
        /// last PAYED product when that header is not empty. Example: [FREE "Basic", PAYED "Pro",
        /// PAYED "Max"] gives "Max"; [FREE "Basic"] alone gives "Basic"; no FREE or PAYED product
        /// gives an empty string.
        /// </summary>
        public async System.Threading.Tasks.Task<String> funcGetPlanAsync(Software pSoftware = null)
        {
            if (pSoftware == null) pSoftware = await funcGetSoftwareAsync();
            if (pSoftware == null) return string.Empty;
            if (_clsConfig == null) _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            List<Product> varProdList = await new clsDataProduct(_clsConfig).funcGetListBySoftwareAsync(pSoftware.SoftId);
            string varHtmlHeader = varProdList.FirstOrDefault(r => (clsFunction.IsEqual(r.ProdType, "FREE")))?.ProdHtmlHeader;
            string varHtmlHeaderPayed = varProdList.LastOrDefault(r => (clsFunction.IsEqual(r.ProdType, "PAYED")))?.ProdHtmlHeader;
            if (!clsFunction.IsEmpty(varHtmlHeaderPayed))
            {
                varHtmlHeader = varHtmlHeaderPayed;
            }
            varHtmlHeader = clsFunction.IsEmpty(varHtmlHeader) ? string.Empty : varHtmlHeader;
            return varHtmlHeader;
        }


        /// <summary>
        /// Walks every product and overwrites the message for each PAYED one, so the last PAYED
        /// product in list order wins. Example: header "pro" gives "Plano : PRO". With no PAYED
        /// product the result stays empty. The type check uses string.Equals, which is
        /// case-sensitive.
        /// </summary>
        public async System.Threading.Tasks.Task<string> funcGetPayedMessageAsync(Software pSoftware = null)
        {
            string varUserMessage = string.Empty;

            if (pSoftware == null) pSoftware = await funcGetSoftwareAsync();
            if (pSoftware == null) return string.Empty;
            if (_clsConfig == null) _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            List<Product> varProdList = await new clsDataProduct(_clsConfig).funcGetListBySoftwareAsync(pSoftware.SoftId);
            foreach (var varProduct in varProdList)
            {
                if (clsFunction.funcGetValue(varProduct.ProdType, "").Equals("PAYED"))
                {
                    varUserMessage = clsFunction.funcGetValue(varProduct.ProdHtmlHeader, "");
                    varUserMessage = "Plano : " + varUserMessage.ToUpper();
                }
            }
            return varUserMessage;
        }

        #endregion  





        /// <summary>
        /// Returns an empty result, not an error, when the installation id is blank or the API call
        /// fails or returns nothing; only exceptions add a message. The result of the local save is
        /// returned.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturn = new clsReturn();

            try
            {
                // Same lazy configuration load as the plan queries; the installation id below
                // comes from it.
                if (_clsConfig == null)
                {
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                }
                if (string.IsNullOrEmpty(_clsConfig.InstallId))
                {
                    return varclsReturn;
                }
                // funcGetAsync turns transport errors and exceptions into HasError, and both end
                // in the empty return that follows.
                var varclsReturnApi = await funcGetAsync(_clsConfig.InstallId);
                if (varclsReturnApi.HasError)
                {
                    return varclsReturn;
                }
                // funcGetAsync adds "Object" only after it has deserialized a body, so a NOTFOUND
                // response reaches this check and also returns an empty result.
                var varObj = varclsReturnApi.GetObject("Object");
                if (varObj == null)
                {
                    return varclsReturn;
                }

                // From here on, the caller gets the save's own result, which holds only an
                // exception message if one occurred.
                varclsReturnApi = await funcSaveLocalDataAsync((SoftwareModel)varObj);
                return (varclsReturnApi);
            }
            catch (Exception Ex)
            {
                varclsReturn.AddMessage(new clsMessage("E", "9999", Ex.Message, Ex, ""));
            }
            return (varclsReturn);
        }


        /// <summary>
        /// Builds the installation path and calls the base class GET helper. An error or a NOTFOUND
        /// number is returned unchanged, with no "Object". Otherwise it reads the "HttpResponse"
        /// value the helper stored, gets its body and deserializes it with Newtonsoft into a
        /// SoftwareModel, which it attaches under "Object". An exception becomes an E/9999 message
        /// on the same result.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcGetAsync(string pInsId)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varURLPath = $"{consApiService}/installation/{pInsId}";
                varclsReturnFunc = await funcApiGetAsync(varURLPath);
                if (varclsReturnFunc.HasError) return varclsReturnFunc;
                if (varclsReturnFunc.funcHasNumber("NOTFOUND")) return varclsReturnFunc;

                System.Net.Http.HttpResponseMessage varHttpResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                string varJson = await funcGetResponseContentAsync(varHttpResponse, true);
                SoftwareModel varObject = Newtonsoft.Json.JsonConvert.DeserializeObject<SoftwareModel>(varJson);

                varclsReturnFunc.AddValue(new clsValue("Object", varObject));
            }
            catch (Exception Ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", Ex.Message, Ex, ""));
            }
            return varclsReturnFunc;
        }


        /// <summary>
        /// Writes the software row first, because all three child passes key on its SoftId. Each
        /// pass follows one pattern. It matches stored rows by id and clones each row before
        /// overwriting it. It queues an insert or an update only when the data class's funcIsEqual
        /// reports a change, and it writes the queues in batches. It then reads the rows again and
        /// deletes those absent from the payload. An exception stops the remaining passes and
        /// becomes an E/9999 message; passes already done are not undone here.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcSaveLocalDataAsync(SoftwareModel pObject)
        {
            clsReturn varclsReturn = new clsReturn();
            bool varIsNewObject = false;
            try
            {
                if (_clsConfig == null)
                {
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                }
                clsDataProduct varclsDataProduct = new clsDataProduct(_clsConfig);
                clsDataFeature varclsDataFeature = new clsDataFeature(_clsConfig);
                clsDataFeatureProduct varclsDataFeatProd = new clsDataFeatureProduct();

                // --- Save Software 
                bool varIsNewSoftware = false;
                // Looked up by SoftId. If the row is absent it is inserted, otherwise updated;
                // either way all five fields are taken from the payload.
                Software varSoftware = await new clsDataSoftware().funcGetItemByKeyAsync(pObject.SoftId);
                if (varSoftware == null)
                {
                    varSoftware = new Software();
                    varIsNewSoftware = true;
                }
                varSoftware.SoftId = pObject.SoftId;
                varSoftware.SoftDesc = pObject.SoftDesc;
                varSoftware.SoftExtId = pObject.SoftExtId;
                varSoftware.SoftTrial = pObject.SoftTrial;
                varSoftware.DataSync = pObject.DataSync;
                if (varIsNewSoftware)
                {
                    await new clsDataSoftware().funcInsertAsync(varSoftware);
                }
                else
                {
                    await new clsDataSoftware().funcUpdateAsync(varSoftware);
                }

                // --- Save Product
                bool varIsNewProdList = false;
                // Fast path, used only when the software row is new and funcGetTotalAsync reports
                // zero or less. Matching and the delete step are then skipped, so every payload
                // product is queued as an insert. Example: the first sync into an empty store with
                // three products gives three inserts and no deletes.
                if (varIsNewSoftware)
                {
                    long varTotalProd = await varclsDataProduct.funcGetTotalAsync();
                    if (varTotalProd <= 0)
                    {
                        varIsNewProdList = true;
                    }
                }
                List<Product> varProdListToInsert = new List<Product>();
                List<Product> varProdListToUpdate = new List<Product>();
                // Read even on the fast path, but used for matching only when the fast path is
                // off.
                List<Product> varProdList = await varclsDataProduct.funcGetListBySoftwareAsync(varSoftware.SoftId);
                foreach (ProductModel varObjProd in pObject.Products)
                {
                    Product varProduct = null;
                    varIsNewObject = false;
                    if (!varIsNewProdList)
                    {
                        varProduct = varProdList.FirstOrDefault(r => (clsFunction.IsEqual(r.ProdId, varObjProd.ProdId)));
                    }
                    if (varProduct == null)
                    {
                        varProduct = new Product();
                        varIsNewObject = true;
                    }
                    // The clone is taken before the fields are overwritten, so funcIsEqual
                    // compares the old values with the new ones. For a new Product the clone is a
                    // blank object. An existing product whose values are unchanged causes no
                    // write.
                    Product varProductClone = varProduct.GetClone();
                    // Each stored product is stamped with the configuration's ID along with the
                    // payload fields.
                    varProduct.Profile = _clsConfig.ID;
                    varProduct.SoftId = varSoftware.SoftId;
                    varProduct.ProdId = varObjProd.ProdId;
                    varProduct.ProdDesc = varObjProd.ProdDesc;
                    varProduct.ProdExtId = varObjProd.ProdExtId;
                    varProduct.ProdHtmlHeader = varObjProd.ProdHtmlHeader;
                    varProduct.ProdType = varObjProd.ProdType;
                    if (!varclsDataProduct.funcIsEqual(varProductClone, varProduct))
                    {
                        if (varIsNewObject)
                        {
                            varProdListToInsert.Add(varProduct);
                        }
                        else
                        {
                            varProdListToUpdate.Add(varProduct);
                        }
                    }
                }
                if (varProdListToInsert.Count > 0)
                {
                    await varclsDataProduct.funcInsertByListAsync(varProdListToInsert);
                }
                if (varProdListToUpdate.Count > 0)
                {
                    await varclsDataProduct.funcUpdateByListAsync(varProdListToUpdate);
                }
                // Read again after the inserts and updates, so rows just written are included;
                // they match the payload and are kept. Example: stored P1, P2 and P3 with payload
                // P1 and P3 delete P2.
                List<Product> varProdListRemote = new List<Product>();
                if (!varIsNewProdList)
                {
                    varProdListRemote = await varclsDataProduct.funcGetListBySoftwareAsync(varSoftware.SoftId);
                }
                List<Product> varProdListToDelete = new List<Product>();
                foreach (var varProduct in varProdListRemote)
                {
                    if (!pObject.Products.Any(r => (clsFunction.IsEqual(r.ProdId, varProduct.ProdId))))
                    {
                        varProdListToDelete.Add(varProduct);
                    }
                }
                if (varProdListToDelete.Count > 0)
                {
                    await varclsDataProduct.funcDeleteByListAsync(varProdListToDelete);
                }

                // --- Save Feature
                bool varIsNewFeatList = false;
                // Same fast-path rule as products, checked against the feature total.
                if (varIsNewSoftware)
                {
                    long varTotalFeature = await varclsDataFeature.funcGetTotalAsync();
                    if (varTotalFeature <= 0)
                    {
                        varIsNewFeatList = true;
                    }
                }
                List<Feature> varFeatListToInsert = new List<Feature>();
                List<Feature> varFeatListToUpdate = new List<Feature>();
                List<Feature> varFeatList = await varclsDataFeature.funcGetListBySoftwareAsync(varSoftware.SoftId);
                foreach (FeatureModel varObjFeat in pObject.Features)
                {
                    Feature varFeature = null;
                    varIsNewObject = false;
                    if (!varIsNewFeatList)
                    {
                        varFeature = varFeatList.FirstOrDefault(r => (clsFunction.IsEqual(r.FeatId, varObjFeat.FeatId)));
                    }
                    if (varFeature == null)
                    {
                        varFeature = new Feature();
                        varIsNewObject = true;
                    }
                    // Clone before overwrite, so only new or changed features are queued for
                    // writing.
                    Feature varFeatureClone = varFeature.GetClone();
                    varFeature.Profile = _clsConfig.ID;
                    varFeature.SoftId = varSoftware.SoftId;
                    varFeature.FeatId = varObjFeat.FeatId;
                    varFeature.FeatDescFunc = varObjFeat.FeatDescFunc;
                    varFeature.FeatDescTecn = varObjFeat.FeatDescTecn;
                    varFeature.FeatLongText = varObjFeat.FeatLongText;
                    varFeature.FeatExtId = varObjFeat.FeatExtId;
                    varFeature.FeatType = varObjFeat.FeatType;
                    if (!varclsDataFeature.funcIsEqual(varFeatureClone, varFeature))
                    {
                        if (varIsNewObject)
                        {
                            varFeatListToInsert.Add(varFeature);
                        }
                        else
                        {
                            varFeatListToUpdate.Add(varFeature);
                        }
                    }
                }
                if (varFeatListToInsert.Count > 0)
                {
                    await varclsDataFeature.funcInsertByListAsync(varFeatListToInsert);
                }
                if (varFeatListToUpdate.Count > 0)
                {
                    await varclsDataFeature.funcUpdateByListAsync(varFeatListToUpdate);
                }
                List<Feature> varFeatListRemote = new List<Feature>();
                if (!varIsNewFeatList)
                {
                    // Read again after writes; any stored feature whose FeatId is missing from the
                    // payload is queued for deletion.
                    varFeatListRemote = await varclsDataFeature.funcGetListBySoftwareAsync(varSoftware.SoftId);
                }
                List<Feature> varFeatListToDelete = new List<Feature>();
                foreach (var varFeature in varFeatListRemote)
                {
                    if (!pObject.Features.Any(r => (clsFunction.IsEqual(r.FeatId, varFeature.FeatId))))
                    {
                        varFeatListToDelete.Add(varFeature);
                    }
                }
                if (varFeatListToDelete.Count > 0)
                {
                    await varclsDataFeature.funcDeleteByListAsync(varFeatListToDelete);
                }


                // --- Save Feature Product
                bool varIsNewFeatProdList = false;
                // Link rows have no single id. They are matched here and in the delete step by the
                // pair FeatId and ProdId, and unlike products and features they get no Profile
                // stamp.
                if (varIsNewSoftware)
                {
                    long varTotalFeatProd = await varclsDataFeatProd.funcGetTotalAsync();
                    if (varTotalFeatProd <= 0)
                    {
                        varIsNewFeatProdList = true;
                    }
                }
                List<FeatureProduct> varFeatProdListToInsert = new List<FeatureProduct>();
                List<FeatureProduct> varFeatProdListToUpdate = new List<FeatureProduct>();
                List<FeatureProduct> varFeatProdList = await varclsDataFeatProd.funcGetListBySoftwareAsync(varSoftware.SoftId);
                foreach (FeatureProductModel varObjFeatProd in pObject.FeatureProduct)
                {
                    FeatureProduct varFeatProd = null;
                    varIsNewObject = false;
                    if (!varIsNewFeatProdList)
                    {
                        varFeatProd = varFeatProdList.FirstOrDefault(r =>
                          (clsFunction.IsEqual(r.FeatId, varObjFeatProd.FeatId) && clsFunction.IsEqual(r.ProdId, varObjFeatProd.ProdId)));
                    }
                    if (varFeatProd == null)
                    {
                        varFeatProd = new FeatureProduct();
                        varIsNewObject = true;
                    }
                    FeatureProduct varFeatProdClone = varFeatProd.GetClone();
                    varFeatProd.SoftId = varSoftware.SoftId;
                    varFeatProd.FeatId = varObjFeatProd.FeatId;
                    varFeatProd.ProdId = varObjFeatProd.ProdId;
                    if (!varclsDataFeatProd.funcIsEqual(varFeatProdClone, varFeatProd))
                    {
                        if (varIsNewObject)
                        {
                            varFeatProdListToInsert.Add(varFeatProd);
                        }
                        else
                        {
                            varFeatProdListToUpdate.Add(varFeatProd);
                        }
                    }
                }
                if (varFeatProdListToInsert.Count > 0)
                {
                    await varclsDataFeatProd.funcInsertByListAsync(varFeatProdListToInsert);
                }
                if (varFeatProdListToUpdate.Count > 0)
                {
                    await varclsDataFeatProd.funcUpdateByListAsync(varFeatProdListToUpdate);
                }
                List<FeatureProduct> varFeatProdListRemote = new List<FeatureProduct>();
                if (!varIsNewFeatProdList)
                {
                    varFeatProdListRemote = await varclsDataFeatProd.funcGetListBySoftwareAsync(varSoftware.SoftId);
                }
                List<FeatureProduct> varFeatProdListToDelete = new List<FeatureProduct>();
                foreach (var varFeatProd in varFeatProdListRemote)
                {
                    // A stored link survives only if the payload has the same FeatId and ProdId
                    // pair; a link to the same feature under another product does not keep it.
                    if (!pObject.FeatureProduct.Any(r =>
                       (clsFunction.IsEqual(r.FeatId, varFeatProd.FeatId) && clsFunction.IsEqual(r.ProdId, varFeatProd.ProdId))))
                    {
                        varFeatProdListToDelete.Add(varFeatProd);
                    }
                }
                if (varFeatProdListToDelete.Count > 0)
                {
                    await varclsDataFeatProd.funcDeleteByListAsync(varFeatProdListToDelete);
                }

            }
            catch (Exception Ex)
            {
                varclsReturn.AddMessage(new util.fiscal.io.clsMessage("E", "9999", Ex.Message, Ex, ""));
            }
            return varclsReturn;
        }

    }


    /// <summary>
    /// Shape of the JSON body deserialized in funcGetAsync; Newtonsoft maps it by property name.
    /// </summary>
    public class SoftwareModel
    {
        public string SoftId { get; set; }
        public string SoftDesc { get; set; }
        public string SoftExtId { get; set; }
        public string SoftTrial { get; set; }
        public string DataSync { get; set; }
        /// <summary>
        /// These lists are left null when the JSON omits them. funcSaveLocalDataAsync iterates them
        /// directly, so a missing list ends in its catch with an E/9999 message.
        /// </summary>
        public List<ProductModel> Products { get; set; }
        public List<FeatureModel> Features { get; set; }
        public List<FeatureProductModel> FeatureProduct { get; set; }
    }


    /// <summary>
    /// Payload product; ProdType values PAYED and FREE drive the plan queries.
    /// </summary>
    public class ProductModel
    {
        public string ProdId { get; set; }
        public string ProdDesc { get; set; }
        public string ProdExtId { get; set; }
        public string ProdHtmlHeader { get; set; }
        public string ProdType { get; set; }

    }


    /// <summary>
    /// Payload feature, copied field by field onto the stored Feature.
    /// </summary>
    public class FeatureModel
    {
        public string FeatId { get; set; }
        public string FeatDescFunc { get; set; }
        public string FeatDescTecn { get; set; }
        public string FeatLongText { get; set; }
        public string FeatExtId { get; set; }
        public string FeatType { get; set; }
    }


    /// <summary>
    /// One feature-to-product link, identified only by this id pair.
    /// </summary>
    public class FeatureProductModel
    {
        public string FeatId { get; set; }
        public string ProdId { get; set; }

    }

}
