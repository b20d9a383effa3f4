/*
 * Exchanges sync batches with the datasync routes of the remote API. SrvDataSyncHeaderModel
 * bundles a user list and an item list, and its constructor creates both empty. Each
 * SrvDataSyncItemModel carries a Content dictionary of arbitrary values. funcPostListAsync uploads
 * a header only when both lists hold entries. funcGetListAsync downloads a header for the
 * configured install and contact from a given pointer. funcPostCertAsync posts a
 * SrvCertificateModel. Failures come back as 9999 error messages inside the clsReturn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using Newtonsoft.Json;
using util.fiscal.io;
using plugin.fiscal.io;

namespace srv.fiscal.io
{
    public class SrvDataSyncHeaderModel
    {
        public List<SrvDataSyncUserModel> UserList { get; set; }
        public List<SrvDataSyncItemModel> ItemList { get; set; }

        /// <summary>
        /// The lists start empty, so a new header passes the null checks in funcPostListAsync but
        /// still fails its count checks until both lists get entries.
        /// </summary>
        public SrvDataSyncHeaderModel()
        {
            UserList = new List<SrvDataSyncUserModel>();
            ItemList = new List<SrvDataSyncItemModel>();
        }

    }

    public class SrvDataSyncItemModel
    {
        public string Action { get; set; }
        public string Object { get; set; }
        public string ObjKey { get; set; }

        public string Pointer { get; set; }

        /// <summary>
        /// Values are typed object, so after deserialization JSON primitives become strings,
        /// numbers or booleans, and nested objects or arrays become Json.NET token objects.
        /// </summary>
        public Dictionary<string, object> Content { get; set; }

        public SrvDataSyncItemModel()
        {
            Content = new Dictionary<string, object>();
        }
    }

    public class clsObjSyncService : clsFiscalApi
    {
        const string consApiService = "v1/datasync";

        public async Task<clsReturn> funcPostCertAsync(SrvCertificateModel pclsObject)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                string varUrlPath = "/v1/datasync/certificate";

                // The reply body is not read here; the clsReturn from funcApiPostAsync is returned
                // as it is.
                varclsReturnFunc = await funcApiPostAsync(varUrlPath, pclsObject);
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcPostListAsync(SrvDataSyncHeaderModel pclsObject)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // This false value covers the early returns below. Once funcApiPostAsync replaces
                // the return object, that object's own ActionDone applies until it is set true.
                varclsReturnFunc.ActionDone = false;

                // Nothing is sent unless both lists exist and hold entries. For example, items
                // with an empty UserList return at once, with no error and ActionDone false.
                if (pclsObject.UserList == null)
                { return varclsReturnFunc; }

                if (pclsObject.UserList.Count <= 0)
                { return varclsReturnFunc; }

                if (pclsObject.ItemList == null)
                { return varclsReturnFunc; }

                if (pclsObject.ItemList.Count <= 0)
                { return varclsReturnFunc; }

                string varUrlPath = "v1/datasync/list";

                varclsReturnFunc = await funcApiPostAsync(varUrlPath, pclsObject);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                var varResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varResult = await funcGetResponseContentAsync(varResponse, true);

                // Reached only when the body was read without an exception.
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcGetListAsync(string pPointer)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // An empty pointer becomes "0". Example: InstallId "A", ContactId "B" and no
                // pointer give "v1/datasync/list/A/B/0".
                if (clsFunction.IsEmpty(pPointer))
                { pPointer = "0"; }

                // Configuration is loaded on every call, not cached. A missing InstallId or
                // ContactId returns an empty result with no "ObjData".
                var varclsConfigData = new clsDataConfig();

                var varclsConfig = await varclsConfigData.funcGetItemByKeyAsync("", true);
                if (clsFunction.IsEmpty(varclsConfig.InstallId))
                { return varclsReturnFunc; }

                if (clsFunction.IsEmpty(varclsConfig.ContactId))
                { return varclsReturnFunc; }

                string varUrlPath = "v1/datasync/list/" + varclsConfig.InstallId + "/" + varclsConfig.ContactId + "/" + pPointer;

                varclsReturnFunc = await funcApiGetAsync(varUrlPath);
                if (varclsReturnFunc.HasError)
                { return varclsReturnFunc; }

                var varResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varResult = await funcGetResponseContentAsync(varResponse, true);

                // With DateParseHandling.None, date-like strings inside Content stay strings with
                // their original text instead of becoming DateTime values.
                JsonSerializerSettings varSettings = new JsonSerializerSettings
                {
                    DateParseHandling = DateParseHandling.None
                };

                var varResultObject = JsonConvert.DeserializeObject<SrvDataSyncHeaderModel>(varResult, varSettings);

                // Stored under "ObjData", not "Object" as the other services here use.
                varclsReturnFunc.AddValue(new clsValue("ObjData", varResultObject));
            }
            catch (Exception erro)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", erro.Message, erro, ""));
            }

            return varclsReturnFunc;
        }
    }
}
