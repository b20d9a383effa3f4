/*
 * Fetches document listings and single document XML from a remote REST service for a channel,
 * using the channel's bearer token. The listing and item methods only build URLs; funcApiGetAsync
 * does the request. It reuses an HttpClient from clsHttpClientManager keyed by URL and channel ID,
 * tries each security protocol from clsSrvGeral in turn, and makes up to five attempts. It asks
 * funcGetClientAsync for a new token after a 401 and after later exceptions. funcGetClientAsync
 * gets the token record through clsAuthTokenService and saves a changed token to the channel
 * through clsDataChannel. Results come back in a clsReturn as messages plus a "Response" string or
 * byte array.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsBlingService
    {
        /// <summary>
        /// Saves the channel when funcGetClientAsync sees a token that differs from the one the
        /// channel holds.
        /// </summary>
        private data.fiscal.io.clsDataChannel _clsDataChannel = new data.fiscal.io.clsDataChannel();
        private clsSecurity _clsSecurity = new clsSecurity();
        /// <summary>
        /// Page size sent as limite on every listing request.
        /// </summary>
        private const long _constRegPerPage = 50;

        //--------------------------------------------------------------------------------------------
        public async Task<clsReturn> funcGetDocListAsync(data.fiscal.io.Channel pclsChannel, string pDFeType, string pBeginDate, string pEndOfDate, long pPageStart)
        {
            // Builds a paged, date-filtered listing URL and fetches the body as text. For page 2
            // the query starts ?pagina=2&limite=50. The dates are then appended exactly as given,
            // without encoding, so they must already be URL-safe and in the form the service
            // expects.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varUrlEndPoint = funcGetDFeListUrl(pDFeType);
                varUrlEndPoint = varUrlEndPoint + string.Format("?pagina={0}&limite={1}", pPageStart, _constRegPerPage);
                varUrlEndPoint = varUrlEndPoint + "&dataEmissaoInicial=" + pBeginDate + "&dataEmissaoFinal=" + pEndOfDate;

                // ^ binds tighter than &&, so the tipo filter is added only for NFeInOut and only
                // when exactly one of DocIn and DocOut is set. DocIn alone gives tipo=0 and DocOut
                // alone gives tipo=1; both or neither leave the filter off.
                if (!clsFunction.IsEmpty(pclsChannel.DocIn) ^ !clsFunction.IsEmpty(pclsChannel.DocOut) && clsFunction.IsEqual(pDFeType, "NFeInOut"))
                {
                    if (!clsFunction.IsEmpty(pclsChannel.DocIn))
                    {
                        varUrlEndPoint = varUrlEndPoint + "&tipo=0"; // Entrada
                    }
                    else if (!clsFunction.IsEmpty(pclsChannel.DocOut))
                    {
                        varUrlEndPoint = varUrlEndPoint + "&tipo=1"; // Saída
                    }
                }

                // false makes the "Response" value a string rather than a byte array.
                varclsReturnFunc = await funcApiGetAsync(pclsChannel, varUrlEndPoint, false);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        private string funcGetDFeListUrl(string pDFeType)
        {
            // Maps the document type to a resource segment, so NFCeInOut ends the URL in nfce. An
            // unrecognized type returns the base v3 URL with no segment.
            string varReturn = "https://api.bling.com.br/Api/v3/";

            if (clsFunction.IsEqual(pDFeType, "NFeInOut"))
                varReturn += "nfe";
            else if (clsFunction.IsEqual(pDFeType, "NFCeInOut"))
                varReturn += "nfce";
            else if (clsFunction.IsEqual(pDFeType, "NFSeInOut"))
                varReturn += "nfse";

            return varReturn;
        }
        //--------------------------------------------------------------------------------------------
        private string funcGetDFeItemUrl(string pDFeType, string pDFeKey)
        {
            // Builds the XML report URL with the access key as a query value. pDFeKey is appended
            // without encoding, and an unrecognized type leaves the file name as just .xml.php.
            string varFileType = string.Empty;
            if (clsFunction.IsEqual(pDFeType, "NFeInOut"))
                varFileType = "nfe";
            else if (clsFunction.IsEqual(pDFeType, "NFCeInOut"))
                varFileType = "nfce";
            else if (clsFunction.IsEqual(pDFeType, "NFSeInOut"))
                varFileType = "nfse";

            return "https://www.bling.com.br/relatorios/" + varFileType + ".xml.php?chaveAcesso=" + pDFeKey;
        }
        //--------------------------------------------------------------------------------------------
        public async Task<clsReturn> funcGetDoItemAsync(data.fiscal.io.Channel pclsChannel, string pDFeType, string pDFeKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varUrlEndPoint = funcGetDFeItemUrl(pDFeType, pDFeKey);
                // true returns the body as a byte array, keeping the XML bytes exactly as
                // received.
                varclsReturnFunc = await funcApiGetAsync(pclsChannel, varUrlEndPoint, true);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        private async Task<clsReturn> funcGetClientAsync(data.fiscal.io.Channel pclsChannel, bool pGetNewToken)
        {
            // Gets the token record, using the channel ID as the auth guid. With pGetNewToken
            // true, the newtoken call bypasses the buffer. The record stays under "Object", where
            // funcApiGetAsync reads TokenAccess.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsAuthTokenService varclsApi = new clsAuthTokenService();

                varclsReturnFunc = await varclsApi.funcGetAsync(pclsChannel.ID, pGetNewToken);
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                AuthTokenResponseModel varclsAuthResponse = varclsReturnFunc.GetObject<AuthTokenResponseModel>("Object");
                if (varclsAuthResponse == null)
                {
                    varclsReturnFunc.AddError("Bling : Conexão não retornada via Api.docsync.example");
                    return varclsReturnFunc;
                }

                // The channel is updated and saved before the emptiness check below. Whatever
                // TokenAccess the service returned therefore becomes the channel's token, even an
                // empty one.
                if (!clsFunction.IsEqual(pclsChannel.BlingToken, varclsAuthResponse.TokenAccess))
                {
                    pclsChannel.BlingToken = varclsAuthResponse.TokenAccess;
                    await _clsDataChannel.funcUpdateAsync(pclsChannel);
                }

                // An error added here makes funcApiGetAsync return this result at once, before any
                // HTTP request.
                if (clsFunction.IsEmpty(varclsAuthResponse.ClientUserId) || clsFunction.IsEmpty(varclsAuthResponse.TokenAccess))
                    varclsReturnFunc.AddError("Bling : Autenticacão não realizada e/ou pendente.");
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        private async Task<clsReturn> funcApiGetAsync(data.fiscal.io.Channel pclsChannel, string pUrlEndPoint, bool pRetBytes)
        {
            // Makes up to five attempts. Each attempt tries the protocols in order until one
            // completes the GET without an exception. varIdentClient ties the cached client to the
            // URL and the channel together, so each pair keeps its own client and Authorization
            // header.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varCounter = 1;
                bool varGetNewToken = false;
                // Starts from the channel's stored token. A new token is fetched only when this is
                // empty or when a retry sets varGetNewToken.
                string varAccessToken = pclsChannel.BlingToken;
                string varIdentClient = pUrlEndPoint + "-" + pclsChannel.ID;
                var varProtocList = await clsSrvGeral.funcGetWebProtListAsync(pUrlEndPoint);

                // varCounter numbers the attempts from 1. Each continue begins a new attempt with
                // a fresh pass over the protocols, and a handled response breaks out.
                while (varCounter <= 5)
                {
                    try
                    {
                        #region "Construcão da chamada"

                        string varDocRequest = string.Empty;
                        // A placeholder that the GET result replaces once a protocol succeeds.
                        HttpResponseMessage varHttpResponse = new HttpResponseMessage();

                        foreach (var varclsProtoc in varProtocList)
                        {
                            #region "Proto"
                            try
                            {
                                #region "Obter token"
                                // After a new token is fetched, the cached client is removed so
                                // the block below builds one with the new Authorization header. A
                                // reused client keeps the header it was built with.
                                if (varGetNewToken || clsFunction.IsEmpty(varAccessToken))
                                {
                                    var varclsReturn2 = await funcGetClientAsync(pclsChannel, varGetNewToken);
                                    if (varclsReturn2.HasError) return varclsReturn2;

                                    AuthTokenResponseModel varclsAuthResponse = varclsReturn2.GetObject<AuthTokenResponseModel>("Object");
                                    varAccessToken = varclsAuthResponse.TokenAccess;
                                    clsHttpClientManager.Remove(varIdentClient);
                                }
                                else
                                {
                                    // funcGetClientAsync may have updated the channel on an
                                    // earlier pass, so the token is read from the channel again.
                                    varAccessToken = pclsChannel.BlingToken;
                                }
                                #endregion
                                #region "Buscar Cliente"

                                var varHttpClient = clsHttpClientManager.Get(varIdentClient);
                                if (varHttpClient == null)
                                {
                                    // The token is decrypted only when a client is built, because
                                    // an existing client already carries its header.
                                    string varDecryptToken = _clsSecurity.funcDecryptSymetric(varAccessToken, false);

                                    var varHandler = new HttpClientHandler()
                                    {
                                        Proxy = await clsProxyService.funcGetWebProxyAsync()
                                    };

                                    varHttpClient = clsHttpClientManager.Get(varIdentClient, varHandler);
                                    varHttpClient.Timeout = await clsSrvGeral.funcGetWebTimeOutAsync();
                                    varHttpClient.DefaultRequestHeaders.Accept.Clear();
                                    varHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                                    varHttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", varDecryptToken);

                                    // The protocol is set process-wide through
                                    // ServicePointManager, and only when a new client is created.
                                    System.Net.ServicePointManager.SecurityProtocol = varclsProtoc;
                                }
                                #endregion

                                #region "Metodos"
                                varHttpResponse = await varHttpClient.GetAsync(pUrlEndPoint);

                                // Clearing drops the errors left by protocols that failed earlier
                                // in this pass, so the success check below passes. The protocol
                                // that worked is then passed with the URL to funcSetWebProtAsync.
                                varclsReturnFunc.Clear();
                                await clsSrvGeral.funcSetWebProtAsync(pUrlEndPoint, varclsProtoc);
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                // A TLS or SSL failure is reported with the protocol that failed.
                                // Any failure removes the cached client, so the next protocol
                                // builds a new one and sets its own SecurityProtocol.
                                if (clsFunction.funcIsTlsSslError(ex))
                                    varclsReturnFunc.AddError(string.Format("Error on funcApiGetAsync to use protocol {0}.", varclsProtoc), ex);
                                else
                                    varclsReturnFunc.AddException(ex);

                                clsHttpClientManager.Remove(varIdentClient);
                            }
                            
                            if (!varclsReturnFunc.HasError)
                                break;
                            #endregion
                        }

                        // When every protocol failed, the collected errors are returned without
                        // another attempt of the outer loop.
                        if (varclsReturnFunc.HasError) return varclsReturnFunc;

                        // The body is read and the response disposed here; after this only its
                        // status code is used.
                        var varResponseContent = await funcGetResponseContentAsync(varHttpResponse, pRetBytes, true);

                        #endregion

                        #region "Tratar Retorno"
                        varclsReturnFunc.AddValue("Request", varDocRequest);

                        // The status is compared by its enum name in upper case, so
                        // HttpStatusCode.NotFound becomes NOTFOUND. The reason is the standard
                        // description for the number, such as "Not Found" for 404.
                        string varStatusCode = varHttpResponse.StatusCode.ToString().ToUpper();
                        string varReson = System.Web.HttpWorkerRequest.GetStatusDescription(Convert.ToInt32(varHttpResponse.StatusCode));

                        // A 404 returns with an S-type message and no "Response" value, instead of
                        // the E-type messages used below.
                        if (clsFunction.IsEqual(varStatusCode, "NOTFOUND"))
                        {
                            varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varReson));
                            return varclsReturnFunc;
                        }

                        #region "Repetir pedido ate 5 vezes se dada unathorized"
                        // A 401 asks for a new token and repeats; the fifth 401 is returned below
                        // as the service's refusal.
                        if (clsFunction.IsEqual(varStatusCode, "UNAUTHORIZED") && varCounter < 5)
                        {
                            varCounter = varCounter + 1;
                            varGetNewToken = true;
                            continue;
                        }
                        #endregion

                        // Any other non-success status, including a fifth 401, returns the status
                        // message plus a 9999 message naming the URL. A text body is appended to
                        // the reason; a byte body is not.
                        if (!varHttpResponse.IsSuccessStatusCode)
                        {
                            if (!pRetBytes)
                                varReson = varReson + Environment.NewLine + varResponseContent;

                            varclsReturnFunc.AddMessage(new clsMessage("E", varStatusCode, varReson));

                            clsMessage varclsMessage = new clsMessage("E", "9999", "Metodo funcApiGetAsync -> " + pUrlEndPoint);
                            varclsReturnFunc.AddMessage(varclsMessage);
                            return varclsReturnFunc;
                        }

                        varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varReson));

                        // "Response" is the byte array when bytes were asked for and the string
                        // otherwise. A body that failed to read arrives as null.
                        if (pRetBytes)
                            varclsReturnFunc.AddValue("Response", varResponseContent);
                        else
                            varclsReturnFunc.AddValue("Response", (string)varResponseContent);
                        #endregion

                        varCounter = varCounter + 1;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // After the first exception the next attempt keeps the current token; an
                        // exception on attempts 2 to 4 forces a new token.
                        if (varCounter <= 1)
                        {
                            varCounter = varCounter + 1;   // Pular conexão via buffer
                            varGetNewToken = false;
                            continue;
                        }
                        else if (varCounter < 5)
                        {
                            varCounter = varCounter + 1;
                            varGetNewToken = true;
                            continue;
                        }

                        // This is reached on the fifth attempt, after which the loop stops.
                        varclsReturnFunc.AddException(ex);
                        break;
                    }
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------------
        private async Task<object> funcGetResponseContentAsync(HttpResponseMessage pHttpResponse, bool pRetBytes, bool pDispose)
        {
            // Reads the body as bytes or as a string; a null response or a failed read yields null
            // instead of an exception. With pDispose true the response is disposed after the read,
            // so the caller must not read its content again.
            object varReturn = null;

            try
            {
                if (pHttpResponse == null) return null;

                if (pRetBytes)
                    varReturn = await pHttpResponse.Content.ReadAsByteArrayAsync();
                else
                    varReturn = await pHttpResponse.Content.ReadAsStringAsync();
            }
            catch
            {
                varReturn = null;
            }

            if (pDispose)
            {
                pHttpResponse?.Dispose();
                pHttpResponse = null;
            }

            return varReturn;
        }
    }
}
