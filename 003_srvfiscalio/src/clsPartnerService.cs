/*
 * Fetches partner details from the remote partner endpoint by the public key stored in the local
 * configuration and copies them back into that configuration. The service keeps one Configuration
 * in _clsConfig, given to the constructor or loaded on first use, and both funcSyncAsync and
 * funcSaveLocalDataAsync change and save that same object. funcSyncAsync chains the lookup and the
 * local save and stops quietly when there is no key or no partner. Failures come back as messages
 * in a clsReturn rather than as exceptions.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPartnerService : clsFiscalApi
    {
        private const string consApiService = "v1/partner";

        /// <summary>
        /// May be null from the constructor; each public method that needs it loads it through
        /// funcGetItemByKeyAsync first.
        /// </summary>
        private Configuration _clsConfig;

        private clsDataConfig _clsDataConfig = new clsDataConfig();

        public clsPartnerService(Configuration pclsConfig)
        {
            _clsConfig = pclsConfig;
        }

        /// <summary>
        /// Does nothing when the configuration has no PartnerCode; otherwise fetches the partner
        /// and saves it when one was returned.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturn = new clsReturn();

            try
            {
                if (_clsConfig == null) { _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true); }

                if (clsFunction.IsEmpty(_clsConfig.PartnerCode))
                {
                    return varclsReturn;
                }

                varclsReturn = await funcGetAsync(_clsConfig.PartnerCode);
                if (varclsReturn.HasError)
                {
                    return varclsReturn;
                }

                object varObject = varclsReturn.GetObject("Object");
                // No "Object" value means the key was empty or the partner was not found, so local
                // data stays as it was.
                if ((varObject == null))
                {
                    return varclsReturn;
                }
                PartnerModel varPartner = (PartnerModel)varObject;

                varclsReturn = await funcSaveLocalDataAsync(varPartner);
            }
            catch (Exception ex)
            {
                varclsReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturn;
        }

        /// <summary>
        /// GETs base/publickey/{key}; a null or empty key returns an empty result without a
        /// request, and a found partner is attached under "Object".
        /// </summary>
        public async Task<clsReturn> funcGetAsync(string pPubKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (string.IsNullOrEmpty(pPubKey))
                {
                    return varclsReturnFunc;
                }

                string varUrl = string.Concat(consApiService, "/publickey/", pPubKey);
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

                PartnerModel varPartner = JsonConvert.DeserializeObject<PartnerModel>(varResponseContent);
                varclsReturnFunc.AddValue(new clsValue("Object", varPartner));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// A null partner returns an empty result and writes nothing.
        /// </summary>
        public async Task<clsReturn> funcSaveLocalDataAsync(PartnerModel pObject)
        {
            clsReturn varclsReturn = new clsReturn();

            try
            {
                if (pObject == null)
                {
                    return varclsReturn;
                }

                if (_clsConfig == null) { _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true); }

                // The six partner fields are overwritten with the server's values, including
                // PartnerCode, and the email is first passed through funcFixEmail.
                _clsConfig.PartnerCode = pObject.ParPubKey;
                _clsConfig.PartnerName = pObject.ParName;
                _clsConfig.PartnerEmail = clsFunction.funcFixEmail(pObject.ParEmail);
                _clsConfig.PartnerPhone = pObject.ParPhone;
                _clsConfig.PartnerSite = pObject.ParSite;
                _clsConfig.PartnerSecKey = pObject.ParSecKey;
                await _clsDataConfig.funcUpdateAsync(_clsConfig);
            }
            catch (Exception ex)
            {
                varclsReturn.AddMessage(new clsMessage("E", "9999", ex.Message, ex));
            }

            return varclsReturn;
        }
    }

    /// <summary>
    /// Deserialization target for the partner endpoint; ParId and ParIdent are read but never
    /// copied into the configuration.
    /// </summary>
    public class PartnerModel
    {
        public string ParId { get; set; }
        public string ParIdent { get; set; }
        public string ParName { get; set; }
        public string ParEmail { get; set; }
        public string ParPhone { get; set; }
        public string ParSite { get; set; }
        public string ParPubKey { get; set; }
        public string ParSecKey { get; set; }
    }
}
