/*
 * Sends outbound HTTPS requests on one of two transport engines and fills unset request fields
 * from defaults given at construction. The public GET and POST helpers build a request and pass it
 * to funcSendAsync. That method validates the request, applies the defaults, and then either runs
 * a forced engine once or asks the policy which engine is preferred for the URL. When the policy
 * classes an error as a fallback error, the same request is resent on the other engine, and a
 * success there is stored as the new preference. Transport attempt labels from both tries are
 * merged into the returned result.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.SecureTransport
{
    /// <summary>
    /// Front door for outbound HTTPS calls. Applies default certificate, proxy and timeout, sends the
    /// request on the preferred transport engine (SChannel or BouncyCastle) and, on a fallback error,
    /// retries on the alternate engine.
    /// </summary>
    public class clsSecureTransport
    {
        /// <summary>
        /// Instance defaults, copied into a request only where its own field is unset; a null or
        /// valueless default is never applied.
        /// </summary>
        private readonly X509Certificate2 _Certificate;
        private readonly IWebProxy _Proxy;
        private readonly TimeSpan? _Timeout;
        private readonly IClsSecureTransportEngine _SChannelEngine;
        private readonly IClsSecureTransportEngine _BouncyCastleEngine;

        public clsSecureTransport(X509Certificate2 pCertificate = null, IWebProxy pclsWebProxy = null, TimeSpan? pTimeout = null)
        {
            _Certificate = pCertificate;
            _Proxy = pclsWebProxy;
            _Timeout = pTimeout;
            // Both engines are created once per instance and reused for every request sent through
            // it.
            _SChannelEngine = new clsSChannelTransportEngine();
            _BouncyCastleEngine = new clsBouncyCastleTransportEngine();
        }

        public Task<clsReturn> funcGetAsync(string pUrl)
        {
            return funcSendAsync(new clsSecureTransportRequest() { Url = pUrl, Method = "GET" });
        }

        public Task<clsReturn> funcPostAsync(string pUrl, string pBody, string pContentType)
        {
            var varRequest = new clsSecureTransportRequest()
            {
                Url = pUrl,
                Method = "POST",
                Body = clsFunction.IsEmpty(pBody) ? new byte[0] : Encoding.UTF8.GetBytes(pBody),
                ContentType = pContentType
            };

            return funcSendAsync(varRequest);
        }

        public Task<clsReturn> funcPostAsync(string pUrl, byte[] pBody, string pContentType)
        {
            var varRequest = new clsSecureTransportRequest()
            {
                Url = pUrl,
                Method = "POST",
                Body = pBody,
                ContentType = pContentType
            };

            return funcSendAsync(varRequest);
        }

        public async Task<clsReturn> funcSendAsync(clsSecureTransportRequest pRequest)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // Validation failures come back as errors on a clsReturn rather than as exceptions.
            if (pRequest == null)
            {
                varclsReturnFunc.AddError("Invalid request: SecureTransport request is null.");
                return varclsReturnFunc;
            }

            if (clsFunction.IsEmpty(pRequest.Url))
            {
                varclsReturnFunc.AddError("Invalid request: URL is required.");
                return varclsReturnFunc;
            }

            // Defaults are written into the caller's request object itself, so both engine
            // attempts see the same filled-in request.
            funcApplyDefaults(pRequest);

            // A forced engine is tried once, with no fallback and no change to the stored
            // preference.
            if (pRequest.ForcedEngine != ESecureTransportEngine.Auto)
            {
                return await funcExecuteOnAsync(funcGetEngine(pRequest.ForcedEngine), pRequest, false);
            }

            // Any preferred value other than BouncyCastle, including Auto, maps to SChannel, and
            // the alternate is always the other of the two engines.
            var varPreferred = await clsSecureTransportPolicy.funcGetPreferredEngineAsync(pRequest.Url) == ESecureTransportEngine.BouncyCastle
                ? ESecureTransportEngine.BouncyCastle
                : ESecureTransportEngine.SChannel;
            var varAlternate = varPreferred == ESecureTransportEngine.SChannel
                ? ESecureTransportEngine.BouncyCastle
                : ESecureTransportEngine.SChannel;

            varclsReturnFunc = await funcExecuteOnAsync(funcGetEngine(varPreferred), pRequest, false);

            if (!varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            // Errors the policy does not class as fallback errors are returned without a second
            // try.
            if (!clsSecureTransportPolicy.funcIsFallbackError(varclsReturnFunc))
            {
                return varclsReturnFunc;
            }

            // Passing true means a success on the alternate engine is persisted as this URL's
            // preferred engine.
            clsReturn varclsReturnFallback = await funcExecuteOnAsync(funcGetEngine(varAlternate), pRequest, true);

            if (!varclsReturnFallback.HasError)
            {
                // Success on the alternate engine: carry over the attempts made on the preferred engine.
                funcMergeTransportAttempts(varclsReturnFallback, varclsReturnFunc);
                // The returned attempts list the fallback attempts first, then the preferred ones:
                // with preferred [A] and fallback [B] the result holds [B, A].
                return varclsReturnFallback;
            }

            // Both engines failed: keep primary messages, append fallback messages and attempts.
            varclsReturnFunc.AddRange(varclsReturnFallback.Messages);
            // On double failure the order is preferred then fallback: with preferred [A] and
            // fallback [B] the result holds [A, B].
            funcMergeTransportAttempts(varclsReturnFunc, varclsReturnFallback);

            return varclsReturnFunc;
        }

        /// <summary>Copies the transport attempt labels from source into target's TransportAttempts list.</summary>
        private static void funcMergeTransportAttempts(clsReturn pTarget, clsReturn pSource)
        {
            if (pTarget == null || pSource == null)
            {
                return;
            }

            // Attempts are read under the "TransportAttempts" key as a List<string>; a value of
            // any other type counts as absent.
            var varSrc = pSource.GetObject("TransportAttempts") as System.Collections.Generic.List<string>;

            if (varSrc == null || varSrc.Count == 0)
            {
                return;
            }

            var varDst = pTarget.GetObject("TransportAttempts") as System.Collections.Generic.List<string>;

            if (varDst == null)
            {
                varDst = new System.Collections.Generic.List<string>();
                // When the target has no list yet, a new one is attached under the same key before
                // the entries are appended.
                pTarget.AddValue(new clsValue("TransportAttempts", varDst));
            }

            // Entries are appended in source order and duplicates are kept.
            varDst.AddRange(varSrc);
        }

        private void funcApplyDefaults(clsSecureTransportRequest pRequest)
        {
            // A value already on the request always wins over the instance default.
            if (pRequest.Certificate == null && _Certificate != null)
            {
                pRequest.Certificate = _Certificate;
            }

            if (pRequest.Proxy == null && _Proxy != null)
            {
                pRequest.Proxy = _Proxy;
            }

            if (!pRequest.Timeout.HasValue && _Timeout.HasValue)
            {
                pRequest.Timeout = _Timeout;
            }

            if (clsFunction.IsEmpty(pRequest.Method))
            {
                pRequest.Method = "GET";
            }

            if (pRequest.Headers == null)
            {
                // A defaulted header dictionary ignores case on keys; a dictionary the caller
                // supplied keeps its own comparer.
                pRequest.Headers = new System.Collections.Generic.Dictionary<string, string>(
                    System.StringComparer.OrdinalIgnoreCase);
            }
        }

        private IClsSecureTransportEngine funcGetEngine(ESecureTransportEngine pEngine)
        {
            // Every value other than BouncyCastle, including Auto, selects the SChannel engine.
            if (pEngine == ESecureTransportEngine.BouncyCastle)
            {
                return _BouncyCastleEngine;
            }

            return _SChannelEngine;
        }

        private static async Task<clsReturn> funcExecuteOnAsync(
            IClsSecureTransportEngine pEngine,
            clsSecureTransportRequest pRequest,
            bool pPersistOnSuccess)
        {
            var varclsReturnFunc = await pEngine.funcSendAsync(pRequest);

            // Only the fallback path persists a new preferred engine after success.
            if (!varclsReturnFunc.HasError && pPersistOnSuccess)
            {
                // The preference is keyed by the request URL and records the engine that actually
                // succeeded, read from its Engine property.
                var varclsReturnPolicy = await clsSecureTransportPolicy.funcSetPreferredEngineAsync(
                    pRequest.Url,
                    pEngine.Engine);

                // Merge the policy messages into the return when there are any and none is an error.
                if (varclsReturnPolicy.HasMessage() && !varclsReturnPolicy.HasError)
                {
                    // Policy messages are added to a successful send result, so a policy warning
                    // can sit beside a response that succeeded.
                    varclsReturnFunc.AddRange(varclsReturnPolicy);
                }
            }

            return varclsReturnFunc;
        }
    }
}
