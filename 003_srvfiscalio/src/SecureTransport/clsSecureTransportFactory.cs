using util.fiscal.io;

using System;
using System.Net;
using System.Net.Http;

namespace srv.fiscal.io.SecureTransport
{
  /// <summary>
  /// Factory que constrói HttpWebRequest ou HttpClient a partir de um clsSecureTransportRequest,
  /// aplicando Timeout, Certificado e Proxy num único ponto.
  /// </summary>
  public static class clsSecureTransportFactory
  {
    /// <summary>
    /// Constrói um HttpWebRequest pronto para uso pelo BouncyCastle ou pela manipulação manual
    /// de headers. Aplica certificado client, proxy global, timeout e
    /// ServerCertificateValidationCallback.
    /// </summary>
    public static async System.Threading.Tasks.Task<HttpWebRequest> funcBuildHttpWebRequestAsync(clsSecureTransportRequest pRequest)
    {
      if (pRequest == null) throw new ArgumentNullException("pRequest");
      if (clsFunction.IsEmpty(pRequest.Url)) throw new ArgumentException("Url is required.", "pRequest");

      HttpWebRequest varRequest = (HttpWebRequest)WebRequest.Create(new Uri(pRequest.Url));

      // An empty method defaults to GET. Any other method is upper-cased, so "post" goes out as
      // "POST".
      varRequest.Method                 = clsFunction.IsEmpty(pRequest.Method) ? "GET" : pRequest.Method.ToUpper();
      varRequest.AllowAutoRedirect      = pRequest.AllowAutoRedirect;
      varRequest.KeepAlive              = true;
      // Buffering the body lets HttpWebRequest resend it when it follows a redirect or answers an
      // authentication challenge.
      varRequest.AllowWriteStreamBuffering = true;
      varRequest.ServerCertificateValidationCallback += clsValidadeCertificatePolicy.NotValidServerCertficate;
      varRequest.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");
      varRequest.CachePolicy            = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
      varRequest.Accept                 = clsFunction.IsEmpty(pRequest.Accept) ? "*/*" : pRequest.Accept;
      varRequest.UserAgent              = clsFunction.IsEmpty(pRequest.UserAgent) ? "Fiscal.io/SecureTransport (SChannel)" : pRequest.UserAgent;

      // An explicit ContentType wins. A non-empty body without one is sent as form-urlencoded
      // UTF-8. A Content-Type entry in Headers is applied later and overrides both.
      if (!clsFunction.IsEmpty(pRequest.ContentType))
      {
        varRequest.ContentType = pRequest.ContentType;
      }
      else if ((pRequest.Body != null) && (pRequest.Body.Length > 0))
      {
        varRequest.ContentType = "application/x-www-form-urlencoded;charset=UTF-8";
      }

      // Cabeçalhos arbitrários. HttpWebRequest expõe muitos como propriedades dedicadas
      // (Accept, Content-Type, User-Agent) e rejeita via indexador os cabeçalhos
      // "restritos". Detectar e rotear pelas propriedades corretas em vez de explodir
      // ArgumentException.
      if (pRequest.Headers != null)
      {
        foreach (System.Collections.Generic.KeyValuePair<string, string> varHeader in pRequest.Headers)
        {
          if (clsFunction.IsEmpty(varHeader.Key)) continue;

          // Restricted names go through dedicated properties. Only Accept, Content-Type,
          // User-Agent, Host and Referer are applied; the other names in that list are dropped.
          if (funcIsRestrictedHeader(varHeader.Key))
          {
            funcSetRestrictedHeader(varRequest, varHeader.Key, varHeader.Value);
            continue;
          }

          // A value the header collection rejects is skipped, so the request is sent without that
          // header instead of failing.
          try { varRequest.Headers[varHeader.Key] = varHeader.Value; }
          catch
          {
            // ignora headers não suportados pelo HttpWebHeaderCollection
          }
        }
      }

      // Only the request's certificate is offered. With none, no client certificate is sent.
      varRequest.ClientCertificates.Clear();
      if (pRequest.Certificate != null)
      {
        varRequest.ClientCertificates.Add(pRequest.Certificate);
      }

      // Without a container HttpWebRequest ignores cookies, so a fresh one is created to keep
      // cookies set during redirects on this request.
      varRequest.CookieContainer        = pRequest.CookieContainer ?? new CookieContainer();
      // A proxy on the request takes precedence over the global one from clsProxyService.
      varRequest.Proxy                  = pRequest.Proxy ?? await clsProxyService.funcGetWebProxyAsync();

      // POST em HttpWebRequest precisa de ReadWriteTimeout para que a leitura da resposta
      // também seja interrompida em caso de SEFAZ travado.
      if (pRequest.Timeout.HasValue && (pRequest.Timeout.Value > TimeSpan.Zero))
      {
        // Zero, negative or absent timeouts leave the framework defaults. Otherwise the same value
        // also bounds stream reads and writes, e.g. 30 s gives 30000 ms for both.
        varRequest.Timeout          = (int)pRequest.Timeout.Value.TotalMilliseconds;
        varRequest.ReadWriteTimeout = varRequest.Timeout;
      }

      return varRequest;
    }

    /// <summary>
    /// Constrói um HttpClient com handler configurado (mesma política de proxy, certificado,
    /// timeout e ServerCertificateValidationCallback).
    /// </summary>
    public static async System.Threading.Tasks.Task<HttpClient> funcBuildHttpClientAsync(clsSecureTransportRequest pRequest)
    {
      if (pRequest == null) throw new ArgumentNullException("pRequest");
      if (clsFunction.IsEmpty(pRequest.Url)) throw new ArgumentException("Url is required.", "pRequest");

      System.Net.Http.WebRequestHandler varHandler = new System.Net.Http.WebRequestHandler();
      varHandler.AllowAutoRedirect          = pRequest.AllowAutoRedirect;
      varHandler.ServerCertificateValidationCallback = clsValidadeCertificatePolicy.NotValidServerCertficate;
      varHandler.CachePolicy                = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
      varHandler.UseCookies                 = true;
      varHandler.CookieContainer            = pRequest.CookieContainer ?? new CookieContainer();
      varHandler.Proxy                      = pRequest.Proxy ?? await clsProxyService.funcGetWebProxyAsync();
      // With no proxy from either source, the handler connects directly instead of falling back to
      // the system proxy.
      varHandler.UseProxy                   = varHandler.Proxy != null;

      if (pRequest.Certificate != null)
      {
        varHandler.ClientCertificates.Add(pRequest.Certificate);
      }

      // The client owns the handler, so disposing the client also releases the handler; callers
      // must dispose the client.
      HttpClient varClient = new HttpClient(varHandler, disposeHandler: true);

      if (pRequest.Timeout.HasValue && (pRequest.Timeout.Value > TimeSpan.Zero))
      {
        // HttpClient rejects timeouts above its maximum. In that case its default of 100 seconds
        // stays.
        try { varClient.Timeout = pRequest.Timeout.Value; }
        catch
        {
          // Timeout inválido é ignorado silenciosamente.
        }
      }

      varClient.DefaultRequestHeaders.Accept.Clear();
      if (!clsFunction.IsEmpty(pRequest.Accept))
      {
        try { varClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(pRequest.Accept)); }
        catch { /* ignore — Accept deve ser MediaType */ }
      }

      if (!clsFunction.IsEmpty(pRequest.UserAgent))
      {
        try { varClient.DefaultRequestHeaders.UserAgent.ParseAdd(pRequest.UserAgent); }
        catch { /* ignore */ }
      }

      if (pRequest.Headers != null)
      {
        foreach (System.Collections.Generic.KeyValuePair<string, string> varHeader in pRequest.Headers)
        {
          if (clsFunction.IsEmpty(varHeader.Key)) continue;
          // Restricted names are skipped entirely here, so Content-Type, Host and the rest in
          // Headers never reach this client. Content headers belong on the HttpContent.
          if (funcIsRestrictedHeader(varHeader.Key)) continue;

          // A name reserved for content headers makes TryAddWithoutValidation return false, and
          // that header is dropped.
          try { varClient.DefaultRequestHeaders.TryAddWithoutValidation(varHeader.Key, varHeader.Value); }
          catch { /* ignore */ }
        }
      }

      return varClient;
    }

    /// <summary>
    /// Cabeçalhos HTTP que o HttpWebRequest trata em propriedades dedicadas e rejeita pelo
    /// HttpWebHeaderCollection.
    /// </summary>
    public static bool funcIsRestrictedHeader(string pName)
    {
      // Comparação case-insensitive — HTTP header names são case-insensitive por RFC 2616
      if (clsFunction.IsEqual(pName, "Accept", true)) return true;
      if (clsFunction.IsEqual(pName, "Content-Type", true)) return true;
      if (clsFunction.IsEqual(pName, "Content-Length", true)) return true;
      if (clsFunction.IsEqual(pName, "User-Agent", true)) return true;
      if (clsFunction.IsEqual(pName, "Host", true)) return true;
      if (clsFunction.IsEqual(pName, "Connection", true)) return true;
      if (clsFunction.IsEqual(pName, "Referer", true)) return true;
      if (clsFunction.IsEqual(pName, "Expect", true)) return true;
      if (clsFunction.IsEqual(pName, "If-Modified-Since", true)) return true;
      if (clsFunction.IsEqual(pName, "Range", true)) return true;
      if (clsFunction.IsEqual(pName, "Transfer-Encoding", true)) return true;
      return false;
    }

    /// <summary>
    /// Each name sets its property and returns. A value the property refuses is swallowed, which
    /// leaves the value set earlier in place.
    /// </summary>
    private static void funcSetRestrictedHeader(HttpWebRequest pRequest, string pName, string pValue)
    {
      try
      {
        if (clsFunction.IsEqual(pName, "Accept", true)) { pRequest.Accept = pValue; return; }
        if (clsFunction.IsEqual(pName, "Content-Type", true)) { pRequest.ContentType = pValue; return; }
        if (clsFunction.IsEqual(pName, "User-Agent", true)) { pRequest.UserAgent = pValue; return; }
        if (clsFunction.IsEqual(pName, "Host", true)) { pRequest.Host = pValue; return; }
        if (clsFunction.IsEqual(pName, "Referer", true)) { pRequest.Referer = pValue; return; }
      }
      catch { /* propriedade pode lançar InvalidOperationException se já consumida */ }
    }
  }
}
