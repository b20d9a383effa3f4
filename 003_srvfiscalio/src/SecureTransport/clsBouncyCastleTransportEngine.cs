using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Tls;
using util.fiscal.io;
using HashAlgorithm = Org.BouncyCastle.Crypto.Tls.HashAlgorithm;
using CertificateRequest = Org.BouncyCastle.Crypto.Tls.CertificateRequest;

namespace srv.fiscal.io.SecureTransport
{
    /// <summary>
    /// mTLS engine built on BouncyCastle's managed TLS implementation.
    ///
    /// The client offers TLS 1.2 and accepts servers down to TLS 1.0, so endpoints
    /// that still run older protocol versions can be reached. The client certificate
    /// signature is produced by the Windows key behind the .NET certificate.
    ///
    /// The proxy is taken from the request or from clsProxyService.funcGetWebProxyAsync().
    /// It is reached through an HTTP CONNECT tunnel laid on top of a plain TcpClient;
    /// once the tunnel is up BouncyCastle's TlsClientProtocol owns the rest of the
    /// conversation (handshake + request + response).
    /// </summary>
    public sealed class clsBouncyCastleTransportEngine : IClsSecureTransportEngine
    {
        /// <summary>Diagnostic / telemetry name for this implementation.</summary>
        public ESecureTransportEngine Engine { get { return ESecureTransportEngine.BouncyCastle; } }

        /// <summary>Sends one HTTPS request through BouncyCastle's managed TLS stack.</summary>
        public Task<clsReturn> funcSendAsync(clsSecureTransportRequest pRequest)
        {
            // All work below uses blocking sockets and BouncyCastle's synchronous protocol, so it
            // runs on a thread-pool worker. Failures come back as errors in the result, not as a
            // faulted task.
            return Task.Run(() => funcSendCore(pRequest));
        }

        private static clsReturn funcSendCore(clsSecureTransportRequest pRequest)
        {
            clsReturn pclsReturn = new clsReturn();
            // This early return carries neither TransportLog nor TransportAttempts.
            if (pRequest == null || clsFunction.IsEmpty(pRequest.Url))
            {
                pclsReturn.AddError("Invalid request: URL is required.", null);
                return pclsReturn;
            }

            StringBuilder plogBuilder = new StringBuilder();
            try
            {
                Uri pUri = new Uri(pRequest.Url);
                string pHost = pUri.Host;
                int pPort = pUri.Port > 0 ? pUri.Port : 443;
                string pPathAndQuery = clsFunction.IsEmpty(pUri.PathAndQuery) ? "/" : pUri.PathAndQuery;

                // A null or non-positive timeout becomes 100000 ms (100 s). A value beyond
                // int.MaxValue milliseconds (about 24.8 days) does not fit the cast.
                int pTimeoutMs = pRequest.Timeout != null && pRequest.Timeout.Value > TimeSpan.Zero
                    ? (int)pRequest.Timeout.Value.TotalMilliseconds
                    : 100000;

                /* --- Resolve proxy (if any) --- */
                clsResolvedProxy pProxy = funcResolveProxy(pRequest, pUri, plogBuilder);

                // Disposing the TcpClient closes the socket on every path, including the early
                // return and exceptions.
                using (TcpClient pTcp = new TcpClient())
                {
                    // These are set before Connect, so they bound each blocking read and write of
                    // the CONNECT exchange, the handshake and the response. They do not bound
                    // Connect itself, nor the total request time.
                    pTcp.ReceiveTimeout = pTimeoutMs;
                    pTcp.SendTimeout = pTimeoutMs;

                    if (pProxy != null)
                    {
                        plogBuilder.AppendLine(string.Format(
                            "BouncyCastle: connecting via proxy {0}:{1}.",
                            pProxy.ProxyUri.Host, pProxy.ProxyUri.Port));
                        // This connects to the proxy only; the TLS endpoint is reached through the
                        // CONNECT tunnel on the same socket.
                        pTcp.Connect(pProxy.ProxyUri.Host, pProxy.ProxyUri.Port);

                        clsReturn pclsTunnel = funcEstablishHttpConnectTunnel(pTcp, pHost, pPort, pProxy, pRequest, plogBuilder);
                        // This returns at once from inside the try. The result then carries
                        // TransportLog but neither EngineUsed nor TransportAttempts, and no TLS
                        // handshake is started.
                        if (pclsTunnel.HasError)
                        {
                            pclsReturn.AddRange(pclsTunnel.Messages);
                            pclsReturn.AddValue(new clsValue("TransportLog", plogBuilder.ToString()));
                            return pclsReturn;
                        }
                    }
                    else
                    {
                        plogBuilder.AppendLine(string.Format(
                            "BouncyCastle: connecting TCP {0}:{1} (no proxy).",
                            pHost, pPort));
                        pTcp.Connect(pHost, pPort);
                    }

                    // SNI and the certificate host check both use the URL's host, never the proxy
                    // host, even when tunnelling.
                    clsBouncyCastleTlsClient pTlsClient = new clsBouncyCastleTlsClient(
                        pRequest.Certificate,
                        pHost,
                        plogBuilder);

                    TlsClientProtocol pProtocol = new TlsClientProtocol(
                        pTcp.GetStream(),
                        new Org.BouncyCastle.Security.SecureRandom());

                    // Runs the whole handshake synchronously. Alerts raised by
                    // NotifyServerCertificate surface as TlsFatalAlert and land in the outer
                    // catch.
                    pProtocol.Connect(pTlsClient);

                    plogBuilder.AppendLine(string.Format(
                        "TLS handshake complete. Negotiated: {0}.", pTlsClient.GetServerVersionString()));

                    /* --- Send the HTTP/1.1 request through the TLS record layer --- */
                    Stream pStream = pProtocol.Stream;

                    byte[] pHttpRequest = funcBuildHttpRequest(pRequest, pUri, pPathAndQuery);
                    pStream.Write(pHttpRequest, 0, pHttpRequest.Length);
                    pStream.Flush();

                    plogBuilder.AppendLine(string.Format("Sent {0} bytes.", pHttpRequest.Length));

                    /* --- Read the entire response --- */
                    byte[] pRaw;
                    // The body length is not taken from Content-Length; everything up to
                    // connection close is buffered in memory and then parsed.
                    using (MemoryStream pMs = new MemoryStream())
                    {
                        byte[] pBuf = new byte[8192];
                        while (true)
                        {
                            int pRead;
                            try
                            {
                                // The loop ends on a close_notify alert, an EndOfStreamException
                                // or a zero-byte read. Any other exception, including a receive
                                // timeout, goes to the outer catch and the bytes read so far are
                                // discarded.
                                pRead = pStream.Read(pBuf, 0, pBuf.Length);
                            }
                            catch (TlsFatalAlert pAlert) when (pAlert.AlertDescription == AlertDescription.close_notify)
                            {
                                /* Server closed the connection cleanly. */
                                break;
                            }
                            catch (EndOfStreamException)
                            {
                                /* Tolerate TCP shutdown without close_notify (Connection: close). */
                                break;
                            }
                            if (pRead <= 0) break;
                            pMs.Write(pBuf, 0, pRead);
                        }
                        pRaw = pMs.ToArray();
                    }

                    plogBuilder.AppendLine(string.Format("Received {0} bytes.", pRaw.Length));

                    funcParseHttpResponse(pRaw, pRequest, pclsReturn);

                    // The response is already parsed, so a failure while closing, for example when
                    // the peer has already torn down, is ignored.
                    try { pProtocol.Close(); } catch { }
                }

                pclsReturn.AddValue(new clsValue("EngineUsed", "BouncyCastle"));
                pclsReturn.AddValue(new clsValue("TransportLog", plogBuilder.ToString()));
            }
            catch (Exception pException)
            {
                plogBuilder.AppendLine(string.Format("EXCEPTION: {0}", pException));
                pclsReturn.AddError("BouncyCastle transport failure: " + pException.Message, pException);
                pclsReturn.AddValue(new clsValue("TransportLog", plogBuilder.ToString()));
            }

            // The attempt label is fixed text; the negotiated version is written only to
            // TransportLog.
            List<string> pAttempts = new List<string>();
            if (pclsReturn.HasError)
                pAttempts.Add("BouncyCastle [TLSv1.2]: " + clsFunction.funcGetValue(pclsReturn.FirstErrorMessage(), ""));
            else
                pAttempts.Add("BouncyCastle [TLSv1.2]: success.");
            pclsReturn.AddValue(new clsValue("TransportAttempts", (object)pAttempts));

            return pclsReturn;
        }

        /// <summary>One-off proxy resolution snapshot used while connecting.</summary>
        private sealed class clsResolvedProxy
        {
            public Uri ProxyUri { get; set; }
            public NetworkCredential Credentials { get; set; }
        }

        /// <summary>
        /// Builds the proxy/destination pair the engine should use for the upstream
        /// request. Returns null when the destination should be reached directly.
        /// </summary>
        /// <param name="pRequest">Caller's request.</param>
        /// <param name="pUri">Destination URI.</param>
        /// <param name="pLog">Diagnostic transport log builder.</param>
        /// <returns>Resolved proxy or null for a direct connection.</returns>
        private static clsResolvedProxy funcResolveProxy(clsSecureTransportRequest pRequest, Uri pUri, StringBuilder pLog)
        {
            IWebProxy pProxy = pRequest.Proxy;
            try
            {
                // The request's own proxy takes precedence. The service is called and blocked on
                // only when none is given, and this runs on the Task.Run worker thread.
                if (pProxy == null)
                    pProxy = clsProxyService.funcGetWebProxyAsync().GetAwaiter().GetResult();
            }
            catch (Exception pException)
            {
                pLog.AppendLine("Proxy resolution failed (falling back to direct connection): " + pException.Message);
                pProxy = null;
            }
            if (pProxy == null)
                return null;

            try
            {
                // If IsBypassed throws, the proxy is still used. If GetProxy throws, the
                // connection goes direct.
                if (pProxy.IsBypassed(pUri))
                {
                    pLog.AppendLine("Proxy is configured but the destination is in the bypass list.");
                    return null;
                }
            }
            catch (Exception pException)
            {
                pLog.AppendLine("IWebProxy.IsBypassed threw " + pException.GetType().Name +
                                ": " + pException.Message + ". Assuming proxy is required.");
            }

            Uri pProxyUri;
            try
            {
                pProxyUri = pProxy.GetProxy(pUri);
            }
            catch (Exception pException)
            {
                pLog.AppendLine("IWebProxy.GetProxy threw " + pException.GetType().Name +
                                ": " + pException.Message + ". Connecting directly.");
                return null;
            }
            if (pProxyUri == null)
                return null;
            // IWebProxy.GetProxy returns the destination URI itself when no proxy applies, so an
            // identical URI means a direct connection.
            if (string.Equals(pProxyUri.AbsoluteUri, pUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
                return null;
            if (string.Equals(pProxyUri.Host, pUri.Host, StringComparison.OrdinalIgnoreCase) &&
                pProxyUri.Port == pUri.Port)
                return null;

            NetworkCredential pCredentials = null;
            try
            {
                // Credentials are requested for the "Basic" scheme because the CONNECT request
                // below can only send Basic authorization. A null result means no
                // Proxy-Authorization header is sent.
                if (pProxy.Credentials != null)
                    pCredentials = pProxy.Credentials.GetCredential(pProxyUri, "Basic");
            }
            catch (Exception pException)
            {
                pLog.AppendLine("IWebProxy.Credentials.GetCredential threw " + pException.GetType().Name +
                                ": " + pException.Message + ". Continuing without proxy credentials.");
            }

            return new clsResolvedProxy { ProxyUri = pProxyUri, Credentials = pCredentials };
        }

        /// <summary>
        /// Drives an HTTP CONNECT tunnel through the supplied proxy. Any non-2xx
        /// status is reported as a failure so the caller does not start a TLS handshake
        /// against a half-built tunnel.
        /// </summary>
        /// <param name="pTcp">TCP client already connected to the proxy.</param>
        /// <param name="pTargetHost">Hostname of the upstream TLS endpoint.</param>
        /// <param name="pTargetPort">Port of the upstream TLS endpoint.</param>
        /// <param name="pProxy">Resolved proxy metadata.</param>
        /// <param name="pRequest">Original request (for the User-Agent).</param>
        /// <param name="pLog">Diagnostic transport log builder.</param>
        /// <returns>Result describing whether the tunnel was established.</returns>
        private static clsReturn funcEstablishHttpConnectTunnel(
            TcpClient pTcp,
            string pTargetHost,
            int pTargetPort,
            clsResolvedProxy pProxy,
            clsSecureTransportRequest pRequest,
            StringBuilder pLog)
        {
            clsReturn pclsReturn = new clsReturn();
            NetworkStream pStream = pTcp.GetStream();

            StringBuilder pHeaders = new StringBuilder();
            // For IPv6, Uri.Host keeps its brackets, so the authority form becomes, for example,
            // "[::1]:443".
            pHeaders.Append("CONNECT ").Append(pTargetHost).Append(':').Append(pTargetPort).Append(" HTTP/1.1\r\n");
            pHeaders.Append("Host: ").Append(pTargetHost).Append(':').Append(pTargetPort).Append("\r\n");
            pHeaders.Append("User-Agent: ").Append(clsFunction.IsEmpty(pRequest.UserAgent) ? "Fiscal.io/SecureTransport (BouncyCastle)" : pRequest.UserAgent).Append("\r\n");
            if (pProxy.Credentials != null && !clsFunction.IsEmpty(pProxy.Credentials.UserName))
            {
                string pUserName = pProxy.Credentials.UserName;
                if (!clsFunction.IsEmpty(pProxy.Credentials.Domain))
                    pUserName = pProxy.Credentials.Domain + "\\" + pUserName;
                string pRawCredentials = pUserName + ":" + clsFunction.funcGetValue(pProxy.Credentials.Password, "");
                // Encoding.ASCII turns any non-ASCII character in the user name or password into
                // '?' before Base64.
                string pBasic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(pRawCredentials));
                pHeaders.Append("Proxy-Authorization: Basic ").Append(pBasic).Append("\r\n");
            }
            pHeaders.Append("Proxy-Connection: keep-alive\r\n\r\n");

            byte[] pBytes = System.Text.Encoding.ASCII.GetBytes(pHeaders.ToString());
            pStream.Write(pBytes, 0, pBytes.Length);
            pStream.Flush();

            /* Read the proxy's response header up to the blank line that ends it. */
            StringBuilder pStatusBuffer = new StringBuilder();
            byte[] pOne = new byte[1];
            int pEolCount = 0;
            // Reads one byte at a time so nothing past the proxy's header is consumed. Any byte
            // taken here would be missing from the stream that the TLS handshake reads next.
            // pEolCount counts line feeds, ignores carriage returns and is reset by any other
            // byte. So "200 OK\r\n\r\n" stops on the second LF, and a bare "\n\n" does too.
            while (pEolCount < 2)
            {
                int pRead;
                // A read error or EOF ends the loop early. The partial text then fails the regex
                // below and is reported as a rejected tunnel.
                try { pRead = pStream.Read(pOne, 0, 1); }
                catch { pRead = -1; }
                if (pRead <= 0) break;
                pStatusBuffer.Append((char)pOne[0]);
                if (pOne[0] == (byte)'\n') pEolCount++;
                else if (pOne[0] != (byte)'\r') pEolCount = 0;
            }

            string pStatusText = pStatusBuffer.ToString();
            string pStatusLine = pStatusText.Split('\n')[0].Trim();
            pLog.AppendLine("Proxy CONNECT response: " + pStatusLine);

            // The pattern is anchored at the start and needs whitespace after the three digits.
            // "HTTP/1.1 200 Connection established" passes, while "HTTP/1.1 407 Proxy
            // Authentication Required" and an empty buffer fail.
            if (!Regex.IsMatch(pStatusText, "^HTTP/[0-9.]+\\s+2[0-9]{2}\\s"))
            {
                pclsReturn.AddError(string.Format(
                    "HTTP CONNECT tunnel rejected by proxy {0}:{1}. Response: {2}",
                    pProxy.ProxyUri.Host, pProxy.ProxyUri.Port, pStatusLine),
                    null);
            }
            return pclsReturn;
        }

        /// <summary>Serialises one HTTP/1.1 request envelope (request line + headers + body).</summary>
        /// <param name="pRequest">Caller's request.</param>
        /// <param name="pUri">Absolute URI being hit.</param>
        /// <param name="pPathAndQuery">Pre-computed path-and-query string.</param>
        /// <returns>ASCII bytes for the wire.</returns>
        private static byte[] funcBuildHttpRequest(clsSecureTransportRequest pRequest, Uri pUri, string pPathAndQuery)
        {
            string pMethod = clsFunction.IsEmpty(pRequest.Method) ? "GET" : pRequest.Method.ToUpper();

            StringBuilder pHead = new StringBuilder();
            pHead.Append(pMethod).Append(' ').Append(pPathAndQuery).Append(" HTTP/1.1\r\n");
            pHead.Append("Host: ").Append(pUri.Host);
            if (!pUri.IsDefaultPort)
                pHead.Append(':').Append(pUri.Port);
            pHead.Append("\r\n");
            pHead.Append("User-Agent: ").Append(clsFunction.IsEmpty(pRequest.UserAgent) ? "Fiscal.io/SecureTransport (BouncyCastle)" : pRequest.UserAgent).Append("\r\n");
            pHead.Append("Accept: ").Append(clsFunction.IsEmpty(pRequest.Accept) ? "*/*" : pRequest.Accept).Append("\r\n");

            if (pRequest.CookieContainer != null)
            {
                string pCookieHeader = pRequest.CookieContainer.GetCookieHeader(pUri);
                if (!clsFunction.IsEmpty(pCookieHeader))
                    pHead.Append("Cookie: ").Append(pCookieHeader).Append("\r\n");
            }

            HashSet<string> pInjectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (pRequest.Headers != null)
            {
                foreach (KeyValuePair<string, string> pKvp in pRequest.Headers)
                {
                    // Host, Cookie and Content-Length from the caller are dropped because they are
                    // built here. Cookies come only from CookieContainer.
                    if (clsFunction.IsEmpty(pKvp.Key)) continue;
                    if (clsFunction.IsEqual(pKvp.Key, "Host", true)) continue;
                    if (clsFunction.IsEqual(pKvp.Key, "Cookie", true)) continue;
                    if (clsFunction.IsEqual(pKvp.Key, "Content-Length", true)) continue;
                    pHead.Append(pKvp.Key).Append(": ").Append(pKvp.Value).Append("\r\n");
                    // Records the header names the caller supplied so that the Content-Type and
                    // Connection defaults below are not added a second time.
                    pInjectedKeys.Add(pKvp.Key);
                }
            }

            // Content-Type and Content-Length are written only for a non-empty body, so an
            // empty-body POST carries neither.
            if (pRequest.Body != null && pRequest.Body.Length > 0)
            {
                if (!pInjectedKeys.Contains("Content-Type") && !clsFunction.IsEmpty(pRequest.ContentType))
                    pHead.Append("Content-Type: ").Append(pRequest.ContentType).Append("\r\n");
                pHead.Append("Content-Length: ").Append(pRequest.Body.Length).Append("\r\n");
            }

            // Reading the response to end of stream relies on the server closing the connection. A
            // caller-supplied Connection header replaces this default. With keep-alive, the read
            // loop ends only when the server closes or a receive times out.
            if (!pInjectedKeys.Contains("Connection"))
                pHead.Append("Connection: close\r\n");
            pHead.Append("\r\n");

            // Encoding.ASCII turns non-ASCII characters in header values into '?'. The body is
            // appended as raw bytes and is not affected.
            byte[] pHeadBytes = System.Text.Encoding.ASCII.GetBytes(pHead.ToString());
            if (pRequest.Body == null || pRequest.Body.Length == 0)
                return pHeadBytes;

            byte[] pFull = new byte[pHeadBytes.Length + pRequest.Body.Length];
            Buffer.BlockCopy(pHeadBytes, 0, pFull, 0, pHeadBytes.Length);
            Buffer.BlockCopy(pRequest.Body, 0, pFull, pHeadBytes.Length, pRequest.Body.Length);
            return pFull;
        }

        /// <summary>
        /// Splits the raw HTTP/1.1 response into headers and body, decodes
        /// chunked Transfer-Encoding when present, and populates the standard
        /// transport DTO so the caller does not need to know which engine ran.
        /// </summary>
        /// <param name="pRawResponse">Raw bytes received from the TLS layer.</param>
        /// <param name="pRequest">Caller's request (used to capture Set-Cookie under request context).</param>
        /// <param name="pclsReturn">Accumulating result.</param>
        private static void funcParseHttpResponse(byte[] pRawResponse, clsSecureTransportRequest pRequest, clsReturn pclsReturn)
        {
            // An empty response adds only an error, with no StatusCode, Body or Headers values.
            if (pRawResponse == null || pRawResponse.Length == 0)
            {
                pclsReturn.AddError("Empty response body received from server.", null);
                return;
            }

            /* Locate the \r\n\r\n (or \n\n) terminator that ends the header block. */
            int pHeaderEnd = funcFindHeaderEnd(pRawResponse);
            // Without a separator the raw bytes are returned as BodyBytes alongside the error, and
            // no StatusCode value is added.
            if (pHeaderEnd < 0)
            {
                pclsReturn.AddError("Could not parse HTTP response: missing header / body separator.", null);
                pclsReturn.AddValue(new clsValue("BodyBytes", pRawResponse));
                return;
            }

            string pHeaderBlock = System.Text.Encoding.ASCII.GetString(pRawResponse, 0, pHeaderEnd);
            int pBodyStart = funcOffsetAfterSeparator(pRawResponse, pHeaderEnd);
            int pBodyLength = pRawResponse.Length - pBodyStart;
            byte[] pBodyRaw = new byte[pBodyLength];
            if (pBodyLength > 0)
                Buffer.BlockCopy(pRawResponse, pBodyStart, pBodyRaw, 0, pBodyLength);

            Dictionary<string, string> pHeaders = funcParseHeaderBlock(pHeaderBlock);
            string pTransferEncoding;
            if (pHeaders.TryGetValue("Transfer-Encoding", out pTransferEncoding) &&
                clsFunction.Contains(pTransferEncoding.ToLowerInvariant(), "chunked"))
            {
                pBodyRaw = funcDecodeChunked(pBodyRaw);
            }

            Encoding pEncoding = funcResolveEncoding(funcExtractCharset(pHeaders));
            string pBodyText = string.Empty;

            string pContentType;
            pHeaders.TryGetValue("Content-Type", out pContentType);

            // Body stays empty unless the policy allows text for this Content-Type. BodyBytes is
            // always filled.
            if (clsSecureTransportPolicy.funcShouldMaterialiseBodyText(pContentType))
            {
                try { pBodyText = pEncoding.GetString(pBodyRaw); }
                catch { pBodyText = System.Text.Encoding.UTF8.GetString(pBodyRaw); }
            }

            int pStatusCode = funcExtractStatusCode(pHeaderBlock);
            string pStatusDescription = funcExtractStatusDescription(pHeaderBlock);

            pclsReturn.AddValue(new clsValue("StatusCode", pStatusCode));
            pclsReturn.AddValue(new clsValue("StatusDescription", pStatusDescription));
            pclsReturn.AddValue(new clsValue("Body", pBodyText));
            pclsReturn.AddValue(new clsValue("BodyBytes", pBodyRaw));
            pclsReturn.AddValue(new clsValue("Headers", pHeaders));
            pclsReturn.AddValue(new clsValue("HeadersBlock", pHeaderBlock));
            // Redirects are not followed, so the response URI is always the request URL and a 3xx
            // is returned as is.
            pclsReturn.AddValue(new clsValue("ResponseUri", clsFunction.funcGetValue(pRequest.Url, "")));

            string pCharset;
            // Unlike funcExtractCharset, this keeps everything after "charset=". For example,
            // "text/html; charset=\"utf-8\"; x=1" yields "\"utf-8\"; x=1" here, while decoding
            // uses utf-8.
            if (pHeaders.TryGetValue("Content-Type", out pCharset) && !clsFunction.IsEmpty(pCharset))
            {
                int pIndex = pCharset.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                pclsReturn.AddValue(new clsValue(
                    "CharacterSet",
                    pIndex >= 0 ? pCharset.Substring(pIndex + "charset=".Length).Trim() : string.Empty));
            }

            if (pRequest.CookieContainer != null)
                funcPersistCookies(pHeaders, pRequest);

            // A 3xx counts as success. An unparseable status line gives 0 and is reported as an
            // error.
            if (pStatusCode < 200 || pStatusCode >= 400)
            {
                pclsReturn.AddError(string.Format("HTTP {0} {1}.", pStatusCode, pStatusDescription), null);
            }
        }

        /// <summary>Locates the offset where the HTTP header terminator starts.</summary>
        /// <param name="pData">Raw response bytes.</param>
        /// <returns>Index of the first byte of the header terminator, or -1 when missing.</returns>
        private static int funcFindHeaderEnd(byte[] pData)
        {
            // The CRLF CRLF form is searched over the whole buffer first, and "\n\n" is tried only
            // when it is absent everywhere. The bound keeps pIdx + 3 inside the array.
            for (int pIdx = 0; pIdx < pData.Length - 3; pIdx++)
            {
                if (pData[pIdx] == '\r' && pData[pIdx + 1] == '\n' && pData[pIdx + 2] == '\r' && pData[pIdx + 3] == '\n')
                    return pIdx;
            }
            for (int pIdx = 0; pIdx < pData.Length - 1; pIdx++)
            {
                if (pData[pIdx] == '\n' && pData[pIdx + 1] == '\n')
                    return pIdx;
            }
            return -1;
        }

        /// <summary>Computes the first body byte given the offset of the header terminator.</summary>
        /// <param name="pData">Raw response bytes.</param>
        /// <param name="pHeaderEnd">Index reported by <see cref="funcFindHeaderEnd"/>.</param>
        /// <returns>The first body byte position.</returns>
        private static int funcOffsetAfterSeparator(byte[] pData, int pHeaderEnd)
        {
            if (pHeaderEnd + 3 < pData.Length && pData[pHeaderEnd] == '\r' && pData[pHeaderEnd + 1] == '\n' &&
                pData[pHeaderEnd + 2] == '\r' && pData[pHeaderEnd + 3] == '\n')
                return pHeaderEnd + 4;
            return pHeaderEnd + 2;
        }

        /// <summary>Parses the headers following the HTTP status line into a case-insensitive dictionary.</summary>
        /// <param name="pHeaderBlock">Header block string.</param>
        /// <returns>Header dictionary (duplicates joined with ", ").</returns>
        private static Dictionary<string, string> funcParseHeaderBlock(string pHeaderBlock)
        {
            Dictionary<string, string> pHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (clsFunction.IsEmpty(pHeaderBlock))
                return pHeaders;

            string[] pLines = pHeaderBlock.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            // Starts at 1 to skip the status line. Lines without a colon, or starting with one,
            // are ignored. A repeated Set-Cookie is joined with ", ", which
            // CookieContainer.SetCookies reads as a cookie list.
            for (int pI = 1; pI < pLines.Length; pI++)
            {
                string pLine = pLines[pI];
                if (clsFunction.IsEmpty(pLine)) continue;
                int pSep = pLine.IndexOf(':');
                if (pSep <= 0) continue;
                string pKey = pLine.Substring(0, pSep).Trim();
                string pVal = pLine.Substring(pSep + 1).Trim();
                if (pHeaders.ContainsKey(pKey))
                    pHeaders[pKey] = pHeaders[pKey] + ", " + pVal;
                else
                    pHeaders[pKey] = pVal;
            }
            return pHeaders;
        }

        /// <summary>Pulls the numeric HTTP status code out of the status line.</summary>
        /// <param name="pHeaderBlock">Header block string.</param>
        /// <returns>HTTP status code or 0 when missing.</returns>
        private static int funcExtractStatusCode(string pHeaderBlock)
        {
            if (clsFunction.IsEmpty(pHeaderBlock)) return 0;
            string pFirstLine = pHeaderBlock.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
            // The limit of 3 keeps a reason phrase with spaces whole: "HTTP/1.1 404 Not Found"
            // splits into "HTTP/1.1", "404" and "Not Found".
            string[] pParts = pFirstLine.Split(new char[] { ' ' }, 3);
            if (pParts.Length < 2)
                return 0;
            int pCode;
            return int.TryParse(pParts[1], out pCode) ? pCode : 0;
        }

        /// <summary>Pulls the descriptive reason phrase out of the status line.</summary>
        /// <param name="pHeaderBlock">Header block string.</param>
        /// <returns>Reason phrase or empty string.</returns>
        private static string funcExtractStatusDescription(string pHeaderBlock)
        {
            if (clsFunction.IsEmpty(pHeaderBlock)) return string.Empty;
            string pFirstLine = pHeaderBlock.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0];
            string[] pParts = pFirstLine.Split(new char[] { ' ' }, 3);
            return pParts.Length < 3 ? string.Empty : pParts[2];
        }

        /// <summary>Reads the charset hint out of a Content-Type header value.</summary>
        /// <param name="pHeaders">Parsed header dictionary.</param>
        /// <returns>Charset name or empty string.</returns>
        private static string funcExtractCharset(Dictionary<string, string> pHeaders)
        {
            string pContentType;
            if (!pHeaders.TryGetValue("Content-Type", out pContentType))
                return string.Empty;
            int pIdx = pContentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (pIdx < 0) return string.Empty;
            // For example, "text/html; charset=\"ISO-8859-1\"; q=1" yields ISO-8859-1.
            string pCharset = pContentType.Substring(pIdx + "charset=".Length);
            int pSemi = pCharset.IndexOf(';');
            if (pSemi > 0) pCharset = pCharset.Substring(0, pSemi);
            return pCharset.Trim().Trim('"');
        }

        /// <summary>Coerces a textual charset name into an <see cref="Encoding"/>, defaulting to UTF-8.</summary>
        /// <param name="pCharset">Charset label (e.g. "UTF-8", "iso-8859-1").</param>
        /// <returns>Encoding instance.</returns>
        private static Encoding funcResolveEncoding(string pCharset)
        {
            if (clsFunction.IsEmpty(pCharset))
                return System.Text.Encoding.UTF8;
            try
            {
                // An unknown or unsupported charset name falls back to UTF-8 instead of failing
                // the request.
                return System.Text.Encoding.GetEncoding(pCharset);
            }
            catch
            {
                return System.Text.Encoding.UTF8;
            }
        }

        /// <summary>Mirrors any Set-Cookie header into the caller's CookieContainer.</summary>
        /// <param name="pHeaders">Parsed response headers.</param>
        /// <param name="pRequest">Original request.</param>
        private static void funcPersistCookies(Dictionary<string, string> pHeaders, clsSecureTransportRequest pRequest)
        {
            string pSetCookie;
            if (!pHeaders.TryGetValue("Set-Cookie", out pSetCookie))
                return;
            if (clsFunction.IsEmpty(pSetCookie))
                return;
            try
            {
                Uri pUri = new Uri(pRequest.Url);
                // Cookies are stored against the request URL. A malformed Set-Cookie is ignored
                // and the response still succeeds.
                pRequest.CookieContainer.SetCookies(pUri, pSetCookie);
            }
            catch
            {
                /* ignored - cookie replay is opportunistic. */
            }
        }

        /// <summary>
        /// Decodes the chunked body fragment into a contiguous byte array.
        /// Trailer fields (if any) are silently dropped.
        /// </summary>
        /// <param name="pData">Chunked body bytes (CRLF separated).</param>
        /// <returns>Decoded entity-body bytes.</returns>
        private static byte[] funcDecodeChunked(byte[] pData)
        {
            if (pData == null || pData.Length == 0) return pData;
            using (MemoryStream pMs = new MemoryStream())
            {
                int pPos = 0;
                while (pPos < pData.Length)
                {
                    int pEol = funcIndexOfCrLf(pData, pPos);
                    // A size line without CRLF stops decoding and keeps what was already decoded.
                    if (pEol < 0) break;

                    string pLine = System.Text.Encoding.ASCII.GetString(pData, pPos, pEol - pPos).Trim();
                    int pSemi = pLine.IndexOf(';');
                    // Chunk extensions after ';' are dropped. For example, "1a;ext" reads as 26
                    // bytes.
                    if (pSemi >= 0) pLine = pLine.Substring(0, pSemi).Trim();

                    int pChunkSize;
                    // A size line that is not hex makes the whole undecoded input come back, not
                    // the part decoded so far.
                    if (!int.TryParse(pLine, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out pChunkSize))
                        return pData; // Bail out and surface the raw bytes.

                    pPos = pEol + 2;
                    // A zero-size chunk ends the body, and any trailer fields after it are never
                    // read.
                    if (pChunkSize == 0) break;
                    // A chunk cut short by connection close is clipped to the bytes present.
                    if (pPos + pChunkSize > pData.Length) pChunkSize = pData.Length - pPos;
                    pMs.Write(pData, pPos, pChunkSize);
                    pPos += pChunkSize;
                    // The CRLF after chunk data is skipped only if present, so a missing one does
                    // not shift the next size line.
                    if (pPos + 1 < pData.Length && pData[pPos] == '\r' && pData[pPos + 1] == '\n')
                        pPos += 2;
                }
                return pMs.ToArray();
            }
        }

        /// <summary>Returns the index of the next CRLF marker in the supplied byte array, or -1.</summary>
        /// <param name="pData">Haystack.</param>
        /// <param name="pStart">Search start index.</param>
        /// <returns>Index of the first '\r' of the marker, or -1.</returns>
        private static int funcIndexOfCrLf(byte[] pData, int pStart)
        {
            for (int pI = pStart; pI < pData.Length - 1; pI++)
            {
                if (pData[pI] == '\r' && pData[pI + 1] == '\n') return pI;
            }
            return -1;
        }

        /// <summary>
        /// <see cref="TlsClient"/> implementation that lets BouncyCastle run the
        /// handshake and record layer, sends the SNI extension and supplies the
        /// client certificate through <see cref="clsBouncyCastleAuthentication"/>,
        /// whose signature is computed by the Windows key of the certificate.
        /// </summary>
        private sealed class clsBouncyCastleTlsClient : DefaultTlsClient
        {
            private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _Certificate;
            private readonly string _Host;
            private readonly StringBuilder _Log;

            /// <summary>Constructor capturing the per-request certificate, host and log sink.</summary>
            /// <param name="pCertificate">mTLS client certificate.</param>
            /// <param name="pHost">Server hostname (used as the SNI value).</param>
            /// <param name="pLog">Diagnostic transport log sink.</param>
            public clsBouncyCastleTlsClient(System.Security.Cryptography.X509Certificates.X509Certificate2 pCertificate, string pHost, StringBuilder pLog)
            {
                _Certificate = pCertificate;
                _Host = pHost;
                _Log = pLog;
            }

            /// <summary>Offers TLS 1.2 as the highest client version.</summary>
            public override ProtocolVersion ClientVersion
            {
                get { return ProtocolVersion.TLSv12; }
            }

            /// <summary>Restricts the floor to TLS 1.0 so legacy endpoints are still reachable.</summary>
            public override ProtocolVersion MinimumVersion
            {
                // The client offers TLS 1.2 but accepts a server that picks any version down to
                // TLS 1.0.
                get { return ProtocolVersion.TLSv10; }
            }

            /// <summary>Adds the SNI extension in addition to the defaults.</summary>
            /// <returns>Hashtable of TLS extensions sent in the ClientHello.</returns>
            public override IDictionary GetClientExtensions()
            {
                // The base may return null, so SNI is added to a fresh table instead.
                IDictionary pExts = base.GetClientExtensions() ?? new System.Collections.Hashtable();
                // With an empty host no SNI extension is sent.
                if (!clsFunction.IsEmpty(_Host))
                {
                    ServerName pServerName = new ServerName((byte)NameType.host_name, (object)_Host);
                    ServerNameList pList = new ServerNameList(new ServerName[] { pServerName });
                    TlsExtensionsUtilities.AddServerNameExtension(pExts, pList);
                }
                return pExts;
            }

            /// <summary>Returns the authentication delegate that supplies our client certificate.</summary>
            /// <returns>Authentication delegate.</returns>
            public override TlsAuthentication GetAuthentication()
            {
                return new clsBouncyCastleAuthentication(
                    _Certificate,
                    _Host,
                    _Log);
            }

            /// <summary>Pretty-prints the negotiated TLS version (used for diagnostic telemetry).</summary>
            /// <returns>Negotiated ProtocolVersion as text.</returns>
            public string GetServerVersionString()
            {
                // Before the handshake completes there is no context or server version, so "?" is
                // returned.
                ProtocolVersion pVersion = (mContext != null) ? mContext.ServerVersion : null;
                return (pVersion == null) ? "?" : pVersion.ToString();
            }
        }

        /// <summary>
        /// TlsAuthentication implementation that delivers client certificates and chain
        /// metadata to BouncyCastle.
        /// </summary>
        private sealed class clsBouncyCastleAuthentication : TlsAuthentication
        {
            private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _Certificate;
            private readonly string _Host;
            private readonly StringBuilder _Log;

            /// <summary>
            /// With this overload the host is null, so NotifyServerCertificate checks only chain
            /// trust and skips the host-name match.
            /// </summary>
            public clsBouncyCastleAuthentication(
                System.Security.Cryptography.X509Certificates.X509Certificate2 pCertificate,
                StringBuilder pLog)
                : this(pCertificate, (string)null, pLog)
            {
            }

            public clsBouncyCastleAuthentication(
                System.Security.Cryptography.X509Certificates.X509Certificate2 pCertificate,
                string pHost,
                StringBuilder pLog)
            {
                _Certificate = pCertificate;
                _Host = pHost;
                _Log = pLog;
            }

            /// <inheritdoc />
            public void NotifyServerCertificate(Certificate pServerCertificate)
            {
                // Records the size of the server's certificate chain in the transport log,
                // then validates the chain against the Windows trust store and the host name.
                if (pServerCertificate == null || pServerCertificate.IsEmpty)
                {
                    // An empty chain aborts the handshake with a bad_certificate alert.
                    _Log.AppendLine("Server did not present a certificate.");
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }
                X509CertificateStructure[] pList = pServerCertificate.GetCertificateList();
                _Log.AppendLine(string.Format("Server certificate chain has {0} certificate(s).",
                    pList.Length));

                // The TLS Certificate message lists the leaf first, so index 0 is the certificate
                // that is checked against the host.
                System.Security.Cryptography.X509Certificates.X509Certificate2 pLeaf =
                    new System.Security.Cryptography.X509Certificates.X509Certificate2(pList[0].GetEncoded());

                X509Chain pChain = new X509Chain();
                pChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // Adds an application-policy requirement that the leaf's extended key usage must
                // satisfy for Build to succeed.
                pChain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.1"));
                // Certificates after the leaf serve only as intermediates for chain building. The
                // chain must still end at a root that Windows trusts.
                for (int pI = 1; pI < pList.Length; pI++)
                    pChain.ChainPolicy.ExtraStore.Add(
                        new System.Security.Cryptography.X509Certificates.X509Certificate2(pList[pI].GetEncoded()));

                if (!pChain.Build(pLeaf))
                {
                    foreach (X509ChainStatus pStatus in pChain.ChainStatus)
                        _Log.AppendLine("Server certificate chain error: " + pStatus.Status + " " + pStatus.StatusInformation);
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }

                if (!clsFunction.IsEmpty(_Host) && !funcMatchesHost(pList[0], pLeaf, _Host))
                {
                    _Log.AppendLine("Server certificate does not match host " + _Host + ".");
                    throw new TlsFatalAlert(AlertDescription.bad_certificate);
                }
            }

            /// <summary>Checks the certificate's subject alternative names (or CN) against the host.</summary>
            private static bool funcMatchesHost(
                X509CertificateStructure pStructure,
                System.Security.Cryptography.X509Certificates.X509Certificate2 pLeaf,
                string pHost)
            {
                // Uri.Host keeps IPv6 brackets and may end with a dot. For example, "[::1]"
                // becomes "::1" and "host.example." becomes "host.example" before comparison.
                string pName = pHost.Trim('[', ']').TrimEnd('.');
                IPAddress pAddress;
                bool pIsIp = IPAddress.TryParse(pName, out pAddress);
                bool pHasDnsNames = false;

                X509Extensions pExts = pStructure.TbsCertificate.Extensions;
                Org.BouncyCastle.Asn1.X509.X509Extension pSan =
                    pExts == null ? null : pExts.GetExtension(X509Extensions.SubjectAlternativeName);
                if (pSan != null)
                {
                    GeneralNames pNames = GeneralNames.GetInstance(
                        Org.BouncyCastle.Asn1.X509.X509Extension.ConvertValueToObject(pSan));
                    foreach (GeneralName pEntry in pNames.GetNames())
                    {
                        if (pEntry.TagNo == GeneralName.DnsName)
                        {
                            pHasDnsNames = true;
                            if (!pIsIp && funcMatchesDnsName(
                                    Org.BouncyCastle.Asn1.DerIA5String.GetInstance(pEntry.Name).GetString(), pName))
                                return true;
                        }
                        else if (pEntry.TagNo == GeneralName.IPAddress && pIsIp)
                        {
                            byte[] pOctets = Org.BouncyCastle.Asn1.Asn1OctetString.GetInstance(pEntry.Name).GetOctets();
                            // The raw address bytes are compared, so an IPv4 host (4 bytes) never
                            // matches an IPv6 SAN entry (16 bytes), and the reverse also holds.
                            if (StructuralComparisons.StructuralEqualityComparer.Equals(pOctets, pAddress.GetAddressBytes()))
                                return true;
                        }
                    }
                }

                // The subject common name is consulted only when the certificate has no DNS SAN
                // entries and the host is not an IP literal. An IP host must match an IP SAN
                // entry.
                if (pHasDnsNames || pIsIp)
                    return false;
                return funcMatchesDnsName(pLeaf.GetNameInfo(X509NameType.SimpleName, false), pName);
            }

            /// <summary>Compares a certificate DNS name (optionally a left-most wildcard) with the host.</summary>
            private static bool funcMatchesDnsName(string pPattern, string pHost)
            {
                if (clsFunction.IsEmpty(pPattern)) return false;
                pPattern = pPattern.TrimEnd('.');
                if (string.Equals(pPattern, pHost, StringComparison.OrdinalIgnoreCase)) return true;
                if (!pPattern.StartsWith("*.")) return false;
                int pDot = pHost.IndexOf('.');
                // Only a left-most "*." wildcard covers exactly one label. "*.example.com" matches
                // "a.example.com" because both suffixes are ".example.com". It matches neither
                // "a.b.example.com" (suffix ".b.example.com") nor "example.com" (suffix ".com").
                return pDot > 0 && string.Equals(pPattern.Substring(1), pHost.Substring(pDot), StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>Hands BouncyCastle a signer credential backed by the .NET client certificate.</summary>
            /// <param name="pRequest">CertificateRequest from BouncyCastle (may be null).</param>
            /// <returns>TlsCredentials instance, or null when no certificate is configured.</returns>
            public TlsCredentials GetClientCredentials(CertificateRequest pRequest)
            {
                // Returning null lets the handshake continue without a client certificate; the
                // server decides whether to accept that.
                if (_Certificate == null)
                {
                    _Log.AppendLine("Server asked for a client certificate, but the request did not provide one.");
                    return null;
                }

                // Only the leaf certificate is sent; intermediates from the Windows store are not
                // added to the chain.
                X509CertificateStructure pCertStructure = X509CertificateStructure.GetInstance(_Certificate.GetRawCertData());
                Certificate pChain = new Certificate(new X509CertificateStructure[] { pCertStructure });

                SignatureAndHashAlgorithm pAlg = funcChooseSignatureAlgorithm(pRequest);
                _Log.AppendLine(string.Format("Client signature: sig={0} hash={1}.", pAlg.Signature, pAlg.Hash));

                return new clsWindowsTlsSignerCredentials(_Certificate, pChain, pAlg, _Log);
            }

            /// <summary>Picks an RSA signing algorithm offered by the server, preferring SHA-256.</summary>
            /// <param name="pRequest">The CertificateRequest BouncyCastle offered us (may be null).</param>
            /// <returns>The SignatureAndHashAlgorithm we'll claim.</returns>
            private static SignatureAndHashAlgorithm funcChooseSignatureAlgorithm(CertificateRequest pRequest)
            {
                // A CertificateRequest without a signature-algorithm list leaves
                // SupportedSignatureAlgorithms null and takes the default below. Only RSA is ever
                // returned, even when the server lists no RSA entry.
                if (pRequest != null && pRequest.SupportedSignatureAlgorithms != null)
                {
                    /* Prefer SHA-256 + RSA when the server advertised it; otherwise fall back to whatever RSA hash was supplied. */
                    foreach (SignatureAndHashAlgorithm pCand in pRequest.SupportedSignatureAlgorithms)
                    {
                        if (pCand.Signature == SignatureAlgorithm.rsa && pCand.Hash == HashAlgorithm.sha256)
                            return pCand;
                    }
                    foreach (SignatureAndHashAlgorithm pCand in pRequest.SupportedSignatureAlgorithms)
                    {
                        if (pCand.Signature == SignatureAlgorithm.rsa) return pCand;
                    }
                }
                return new SignatureAndHashAlgorithm(HashAlgorithm.sha256, SignatureAlgorithm.rsa);
            }
        }

        /// <summary>
        /// <see cref="TlsSignerCredentials"/> that signs the CertificateVerify hash
        /// with the Windows private key of the .NET client certificate.
        /// </summary>
        private sealed class clsWindowsTlsSignerCredentials : TlsSignerCredentials
        {
            private const int PROV_RSA_FULL = 1;
            private const int PROV_RSA_AES = 24;

            private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _Certificate;
            private readonly Certificate _BcCertificate;
            private readonly SignatureAndHashAlgorithm _SignatureAlg;
            private readonly StringBuilder _Log;

            public clsWindowsTlsSignerCredentials(
                System.Security.Cryptography.X509Certificates.X509Certificate2 pCertificate,
                Certificate pBcCertificate,
                SignatureAndHashAlgorithm pSignatureAlg,
                StringBuilder pLog)
            {
                _Certificate = pCertificate;
                _BcCertificate = pBcCertificate;
                _SignatureAlg = pSignatureAlg;
                _Log = pLog;
            }

            /// <inheritdoc />
            public Certificate Certificate { get { return _BcCertificate; } }

            /// <inheritdoc />
            public SignatureAndHashAlgorithm SignatureAndHashAlgorithm { get { return _SignatureAlg; } }

            /// <summary>Asks Windows to sign the prehashed digest with the certificate's private key.</summary>
            /// <param name="pHash">Message hash to sign.</param>
            /// <returns>Signature bytes.</returns>
            public byte[] GenerateCertificateSignature(byte[] pHash)
            {
                _Log.AppendLine(string.Format("Signing {0} bytes via Windows CSP/KSP ({1}).",
                    pHash.Length, _Certificate.PrivateKey.GetType().Name));

                // RSACryptoServiceProvider.SignHash takes the hash as an OID string, while the RSA
                // path below takes a HashAlgorithmName.
                string pHashOid = funcMapHashOid(_SignatureAlg);

                RSACryptoServiceProvider pLegacyRsa = _Certificate.PrivateKey as RSACryptoServiceProvider;
                if (pLegacyRsa != null)
                {
                    // Only a SHA-256 failure on a Microsoft PROV_RSA_FULL container is retried.
                    // Any other CryptographicException propagates to funcSendCore's catch and
                    // fails the request.
                    try
                    {
                        return pLegacyRsa.SignHash(pHash, pHashOid);
                    }
                    catch (CryptographicException pException)
                          when (_SignatureAlg.Hash == HashAlgorithm.sha256 &&
                                pLegacyRsa.CspKeyContainerInfo != null &&
                                pLegacyRsa.CspKeyContainerInfo.ProviderType == PROV_RSA_FULL &&
                                funcIsMicrosoftProvider(pLegacyRsa.CspKeyContainerInfo.ProviderName))
                    {
                        /* A Microsoft PROV_RSA_FULL provider cannot sign SHA-256; reopen the
                           same key container under PROV_RSA_AES and sign again. */
                        _Log.AppendLine("Microsoft PROV_RSA_FULL CSP does not support SHA-256 (" +
                                        pException.Message + "). Upgrading to PROV_RSA_AES.");
                        // Reopens the same container with UseExistingKey, so no new key is
                        // generated. If the container cannot be opened under the AES provider, the
                        // constructor throws.
                        pLegacyRsa = funcUpgradeToAesProvider(pLegacyRsa);
                        return pLegacyRsa.SignHash(pHash, pHashOid);
                    }
                }
                RSA pRsa = _Certificate.PrivateKey as RSA;
                if (pRsa == null)
                    throw new NotSupportedException(
                        "Unsupported private key type for BouncyCastle TLS signing: " +
                        (_Certificate.PrivateKey == null ? "null" : _Certificate.PrivateKey.GetType().FullName) + ".");

                Type pHashAlgorithmNameType = Type.GetType("System.Security.Cryptography.HashAlgorithmName");
                Type pSignaturePaddingType = Type.GetType("System.Security.Cryptography.RSASignaturePadding");
                // If either type is not found at run time, or the key type has no such SignHash
                // overload, control falls through to the NotSupportedException below.
                if (pHashAlgorithmNameType != null && pSignaturePaddingType != null)
                {
                    MethodInfo pSignHash = pRsa.GetType().GetMethod("SignHash", new Type[] { typeof(byte[]), pHashAlgorithmNameType, pSignaturePaddingType });
                    if (pSignHash != null)
                    {
                        // Every name returned by funcMapHashName must be a static property of
                        // HashAlgorithmName. Otherwise GetProperty returns null and GetValue
                        // throws.
                        object pHashAlgorithm = pHashAlgorithmNameType.GetProperty(funcMapHashName(_SignatureAlg)).GetValue(null, null);
                        // Uses PKCS#1 v1.5 padding, the padding used for RSA signatures in TLS
                        // 1.2.
                        object pPadding = pSignaturePaddingType.GetProperty("Pkcs1").GetValue(null, null);
                        // Reflection wraps any signing exception in a TargetInvocationException,
                        // and that wrapper's message is what reaches the transport error.
                        return (byte[])pSignHash.Invoke(pRsa, new object[] { pHash, pHashAlgorithm, pPadding });
                    }
                }

                throw new NotSupportedException(
                    "Unsupported private key type for BouncyCastle TLS signing: " +
                    (_Certificate.PrivateKey == null ? "null" : _Certificate.PrivateKey.GetType().FullName) + ".");
            }

            /// <summary>Resolves the hash algorithm name.</summary>
            /// <param name="pAlg">TLS signature/hash descriptor.</param>
            /// <returns>Property name of HashAlgorithmName used by RSA.SignHash.</returns>
            private static string funcMapHashName(SignatureAndHashAlgorithm pAlg)
            {
                if (pAlg == null) return "SHA256";
                // sha224 has no HashAlgorithmName property here and, like any unlisted hash, maps
                // to "SHA256".
                switch (pAlg.Hash)
                {
                    case HashAlgorithm.md5: return "MD5";
                    case HashAlgorithm.sha1: return "SHA1";
                    case HashAlgorithm.sha256: return "SHA256";
                    case HashAlgorithm.sha384: return "SHA384";
                    case HashAlgorithm.sha512: return "SHA512";
                    default: return "SHA256";
                }
            }

            /// <summary>Resolves OID hash algorithm identifiers.</summary>
            /// <param name="pAlg">TLS signature/hash descriptor.</param>
            /// <returns>Dotted-decimal OID accepted by RSACryptoServiceProvider.SignHash.</returns>
            private static string funcMapHashOid(SignatureAndHashAlgorithm pAlg)
            {
                // A null descriptor or an unlisted hash yields the SHA-256 OID. sha224 uses a
                // literal OID instead of CryptoConfig.
                if (pAlg == null) return CryptoConfig.MapNameToOID("SHA256");
                switch (pAlg.Hash)
                {
                    case HashAlgorithm.md5: return CryptoConfig.MapNameToOID("MD5");
                    case HashAlgorithm.sha1: return CryptoConfig.MapNameToOID("SHA1");
                    case HashAlgorithm.sha224: return "2.16.840.1.101.3.4.2.4";
                    case HashAlgorithm.sha256: return CryptoConfig.MapNameToOID("SHA256");
                    case HashAlgorithm.sha384: return CryptoConfig.MapNameToOID("SHA384");
                    case HashAlgorithm.sha512: return CryptoConfig.MapNameToOID("SHA512");
                    default: return CryptoConfig.MapNameToOID("SHA256");
                }
            }

            private static bool funcIsMicrosoftProvider(string pProviderName)
            {
                if (clsFunction.IsEmpty(pProviderName)) return false;
                // The match is case-insensitive on the prefix, so "Microsoft Base Cryptographic
                // Provider v1.0" qualifies. Third-party providers never take the upgrade path.
                return pProviderName.ToLowerInvariant().StartsWith("microsoft ");
            }

            /// <summary>
            /// Reopens the existing key container with PROV_RSA_AES and the same
            /// container metadata exposed by the original provider.
            /// </summary>
            private static RSACryptoServiceProvider funcUpgradeToAesProvider(RSACryptoServiceProvider pOriginal)
            {
                CspKeyContainerInfo pInfo = pOriginal.CspKeyContainerInfo;
                CspParameters pParams = new CspParameters(PROV_RSA_AES,
                                                          "Microsoft Enhanced RSA and AES Cryptographic Provider",
                                                          pInfo.KeyContainerName);
                // Keeps the exchange or signature key slot of the original container.
                pParams.KeyNumber = (int)pInfo.KeyNumber;
                pParams.Flags = CspProviderFlags.UseExistingKey;
                // Without this flag the reopened provider would look in the user key store and
                // miss a machine-store key.
                if (pInfo.MachineKeyStore)
                    pParams.Flags |= CspProviderFlags.UseMachineKeyStore;
                return new RSACryptoServiceProvider(pParams);
            }
        }
    }
}
