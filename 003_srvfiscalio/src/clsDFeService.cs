/*
 * Client for three routes of the fiscal API: a GET on v1/DFeDate, and POSTs of a DFeModel to
 * v1/DFePost or v1/DFeTest. Each method starts from the clsReturn produced by the base-class
 * request and returns early if that result has an error. Otherwise it stores the reply under
 * "Object": the raw text for the date route, and a deserialized DFeModel for the two POST routes.
 * The POST routes also turn a non-empty ErrorMessage in the reply into an error message on the
 * result.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsDFeService : clsFiscalApi
    {
        private const string consApiServicePost = "v1/DFePost";
        private const string consApiServiceTest = "v1/DFeTest";
        private const string consApiServiceDate = "v1/DFeDate";

        /// <summary>
        /// The reply is not deserialized; the string from funcGetResponseContentAsync is stored
        /// unchanged under "Object". A NOTFOUND result returns before that, so no "Object" value is
        /// added.
        /// </summary>
        public async Task<clsReturn> funcGetDateAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Define o serviços de persistencia
                string varService = consApiServiceDate;
                varclsReturnFunc = await funcApiGetAsync(varService);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
                {
                    return varclsReturnFunc;
                }

                var varResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                var varContentResponse = await funcGetResponseContentAsync(varResponse, true);
                varclsReturnFunc.AddValue(new clsValue("Object", varContentResponse));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Posts the model to v1/DFePost. A failed request returns at once. Otherwise the reply is
        /// parsed and stored even when it carries an ErrorMessage. In that case a message of type
        /// "E" with number "APIError" is also added, so the caller gets both the reply object and
        /// the error text.
        /// </summary>
        public async Task<clsReturn> funcPostAsync(DFeModel pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Define o serviços de persistencia
                string varService = consApiServicePost;
                varclsReturnFunc = await funcApiPostAsync(varService, pObject);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //Recuperar a resposta
                var varResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                //Tratar a resposta persistida
                var varContentResponse = await funcGetResponseContentAsync(varResponse, true);
                var varObjetoResponse = JsonConvert.DeserializeObject<DFeModel>(varContentResponse);
                varclsReturnFunc.AddValue(new clsValue("Object", varObjetoResponse));
                if (varObjetoResponse != null && !String.IsNullOrEmpty(varObjetoResponse.ErrorMessage))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "APIError", varObjetoResponse.ErrorMessage, null, ""));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Follows the same steps as funcPostAsync; the only difference is the v1/DFeTest route.
        /// </summary>
        public async Task<clsReturn> funcTestAsync(DFeModel pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                //Define o serviços de persistencia
                string varService = consApiServiceTest;
                varclsReturnFunc = await funcApiPostAsync(varService, pObject);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //Recuperar a resposta
                var varResponse = (System.Net.Http.HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

                //Tratar a resposta persistida
                var varContentResponse = await funcGetResponseContentAsync(varResponse, true);
                var varObjetoResponse = JsonConvert.DeserializeObject<DFeModel>(varContentResponse);
                varclsReturnFunc.AddValue(new clsValue("Object", varObjetoResponse));
                if (varObjetoResponse != null && !String.IsNullOrEmpty(varObjetoResponse.ErrorMessage))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "APIError", varObjetoResponse.ErrorMessage, null, ""));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }

    }
    /// <summary>
    /// Used both as the request body for DFePost and DFeTest and as the type their replies are
    /// deserialized into; of its fields, this code reads only ErrorMessage.
    /// </summary>
    public class DFeModel
    {
        public WebService clsWebService { get; set; }
        public string RequestAddress { set; get; }
        public string RequestContent { set; get; }
        public string ResponseContent { set; get; }

        public string ErrorMessage { set; get; }
    }
}
