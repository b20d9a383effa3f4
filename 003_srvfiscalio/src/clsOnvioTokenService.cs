/*
 * Requests an Onvio token for this installation and returns it inside a clsReturn. It loads the
 * configuration record, builds the path "v1/onvio/token/{InstallId}/{ContactId}" and calls the
 * inherited funcApiGetAsync. A missing configuration, an empty InstallId or an empty ContactId
 * returns an empty result. API errors and a "NOTFOUND" number pass through unchanged. Otherwise
 * the HTTP body is read, deserialized into clsSrvOnvioModel and stored under "Object".
 */
using data.fiscal.io;
using NLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsOnvioTokenService : clsFiscalApi
    {
        #region Variaveis
        private const string consApiService = "v1/onvio";
        #endregion
        #region Funções Públicas
        public async Task<clsReturn> funcGetAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Configuration l_ConfigContext = await new clsDataConfig().funcGetItemByKeyAsync(String.Empty, true);
                if (l_ConfigContext == null)
                {
                    // These early exits return a result with no error and no "Object" value, so
                    // callers must test for the value and not only for HasError.
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(l_ConfigContext.InstallId))
                {
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(l_ConfigContext.ContactId))
                {
                    return varclsReturnFunc;
                 }
                string varService = consApiService + "/token/" + l_ConfigContext.InstallId + "/" + l_ConfigContext.ContactId;
                varclsReturnFunc = await funcApiGetAsync(varService);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                // A "NOTFOUND" number is returned as is, with no "Object" value added.
                if (varclsReturnFunc.funcHasNumber("NOTFOUND")) {
                    return varclsReturnFunc;
                }
                HttpResponseMessage response = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                string l_ResponceContent = await funcGetResponseContentAsync(response, true);
                // A body that is not valid JSON makes Newtonsoft throw, which the catch below
                // turns into a 9999 error message.
                clsSrvOnvioModel OnvioModel = Newtonsoft.Json.JsonConvert.DeserializeObject<clsSrvOnvioModel>(l_ResponceContent);
                varclsReturnFunc.AddValue(new clsValue("Object", OnvioModel));

            }
            catch (Exception ex)
            {
                // The exception is kept on the message, and the result is still returned rather
                // than rethrown.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, "")) ;
            } 
            
            return varclsReturnFunc;
        }
        #endregion
    }
}
