/*
 * Logs in to the state tax portal's SAT pages with a client certificate, then scrapes its ASP.NET
 * WebForms pages. It lists and syncs SAT devices, downloads coupon XML batches for a device and
 * date window, and reads public software-house records. funcGetAccessAsync must run first: it
 * returns a clsReturn holding "CookieData" and "HtmlCode", and the device and XML methods read
 * their session from that object. Each step builds its POST body from the current page's form
 * state plus the control being clicked, checks the returned HTML for portal error text, and stops
 * at the first error by returning a clsReturn instead of throwing. Progress goes out through the
 * EventDFeData event using one shared args object.
 */
using data.fiscal.io;
using util.fiscal.io;
using HtmlAgilityPack;
using SharpCompress.Common;
using srv.fiscal.io.Integration;
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;

namespace srv.fiscal.io.DFeData
{
    /// <summary>
    /// One instance serves one branch, one configuration and one certificate. All methods share
    /// _clsWebRequest and the single _clsArguments object, and _clsArguments is overwritten before
    /// every event, so calls on the same instance are not independent of each other.
    /// </summary>
    public class clsCFeSatService
    {
        //
        // Funções para tratamento do CFeSAT
        //

        private clsFeatureService _clsFeatureService = new clsFeatureService();
        private data.fiscal.io.clsDataParameter _clsDataParameter = new data.fiscal.io.clsDataParameter();

        /// <summary>
        /// The branch that drives the whole flow. Its CNPJ is split into root and suffix for the
        /// search fields. The full value is matched against the selection-page labels and against
        /// the user text shown after login. Every SatSerial row written here is keyed by it.
        /// </summary>
        private FilialView _clsFilial;
        /// <summary>
        /// Consulted before each result page in funcRunPageDataListAsync to decide whether the
        /// batch download may go on for this branch.
        /// </summary>
        private clsBalanceService varclsBalcService = new clsBalanceService();
        /// <summary>
        /// The single HTTP helper built in the constructor around the certificate. Every GET and
        /// POST, HTML parse, form-state extraction, return-URL lookup and portal-message check in
        /// this class goes through it.
        /// </summary>
        private clsWebRequest _clsWebRequest = null;
        /// <summary>
        /// Used only when funcSaveBatchDataItemAsync asks the XML factory for a handler for a
        /// downloaded batch.
        /// </summary>
        private data.fiscal.io.Configuration _clsConfig = null;
        /// <summary>
        /// One args object reused for every event. LogType and LogMessage are overwritten just
        /// before each OnEventDFeData call, so a subscriber that keeps the reference sees it change
        /// on the next message rather than holding a snapshot.
        /// </summary>
        private EventDFeDataEventArgs _clsArguments = new EventDFeDataEventArgs();

        /// <summary>
        /// The certificate login page. It is the only hard-coded URL of the login sequence; every
        /// later target in funcGetAccessAsync is read from the previous response or from a form's
        /// action attribute.
        /// </summary>
        const string _consInitialUrl = "https://satsp.fazenda.sp.gov.br/COMSAT/Account/LoginSSL.aspx";

        /// <summary>
        /// Stores the configuration and branch, and creates the web client from the certificate
        /// with 30 and a null third argument. The user agent gets a fresh uppercase GUID suffix, so
        /// each instance sends a different agent string for its whole session.
        /// </summary>
        public clsCFeSatService(Configuration pclsConfig, FilialView pclsFilial, X509Certificate pCertificate)
        {
            _clsConfig = pclsConfig;
            _clsFilial = pclsFilial;
            _clsWebRequest = new clsWebRequest(pCertificate, 30, null);
            _clsWebRequest.UserAgent = "Zalsaria-Monitor : " + Guid.NewGuid().ToString().ToUpper();
        }

        /// <summary>
        /// Lets callers decide whether a failed call should be tried again. It joins every message
        /// in the result through funcGetAllMessageResult and asks clsDFeMessage whether that text
        /// is a retry case. A null result gives false, the same answer as a non-retry failure.
        /// </summary>
        public static bool funcMustRetry(util.fiscal.io.clsReturn pclsReturn)
        {
            if (pclsReturn == null)
            {
                return false;
            }

            var varMessage = pclsReturn.funcGetAllMessageResult();
            var varclsDFe  = new clsDFeMessage();

            return varclsDFe.funcIsCFeMustRetry(varMessage);
        }

        /// <summary>
        /// Same shape as funcMustRetry, but asks clsDFeMessage whether the joined messages mean the
        /// CF-e SAT side is not ready. A null argument again returns false, so null cannot be told
        /// apart from a negative answer.
        /// </summary>
        public static bool funcIsNotReady(util.fiscal.io.clsReturn pclsReturn)
        {
            if (pclsReturn == null)
            {
                return false;
            }

            var varMessage = pclsReturn.funcGetAllMessageResult();
            var varclsDFe = new clsDFeMessage();

            return varclsDFe.funcIsCFeSatNotReady(varMessage);
        }

        /// <summary>
        /// Runs the whole login and returns the last step's clsReturn with "CookieData" and
        /// "HtmlCode" added; funcGetSatSerialListAsync, funcSyncSatSerialAsync and
        /// funcGetXmlDataAsync expect exactly that. A transport failure returns that step's own
        /// result. Portal error text in a page goes into a fresh clsReturn, which is returned
        /// instead. A CNPJ mismatch at the end throws, and the catch turns it into an exception
        /// entry.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcGetAccessAsync()
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                //
                // Inicialização das variáveis
                //
                string varBeginOfCnpj = util.fiscal.io.clsFunction.funcSubString(_clsFilial.CNPJ, 0, 8);
                string varEndOfCnpj   = util.fiscal.io.clsFunction.funcSubString(_clsFilial.CNPJ, 8, 6);

                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Carregando página [Selecionar Contribuinte] da SEFAZ";
                OnEventDFeData(_clsArguments);

                //
                // Step 01 : Acessar a pagina inicial do SEFAZ
                //
                var varclsReturnStep01 = await _clsWebRequest.funcGetAsync(_consInitialUrl);
                if (varclsReturnStep01.HasError)
                {
                    return varclsReturnStep01;
                }

                // Starts the session's cookie container. Each later step replaces varCookieData
                // with the "CookieData" object of the response it just received, so every post
                // carries the cookies from the step before it.
                var varCookieData       = _clsWebRequest.funcGetCookie(varclsReturnStep01);
                string varSatLhHtmlCode = varclsReturnStep01.GetValue("HtmlCode");

                // Leitura e tratamento do objeto HTML
                var varSatLhHtmlDoct = _clsWebRequest.funcGetHtmlDoc(varSatLhHtmlCode);

                // Recuperação da URL de retorno
                string varPageRet = _clsWebRequest.funcGetPageRet(varclsReturnStep01);

                #region Error Handler
                //
                // Error Handler
                //
                string varErrorMessage = _clsWebRequest.funcGetErrorComSat(varSatLhHtmlCode);
                // A page with a portal error message can still arrive without a transport error,
                // so the HTML is searched separately. Any text found is added to varclsReturnFunc,
                // and the HasError check right after returns that object instead of the step
                // result.
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion


                #region SelecionarCNPJ/SelecionarCNPJContribuinte.aspx
                //
                //  Step : Selecionar o Tipo de Acesso
                //

                _clsArguments.LogType = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Definindo o tipo de acesso via Certificado Digital";
                OnEventDFeData(_clsArguments);

                // Rebuilds the form body from the HTML just received. The access-type radio is
                // appended by hand with value rbtContribuinte, so the portal continues down the
                // taxpayer path rather than any other user type.
                string varPostData = _clsWebRequest.funcGetPostData(varSatLhHtmlCode, true);
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$TipoUsuario") + "=" + "rbtContribuinte";

                var varclsReturnStep02 = await _clsWebRequest.funcPostAsync(varPageRet, varCookieData, true, varPostData);
                if (varclsReturnStep02.HasError)
                {
                    return varclsReturnStep02;
                }

                // From here on the cookies come from the response object itself instead of
                // funcGetCookie; the same "CookieData" key is read after every later request.
                varCookieData = varclsReturnStep02.GetObject<CookieContainer>("CookieData");
                string varStep02_HtmlCode = varclsReturnStep02.GetValue("HtmlCode");

                // Leitura e tratamento do objeto HTML
                var varStep02_HtmlDoct = _clsWebRequest.funcGetHtmlDoc(varStep02_HtmlCode);

                // Recuperação da URL de retorno
                varPageRet = _clsWebRequest.funcGetPageRet(varclsReturnStep02);

                #region Error Handler
                //
                // Error Handler
                //
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStep02_HtmlCode);
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion
                #endregion

                #region SolicitarTermoConsentimento.aspx
                //
                //  Step : Autenticação com o Certificado Digital
                //

                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Efetuando Login utilizando o Certificado Digital";
                OnEventDFeData(_clsArguments);

                // This time funcGetPostData gets false. __EVENTTARGET is set to the certificate
                // image control, which reproduces the WebForms postback a click on that image
                // raises. The taxpayer radio value is sent again with it.
                varPostData = _clsWebRequest.funcGetPostData(varStep02_HtmlCode, false);
                varPostData = varPostData + "&" + WebUtility.UrlEncode("__EVENTTARGET") + "=" + WebUtility.UrlEncode("ctl00$conteudo$imgCertificado");
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$TipoUsuario") + "=" + "rbtContribuinte";

                //
                // Realiza o post do login com o certificado digital
                //
                var varStep03_Post = await _clsWebRequest.funcPostAsync(varPageRet, varCookieData, true, varPostData);
                if (varStep03_Post.HasError)
                {
                    return varStep03_Post;
                }

                //
                // Resgata os dados retornados
                //
                varCookieData                 = varStep03_Post.GetObject<CookieContainer>("CookieData");
                string  varStep03_HtmlCode    = varStep03_Post.GetValue("HtmlCode");
                var     varStep03_HtmlDoct    = _clsWebRequest.funcGetHtmlDoc(varStep03_HtmlCode);
                string  varStep03_PageRet     = _clsWebRequest.funcGetPageRet(varStep03_Post);

                #region Error Handler
                //
                // Error Handler
                //
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStep03_HtmlCode);
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion
                #endregion

                #region Selecionar o Tipo de Acesso
                // A plain GET of the URL the certificate post ended on. The page it returns
                // carries the hidden sign-in form whose fields are relayed below.
                var varStep04_Get = await _clsWebRequest.funcGetAsync(varStep03_PageRet, varCookieData);
                if (varStep04_Get.HasError)
                {
                    return varStep04_Get;
                }

                varCookieData              = varStep04_Get.GetObject<CookieContainer>("CookieData");
                string varStep04_HtmlCode  = varStep04_Get.GetValue("HtmlCode");
                var    varStep04_HtmlDoct  = _clsWebRequest.funcGetHtmlDoc(varStep04_HtmlCode);
                string varStep04_PageRet   = _clsWebRequest.funcGetPageRet(varStep04_Get);

                #region Error Handler
                //
                // Error Handler
                //
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStep04_HtmlCode);
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion
                #endregion

                #region Responsabilidade do Usuario e Conformidade com a ICP-Brasil
                ////
                //// Resgata os parâmetros do Formulário de Wta / Wresult / wctx e faz a conexão
                ////
                string  varWa1        = _clsWebRequest.funcGetFormFieldValue(varStep04_HtmlDoct, "wa");
                        varPostData   = WebUtility.UrlEncode("wa") + "=" + WebUtility.UrlEncode(varWa1);
                string  varWresult1   = _clsWebRequest.funcGetFormFieldValue(varStep04_HtmlDoct, "wresult");
                        varPostData   = varPostData + "&" + WebUtility.UrlEncode("wresult") + "=" + WebUtility.UrlEncode(WebUtility.HtmlDecode(varWresult1));
                string  varWctx1      = _clsWebRequest.funcGetFormFieldValue(varStep04_HtmlDoct, "wctx");
                        varPostData   = varPostData + "&" + WebUtility.UrlEncode("wctx") + "=" + WebUtility.UrlEncode(varWctx1);
                string  varHiddenUrl1 = _clsWebRequest.funcGetFormHeaderValue(varStep04_HtmlDoct, "hiddenform", "action");

                // Realiza o post do login com o certificado digital
                var varStep04_Post = await _clsWebRequest.funcPostAsync(varHiddenUrl1, varCookieData, true, varPostData);
                if (varStep04_Post.HasError)
                {
                    return varStep04_Post;
                }

                //
                // Resgata os dados retornados
                //
                varCookieData                 = varStep04_Post.GetObject<CookieContainer>("CookieData");
                string  varStep05_HtmlCode    = varStep04_Post.GetValue("HtmlCode");
                var     varStep05_HtmlDoct    = _clsWebRequest.funcGetHtmlDoc(varStep05_HtmlCode);
                string  varStep05_PageRet     = _clsWebRequest.funcGetPageRet(varStep04_Post);

                #region Error Handler
                //
                // Error Handler
                //
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStep05_HtmlCode);
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion
                #endregion

                #region Step 05 Responsabilidade do Usuario e Conformidade com a ICP-Brasil

                ////
                //// Resgata os parâmetros do Formulário de Wta / Wresult / wctx e faz a conexão
                ////
                string  varWa2         = _clsWebRequest.funcGetFormFieldValue(varStep05_HtmlDoct, "wa");
                        varPostData    = WebUtility.UrlEncode("wa") + "=" + WebUtility.UrlEncode(varWa2);
                string  varWresult2    = _clsWebRequest.funcGetFormFieldValue(varStep05_HtmlDoct, "wresult");
                        varPostData    = varPostData + "&" + WebUtility.UrlEncode("wresult") + "=" + WebUtility.UrlEncode(WebUtility.HtmlDecode(varWresult2));
                string  varWctx2       = _clsWebRequest.funcGetFormFieldValue(varStep05_HtmlDoct, "wctx");
                        varPostData    = varPostData + "&" + WebUtility.UrlEncode("wctx") + "=" + WebUtility.UrlEncode(varWctx2);
                string varHiddenUrl2   = _clsWebRequest.funcGetFormHeaderValue(varStep05_HtmlDoct, "hiddenform", "action");

                // Realiza o post do login com o certificado digital
                var varStep06_Post = await _clsWebRequest.funcPostAsync(varHiddenUrl2, varCookieData, true, varPostData);
                if (varStep06_Post.HasError)
                {
                    return varStep06_Post;
                }

                // Each relay response replaces the cookie container and supplies the document the
                // next relay reads its hidden form from.
                varCookieData                 = varStep06_Post.GetObject<CookieContainer>("CookieData");
                string  varStep06_HtmlCode    = varStep06_Post.GetValue("HtmlCode");
                var     varStep06_HtmlDoct    = _clsWebRequest.funcGetHtmlDoc(varStep06_HtmlCode);
                string  varStep06_PageRet     = _clsWebRequest.funcGetPageRet(varStep06_Post);

                #region Error Handler
                ////
                //// Error Handler
                ////
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStep05_HtmlCode);
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion
                #endregion

                #region SelecionarCNPJ/SelecionarCNPJContribuinte.aspx
                // Third relay, to the hiddenform action found on the step-six page. Only wa and
                // wresult are posted here; wctx is not sent in this hop.
                string  varWa3        = _clsWebRequest.funcGetFormFieldValue(varStep06_HtmlDoct, "wa");
                        varPostData   = WebUtility.UrlEncode("wa") + "=" + WebUtility.UrlEncode(varWa3);
                string  varWresult3   = _clsWebRequest.funcGetFormFieldValue(varStep06_HtmlDoct, "wresult");
                        varPostData   = varPostData + "&" + WebUtility.UrlEncode("wresult") + "=" + WebUtility.UrlEncode(WebUtility.HtmlDecode(varWresult3));
                string  varHiddenUrl3 = _clsWebRequest.funcGetFormHeaderValue(varStep06_HtmlDoct, "hiddenform", "action");

                // Realiza o post do login com o certificado digital
                var varStep07_Post = await _clsWebRequest.funcPostAsync(varHiddenUrl3, varCookieData, true, varPostData);
                if (varStep07_Post.HasError)
                {
                    return varStep07_Post;
                }

                varCookieData                 = varStep07_Post.GetObject<CookieContainer>("CookieData");
                string  varStep07_HtmlCode    = varStep07_Post.GetValue("HtmlCode");
                var     varStep07_HtmlDoct    = _clsWebRequest.funcGetHtmlDoc(varStep07_HtmlCode);
                string  varStep07_PageRet     = _clsWebRequest.funcGetPageRet(varStep07_Post);

                #region Error Handler
                ////
                //// Error Handler
                ////
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStep06_HtmlCode);
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion
                #endregion

                #region SelecionarCNPJ/SelecionarCNPJContribuinte.aspx
                //
                // Validar de existe a página de seleção do CNPJ
                //
                HtmlNode varNodePages = varStep07_HtmlDoct.DocumentNode.SelectSingleNode("//select[@id='conteudo_ddlPages']");

                //
                // Validar se o CNPJ está cadastrado na página SelecionarCNPJContribuinte
                //
                if (util.fiscal.io.clsFunction.Contains(varStep07_PageRet, "/SelecionarCNPJ/SelecionarCNPJContribuinte"))
                {

                    _clsArguments.LogType    = NLog.LogLevel.Info;
                    _clsArguments.LogMessage = "Selecionando filial " + _clsFilial.CNPJ;
                    OnEventDFeData(_clsArguments);

                    #region CNPJ Selection
                    //
                    // Pesquisar e selecionar o CNPJ da Filial
                    //
                    HtmlNodeCollection varListNodes = varStep07_HtmlDoct.DocumentNode.SelectNodes("//label");
                    if (varListNodes != null)
                    {
                        foreach (HtmlNode varNodeItem in varListNodes)
                        {
                            if (util.fiscal.io.clsFunction.IsEqual(util.fiscal.io.clsFunction.SemFormat(varNodeItem.InnerText), _clsFilial.CNPJ))
                            {
                                string varRefName    = varNodeItem.GetAttributeValue("for", @"");
                                var    varRefHtmlNode = varStep07_HtmlDoct.DocumentNode.SelectSingleNode("//*[@id='" + varRefName + "']");
                                if (varRefHtmlNode != null)
                                {
                                    string varSrcAction = varRefHtmlNode.GetAttributeValue("onclick", @"");
                                    string varEvntTarget = null;
                                    if (!string.IsNullOrEmpty(varSrcAction))
                                    {
                                        // Reads the postback target out of an onclick value. For
                                        // "__doPostBack('ctl00$a$b','')", the text from the call
                                        // onward is split on commas; the first piece, with the
                                        // prefix and quotes removed, gives ctl00$a$b. With no
                                        // onclick, or no such call in it, the target stays null
                                        // and no __EVENTTARGET is sent.
                                        int varIndexOfStr = varSrcAction.IndexOf("__doPostBack(");//"__doPostBack('ctl00$conteudo$gridContribuinteFilial$ctl3$lnkContribuinteFilial','')
                                        if (varIndexOfStr >= 0)
                                        {
                                            string[] varListOfParams = (varSrcAction.Substring(varIndexOfStr)).Split(',');
                                            if (varListOfParams.Length > 0)
                                            {
                                                varEvntTarget = varListOfParams[0].Replace("__doPostBack(", "").Replace("'", "").Trim();
                                            }
                                        }
                                    }

                                    // The clicked control's own name and value are posted as well
                                    // when it has a name, covering controls that submit through
                                    // their name rather than through a postback call.
                                    string varStep09_FormAction = varRefHtmlNode.GetAttributeValue("name", @"");
                                    string varStep09_FormValue  = varRefHtmlNode.GetAttributeValue("value", @"");

                                    // Variável de POST
                                    string varStep09_PostData = _clsWebRequest.funcGetPostData(varStep07_HtmlCode, true);
                                    if (!string.IsNullOrEmpty(varEvntTarget))
                                    {
                                        varStep09_PostData = varStep09_PostData + "&__EVENTTARGET=" + WebUtility.UrlEncode(varEvntTarget);
                                    }
                                    // __EVENTARGUMENT is always sent, empty. Only the event target
                                    // and the control's name/value pair carry the selection.
                                    varStep09_PostData = varStep09_PostData + "&__EVENTARGUMENT=";
                                    if (!string.IsNullOrEmpty(varStep09_FormAction))
                                    {
                                        varStep09_PostData = varStep09_PostData + "&" + WebUtility.UrlEncode(varStep09_FormAction) + @"=" + WebUtility.UrlEncode(varStep09_FormValue);
                                    }

                                    var varStep09_Post = await _clsWebRequest.funcPostAsync(varStep07_PageRet, varCookieData, true, varStep09_PostData);
                                    if (varStep09_Post.HasError)
                                    {
                                        return varStep09_Post;
                                    }

                                    varCookieData                = varStep09_Post.GetObject<CookieContainer>("CookieData");
                                    string  varStpR_HtmlCode     = varStep09_Post.GetValue("HtmlCode");
                                    var     varStpR_HtmlDoct     = _clsWebRequest.funcGetHtmlDoc(varStpR_HtmlCode);
                                    string  varStpR_PageRet      = _clsWebRequest.funcGetPageRet(varStep09_Post);

                                    #region Error Handler
                                    ////
                                    //// Error Handler
                                    ////
                                    varErrorMessage   = _clsWebRequest.funcGetErrorComSat(varStpR_HtmlCode);
                                    if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                                    {
                                        varclsReturnFunc.AddError(varErrorMessage);
                                    }

                                    if (varclsReturnFunc.HasError)
                                    {
                                        return varclsReturnFunc;
                                    }
                                    #endregion

                                    //
                                    // Salvando os dados de retorno
                                    //
                                    varStep07_HtmlCode  = varStpR_HtmlCode;
                                    varStep07_HtmlDoct  = varStpR_HtmlDoct;
                                    varStep07_PageRet   = varStpR_PageRet;

                                }
                            }
                        }
                    }
                    #endregion
                }

                //
                // Validar se foi redirecionado para a página de prosseguir após selecionar o certificado
                //
                if (util.fiscal.io.clsFunction.Contains(varStep07_PageRet, "/SolicitarTermoConsentimento/solicitarTermoConsentimento"))
                {
                    _clsArguments.LogType    = NLog.LogLevel.Info;
                    _clsArguments.LogMessage = "Aceitando termo de responsabilidade e prosseguindo";
                    OnEventDFeData(_clsArguments);

                    #region Prosseguir
                    //
                    // Seleciona o botão de Prosseguir
                    //
                    string varStpP_PostData = _clsWebRequest.funcGetPostData(varStep07_HtmlCode, true);

                    //
                    // Aceitar
                    //
                    HtmlNode varNodeAccept = varStep07_HtmlDoct.DocumentNode.SelectSingleNode("//*[@id='conteudo_cbLiConcordo']");
                    if (varNodeAccept != null)
                    {
                        string varFormName   = varNodeAccept.GetAttributeValue("name", @"");
                        varStpP_PostData     = varStpP_PostData + "&" + WebUtility.UrlEncode(varFormName) + "=" + "on";
                    }

                    HtmlNode varNodePross = varStep07_HtmlDoct.DocumentNode.SelectSingleNode("//*[@id='conteudo_bntProsseguir']");
                    if (varNodePross != null)
                    {
                        string varFormName   = varNodePross.GetAttributeValue("name", @"");
                        // If the button has no value attribute, "Prosseguir" is posted as its
                        // value.
                        string varFormValue  = varNodePross.GetAttributeValue("value", "Prosseguir");
                        varStpP_PostData     = varStpP_PostData + "&" + WebUtility.UrlEncode(varFormName) + "=" + WebUtility.UrlEncode(varFormValue);
                    }
                    
                    var varStpP_Post = await _clsWebRequest.funcPostAsync(varStep07_PageRet, varCookieData, true, varStpP_PostData);
                    if (varStpP_Post.HasError)
                    {
                        return varStpP_Post;
                    }

                    varCookieData                = varStpP_Post.GetObject<CookieContainer>("CookieData");
                    string  varStpP_HtmlCode     = varStpP_Post.GetValue("HtmlCode");
                    var     varStpP_HtmlDoct     = _clsWebRequest.funcGetHtmlDoc(varStpP_HtmlCode);
                    string  varStpP_PageRet      = _clsWebRequest.funcGetPageRet(varStpP_Post);

                    #region Error Handler
                    ////
                    //// Error Handler
                    ////
                    varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStpP_HtmlCode);
                    if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                    {
                        varclsReturnFunc.AddError(varErrorMessage);
                    }

                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                    #endregion

                    //
                    // Salvando os dados de retorno
                    //
                    varStep07_HtmlCode  = varStpP_HtmlCode;
                    varStep07_HtmlDoct  = varStpP_HtmlDoct;
                    varStep07_PageRet   = varStpP_PageRet;



                    #endregion
                }

                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Definindo a empresa para seleção dos arquivos XML";
                OnEventDFeData(_clsArguments);

                // The branch search posts only the branch suffix into txtCNPJ_ContribuinteFilial,
                // plus the Pesquisar button. funcGetPostData is called here with its default
                // arguments, unlike the earlier steps.
                string varStepR_PostData = _clsWebRequest.funcGetPostData(varStep07_HtmlCode);
                varStepR_PostData = varStepR_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtCNPJ_ContribuinteFilial") + "=" + varEndOfCnpj;
                varStepR_PostData = varStepR_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$btnPesquisar") + "=" + "Pesquisar";
                // ddlPages=1 is added only when the dropdown was present on the page saved in
                // varNodePages, before any selection or consent post.
                if (varNodePages != null)
                {
                    varStepR_PostData = varStepR_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + "1";
                }

                var varStepR_Post = await _clsWebRequest.funcPostAsync(varStep07_PageRet, varCookieData, true, varStepR_PostData);
                if (varStepR_Post.HasError)
                {
                    return varStepR_Post;
                }

                varCookieData            = varStepR_Post.GetObject<CookieContainer>("CookieData");
                var  Step10_HtmlCode     = varStepR_Post.GetValue("HtmlCode");
                var Step10_HtmlDoct      = _clsWebRequest.funcGetHtmlDoc(Step10_HtmlCode);
                var  Step10_PageRet      = _clsWebRequest.funcGetPageRet(varStepR_Post);


                #region Error Handler
                ////
                //// Error Handler
                ////
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(Step10_HtmlCode);
                // Unlike the other checks, the portal's message is not kept. It is replaced by a
                // fixed text naming the full CNPJ, which reads an error at this step as the
                // company not being registered or having no CF-e SAT documents.
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError("Empresa " + varBeginOfCnpj + varEndOfCnpj + " não está cadastrado ou não possui documentos CF-e SAT");
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion
                #endregion


                #region PesquisarParametrosEquipamentoSAT

                // Clicks the first grid row's link (gridCNPJ$ctl02$lnkCNPJ) with both CNPJ halves
                // filled in, making the first search hit the active contributor. The row number is
                // fixed, so whichever entry the search puts first is the one selected.
                string Step11_PostData = _clsWebRequest.funcGetPostData(Step10_HtmlCode, false);
                Step11_PostData = Step11_PostData + "&" + WebUtility.UrlEncode("__EVENTTARGET")                             + "=" + WebUtility.UrlEncode("ctl00$conteudo$gridCNPJ$ctl02$lnkCNPJ");
                Step11_PostData = Step11_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtCNPJ_ContribuinteNro")    + "=" + varBeginOfCnpj;
                Step11_PostData = Step11_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtCNPJ_ContribuinteFilial") + "=" + varEndOfCnpj;
                Step11_PostData = Step11_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$gridCNPJ$ctl02$lnkCNPJ")     + "=" + "lnkCNPJ";

                var varclsReturnStep11 = await _clsWebRequest.funcPostAsync(Step10_PageRet, varCookieData, true, Step11_PostData);
                if (varclsReturnStep11.HasError)
                {
                    return varclsReturnStep11;
                }

                varCookieData                = varclsReturnStep11.GetObject<CookieContainer>("CookieData");
                string  varStep11_HtmlCode   = varclsReturnStep11.GetValue("HtmlCode");
                var     varStep11_HtmlDoct   = _clsWebRequest.funcGetHtmlDoc(varStep11_HtmlCode);

                #region Error Handler
                //
                // Error Handler
                //
                varErrorMessage = _clsWebRequest.funcGetErrorComSat(varStep11_HtmlCode);
                if (!util.fiscal.io.clsFunction.IsEmpty(varErrorMessage))
                {
                    varclsReturnFunc.AddError(varErrorMessage);
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion

                // Checks that the session now belongs to the branch. It reads span lblUsuarioCnpj,
                // falling back to lblUsuario, and keeps only digits and spaces. For example,
                // "CNPJ: 12.345.678/0001-90" becomes " 12345678000190", which contains
                // 12345678000190 and passes. If neither span exists, the empty string fails the
                // check.
                string varUserName = string.Empty;
                HtmlNode varNodeUserName = varStep11_HtmlDoct.DocumentNode.SelectSingleNode(".//span[@id='lblUsuarioCnpj']");
                if (varNodeUserName == null)
                {
                    varNodeUserName = varStep11_HtmlDoct.DocumentNode.SelectSingleNode(".//span[@id='lblUsuario']");
                }
                if (varNodeUserName != null)
                {
                    varUserName = varNodeUserName.InnerText;
                }

                varUserName = System.Text.RegularExpressions.Regex.Replace(varUserName, "[^0-9 ]", "");
                if (!util.fiscal.io.clsFunction.Contains(varUserName, _clsFilial.CNPJ))
                {
                    // A mismatch throws rather than adding an error, so the catch below records it
                    // through AddException. The message carries the serialized step result and the
                    // full HTML to help diagnose which contributor the portal switched to.
                    throw new Exception("Erro ao conectar. Filial : " + _clsFilial.CNPJ
                                        + " / WebService : " + varUserName + "."
                                        + Environment.NewLine + ". "
                                        + funcGetJsonObject(varclsReturnStep11) + Environment.NewLine + "HTML Code : " + varStep11_HtmlCode);
                }

                // Stores the final cookie container and page HTML under the keys the later methods
                // read. The returned object is the step-eleven result with these values added.
                varclsReturnStep11.AddValue(new util.fiscal.io.clsValue("CookieData", varCookieData));
                varclsReturnStep11.AddValue(new util.fiscal.io.clsValue("HtmlCode", varStep11_HtmlCode));
                return varclsReturnStep11;
                #endregion
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Função para resgatar a lista de equipamentos SAT
        /// </summary>
        /// <returns></returns> 
        public async Task<util.fiscal.io.clsReturn> funcGetSatSerialListAsync(util.fiscal.io.clsReturn pclsRetData)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            string varStep01_HtmlCode = string.Empty;
            string varStep02_HtmlCode = string.Empty;

            try
            {
                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Obtendo lista de equipamentos SAT ....";
                OnEventDFeData(_clsArguments);

                var varclsStatList = funcGetStatList();
                foreach(var varclsItem in varclsStatList)
                {
                    var varclsRetItem = await funcGetSatSerialByStatusAsync(pclsRetData, varclsItem);
                    varclsReturnFunc.AddRange(varclsRetItem);
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Função para resgatar a lista de equipamentos SAT de uma determinada situação
        /// </summary>
        /// <returns></returns> 
        private async Task<util.fiscal.io.clsReturn> funcGetSatSerialByStatusAsync(util.fiscal.io.clsReturn pclsRetData, util.fiscal.io.clsObjectType pclsObject)
        {
            util.fiscal.io.clsReturn    varclsReturnFunc     = new util.fiscal.io.clsReturn();
            string                      varStep01_HtmlCode   = string.Empty;
            string                      varStep02_HtmlCode   = string.Empty;

            try
            {
                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Obtendo lista de equipamentos SAT ....";
                OnEventDFeData(_clsArguments);

                // Atualiza as variáveis
                var varCookieData = (CookieContainer)pclsRetData.GetObject("CookieData");
                string varHtmlPage = "https://satsp.fazenda.sp.gov.br/COMSAT/Private/VisualizarEquipamentoSat/VisualizarEquipamentoSAT.aspx";

                //
                // Step 01: Obtendo o formulário da página
                //
                var varclsRetStep01 = await _clsWebRequest.funcGetAsync(varHtmlPage, varCookieData);
                if (varclsRetStep01.HasError)
                {
                    return varclsRetStep01;
                }

                varCookieData = varclsRetStep01.GetObject<CookieContainer>("CookieData");
                varStep01_HtmlCode = varclsRetStep01.GetValue("HtmlCode");

                //
                // Configurando o post
                //
                string varPostData = _clsWebRequest.funcGetPostData(varStep01_HtmlCode);
                // The status code comes from clsObjectType.Value, for example "10" for the entry
                // labelled Ativo. The same base body, without the button, is reused for the search
                // post below.
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlSituacao") + "=" + pclsObject.Value;

                #region Step 02 : Efetuando o post da pesquisa
                // The Pesquisar button is added only to the search post. Page requests further
                // down rebuild their body from the search response and send ddlPages instead.
                var varPostDataStep2 = varPostData;
                varPostDataStep2 = varPostDataStep2 + "&" + WebUtility.UrlEncode("ctl00$conteudo$btnPesquisar") + "=Pesquisar";

                var varclsRetStep02 = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataStep2);
                if (varclsRetStep02.HasError)
                {
                    return varclsRetStep02;
                }

                varCookieData = varclsRetStep02.GetObject<CookieContainer>("CookieData");
                varStep02_HtmlCode = varclsRetStep02.GetValue("HtmlCode");
                var varStep02_HtmlDoct = _clsWebRequest.funcGetHtmlDoc(varStep02_HtmlCode);

                var varNodeList = varStep02_HtmlDoct.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvPesquisaEquipamento']");
                if (varNodeList == null)
                {
                    string varMessage1 = "Nenhum equipamento SAT encontrado no SGR-SAT da SEFAZ São Paulo.";
                    varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("W", "9999", varMessage1));
                    return varclsReturnFunc;
                }

                // Builds the list of pages to visit: just "1" when the dropdown is absent,
                // otherwise each option's text after funcClearSpecialCaracter. These texts are
                // posted back as the ddlPages value.
                List<string> varListPages = new List<string>();
                HtmlNode varNodePages = varStep02_HtmlDoct.DocumentNode.SelectSingleNode("//select[@id='conteudo_ddlPages']");
                if (varNodePages == null)
                {
                    varListPages.Add("1");
                }
                else
                {
                    foreach (var varNodeItem in varNodePages.SelectNodes("option"))
                    {
                        varListPages.Add(util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeItem.InnerText));
                    }
                }
                #endregion

                #region Step 03 : Processamento da página
                foreach (var varclsPage in varListPages)
                {
                    //
                    // Se a página for igual a 01 utilizar o conteúdo do varStep02_HtmlDoct
                    //
                    if (varclsPage.Equals("1"))
                    {
                        var varclsRetItem = await funcGetSatSerialItemAsync(varStep02_HtmlDoct);
                        if (varclsRetItem.HasError)
                        {
                            return varclsRetItem;
                        }

                        continue;
                    }

                    //
                    // Se não processa o conteúdo do PostData
                    //
                    string varPostDataPage = _clsWebRequest.funcGetPostData(varStep02_HtmlCode);
                    varPostDataPage = varPostDataPage + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlSituacao") + "=" + pclsObject.Value;
                    varPostDataPage = varPostDataPage + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + varclsPage;

                    var varclsRetStep = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, false, varPostDataPage);
                    if (varclsRetStep.HasError)
                    {
                        return varclsRetStep;
                    }

                    string varHtmlCodeItem = varclsRetStep.GetValue("HtmlCode");
                    var varHtmlDocItem = _clsWebRequest.funcGetHtmlDoc(varHtmlCodeItem);

                    var varclsRetPageItem = await funcGetSatSerialItemAsync(varHtmlDocItem);
                    if (varclsRetPageItem.HasError)
                    {
                        return varclsRetPageItem;
                    }
                }
                #endregion 

            }
            catch (Exception e)
            {
                // Builds a diagnostic message from the exception text, the serialized input, and
                // whichever of the two HTML bodies was captured before the failure; an HTML body
                // not yet captured appears as empty.
                string varMsgError = e.Message + ". "  + funcGetJsonObject(pclsRetData);
                       varMsgError = varMsgError       + Environment.NewLine + "HTML Code 01 : " + util.fiscal.io.clsFunction.funcGetValue(varStep01_HtmlCode, @"");
                       varMsgError = varMsgError       + Environment.NewLine + "HTML Code 02 : " + util.fiscal.io.clsFunction.funcGetValue(varStep02_HtmlCode, @"");

                varclsReturnFunc.AddError(varMsgError, e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Função para gravar os equipamentos SAT listados na página
        /// </summary>
        /// <returns></returns> 
        public async Task<util.fiscal.io.clsReturn> funcGetSatSerialItemAsync(HtmlDocument pHtmlDoc)
        {
            util.fiscal.io.clsReturn   varclsReturnFunc      = new util.fiscal.io.clsReturn();
            var                        varclsDataSatSerial   = new data.fiscal.io.clsDataSatSerial();

            try
            {
                var varNodeList = pHtmlDoc.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvPesquisaEquipamento']");
                if (varNodeList == null)
                {
                    string varMessage1 = "Nenhum equipamento SAT encontrado no SGR-SAT da SEFAZ São Paulo.";
                    varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("W", "9999", varMessage1));
                    return varclsReturnFunc;
                }

                List<string> varListStatus = new List<string>();
                foreach (var varNodeItem in varNodeList.SelectNodes(".//tr"))
                {
                    var varNodeLine = varNodeItem.SelectNodes(".//td");
                    if (varNodeLine == null)
                    {
                        continue;
                    }

                    //
                    // Idenficação da linha
                    //
                    string varIdNumber = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeLine[0].InnerText); //"10-988303";
                    string varManName  = util.fiscal.io.clsFunction.funcClearBreakLine(varNodeLine[1].InnerText).Trim();
                    string varManBrand = util.fiscal.io.clsFunction.funcClearBreakLine(varNodeLine[2].InnerText).Trim();
                    string varManModel = util.fiscal.io.clsFunction.funcClearBreakLine(varNodeLine[3].InnerText).Trim();
                    string varSoftVers = util.fiscal.io.clsFunction.funcClearBreakLine(varNodeLine[4].InnerText).Trim(); //"01.03.01"
                    string varLastStat = util.fiscal.io.clsFunction.funcClearBreakLine(varNodeLine[7].InnerText).Trim();

                    bool   varIsNew    = false;
                    // A null lookup result means a new device and leads to an insert. Otherwise
                    // the stored row is overwritten with every scraped field, LastStat included,
                    // and updated.
                    SatSerial   varclsSatSerial = await varclsDataSatSerial.funcGetItemByKeyAsync(_clsFilial.CNPJ, varIdNumber);
                    if (varclsSatSerial == null)
                    {
                        varclsSatSerial = new SatSerial();
                        varIsNew = true;
                    }

                    varclsSatSerial.Filial     = _clsFilial.CNPJ;
                    varclsSatSerial.Serial     = varIdNumber;
                    varclsSatSerial.ManName    = varManName;
                    varclsSatSerial.ManBrand   = varManBrand;
                    varclsSatSerial.ManModel   = varManModel;
                    varclsSatSerial.SoftVers   = varSoftVers;
                    varclsSatSerial.LastStat   = varLastStat;

                    if (varIsNew)
                    {
                        await varclsDataSatSerial.funcInsertAsync(varclsSatSerial);
                    }
                    else
                    {
                        await varclsDataSatSerial.funcUpdateAsync(varclsSatSerial);
                    }
                }
            }
            catch (Exception e)
            {
                string varMsgError      = e.Message + ". " + funcGetJsonObject(pHtmlDoc);
                varclsReturnFunc.AddError(varMsgError, e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads the parameter-query page's grvSoftwares grid and inserts or updates SatSerial rows
        /// for the branch. The scraped status is written only when the stored LastStat is empty, so
        /// a status already set, for example by funcGetSatSerialItemAsync, is kept. LastConc is
        /// written only when the date cell gives a non-empty value. No grid yields the same "W"
        /// 9999 message as the device list.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcSyncSatSerialAsync(util.fiscal.io.clsReturn pclsRetData)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            string varStep01_HtmlCode = string.Empty;

            var varclsDataSatSerial = new data.fiscal.io.clsDataSatSerial();

            try
            {
                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Sincronizando lista de equipamentos SAT ....";
                OnEventDFeData(_clsArguments);


                //
                // Atualiza a página
                //
                var varCookieData = (CookieContainer)pclsRetData.GetObject("CookieData");
                var varHtmlPage = "https://satsp.fazenda.sp.gov.br/COMSAT/Private/ConsultarParametrosEquipamentoSAT/PesquisarParametrosEquipamentoSAT.aspx";
                var varclsReturnGet = await _clsWebRequest.funcGetAsync(varHtmlPage, varCookieData);
                if (varclsReturnGet.HasError)
                {
                    return varclsReturnGet;
                }

                varCookieData = varclsReturnGet.GetObject<CookieContainer>("CookieData");
                varStep01_HtmlCode = varclsReturnGet.GetValue("HtmlCode");
                var varHtmlDoc = _clsWebRequest.funcGetHtmlDoc(varStep01_HtmlCode);
                string varClientRet = _clsWebRequest.funcGetPageRet(varclsReturnGet);

                var varNodeList = varHtmlDoc.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvSoftwares']");
                if (varNodeList == null)
                {
                    string varMessage1 = "Nenhum equipamento SAT encontrado no SGR-SAT da SEFAZ São Paulo.";
                    varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("W", "9999", varMessage1));
                    return varclsReturnFunc;
                }

                List<string> varListStatus = new List<string>();
                foreach (var varNodeItem in varNodeList.SelectNodes(".//tr"))
                {
                    var varNodeLine = varNodeItem.SelectNodes(".//td");
                    if (varNodeLine == null)
                    {
                        continue;
                    }

                    //
                    // Idenficação da linha
                    //
                    string varIdNumber = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeLine[0].InnerText); //"10-988303";
                    string varLastStat = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeLine[1].InnerText); //"10"
                    string varLastConc = util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeLine[3].InnerText); //"06/11/2017 17:14:29"

                    //#0 Serial
                    //#1 Status
                    //#2 Versão
                    //#3 Último Envio
                    //#4 Operação

                    varLastConc = util.fiscal.io.clsFunction.funcGetHtmlDateTime(varLastConc);

                    bool   varIsNew = false;
                    SatSerial   varclsSatSerial = await varclsDataSatSerial.funcGetItemByKeyAsync(_clsFilial.CNPJ, varIdNumber);
                    if (varclsSatSerial == null)
                    {
                        varclsSatSerial = new SatSerial();
                        varIsNew = true;
                    }

                    varclsSatSerial.Filial = _clsFilial.CNPJ;
                    varclsSatSerial.Serial = varIdNumber;
                    if (util.fiscal.io.clsFunction.IsEmpty(varclsSatSerial.LastStat))
                    {
                        varclsSatSerial.LastStat = varLastStat;
                    }

                    if (!util.fiscal.io.clsFunction.IsEmpty(varLastConc))
                    {
                        varclsSatSerial.LastConc = varLastConc;
                    }

                    if (varIsNew)
                    {
                        await varclsDataSatSerial.funcInsertAsync(varclsSatSerial);
                    }
                    else
                    {
                        await varclsDataSatSerial.funcUpdateAsync(varclsSatSerial);
                    }
                }

                varclsReturnGet.AddValue(new util.fiscal.io.clsValue("CookieData", varCookieData));
            }
            catch (Exception e)
            {
                string varMsgError      = e.Message + ". " + funcGetJsonObject(pclsRetData);
                       varMsgError      = varMsgError + Environment.NewLine + "HTML Code 01 : " + util.fiscal.io.clsFunction.funcGetValue(varStep01_HtmlCode, @"");

                varclsReturnFunc.AddError(varMsgError, e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Função para resgatar os dados entre uma determinada data e fazer o download dos arquivos XML em lote
        /// baseado nos dados informados pelos parâmetros Data e Série do SAT
        /// </summary>
        /// <returns></returns>
        public async Task<util.fiscal.io.clsReturn> funcGetXmlDataAsync(data.fiscal.io.SatSerial pclsSatSerial, util.fiscal.io.clsReturn pclsRetData, DateTime pDateBegin, DateTime pDateEndOf)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            string varStep01_HtmlCode = string.Empty;
            string varStep02_HtmlCode = string.Empty;

            try
            {
                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Obtendo XMLs de CFe do SAT " + pclsSatSerial.Serial + " ....";
                OnEventDFeData(_clsArguments);

                //
                // Definindo as variáveis iniciais
                //
                var varCookieData = (CookieContainer)pclsRetData.GetObject("CookieData");
                varStep01_HtmlCode = pclsRetData.GetValue("HtmlCode");
                _clsWebRequest.funcGetHtmlDoc(varStep01_HtmlCode);

                #region Step 02 : Obter o formulário da página
                var varHtmlPage = "https://satsp.fazenda.sp.gov.br/COMSAT/Private/ConsultarLotesEnviados/PesquisaLotesEnviados.aspx";
                var varclsRetStep02 = await _clsWebRequest.funcGetAsync(varHtmlPage, varCookieData);
                if (varclsRetStep02.HasError)
                {
                    return varclsRetStep02;
                }

                varCookieData = varclsRetStep02.GetObject<CookieContainer>("CookieData");
                varStep02_HtmlCode = varclsRetStep02.GetValue("HtmlCode");
                _clsWebRequest.funcGetHtmlDoc(varStep02_HtmlCode);
                string varClientRet = _clsWebRequest.funcGetPageRet(varclsRetStep02);
                
                //
                // Error Handler
                //
                varclsReturnFunc = _clsWebRequest.funcGetCFeSatMessage(varStep02_HtmlCode);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion


                #region

                //
                // Setar as variáveis
                //
                string varDataInicio = pDateBegin.ToString(@"dd/MM/yyyy");
                string varHoraInicio = pDateBegin.ToString(@"HH:mm"); // 00:00

                string varDataFinal  = pDateEndOf.ToString(@"dd/MM/yyyy");
                string varHoraFinal  = pDateEndOf.ToString(@"HH:mm"); // 23:59

                // Starts with "&" so it can be appended after any form-state string. The receipt
                // number goes empty, which leaves the window and serial as the only filters; the
                // same text is passed down to every page and row postback.
                string varBatch_PostData = "&" + WebUtility.UrlEncode("ctl00$conteudo$txtNumeroDoRecibo")  + "=" + "";
                       varBatch_PostData = varBatch_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtDataInicio")       + "=" + WebUtility.UrlEncode(varDataInicio);
                       varBatch_PostData = varBatch_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtHoraInicio")       + "=" + WebUtility.UrlEncode(varHoraInicio);
                       varBatch_PostData = varBatch_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtNumeroSerie")       + "=" + WebUtility.UrlEncode(pclsSatSerial.Serial);
                       varBatch_PostData = varBatch_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtDataTermino")       + "=" + WebUtility.UrlEncode(varDataFinal);
                       varBatch_PostData = varBatch_PostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtHoraTermino")       + "=" + WebUtility.UrlEncode(varHoraFinal);
                #endregion


                #region Step 03 : Efetuando o post da pesquisa
                string varPostData = _clsWebRequest.funcGetPostData(varStep02_HtmlCode);
                varPostData += varBatch_PostData;
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$btnPesquisar")        + "=Pesquisar";

                var varclsRetStep03 = await _clsWebRequest.funcPostAsync(varClientRet, varCookieData, true, varPostData);
                if (varclsRetStep03.HasError)
                {
                    return varclsRetStep03;
                }

                // The cookie container is read from the search result and added back under the
                // same key before the result is passed on. funcRunPageDataListAsync reads the
                // session from that key.
                CookieContainer varCookieDataTmp = varclsRetStep03.GetObject<CookieContainer>("CookieData");
                varclsRetStep03.AddValue(new util.fiscal.io.clsValue("CookieData", varCookieDataTmp));

                varclsReturnFunc = await funcRunPageDataListAsync(pclsSatSerial, varclsRetStep03, varBatch_PostData);
                // Running out of balance also ends here, so the success message is only logged
                // when every page finished without error and without hitting the balance limit.
                if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                {
                    return varclsReturnFunc;
                }

                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Busca de CFe realizada com sucesso.";
                OnEventDFeData(_clsArguments);

                #endregion
            }
            catch (Exception e)
            {
                string varMsgError = e.Message + ". " + funcGetJsonObject(pclsRetData);
                varMsgError = varMsgError + Environment.NewLine + "HTML Code 01 : " + util.fiscal.io.clsFunction.funcGetValue(varStep01_HtmlCode, @"");
                varMsgError = varMsgError + Environment.NewLine + "HTML Code 02 : " + util.fiscal.io.clsFunction.funcGetValue(varStep02_HtmlCode, @"");

                varclsReturnFunc.AddError(varMsgError, e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Takes the search response, re-posts the grid sorted on SILO_DT_RECEBIMENTO, and then,
        /// for each page of that sorted result, checks the balance, requests the page and hands its
        /// rows to funcRunPageDataItemAsync. A missing grid means no batches in the window and
        /// returns without error. It stops at the first page whose merged result has an error or no
        /// balance.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcRunPageDataListAsync(data.fiscal.io.SatSerial pclsSatSerial, util.fiscal.io.clsReturn pclsRetData, string pPostData)
        {
            string varHtmlCode = string.Empty;
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                // Read once per call. A feature type containing "LOCK" skips the balance check
                // below. The same check in funcRunPageDataItemAsync also skips the report to the
                // API server.
                string varFeatType = await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocCFeOut);

                var varCookieData = (CookieContainer)pclsRetData.GetObject("CookieData");
                varHtmlCode = pclsRetData.GetValue("HtmlCode");
                var varHtmlDoc = _clsWebRequest.funcGetHtmlDoc(varHtmlCode);
                string varHtmlPage = _clsWebRequest.funcGetPageRet(pclsRetData);

                //
                // Error Handler
                //
                varclsReturnFunc = _clsWebRequest.funcGetCFeSatMessage(varHtmlCode);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                var varNodeList = varHtmlDoc.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvConsultarLotesEnviados']");
                // No batch grid means nothing matched the window. The result from
                // funcGetCFeSatMessage is returned as is, without an error.
                if (varNodeList == null)
                {
                    return varclsReturnFunc;
                }

                //
                // Setar as variáveis
                //
                string varPostDataStep = _clsWebRequest.funcGetPostData(varHtmlCode, false, false);
                       varPostDataStep = varPostDataStep + pPostData;
                       varPostDataStep = varPostDataStep + "&" + WebUtility.UrlEncode("__EVENTTARGET") + "=" + WebUtility.UrlEncode("ctl00$conteudo$grvConsultarLotesEnviados");
                       varPostDataStep = varPostDataStep + "&" + WebUtility.UrlEncode("__EVENTARGUMENT") + "=" + WebUtility.UrlEncode("Sort$SILO_DT_RECEBIMENTO");

                #region Step 01 :  Obter o arquivo de lote
                var varclsRetStep = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataStep);
                if (varclsRetStep.HasError)
                {
                    return varclsRetStep;
                }

                varCookieData = (CookieContainer)varclsRetStep.GetObject("CookieData");
                varHtmlCode = varclsRetStep.GetValue("HtmlCode");
                varHtmlDoc = _clsWebRequest.funcGetHtmlDoc(varHtmlCode);
                varHtmlPage = _clsWebRequest.funcGetPageRet(varclsRetStep);

                //
                // Error Handler
                //
                varclsReturnFunc = _clsWebRequest.funcGetCFeSatMessage(varHtmlCode);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                //
                // Confiigurar as paginas a serem retornadas
                //
                List<string> varListPages = new List<string>();
                bool varHasPagination = false;

                // Seleciona as opções disponíveis de listagem de documentos
                var varNodePages = varHtmlDoc.DocumentNode.SelectSingleNode(".//select[@id='conteudo_ddlPages']");
                // Same page discovery as the device list. varHasPagination also tells the row
                // methods whether to repeat the ddlPages value in their own postbacks.
                if (varNodePages == null)
                {
                    varListPages.Add("1");
                    varHasPagination = false;
                }
                else
                {
                    foreach (var varNodeItem in varNodePages.SelectNodes("option"))
                    {
                        varListPages.Add(util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeItem.InnerText));
                    }

                    varHasPagination = true;
                }
                #endregion

                #region Step 02 : Processar os documentos por página
                foreach (string varPageItem in varListPages)
                {
                    //
                    // Validar o Balanço
                    //
                    decimal varCostTtl = await varclsBalcService.funcGetTotalCostToDoneAsync(_clsFilial, clsBalanceService.consMetDowQuerySpec, "59");
                    if (!util.fiscal.io.clsFunction.Contains(varFeatType, "LOCK") && varCostTtl > 0)
                    {
                        var varBalc = await varclsBalcService.funcGetBalanceAsync(clsBalanceService.consMetDowQuerySpec);
                        if (!varBalc.HasBalance)
                        {
                            varclsReturnFunc.HasNoBalance = true;
                            varclsReturnFunc.AddMessage(varBalc.UserMessage);
                        }

                        if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                        {
                            return varclsReturnFunc;
                        }
                    }

                    //
                    // Configurar o Pagination
                    //
                    string varPostDataPage  = _clsWebRequest.funcGetPostData(varHtmlCode, false) + pPostData;
                    if (varHasPagination)
                    {
                        varPostDataPage = varPostDataPage + "&" + WebUtility.UrlEncode("__EVENTTARGET") + "=" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages");
                        varPostDataPage = varPostDataPage + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + varPageItem;
                    }
                    

                    var  varclsRetItem   = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataPage);
                    // Only the messages of a failed page post are merged; the HasError check below
                    // then returns the merged result.
                    if (varclsRetItem.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRetItem.Messages);
                    }

                    //
                    // Verifica se existe erro
                    //
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }

                    var varCookieDataTmp = varclsRetItem.GetObject<CookieContainer>("CookieData");
                    varclsRetItem.AddValue(new util.fiscal.io.clsValue("CookieData", varCookieDataTmp));


                    // The filters, page value and paging flag are passed on, so the row postbacks
                    // inside can select the same page before clicking a row's links.
                    var varclsRetPage = await funcRunPageDataItemAsync(pclsSatSerial, varclsRetItem, pPostData, varPageItem, varHasPagination);

                    // Uses break rather than return, so the merged result still reaches the single
                    // return at the end.
                    varclsReturnFunc.AddRange(varclsRetPage);
                    if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                    {
                        break;
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                string varMsgError = e.Message + ". " + funcGetJsonObject(pclsRetData);
                varMsgError = varMsgError + Environment.NewLine + "HTML Code : " + util.fiscal.io.clsFunction.funcGetValue(varHtmlCode, @"");

                varclsReturnFunc.AddError(varMsgError, e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Handles every batch row of one result page. A type containing CANCEL marks the batch as
        /// a cancellation. A status without SUCESSO triggers a detail fetch that collects
        /// per-coupon error statuses. The batch XML is then downloaded and saved with that status
        /// list, and the device's LastScan moves forward when the row's date is later. When all
        /// rows succeed and the feature is not "LOCK", the accumulated result is reported to the
        /// API server.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcRunPageDataItemAsync(data.fiscal.io.SatSerial pclsSatSerial, util.fiscal.io.clsReturn pclsRetData, string pPostData, string pPageItem, bool HasPagination)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            string varHtmlCode = string.Empty;
            try
            {
                var varCookieData   = (CookieContainer)pclsRetData.GetObject("CookieData");
                varHtmlCode = pclsRetData.GetValue("HtmlCode");
                var varHtmlDoc = _clsWebRequest.funcGetHtmlDoc(varHtmlCode);
                string varHtmlPage = _clsWebRequest.funcGetPageRet(pclsRetData);

                //
                // Error Handler
                //
                varclsReturnFunc = _clsWebRequest.funcGetCFeSatMessage(varHtmlCode);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                HtmlNode varNodeList = varHtmlDoc.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvConsultarLotesEnviados']");
                // The grid and its rows are used without a null check. A page without them throws,
                // and the catch below reports it together with the page value.
                var varRowsNodes = varNodeList.SelectNodes(".//tr");
                int varTotalRows = varRowsNodes.Count;
                // varLine starts at 2 and rows are read at varLine - 1, so the first tr (index 0)
                // is skipped. For 11 rows, varLine runs 2 to 11 and reads indexes 1 to 10.
                int varLine = 2;

                #region Step 03 : Loop de dados da página
                while (varLine <= varTotalRows)
                {
                    //
                    // Seta o tipo de arquivo de acordo com o documento
                    //
                    bool varSetCancel = false;
                    if (funcGetBatchType(varRowsNodes[varLine - 1]).Contains("CANCEL"))
                    {
                        varSetCancel = true;
                    }

                    //
                    // Obtem os documentos para marcar com erro
                    //
                    var varStatList = new List<clsDocStatOption>();
                    if (!funcGetBatchStatus(varRowsNodes[varLine - 1]).Contains("SUCESSO"))
                    {
                        // Obter a página de detalhes
                        string varPostDataPFix = _clsWebRequest.funcGetPostData(varHtmlCode, false);
                        varPostDataPFix = varPostDataPFix + pPostData;

                        // The row's link name comes from the grid's ctlNN pattern with the same
                        // line number. varLine 3 gives "ctl03"; PadLeft only pads single digits,
                        // so 12 stays "ctl12". A row read at index 2 therefore clicks
                        // ctl03$lkbNumeroRecibo.
                        string varLink01 = varLine.ToString().PadLeft(2, '0');
                        string varLink02 = @"ctl00$conteudo$grvConsultarLotesEnviados$ctl" + varLink01 + "$lkbNumeroRecibo";

                        varPostDataPFix = varPostDataPFix + "&" + WebUtility.UrlEncode("__EVENTTARGET") + "=" + WebUtility.UrlEncode(varLink02);

                        // With paging, the current page value is repeated, so the postback clicks
                        // the row on the same page rather than on the first one.
                        if (HasPagination)
                        {
                            varPostDataPFix = varPostDataPFix + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + pPageItem;
                        }

                        var varDtlLst = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataPFix);
                        varclsReturnFunc.AddRange(varDtlLst);
                        if (varclsReturnFunc.HasError)
                        {
                            break;
                        }

                        // Atualizando o CookieData retornado
                        var varCookieDataTmp = varDtlLst.GetObject<CookieContainer>("CookieData");
                        varDtlLst.AddValue(new util.fiscal.io.clsValue("CookieData", varCookieDataTmp));

                        // Obtem os status
                        var varclsLstStat = await funcRunBatchDataListAsync(varDtlLst);
                        varclsReturnFunc.AddRange(varclsLstStat);
                        if (varclsReturnFunc.HasError)
                        {
                            break;
                        }

                        // The cast yields null when no StatList value came back. The check below
                        // then turns it into an empty list for the save call.
                        varStatList = (List<clsDocStatOption>)varclsLstStat.GetObject("StatList");
                    }

                    // Se nulo inicia a lista
                    if (varStatList == null)
                    {
                        varStatList = new List<clsDocStatOption>();
                    }

                    //
                    // Obtem o documento XML do LOTE
                    //
                    string varPostDataItem = _clsWebRequest.funcGetPostData(varHtmlCode, false);
                    varPostDataItem = varPostDataItem + pPostData;

                    string varLink11 = varLine.ToString().PadLeft(2, '0');
                    string varLink12 = @"ctl00$conteudo$grvConsultarLotesEnviados$ctl" + varLink11 + "$lkbDownloadXml";

                    varPostDataItem = varPostDataItem + "&" + WebUtility.UrlEncode("__EVENTTARGET") + "=" + WebUtility.UrlEncode(varLink12);

                    if (HasPagination)
                    {
                        varPostDataItem = varPostDataItem + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + pPageItem;
                    }


                    var varData = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataItem);
                    varclsReturnFunc.AddRange(varData);
                    if (varclsReturnFunc.HasError)
                    {
                        break;
                    }


                    // Página com o resultado
                    string varHtmlCodeD = varData.GetValue("HtmlCode");
                    var varHtmlDocD = _clsWebRequest.funcGetHtmlDoc(varHtmlCodeD);
                    string varHtmlPageD = _clsWebRequest.funcGetPageRet(pclsRetData);


                    //
                    // Salva Xml
                    //
                    var varclsRetSave = await funcSaveBatchDataItemAsync(varHtmlCodeD, varStatList, varSetCancel);
                    varclsReturnFunc.AddRange(varclsRetSave);
                    if (varclsReturnFunc.HasError)
                    {
                        break;
                    }

                    // The row's date from funcGetLastScanDate is compared with the stored LastScan
                    // as text with CompareTo, not as dates. A null stored LastScan is always
                    // exceeded. An empty row date sorts below any non-empty stored value and so
                    // never replaces it.
                    string varLasScanDT = funcGetLastScanDate(varRowsNodes[varLine - 1]);
                    if (varLasScanDT.CompareTo(pclsSatSerial.LastScan) > 0)
                    {
                        pclsSatSerial.LastScan = varLasScanDT;

                        var varSatSerial = new data.fiscal.io.clsDataSatSerial();
                        // Persists the whole pclsSatSerial object, the same instance the caller
                        // passed in, so the advanced LastScan is saved after each row and visible
                        // to the caller.
                        await varSatSerial.funcUpdateAsync(pclsSatSerial);
                    }

                    varLine++;
                }
                #endregion 

                //
                // Verificar se houve erro
                //
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                // Runs only when no row produced an error. The feature type is read again, and
                // unless it contains "LOCK" the accumulated result is posted through clsSrvGeral.
                // Only a failing post adds its messages.
                string varFeatType = await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocCFeOut);
                if (!util.fiscal.io.clsFunction.Contains(varFeatType, "LOCK"))
                {
                    var varRetDn = await clsSrvGeral.funcPostDoneToApiServerAsync(_clsFilial, varclsReturnFunc);
                    if (varRetDn.HasError)
                    {
                        varclsReturnFunc.AddRange(varRetDn);
                    }
                }
            }
            catch (Exception e)
            {
                // The page value is put first in the message, so a failure can be traced to the
                // page being processed.
                string varMsgError = e.Message + ". pPageItem : " + pPageItem;
                varMsgError = varMsgError + ". " + funcGetJsonObject(pclsRetData);
                varMsgError = varMsgError + Environment.NewLine + "HTML Code : " + util.fiscal.io.clsFunction.funcGetValue(varHtmlCode, @"");

                varclsReturnFunc.AddError(varMsgError, e);
            }

            //
            // Retorno
            //
            return varclsReturnFunc;
        }

        /// <summary>
        /// Given a batch detail response, it sends its postbacks to DadosLotesEnviados.aspx, pages
        /// through that coupon grid (same grid id as the batch list), and gathers a
        /// clsDocStatOption for each failed coupon from funcRunBatchDataItemAsync. Unless an
        /// exception occurs, the result always carries a "StatList" value, possibly empty.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcRunBatchDataListAsync(util.fiscal.io.clsReturn pclsRetData)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            string varHtmlCode = string.Empty;

            List<clsDocStatOption> varclsStatList = new List<clsDocStatOption>();
            try
            {
                var varCookieData   = (CookieContainer)pclsRetData.GetObject("CookieData");
                varHtmlCode = pclsRetData.GetValue("HtmlCode");
                var varHtmlDoc = _clsWebRequest.funcGetHtmlDoc(varHtmlCode);
                string varHtmlPage = _clsWebRequest.funcGetPageRet(pclsRetData);
                       // The response URL is turned into the detail page by name replacement. If
                       // it does not contain PesquisaLotesEnviados.aspx, the URL is left
                       // unchanged.
                       varHtmlPage         = varHtmlPage.Replace("PesquisaLotesEnviados.aspx", "DadosLotesEnviados.aspx");

                //
                // Error Handler
                //
                varclsReturnFunc = _clsWebRequest.funcGetCFeSatMessage(varHtmlCode);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                HtmlNode varNodeList = varHtmlDoc.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvConsultarLotesEnviados']");
                if (varNodeList == null)
                {
                    return varclsReturnFunc;
                }

                //
                // Configurar as paginas a serem retornadas
                //
                List<string> varListPages = new List<string>();
                bool varHasPagination = false;

                // Seleciona as opções disponíveis de listagem de documentos
                var varNodePages = varHtmlDoc.DocumentNode.SelectSingleNode(".//select[@id='conteudo_ddlPages']");
                if (varNodePages == null)
                {
                    varListPages.Add("1");
                    varHasPagination = false;
                }
                else
                {
                    foreach (var varNodeItem in varNodePages.SelectNodes("option"))
                    {
                        varListPages.Add(util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeItem.InnerText));
                    }

                    varHasPagination = true;
                }

                //
                // Loop das páginas existentes
                //
                foreach (string varPageItem in varListPages)
                {
                    //
                    // Configurar o Pagination
                    //
                    string varPostDataPage = _clsWebRequest.funcGetPostData(varHtmlCode, false);
                    if (varHasPagination)
                    {
                        varPostDataPage = varPostDataPage + "&" + WebUtility.UrlEncode("__EVENTTARGET") + "=" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages");
                        varPostDataPage = varPostDataPage + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + varPageItem;
                    }

                    var varclsRetItem = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataPage);
                    if (varclsRetItem.HasError)
                    {
                        return varclsRetItem;
                    }

                    CookieContainer varCookieDataTmp = varclsRetItem.GetObject<CookieContainer>("CookieData");
                    varclsRetItem.AddValue(new util.fiscal.io.clsValue("CookieData", varCookieDataTmp));

                    // Errors from a page are merged and break the loop. Otherwise that page's
                    // StatList entries are appended to the combined list.
                    util.fiscal.io.clsReturn varclsRetPage = await funcRunBatchDataItemAsync(varclsRetItem, varPageItem, varHasPagination);
                    if (varclsRetPage.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRetPage);
                    }

                    //
                    // Verifica se existe erro
                    //
                    if (varclsReturnFunc.HasError)
                    {
                        break;
                    }

                    var varListDoc = (List<clsDocStatOption>)varclsRetPage.GetObject("StatList");
                    if (varListDoc != null)
                    {
                        varclsStatList.AddRange(varListDoc);
                    }
                }

                // Stored under "StatList", the key funcRunPageDataItemAsync reads and casts to
                // List<clsDocStatOption>.
                varclsReturnFunc.AddValue("StatList", varclsStatList);
            }
            catch (Exception e)
            {
                string varMsgError = e.Message + ". " + funcGetJsonObject(pclsRetData);
                varMsgError = varMsgError + Environment.NewLine + "HTML Code : " + util.fiscal.io.clsFunction.funcGetValue(varHtmlCode, @"");

                varclsReturnFunc.AddError(varMsgError, e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// For each coupon row of one detail page, it builds a clsDocStatOption keyed by
        /// funcGetDocKey. When the row's status is non-empty and lacks SUCESSO, it posts that row's
        /// lkbErroCupom link and parses the error into the object. Only those rows are added to the
        /// list; successful or blank rows are dropped. Rows start at varLine 2 as in
        /// funcRunPageDataItemAsync.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcRunBatchDataItemAsync(util.fiscal.io.clsReturn pclsRetData, string pPageItem, bool HasPagination)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            string varHtmlCode = string.Empty;

            List<clsDocStatOption> varclsStatList = new List<clsDocStatOption>();
            try
            {
                var varCookieData = (CookieContainer)pclsRetData.GetObject("CookieData");
                varHtmlCode = pclsRetData.GetValue("HtmlCode");
                var varHtmlDoc = _clsWebRequest.funcGetHtmlDoc(varHtmlCode);
                string varHtmlPage = _clsWebRequest.funcGetPageRet(pclsRetData);

                //
                // Error Handler
                //
                varclsReturnFunc = _clsWebRequest.funcGetCFeSatMessage(varHtmlCode);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                HtmlNode varNodeList = varHtmlDoc.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvConsultarLotesEnviados']");
                var varRowsNodes = varNodeList.SelectNodes(".//tr");
                int varTotalRows = varRowsNodes.Count;
                int varLine = 2;

                #region Step 03 : Loop de dados da página
                while (varLine <= varTotalRows)
                {
                    var varclsDoc = new clsDocStatOption();
                    varclsDoc.Chave = funcGetDocKey(varRowsNodes[varLine - 1]);

                    string varStat = funcGetDocStatus(varRowsNodes[varLine - 1]);
                    if (!varStat.Contains("SUCESSO") && !util.fiscal.io.clsFunction.IsEmpty(varStat))
                    {
                        // Obter a página de detalhes
                        string varPostDataPFix = _clsWebRequest.funcGetPostData(varHtmlCode, false);

                        string varLink01 = varLine.ToString().PadLeft(2, '0');
                        string varLink02 = @"ctl00$conteudo$grvConsultarLotesEnviados$ctl" + varLink01 + "$lkbErroCupom";

                        varPostDataPFix = varPostDataPFix + "&" + WebUtility.UrlEncode("__EVENTTARGET") + "=" + WebUtility.UrlEncode(varLink02);

                        if (HasPagination)
                        {
                            varPostDataPFix = varPostDataPFix + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + pPageItem;
                        }

                        util.fiscal.io.clsReturn varclsReturnItem = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataPFix);
                        varclsReturnFunc.AddRange(varclsReturnItem);
                        if (varclsReturnFunc.HasError)
                        {
                            break;
                        }
                        string varHtmlCodeStat = varclsReturnItem.GetValue("HtmlCode");

                        varclsDoc = funcGetDocStatus(varHtmlCodeStat, varclsDoc);
                        varclsStatList.Add(varclsDoc);
                    }

                    varLine++;
                }
                #endregion

                varclsReturnFunc.AddValue("StatList", varclsStatList);
            }
            catch (Exception e)
            {
                string varMsgError = e.Message + ". pPageItem : " + pPageItem;
                varMsgError = varMsgError + ". " + funcGetJsonObject(pclsRetData);
                varMsgError = varMsgError + Environment.NewLine + "HTML Code : " + util.fiscal.io.clsFunction.funcGetValue(varHtmlCode, @"");

                varclsReturnFunc.AddError(varMsgError, e);
            }

            //
            // Retorno
            //
            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads the child node at index 2 of the row, cleans and uppercases it, then passes it
        /// through funcGetHtmlDateTime. Any failure, such as a row with too few child nodes,
        /// returns an empty string instead of throwing.
        /// </summary>
        private string funcGetLastScanDate(HtmlNode pRowLine)
        {
            string varReturn = string.Empty;

            try
            {
                varReturn = pRowLine.ChildNodes[2].InnerText;
                varReturn = util.fiscal.io.clsFunction.funcClear(varReturn);
                varReturn = varReturn.ToUpper();
                varReturn = util.fiscal.io.clsFunction.funcGetHtmlDateTime(varReturn);
            }
            catch (Exception)
            {
                varReturn = string.Empty;
            }

            return varReturn;
        }

        /// <summary>
        /// Text of child node 4, cleaned and uppercased. funcRunPageDataItemAsync looks for CANCEL
        /// in it. A failure returns empty, and the batch is then not treated as a cancellation.
        /// </summary>
        private string funcGetBatchType(HtmlNode pRowLine)
        {
            string varReturn = string.Empty;

            try
            {
                varReturn = pRowLine.ChildNodes[4].InnerText;
                varReturn = util.fiscal.io.clsFunction.funcClear(varReturn);
                varReturn = varReturn.ToUpper();
            }
            catch (Exception)
            {
                varReturn = string.Empty;
            }

            return varReturn;
        }

        /// <summary>
        /// Text of child node 5, cleaned and uppercased. A failure returns empty, which lacks
        /// SUCESSO and therefore sends the row through the detail fetch.
        /// </summary>
        private string funcGetBatchStatus(HtmlNode pRowLine)
        {
            string varReturn = string.Empty;

            try
            {
                varReturn = pRowLine.ChildNodes[5].InnerText;
                varReturn = util.fiscal.io.clsFunction.funcClear(varReturn);
                varReturn = varReturn.ToUpper();
            }
            catch (Exception)
            {
                varReturn = string.Empty;
            }

            return varReturn;
        }

        /// <summary>
        /// Text of child node 8 of a coupon row, cleaned and uppercased. An empty result, including
        /// one caused by a failure, means the coupon is skipped by funcRunBatchDataItemAsync.
        /// </summary>
        private string funcGetDocStatus(HtmlNode pRowLine)
        {
            string varReturn = string.Empty;

            try
            {
                varReturn = pRowLine.ChildNodes[8].InnerText;
                varReturn = util.fiscal.io.clsFunction.funcClear(varReturn);
                varReturn = varReturn.ToUpper();
            }
            catch (Exception)
            {
                varReturn = string.Empty;
            }

            return varReturn;
        }

        /// <summary>
        /// Reads a coupon's error from the detail HTML. It skips the "Erros do cupom'" marker plus
        /// one more character, takes the text up to the next "&lt;br /&gt;", strips quotes and
        /// splits on '-'. For "Erros do cupom' 1999 - Rejeicao&lt;br /&gt;" this sets cStat "1999",
        /// xMotivo "Rejeicao" and Canceled "D". Without a second piece the index throws and the
        /// catch returns the object with cStat already set but Canceled unset.
        /// </summary>
        private clsDocStatOption funcGetDocStatus(string pHtmlCode, clsDocStatOption pclsDoc)
        {
            try
            {
                string varDocStart = "Erros do cupom'";
                int varStart = pHtmlCode.IndexOf(varDocStart);
                if (varStart < 0)
                {
                    return pclsDoc;
                }

                varStart = varStart + varDocStart.Length + 1;
                int varEnd = pHtmlCode.IndexOf(@"<br />", varStart);
                if (varEnd < 0)
                {
                    return pclsDoc;
                }

                int varlen = varEnd - varStart;
                string[] varAryDoc = pHtmlCode.Substring(varStart, varlen).Replace("'", "").Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                pclsDoc.cStat = util.fiscal.io.clsFunction.funcGetValue(varAryDoc[0], "").Trim();
                pclsDoc.xMotivo = util.fiscal.io.clsFunction.funcGetValue(varAryDoc[1], "").Trim();
                if (!util.fiscal.io.clsFunction.IsEmpty(pclsDoc.cStat))
                {
                    pclsDoc.Canceled = "D";
                }
            }
            catch
            {
                return pclsDoc;
            }

            return pclsDoc;
        }

        /// <summary>
        /// Text of child node 1, cleaned and uppercased, with "CFE" removed, so a key shown with
        /// that prefix keeps only its digits. A failure gives an empty key.
        /// </summary>
        private string funcGetDocKey(HtmlNode pRowLine)
        {
            string varReturn = string.Empty;

            try
            {
                varReturn = pRowLine.ChildNodes[1].InnerText;
                varReturn = util.fiscal.io.clsFunction.funcClear(varReturn);
                varReturn = varReturn.ToUpper().Replace("CFE", "");
            }
            catch (Exception)
            {
                varReturn = string.Empty;
            }

            return varReturn;
        }

        /// <summary>
        /// Serializes any object with Newtonsoft.Json, used only to enrich error messages. A
        /// serialization failure returns an empty string, so building a message cannot throw. A
        /// string argument comes back as a quoted, escaped JSON string.
        /// </summary>
        private string funcGetJsonObject(object pObject)
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(pObject);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Parses the downloaded text with clsXmlHandler.funcGetStr and asks clsXmlFactory for a
        /// handler that fits the document. It then saves through funcSaveXmlObjAsync with source
        /// "Sefaz", the cancel flag and the coupon status list. No handler gives a message of type
        /// "E" with code 99999 and the serialized text. On success, the save's values are copied
        /// into the returned result.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcSaveBatchDataItemAsync(string pHtmlCode, List<clsDocStatOption> pStatList, bool pSetCancel)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            string varRetMessage = string.Empty;

            try
            {
                //
                // Obtendo o documento do arquivo XML
                //
                var varXmlDocument = util.fiscal.io.clsXmlHandler.funcGetStr(pHtmlCode);
                var varclsFactory = new clsXmlFactory();

                intXmlObject varclsHandler = await varclsFactory.funcGetClassAsync(_clsConfig, varXmlDocument, false);
                if (varclsHandler == null)
                {
                    string varMessage1 = @"Handler do XML não encontrado." + funcGetJsonObject(pHtmlCode);
                    varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "99999", varMessage1));
                    return varclsReturnFunc;
                }


                //
                // Inicializar os parâmetros necessários para o registro do documento
                //

                var varParameters = new clsXmlObjOption
                {
                    ParFilial = null,
                    ParXmlObject = varXmlDocument,
                    ParNotStQuery = true,
                    ParChannel = null,
                    ParNSUGov = string.Empty,
                    ParRetObject = true,
                    ParXmlJurVal = false,
                    ParDFeSource = "Sefaz",
                    ParSetCancel = pSetCancel,
                    ParStatList = pStatList
                };

                var varclsRetSave = await varclsHandler.funcSaveXmlObjAsync(varParameters);
                if (varclsRetSave.HasError)
                {
                    return varclsRetSave;
                }

                varclsReturnFunc.Values.AddRange(varclsRetSave.Values);
            }
            catch (Exception e)
            {
                varRetMessage = string.Format("{0}.{1}", e, funcGetJsonObject(pHtmlCode));

                varclsReturnFunc.AddError(varRetMessage, e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Fixed list of eight device statuses searched in this order. Value is posted as
        /// ddlSituacao; Object is only the label.
        /// </summary>
        private List<util.fiscal.io.clsObjectType> funcGetStatList()
        {
            return new List<util.fiscal.io.clsObjectType>()
            {
                new util.fiscal.io.clsObjectType() { Value = "10", Object = "Ativo" },
                new util.fiscal.io.clsObjectType() { Value = "8", Object = "Bloqueado Contribuinte" },
                new util.fiscal.io.clsObjectType() { Value = "5", Object = "Bloqueado Sefaz" },
                new util.fiscal.io.clsObjectType() { Value = "4", Object = "Desativação solicitada" },
                new util.fiscal.io.clsObjectType() { Value = "6", Object = "Desativado" },
                new util.fiscal.io.clsObjectType() { Value = "99", Object = "Equipamento vinculado a outro contribuinte" },
                new util.fiscal.io.clsObjectType() { Value = "7", Object = "Uso Cessado" },
                new util.fiscal.io.clsObjectType() { Value = "3", Object = "Vinculado ao contribuinte" }
           };
        }

        /// <summary>
        /// Uses the public software-house search, which needs no prior login. It fetches the form,
        /// posts an empty search, and visits each page, handing its HTML to
        /// funcGetSoftwareHouseItemAsync. Each page after the first is requested from the previous
        /// page's HTML and cookies, not from the first result. It stops at the first page or item
        /// error and returns that failing result.
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcGetSoftwareHouseListAsync()
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                _clsArguments.LogType    = NLog.LogLevel.Info;
                _clsArguments.LogMessage = "Obtendo lista de Software Houses ....";
                OnEventDFeData(_clsArguments);

                // Atualiza as variáveis
                string varHtmlPage = "https://satsp.fazenda.sp.gov.br/COMSAT/Public/ConsultarSoftwareHouses/ConsultarSoftwareHouses.aspx";

                //
                // Step 01: Obtendo o formulário da página
                //
                var varclsRetStep01 = await _clsWebRequest.funcGetAsync(varHtmlPage);
                if (varclsRetStep01.HasError)
                {
                    return varclsRetStep01;
                }


                CookieContainer varCookieData = varclsRetStep01.GetObject<CookieContainer>("CookieData");
                string varStep01_HtmlCode     = varclsRetStep01.GetValue("HtmlCode");

                //
                // Configurando o post
                //
                string varPostData = _clsWebRequest.funcGetPostData(varStep01_HtmlCode);
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$btnPesquisar") + "=Pesquisar";

                #region Step 02 : Efetuando o post da pesquisa
                var varclsRetStep02 = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostData);
                if (varclsRetStep02.HasError)
                {
                    return varclsRetStep02;
                }

                //
                // Recuperar os dados do Post
                //
                varCookieData                   = varclsRetStep02.GetObject<CookieContainer>("CookieData");
                var     varStep02_HtmlCode      = varclsRetStep02.GetValue("HtmlCode");
                var     varStep02_HtmlDoct      = _clsWebRequest.funcGetHtmlDoc(varStep02_HtmlCode);

                var varNodeList = varStep02_HtmlDoct.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvSoftwareHouses']");
                if (varNodeList == null)
                {
                    string varMessage1 = "Nenhuma Software House encontrada no SGR-SAT da SEFAZ São Paulo.";
                    varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("W", "9999", varMessage1));
                    return varclsReturnFunc;
                }

                List<string> varListPages = new List<string>();


                HtmlNode varNodePages = varStep02_HtmlDoct.DocumentNode.SelectSingleNode("//select[@id='conteudo_ddlPages']");
                if (varNodePages == null)
                {
                    varListPages.Add("1");
                }
                else
                {
                    foreach (var varNodeItem in varNodePages.SelectNodes("option"))
                    {
                        varListPages.Add(util.fiscal.io.clsFunction.funcClearSpecialCaracter(varNodeItem.InnerText));
                    }
                }

                // Starts as the search result, so page "1" is processed without another request.
                // Later pages overwrite it with their own HTML.
                string varHtmlCodeItem = varStep02_HtmlCode;
                foreach (string varclsPage in varListPages)
                {
                    //
                    // Se a página for igual a 01 utilizar o conteúdo do varStep02_HtmlDoct
                    //
                    if (!varclsPage.Equals("1"))
                    {
                        string varPostDataAux = _clsWebRequest.funcGetPostData(varHtmlCodeItem);
                        varPostDataAux = varPostDataAux + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + varclsPage;
                        varPostDataAux = varPostDataAux + "&" + WebUtility.UrlEncode("ctl00$conteudo$txtCnpj") + "=";

                        var varclsRetAux = await _clsWebRequest.funcPostAsync(varHtmlPage, varCookieData, true, varPostDataAux);
                        if (varclsRetAux.HasError)
                        {
                            return varclsRetAux;
                        }

                        varCookieData = _clsWebRequest.funcGetCookie(varclsRetAux);
                        varHtmlCodeItem = varclsRetAux.GetValue("HtmlCode");
                    }

                    // The item result is merged. On error, the item's own result is returned
                    // instead of the merged one.
                    var varclsRetItem = await funcGetSoftwareHouseItemAsync(varCookieData, varHtmlCodeItem, varHtmlPage, varclsPage);
                    varclsReturnFunc.AddRange(varclsRetItem);
                    if (varclsRetItem.HasError)
                    {
                        return varclsRetItem;
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// For every grid row with td cells, it posts that row's lblCnpj link to open the detail
        /// page and maps it to clsLeadData through funcGetSoftwareHouseDetail. varRowLine counts
        /// every tr, header included, so the first data row (second tr) clicks ctl02. Detail posts
        /// pass a null cookie container, and each one repeats the page value.
        /// </summary>
        private async Task<util.fiscal.io.clsReturn> funcGetSoftwareHouseItemAsync(CookieContainer pCookieData, string pHtmlCode, string pHtmlPage, string pclsPage)
        {
            util.fiscal.io.clsReturn    varclsReturnFunc      = new util.fiscal.io.clsReturn();
            var                         varclsDataSatSerial   = new data.fiscal.io.clsDataSatSerial();

            try
            {

                //
                // Processa os dados retornados
                //
                var varHtmlDocItem = _clsWebRequest.funcGetHtmlDoc(pHtmlCode);

                HtmlNode varNodeList = varHtmlDocItem.DocumentNode.SelectSingleNode(".//table[@id='conteudo_grvSoftwareHouses']");
                List<string> varListStatus = new List<string>();

                int varRowLine = 0;
                foreach (var varNodeItem in varNodeList.SelectNodes(".//tr"))
                {
                    varRowLine += 1;

                    var varCols = varNodeItem.SelectNodes(".//td");
                    if (varCols == null)
                    {
                        continue;
                    }

                    string varLink01 = varRowLine.ToString().PadLeft(2, '0');
                    string varPostData = _clsWebRequest.funcGetPostData(pHtmlCode, false);
                    string varLink02 = @"ctl00$conteudo$grvSoftwareHouses$ctl" + varLink01 + "$lblCnpj";

                    varPostData = varPostData + "&" + WebUtility.UrlEncode("__EVENTTARGET") +"=" + WebUtility.UrlEncode(varLink02);
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$conteudo$ddlPages") + "=" + pclsPage;

                    //#0 CNPJ
                    //#1 Razão Social
                    //#2 Cidade
                    //#3 UF
                    //#4 SAT

                    var varclsRetDet = await _clsWebRequest.funcPostAsync(pHtmlPage, null, true, varPostData);
                    if (varclsRetDet.HasError)
                    {
                        return varclsRetDet;
                    }

                    string varHtmlDet = varclsRetDet.GetValue("HtmlCode");

                    var varclsRetLead = funcGetSoftwareHouseDetail(varHtmlDet);
                    varclsReturnFunc.AddRange(varclsRetLead);
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Looks up a span by id. A missing span gives an empty string. Otherwise the inner text is
        /// passed through funcClearBreakLine and trimmed.
        /// </summary>
        private string funcGetFieldValue(HtmlDocument pHtmlDoc, string pFieldName)
        {
            HtmlNode varNodeList = pHtmlDoc.DocumentNode.SelectSingleNode(".//span[@id='" + pFieldName + "']");
            if (varNodeList == null)
            {
                return string.Empty;
            }

            return util.fiscal.io.clsFunction.funcClearBreakLine(varNodeList.InnerText).Trim();
        }

        /// <summary>
        /// Fills clsLeadData from the detail page's spans and returns it under the "Object" key.
        /// Only the first secondary activity (suffix _0) is read. A missing span leaves that
        /// property empty instead of producing an error.
        /// </summary>
        private util.fiscal.io.clsReturn funcGetSoftwareHouseDetail(string pHtmlCode)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                //
                // Processa os dados retornados
                //
                var varHtmlDoc = _clsWebRequest.funcGetHtmlDoc(pHtmlCode);

                clsLeadData varclsLeadData = new clsLeadData();
                varclsLeadData.ID          = funcGetFieldValue(varHtmlDoc, "conteudo_lblCNPJ");
                varclsLeadData.Name        = funcGetFieldValue(varHtmlDoc, "conteudo_lblRazaoSocial");
                varclsLeadData.NmFant      = funcGetFieldValue(varHtmlDoc, "conteudo_lblNomeFantasia");
                varclsLeadData.Cnae01Code  = funcGetFieldValue(varHtmlDoc, "conteudo_lblCNAEPrincipal");
                varclsLeadData.Cnae01Desc  = funcGetFieldValue(varHtmlDoc, "conteudo_lblDescricaoCNAEPrincipal");
                varclsLeadData.Cnae02Code  = funcGetFieldValue(varHtmlDoc, "conteudo_rptCnaeSecundario_lblCnaeSecundario_0");
                varclsLeadData.Cnae02Desc  = funcGetFieldValue(varHtmlDoc, "conteudo_rptCnaeSecundario_lblDescricaoCnaeSecundario_0");
                varclsLeadData.Lograd      = funcGetFieldValue(varHtmlDoc, "conteudo_lblLogradouro");
                varclsLeadData.Numero      = funcGetFieldValue(varHtmlDoc, "conteudo_lblNumero");
                varclsLeadData.Complt      = funcGetFieldValue(varHtmlDoc, "conteudo_lblComplemento");
                varclsLeadData.Bairro      = funcGetFieldValue(varHtmlDoc, "conteudo_lblBairro");
                varclsLeadData.DesMun      = funcGetFieldValue(varHtmlDoc, "conteudo_lblMunicipio");
                varclsLeadData.CodCep      = funcGetFieldValue(varHtmlDoc, "conteudo_lblCep");
                varclsLeadData.CodUf       = funcGetFieldValue(varHtmlDoc, "conteudo_lblUf");
                varclsLeadData.FoneNum     = funcGetFieldValue(varHtmlDoc, "conteudo_lblTelefone");
                varclsLeadData.Status      = funcGetFieldValue(varHtmlDoc, "conteudo_lblSituacaoCadastral");
                varclsLeadData.Email       = funcGetFieldValue(varHtmlDoc, "conteudo_lblEmail");

                varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("Object", varclsLeadData));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        //
        // Event Listener for External
        //
        public event EventDFeDataHandler EventDFeData;
        /// <summary>
        /// Copies the delegate to a local before the null check, so a subscriber removed between
        /// the check and the call cannot cause a null invocation. Handlers run synchronously on the
        /// calling thread, before the scraping step goes on.
        /// </summary>
        protected virtual void OnEventDFeData(EventDFeDataEventArgs e)
        {
            EventDFeDataHandler handler = EventDFeData;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Plain holder for the fields read from a software-house detail page. Every property is
        /// the trimmed page text, with no validation or parsing.
        /// </summary>
        public class clsLeadData
        {
            public string ID { get; set; }
            public string Name { get; set; }
            public string NmFant { get; set; }
            public string Cnae01Code { get; set; }
            public string Cnae01Desc { get; set; }
            public string Cnae02Code { get; set; }
            public string Cnae02Desc { get; set; }
            public string Lograd { get; set; }
            public string Numero { get; set; }
            public string Complt { get; set; }
            public string Bairro { get; set; }
            public string DesMun { get; set; }
            public string CodCep { get; set; }
            public string CodUf { get; set; }
            public string FoneNum { get; set; }
            public string Status { get; set; }
            public string Email { get; set; }
        }
    }
}
