// Stand-in for Microsoft.Graph 4.x (GraphServiceClient, IAuthenticationProvider,
// DelegateAuthenticationProvider, ServiceException): the client that sends the drive-item requests
// to the Graph REST API, each request signed by the authentication provider.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    /// <summary>Signs each request with the delegate (for example, a bearer token header).</summary>
    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        private readonly Func<HttpRequestMessage, Task> _Authenticate;

        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequestAsyncDelegate)
        {
            _Authenticate = authenticateRequestAsyncDelegate;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return _Authenticate(request);
        }
    }

    /// <summary>A request Graph answered with an error status; Message is the error Graph gave.</summary>
    public class ServiceException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        internal ServiceException(HttpStatusCode pStatusCode, string pMessage) : base(pMessage)
        {
            StatusCode = pStatusCode;
        }
    }

    public class GraphServiceClient
    {
        private static readonly HttpClient _Http = new HttpClient();
        private readonly IAuthenticationProvider _Auth;

        /// <summary>The Graph service root, "https://graph.microsoft.com/v1.0" as in Graph 4.x.</summary>
        internal string BaseUrl = "https://graph.microsoft.com/v1.0";

        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            _Auth = authenticationProvider;
        }

        /// <summary>The signed-in user (/me).</summary>
        public UserRequestBuilder Me
        {
            get { return new UserRequestBuilder(this, BaseUrl + "/me"); }
        }

        /// <summary>
        /// Sends one request; a status that is not 2xx throws ServiceException with the status
        /// and the message of Graph's error body.
        /// </summary>
        internal async Task<HttpResponseMessage> funcSendAsync(HttpMethod pMethod, string pUrl, HttpContent pContent)
        {
            HttpRequestMessage varRequest = new HttpRequestMessage(pMethod, pUrl) { Content = pContent };
            if (_Auth != null) await _Auth.AuthenticateRequestAsync(varRequest);
            HttpResponseMessage varResponse = await _Http.SendAsync(varRequest, HttpCompletionOption.ResponseHeadersRead);
            if (!varResponse.IsSuccessStatusCode)
            {
                string varBody = await varResponse.Content.ReadAsStringAsync();
                string varMessage = varResponse.ReasonPhrase;
                try { varMessage = (string)JObject.Parse(varBody).SelectToken("error.message") ?? varMessage; } catch (JsonException) { }
                throw new ServiceException(varResponse.StatusCode, "Code: " + (int)varResponse.StatusCode + Environment.NewLine + "Message: " + varMessage);
            }
            return varResponse;
        }

        internal async Task<T> funcSendJsonAsync<T>(HttpMethod pMethod, string pUrl, object pBody)
        {
            HttpContent varContent = pBody == null ? null : new StringContent(JsonConvert.SerializeObject(pBody, clsJson.Settings), System.Text.Encoding.UTF8, "application/json");
            HttpResponseMessage varResponse = await funcSendAsync(pMethod, pUrl, varContent);
            string varJson = await varResponse.Content.ReadAsStringAsync();
            return string.IsNullOrEmpty(varJson) ? default(T) : JsonConvert.DeserializeObject<T>(varJson, clsJson.Settings);
        }
    }

    internal static class clsJson
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
    }
}
