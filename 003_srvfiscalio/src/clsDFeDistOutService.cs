using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using data.fiscal.io;
using Newtonsoft.Json;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Outbound scan through the central API: the server scans the tax authority for the documents
    /// a branch issued; this client asks it to scan (funcScanDFeEmitAsync) and reads the keys it
    /// found page by page from an NSU point (funcGetListAsync).
    /// </summary>
    public class clsDFeDistOutService : clsFiscalApi
    {
        private const string consApiService = "v1/dfedistout";

        private Configuration _clsConfig;
        private clsDataConfig _clsDataConfig = new clsDataConfig();

        /// <summary>
        /// A null configuration is read from the database on first use.
        /// </summary>
        public clsDFeDistOutService(Configuration pclsConfig)
        {
            _clsConfig = pclsConfig;
        }

        private async Task<Configuration> funcGetConfigAsync()
        {
            if (_clsConfig == null)
                _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            return _clsConfig;
        }

        /// <summary>
        /// The keys found after pNsuPoint for a branch and document type, as
        /// List&lt;SrvScanOutDataModel&gt; under "ObjData". Without an installation, or when the
        /// server has nothing (NOTFOUND), no "ObjData" is returned.
        /// </summary>
        public async Task<clsReturn> funcGetListAsync(string pFilial, string pDocType, string pNsuPoint)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Configuration varclsConfig = await funcGetConfigAsync();
                if (clsFunction.IsEmpty(varclsConfig?.InstallId) || clsFunction.IsEmpty(varclsConfig?.ContactId))
                    return varclsReturnFunc;

                long varNsuPoint = clsFunction.funcConvStrToLong(pNsuPoint);
                string varUrlEndPoint = $"{consApiService}/list/{varclsConfig.InstallId}/{varclsConfig.ContactId}/{pFilial}/{pDocType}/{varNsuPoint}";
                varclsReturnFunc = await funcApiGetAsync(varUrlEndPoint);
                if (varclsReturnFunc.HasError || varclsReturnFunc.funcHasNumber("NOTFOUND"))
                    return varclsReturnFunc;

                var varHttpResponse = varclsReturnFunc.GetObject<System.Net.Http.HttpResponseMessage>("HttpResponse");
                List<SrvScanOutDataModel> varObjList = JsonConvert.DeserializeObject<List<SrvScanOutDataModel>>(await funcGetResponseContentAsync(varHttpResponse, true));
                varclsReturnFunc.AddValue(new clsValue("ObjData", varObjList ?? new List<SrvScanOutDataModel>()));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Asks the server to scan the tax authority for the documents the branch issued.
        /// </summary>
        public async Task<clsReturn> funcScanDFeEmitAsync(string pFilial, string pDocType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Configuration varclsConfig = await funcGetConfigAsync();
                if (clsFunction.IsEmpty(varclsConfig?.InstallId) || clsFunction.IsEmpty(varclsConfig?.ContactId))
                    return varclsReturnFunc;

                string varUrlEndPoint = $"{consApiService}/scan/{varclsConfig.InstallId}/{varclsConfig.ContactId}/{pFilial}/{pDocType}";
                varclsReturnFunc = await funcApiGetAsync(varUrlEndPoint);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Asks for the outbound scan of every branch and document type that has it switched on.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Configuration varclsConfig = await funcGetConfigAsync();
                if (clsFunction.IsEmpty(varclsConfig?.InstallId))
                    return varclsReturnFunc;

                foreach (FilialView varclsFilial in await new clsDataFilial().funcGetListAsync(false))
                {
                    if (clsSrvGeral.funcIsDummnyFilial(varclsFilial.CNPJ))
                        continue;
                    if (!clsFunction.IsEmpty(varclsFilial.GetNFeOutAndEvent))
                        varclsReturnFunc.AddRange((await funcScanDFeEmitAsync(varclsFilial.CNPJ, "NFe")).Messages);
                    if (!clsFunction.IsEmpty(varclsFilial.GetNFCeOutAndEvent))
                        varclsReturnFunc.AddRange((await funcScanDFeEmitAsync(varclsFilial.CNPJ, "NFCe")).Messages);
                    if (!clsFunction.IsEmpty(varclsFilial.GetCTeOutAndEvent))
                        varclsReturnFunc.AddRange((await funcScanDFeEmitAsync(varclsFilial.CNPJ, "CTe")).Messages);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }
            return varclsReturnFunc;
        }
    }

    /// <summary>
    /// One document the branch issued, as found by the server's outbound scan: key, NSU of the
    /// list, issue and authorisation date/time, protocol and type ("NotUsed" for a key that was
    /// voided/not used).
    /// </summary>
    public class SrvScanOutDataModel
    {
        public string ScDocKey { get; set; }
        public string ScNsuNum { get; set; }
        public string ScDtEmi { get; set; }
        public string ScHrEmi { get; set; }
        public string ScDtAut { get; set; }
        public string ScHrAut { get; set; }
        public string ScProtc { get; set; }
        public string ScDcType { get; set; }
    }
}
