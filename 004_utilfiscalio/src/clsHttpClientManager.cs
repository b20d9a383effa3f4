/*
 * Keeps one HttpClient per client id in a static concurrent dictionary so callers share clients
 * instead of creating new ones per request. The overload that takes a handler builds and registers
 * a client when the id has none yet, and adds a ProductVersion request header. The id-only
 * overload only looks a client up. Both overloads set process-wide ServicePointManager options on
 * every call. Remove and Clear take clients out of the cache and dispose them, ignoring any
 * dispose error.
 */
namespace util.fiscal.io
{
    using System.Collections.Concurrent;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Forms;

    public static class clsHttpClientManager
    {
        /// <summary>
        /// Shared by every caller in the process and keyed by client id; a client stays here until
        /// Remove or Clear disposes it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HttpClient> _HttpClientList
            = new ConcurrentDictionary<string, HttpClient>();

        #region 对外接口

        /// <summary>
        /// Never creates a client: an unknown id returns null, and a null id makes the dictionary
        /// lookup throw ArgumentNullException.
        /// </summary>
        public static HttpClient Get(string pClientId)
        {
            HttpClient httpClient = null;
            _HttpClientList.TryGetValue(pClientId, out httpClient);

            // Replaces any callback already set for the whole process; a certificate is accepted
            // only when no SslPolicyErrors were reported.
            ServicePointManager.ServerCertificateValidationCallback
                = delegate (object c, X509Certificate f, X509Chain r, SslPolicyErrors s) { return s == SslPolicyErrors.None; };

          

            ServicePointManager.Expect100Continue = true;

            return httpClient;
        }

        public static HttpClient Get(string pClientId, HttpMessageHandler pHttpHandler)
        {

            HttpClient httpClient = null;
            _HttpClientList.TryGetValue(pClientId, out httpClient);

            // Only a missing client is created, so a handler passed for an already cached id is
            // ignored.
            if (httpClient == null)
            {
                httpClient = CreateCore(pHttpHandler);
                // GetOrAdd returns whichever client ends up stored under the id, so if another
                // thread registered first, its client is the one returned.
                httpClient = GetCore(pClientId, httpClient);
                
                // The header is added only on the call that found no cached client, using the
                // running application's product version.
                httpClient.DefaultRequestHeaders.Add("ProductVersion", Application.ProductVersion);
            }

            ServicePointManager.ServerCertificateValidationCallback
                = delegate (object c, X509Certificate f, X509Chain r, SslPolicyErrors s) { return s == SslPolicyErrors.None; };


            ServicePointManager.Expect100Continue = true;

            return httpClient;
        }

        public static void Clear()
        {
            // The lock makes concurrent Clear calls run one at a time; the other members don't
            // take it.
            lock (_HttpClientList)
            {
                foreach (var item in _HttpClientList.Values)
                {
                    SafeDispose(item);
                }

                _HttpClientList.Clear();
            }
        }

        private static bool Exists(string pClientId)
        {
            // Null or empty ids count as absent without touching the dictionary.
            if (string.IsNullOrEmpty(pClientId))
            {
                return false;
            }

            return _HttpClientList.ContainsKey(pClientId);
        }

        public static void Remove(string pClientId)
        {
            if (string.IsNullOrEmpty(pClientId))
            {
                return;
            }

            // Disposes only a client this call actually removed, so a second Remove of the same id
            // does nothing.
            if (_HttpClientList.TryRemove(pClientId, out HttpClient value))
            {
                SafeDispose(value);
            }
        }

        #endregion


        private static HttpClient CreateCore(HttpMessageHandler pHttpHandler)
        {
            // A null handler gives a client with the default handler.
            if (pHttpHandler == null)
                return new HttpClient();

            HttpClient httpClient = new HttpClient(pHttpHandler);

            return httpClient;
        }

        private static HttpClient GetCore(string pClientId, HttpClient pHttpClient)
        {
            return _HttpClientList.GetOrAdd(pClientId, pHttpClient);
        }

        private static void SafeDispose(HttpClient pHttpClient)
        {
            try
            {
                if (pHttpClient != null)
                {
                    pHttpClient.Dispose();
                }
            }
            catch { }
        }
    }
}
