using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Base of the clients of the product's own cloud API. Routes are relative ("v1/...") and are
    /// joined to the base address stored in the parameter FiscalApi-Url; with no base address
    /// every call returns an error and nothing is sent.
    /// A success returns the response as the value "HttpResponse"; 404 returns the message
    /// NOTFOUND (type "S", no response value); any other status or a failed connection returns
    /// an error.
    /// </summary>
    public abstract class clsFiscalApi
    {
        /// <summary>Parameter holding the base address of the API (e.g. "http://127.0.0.1:5000/").</summary>
        public const string consApiUrlParam = "FiscalApi-Url";

        private static readonly HttpClient _HttpClient = new HttpClient();

        protected Task<clsReturn> funcApiGetAsync(string pRoute)
        {
            return funcApiSendAsync(HttpMethod.Get, pRoute, null);
        }

        /// <summary>pObject is sent as JSON, or as it is when it is already HttpContent.</summary>
        protected Task<clsReturn> funcApiPostAsync(string pRoute, object pObject)
        {
            return funcApiSendAsync(HttpMethod.Post, pRoute, pObject);
        }

        protected Task<clsReturn> funcApiPutAsync(string pRoute, object pObject)
        {
            return funcApiSendAsync(HttpMethod.Put, pRoute, pObject);
        }

        protected Task<clsReturn> funcApiDeleteAsync(string pRoute)
        {
            return funcApiSendAsync(HttpMethod.Delete, pRoute, null);
        }

        private async Task<clsReturn> funcApiSendAsync(HttpMethod pMethod, string pRoute, object pObject)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            string varUrl = pRoute;

            try
            {
                string varBaseUrl = await new clsDataParameter().funcGetAsync(consApiUrlParam, true);
                if (clsFunction.IsEmpty(varBaseUrl))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", $"FiscalApi : endereço da API não informado (parâmetro {consApiUrlParam}) : {pMethod} {pRoute}"));
                    return varclsReturnFunc;
                }
                varUrl = varBaseUrl.TrimEnd('/') + "/" + pRoute.TrimStart('/');

                HttpRequestMessage varRequest = new HttpRequestMessage(pMethod, varUrl);
                if (pObject is HttpContent)
                { varRequest.Content = (HttpContent)pObject; }
                else if (pObject != null)
                { varRequest.Content = new StringContent(JsonConvert.SerializeObject(pObject), Encoding.UTF8, "application/json"); }

                HttpResponseMessage varHttpResponse = await _HttpClient.SendAsync(varRequest);
                string varStatusCode = varHttpResponse.StatusCode.ToString().ToUpper();

                if (varStatusCode.Equals("NOTFOUND"))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, $"FiscalApi : {pMethod} {varUrl} : {varHttpResponse.ReasonPhrase}"));
                    varHttpResponse.Dispose();
                    return varclsReturnFunc;
                }
                if (!varHttpResponse.IsSuccessStatusCode)
                {
                    string varContent = await funcGetResponseContentAsync(varHttpResponse, true);
                    varclsReturnFunc.AddMessage(new clsMessage("E", varStatusCode, $"FiscalApi : {pMethod} {varUrl} : {(int)varHttpResponse.StatusCode} {varHttpResponse.ReasonPhrase}{Environment.NewLine}{varContent}"));
                    return varclsReturnFunc;
                }

                varclsReturnFunc.AddValue(new clsValue("HttpResponse", varHttpResponse));
            }
            catch (Exception ex)
            {
                string varMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", $"FiscalApi : {pMethod} {varUrl} : {varMessage}", ex));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The body of the response as text ("" for no response); pDispose releases the response.
        /// </summary>
        protected async Task<string> funcGetResponseContentAsync(HttpResponseMessage pHttpResponse, bool pDispose = false)
        {
            string varContent = string.Empty;

            try
            {
                if (pHttpResponse?.Content != null)
                { varContent = await pHttpResponse.Content.ReadAsStringAsync(); }
            }
            finally
            {
                if (pDispose) { pHttpResponse?.Dispose(); }
            }

            return varContent;
        }
    }
}
