using data.fiscal.io;
using util.fiscal.io;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace srv.fiscal.io.SecureTransport
{
  /// <summary>
  /// Política leve de SecureTransport consumida pela rotina de transporte (WebService .Post)
  /// e pela tela de diagnóstico da SEFAZ.
  /// Funções disponíveis:
  /// - funcGetPreferredEngineAsync : Retorna o engine preferido para o host (cache + Parameter DB).
  /// - funcSetPreferredEngineAsync : Persiste o engine preferido bem-sucedido para o host.
  /// - funcIsFallbackError         : Indica se uma mensagem de retorno caracteriza erro de
  ///                                 handshake TLS / certificado / canal seguro e que admite
  ///                                 ser reprocessado pelo BouncyCastle.
  /// - funcReleaseTransportBuffers : Aplica a liberação imediata dos buffers do response
  ///                                 (Body, BodyBytes, Headers, TransportLog) no pós-processamento.
  /// </summary>
  public static class clsSecureTransportPolicy
  {
    /// <summary>
    /// These are the stored forms. Reading compares them case-insensitively.
    /// </summary>
    private const string KSChannel      = "schannel";
    private const string KBouncyCastle  = "bouncycastle";

    // Cache em memória da preferência por host. A chave é o Host (normalizado em lowercase
    // pelo OrdinalIgnoreCase). Substitui a consulta a cadParametro a cada POST.
    private static readonly ConcurrentDictionary<string, string> _PreferenceCache =
      new ConcurrentDictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Retorna o engine de transporte preferido para o host informado.
    /// Ordem de resolução: cache → Parameter("SecureTransportEngine-{host}") → Auto.
    /// Nunca lança exceção; em falha de leitura cai em Auto.
    /// </summary>
    public static async Task<ESecureTransportEngine> funcGetPreferredEngineAsync(string pUrl)
    {
      string varHost = funcGetHost(pUrl);
      if (clsFunction.IsEmpty(varHost)) return ESecureTransportEngine.Auto;

      string varObjKey = funcGetParamKey(varHost);

      // 1. Cache em memória
      string varValue;
      if (!_PreferenceCache.TryGetValue(varObjKey, out varValue))
      {
        // 2. Cache miss → consulta Parameter
        try
        {
          varValue = await new clsDataParameter().funcGetAsync(pStrKey: varObjKey, pBolForceDbRead: true);
        }
        catch
        {
          varValue = string.Empty;
        }
        // A failed or empty read is cached as empty. The host then resolves to Auto until
        // funcSetPreferredEngineAsync stores a value or the process restarts, because later calls
        // never reread the database.
        _PreferenceCache.TryAdd(varObjKey, clsFunction.funcGetValue(varValue, ""));
      }

      // Unknown text maps to Auto.
      return funcParseEngine(varValue);
    }

    /// <summary>
    /// Persiste a preferência do engine para o host (insert-if-not-exists no DataParameter).
    /// Report cada passo em clsReturn.
    /// Skip silencioso se pEngine = Auto ou host vazio.
    /// </summary>
    public static async Task<clsReturn> funcSetPreferredEngineAsync(string pUrl, ESecureTransportEngine pEngine)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      varclsReturnFunc.AddValue(new clsValue("Persisted", false));
      varclsReturnFunc.AddValue(new clsValue("CacheUpdated", false));
      varclsReturnFunc.AddValue(new clsValue("Skipped", false));

      string varHost = funcGetHost(pUrl);
      if (clsFunction.IsEmpty(varHost))
      {
        varclsReturnFunc.AddValue(new clsValue("Skipped", true));
        varclsReturnFunc.AddValue(new clsValue("SkipReason", "invalid-url"));
        return varclsReturnFunc;
      }

      // Auto is never persisted; funcSerialiseEngine would yield an empty string for it.
      if (pEngine == ESecureTransportEngine.Auto)
      {
        varclsReturnFunc.AddValue(new clsValue("Skipped", true));
        varclsReturnFunc.AddValue(new clsValue("SkipReason", "engine-auto"));
        return varclsReturnFunc;
      }

      string varObjKey = funcGetParamKey(varHost);
      string varValue  = funcSerialiseEngine(pEngine);

      // Se o valor já está em cache e é o mesmo → noop
      string varCached;
      // Only the in-memory value is compared. A value already in the database but not yet cached
      // is written again.
      _PreferenceCache.TryGetValue(varObjKey, out varCached);
      if (clsFunction.IsEqual(varCached, varValue))
      {
        varclsReturnFunc.AddValue(new clsValue("Skipped", true));
        varclsReturnFunc.AddValue(new clsValue("SkipReason", "same-value"));
        return varclsReturnFunc;
      }

      // Atualiza cache em memória imediatamente
      _PreferenceCache.AddOrUpdate(varObjKey, varValue, (k, v) => varValue);
      varclsReturnFunc.AddValue(new clsValue("CacheUpdated", true));

      try
      {
        clsDataParameter varclsDataParameter = new clsDataParameter();
        await varclsDataParameter.funcSetAsync(pStrKey: varObjKey, pStrValue: varValue);
        varclsReturnFunc.AddValue(new clsValue("Persisted", true));
      }
      catch (Exception err)
      {
        varclsReturnFunc.AddMessage(new clsMessage("W", "9999",
          "Could not persist SecureTransport preference for host '" + varHost + "': " + err.Message,
          err, ""));
      }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Indica se a mensagem do retorno caracteriza um erro de handshake TLS / certificado / canal
    /// seguro que admite reprocessamento via BouncyCastle.
    /// </summary>
    public static bool funcIsFallbackError(clsReturn pclsReturn)
    {
      if (pclsReturn == null) return false;

      // Only the first error message is examined, so later messages cannot trigger the fallback.
      string varFirstMessage = pclsReturn.FirstErrorMessage();
      if (clsFunction.IsEmpty(varFirstMessage)) return false;

      return funcIsFallbackError(varFirstMessage);
    }

    /// <summary>
    /// Indica se o StatusCode do retorno caracteriza uma indisponibilidade transitória do
    /// serviço (5xx, 502, 503, 504). Usado pela camada de retry da rotina de transporte.
    /// </summary>
    public static bool funcIsTransientFailure(clsReturn pclsReturn)
    {
      if (pclsReturn == null) return false;

      object varStatus = pclsReturn.GetObject("StatusCode");
      // StatusCode counts only when it is stored as a boxed int. A string or long falls through to
      // the message check.
      if (varStatus is int && funcIsTransientStatusCode((int)varStatus)) return true;

      if (pclsReturn.Messages != null)
      {
        foreach (clsMessage msg in pclsReturn.Messages)
        {
          // Any one message is enough, not just the first.
          if (msg != null && funcIsTransientMessage(clsFunction.funcGetValue(msg.Message, ""))) return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Indica se o HTTP StatusCode é considerado uma falha transitória pela política.
    /// </summary>
    public static bool funcIsTransientStatusCode(int pStatusCode)
    {
      // 500 itself is not listed, so a plain internal server error is not retried. 408 and 425
      // from the 4xx range are retried.
      switch (pStatusCode)
      {
        case 408:
        case 425:
        case 501:
        case 502:
        case 503:
        case 504:
        case 505:
        case 507:
        case 508:
        case 509:
        case 511:
        case 520:
        case 521:
        case 522:
        case 523:
        case 524:
        case 525:
        case 526:
        case 527:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Indica se a mensagem sinaliza uma falha transitória (timeout, conexão interrompida,
    /// serviço indisponível) que admite nova tentativa.
    /// </summary>
    public static bool funcIsTransientMessage(string pMessage)
    {
      if (clsFunction.IsEmpty(pMessage)) return false;

      // Patterns are matched against the cleaned, upper-cased text, so new patterns must be
      // written in upper case.
      string varNorm = clsFunction.funcClearSpecialCaracter(pMessage).ToUpper();

      return (clsFunction.Contains(varNorm, "TENTE NOVAMENTE"))
        || (clsFunction.Contains(varNorm, "TEMPO DE REPOSTA"))
        || (clsFunction.Contains(varNorm, "RESPOSTA SUPERIOR"))
        || (clsFunction.Contains(varNorm, "ERROR_NO_SLOT_AVAILABLE"))
        || (clsFunction.Contains(varNorm, "FALHA NAO TRATADA"))
        || (clsFunction.Contains(varNorm, "ERRO NAO CATALOGADO"))
        || (clsFunction.Contains(varNorm, "INFORMACAO NAO RETORNADA"))
        || (clsFunction.Contains(varNorm, "TIMEOUT"))
        || (clsFunction.Contains(varNorm, "CONNECTFAILURE"))
        || (clsFunction.Contains(varNorm, "CONNECTIONCLOSED"))
        || (clsFunction.Contains(varNorm, "KEEPALIVEFAILURE"))
        || (clsFunction.Contains(varNorm, "RECEIVEFAILURE"))
        || (clsFunction.Contains(varNorm, "SENDFAILURE"))
        || (clsFunction.Contains(varNorm, "NAMERESOLUTIONFAILURE"))
        || (clsFunction.Contains(varNorm, "PIPELINEFAILURE"))
        || (clsFunction.Contains(varNorm, "WSAECONNRESET"))
        || (clsFunction.Contains(varNorm, "WSAECONNABORTED"))
        || (clsFunction.Contains(varNorm, "WSAETIMEDOUT"));
    }

    /// <summary>
    /// Indica se o texto da mensagem sugere que o SChannel falhou numa conexão onde
    /// o BouncyCastle tende a ter sucesso (handshake TLS, canal seguro, certificado inválido).
    /// </summary>
    public static bool funcIsFallbackError(string pMessage)
    {
      if (clsFunction.IsEmpty(pMessage)) return false;

      // This uses the same normalisation as funcIsTransientMessage, which is why hex codes are
      // written with an upper-case "0X". "SCHANNEL" matches any message naming SChannel, not only
      // handshake failures.
      string varNorm = clsFunction.funcClearSpecialCaracter(pMessage).ToUpper();

      return (clsFunction.Contains(varNorm, "CANAL SEGURO"))
        || (clsFunction.Contains(varNorm, "SECURE CHANNEL"))
        || (clsFunction.Contains(varNorm, "SECURECHANNELFAILURE"))
        || (clsFunction.Contains(varNorm, "NO CREDENTIALS ARE AVAILABLE"))
        || (clsFunction.Contains(varNorm, "NAO FOI POSSIVEL CRIAR UM CANAL"))
        || (clsFunction.Contains(varNorm, "AUTHENTICATIONEXCEPTION"))
        || (clsFunction.Contains(varNorm, "0X80090009"))
        || (clsFunction.Contains(varNorm, "2146893815"))
        || (clsFunction.Contains(varNorm, "NTE_BAD_FLAGS"))
        || (clsFunction.Contains(varNorm, "SCHANNEL"))
        || (clsFunction.Contains(varNorm, "WININET"))
        || (clsFunction.Contains(varNorm, "WINHTTPSENDREQUEST"));
    }

    /// <summary>
    /// Remove da resposta os buffers pesados (Body, BodyBytes, Headers, TransportLog) para liberar
    /// a memória imediatamente após o pós-processamento.
    /// </summary>
    public static clsReturn funcReleaseTransportBuffers(clsReturn pclsReturn)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      if ((pclsReturn == null) || (pclsReturn.Values == null))
      {
        varclsReturnFunc.AddValue(new clsValue("Skipped", true));
        varclsReturnFunc.AddValue(new clsValue("SkipReason", "null-argument"));
        return varclsReturnFunc;
      }

      try
      {
        // Values are removed in place from the caller's list, with case-insensitive name matching.
        // "HeadersBlock" is removed as well. Other values, such as StatusCode, stay.
        pclsReturn.Values.RemoveAll(r => (r != null)
          && (clsFunction.IsEqual(r.Name, "Body", true)
            || clsFunction.IsEqual(r.Name, "BodyBytes", true)
            || clsFunction.IsEqual(r.Name, "Headers", true)
            || clsFunction.IsEqual(r.Name, "HeadersBlock", true)
            || clsFunction.IsEqual(r.Name, "TransportLog", true)));

        varclsReturnFunc.AddValue(new clsValue("Released", true));
      }
      catch (Exception err)
      {
        varclsReturnFunc.AddMessage(new clsMessage("W", "9999",
          "Could not release SecureTransport response buffers: " + err.Message,
          err, ""));
      }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Persiste o protocolo de transporte que serviu uma chamada quando ele divergir do valor
    /// gravado em WebService.PROTOC (típico: configurado TLS1.3 e o serviço só suporta TLS1.2).
    /// Atualiza o banco e mantém a entidade em memória coerente com o protocolo usado.
    /// Skip silencioso quando o ProtocolUsed de pclsRetTransport for igual a
    /// pclsWebService.PROTOC ou ausente.
    /// </summary>
    public static async Task<clsReturn> funcSyncWebServiceProtocolAsync(WebService pclsWebService, clsReturn pclsRetTransport)
    {
      clsReturn varclsReturnFunc = new clsReturn();

      if ((pclsWebService == null) || (pclsRetTransport == null))
      {
        varclsReturnFunc.AddValue(new clsValue("Skipped", true));
        varclsReturnFunc.AddValue(new clsValue("SkipReason", "null-argument"));
        return varclsReturnFunc;
      }

      string varProtocolUsed = pclsRetTransport.GetValue("ProtocolUsed");
      if (clsFunction.IsEmpty(varProtocolUsed))
      {
        varclsReturnFunc.AddValue(new clsValue("Skipped", true));
        varclsReturnFunc.AddValue(new clsValue("SkipReason", "no-protocol-used"));
        return varclsReturnFunc;
      }

      if (clsFunction.IsEqual(pclsWebService.PROTOC, varProtocolUsed))
      {
        varclsReturnFunc.AddValue(new clsValue("Skipped", true));
        varclsReturnFunc.AddValue(new clsValue("SkipReason", "same-value"));
        return varclsReturnFunc;
      }

      // Atualiza entidade em memória para refletir o protocolo efetivamente usado
      pclsWebService.PROTOC = varProtocolUsed;

      try
      {
        clsDataWebService varclsDataWebService = new clsDataWebService();
        await varclsDataWebService.funcUpdateAsync(pclsWebService);
        varclsReturnFunc.AddValue(new clsValue("Persisted", true));
      }
      catch (Exception err)
      {
        varclsReturnFunc.AddMessage(new clsMessage("W", "9999",
          "Could not persist WebService.PROTOC '" + varProtocolUsed + "' for webservice '"
            + pclsWebService.WBSIDN + "': " + err.Message, err, ""));
      }

      return varclsReturnFunc;
    }

    /// <summary>
    /// Decide se o response carrega conteúdo textual (XML/SOAP) que vale a versão de texto
    /// ser materializada. Para PDF, compactados, imagem, vídeo e áudio retorna false.
    /// Quando ContentType é vazio o helper assume texto.
    /// </summary>
    public static bool funcShouldMaterialiseBodyText(string pContentType)
    {
      if (clsFunction.IsEmpty(pContentType)) return true;

      string varLower = pContentType.ToLowerInvariant();

      // Application types use Contains, so parameters like "; charset=..." still match. Image,
      // video and audio are matched by prefix, e.g. "Image/PNG" lowercases to "image/png" and
      // returns false.
      if (varLower.Contains("application/pdf")) return false;
      if (varLower.Contains("application/octet-stream")) return false;
      if (varLower.Contains("application/zip")) return false;
      if (varLower.Contains("application/x-zip")) return false;
      if (varLower.Contains("application/gzip")) return false;
      if (varLower.Contains("application/x-gzip")) return false;
      if (varLower.StartsWith("image/")) return false;
      if (varLower.StartsWith("video/")) return false;
      if (varLower.StartsWith("audio/")) return false;

      return true;
    }

    /// <summary>
    /// Lê a chave "TransportAttempts" do clsReturn (List&lt;string&gt;) e devolve uma string
    /// pronta para uso em logs / mensagens operacionais. Vazio se ausente.
    /// </summary>
    public static string funcFormatTransportAttempts(clsReturn pclsReturn)
    {
      if (pclsReturn == null) return string.Empty;
      // A missing key, or a value of any type other than List<string>, yields an empty string.
      return funcFormatAttempts(pclsReturn.GetObject("TransportAttempts") as System.Collections.Generic.List<string>);
    }

    /// <summary>
    /// Formata uma lista de tentativas em uma estrutura legível, séria para log / mensagem ao
    /// usuário (uma linha por tentativa). Retorna string vazia se a lista for nula ou vazia.
    /// </summary>
    public static string funcFormatAttempts(System.Collections.Generic.List<string> pAttempts)
    {
      if (pAttempts == null || pAttempts.Count == 0) return string.Empty;

      System.Text.StringBuilder varSb = new System.Text.StringBuilder();
      for (int i = 0; i < pAttempts.Count; i++)
      {
        // Empty entries are skipped and lines are joined without a trailing newline, e.g. ["a",
        // "", "b"] gives "  - a" and "  - b" on two lines.
        if (clsFunction.IsEmpty(pAttempts[i])) continue;
        if (varSb.Length > 0) varSb.Append(Environment.NewLine);
        varSb.Append("  - ").Append(pAttempts[i]);
      }

      return varSb.ToString();
    }

    internal static string funcGetHost(string pUrl)
    {
      if (clsFunction.IsEmpty(pUrl)) return string.Empty;
      try
      {
        // A relative or malformed URL throws and yields an empty host. Callers treat that host as
        // Auto or skip the call.
        return new Uri(pUrl).Host;
      }
      catch
      {
        return string.Empty;
      }
    }

    private static string funcGetParamKey(string pHost)
    {
      return "SecureTransportEngine-" + pHost;
    }

    private static ESecureTransportEngine funcParseEngine(string pValue)
    {
      string varText = clsFunction.funcGetValue(pValue, "");
      if (clsFunction.IsEmpty(varText)) return ESecureTransportEngine.Auto;
      if (clsFunction.IsEqual(varText, KBouncyCastle, true)) return ESecureTransportEngine.BouncyCastle;
      if (clsFunction.IsEqual(varText, KSChannel,     true)) return ESecureTransportEngine.SChannel;
      return ESecureTransportEngine.Auto;
    }

    private static string funcSerialiseEngine(ESecureTransportEngine pEngine)
    {
      switch (pEngine)
      {
        case ESecureTransportEngine.SChannel:     return KSChannel;
        case ESecureTransportEngine.BouncyCastle: return KBouncyCastle;
        default:                                   return string.Empty;
      }
    }
  }
}
