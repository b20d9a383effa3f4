/*
 * Talks to the Omie API for a channel: it lists fiscal documents by period and imports the XML of
 * a single document. Both public calls build a clsOmiePostRootModel and pass it to
 * funcApiPostAsync; its call names the API method, its param holds one payload, and its app key
 * and secret come from the channel. funcApiPostAsync serializes the model and posts it through a
 * cached HttpClient keyed by URL and channel ID, walking the TLS protocol list from clsSrvGeral.
 * It turns the response into messages plus "Request" and "Response" values. Document models 55,
 * 57, 67, 69, 65 and 59 select the URL, the method name and the payload class, and these three
 * mappings have to agree.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Data;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using Newtonsoft.Json;

using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
  public class clsOmieService
  {
    #region Atributos Privados
    /// <summary>
    /// These three constants are sent in every import payload as the application's name, version
    /// and id.
    /// </summary>
    private const string _constAppNome = "Fiscal.io Monitor";
    private const string _constAppVersao = "1.0.0.0";
    private const string _constAppId = "ZalsaRiaMonitor";
    /// <summary>
    /// Page size sent as nRegPorPagina on listings; callers move through pages with pPageStart.
    /// </summary>
    private const long _constRegPerPage = 50;
    /// <summary>
    /// Maps a channel type and a DF-e type to a document model code.
    /// </summary>
    private clsDataChannelPointer _clsDataChannelPointer = new clsDataChannelPointer();
    #endregion
    #region Doc.In - DF-e Listing

    /// <summary>
    /// Lists one page of documents emitted between the dates. The URL is the same for every model;
    /// the model, direction and page go into the payload.
    /// </summary>
    public async Task<clsReturn> funcGetDocListAsync(Channel pclsChannel, string pDFeType, string pBeginDate, string pEndOfDate, long pPageStart)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        string varDocModel = _clsDataChannelPointer.funcGetDFeModel(pclsChannel.TypeInt, pDFeType);
        string varUrlEndPoint = funcGetUrlToXml(varDocModel);
        clsOmiePostRootModel varclsModel = funcCreateGetDFeListModel(pclsChannel, pDFeType, pBeginDate, pEndOfDate, pPageStart);

        varclsReturnFunc = await funcApiPostAsync(pclsChannel, varUrlEndPoint, varclsModel);
      }
      catch (Exception ex)
      {
        varclsReturnFunc.AddException(ex);
      }
      return varclsReturnFunc;
    }
    /// <summary>
    /// Imports the XML file at pFilePath under the document's model. The document is serialized and
    /// read back, and the method returns an empty clsReturn with no error when either step gives
    /// nothing.
    /// </summary>
    public async Task<clsReturn> funcPostDocItemAsync(Channel pclsChannel, Document pclsDoc, string pFilePath)
    {
      clsReturn varclsReturnFunc = new clsReturn();
      try
      {
        string varDocJson = Newtonsoft.Json.JsonConvert.SerializeObject(pclsDoc);
        if (clsFunction.IsEmpty(varDocJson))
        {
          return varclsReturnFunc;
        }
        Document varDocRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<Document>(varDocJson);
        if (varDocRequest == null)
        {
          return varclsReturnFunc;
        }
        // A file read error is caught and recorded in the result.
        string varXmlContent = System.IO.File.ReadAllText(pFilePath);
        // Escaping happens before the payload is built, so the MD5 in the payload covers the
        // escaped text, not the file as read.
        varXmlContent = funcEncodeXml(varXmlContent);

        // A model outside 55, 57, 67, 69, 65 and 59 yields an empty URL and a payload whose param
        // list is empty.
        string varUrlEndPoint = funcGetUrlToDFe(pclsDoc.Model);
        clsOmiePostRootModel varclsModel = funcCreatePostDFeModel(pclsChannel, pclsDoc, varXmlContent);

        varclsReturnFunc = await funcApiPostAsync(pclsChannel, varUrlEndPoint, varclsModel);
      }
      catch (Exception ex)
      {
        varclsReturnFunc.AddException(ex);
      }
      return varclsReturnFunc;
    }
    #endregion
    #region Api.Post Method

    /// <summary>
    /// Posts pclsObject as JSON and returns messages plus "Request" (the JSON sent) and "Response"
    /// (the body as a string). Unlike the Mercado Livre GET there is a single pass and no token
    /// handling, because the credentials travel in the body.
    /// </summary>
    private async Task<clsReturn> funcApiPostAsync(Channel pclsChannel, string pUrlEndPoint, object pclsObject)
    {
      var varclsReturnFunc = new clsReturn();
      try
      {
        // Cache key for the shared HttpClient, giving one client per endpoint and channel.
        var varClientIdent = pUrlEndPoint + "-" + pclsChannel.ID;

        var varDocRequest = string.Empty;
        var varHttpResponse = new HttpResponseMessage();

        var varProtocList = await clsSrvGeral.funcGetWebProtListAsync(pUrlEndPoint, true);

        // A TLS/SSL failure moves on to the next protocol, while any other exception drops the
        // client and returns at once. The first protocol that gets a response stops the loop.
        foreach (var varclsItem in varProtocList)
        {
          try
          {
            var varHttpClient = clsHttpClientManager.Get(varClientIdent);
            if (varHttpClient == null)
            {
              var varHandler = new HttpClientHandler() { Proxy = await clsProxyService.funcGetWebProxyAsync() };
              varHttpClient = clsHttpClientManager.Get(varClientIdent, varHandler);
              varHttpClient.Timeout = await clsSrvGeral.funcGetWebTimeOutAsync();
              varHttpClient.DefaultRequestHeaders.Accept.Clear();
              varHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

              // This is a static setting for the whole process, and it is applied only when a new
              // client is created.
              System.Net.ServicePointManager.SecurityProtocol = varclsItem;
            }

            varDocRequest = Newtonsoft.Json.JsonConvert.SerializeObject(pclsObject);

            var varStringContent = new StringContent(varDocRequest, Encoding.UTF8, "application/json");
            // Blanking CharSet drops the charset parameter, so the Content-Type header goes out as
            // application/json alone.
            varStringContent.Headers.ContentType.CharSet = "";

            varHttpResponse = await varHttpClient.PostAsync(pUrlEndPoint, varStringContent);
            // Clears protocol errors from earlier attempts and records this protocol as the
            // working one for the URL.
            varclsReturnFunc.Clear();
            await clsSrvGeral.funcSetWebProtAsync(pUrlEndPoint, varclsItem);
          }
          catch (Exception ex)
          {
            if (clsFunction.funcIsTlsSslError(ex))
            {
              varclsReturnFunc.AddError(string.Format("Error on funcApiPostAsync to use protocol {0}.", varclsItem), ex);
            }
            else
            {
              varclsReturnFunc.AddException(ex);
              util.fiscal.io.clsHttpClientManager.Remove(varClientIdent);
              return varclsReturnFunc;
            }
            util.fiscal.io.clsHttpClientManager.Remove(varClientIdent);
          }
          if (!varclsReturnFunc.HasError)
          {
            break;
          }
        }
        if (varclsReturnFunc.HasError)
        {
          return varclsReturnFunc;
        }

        // Gets the body as a string, empty on a failed read. The response is disposed here, but
        // its status code is still read below.
        var varResponse = await funcGetResponseContentAsync(varHttpResponse, true);
        varclsReturnFunc.AddValue(new clsValue("Request", varDocRequest));

        var varStatusCode = varHttpResponse.StatusCode.ToString().ToUpper();
        var varStatusDescription = System.Web.HttpWorkerRequest.GetStatusDescription(Convert.ToInt32(varHttpResponse.StatusCode));

        // A 404 comes back as an S message with no Response value.
        if (clsFunction.IsEqual(varStatusCode, "NOTFOUND"))
        {
          varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varStatusDescription, null, ""));
          return varclsReturnFunc;
        }
        //--> Caso o Emissor esteja cadastrado erroneamente no omie, ele retorna este erro e não o HttpBadRequest
        if (clsFunction.Contains(varResponse, "SOAP-ENV:Client-5113"))
        {
          // The body is kept with an S message and flow continues into the success path. This case
          // therefore ends with two S messages and a Response value, whatever the HTTP status was.
          varStatusDescription = varStatusDescription + Environment.NewLine + varResponse;
          varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varStatusDescription, null, ""));
        }
        else if (!varHttpResponse.IsSuccessStatusCode)
        {
          // Other failures return two E messages: one with the status and the body, and a 9999
          // entry naming the URL.
          varStatusDescription = varStatusDescription + Environment.NewLine + varResponse;
          varclsReturnFunc.AddMessage(new clsMessage("E", varStatusCode, varStatusDescription, null, ""));

          var varclsMessage = new clsMessage("E", "9999", "Metodo PostAsync -> " + pUrlEndPoint, null, "");
          varclsReturnFunc.AddMessage(varclsMessage);
          return varclsReturnFunc;
        }
        varclsReturnFunc.AddMessage(new clsMessage("S", varStatusCode, varStatusDescription, null, ""));
        varclsReturnFunc.AddValue(new clsValue("Response", varResponse));
      }
      catch (Exception ex)
      {
        varclsReturnFunc.AddException(ex);
      }
      return varclsReturnFunc;
    }
    /// <summary>
    /// Reads the body as a string and disposes the response when pDispose is true. A null response
    /// or a failed read gives an empty string.
    /// </summary>
    private async Task<string> funcGetResponseContentAsync(HttpResponseMessage pHttpResponse, bool pDispose)
    {
      string varContent = string.Empty;
      try
      {
        if (pHttpResponse == null)
        {
          return string.Empty;
        }
        varContent = await pHttpResponse.Content.ReadAsStringAsync();
      }
      catch
      {
        varContent = string.Empty;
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
    /// Strips ^ ~ ´ ` and backslash, and turns &amp; &lt; &gt; ' " | into entities. &amp; is
    /// replaced first, so the entities added after it are not escaped a second time. Example:
    /// a&amp;&lt;b&gt;|c\ becomes a&amp;amp;&amp;lt;b&amp;gt;&amp;#124;c.
    /// </summary>
    public string funcEncodeXml(string pContent)
    {
      return clsFunction.funcGetValue(pContent, "")
                         .Replace("^", "")
                         .Replace("~", "")
                         .Replace("´", "")
                         .Replace("`", "")
                         .Replace("&", "&amp;")
                         .Replace("<", "&lt;")
                         .Replace(">", "&gt;")
                         .Replace("'", "&apos;")
                         .Replace("\"", "&quot;")
                         .Replace("|", "&#124;")
                         .Replace("\\", "");
    }
    /// <summary>
    /// Turns the six entities back into characters; the characters that funcEncodeXml removed are
    /// not restored.
    /// </summary>
    public string funcDecodeXml(string pContent)
    {
      return clsFunction.funcGetValue(pContent, "")
                         .Replace("&amp;", "&")
                         .Replace("&lt;", "<")
                         .Replace("&gt;", ">")
                         .Replace("&apos;", "'")
                         .Replace("&quot;", "\"")
                         .Replace("&#124;", "|");
    }
    /// <summary>
    /// Model 55 goes to nfe, 57, 67 and 69 to cte, 65 to nfce, 59 to sat. Anything else gives an empty
    /// string.
    /// </summary>
    private string funcGetUrlToDFe(string pDocModel)
    {
      if (clsFunction.IsEqual(pDocModel, "55"))
      {
        return "https://app.omie.com.br/api/v1/produtos/nfe/";
      }
      else if (clsFunction.IsEqual(pDocModel, "57", "67", "69", false))
      {
        return "https://app.omie.com.br/api/v1/produtos/cte/";
      }
      else if (clsFunction.IsEqual(pDocModel, "65"))
      {
        return "https://app.omie.com.br/api/v1/produtos/nfce/";
      }
      else if (clsFunction.IsEqual(pDocModel, "59"))
      {
        return "https://app.omie.com.br/api/v1/produtos/sat/";
      }
      else
      {
        return string.Empty;
      }
    }
    /// <summary>
    /// Listings use one URL for every model, and pDocModel does not change it.
    /// </summary>
    private string funcGetUrlToXml(string pDocModel)
    {
      return "https://app.omie.com.br/api/v1/contador/xml/";
    }
    /// <summary>
    /// Gives the import method name for a model, grouped the same way as funcGetUrlToDFe. An
    /// unknown model gives an empty call.
    /// </summary>
    private string funcGetImportDFeItemObjType(string pDocModel)
    {
      if (clsFunction.IsEqual(pDocModel, "55"))
      {
        return "ImportarNFe";
      }
      else if (clsFunction.IsEqual(pDocModel, "57", "67", "69", false))
      {
        return "ImportarCTe";
      }
      else if (clsFunction.IsEqual(pDocModel, "65"))
      {
        return "ImportarNFCe";
      }
      else if (clsFunction.IsEqual(pDocModel, "59"))
      {
        return "ImportarCfeSat";
      }
      else
      {
        return string.Empty;
      }
    }
    /// <summary>
    /// Every model lists through the same ListarDocumentos call.
    /// </summary>
    private string funcGetExportDFeListObjType(string pDocModel)
    {
      return "ListarDocumentos";
    }
    /// <summary>
    /// Builds the listing payload for one page, with the fixed page size and the model resolved
    /// from the channel type.
    /// </summary>
    private clsOmiePostRootModel funcCreateGetDFeListModel(Channel pclsChannel, string pDFeType, string pBeginDate, string pEndOfDate, long pPageStart)
    {
      var varclsRoot = new clsOmiePostRootModel();
      var varDocModel = _clsDataChannelPointer.funcGetDFeModel(pclsChannel.TypeInt, pDFeType);
      varclsRoot.call = funcGetExportDFeListObjType(varDocModel);
      varclsRoot.param = new List<Object>();
      varclsRoot.app_key = pclsChannel.OmieAppKey;
      varclsRoot.app_secret = pclsChannel.OmieAppSecret;

      var varclsData = new clsOmieGetDFeListModel();
      varclsData.nPagina = pPageStart;
      varclsData.nRegPorPagina = _constRegPerPage;
      varclsData.dEmiInicial = pBeginDate;
      varclsData.dEmiFinal = pEndOfDate;
      varclsData.cModelo = varDocModel;
      // A DF-e type containing IN is sent with cOperacao 0; any other type is sent with 1.
      if (clsFunction.Contains(pDFeType, "IN", true))
      {
        varclsData.cOperacao = "0";
      }
      else
      {
        varclsData.cOperacao = "1";
      }
      varclsRoot.param.Add(varclsData);
      return varclsRoot;
    }
    /// <summary>
    /// Builds the import payload with one model-specific object, and an unknown model leaves param
    /// empty. The MD5 is taken over pXmlContent as passed in, which funcPostDocItemAsync has
    /// already escaped.
    /// </summary>
    private clsOmiePostRootModel funcCreatePostDFeModel(Channel pclsChannel, Document pclsDoc, string pXmlContent)
    {
      var varclsRoot = new clsOmiePostRootModel();
      varclsRoot.call = funcGetImportDFeItemObjType(pclsDoc.Model);
      varclsRoot.param = new List<Object>();
      varclsRoot.app_key = pclsChannel.OmieAppKey;
      varclsRoot.app_secret = pclsChannel.OmieAppSecret;
      var varMd5Content = funcGerarMD5(pXmlContent);
      if (clsFunction.IsEqual(pclsDoc.Model, "55"))
      {
        var varclsData = new clsOmiePostNFeModel();
        varclsData.cAppNome = _constAppNome;
        varclsData.cAppVersao = _constAppVersao;
        varclsData.cAppId = _constAppId;
        varclsData.cChaveNFe = pclsDoc.Chave;
        varclsData.cXmlNFe = pXmlContent;
        varclsData.cMd5NFe = varMd5Content;
        // cOperacao depends only on whether Emitida is empty.
        if (clsFunction.IsEmpty(pclsDoc.Emitida))
        {
          varclsData.cOperacao = "21"; //Terceiros
        }
        else
        {
          varclsData.cOperacao = "11"; //Entrada
        }
        // The due date is sent as dDataPrevisao in day/month/four-digit-year form. When DVenc is
        // empty, today's local date is used instead.
        if (!clsFunction.IsEmpty(pclsDoc.DVenc))
        {
          varclsData.dDataPrevisao = clsFunction.funcGetDate(pclsDoc.DVenc).ToString("dd/MM/yyyy");
        }
        else
        {
          varclsData.dDataPrevisao = DateTime.Now.ToString("dd/MM/yyyy");
        }
        // NF-e takes these options as booleans, while the NFC-e and SAT payloads take N strings
        // for the same options.
        varclsData.lNaoMovEstoque = false;
        varclsData.lNaoGerarTitulo = false;
        varclsData.lNaoIncluirCliente = false;
        varclsData.lNaoIncluirProduto = false;
        varclsRoot.param.Add(varclsData);
      }
      else if (clsFunction.IsEqual(pclsDoc.Model, "57", "67", "69", false))
      {
        var varclsData = new clsOmiePostCTeModel();
        varclsData.cAppNome = _constAppNome;
        varclsData.cAppVersao = _constAppVersao;
        varclsData.cAppId = _constAppId;
        varclsData.cChaveCte = pclsDoc.Chave;
        varclsData.cXmlCte = pXmlContent;
        varclsData.cMd5Cte = varMd5Content;
        varclsRoot.param.Add(varclsData);
      }
      else if (clsFunction.IsEqual(pclsDoc.Model, "65"))
      {
        var varclsData = new clsOmiePostNFCeModel();
        varclsData.emiNome = _constAppNome;
        varclsData.emiVersao = _constAppVersao;
        varclsData.emiId = _constAppId;
        varclsData.chNFe = pclsDoc.Chave;
        varclsData.nfceXml = pXmlContent;
        varclsData.nfceMd5 = varMd5Content;
        varclsData.cNaoMovEstoque = "N";
        varclsData.cNaoGerarTitulo = "N";
        varclsData.cIncluirProduto = "N";
        varclsRoot.param.Add(varclsData);
      }
      else if (clsFunction.IsEqual(pclsDoc.Model, "59"))
      {
        var varclsData = new clsOmiePostCFeSatModel();
        varclsData.emiNome = _constAppNome;
        varclsData.emiVersao = _constAppVersao;
        varclsData.emiId = _constAppId;
        varclsData.chNFe = pclsDoc.Chave;
        varclsData.satXml = pXmlContent;
        varclsData.satMd5 = varMd5Content;
        varclsData.cNaoMovEstoque = "N";
        varclsData.cNaoGerarTitulo = "N";
        varclsData.cIncluirProduto = "N";
        varclsRoot.param.Add(varclsData);
      }
      return varclsRoot;
    }
    /// <summary>
    /// Hashes the UTF-8 bytes of input with MD5 and returns the 16 hash bytes as 32 lowercase hex
    /// characters.
    /// </summary>
    private string funcGerarMD5(string input)
    {
      using (var md5 = MD5.Create())
      {
        byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(input);
        byte[] hashBytes = md5.ComputeHash(inputBytes);

        // Converter os bytes do hash em uma string hexadecimal
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
      }
    }
    #endregion
  }
  #region Omie Get List DF-e Model
  /// <summary>
  /// Listing filter sent inside param. Property names are serialized as JSON keys unchanged, so
  /// renaming one changes the field the API receives.
  /// </summary>
  public class clsOmieGetDFeListModel
  {
    public long nPagina { get; set; }
    public long nRegPorPagina { get; set; }
    public string cModelo { get; set; }
    public string dEmiInicial { get; set; }
    public string dEmiFinal { get; set; }
    /// <summary>
    /// Defaults to 1; funcCreateGetDFeListModel sets it explicitly in both of its branches.
    /// </summary>
    public string cOperacao { get; set; } = "1";
  }
  /// <summary>
  /// Shape of a listing response: page numbers, record counts and the documents found.
  /// </summary>
  public class clsOmieGetDFeListHeaderModel
  {
    public int nPagina { get; set; }
    public int nTotPaginas { get; set; }
    public int nRegistros { get; set; }
    public int nTotRegistros { get; set; }
    public List<clsOmieGetDFeXmlItemModel> documentosEncontrados { get; set; }
  }
  /// <summary>
  /// One listed document, with its XML, key and status held as strings.
  /// </summary>
  public class clsOmieGetDFeXmlItemModel
  {
    public string cXml { get; set; }
    public string nChave { get; set; }
    public string cStatus { get; set; }
  }
  #endregion
  #region Omie Post Model - Classes para Serializar e Desserializar
  /// <summary>
  /// Envelope for every call: call names the API method, param holds the single payload object, and
  /// app_key and app_secret are copied from the channel.
  /// </summary>
  public class clsOmiePostRootModel
  {
    public string call { get; set; }
    public List<Object> param { get; set; }
    public string app_key { get; set; }
    public string app_secret { get; set; }
  }
  /// <summary>
  /// CT-e import payload, used for models 57, 67 and 69.
  /// </summary>
  public class clsOmiePostCTeModel
  {
    public string cAppNome { get; set; }
    public string cAppVersao { get; set; }
    public string cAppId { get; set; }
    public string cChaveCte { get; set; }
    public string cXmlCte { get; set; }
    public string cMd5Cte { get; set; }
  }
  /// <summary>
  /// NF-e import payload. dDataPrevisao and cOperacao are filled only for this model.
  /// </summary>
  public class clsOmiePostNFeModel
  {
    public string cAppNome { get; set; }
    public string cAppVersao { get; set; }
    public string cAppId { get; set; }
    public string cChaveNFe { get; set; }
    public string cXmlNFe { get; set; }
    public string cMd5NFe { get; set; }
    public string dDataPrevisao { get; set; }
    public string cOperacao { get; set; }
    public bool lNaoMovEstoque { get; set; }
    public bool lNaoGerarTitulo { get; set; } //Ponto de Atenção
    public bool lNaoIncluirCliente { get; set; }
    public bool lNaoIncluirProduto { get; set; }
  }
  /// <summary>
  /// NFC-e import payload. It uses emi-prefixed application fields and carries the key in chNFe.
  /// </summary>
  public class clsOmiePostNFCeModel
  {
    public string emiNome { get; set; }
    public string emiVersao { get; set; }
    public string emiId { get; set; }
    public string chNFe { get; set; }
    public string nfceXml { get; set; }
    public string nfceMd5 { get; set; }
    public string cNaoMovEstoque { get; set; }
    public string cNaoGerarTitulo { get; set; } //Ponto de Atenção
    public string cIncluirProduto { get; set; }
  }
  /// <summary>
  /// SAT import payload. It mirrors the NFC-e one but carries the XML and its hash in satXml and
  /// satMd5.
  /// </summary>
  public class clsOmiePostCFeSatModel
  {
    public string emiNome { get; set; }
    public string emiVersao { get; set; }
    public string emiId { get; set; }
    public string chNFe { get; set; }
    public string satXml { get; set; }
    public string satMd5 { get; set; }
    public string cNaoMovEstoque { get; set; }
    public string cNaoGerarTitulo { get; set; } //Ponto de Atenção
    public string cIncluirProduto { get; set; }
  }

  #endregion
}
