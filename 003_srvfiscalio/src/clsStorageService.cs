/*
 * Fetches the cloud backup storage settings for this installation from v1/storage and decrypts
 * their credential fields. funcSyncAsync runs a chain of checks on the stored configuration and
 * the database provider, and calls funcGetAsync only when all of them pass. The resulting
 * StorageModel is the type clsAbsAwsService takes to build its S3 client.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsStorageService : clsFiscalApi
    {
        private const string consApiService = "v1/storage";
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Each failed check returns an empty result with no message and no "Object". The
                // checks fail on a missing config or install id, an empty BackupActive, a
                // destination other than "CLOUD", or a database that is not local.
                clsDataConfig varclsDataConfig = new clsDataConfig();
                Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);
                if(varclsConfig == null)
                {
                    return varclsReturnFunc;
                }
                if(clsFunction.IsEmpty(varclsConfig.InstallId))
                {
                    return varclsReturnFunc;
                }
                if(clsFunction.IsEmpty(varclsConfig.BackupActive))
                {
                    return varclsReturnFunc;
                }
                if(clsFunction.IsEqual(varclsConfig.BackupDestin, "CLOUD") == false)
                {
                    return varclsReturnFunc;
                }

                var varclsDbaFactory = new clsDbaFactory();
                intDatabase varIDataProvider = await varclsDbaFactory.funcGetClassAsync();
                if(varIDataProvider.funcIsLocalDba() == false)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcGetAsync(varclsConfig.InstallId);
                if(varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                // A not-found reply carries no "Object", so an empty StorageModel is added
                // instead, and a sync that passes every check returns an "Object" either way.
                StorageModel varclsStorageModel = (StorageModel)varclsReturnFunc.GetObject("Object");
                if(varclsStorageModel == null)
                {
                    varclsStorageModel = new StorageModel();
                }
                varclsReturnFunc.AddValue("Object", varclsStorageModel);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Public, so it can be called without the checks in funcSyncAsync. The key, secret and
        /// bucket are decrypted before being returned, while InsId and InsAwsServiceUrl are left as
        /// received.
        /// </summary>
        public async Task<clsReturn> funcGetAsync(string pInstallId)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varApiRoute = $"{consApiService}/install03/{pInstallId}";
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
                // A body that deserializes to null makes the decrypt lines throw, which ends as an
                // E/9999 message.
                StorageModel varStorageModel = JsonConvert.DeserializeObject<StorageModel>(await funcGetResponseContentAsync(varHttpResponse, true));

                clsSecurity varclsSecurity = new clsSecurity();
                varStorageModel.InsAwsAccKey = varclsSecurity.funcDecryptSymetric(varStorageModel.InsAwsAccKey, false);
                varStorageModel.InsAwsAccPwd = varclsSecurity.funcDecryptSymetric(varStorageModel.InsAwsAccPwd, false);
                varStorageModel.InsAwsBucket = varclsSecurity.funcDecryptSymetric(varStorageModel.InsAwsBucket, false);

                varclsReturnFunc.AddValue(new clsValue("Object", varStorageModel));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }
            return varclsReturnFunc;
        }
        private StorageModel funcGetObject(clsReturn pclsReturn)
        {
            object varObject = pclsReturn.GetObject("Object");
            if (varObject != null)
            {
                return (StorageModel)varObject;
            }
            return new StorageModel();
        }
    }
    /// <summary>
    /// Settings for one installation's S3 storage; after funcGetAsync the key, secret and bucket
    /// hold decrypted text.
    /// </summary>
    public class StorageModel
    {
        public string InsId { get; set; }
        public string InsAwsAccKey { get; set; }
        public string InsAwsAccPwd { get; set; }
        public string InsAwsBucket { get; set; }
        public string InsAwsServiceUrl { get; set; }
    }
}
