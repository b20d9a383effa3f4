namespace util.fiscal.io
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading.Tasks;
    using HtmlAgilityPack;

    /// <summary>
    /// Navegação por páginas dos portais da SEFAZ (consulta de NF-e, CF-e SAT) com o certificado do
    /// contribuinte: GET e POST de formulário mantendo os cookies da sessão. Cada resposta volta num
    /// clsReturn com os valores "HtmlCode" (texto da página), "CookieData" (CookieContainer) e
    /// "PageRet" (endereço final da página, depois dos redirecionamentos).
    /// </summary>
    public class clsWebRequest
    {
        private readonly X509Certificate _Certificate;
        private readonly int _TimeOutMs;
        private readonly IWebProxy _Proxy;

        /// <summary>
        /// User-Agent enviado nas requisições
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="pCertificate">Certificado do contribuinte (autenticação TLS); pode ser nulo</param>
        /// <param name="pTimeOutSeconds">Tempo limite de cada requisição, em segundos</param>
        /// <param name="pProxy">Proxy; nulo = o padrão do sistema</param>
        public clsWebRequest(X509Certificate pCertificate, double pTimeOutSeconds, IWebProxy pProxy = null)
        {
            _Certificate = pCertificate;
            _TimeOutMs = (int)Math.Max(1000, pTimeOutSeconds * 1000);
            _Proxy = pProxy;
        }

        private HttpWebRequest funcCreate(string pUrl, CookieContainer pCookie, bool pAllowRedirect)
        {
            var varRequest = (HttpWebRequest)WebRequest.Create(pUrl);
            varRequest.CookieContainer = pCookie ?? new CookieContainer();
            varRequest.AllowAutoRedirect = pAllowRedirect;
            varRequest.Timeout = _TimeOutMs;
            varRequest.ReadWriteTimeout = _TimeOutMs;
            varRequest.UserAgent = UserAgent;
            varRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            varRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (_Proxy != null) varRequest.Proxy = _Proxy;
            if (_Certificate != null) varRequest.ClientCertificates.Add(_Certificate);
            return varRequest;
        }

        private static async Task<clsReturn> funcReadAsync(HttpWebRequest pRequest)
        {
            var varclsReturnFunc = new clsReturn();
            HttpWebResponse varResponse = null;
            try
            {
                try
                {
                    varResponse = (HttpWebResponse)await pRequest.GetResponseAsync();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    // Página de erro do servidor: o texto também é devolvido para a leitura da mensagem.
                    varResponse = (HttpWebResponse)ex.Response;
                    varclsReturnFunc.AddError(((int)varResponse.StatusCode).ToString(), "HTTP " + (int)varResponse.StatusCode + " " + varResponse.StatusDescription + ". " + pRequest.RequestUri, ex);
                }

                string varHtml;
                using (Stream varStream = varResponse.GetResponseStream())
                using (var varReader = new StreamReader(varStream, funcGetEncoding(varResponse.CharacterSet), true))
                {
                    varHtml = await varReader.ReadToEndAsync();
                }

                varclsReturnFunc.AddValue("HtmlCode", varHtml);
                varclsReturnFunc.AddValue("CookieData", pRequest.CookieContainer);
                varclsReturnFunc.AddValue("PageRet", varResponse.ResponseUri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message + ". " + pRequest.RequestUri, ex, ""));
            }
            finally
            {
                varResponse?.Dispose();
            }
            return varclsReturnFunc;
        }

        private static Encoding funcGetEncoding(string pCharset)
        {
            try { return clsFunction.IsEmpty(pCharset) ? Encoding.UTF8 : Encoding.GetEncoding(pCharset.Trim('"')); }
            catch (ArgumentException) { return Encoding.UTF8; }
        }

        /// <summary>
        /// Requisição GET
        /// </summary>
        /// <param name="pUrl">Endereço</param>
        /// <param name="pCookie">Cookies da sessão (nulo = nova sessão)</param>
        /// <param name="pAllowRedirect">Segue redirecionamentos</param>
        public async Task<clsReturn> funcGetAsync(string pUrl, CookieContainer pCookie = null, bool pAllowRedirect = true)
        {
            try
            {
                var varRequest = funcCreate(pUrl, pCookie, pAllowRedirect);
                varRequest.Method = "GET";
                return await funcReadAsync(varRequest);
            }
            catch (Exception ex)
            {
                var varclsReturnFunc = new clsReturn();
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message + ". " + pUrl, ex, ""));
                return varclsReturnFunc;
            }
        }

        /// <summary>
        /// Requisição POST de formulário (application/x-www-form-urlencoded)
        /// </summary>
        /// <param name="pUrl">Endereço</param>
        /// <param name="pCookie">Cookies da sessão</param>
        /// <param name="pAllowRedirect">Segue redirecionamentos</param>
        /// <param name="pPostData">Campos já codificados ("a=1&amp;b=2")</param>
        /// <param name="pReferer">Página de origem (vazio = não envia)</param>
        public async Task<clsReturn> funcPostAsync(string pUrl, CookieContainer pCookie, bool pAllowRedirect, string pPostData, string pReferer = "")
        {
            try
            {
                var varRequest = funcCreate(pUrl, pCookie, pAllowRedirect);
                varRequest.Method = "POST";
                varRequest.ContentType = "application/x-www-form-urlencoded";
                if (!clsFunction.IsEmpty(pReferer)) varRequest.Referer = pReferer;
                byte[] varBody = Encoding.UTF8.GetBytes(pPostData ?? "");
                varRequest.ContentLength = varBody.Length;
                using (Stream varStream = await varRequest.GetRequestStreamAsync())
                {
                    await varStream.WriteAsync(varBody, 0, varBody.Length);
                }
                return await funcReadAsync(varRequest);
            }
            catch (Exception ex)
            {
                var varclsReturnFunc = new clsReturn();
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message + ". " + pUrl, ex, ""));
                return varclsReturnFunc;
            }
        }

        /// <summary>
        /// Cookies da sessão de uma resposta (um novo contêiner quando não há)
        /// </summary>
        public CookieContainer funcGetCookie(clsReturn pclsReturn)
        {
            return pclsReturn?.GetObject<CookieContainer>("CookieData") ?? new CookieContainer();
        }

        /// <summary>
        /// Endereço final da página de uma resposta
        /// </summary>
        public string funcGetPageRet(clsReturn pclsReturn)
        {
            return clsFunction.funcGetValue(pclsReturn?.GetValue("PageRet"), "");
        }

        /// <summary>
        /// Documento HTML de um texto
        /// </summary>
        public HtmlDocument funcGetHtmlDoc(string pHtmlCode)
        {
            var varDoc = new HtmlDocument();
            varDoc.LoadHtml(pHtmlCode ?? "");
            return varDoc;
        }

        /// <summary>
        /// Campos ocultos do formulário da página (estado ASP.NET: __VIEWSTATE, __EVENTVALIDATION...)
        /// codificados para o POST ("nome=valor&amp;...").
        /// </summary>
        /// <param name="pHtmlCode">Texto da página</param>
        /// <param name="pEventTarget">Inclui __EVENTTARGET da página (false quando o chamador o acrescenta)</param>
        /// <param name="pEventArgument">Inclui __EVENTARGUMENT da página (false quando o chamador o acrescenta)</param>
        public string funcGetPostData(string pHtmlCode, bool pEventTarget = true, bool pEventArgument = true)
        {
            var varNodes = funcGetHtmlDoc(pHtmlCode).DocumentNode.SelectNodes("//input[@type='hidden' or @type='HIDDEN']");
            if (varNodes == null) return string.Empty;
            var varFields = varNodes
                .Select(r => new { Name = r.GetAttributeValue("name", ""), Value = WebUtility.HtmlDecode(r.GetAttributeValue("value", "")) })
                .Where(r => !clsFunction.IsEmpty(r.Name))
                .Where(r => pEventTarget || !clsFunction.IsEqual(r.Name, "__EVENTTARGET"))
                .Where(r => pEventArgument || !clsFunction.IsEqual(r.Name, "__EVENTARGUMENT"))
                .Select(r => WebUtility.UrlEncode(r.Name) + "=" + WebUtility.UrlEncode(r.Value));
            return string.Join("&", varFields);
        }

        /// <summary>
        /// Valor (como está no HTML) do campo de formulário pelo nome ou id
        /// </summary>
        public string funcGetFormFieldValue(HtmlDocument pHtmlDoc, string pFieldName)
        {
            var varNode = pHtmlDoc?.DocumentNode.SelectSingleNode("//input[@name='" + pFieldName + "' or @id='" + pFieldName + "']");
            return varNode?.GetAttributeValue("value", "") ?? string.Empty;
        }

        /// <summary>
        /// Atributo (ex.: "action") do formulário pelo nome ou id
        /// </summary>
        public string funcGetFormHeaderValue(HtmlDocument pHtmlDoc, string pFormName, string pAttribute)
        {
            var varNode = pHtmlDoc?.DocumentNode.SelectSingleNode("//form[@name='" + pFormName + "' or @id='" + pFormName + "']");
            return WebUtility.HtmlDecode(varNode?.GetAttributeValue(pAttribute, "") ?? string.Empty);
        }

        /// <summary>
        /// Texto do painel de erro da página: elementos cujo id ou classe fala em erro
        /// ("lblErro", "msgErro", "alert-danger", "validation-summary-errors"); vazio quando não há.
        /// </summary>
        public string funcGetError(HtmlDocument pHtmlDoc)
        {
            var varNodes = pHtmlDoc?.DocumentNode.SelectNodes(
                "//*[contains(translate(@id,'ERO','ero'),'erro') or contains(translate(@class,'ERO','ero'),'erro')" +
                " or contains(@class,'alert-danger') or contains(@class,'validation-summary-errors')]");
            if (varNodes == null) return string.Empty;
            foreach (HtmlNode varNode in varNodes)
            {
                string varText = clsFunction.funcClearDoubleSpace(clsFunction.funcClearBreakLine(WebUtility.HtmlDecode(varNode.InnerText))).Trim();
                if (!clsFunction.IsEmpty(varText)) return varText;
            }
            return string.Empty;
        }

        /// <summary>
        /// Mensagem de erro de uma página do portal do CF-e SAT (ver funcGetError)
        /// </summary>
        public string funcGetErrorComSat(string pHtmlCode)
        {
            return funcGetError(funcGetHtmlDoc(pHtmlCode));
        }

        /// <summary>
        /// Retorno com a mensagem de erro da página do portal do CF-e SAT (sem erro = retorno vazio)
        /// </summary>
        public clsReturn funcGetCFeSatMessage(string pHtmlCode)
        {
            var varclsReturnFunc = new clsReturn();
            string varError = funcGetErrorComSat(pHtmlCode);
            if (!clsFunction.IsEmpty(varError)) varclsReturnFunc.AddError(varError);
            return varclsReturnFunc;
        }
    }
}
