/*
 * Fetches batches of fiscal documents for a sales channel from the Mercado Livre invoices API and
 * returns the body as raw bytes inside a clsReturn. funcGetDocListAsync builds the period URL and
 * hands it to funcApiGetAsync. funcApiGetAsync walks the TLS protocols from clsSrvGeral, sends the
 * GET through a cached HttpClient keyed by URL and channel ID, and makes up to five passes. Tokens
 * come from funcGetClientAsync, which asks clsAuthTokenService and writes any changed token or
 * user id back onto the channel and its stored record, so the Channel passed in can be changed by
 * the call. Results travel as messages plus "Request" and "Response" values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Configuration;
using util.fiscal.io;

using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsMercLivreService
    {
        #region Atributos
        /// <summary>
        /// Persists the channel when a token refresh returns a different token or user id.
        /// </summary>
        private clsDataChannel _clsDataChannel = new clsDataChannel();
        /// <summary>
        /// Decrypts the channel's user id and access token, which the channel holds encrypted.
        /// </summary>
        private clsSecurity _clsSecurity = new clsSecurity();
        #endregion
        #region Doc.In - DF-e Listing

        /// <summary>
        /// Returns the clsReturn of funcApiGetAsync, with the file body as a byte[] under
        /// "Response". An exception while building the URL is recorded in the returned object, not
        /// thrown. The dates are inserted into the query exactly as given.
        /// </summary>
        public async System.Threading.Tasks.Task<clsReturn> funcGetDocListAsync(Channel pclsChannel, string pBeginDate, string pEndOfDate)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The user id is held encrypted, so it is decrypted before it goes into the path.
                var varUserId = _clsSecurity.funcDecryptSymetric(pclsChannel.MLivreUserId);
                var varUrlEndPoint = "https://api.mercadolibre.com/users/";
                varUrlEndPoint = varUrlEndPoint + varUserId + "/invoices/sites/MLB/batch_request/";
                varUrlEndPoint = varUrlEndPoint + "period/stream?start=" + pBeginDate + "&end=" + pEndOfDate;
                varUrlEndPoint += "&file_types=xml&simple_folder=true";

                // Each of sale, return, full and others defaults to all unless the channel's
                // custom query already names it, and the custom query is then appended verbatim.
                // Example: MLivreUrlQuery "sale=false" skips &sale=all, so the URL ends
                // &return=all&full=all&others=all&sale=false.
                if (!clsFunction.Contains(pclsChannel.MLivreUrlQuery, "sale="))
                {
                    varUrlEndPoint += "&sale=all";
                }
                if (!clsFunction.Contains(pclsChannel.MLivreUrlQuery, "return="))
                {
                    varUrlEndPoint += "&return=all";
                }
                if (!clsFunction.Contains(pclsChannel.MLivreUrlQuery, "full="))
                {
                    varUrlEndPoint += "&full=all";
                }
                if (!clsFunction.Contains(pclsChannel.MLivreUrlQuery, "others="))
                {
                    varUrlEndPoint += "&others=all";
                }
                if (!clsFunction.IsEmpty(pclsChannel.MLivreUrlQuery))
                {
                    varUrlEndPoint = varUrlEndPoint + "&" + pclsChannel.MLivreUrlQuery;
                }
                // The caller type is added only when the custom query doesn't set caller=. It is
                // buyer when only DocIn is filled and seller when only DocOut is. With both or
                // neither filled, no caller parameter is sent.
                if (!clsFunction.Contains(pclsChannel.MLivreUrlQuery, "caller="))
                {
                    if (!clsFunction.IsEmpty(pclsChannel.DocIn) && clsFunction.IsEmpty(pclsChannel.DocOut))
                    {
                        varUrlEndPoint += "&caller.type=buyer";
                    }
                    else if (!clsFunction.IsEmpty(pclsChannel.DocOut) && clsFunction.IsEmpty(pclsChannel.DocIn))
                    {
                        varUrlEndPoint += "&caller.type=seller";
                    }
                }
                // true asks funcApiGetAsync for the body as bytes rather than text.
                varclsReturnFunc = await this.funcApiGetAsync(pclsChannel, varUrlEndPoint, true);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Gets the current client user id and access token for the channel, forcing a new token
        /// when pGetNewToken is true. On success the returned clsReturn carries the
        /// AuthTokenResponseModel under "Object", which funcApiGetAsync reads back.
        /// </summary>
        private async Task<clsReturn> funcGetClientAsync(Channel pclsChannel, bool pGetNewToken)
        {
            var varclsReturnFunc = new clsReturn();
            try
            {
                var clsAuthTokenService = new clsAuthTokenService();
                //--> Obtendo o client_id e access_token
                varclsReturnFunc = await clsAuthTokenService.funcGetAsync(pclsChannel.ID, pGetNewToken);
                // Errors from the token service are passed back unchanged.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                var varclsAuthResponse = varclsReturnFunc.GetObject<AuthTokenResponseModel>("Object");
                if (varclsAuthResponse == null)
                {
                    varclsReturnFunc.AddError("Mercado Livre : Conexão não retornada via Api.fiscal.io");
                    return varclsReturnFunc;
                }
                // The channel is written only when the token or user id differs. pclsChannel is
                // changed in place, which is how later attempts in funcApiGetAsync pick up the new
                // token from the channel.
                if (!clsFunction.IsEqual(pclsChannel.MLivreToken, varclsAuthResponse.TokenAccess) ||
                    !clsFunction.IsEqual(pclsChannel.MLivreUserId, varclsAuthResponse.ClientUserId))
                {
                    pclsChannel.MLivreUserId = varclsAuthResponse.ClientUserId;
                    pclsChannel.MLivreToken = varclsAuthResponse.TokenAccess;
                    await _clsDataChannel.funcUpdateAsync(pclsChannel);
                }
                // An empty user id or token turns the result into an error, and funcApiGetAsync
                // returns that error at once.
                if (clsFunction.IsEmpty(varclsAuthResponse.ClientUserId) ||
                    clsFunction.IsEmpty(varclsAuthResponse.TokenAccess))
                {
                    varclsReturnFunc.AddError("Mercado Livre : Autenticacão não realizada e/ou pendente.");
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Sends a GET to pUrlEndPoint and returns status messages plus "Request" and "Response"
        /// values. The body is a byte[] when pRetBytes is true and a string otherwise. Up to five
        /// passes are made, and each pass tries the protocols in order until one gets a response.
        /// </summary>
        private async Task<clsReturn> funcApiGetAsync(Channel pclsChannel, string pUrlEndPoint, bool pRetBytes)
        {
            var varclsReturnFunc = new clsReturn();
            var varClsTrace = new clsTraceService();
            try
            {
                // varCounter counts passes from 1 to 5. Once varGetNewToken is set it stays true,
                // so every later attempt asks for a new token and rebuilds the client.
                int varCounter = 1;
                var varGetNewToken = false;
                var varAccessToken = pclsChannel.MLivreToken;
                // Key into the shared client cache, giving one HttpClient per endpoint URL and
                // channel ID. A refreshed token needs this entry removed so that a client with the
                // new Bearer header is built.
                var varClientIdent = pUrlEndPoint + "-" + pclsChannel.ID;

                var varProtocList = await clsSrvGeral.funcGetWebProtListAsync(pUrlEndPoint, true);

                while (varCounter <= 5)
                {
                    try
                    {
                        var varDocRequest = string.Empty;
                        var varHttpResponse = new HttpResponseMessage(); ;

                        foreach (var varclsProtoc in varProtocList)
                        {
                            try
                            {
                                // A new token is fetched when a refresh was requested or no token
                                // is known yet. The cached client is then dropped, so it is
                                // rebuilt with the new Bearer header.
                                if (varGetNewToken || clsFunction.IsEmpty(varAccessToken))
                                {
                                    var varReturnToken = await funcGetClientAsync(pclsChannel, varGetNewToken);
                                    if (varReturnToken.HasError)
                                    {
                                        return varReturnToken;
                                    }
                                    var varclsAuthResponse = varReturnToken.GetObject<AuthTokenResponseModel>("Object");
                                    varAccessToken = varclsAuthResponse.TokenAccess;
                                    clsHttpClientManager.Remove(varClientIdent);
                                }
                                else
                                {
                                    // Reads the channel again, because funcGetClientAsync may have
                                    // replaced the token on it.
                                    varAccessToken = pclsChannel.MLivreToken;
                                }
                                // A cached client keeps the Authorization header it was built
                                // with; the settings below apply only when a new client is made.
                                var varHttpClient = clsHttpClientManager.Get(varClientIdent);
                                if (varHttpClient == null)
                                {
                                    var varDecryptToken = _clsSecurity.funcDecryptSymetric(varAccessToken);

                                    var varHandler = new HttpClientHandler() { Proxy = await clsProxyService.funcGetWebProxyAsync() };
                                    varHttpClient = clsHttpClientManager.Get(varClientIdent, varHandler);
                                    varHttpClient.Timeout = await clsSrvGeral.funcGetWebTimeOutAsync();
                                    varHttpClient.DefaultRequestHeaders.Accept.Clear();
                                    varHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                                    varHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", varDecryptToken);

                                    // ServicePointManager.SecurityProtocol is a static setting, so
                                    // this choice applies to the whole process, not only to this
                                    // client.
                                    System.Net.ServicePointManager.SecurityProtocol = varclsProtoc;
                                }
                                varHttpResponse = await varHttpClient.GetAsync(pUrlEndPoint);
                                // Clears the errors left by earlier protocols so the HasError
                                // check below sees this success. The working protocol is then
                                // stored for this URL.
                                varclsReturnFunc.Clear();
                                await clsSrvGeral.funcSetWebProtAsync(pUrlEndPoint, varclsProtoc);
                            }
                            catch (Exception ex)
                            {
                                // A TLS/SSL failure is recorded against this protocol, and any
                                // other exception is recorded as well. In both cases the client is
                                // discarded and the next protocol builds a fresh one.
                                if (clsFunction.funcIsTlsSslError(ex))
                                {
                                    varclsReturnFunc.AddError(string.Format("Error on funcApiGetAsync to use protocol {0}.", varclsProtoc), ex);
                                }
                                else
                                {
                                    varclsReturnFunc.AddException(ex);
                                }
                                util.fiscal.io.clsHttpClientManager.Remove(varClientIdent);
                            }
                            if (!varclsReturnFunc.HasError)
                            {
                                break;
                            }
                        }
                        // An error here means every protocol in the list failed during this pass,
                        // and it is returned without another pass.
                        if (varclsReturnFunc.HasError)
                        {
                            return varclsReturnFunc;
                        }
                        // Reads and disposes the response; a failed read gives null content.
                        var varContent = await funcGetResponseContentAsync(varHttpResponse, pRetBytes, true);
                        varclsReturnFunc.AddValue("Request", varDocRequest);

                        var varStatusCode = varHttpResponse.StatusCode.ToString().ToUpper();
                        var varStatusDescription = System.Web.HttpWorkerRequest.GetStatusDescription(Convert.ToInt32(varHttpResponse.StatusCode));

                        // A 404 is reported as an S message with no Response value, so callers
                        // have to check for the value as well as HasError.
                        if (clsFunction.IsEqual(varStatusCode, "NOTFOUND"))
                        {
                            varClsTrace.funcTrace(NLog.LogLevel.Info, pclsChannel, "Integração via Mercado Livre", "-> Status Code: " + varStatusCode + " Message: " + varHttpResponse.ReasonPhrase, "funcApiGetAsync");
                            varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varStatusDescription, null, ""));
                            return varclsReturnFunc;
                        }
                        // On 401 the loop goes around again with a token refresh; the fifth 401
                        // is returned below as the service's refusal.
                        if (clsFunction.IsEqual(varStatusCode, "UNAUTHORIZED") && varCounter < 5)
                        {
                            varClsTrace.funcTrace(NLog.LogLevel.Info, pclsChannel, "Integração via Mercado Livre", "-> Status Code: " + varStatusCode + " Message: " + varHttpResponse.ReasonPhrase, "funcApiGetAsync");
                            varCounter += 1;
                            varGetNewToken = true;
                            continue;
                        }
                        // Other failures return two E messages. One holds the status and its
                        // description, with the body appended only in string mode; the other is a
                        // 9999 entry naming the URL.
                        if (!varHttpResponse.IsSuccessStatusCode)
                        {
                            if (!pRetBytes)
                            {
                                varStatusDescription = varStatusDescription + Environment.NewLine + varContent;
                            }
                            varClsTrace.funcTrace(NLog.LogLevel.Info, pclsChannel, "Integração via Mercado Livre", "-> Status Code: " + varStatusCode + " Message: " + varHttpResponse.ReasonPhrase + " ", "funcApiGetAsync");
                            varclsReturnFunc.AddMessage(new clsMessage("E", varStatusCode, varStatusDescription, null, ""));

                            var varclsMessage = new clsMessage("E", "9999", $"Status Code: " + varStatusCode + " - Metodo funcApiGetAsync -> " + pUrlEndPoint, null, "");
                            varclsReturnFunc.AddMessage(varclsMessage);
                            return varclsReturnFunc;
                        }
                        // Success returns an S message and the body under "Response".
                        varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varStatusDescription, null, ""));
                        if (pRetBytes)
                        {
                            varclsReturnFunc.AddValue("Response", varContent);
                        }
                        else
                        {
                            varclsReturnFunc.AddValue("Response", (string)varContent);
                        }
                        varCounter += 1;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // The first exception retries without a refresh. Exceptions on passes 2 to
                        // 4 retry with a new token. The fifth is recorded and the loop stops.
                        if (varCounter <= 1)
                        {
                            varCounter += 1;
                            varGetNewToken = false;
                        }
                        else if (varCounter < 5)
                        {
                            varCounter += 1;
                            varGetNewToken = true;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(ex);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Reads the body as a byte[] or a string, according to pRetBytes, and disposes the
        /// response when pDispose is true. A null response or a failed read gives null.
        /// </summary>
        private async Task<object> funcGetResponseContentAsync(HttpResponseMessage pHttpResponse, bool pRetBytes, bool pDispose)
        {
            object varContent = null;
            try
            {
                if (pHttpResponse == null)
                {
                    return null;
                }
                if (pRetBytes)
                {
                    varContent = await pHttpResponse.Content.ReadAsByteArrayAsync();
                }
                else
                {
                    varContent = await pHttpResponse.Content.ReadAsStringAsync();
                }
            }
            catch
            {
                varContent = null;
            }
            if (pDispose)
            {
                pHttpResponse?.Dispose();
                pHttpResponse = null;
            }
            return varContent;
        }
        #endregion
        #region Funcões Privadas
        /// <summary>
        /// Deserializes JSON to T with Newtonsoft and returns default(T) for malformed input
        /// instead of throwing.
        /// </summary>
        private T funcGetObject<T>(string pObjJson)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(pObjJson);
            }
            catch (Exception)
            {
                return default(T);
            }
        }
        #endregion
    }
}
