using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using HtmlAgilityPack;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Browser-like client for the tax-authority portals (ASP.NET pages): GET and form POST with
    /// the client certificate and a cookie session, and the readers of the returned page (hidden
    /// form state, fields, form action, error panels).
    /// Each request returns "HtmlCode" (the page), "CookieData" (the session cookies), "PageRet"
    /// (the address the page finally came from, after redirects) and "StatusCode".
    /// </summary>
    public class clsWebRequest
    {
        private X509Certificate _Certificate;
        private IWebProxy _Proxy;
        private int _TimeoutMs;

        public string UserAgent { get; set; } = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";

        public clsWebRequest(X509Certificate pCertificate, double pTimeoutSeconds, IWebProxy pProxy = null)
        {
            _Certificate = pCertificate;
            _TimeoutMs = (int)(pTimeoutSeconds * 1000);
            _Proxy = pProxy;
        }

        #region REQUESTS

        public Task<clsReturn> funcGetAsync(string pUrl, CookieContainer pCookie = null, bool pAllowRedirect = true)
        {
            return funcSendAsync("GET", pUrl, pCookie, pAllowRedirect, null, null);
        }

        /// <summary>Posts pPostData (application/x-www-form-urlencoded); pReferer, when given, is sent as the Referer.</summary>
        public Task<clsReturn> funcPostAsync(string pUrl, CookieContainer pCookie, bool pAllowRedirect, string pPostData, string pReferer = "")
        {
            return funcSendAsync("POST", pUrl, pCookie, pAllowRedirect, pPostData ?? "", pReferer);
        }

        private async Task<clsReturn> funcSendAsync(string pMethod, string pUrl, CookieContainer pCookie, bool pAllowRedirect, string pPostData, string pReferer)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            CookieContainer varCookie = pCookie ?? new CookieContainer();
            try
            {
                HttpWebRequest varRequest = (HttpWebRequest)WebRequest.Create(pUrl);
                varRequest.Method = pMethod;
                varRequest.CookieContainer = varCookie;
                varRequest.AllowAutoRedirect = pAllowRedirect;
                varRequest.UserAgent = UserAgent;
                varRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                varRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                if (_TimeoutMs > 0)
                {
                    varRequest.Timeout = _TimeoutMs;
                    varRequest.ReadWriteTimeout = _TimeoutMs;
                }
                if (_Proxy != null)
                    varRequest.Proxy = _Proxy;
                if (!clsFunction.IsEmpty(pReferer))
                    varRequest.Referer = pReferer;
                if (_Certificate != null)
                    varRequest.ClientCertificates.Add(_Certificate);

                if (pPostData != null)
                {
                    byte[] varBody = Encoding.UTF8.GetBytes(pPostData);
                    varRequest.ContentType = "application/x-www-form-urlencoded";
                    varRequest.ContentLength = varBody.Length;
                    using (Stream varStream = await varRequest.GetRequestStreamAsync())
                        await varStream.WriteAsync(varBody, 0, varBody.Length);
                }

                HttpWebResponse varResponse;
                try
                {
                    varResponse = (HttpWebResponse)await varRequest.GetResponseAsync();
                }
                catch (WebException varWebEx) when (varWebEx.Response is HttpWebResponse)
                {
                    // An error status still brings a page (often the portal's error panel).
                    varResponse = (HttpWebResponse)varWebEx.Response;
                    varclsReturnFunc.AddMessage(new clsMessage("E", ((int)varResponse.StatusCode).ToString(), varWebEx.Message + " " + pUrl));
                }

                using (varResponse)
                using (StreamReader varReader = new StreamReader(varResponse.GetResponseStream(), funcGetEncoding(varResponse.CharacterSet)))
                {
                    varclsReturnFunc.AddValue(new clsValue("HtmlCode", await varReader.ReadToEndAsync()));
                    varclsReturnFunc.AddValue(new clsValue("StatusCode", (int)varResponse.StatusCode));
                    varclsReturnFunc.AddValue(new clsValue("PageRet", varResponse.ResponseUri?.ToString() ?? pUrl));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", ex.Message + " " + pUrl, ex));
            }
            varclsReturnFunc.AddValue(new clsValue("CookieData", varCookie));
            return varclsReturnFunc;
        }

        private static Encoding funcGetEncoding(string pCharSet)
        {
            try
            {
                return clsFunction.IsEmpty(pCharSet) ? Encoding.UTF8 : Encoding.GetEncoding(pCharSet.Trim('"'));
            }
            catch (Exception)
            {
                return Encoding.UTF8;
            }
        }

        /// <summary>The address the returned page came from (after redirects).</summary>
        public string funcGetPageRet(clsReturn pclsReturn)
        {
            return clsFunction.funcGetValue(pclsReturn?.GetValue("PageRet"), "");
        }

        /// <summary>The session cookies of a request's result.</summary>
        public CookieContainer funcGetCookie(clsReturn pclsReturn)
        {
            return pclsReturn?.GetObject("CookieData") as CookieContainer ?? new CookieContainer();
        }

        #endregion

        #region PAGE READERS

        public HtmlDocument funcGetHtmlDoc(string pHtmlCode)
        {
            HtmlDocument varHtmlDoc = new HtmlDocument();
            varHtmlDoc.LoadHtml(pHtmlCode ?? "");
            return varHtmlDoc;
        }

        /// <summary>
        /// The page's form state as url-encoded "name=value" pairs: the hidden inputs (view state
        /// and the like), with pWithFields also the filled fields (text, selected options, text
        /// areas), with pWithChecked also the checked boxes and radios. Buttons, the postback
        /// target and its argument are left for the caller to add.
        /// </summary>
        public string funcGetPostData(string pHtmlCode, bool pWithFields = true, bool pWithChecked = true)
        {
            HtmlDocument varHtmlDoc = funcGetHtmlDoc(pHtmlCode);
            StringBuilder varSb = new StringBuilder();
            Action<string, string> funcAdd = (pName, pValue) =>
            {
                if (clsFunction.IsEmpty(pName) || clsFunction.IsEqual(pName, "__EVENTTARGET", "__EVENTARGUMENT", false))
                    return;
                if (varSb.Length > 0) varSb.Append('&');
                varSb.Append(WebUtility.UrlEncode(pName)).Append('=').Append(WebUtility.UrlEncode(WebUtility.HtmlDecode(pValue ?? "")));
            };

            foreach (HtmlNode varNode in varHtmlDoc.DocumentNode.Descendants().Where(r => r.Name == "input" || r.Name == "select" || r.Name == "textarea"))
            {
                string varName = varNode.GetAttributeValue("name", "");
                string varType = varNode.GetAttributeValue("type", "text").ToLowerInvariant();
                if (varNode.Name == "input" && varType == "hidden")
                    funcAdd(varName, varNode.GetAttributeValue("value", ""));
                else if (varNode.Name == "input" && (varType == "submit" || varType == "button" || varType == "image" || varType == "file" || varType == "reset"))
                    continue;
                else if (varType == "checkbox" || varType == "radio")
                {
                    if (pWithChecked && varNode.Attributes["checked"] != null)
                        funcAdd(varName, varNode.GetAttributeValue("value", "on"));
                }
                else if (!pWithFields)
                    continue;
                else if (varNode.Name == "select")
                {
                    HtmlNode varOption = varNode.Descendants("option").FirstOrDefault(r => r.Attributes["selected"] != null)
                                         ?? varNode.Descendants("option").FirstOrDefault();
                    if (varOption != null)
                        funcAdd(varName, varOption.GetAttributeValue("value", varOption.InnerText));
                }
                else if (varNode.Name == "textarea")
                    funcAdd(varName, varNode.InnerText);
                else
                    funcAdd(varName, varNode.GetAttributeValue("value", ""));
            }
            return varSb.ToString();
        }

        /// <summary>The value of the input named pFieldName ("" when absent).</summary>
        public string funcGetFormFieldValue(HtmlDocument pHtmlDoc, string pFieldName)
        {
            HtmlNode varNode = pHtmlDoc?.DocumentNode.Descendants("input")
                .FirstOrDefault(r => clsFunction.IsEqual(r.GetAttributeValue("name", ""), pFieldName) || clsFunction.IsEqual(r.GetAttributeValue("id", ""), pFieldName));
            return varNode == null ? string.Empty : varNode.GetAttributeValue("value", "");
        }

        /// <summary>An attribute (e.g. "action") of the form named pFormName ("" when absent).</summary>
        public string funcGetFormHeaderValue(HtmlDocument pHtmlDoc, string pFormName, string pAttribute)
        {
            HtmlNode varNode = pHtmlDoc?.DocumentNode.Descendants("form")
                .FirstOrDefault(r => clsFunction.IsEqual(r.GetAttributeValue("name", ""), pFormName) || clsFunction.IsEqual(r.GetAttributeValue("id", ""), pFormName));
            return varNode == null ? string.Empty : WebUtility.HtmlDecode(varNode.GetAttributeValue(pAttribute, ""));
        }

        /// <summary>
        /// The text of the page's error panel: the first element whose id or class names an error
        /// ("erro", "error", "alert") and holds text. Empty when the page shows none.
        /// </summary>
        public string funcGetError(HtmlDocument pHtmlDoc)
        {
            if (pHtmlDoc == null)
                return string.Empty;
            HtmlNode varNode = pHtmlDoc.DocumentNode.Descendants()
                .Where(r => r.NodeType == HtmlNodeType.Element && r.Name != "script" && r.Name != "style")
                .FirstOrDefault(r => clsFunction.Contains(r.GetAttributeValue("id", "") + " " + r.GetAttributeValue("class", ""), "erro", "error", "alert", true)
                                     && !clsFunction.IsEmpty(r.InnerText?.Trim()));
            return varNode == null ? string.Empty : System.Text.RegularExpressions.Regex.Replace(WebUtility.HtmlDecode(varNode.InnerText), @"\s+", " ").Trim();
        }

        /// <summary>The error panel of a page of the CF-e SAT portal (see funcGetError).</summary>
        public string funcGetErrorComSat(string pHtmlCode)
        {
            return funcGetError(funcGetHtmlDoc(pHtmlCode));
        }

        /// <summary>The error panel of a CF-e SAT portal page as an error result (empty when none).</summary>
        public clsReturn funcGetCFeSatMessage(string pHtmlCode)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            string varMessage = funcGetErrorComSat(pHtmlCode);
            if (!clsFunction.IsEmpty(varMessage))
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Portal SAT : " + varMessage));
            return varclsReturnFunc;
        }

        #endregion
    }
}
