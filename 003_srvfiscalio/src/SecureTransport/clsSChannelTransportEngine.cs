using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using srv.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io.SecureTransport
{
    /// <summary>
    /// Windows SChannel / .NET Framework transport.
    ///
    /// Behaviour:
    /// 1. For every outbound request, iterate the protocol list obtained
    ///    via <see cref="clsSrvGeral.funcGetWebProtListAsync"/>.
    /// 2. Try each protocol in the list in order. For each one:
    ///    assign <c>System.Net.ServicePointManager.SecurityProtocol</c>,
    ///    build an <see cref="HttpWebRequest"/> via
    ///    <see cref="clsSecureTransportFactory.funcBuildHttpWebRequestAsync"/>,
    ///    then send, read, and persist cookies from the response into
    ///    <see cref="clsSecureTransportRequest.CookieContainer"/>.
    /// 3. The first protocol that succeeds is persisted through
    ///    <see cref="clsSrvGeral.funcSetWebProtAsync"/> and is reported back
    ///    via the <c>EngineUsed</c> and <c>ProtocolUsed</c> clsReturn values
    ///    so callers can inspect it without parsing log messages.
    /// 4. <c>WebException</c> responses (non-2xx HTTP, network errors)
    ///    are translated to an error clsReturn that preserves the partial
    ///    response (status, headers, body bytes).
    ///    An unexpected exception that is not a TLS/SSL error terminates
    ///    the retry loop without further probes.
    ///
    /// Output shape:
    /// - On success: StatusCode, StatusDescription, Body, BodyBytes, Headers,
    ///   ResponseUri, CharacterSet, TransportAttempts.
    /// - On failure: aggregated messages from every protocol attempt; the
    ///   last attempt's response values (when available) are also surfaced.
    /// </summary>
    public sealed class clsSChannelTransportEngine : IClsSecureTransportEngine {
        /// <summary>
        /// See <see cref="IClsSecureTransportEngine.Engine"/>.
        /// </summary>
        public ESecureTransportEngine Engine {
            get {
                return ESecureTransportEngine.SChannel;
            }
        }

        /// <summary>
        /// See <see cref="IClsSecureTransportEngine.funcSendAsync"/>.
        /// </summary>
        public async System.Threading.Tasks.Task<util.fiscal.io.clsReturn> funcSendAsync(clsSecureTransportRequest pRequest) {
            clsReturn varclsAggregate = new clsReturn();
            List<string> varAttempts = new List<string>();

            if (pRequest == null || clsFunction.IsEmpty(pRequest.Url)) {
                varclsAggregate.AddError("Invalid request: URL is required.", null);
                varclsAggregate.AddValue(new clsValue("TransportAttempts", varAttempts));
                return varclsAggregate;
            }

            try {
                List<SecurityProtocolType> varProtocols = await clsSrvGeral.funcGetWebProtListAsync(pRequest.Url, true);
                // SystemDefault doubles as the "nothing succeeded" marker, so a protocol list
                // holding SystemDefault itself can succeed without being persisted or reported as
                // ProtocolUsed.
                SecurityProtocolType varSucceededWith = SecurityProtocolType.SystemDefault;
                clsReturn varclsLastError = null;
                bool varStopRetrying = false;

                foreach (SecurityProtocolType varclsProtoc in varProtocols) {
                    clsReturn varclsReturnThisAttempt;
                    string varThisError;
                    try {
                        // ServicePointManager.SecurityProtocol is process-wide, so setting it here
                        // also changes the protocol for any other request started meanwhile; it
                        // must be set before the request is built and sent for this attempt to use
                        // it.
                        System.Net.ServicePointManager.SecurityProtocol = varclsProtoc;
                        varclsReturnThisAttempt = await funcSendOnceAsync(pRequest, varclsProtoc);
                        if (varclsReturnThisAttempt.HasError) {
                            foreach (clsMessage varclsAttemptMessage in varclsReturnThisAttempt.Messages) {
                                if (varclsAttemptMessage != null && varclsAttemptMessage.TExpection != null
                                    && !clsFunction.funcIsTlsSslError(varclsAttemptMessage.TExpection)) {
                                    varStopRetrying = true;
                                }
                            }
                        }
                    } catch (Exception ex) {
                        varclsReturnThisAttempt = new clsReturn();
                        varclsReturnThisAttempt.AddError(ex.Message, ex);
                        // Only TLS/SSL failures are worth retrying with another protocol; any
                        // other exception is unlikely to change with a different protocol, so the
                        // loop ends after recording it.
                        if (!clsFunction.funcIsTlsSslError(ex)) {
                            varStopRetrying = true;
                        }
                    }

                    // Holds the latest attempt whether it failed or succeeded; after a success it
                    // is not read, because the success branch below takes precedence.
                    varclsLastError = varclsReturnThisAttempt;

                    if (!varclsReturnThisAttempt.HasError) {
                        varSucceededWith = varclsProtoc;
                        varAttempts.Add(string.Format("SChannel [{0}]: success.", varclsProtoc));
                        // On success the aggregate is replaced, so error messages gathered from
                        // earlier failed protocols are dropped and only the attempt log keeps
                        // them.
                        varclsAggregate = varclsReturnThisAttempt;
                        break;
                    }

                    varThisError = clsFunction.funcGetValue(varclsReturnThisAttempt.FirstErrorMessage(), "");
                    varAttempts.Add(string.Format("SChannel [{0}]: {1}", varclsProtoc, varThisError));

                    // Each failure message is copied with the protocol appended, so the aggregate
                    // keeps one error set per protocol tried, in the order tried.
                    foreach (clsMessage varclsMessage in varclsReturnThisAttempt.Messages) {
                        if (varclsMessage != null) {
                            varclsAggregate.AddMessage(new clsMessage(
                                clsFunction.funcGetValue(varclsMessage.Type, ""),
                                clsFunction.funcGetValue(varclsMessage.Number, ""),
                                string.Format("{0}. Protocolo : {1}",
                                    clsFunction.funcGetValue(varclsMessage.Message, ""),
                                    varclsProtoc),
                                varclsMessage.TExpection,
                                clsFunction.funcGetValue(varclsMessage.UserHelp, "")));
                        }
                    }

                    if (varStopRetrying) {
                        break;
                    }
                }

                // Persisting the winning protocol lets the next call for the same URL get it
                // through funcGetWebProtListAsync.
                if (varSucceededWith != SecurityProtocolType.SystemDefault) {
                    await clsSrvGeral.funcSetWebProtAsync(pRequest.Url, varSucceededWith);
                    varclsAggregate.AddValue(new clsValue("EngineUsed", "SChannel"));
                    // Stored as the enum's integer value, so callers compare numbers rather than
                    // enum names.
                    varclsAggregate.AddValue(new clsValue("ProtocolUsed", ((int) varSucceededWith).ToString()));
                } else if (varclsLastError != null) {
                    /* Surface any last attempt's body / status / headers so the
                       caller can classify a failure without re-parsing the
                       failure log. */
                    foreach (clsValue varclsValue in varclsLastError.Values) {
                        // Skips names already on the aggregate so a value added earlier is not
                        // duplicated or overwritten by the last attempt's copy.
                        if (varclsAggregate.GetObject(varclsValue.Name) == null) {
                            varclsAggregate.AddValue(varclsValue);
                        }
                    }
                }
            } catch (Exception ex) {
                // An exception while loading the protocol list or persisting the result lands
                // here; TransportAttempts is still added below with whatever attempts ran.
                varclsAggregate.AddException(ex);
            }

            // Added on every path, including the empty-URL return above, so callers can always
            // read the attempt log; with an empty protocol list it is an empty list and no error
            // is recorded.
            varclsAggregate.AddValue(new clsValue("TransportAttempts", varAttempts));
            return varclsAggregate;
        }

        /// <summary>
        /// Performs one attempt with the supplied protocol set on
        /// <c>ServicePointManager.SecurityProtocol</c>. Returns a populated
        /// <see cref="clsReturn"/> on success or with an aggregated error.
        /// </summary>
        private static async Task<clsReturn> funcSendOnceAsync(clsSecureTransportRequest pRequest, SecurityProtocolType pProtoc) {
            clsReturn varclsReturnFunc = new clsReturn();
            HttpWebResponse varHttpResponse = null;

            try {
                HttpWebRequest varRequest = await funcBuildRequestAsync(pRequest);

                // A null or empty body sends no request stream and leaves ContentLength unset.
                if (pRequest.Body != null && pRequest.Body.Length > 0) {
                    // ContentLength must be set before GetRequestStreamAsync; changing it after
                    // the stream is opened throws.
                    varRequest.ContentLength = pRequest.Body.Length;
                    using (Stream varRequestStream = await varRequest.GetRequestStreamAsync()) {
                        await varRequestStream.WriteAsync(pRequest.Body, 0, pRequest.Body.Length);
                        await varRequestStream.FlushAsync();
                    }
                }

                WebResponse varResponseRaw = await varRequest.GetResponseAsync();
                varHttpResponse = (HttpWebResponse) varResponseRaw;
                funcReadResponse(varHttpResponse, pRequest, varclsReturnFunc);
            } catch (WebException ex) {
                /* WebException still carries an HttpWebResponse for non-2xx
                   responses. Capture it so the caller can still inspect body
                   and status. */
                varHttpResponse = ex.Response as HttpWebResponse;
                // A null Response means no HTTP reply reached us, such as a handshake, DNS or
                // timeout failure, so only the WebException status is recorded.
                if (varHttpResponse != null) {
                    // The response is read before the error is added, so status, headers and body
                    // are present even though the attempt counts as failed.
                    funcReadResponse(varHttpResponse, pRequest, varclsReturnFunc);
                    int varStatusCode = (int) varHttpResponse.StatusCode;
                    varclsReturnFunc.AddError(
                        string.Format("HTTP {0} {1}.", varStatusCode, varHttpResponse.StatusDescription),
                        ex);
                } else {
                    varclsReturnFunc.AddError(
                        string.Format("WebException ({0}). Protocol: {1}.", ex.Status, pProtoc),
                        ex);
                }
            } catch (Exception ex) {
                varclsReturnFunc.AddError(string.Format("{0}. Protocol: {1}.", ex.Message, pProtoc), ex);
            } finally {
                if (varHttpResponse != null) {
                    // Close failures are ignored so they cannot replace the result or error
                    // already gathered.
                    try { varHttpResponse.Close(); } catch { }
                }
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Wraps the <see cref="clsSecureTransportFactory.funcBuildHttpWebRequestAsync"/>
        /// entry point.
        /// </summary>
        private static Task<HttpWebRequest> funcBuildRequestAsync(clsSecureTransportRequest pRequest) {
            return clsSecureTransportFactory.funcBuildHttpWebRequestAsync(pRequest);
        }

        /// <summary>
        /// Materialises the response into the shared <see cref="clsReturn"/>
        /// shape: status code, status description, header dictionary, response
        /// body bytes (always) and body string (when the body type is text-like).
        /// Also persists any cookies on the response back into the caller's
        /// <see cref="clsSecureTransportRequest.CookieContainer"/>.
        /// </summary>
        private static void funcReadResponse(HttpWebResponse pResponse, clsSecureTransportRequest pRequest, clsReturn pclsReturn) {
            // Header names are case-insensitive in HTTP, so lookups use an ordinal
            // case-insensitive dictionary; a repeated name keeps the value the collection returns
            // for that key.
            Dictionary<string, string> varHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string varHeaderName in pResponse.Headers.Keys) {
                varHeaders[varHeaderName] = pResponse.Headers[varHeaderName];
            }

            byte[] varBodyBytes;
            // GetResponseStream is called only once; the body is buffered fully so BodyBytes is
            // available even when text decoding is skipped or fails.
            using (Stream varResponseStream = pResponse.GetResponseStream()) {
                using (MemoryStream varMemory = new MemoryStream()) {
                    if (varResponseStream != null) {
                        varResponseStream.CopyTo(varMemory);
                    }
                    varBodyBytes = varMemory.ToArray();
                }
            }

            string varBody = string.Empty;
            // Body stays an empty string for content types that the policy does not treat as text;
            // BodyBytes is still filled.
            if (clsSecureTransportPolicy.funcShouldMaterialiseBodyText(pResponse.ContentType)) {
                try {
                    // Decodes as UTF-8 whatever the response CharacterSet says; invalid bytes
                    // become replacement characters rather than throwing.
                    varBody = Encoding.UTF8.GetString(varBodyBytes);
                } catch (Exception ex) {
                    varBody = string.Empty;
                    pclsReturn.AddMessage(new clsMessage("W", "9999",
                        "Could not decode SChannel response body as UTF-8: " + ex.Message, ex));
                }
            }

            pclsReturn.AddValue(new clsValue("StatusCode", (int) pResponse.StatusCode));
            pclsReturn.AddValue(new clsValue("StatusDescription", pResponse.StatusDescription));
            pclsReturn.AddValue(new clsValue("Body", varBody));
            pclsReturn.AddValue(new clsValue("BodyBytes", varBodyBytes));
            pclsReturn.AddValue(new clsValue("Headers", varHeaders));

            try {
                // Reading ResponseUri and CharacterSet can throw on a closed or odd response, so
                // each failure becomes a warning instead of losing the values already added.
                pclsReturn.AddValue(new clsValue("ResponseUri", pResponse.ResponseUri == null ? string.Empty : pResponse.ResponseUri.ToString()));
            } catch (Exception ex) {
                pclsReturn.AddMessage(new clsMessage("W", "9999", "Could not read SChannel ResponseUri: " + ex.Message, ex));
            }

            try {
                pclsReturn.AddValue(new clsValue("CharacterSet", clsFunction.funcGetValue(pResponse.CharacterSet, "")));
            } catch (Exception ex) {
                pclsReturn.AddMessage(new clsMessage("W", "9999", "Could not read SChannel CharacterSet: " + ex.Message, ex));
            }

            if (pRequest.CookieContainer != null && pResponse.Cookies != null) {
                foreach (Cookie varCookie in pResponse.Cookies) {
                    try {
                        // A cookie the container rejects becomes a warning; the remaining cookies
                        // are still added.
                        pRequest.CookieContainer.Add(varCookie);
                    } catch (Exception ex) {
                        pclsReturn.AddMessage(new clsMessage("W", "9999",
                            "Could not persist cookie '" + varCookie?.Name + "': " + ex.Message, ex));
                    }
                }
            }
        }
    }
}
