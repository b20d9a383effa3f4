/*
 * Carries the settings of one outgoing HTTP request as plain settable properties. These cover URL,
 * method, body and content type, headers, cookies, redirect policy, client certificate, proxy,
 * optional timeout, user agent, accept value and engine choice.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace srv.fiscal.io.SecureTransport
{
    public class clsSecureTransportRequest
    {
        public string Url { get; set; }

        public string Method { get; set; }

        public byte[] Body { get; set; }

        public string ContentType { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public CookieContainer CookieContainer { get; set; }

        public Boolean AllowAutoRedirect { get; set; }

        public X509Certificate2 Certificate { get; set; }

        public IWebProxy Proxy { get; set; }

        public TimeSpan? Timeout { get; set; }

        public string UserAgent { get; set; }

        public string Accept { get; set; }

        public ESecureTransportEngine ForcedEngine { get; set; }

        /// <summary>
        /// Defaults to GET, with redirects allowed and engine Auto. Headers start empty with
        /// case-insensitive keys, so "X-Token" and "x-token" name the same entry. The other
        /// reference properties stay null, and Timeout stays unset.
        /// </summary>
        public clsSecureTransportRequest()
        {
            Method = "GET";
            AllowAutoRedirect = true;
            ForcedEngine = ESecureTransportEngine.Auto;
            Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
