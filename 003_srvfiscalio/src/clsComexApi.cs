using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsComexApi
    {

        #region Private Properts

        /// <summary>
        /// Random upper-case GUID per instance, sent as the User-Agent on sign-in and on every GET
        /// until a cache hit replaces it.
        /// </summary>
        private string _UserAgent = Guid.NewGuid().ToString().ToUpper();
        /// <summary>
        /// Also the starting value of _ComexServerUrl, so an instance that builds URLs before any
        /// sign-in builds them against this root.
        /// </summary>
        private const string _ComexServerUrlDefault = "https://portalunico.siscomex.gov.br";
        /// <summary>
        /// The portal address: parameter Export-Siscomex-ServerUrl (read at each sign-in, so it can
        /// point at this machine), else the portal's own address.
        /// </summary>
        private static string _ComexServerUrl = _ComexServerUrlDefault;
        /// <summary>
        /// Static and created once, on the first construction; each constructor then applies it to
        /// its thread, and funcGetValor reads its number format.
        /// </summary>
        private static CultureInfo _CurrentCulture = null;

        #endregion

        #region Public Propertys

        /// <summary>
        /// Loaded lazily by funcSaveDocKeyAsync on first need and then reused for the rest of the
        /// instance's life.
        /// </summary>
        private data.fiscal.io.Configuration _clsConfig;
        /// <summary>
        /// Task handed to the constructor; it is only forwarded in ComexStatusProcessEventArgs, so
        /// listeners can tell which task a progress message belongs to.
        /// </summary>
        private data.fiscal.io.TaskAction _clsTaskAction;

        /// <summary>
        /// Value of the Set-Token header from sign-in; funcGetDataAsync sends it both as the
        /// Authorization header and as the JWTPCMX_USR cookie.
        /// </summary>
        private string _SetToken { get; set; }
        /// <summary>
        /// CSRF token from sign-in, replaced by funcRenewTokenInCache whenever a GET response
        /// carries a new X-CSRF-Token header.
        /// </summary>
        private string _XCSRFToken { get; set; }
        /// <summary>
        /// Raw X-CSRF-Expiration header text; funcParseExpirationDate turns it into the cache
        /// entry's ExpiresAt.
        /// </summary>
        private string _XCSRFExpiration { get; set; }
        private bool _IsConnected;
        /// <summary>
        /// Set to true after a sign-in or a cache hit, and back to false when a GET gets HTTP 401.
        /// funcGetDataByDueKeyLinkAsync reads false as the signal to sign in again and repeat its
        /// request once.
        /// </summary>
        public bool IsConnected
        {
            get { return _IsConnected; }
            set { _IsConnected = value; }
        }

        // Cache estático para tokens por certificado
        private static readonly ConcurrentDictionary<string, clsComexTokenCache> _TokenCache = new ConcurrentDictionary<string, clsComexTokenCache>();
        /// <summary>
        /// Serial of the certificate whose tokens are loaded. It stays empty until the first cache
        /// hit or save, and while it is empty funcRenewTokenInCache and the 401 invalidation do
        /// nothing.
        /// </summary>
        private string _CurrentCertSerial = string.Empty;

        #endregion

        #region Private Variables

        private data.fiscal.io.clsDataFilial _clsDataFilial = new data.fiscal.io.clsDataFilial();

        private data.fiscal.io.clsDataDueHeader _clsDataDueHeader = new data.fiscal.io.clsDataDueHeader();
        private data.fiscal.io.clsDataDueItem _clsDataDueItem = new data.fiscal.io.clsDataDueItem();
        private data.fiscal.io.clsDataDueItemRem _clsDataDueItemRem = new data.fiscal.io.clsDataDueItemRem();
        private data.fiscal.io.clsDataDueLink _clsDataDueLink = new data.fiscal.io.clsDataDueLink();

        private data.fiscal.io.clsDataLpcoHeader _clsDataLpcoHeader = new data.fiscal.io.clsDataLpcoHeader();
        private data.fiscal.io.clsDataLpcoDueLink _clsDataLpcoDueLink = new data.fiscal.io.clsDataLpcoDueLink();

        private data.fiscal.io.clsDataParameter _clsDataParam = new data.fiscal.io.clsDataParameter();
        private data.fiscal.io.clsDataDoc _clsDataDoc = new data.fiscal.io.clsDataDoc();
        private data.fiscal.io.clsDataDocLink _clsDataDocLink = new data.fiscal.io.clsDataDocLink();
        /// <summary>
        /// Queues follow-up status queries and NF-e XML downloads that run without manual action.
        /// </summary>
        private clsTaskScheduler _clsScheduler = new clsTaskScheduler();
        private clsFeatureService _clsFeatService = new clsFeatureService();
        private data.fiscal.io.clsDataConfig _clsDataConfig = new data.fiscal.io.clsDataConfig();
        private clsXmlFactory _clsXmlFactory = new clsXmlFactory();
        private clsFeatureService _clsFeatureService = new clsFeatureService();

        /// <summary>
        /// Alerts go out only from funcSaveAsync: for new records, or for changed status, channel
        /// or LPCO status.
        /// </summary>
        private Siscomex.clsComexEmailService _clsEmailService = new Siscomex.clsComexEmailService();
        /// <summary>
        /// Maps the portal's DUE status code or text to a stored code and technical description;
        /// both header builders use it.
        /// </summary>
        private Siscomex.clsDueStatusService _clsDueStatusService = new Siscomex.clsDueStatusService();
        /// <summary>
        /// Same mapping for LPCO statuses, used by funcSaveLpcoDataFromSiteAsync.
        /// </summary>
        private Siscomex.clsLpcoStatusService _clsLpcoStatusService = new Siscomex.clsLpcoStatusService();

        #endregion

        #region EventProcessDone

        /// <summary>
        /// Payload of the progress event. funcGetDataByDueRangeScanAsync raises it once per date
        /// window, before that window's request.
        /// </summary>
        public class ComexStatusProcessEventArgs : EventArgs
        {
            public data.fiscal.io.TaskAction ComexTaskAction { get; set; }
            public string Message { get; set; }
        }

        public delegate void ComexStatusProcessHandler(object sender, ComexStatusProcessEventArgs e);
        public event ComexStatusProcessHandler ComexStatusProcess;

        /// <summary>
        /// Copies the delegate to a local before the null check, so a listener removed on another
        /// thread between the check and the call cannot lead to invoking null.
        /// </summary>
        protected virtual void OnEventStatusProcess(ComexStatusProcessEventArgs e)
        {
            ComexStatusProcessHandler handler = ComexStatusProcess;
            if (handler != null)
                handler(this, e);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Sets pt-BR as the constructing thread's culture and UI culture, so parsing and
        /// formatting done there use Brazilian conventions such as ',' as decimal separator.
        /// pclsTaskAction may be null when no task is tied to the instance.
        /// </summary>
        public clsComexApi(data.fiscal.io.TaskAction pclsTaskAction = null)
        {
            if (_CurrentCulture == null)
                _CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");

            Thread.CurrentThread.CurrentCulture = _CurrentCulture;
            Thread.CurrentThread.CurrentUICulture = _CurrentCulture;

            _clsTaskAction = pclsTaskAction;
        }

        #endregion

        #region Clases

        /// <summary>
        /// Pairs a DUE number found for an NF-e key with the branch it was looked up for; a list of
        /// these is the "Object" value of funcGetDataByDocKeyLinkAsync.
        /// </summary>
        public class clsDueObject
        {
            public data.fiscal.io.FilialView Filial { get; set; }
            public string DueNum { get; set; }
        }

        /// <summary>
        /// One portal role choice. Type is the code that can be sent as the Role-Type header at
        /// sign-in, Name is its label, and eCPF/eCNPJ hold the "X" flags given in
        /// funcGetProfileList.
        /// </summary>
        public class clsProfile
        {
            public clsProfile(string pType, string pName, string pECPF, string pECNPJ)
            {
                this.Type = pType;
                this.Name = pName;
                this.eCPF = pECPF;
                this.eCNPJ = pECNPJ;
            }

            public string Type { get; set; }
            public string Name { get; set; }
            public string eCPF { get; set; }
            public string eCNPJ { get; set; }
        }

        // Cache de token por certificado
        private class clsComexTokenCache
        {
            public string SetToken { get; set; }
            public string XCSRFToken { get; set; }
            public string XCSRFExpiration { get; set; }
            public string UserAgent { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime ExpiresAt { get; set; }
            
            /// <summary>
            /// Valid only while more than five minutes remain before ExpiresAt. For example, an
            /// entry due to expire in four minutes is already treated as expired, which forces a
            /// fresh sign-in before the portal can reject the token mid-scan.
            /// </summary>
            public bool IsValid()
            {
                return DateTime.Now < ExpiresAt.AddMinutes(-5); // 5 minutos de margem de segurança
            }
        }

        #endregion

        #region Token Cache Management

        /// <summary>
        /// Loads a cached entry for the serial into the instance fields and marks the instance
        /// connected. It returns false for an empty serial, a missing entry or one inside the
        /// five-minute margin, and in those cases leaves every field untouched so the caller goes
        /// on to a real sign-in.
        /// </summary>
        private bool funcTryGetCachedToken(string pCertSerial)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pCertSerial))
                return false;

            clsComexTokenCache varCachedToken;
            if (_TokenCache.TryGetValue(pCertSerial, out varCachedToken) && varCachedToken.IsValid())
            {
                _SetToken = varCachedToken.SetToken;
                _XCSRFToken = varCachedToken.XCSRFToken;
                _XCSRFExpiration = varCachedToken.XCSRFExpiration;
                // The stored agent replaces this instance's random one, so reused tokens travel
                // with the same User-Agent they were issued with.
                _UserAgent = varCachedToken.UserAgent;
                _CurrentCertSerial = pCertSerial;
                _IsConnected = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removing the shared entry also stops other instances signed in with the same certificate
        /// from reusing tokens the portal has rejected; funcGetDataAsync calls this on HTTP 401.
        /// </summary>
        private void funcInvalidateTokenCache(string pCertSerial)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pCertSerial))
                return;

            clsComexTokenCache varRemoved;
            _TokenCache.TryRemove(pCertSerial, out varRemoved);
        }

        /// <summary>
        /// Snapshots the current tokens into a new cache entry stored under the serial, replacing
        /// any earlier entry. It also records the serial in _CurrentCertSerial, so later renewals
        /// and invalidations target this entry.
        /// </summary>
        private void funcSaveTokenToCache(string pCertSerial)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pCertSerial))
                return;

            var varTokenCache = new clsComexTokenCache
            {
                SetToken = _SetToken,
                XCSRFToken = _XCSRFToken,
                XCSRFExpiration = _XCSRFExpiration,
                UserAgent = _UserAgent,
                CreatedAt = DateTime.Now,
                ExpiresAt = funcParseExpirationDate(_XCSRFExpiration)
            };

            // The update delegate ignores the old entry, so when two instances save for the same
            // serial the last writer wins.
            _TokenCache.AddOrUpdate(pCertSerial, varTokenCache, (key, oldValue) => varTokenCache);
            _CurrentCertSerial = pCertSerial;
        }

        /// <summary>
        /// Called after each successful GET. When the response carries a new X-CSRF-Token, this
        /// replaces the in-memory token, and the expiration too if that header is also present. It
        /// then rewrites the cache entry, which also resets CreatedAt and recomputes ExpiresAt.
        /// </summary>
        private void funcRenewTokenInCache(HttpWebResponse pResponse)
        {
            if (pResponse == null)
                return;

            // With no known serial there is no cache entry to refresh, so the new headers are
            // ignored as well.
            if (util.fiscal.io.clsFunction.IsEmpty(_CurrentCertSerial))
                return;

            // Obter novos tokens da resposta da API
            string varNewXCSRFToken = pResponse.Headers["X-CSRF-Token"];
            string varNewXCSRFExpiration = pResponse.Headers["X-CSRF-Expiration"];
            
            if (!util.fiscal.io.clsFunction.IsEmpty(varNewXCSRFToken))
            {
                _XCSRFToken = varNewXCSRFToken;
                
                if (!util.fiscal.io.clsFunction.IsEmpty(varNewXCSRFExpiration))
                {
                    _XCSRFExpiration = varNewXCSRFExpiration;
                }
                
                // Atualizar cache com novos tokens
                funcSaveTokenToCache(_CurrentCertSerial);
            }
        }

        /// <summary>
        /// Accepts either an integer count of milliseconds since the Unix epoch, converted from UTC
        /// to local time, or any text DateTime.TryParse understands under the current culture.
        /// Anything else, and empty input, gives now plus 60 minutes.
        /// </summary>
        private DateTime funcParseExpirationDate(string pExpiration)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pExpiration))
                return DateTime.Now.AddMinutes(60);

            // Tentar interpretar como timestamp Unix (milissegundos)
            try
            {
                // A numeric header such as "60000" means one minute past the epoch in UTC.
                // AddMilliseconds throws for values outside DateTime's range, and the catch turns
                // that into the fallback.
                if (long.TryParse(pExpiration, out long varTimestamp))
                {
                    var varUnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    var varExpirationDate = varUnixEpoch.AddMilliseconds(varTimestamp);
                    return varExpirationDate.ToLocalTime();
                }
                
                // Tentar interpretar como string de data/hora
                if (DateTime.TryParse(pExpiration, out DateTime varParsedDate))
                {
                    return varParsedDate;
                }
            }
            catch
            {
                // Ignore parsing errors
            }

            // Fallback: usar 60 minutos como expiração padrão
            return DateTime.Now.AddMinutes(60);
        }

        #endregion

        #region Functions Public

        #region Profile

        /// <summary>
        /// Builds a profile from the branch's certificate serial and the Export-Siscomex-Profile
        /// parameter, then signs in through the profile overload. If the branch's serial finds no
        /// certificate, that overload falls back to the Export-Digital-Certificate parameter.
        /// </summary>
        public async Task<clsReturn> funcConnectAsync(data.fiscal.io.FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            data.fiscal.io.clsDataCertificate varclsDataCertificate = new data.fiscal.io.clsDataCertificate();

            try
            {
                clsComexProfile varclsComexProfile = new clsComexProfile();

                var varCertificates = clsSingleCertificates.Instance;
                varclsComexProfile.CertFull = await varCertificates.funcGetCertDataAsync(pclsFilial.ComexCertSerial);
                varclsComexProfile.Profile = await _clsDataParam.funcGetAsync("Export-Siscomex-Profile");
                // CrtSerial stays null when no certificate was found.
                varclsComexProfile.CrtSerial = varclsComexProfile?.CertFull?.SerialNumber;

                varclsReturnFunc = await funcConnectAsync(varclsComexProfile);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies the signed-in certificate serial onto the branch and saves it. Nothing happens
        /// when the profile has no serial or the branch already holds the same one, and a null
        /// branch throws inside the try and is returned as an exception message.
        /// </summary>
        public async Task<clsReturn> funcSyncFilialCertComexAsync(data.fiscal.io.FilialView pclsFilial, clsComexProfile pclsComexProfile)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (util.fiscal.io.clsFunction.IsEmpty(pclsComexProfile?.CrtSerial))
                    return varclsReturnFunc;

                if (util.fiscal.io.clsFunction.IsEqual(pclsFilial.ComexCertSerial, pclsComexProfile?.CrtSerial))
                    return varclsReturnFunc;

                pclsFilial.ComexCertSerial = pclsComexProfile?.CrtSerial;
                // The second argument to funcUpdateAsync is true here, while the scan methods pass
                // false when they save the date pointer.
                pclsFilial = await _clsDataFilial.funcUpdateAsync(pclsFilial, true);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Signs in with a client certificate unless the certificate's serial has a still-valid
        /// cached token. A missing certificate gives a warning and no request. A WebException
        /// becomes an authentication message built from the response body, and any other exception
        /// becomes an error message with code 999.
        /// </summary>
        public async Task<clsReturn> funcConnectAsync(clsComexProfile pclsComexProfile)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsComexProfile == null)
                    pclsComexProfile = new clsComexProfile();

                var varCertificates = clsSingleCertificates.Instance;
                // The certificate comes from the profile when the caller set one, else from the
                // serial in the Export-Digital-Certificate parameter.
                if (pclsComexProfile.CertFull == null)
                {
                    string varSerial = await _clsDataParam.funcGetAsync("Export-Digital-Certificate");
                    pclsComexProfile.CertFull = await varCertificates.funcGetCertDataAsync(varSerial);
                }

                if (pclsComexProfile.CertFull == null)
                {
                    clsMessage varclsMsg = new clsMessage("W", "9999", "Certificado Digital não encontrado na máquina local. Função: funcConnectAsync");
                    varclsReturnFunc.AddMessage(varclsMsg);
                    return varclsReturnFunc;
                }

                if (varclsReturnFunc.HasError || varclsReturnFunc.HasWarning)
                    return varclsReturnFunc;

                // The server URL is read on every call, before the cache check, so a changed
                // parameter takes effect even when cached tokens are reused. A trailing '/' is
                // removed because every endpoint path is appended with a leading '/'.
                string varServerUrl = await _clsDataParam.funcGetAsync("Export-Siscomex-ServerUrl");
                // The field is static, so this also redirects URL building in every other
                // instance.
                _ComexServerUrl = util.fiscal.io.clsFunction.IsEmpty(varServerUrl) ? _ComexServerUrlDefault : varServerUrl.TrimEnd('/');

                // Obter serial do certificado para o cache
                string varCertSerialNumber = pclsComexProfile.CertFull.SerialNumber;

                // Tentar usar token em cache primeiro
                if (funcTryGetCachedToken(varCertSerialNumber))
                {
                    // Token válido encontrado no cache, retornar sucesso sem nova autenticação
                    return varclsReturnFunc;
                }

                // Se não há token válido em cache, fazer nova autenticação
                if (util.fiscal.io.clsFunction.IsEmpty(pclsComexProfile.Profile))
                    pclsComexProfile.Profile = await _clsDataParam.funcGetAsync("Export-Siscomex-Profile");

                // Role used when neither the profile nor the parameter names one.
                if (util.fiscal.io.clsFunction.IsEmpty(pclsComexProfile.Profile))
                    pclsComexProfile.Profile = "IMPEXP";

                // ServicePointManager settings are process-wide, so these apply to every
                // HttpWebRequest in the process. Server certificates are accepted only when there
                // is no SSL policy error, TLS 1.2 is forced, and Expect: 100-continue is enabled.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((x, cert, chain, error) => error == SslPolicyErrors.None);
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // Authentication endpoint. The request has no body; the identity comes from the
                // client certificate and the Role-Type header added below.
                var varRequest = (HttpWebRequest)WebRequest.Create(_ComexServerUrl + "/portal/api/autenticar");

                varRequest.ContentType = "application/json;charset=UTF-8";
                varRequest.Headers.Add("Role-Type", pclsComexProfile.Profile);
                varRequest.UserAgent = _UserAgent;
                varRequest.Method = "POST";
                varRequest.ClientCertificates.Add(pclsComexProfile.CertFull.Certificate);

                // The proxy comes from clsProxyService and applies to this sign-in request.
                varRequest.Proxy = await clsProxyService.funcGetWebProxyAsync();

                // GetResponse runs synchronously and blocks the calling thread. A non-success
                // status throws WebException, which is handled below.
                using (var varResponse = (HttpWebResponse)varRequest.GetResponse())
                {
                    // The three response headers make up the whole session. A header the portal
                    // leaves out leaves its field null, sign-in still counts as successful, and
                    // the null is cached.
                    _SetToken = varResponse.Headers["Set-Token"];
                    _XCSRFToken = varResponse.Headers["X-CSRF-Token"];
                    _XCSRFExpiration = varResponse.Headers["X-CSRF-Expiration"];
                }
                // Only set once the response has been read without an exception.
                _IsConnected = true;

                // Salvar token no cache após autenticação bem-sucedida
                funcSaveTokenToCache(varCertSerialNumber);

            }
            catch (WebException ex)
            {
                // Passing the profile makes the message carry the authentication-failure prefix
                // and the certificate's Tipo.
                clsMessage varclsMsgApi = await funcGetApiRetStatusAsync(ex, pclsComexProfile);
                varclsReturnFunc.AddMessage(0, varclsMsgApi);
            }
            catch (Exception ex)
            {
                String varStrTipo = " : Falha de Autenticação : ";
                String varStrMsg = "Siscomex " + varStrTipo + ex.Message;
                clsMessage varclsMsg = new clsMessage("E", "999", varStrMsg);
                varclsReturnFunc.AddMessage(varclsMsg);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds a message for a failed request. It reads the error body as UTF-8, pulls out
        /// message, code and severity when the body is portal JSON, and otherwise falls back to the
        /// exception text. The result is graded as a warning when it mentions ALERT, AVISO or
        /// WARNING, and as an error otherwise.
        /// </summary>
        private async Task<clsMessage> funcGetApiRetStatusAsync(WebException pclsException, clsComexProfile pclsComexProfile = null)
        {
            string varMessage = string.Empty;

            // Failures that never reached the server, such as connection errors, have no response,
            // so only the exception text is used.
            if (pclsException.Response != null)
            {
                try
                {
                    WebResponse varErrResp = pclsException.Response;
                    using (Stream varResponseStream = varErrResp.GetResponseStream())
                    {
                        using (StreamReader varStreamReader = new StreamReader(varResponseStream, System.Text.Encoding.UTF8))
                        {
                            varMessage = await varStreamReader.ReadToEndAsync();
                        }
                    }
                }
                catch
                {
                    varMessage = string.Empty;
                }
            }

            if (!util.fiscal.io.clsFunction.IsEmpty(varMessage))
                varMessage = funcGetApiStatusMessage(varMessage);

            if (util.fiscal.io.clsFunction.IsEmpty(varMessage))
                varMessage = pclsException.Message ?? "";

            if (pclsComexProfile != null)
                varMessage = $"Siscomex : Falha de Autenticação : {varMessage} : {pclsComexProfile.CertFull.Tipo}";

            string varTypeMessage = "E";
            // Any of the three words anywhere in the text, including inside the portal's own
            // message, downgrades the entry to a warning.
            if (util.fiscal.io.clsFunction.Contains(varMessage, "ALERT", "AVISO", "WARNING", true))
                varTypeMessage = "W";

            return new clsMessage(varTypeMessage, "999", varMessage, pclsException);
        }

        /// <summary>
        /// For example, a body {"message":"M","code":"C","severity":"S"} gives "M : C : S". JSON
        /// without a message field returns the raw body, and text that fails to deserialize is
        /// returned unchanged by the catch.
        /// </summary>
        private string funcGetApiStatusMessage(string pMessage)
        {
            string varMessage = string.Empty;
            try
            {
                clsComexApiStatus varclsComexApiStatus = JsonConvert.DeserializeObject<clsComexApiStatus>(pMessage);
                if (varclsComexApiStatus == null)
                    varclsComexApiStatus = new clsComexApiStatus();

                if (!util.fiscal.io.clsFunction.IsEmpty(varclsComexApiStatus.message))
                {
                    varMessage = varclsComexApiStatus.message + " : " +
                        varclsComexApiStatus.code + " : " +
                        varclsComexApiStatus.severity;
                }
                else
                {
                    varMessage += pMessage;
                }
            }
            catch
            {
                varMessage = pMessage;
            }

            return varMessage;
        }

        #endregion

        #region Due

        /// <summary>
        /// Asks the external DUE API which DUEs cite the NF-e key and returns them as clsDueObject
        /// entries under "Object". Entries whose rel field is empty are skipped, and nothing is
        /// saved. A null branch or an empty key returns an empty result.
        /// </summary>
        public async Task<clsReturn> funcGetDataByDocKeyLinkAsync(data.fiscal.io.FilialView pclsFilial, string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilial == null)
                    return varclsReturnFunc;

                if (util.fiscal.io.clsFunction.IsEmpty(pDocKey))
                    return varclsReturnFunc;

                string varDestUrl = _ComexServerUrl + "/due/api/ext/due/?nota-fiscal=" + pDocKey;
                varclsReturnFunc = await funcGetDataAsync(varDestUrl);
                if (varclsReturnFunc.HasError || varclsReturnFunc.UserCancel)
                    return varclsReturnFunc;

                var varSrvContent = varclsReturnFunc.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varSrvContent))
                    return varclsReturnFunc;

                // The response must be a JSON array; any other shape throws and is reported as an
                // exception.
                var varListContent = JsonConvert.DeserializeObject<List<Siscomex.DueNFeLinkModel>>(varSrvContent);

                var varDueObject = new List<clsDueObject>();
                foreach (var varItem in varListContent)
                {
                    string varDueNum = util.fiscal.io.clsFunction.funcGetValue(varItem.rel, "");
                    if (util.fiscal.io.clsFunction.IsEmpty(varDueNum))
                        continue;

                    varDueObject.Add(new clsDueObject() { Filial = pclsFilial, DueNum = varDueNum });
                }
                varclsReturnFunc.AddValue("Object", varDueObject);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Gathers DUE numbers from stored items where the key appears as the export NF-e or as a
        /// remittance NF-e, removes repeats, and loads the matching headers from the database
        /// without any portal request.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcGetDueListByDocKeyAsync(string pDockey)
        {
            List<string> varDueKeyList = new List<string>();

            List<data.fiscal.io.DueItem> varDueItemList = await _clsDataDueItem.funcGetListByExpNFeAsync(pDockey);
            foreach (var varclsDueItem in varDueItemList)
            {
                varDueKeyList.Add(varclsDueItem.Num);
            }

            List<data.fiscal.io.DueItemRem> varDueItemRemList = await _clsDataDueItemRem.funcGetListByRemNFeAsync(pDockey);
            foreach (var varclsDueItemRem in varDueItemRemList)
            {
                varDueKeyList.Add(varclsDueItemRem.Num);
            }
            // A DUE citing the key both as export and as remittance NF-e would otherwise appear
            // twice.
            varDueKeyList = varDueKeyList.Distinct().ToList();

            return await _clsDataDueHeader.funcGetItemByDueNumListAsync(varDueKeyList, true);
        }

        /// <summary>
        /// Finds the DUEs tied to one NF-e key on the portal, refreshes each through
        /// funcSaveDueListFromSiteAsync, and queues a status query for each DUE whose averbation
        /// date is today or later. It returns early, without error, when the DUE control feature is
        /// locked.
        /// </summary>
        public async Task<clsReturn> funcGetDataByNFeDueListScanAsync(data.fiscal.io.FilialView pclsFilial, string pDockey, bool pByTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilial == null)
                    return varclsReturnFunc;

                // The stored document is passed down for two reasons: it lets DUEs without item
                // lists still get a header, and it makes funcSaveDueListFromSiteAsync return the
                // header list. When no document is stored the list is absent, and the method ends
                // right after saving.
                var varclsDoc = await _clsDataDoc.funcGetItemByKeyAsync(pclsFilial.CNPJ, pDockey);

                string varFeatType = await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consReportExpDueControl);
                // "LOCK" anywhere in the feature type turns the scan off without reporting an
                // error.
                if (util.fiscal.io.clsFunction.Contains(varFeatType, "LOCK"))
                    return varclsReturnFunc;

                string varDestUrl = _ComexServerUrl + "/due/api/due/listar-due-consulta?chaveNfe=" + pDockey;

                varclsReturnFunc = await funcGetDataAsync(varDestUrl);
                if (varclsReturnFunc.HasError || varclsReturnFunc.UserCancel)
                    return varclsReturnFunc;

                string varSrvContent = varclsReturnFunc.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varSrvContent))
                    return varclsReturnFunc;

                // Each DUE in the list goes through the full per-DUE refresh, with dossier
                // download off.
                varclsReturnFunc = await funcSaveDueListFromSiteAsync(pclsFilial, varSrvContent, pByTaskAction, false, varclsDoc);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                List<data.fiscal.io.DueHeader> varDueHeaderList = varclsReturnFunc.GetObject<List<data.fiscal.io.DueHeader>>("DueHeaderList");
                if (varDueHeaderList == null)
                    return varclsReturnFunc;

                // Today's date at midnight, for comparison with each header's averbation date.
                DateTime varDateCurrent = util.fiscal.io.clsFunction .funcGetDate(DateTime.Now.ToString("yyyy-MM-dd"));
                foreach (data.fiscal.io.DueHeader varDueHeader in varDueHeaderList)
                {
                    DateTime varDatePointer = util.fiscal.io.clsFunction.funcGetDate(varDueHeader.DataAverb);
                    // Headers averbed before today get no follow-up. Any other header queues a
                    // status query for the NF-e key.
                    if (varDatePointer < varDateCurrent)
                        continue;

                    varclsReturnFunc = await _clsScheduler.funcAddTaskStatusQueryWithouManAsync(pclsFilial, pDockey, string.Empty);
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;

        }

        /// <summary>
        /// Walks the declarant's DUE list in seven-day windows, from the branch's stored pointer up
        /// to today, refreshing every DUE found. The pointer moves forward as windows return
        /// content, so a later run resumes where this one stopped.
        /// </summary>
        public async Task<clsReturn> funcGetDataByDueRangeScanAsync(data.fiscal.io.FilialView pclsFilial, bool pByTaskAction)
        {

            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilial == null)
                    return varclsReturnFunc;

                string varFeatType = await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consReportExpDueControl);
                if (util.fiscal.io.clsFunction.Contains(varFeatType, "LOCK"))
                    return varclsReturnFunc;

                string varInitUrl = _ComexServerUrl + "/due/api/due/listar-due-consulta?";
                // The declarant filter is the branch CNPJ, so only DUEs the branch itself declared
                // are listed.
                varInitUrl = varInitUrl + "identDeclarante=" + pclsFilial.CNPJ;

                // On the first run the scan starts 90 days back.
                if (util.fiscal.io.clsFunction.IsEmpty(pclsFilial.ComexDuePointer))
                    pclsFilial.ComexDuePointer = DateTime.Now.AddDays(-90).ToString("yyyy-MM-dd");

                DateTime varDateEndOf = util.fiscal.io.clsFunction.funcGetDate(pclsFilial.ComexDuePointer);
                DateTime varDateCurrent = util.fiscal.io.clsFunction.funcGetDate(DateTime.Now.ToString("yyyy-MM-dd"));
                bool varExitLoop = false;

                // Trace for a pointer 20 days ago: the windows are days −20..−13, −13..−6 and
                // −6..0. Each window's end becomes the next window's start, so boundary days are
                // queried twice, and the loop stops once a window ends at today.
                while (varExitLoop == false)
                {
                    DateTime varDateStart = varDateEndOf;
                    // A pointer in the future is clamped to today, which gives a single window
                    // covering only today.
                    if (varDateStart > varDateCurrent)
                        varDateStart = varDateCurrent;

                    varDateEndOf = varDateStart.AddDays(7);
                    if (varDateEndOf > varDateCurrent)
                        varDateEndOf = varDateCurrent;

                    // The portal expects the dates as yyyyMMdd, while the pointer is stored as
                    // yyyy-MM-dd.
                    string varDueStrPointer = varDateStart.ToString("yyyyMMdd");
                    string varDueStrPointerEnd = varDateEndOf.ToString("yyyyMMdd");

                    string varDestUrl = varInitUrl + "&periodoInicial=" + varDueStrPointer + "&periodoFinal=" + varDueStrPointerEnd;

                    //Event Work On process
                    ComexStatusProcessEventArgs varclsProcessEvt = new ComexStatusProcessEventArgs();
                    varclsProcessEvt.ComexTaskAction = _clsTaskAction;
                    varclsProcessEvt.Message = "Buscando DUEs entre " + varDateStart.ToString("yyyy-MM-dd") + " e " + varDateEndOf.ToString("yyyy-MM-dd");
                    // Listeners get one progress message per window, before its request.
                    OnEventStatusProcess(varclsProcessEvt);

                    varclsReturnFunc = await funcGetDataAsync(varDestUrl);
                    // An error stops the scan and leaves the pointer at the end of the last window
                    // that returned content, so the failed window is queried again on the next
                    // run.
                    if (varclsReturnFunc.HasError)
                        return varclsReturnFunc;

                    var varSrvContent = varclsReturnFunc.GetValue("Content");
                    if (!util.fiscal.io.clsFunction.IsEmpty(varSrvContent))
                    {
                        varclsReturnFunc = await funcSaveDueListFromSiteAsync(pclsFilial, varSrvContent, pByTaskAction, false);
                        if (varclsReturnFunc.HasError)
                            return varclsReturnFunc;

                        // The pointer is saved after each window with content, which limits rework
                        // if a later window fails.
                        pclsFilial.ComexDuePointer = varDateEndOf.ToString("yyyy-MM-dd");
                        await _clsDataFilial.funcUpdateAsync(pclsFilial, false);
                    }

                    // A window ending today ends the loop even when it returned nothing.
                    if (varDateEndOf >= varDateCurrent)
                        break;
                }

                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                if (varDateEndOf > varDateCurrent)
                    varDateEndOf = varDateCurrent;

                // After a full pass the pointer is today, whether or not the last windows had
                // content.
                pclsFilial.ComexDuePointer = varDateEndOf.ToString("yyyy-MM-dd");
                await _clsDataFilial.funcUpdateAsync(pclsFilial, false);
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;

        }

        /// <summary>
        /// True when the header was never synced, or its last sync is older than the cutoff from
        /// funcGetDueDatePointer. With the one-day default, for example, a header synced 30 hours
        /// ago is refreshed and one synced 2 hours ago is skipped.
        /// </summary>
        private bool funcIsToSyncDueHeader(data.fiscal.io.FilialView pclsFilial, string pDtLastSync)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pDtLastSync))
                return true;

            DateTime varDuePtrDate = funcGetDueDatePointer(pclsFilial);

            DateTime varDateLastSync = util.fiscal.io.clsFunction.funcGetDateTime(pDtLastSync);
            if (varDateLastSync < varDuePtrDate)
                return true;

            return false;
        }

        /// <summary>
        /// The cutoff is now minus the branch's scan frequency in minutes, and a converted value of
        /// 60 or less is replaced by 1440. So a frequency of 30 gives now minus one day, and 180
        /// gives now minus three hours.
        /// </summary>
        private DateTime funcGetDueDatePointer(data.fiscal.io.FilialView pclsFilial)
        {
            string varScanFrequency = clsSrvGeral.funcGetMinutes(pclsFilial.ComexScanFrequency);
            if (util.fiscal.io.clsFunction.funcConvStrToLong(varScanFrequency) <= 60)
                varScanFrequency = 1440.ToString();

            long varIntervalInMinutes = 0 - util.fiscal.io.clsFunction.funcConvStrToLong(varScanFrequency);
            return DateTime.Now.AddMinutes(varIntervalInMinutes);
        }

        /// <summary>
        /// Refreshes the stored DUEs that funcGetPendListAsync reports for the branch and cutoff,
        /// one at a time, with the task-action freshness check on and no dossier. Only failed
        /// items' messages are gathered, and ActionDone is set even when some items fail.
        /// </summary>
        public async Task<clsReturn> funcGetDataSyncDueContentAsync(data.fiscal.io.FilialView pclsFilial)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilial == null)
                    return varclsReturnFunc;

                DateTime varDateToUpdDueContent = funcGetDueDatePointer(pclsFilial);

                List<data.fiscal.io.DueHeader> varclsList = await _clsDataDueHeader.funcGetPendListAsync(pclsFilial.CNPJ, varDateToUpdDueContent);
                if (varclsList.Count <= 0)
                    return varclsReturnFunc;

                foreach (data.fiscal.io.DueHeader varclsItem in varclsList)
                {
                    // Errors from one DUE do not stop the rest.
                    clsReturn varclsRetItem = await funcGetDataByDueKeyLinkAsync(pclsFilial, varclsItem.Num, true, false);
                    if (varclsRetItem.HasError)
                        varclsReturnFunc.AddRange(varclsRetItem);
                }
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Convenience overload that wraps a bare DUE number in a cover with no other fields, so
        /// the site builder has nothing to fall back on from the cover.
        /// </summary>
        public async Task<clsReturn> funcGetDataByDueKeyLinkAsync(data.fiscal.io.FilialView pclsFilial, string pDueNum, bool pByTaskAction, bool pGetDossie)
        {
            Siscomex.DueSiteHeaderDueCover varclsDueCover = new Siscomex.DueSiteHeaderDueCover
            {
                numero = pDueNum
            };
            return await funcGetDataByDueKeyLinkAsync(pclsFilial, varclsDueCover, pByTaskAction, pGetDossie);

        }

        /// <summary>
        /// Main per-DUE refresh, in this order: optional freshness check; site summary, which
        /// creates and saves headers and stores the site JSON; external API record; LPCO and CCT
        /// enrichment; optional dossier; save of the combined JSON; LPCO status roll-up with a
        /// final header save; API link row; then NF-e XML scheduling. Guard returns give back an
        /// empty or partial clsReturn instead of an error.
        /// </summary>
        public async Task<clsReturn> funcGetDataByDueKeyLinkAsync(data.fiscal.io.FilialView pclsFilial, Siscomex.DueSiteHeaderDueCover pclsDueModel, bool pByTaskAction, bool pGetDossie, data.fiscal.io.Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilial == null)
                    return varclsReturnFunc;

                if (pclsDueModel == null)
                    return varclsReturnFunc;

                if (util.fiscal.io.clsFunction.IsEmpty(pclsDueModel.numero))
                    return varclsReturnFunc;

                DateTime varDuePtrDate = funcGetDueDatePointer(pclsFilial);

                data.fiscal.io.DueHeader varclsDueHeader;

                // Only task-driven refreshes skip recently synced DUEs; other calls always go to
                // the portal.
                if (pByTaskAction)
                {
                    varclsDueHeader = await _clsDataDueHeader.funcGetItemByKeyAsync(pclsFilial.CNPJ, pclsDueModel.numero);
                    if (funcIsToSyncDueHeader(pclsFilial, varclsDueHeader?.DtLastSync) == false)
                        return varclsReturnFunc;
                }

                // The site call has to come first. It supplies the header whose missing access key
                // ends the refresh, and its JSON is reused below.
                varclsReturnFunc = await funcGetDataByDueFromSiteAsync(pclsDueModel, pclsDoc);
                string varclsDueSiteContent = varclsReturnFunc.GetValue("DueSiteContent");
                if (util.fiscal.io.clsFunction.IsEmpty(varclsDueSiteContent))
                    return varclsReturnFunc;

                List<data.fiscal.io.DueHeader> varclsDueHeaderList = varclsReturnFunc.GetObject<List<data.fiscal.io.DueHeader>>("DueHeaderList");
                if (varclsDueHeaderList == null)
                    return varclsReturnFunc;

                if (varclsDueHeaderList.Count <= 0)
                    return varclsReturnFunc;

                varclsDueHeader = varclsDueHeaderList.FirstOrDefault();
                if (varclsDueHeader == null)
                    return varclsReturnFunc;

                // A header without an access key ends the refresh here, before any API call.
                if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.Chave))
                    return varclsReturnFunc;

                var varJObject = new JObject();
                // The API record is fetched by DUE number, the same number the site call used.
                string varDestUrl = _ComexServerUrl + "/due/api/ext/due/numero-da-due/" + pclsDueModel.numero;
                varclsReturnFunc = await funcGetDataAsync(varDestUrl);
                // An HTTP 401 in funcGetDataAsync clears _IsConnected. In that case one new
                // sign-in with the branch's certificate is tried and the request is repeated once.
                // Errors while the session is still marked connected are returned as they are.
                if (varclsReturnFunc.HasError && !_IsConnected)
                {
                    if (!(await funcConnectAsync(pclsFilial)).HasError && _IsConnected)
                        varclsReturnFunc = await funcGetDataAsync(varDestUrl);
                }

                if (varclsReturnFunc.HasError || varclsReturnFunc.UserCancel)
                    return varclsReturnFunc;

                string varSrvContent = varclsReturnFunc.GetValue("Content");
                if (!util.fiscal.io.clsFunction.IsEmpty(varSrvContent))
                {
                    // When the API answers, its saved headers replace the site-built ones as the
                    // list carried forward. The site values were saved first, and
                    // funcCreateDueDataFromApiAsync saved the API values over them.
                    var varJObjDueApi = JObject.Parse(varSrvContent);
                    varJObject["dadosDueApi"] = varJObjDueApi;
                    varclsDueHeaderList = await funcCreateDueDataFromApiAsync(varJObjDueApi);
                }

                if (!util.fiscal.io.clsFunction.IsEmpty(varclsDueSiteContent))
                {
                    // The parsed site object has no parent when it is attached, so the CCT and
                    // LPCO data that funcSaveDueDataFromSiteAsync writes into it also appears in
                    // varJObject. Errors from those lookups are added to varclsReturnFunc.
                    var varJObjDueSite = JObject.Parse(varclsDueSiteContent);
                    varJObject["dadosDueSite"] = varJObjDueSite;
                    varclsDueHeaderList = await funcSaveDueDataFromSiteAsync(varclsDueHeaderList, varJObjDueSite, pGetDossie, varclsReturnFunc);
                }

                if (varclsDueHeaderList == null)
                    return varclsReturnFunc;
                if (varclsDueHeaderList.Count <= 0)
                    return varclsReturnFunc;

                // Dossier errors are merged but the refresh goes on.
                // funcSaveDossieDataFromSiteAsync does nothing when no file stream came back.
                if (pGetDossie && !util.fiscal.io.clsFunction.IsEmpty(varclsDueSiteContent))
                {
                    clsReturn varclsRetDossie = await funcGetDossieDataByJsonUrlAsync(varclsDueSiteContent);
                    if (varclsRetDossie.HasError)
                        varclsReturnFunc.AddRange(varclsRetDossie);

                    varclsDueHeaderList = await funcSaveDossieDataFromSiteAsync(varclsDueHeaderList, varclsRetDossie);
                }

                varSrvContent = varJObject.ToString();
                // varclsDueHeader still holds the first site-built header here. Its GuidJsonBin is
                // "DueJson-" plus the DUE number, the same key the site step used, so the combined
                // API and site JSON replaces the site-only copy.
                await _clsDataDueHeader.funcSetJsonAsync(varclsDueHeader.GuidJsonBin, varSrvContent);

                // From here on, the first header of the final list supplies the number for LPCO
                // lookups and links.
                varclsDueHeader = varclsDueHeaderList.FirstOrDefault();
                List<data.fiscal.io.LpcoDueLink> varclsLpcoDueLinkList = await _clsDataLpcoDueLink.funcGetListByDueNumAsync(varclsDueHeader.Num);
                List<data.fiscal.io.LpcoHeader> varclsLpcoHeaderList = await _clsDataLpcoHeader.funcGetListByDueLinkAsync(varclsLpcoDueLinkList);
                // The LPCO status is recomputed from the stored LPCO headers linked to this DUE,
                // which the enrichment step above has just refreshed.
                string varLpcoStatusCode = funcGetLpcoStatus(varclsLpcoHeaderList);

                // Only the first save may send an e-mail, so a DUE split across several exporters
                // alerts once.
                bool varTryEmailAlert = true;
                foreach(data.fiscal.io.DueHeader varItem in varclsDueHeaderList)
                {
                    varItem.LpcoStat = varLpcoStatusCode;
                    await funcSaveAsync(varItem, varTryEmailAlert);
                    if (varTryEmailAlert)
                        varTryEmailAlert = false;
                }

                // Callers such as funcSaveDueListFromSiteAsync collect this list.
                varclsReturnFunc.AddValue("DueHeaderList", varclsDueHeaderList);

                var varclsDueLink = new data.fiscal.io.DueLink
                {
                    Num = varclsDueHeader.Num,
                    DocType = "DUE-HEADER-API",
                    DocKey = varclsDueHeader.Num,
                    DocLink = varclsDueHeader.GuidJsonBin
                };
                // Links the DUE to its stored JSON under type DUE-HEADER-API.
                await _clsDataDueLink.funcInsertAsync(varclsDueLink);

                //Get Xml and Save
                clsReturn varclsRetGetXml = await funcScheduleGetNFeXmlAsync(pclsFilial, pclsDueModel.numero);
                // XML scheduling errors are merged without undoing anything saved above.
                if (varclsRetGetXml.HasError)
                    varclsReturnFunc.AddRange(varclsRetGetXml);

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Rolls up the distinct StDesc values of the linked LPCOs into one pipe-separated text;
        /// for example, statuses A, B, A give "A|B", and no linked LPCO gives "SEM_LPCO". The
        /// caller stores the result in LpcoStat, and a change in it triggers an alert in
        /// funcSaveAsync.
        /// </summary>
        private string funcGetLpcoStatus(List<data.fiscal.io.LpcoHeader> pLpcoHeaderList)
        {
            List<string> varLpcoStatus = new List<string>();
            string varLpcoStatusCode = string.Empty;

            if(pLpcoHeaderList.Count <= 0)
            {
                varLpcoStatusCode = "SEM_LPCO";
                return varLpcoStatusCode;
            }

            foreach(data.fiscal.io.LpcoHeader varLpcoHeader in pLpcoHeaderList)
            {
                varLpcoStatus.Add(varLpcoHeader.StDesc);
            }
            // Repeats are removed before joining, so several LPCOs with the same status contribute
            // it once, in first-seen order.
            varLpcoStatus = varLpcoStatus.Distinct().ToList();

            foreach (string varLpcoStatusDesc in varLpcoStatus)
            {
                varLpcoStatusCode = varLpcoStatusCode + varLpcoStatusDesc + "|";
            }
            // Removes the trailing "|" the loop leaves behind.
            varLpcoStatusCode = util.fiscal.io.clsFunction.funcClearEnd(varLpcoStatusCode, "|");

            return varLpcoStatusCode;
        }

        /// <summary>
        /// Fetches the DUE with summarised items from the site endpoint, builds and saves headers
        /// and items from it, stores the raw JSON under the first header's GuidJsonBin, and records
        /// a DUE-HEADER-SITE link. The JSON comes back as "DueSiteContent" and the headers as
        /// "DueHeaderList". When no header can be built neither value is set, and the caller stops.
        /// </summary>
        private async Task<clsReturn> funcGetDataByDueFromSiteAsync(Siscomex.DueSiteHeaderDueCover pclsDueModel, data.fiscal.io.Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsDueModel == null)
                    return varclsReturnFunc;

                if (util.fiscal.io.clsFunction.IsEmpty(pclsDueModel.numero))
                    return varclsReturnFunc;

                string varDestUrl = _ComexServerUrl + "/due/api/due/obterDueComItensResumidos?due=" + pclsDueModel.numero;

                varclsReturnFunc = await funcGetDataAsync(varDestUrl);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                string varclsContent = varclsReturnFunc.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varclsContent))
                    return varclsReturnFunc;

                Siscomex.DueSiteDetailModel varclsObject;

                varclsObject = JsonConvert.DeserializeObject<Siscomex.DueSiteDetailModel>(varclsContent);
                if (varclsObject == null)
                    return varclsReturnFunc;

                List<data.fiscal.io.DueHeader> varclsDueHeaderList = await funcCreateDueDataFromSiteAsync(pclsDueModel, varclsObject, pclsDoc);
                if (varclsDueHeaderList == null)
                    return varclsReturnFunc;

                if (varclsDueHeaderList.Count == 0)
                    return varclsReturnFunc;

                data.fiscal.io.DueHeader varclsDueHeader = varclsDueHeaderList.FirstOrDefault();

                // Stored before any enrichment; funcGetDataByDueKeyLinkAsync later overwrites the
                // same key with the combined document.
                await _clsDataDueHeader.funcSetJsonAsync(varclsDueHeader.GuidJsonBin, varclsContent);

                data.fiscal.io.DueLink varclsDueLink = new data.fiscal.io.DueLink
                {
                    Num = varclsDueHeader.Num,
                    DocType = "DUE-HEADER-SITE",
                    DocKey = varclsDueHeader.Num,
                    DocLink = varclsDueHeader.GuidJsonBin
                };
                await _clsDataDueLink.funcInsertAsync(varclsDueLink);

                varclsReturnFunc.AddValue("DueSiteContent", varclsContent);
                varclsReturnFunc.AddValue("DueHeaderList", varclsDueHeaderList);

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Fetches an LPCO's dossier descriptor from the site and, when it has content, hands it to
        /// funcGetDossieDataByJsonUrlAsync to download the file. A descriptor without a dossier URL
        /// gives an empty result.
        /// </summary>
        private async Task<clsReturn> funcGetDossieDataByLpcoNumAsync(string pLpcoNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (util.fiscal.io.clsFunction.IsEmpty(pLpcoNum))
                    return varclsReturnFunc;

                string varDestDossieUrl = _ComexServerUrl + "/talpco/api/lpco/" + pLpcoNum + "/dossie";
                varclsReturnFunc = await funcGetDataAsync(varDestDossieUrl);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                string varLpcoDossieJson = varclsReturnFunc.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varLpcoDossieJson))
                    return varclsReturnFunc;

                varclsReturnFunc = await funcGetDossieDataByJsonUrlAsync(varLpcoDossieJson);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Maps the external API's DUE JSON onto a header template, then clones the template once
        /// per item, with that item's exporter as Filial, and saves the item with its remittance
        /// and complementary NF-e rows along the way. It returns the saved headers, one per
        /// distinct (Filial, Num), or null for null input.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcCreateDueDataFromApiAsync(JObject pJObject)
        {
            if (pJObject == null)
                return null;

            Siscomex.DueApiModel varclsDueModel = pJObject.ToObject<Siscomex.DueApiModel>();
            data.fiscal.io.DueHeader varclsDueHeader = new data.fiscal.io.DueHeader();

            // Sync time with offset; funcIsToSyncDueHeader compares it with the cutoff.
            varclsDueHeader.DtLastSync = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            varclsDueHeader.Num = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.numero, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.Num))
                varclsDueHeader.Num = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.numero, "");
            varclsDueHeader.RucNum = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.ruc, "");
            varclsDueHeader.Canal = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.canal, "");
            varclsDueHeader.Chave = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.chaveDeAcesso, "");
            varclsDueHeader.Forma = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.formaDeExportacao, "");
            varclsDueHeader.Valor = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.valorTotalMercadoria, "");
            // funcGetValor switches '.' to ',' so stored amounts use the Brazilian separator.
            varclsDueHeader.Valor = funcGetValor(varclsDueHeader.Valor);
            varclsDueHeader.Bloqueio = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.bloqueio, "");

            varclsDueHeader.Status = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.situacao, "");
            // The API gives no numeric status, so only the text goes to the mapping. When a
            // mapping is found, both the code and the text come from it.
            Siscomex.DueStatModel varclsDueStatModel = await _clsDueStatusService.funcGetStatAsync("", varclsDueHeader.Status);
            if (varclsDueStatModel != null)
            {
                varclsDueHeader.CdStat = varclsDueStatModel.StCode;
                varclsDueHeader.Status = varclsDueStatModel.StDescTecn;
            }

            // "2" is stored as TipoDoc for every header built here, as in the site builder.
            varclsDueHeader.TipoDoc = "2";
            varclsDueHeader.StatusAdm = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.situacaoDoTratamentoAdministrativo, "");

            if (varclsDueModel.situacoesDaCarga == null)
                varclsDueModel.situacoesDaCarga = new List<Siscomex.DueApiSituacoesDaCarga>();
            // StatusCarga ends up as the description of the last cargo situation listed; an empty
            // list leaves it unset.
            foreach (Siscomex.DueApiSituacoesDaCarga varItem in varclsDueModel.situacoesDaCarga)
            {
                varclsDueHeader.StatusCarga = util.fiscal.io.clsFunction.funcGetValue(varItem.descricao, "");
            }
            // Event dates come out as yyyy.MM.dd, and a missing event gives "".
            varclsDueHeader.DataDue = funcGetApiEvtDateByEvtName(varclsDueModel, "Registro");
            varclsDueHeader.DataAverb = funcGetApiEvtDateByEvtName(varclsDueModel, "Averbação");

            // Same key pattern as the site builder, so both sources write to the same stored JSON
            // slot for a DUE.
            varclsDueHeader.GuidJsonBin = "DueJson-" + varclsDueHeader.Num;

            varclsDueHeader.PaisDest = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.paisImportador?.codigo, "");
            varclsDueHeader.PaisDestName = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.paisImportador?.nome, "");

            varclsDueHeader.DocNotes = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.informacoesComplementares, "");

            varclsDueHeader.DeclaraId = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.declarante?.numeroDoDocumento, "");
            varclsDueHeader.DeclaraName = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.declarante?.nome, "");

            varclsDueHeader.LocDespCode = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.unidadeLocalDeDespacho?.codigo, "");
            varclsDueHeader.LocDespDesc = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.unidadeLocalDeDespacho?.descricao, "");

            varclsDueHeader.LocEmbarCode = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.unidadeLocalDeEmbarque?.codigo, "");
            varclsDueHeader.LocEmbarDesc = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.unidadeLocalDeEmbarque?.descricao, "");

            varclsDueHeader.RecAduanDespCode = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeDespacho?.codigo, "");
            varclsDueHeader.RecAduanDespDesc = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeDespacho?.descricao, "");
            varclsDueHeader.RecAduanDespZona = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeDespacho?.zona, "");
            varclsDueHeader.RecAduanDespDepId = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeDespacho?.depositario?.cnpj, "");
            varclsDueHeader.RecAduanDespDepName = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeDespacho?.depositario?.nome, "");

            varclsDueHeader.RecAduanEmbarCode = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeEmbarque?.codigo, "");
            varclsDueHeader.RecAduanEmbarDesc = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeEmbarque?.descricao, "");
            varclsDueHeader.RecAduanEmbarZona = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeEmbarque?.zona, "");
            varclsDueHeader.RecAduanEmbarDepId = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeEmbarque?.depositario?.cnpj, "");
            varclsDueHeader.RecAduanEmbarDepName = util.fiscal.io.clsFunction.funcGetValue(varclsDueModel.recintoAduaneiroDeEmbarque?.depositario?.nome, "");

            List<data.fiscal.io.DueHeader> varDueListToSave = new List<data.fiscal.io.DueHeader>();

            if (varclsDueModel.itens == null)
                varclsDueModel.itens = new List<Siscomex.DueApiItem>();

            foreach (Siscomex.DueApiItem varDueItemModel in varclsDueModel.itens)
            {
                // Each item gets its own clone, so items from different exporters become headers
                // under different Filial values.
                data.fiscal.io.DueHeader varclsDueHeaderItem = varclsDueHeader.GetClone();

                varclsDueHeaderItem.Filial = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.exportador?.numeroDoDocumento, "");

                string varUf = varDueItemModel.itemDaNotaFiscalDeExportacao?.notaFiscal?.ufDoEmissor;
                // Registers the exporter as a branch, from its ID, name and issuer UF, so later
                // lookups by Filial find it.
                await clsSrvGeral.funcCreateFilialBasedOnPartner(new data.fiscal.io.Partner
                {
                    ID = varDueItemModel.exportador?.numeroDoDocumento,
                    Name = varDueItemModel.exportador?.nome,
                    CodUf = varUf
                });

                varclsDueHeaderItem.ExportaId = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.exportador?.numeroDoDocumento, "");
                varclsDueHeaderItem.ExportaName = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.exportador?.nome, "");
                // Nature of operation comes from the item's export NF-e CFOP: "0", "1" or "".
                varclsDueHeaderItem.NatOper = await funcGetNatOperAsync(varDueItemModel);
                varclsDueHeaderItem.TipoFrete = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.codigoCondicaoVenda?.codigo, "");
                varclsDueHeaderItem.ImportaName = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.nomeImportador, "");

                // The clone is queued for saving even when the item row below is not written
                // because the item has no export NF-e.
                varDueListToSave.Add(varclsDueHeaderItem);

                data.fiscal.io.DueItem varclsDueItem = await funcSaveApiDueItemAsync(varclsDueHeaderItem, varDueItemModel);
                // Remittance and complementary rows are saved only under an item that was written.
                if (varclsDueItem != null)
                {
                    if (varDueItemModel.itensDaNotaDeRemessa == null)
                        varDueItemModel.itensDaNotaDeRemessa = new List<Siscomex.DueApiItemDaNotaDeRemessa>();
                    foreach (Siscomex.DueApiItemDaNotaDeRemessa varItemRem in varDueItemModel.itensDaNotaDeRemessa)
                    {
                        await funcSaveApiDueItemRemAsync(varclsDueHeaderItem, varclsDueItem, varItemRem);
                    }

                    if (varDueItemModel.itensDeNotaComplementar == null)
                        varDueItemModel.itensDeNotaComplementar = new List<Siscomex.DueApiItemDaNotaComplementar>();
                    foreach (Siscomex.DueApiItemDaNotaComplementar varItemComp in varDueItemModel.itensDeNotaComplementar)
                    {
                        await funcSaveApiDueItemCompAsync(varclsDueHeaderItem, varclsDueItem, varItemComp);
                    }
                }
            }

            // Items from the same exporter produce identical (Filial, Num) pairs; only the first
            // is saved, and only the first save of all may send an e-mail.
            List<data.fiscal.io.DueHeader> varDueListSaved = new List<data.fiscal.io.DueHeader>();
            bool varTryEmailAlert = true;
            foreach (data.fiscal.io.DueHeader varclsItem in varDueListToSave)
            {
                if (!varDueListSaved.Any(r => util.fiscal.io.clsFunction.IsEqual(r.Filial, varclsItem.Filial) && util.fiscal.io.clsFunction.IsEqual(r.Num, varclsItem.Num)))
                {
                    data.fiscal.io.DueHeader varclsDueHeaderSaved  = await funcSaveAsync(varclsItem, varTryEmailAlert);
                    if (varTryEmailAlert)
                        varTryEmailAlert = false;

                    varDueListSaved.Add(varclsDueHeaderSaved);
                }
            }

            return varDueListSaved;
        }

        /// <summary>
        /// Site counterpart of the API builder: each field comes from the detail model first, and
        /// from the list cover when that is empty. With an item list it saves one header per item
        /// that has an export NF-e; without one, it can build a single header from a stored fiscal
        /// document. It returns the saved headers, an empty list when neither path applies, or null
        /// when the cover or detail is missing.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcCreateDueDataFromSiteAsync(Siscomex.DueSiteHeaderDueCover pclsDueCover, Siscomex.DueSiteDetailModel pclsDueDetail, data.fiscal.io.Document pclsDoc = null)
        {
            if (pclsDueCover == null)
                return null;
            if (pclsDueDetail == null)
                return null;

            data.fiscal.io.DueHeader varclsDueHeader = new data.fiscal.io.DueHeader();

            varclsDueHeader.DtLastSync = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            // The detail's number wins; the cover's number covers detail records that lack one.
            varclsDueHeader.Num = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.numero, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.Num))
                varclsDueHeader.Num = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.numero, "");
            varclsDueHeader.RucNum = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.ruc?.numero, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RucNum))
                varclsDueHeader.RucNum = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.ruc?.numero, "");
            varclsDueHeader.Canal = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.canal, "");

            varclsDueHeader.Chave = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.chaveAcesso, "");
            varclsDueHeader.Forma = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.formaExportacao, "");
            varclsDueHeader.Bloqueio = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.temBloqueio, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.Bloqueio))
                varclsDueHeader.Bloqueio = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.temBloqueio, "");

            varclsDueHeader.Status = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.situacaoDue, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.Status))
                varclsDueHeader.Status = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.situacaoDue, "");
            // The site supplies a status code, so both the code and the text go to the mapping
            // service.
            varclsDueHeader.CdStat = pclsDueDetail.situacaoBD;
            Siscomex.DueStatModel varclsDueStatModel = await _clsDueStatusService.funcGetStatAsync(varclsDueHeader.CdStat, varclsDueHeader.Status);
            if (varclsDueStatModel != null)
            {
                varclsDueHeader.CdStat = varclsDueStatModel.StCode;
                varclsDueHeader.Status = varclsDueStatModel.StDescTecn;
            }

            varclsDueHeader.StatusAdm = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.descricaoResultadoProcessarTA, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.StatusAdm))
                varclsDueHeader.StatusAdm = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.controleAdministrativo, "");

            if (pclsDueDetail.listaSituacoesCarga == null)
                pclsDueDetail.listaSituacoesCarga = new List<Siscomex.DueSiteDetailListaSituacoesCarga>();
            foreach (Siscomex.DueSiteDetailListaSituacoesCarga varItem in pclsDueDetail.listaSituacoesCarga)
            {
                varclsDueHeader.StatusCarga = util.fiscal.io.clsFunction.funcGetValue(varItem.descricao, "");
            }

            varclsDueHeader.TipoDoc = "2";
            varclsDueHeader.DataDue = funcGetSiteEvtDateByEvtName(pclsDueDetail, "Registro");
            // Without a Registro event the cover's creation date is used, formatted as yyyy.MM.dd
            // like the event dates.
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.DataDue))
                varclsDueHeader.DataDue = util.fiscal.io.clsFunction.funcGetDateTime(pclsDueCover.dataCriacao).ToString("yyyy.MM.dd");
            varclsDueHeader.DataAverb = funcGetSiteEvtDateByEvtName(pclsDueDetail, "Averbação");
            varclsDueHeader.DossieNum = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.numeroDossie, "");

            // Same key as the API builder, so both sources share one JSON slot.
            varclsDueHeader.GuidJsonBin = "DueJson-" + varclsDueHeader.Num;
            varclsDueHeader.PaisDest = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.paisImportador?.codigo, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.PaisDest))
                varclsDueHeader.PaisDest = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.paisImportador?.codigo, "");
            varclsDueHeader.PaisDestName = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.paisImportador?.nome, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.PaisDestName))
                varclsDueHeader.PaisDestName = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.paisImportador?.nome, "");

            varclsDueHeader.DocNotes = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.informacoesComplementares, "");

            varclsDueHeader.DeclaraId = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.niDeclarante?.numero, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.DeclaraId))
                varclsDueHeader.DeclaraId = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.niDeclarante?.numero, "");
            varclsDueHeader.DeclaraName = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.niDeclarante?.nome, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.DeclaraName))
                varclsDueHeader.DeclaraName = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.niDeclarante?.nome, "");

            varclsDueHeader.LocDespCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.unidadeLocalDespacho?.codigo, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.LocDespCode))
                varclsDueHeader.LocDespCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.unidadeLocalDespacho?.codigo, "");
            varclsDueHeader.LocDespDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.unidadeLocalDespacho?.descricao, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.LocDespDesc))
                varclsDueHeader.LocDespDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.unidadeLocalDespacho?.descricao, "");

            varclsDueHeader.LocEmbarCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.unidadeLocalEmbarque?.codigo, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.LocEmbarCode))
                varclsDueHeader.LocEmbarCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.unidadeLocalEmbarque?.codigo, "");
            varclsDueHeader.LocEmbarDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.unidadeLocalEmbarque?.descricao, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.LocEmbarDesc))
                varclsDueHeader.LocEmbarDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.unidadeLocalEmbarque?.descricao, "");

            varclsDueHeader.RecAduanDespCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroDespacho?.codigo, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanDespCode))
                varclsDueHeader.RecAduanDespCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroDespacho?.codigo, "");
            varclsDueHeader.RecAduanDespDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroDespacho?.descricao, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanDespDesc))
                varclsDueHeader.RecAduanDespDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroDespacho?.descricao, "");
            varclsDueHeader.RecAduanDespZona = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroDespacho?.zona, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanDespZona))
                varclsDueHeader.RecAduanDespZona = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroDespacho?.zona, "");
            varclsDueHeader.RecAduanDespDepId = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroDespacho?.depositario?.cnpj, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanDespDepId))
                varclsDueHeader.RecAduanDespDepId = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroDespacho?.depositario?.cnpj, "");
            varclsDueHeader.RecAduanDespDepName = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroDespacho?.depositario?.nome, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanDespDepName))
                varclsDueHeader.RecAduanDespDepName = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroDespacho?.depositario?.nome, "");

            varclsDueHeader.RecAduanEmbarCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroEmbarque?.codigo, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanEmbarCode))
                varclsDueHeader.RecAduanEmbarCode = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroEmbarque?.codigo, "");
            varclsDueHeader.RecAduanEmbarDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroEmbarque?.descricao, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanEmbarDesc))
                varclsDueHeader.RecAduanEmbarDesc = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroEmbarque?.descricao, "");
            varclsDueHeader.RecAduanEmbarZona = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroEmbarque?.zona, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanEmbarZona))
                varclsDueHeader.RecAduanEmbarZona = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroEmbarque?.zona, "");
            varclsDueHeader.RecAduanEmbarDepId = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroEmbarque?.depositario?.cnpj, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanEmbarDepId))
                varclsDueHeader.RecAduanEmbarDepId = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroEmbarque?.depositario?.cnpj, "");
            varclsDueHeader.RecAduanEmbarDepName = util.fiscal.io.clsFunction.funcGetValue(pclsDueDetail.recintoAduaneiroEmbarque?.depositario?.nome, "");
            if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeader.RecAduanEmbarDepName))
                varclsDueHeader.RecAduanEmbarDepName = util.fiscal.io.clsFunction.funcGetValue(pclsDueCover.recintoAduaneiroEmbarque?.depositario?.nome, "");

            List<data.fiscal.io.DueHeader> varDueListToSave = new List<data.fiscal.io.DueHeader>();

            if (pclsDueDetail.listaInfoItemDue != null)
            {
                decimal varValorTotal = 0;
                foreach (Siscomex.DueSiteDetailListaInfoItemDue varDueItemModel in pclsDueDetail.listaInfoItemDue)
                {
                    data.fiscal.io.DueHeader varclsDueHeaderItem = varclsDueHeader.GetClone();

                    // Filial here is the exporter's document number, as in the API builder.
                    varclsDueHeaderItem.Filial = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.niExportador?.numero, "");

                    string varUf = varDueItemModel.itemNotaFiscalExportacao?.notaFiscal?.ufEmissor;
                    await clsSrvGeral.funcCreateFilialBasedOnPartner(new data.fiscal.io.Partner
                    {
                        ID = varDueItemModel.niExportador?.numero,
                        Name = varDueItemModel.niExportador?.nome,
                        CodUf = varUf
                    });

                    varclsDueHeaderItem.ExportaId = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.niExportador?.numero, "");
                    varclsDueHeaderItem.ExportaName = util.fiscal.io.clsFunction.funcGetValue(varDueItemModel.niExportador?.nome, "");
                    varclsDueHeaderItem.NatOper = await funcGetNatOperAsync(varDueItemModel);

                    // Each item header carries that item's own total as Valor, converted by
                    // funcGetValor.
                    string varvalorTotal = funcGetValor(varDueItemModel.valorTotal);
                    varValorTotal = varValorTotal + util.fiscal.io.clsFunction.funcConvStrToDec(varvalorTotal);
                    varclsDueHeaderItem.Valor = varvalorTotal;

                    // Headers are queued only for items with export NF-e data, because
                    // funcSaveSiteDueItemAsync returns null otherwise.
                    if (await funcSaveSiteDueItemAsync(varclsDueHeaderItem, varDueItemModel) != null)
                    {
                        varDueListToSave.Add(varclsDueHeaderItem);
                    }
                }
            }
            else if (pclsDoc != null)
            {
                // With no item list, a single header is built from the stored document, using its
                // branch, value and CFOPs.
                data.fiscal.io.DueHeader varclsDueHeaderItem = varclsDueHeader.GetClone();

                varclsDueHeaderItem.Filial = pclsDoc.Filial;
                await clsSrvGeral.funcCreateFilialBasedOnPartner(new data.fiscal.io.Partner
                {
                    ID = pclsDoc.EmitID,
                    Name = pclsDoc.EmitNome,
                    CodUf = pclsDoc.cUF
                });

                if (pclsDueCover.niExportador == null)
                    pclsDueCover.niExportador = new List<Siscomex.DueSiteHeaderNiExportador>();
                // Each cover exporter's nome is compared with the document's emitter, recipient
                // and taker IDs, in that order. The first exporter entry that fills both ExportaId
                // and ExportaName ends the search.
                foreach (Siscomex.DueSiteHeaderNiExportador varItem in pclsDueCover.niExportador)
                {
                    if (util.fiscal.io.clsFunction.IsEqual(varItem.nome, pclsDoc.EmitID, true))
                    {
                        varclsDueHeaderItem.ExportaId = pclsDoc.EmitID;
                        varclsDueHeaderItem.ExportaName = pclsDoc.EmitNome;
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varItem.nome, pclsDoc.DestinID, true))
                    {
                        varclsDueHeaderItem.ExportaId = pclsDoc.DestinID;
                        varclsDueHeaderItem.ExportaName = pclsDoc.DestinNome;
                    }
                    else if (util.fiscal.io.clsFunction.IsEqual(varItem.nome, pclsDoc.TomaID, true))
                    {
                        varclsDueHeaderItem.ExportaId = pclsDoc.TomaID;
                        varclsDueHeaderItem.ExportaName = pclsDoc.TomaNome;
                    }

                    if (!util.fiscal.io.clsFunction.IsEmpty(varclsDueHeaderItem.ExportaId) &&
                        !util.fiscal.io.clsFunction.IsEmpty(varclsDueHeaderItem.ExportaName))
                        break;
                }
                // Nature of operation comes from the document's CFOP list.
                varclsDueHeaderItem.NatOper = await funcGetNatOperAsync(pclsDoc);
                // The value is taken from the document as it is, without funcGetValor.
                varclsDueHeaderItem.Valor = pclsDoc.Valor;

                varDueListToSave.Add(varclsDueHeaderItem);
            }


            // Same de-duplication and single-alert rule as the API builder.
            List<data.fiscal.io.DueHeader> varDueListSaved = new List<data.fiscal.io.DueHeader>();
            bool varTryEmailAlert = true;
            foreach (data.fiscal.io.DueHeader varclsItem in varDueListToSave)
            {
                if (!varDueListSaved.Any(r => util.fiscal.io.clsFunction.IsEqual(r.Filial, varclsItem.Filial) && util.fiscal.io.clsFunction.IsEqual(r.Num, varclsItem.Num)))
                {
                    data.fiscal.io.DueHeader varclsDueHeaderSaved = await funcSaveAsync(varclsItem, varTryEmailAlert);
                    if (varTryEmailAlert)
                        varTryEmailAlert = false;
                    varDueListSaved.Add(varclsDueHeaderSaved);
                }
            }

            return varDueListSaved;
        }

        /// <summary>
        /// Saves clones of each header in order, with only the first allowed to send an e-mail, and
        /// returns the stored versions; the input objects themselves are not changed.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcSaveAsync(List<data.fiscal.io.DueHeader> pclsDueHeaderList)
        {
            List<data.fiscal.io.DueHeader> varDueListSaved = new List<data.fiscal.io.DueHeader>();
            bool varTryEmailAlert = true;
            foreach (data.fiscal.io.DueHeader varclsItem in pclsDueHeaderList)
            {
                data.fiscal.io.DueHeader varclsSaveItem = varclsItem.GetClone();

                varclsSaveItem = await funcSaveAsync(varclsSaveItem, varTryEmailAlert);
                if (varTryEmailAlert)
                    varTryEmailAlert = false;

                varDueListSaved.Add(varclsSaveItem);
            }
            return varDueListSaved;
        }

        /// <summary>
        /// Upserts one header and decides whether to alert. For an existing record, every string
        /// property whose value differs, per clsFunction.IsEqual, is copied from the model onto the
        /// stored copy, which is then updated. A new record is inserted from the model as it is.
        /// Returns the stored record.
        /// </summary>
        private async Task<data.fiscal.io.DueHeader> funcSaveAsync(data.fiscal.io.DueHeader pclsDueModel, bool pTryEmailAlert)
        {
            bool varIsNewRecord = false;
            // Status is upper-cased before comparison and storage, so case-only changes never
            // count as a status change.
            pclsDueModel.Status = util.fiscal.io.clsFunction.funcGetValue(pclsDueModel.Status, "").ToUpper();

            data.fiscal.io.DueHeader varObjClone = null;
            // The lookup key comes from the model itself, so the model must carry whatever fields
            // funcGetItemByKeyAsync matches on.
            data.fiscal.io.DueHeader varclsDbaData = await _clsDataDueHeader.funcGetItemByKeyAsync(pclsDueModel);
            if (varclsDbaData == null)
            {
                varIsNewRecord = true;
            }
            else
            {
                // Snapshot taken before the update, used below to tell what changed.
                varObjClone = varclsDbaData.GetClone();
            }

            var varFields = data.fiscal.io.clsObjectBuffer.funcGet<data.fiscal.io.DueHeader>().Fields;
            // A new record has no stored object to copy onto, so an empty bag skips the field
            // loop.
            if (varIsNewRecord == true)
                varFields = new ConcurrentBag<data.fiscal.io.ObjFieldBuffer>();

            foreach (var varField in varFields)
            {
                // Properties that are not strings read as null on both sides.
                var varDBValue = varField.Property.GetValue(varclsDbaData) as string;
                var varModValue = varField.Property.GetValue(pclsDueModel) as string;

                if (util.fiscal.io.clsFunction.IsEqual(varModValue, varDBValue, "", true) == false)
                {
                    varField.Property.SetValue(varclsDbaData, varModValue);
                }
            }

            if (varIsNewRecord)
            {
                varclsDbaData = await _clsDataDueHeader.funcInsertAsync(pclsDueModel);
            }
            else
            {
                varclsDbaData = await _clsDataDueHeader.funcUpdateAsync(varclsDbaData, false);
            }

            // Alert rules, checked in order: never when pTryEmailAlert is false; always for a new
            // record; otherwise only when both the status text and the status code changed, when
            // the channel changed, or when the LPCO status changed. A status text change with the
            // same code, for example, sends nothing.
            var varTrySendEmail = false;
            if (!pTryEmailAlert)
            {
                varTrySendEmail = false;
            }
            else if(varIsNewRecord)
            {
                varTrySendEmail = true;
            }
            else if (funcIsComexEqual(varclsDbaData.Status, varObjClone.Status) == false && funcIsComexEqual(varclsDbaData.CdStat, varObjClone.CdStat) == false)
            {
                varTrySendEmail = true;
            }
            else if (funcIsComexEqual(varclsDbaData.Canal, varObjClone.Canal) == false)
            {
                varTrySendEmail = true;
            }
            else if (funcIsComexEqual(varclsDbaData.LpcoStat, varObjClone.LpcoStat) == false)
            {
                varTrySendEmail = true;
            }

            // The alert carries the incoming model, not the merged record, together with whether
            // it was new.
            if (varTrySendEmail)
                await _clsEmailService.funcSendDueAlertAsync(pclsDueModel, varIsNewRecord);

            return varclsDbaData;
        }

        /// <summary>
        /// Compares the two values after clsFunction.funcClearSpecialCaracter and upper-casing, so
        /// values that differ only in letter case, or in characters that function strips, count as
        /// equal.
        /// </summary>
        private bool funcIsComexEqual(string pValue01, string pValue02)
        {
            string varValue01 = util.fiscal.io.clsFunction.funcClearSpecialCaracter(pValue01).ToUpper();
            string varValue02 = util.fiscal.io.clsFunction.funcClearSpecialCaracter(pValue02).ToUpper();

            return util.fiscal.io.clsFunction.IsEqual(varValue01, varValue02, "", true);
        }

        /// <summary>
        /// Parses a DUE list response and runs the full per-DUE refresh for each cover in it,
        /// collecting per-DUE errors and carrying on. The combined header list is returned only
        /// when a stored document was supplied; otherwise the result holds only messages.
        /// </summary>
        private async Task<clsReturn> funcSaveDueListFromSiteAsync(data.fiscal.io.FilialView pclsFilial, string pContent, bool pByTaskAction, bool pGetDossie, data.fiscal.io.Document pclsDoc = null)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Siscomex.DueSiteHeaderModel varclsObject = JsonConvert.DeserializeObject<Siscomex.DueSiteHeaderModel>(pContent);
                if (varclsObject == null)
                    return varclsReturnFunc;

                List<data.fiscal.io.DueHeader> varDueHeaderList = new List<data.fiscal.io.DueHeader>();
                // A missing list in the JSON is treated as empty, giving an empty result.
                if (varclsObject.listaDueCover == null)
                    varclsObject.listaDueCover = new List<Siscomex.DueSiteHeaderDueCover>();
                foreach (Siscomex.DueSiteHeaderDueCover varItem in varclsObject.listaDueCover)
                {
                    // The stored document, when given, lets covers without item lists still
                    // produce a header.
                    var varclsRetItem = await funcGetDataByDueKeyLinkAsync(pclsFilial, varItem, pByTaskAction, pGetDossie, pclsDoc);
                    if (varclsRetItem.HasError)
                        varclsReturnFunc.AddRange(varclsRetItem.Messages);

                    List<data.fiscal.io.DueHeader> varDueHeaderListItem = varclsRetItem.GetObject<List<data.fiscal.io.DueHeader>>("DueHeaderList");
                    if (varDueHeaderListItem != null)
                        varDueHeaderList.AddRange(varDueHeaderListItem);
                }

                // funcGetDataByNFeDueListScanAsync reads this list to decide on follow-up status
                // queries.
                if (pclsDoc != null)
                    varclsReturnFunc.AddValue("DueHeaderList", varDueHeaderList);

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Enriches site-derived headers in this order: CCT cargo manifests; each LPCO cited in the
        /// items' administrative treatments, embedded into the JSON as "siteDetalhesDaLPCO";
        /// LPCO-DUE link rows when the LPCO data gave none; a save of every header; and CCT
        /// delivery records added as "CctEntregaSite". pJObject is changed in place.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcSaveDueDataFromSiteAsync(List<data.fiscal.io.DueHeader> pclsDueHeaderList, JObject pJObject, bool pGetDossie, clsReturn pclsReturn)
        {
            if (pclsDueHeaderList == null)
                return pclsDueHeaderList;
            if (pclsDueHeaderList.Count <= 0)
                return pclsDueHeaderList;
            if (pJObject == null)
                return pclsDueHeaderList;

            var varclsObject = pJObject.ToObject<Siscomex.DueSiteDetailModel>();
            if (varclsObject == null)
                return pclsDueHeaderList;

            // The manifest step returns saved clones, which replace the list from here on.
            pclsDueHeaderList = await funcSaveDueHeaderFromSiteConhecAsync(pclsDueHeaderList, pJObject, pclsReturn);

            string varLpcoDueLinkDone = string.Empty;
            // Caches each LPCO's JSON by number, so an LPCO cited by several items is fetched once
            // per call. A failed fetch is not cached and is tried again at its next mention.
            Dictionary<string, object> varLpcoContentList = new Dictionary<string, object>();
            var varObjItemList = pJObject["listaInfoItemDue"];
            if (varObjItemList == null)
                return pclsDueHeaderList;

            foreach (var varObjItem in varObjItemList)
            {
                var varObjAdmList = varObjItem["listaTratamentoAdm"];
                if (varObjAdmList != null)
                {
                    foreach (var varObjAdmItem in varObjAdmList)
                    {
                        string varLpcoNum = util.fiscal.io.clsFunction.funcGetValue((string)varObjAdmItem["codigoLPCO"], "");
                        if (util.fiscal.io.clsFunction.IsEmpty(varLpcoNum) == false)
                        {
                            dynamic varLpcoContentItem;
                            varLpcoContentList.TryGetValue(varLpcoNum, out varLpcoContentItem);

                            if (varLpcoContentItem != null)
                            {
                                // A repeated mention reuses the cached JSON without calling the
                                // portal again.
                                varObjAdmItem["siteDetalhesDaLPCO"] = varLpcoContentItem;
                            }
                            else
                            {
                                clsReturn varclsRetLpco = await funcSaveLpcoDataFromSiteAsync(varLpcoNum);
                                if (varclsRetLpco.HasError)
                                    pclsReturn.AddRange(varclsRetLpco);
                                else
                                {
                                    varLpcoContentItem = varclsRetLpco.GetObject<JObject>("LPCO-OBJECT");
                                    if (varLpcoContentItem != null)
                                    {
                                        // Holds the flag of the most recently fetched LPCO only;
                                        // "DONE" means that LPCO's API data listed DUE links.
                                        varLpcoDueLinkDone = varclsRetLpco.GetValue("LPCO-DUE-LINK-DONE");
                                        varLpcoContentList.Add(varLpcoNum, varLpcoContentItem);
                                        varObjAdmItem["siteDetalhesDaLPCO"] = varLpcoContentItem;

                                        if (pGetDossie)
                                        {

                                            // Dossier of the LPCO; a downloaded file is attached
                                            // to the headers by funcSaveDossieDataFromSiteAsync.
                                            clsReturn varclsRetLpcoDossie = await funcGetDossieDataByLpcoNumAsync(varLpcoNum);
                                            if (varclsRetLpcoDossie.HasError)
                                                pclsReturn.AddRange(varclsRetLpcoDossie);
                                            else
                                                pclsDueHeaderList = await funcSaveDossieDataFromSiteAsync(pclsDueHeaderList, varclsRetLpcoDossie);
                                        }
                                    }
                                }
                            }
                        } //  if (util.fiscal.io.clsFunction.IsEmpty(varLpcoNum) == false)
                    } //  foreach (var varObjAdmItem in varObjAdmList)
                } // if (varObjAdmList != null)
            } //  foreach (var varObjItem in varObjItemList)

            // While varLpcoDueLinkDone is still empty (no LPCO was fetched, or the most recently
            // fetched one listed no links), links are built from the site JSON instead. The LPCO
            // number and DUE item come from each treatment entry, and the DUE number and dates
            // from the first header.
            if (util.fiscal.io.clsFunction.IsEmpty(varLpcoDueLinkDone))
            {
                var varclsDueHeader = pclsDueHeaderList.FirstOrDefault();
                foreach (var varObjItem in varObjItemList)
                {
                    var varObjAdmList = varObjItem["listaTratamentoAdm"];
                    if (varObjAdmList != null)
                    {
                        foreach (var varObjAdmItem in varObjAdmList)
                        {
                            string varLpcoNum = util.fiscal.io.clsFunction.funcGetValue((string)varObjAdmItem["codigoLPCO"], "");
                            if (util.fiscal.io.clsFunction.IsEmpty(varLpcoNum))
                                continue;

                            string varDueNum = util.fiscal.io.clsFunction.funcGetValue((string)varObjAdmItem["numeroItemDue"], "");
                            if (util.fiscal.io.clsFunction.IsEmpty(varDueNum))
                                continue;

                            var varclsLpcoDueLink = new data.fiscal.io.LpcoDueLink
                            {
                                LpcoNum = varLpcoNum,
                                DueNum = varclsDueHeader.Num,
                                DueItem = varDueNum,

                                DtAverbacao = varclsDueHeader.DataAverb,
                                DtCarCompExpt = varclsDueHeader.ConEmbData
                            };
                            // funcSaveAsync of the link table is used, so an existing link is
                            // presumably updated rather than duplicated.
                            await _clsDataLpcoDueLink.funcSaveAsync(varclsLpcoDueLink);
                        } //  foreach (var varObjAdmItem in varObjAdmList)
                    } // if (varObjAdmList != null)
                } //  foreach (var varObjItem in varObjItemList)
            }

            List<data.fiscal.io.DueHeader> varclsDueHeaderList = new List<data.fiscal.io.DueHeader>();
            // Each header is saved again so the manifest and LPCO data above are stored; only the
            // first save may send an e-mail.
            bool varTryEmailAlert = true;
            foreach (data.fiscal.io.DueHeader varItem in pclsDueHeaderList)
            {
                var varclsDueHeaderSaved = varItem.GetClone();
                varclsDueHeaderSaved = await funcSaveAsync(varclsDueHeaderSaved, varTryEmailAlert);
                if (varTryEmailAlert) varTryEmailAlert = false;

                varclsDueHeaderList.Add(varclsDueHeaderSaved);
            }

            List<JObject> varCctDeliveryList = new List<JObject>();
            // Only CCT events with an additional-information URL are followed. The URL's "filtros"
            // JSON gives the key for the delivery detail request, and a failed request is recorded
            // and skipped.
            foreach (Siscomex.DueSiteDetailListaHistorico varItem in varclsObject.listaHistorico)
            {
                if (util.fiscal.io.clsFunction.IsEqual(varItem.tipoEvento, "EVENTO_DO_CCT", true) == false)
                    continue;
                if (util.fiscal.io.clsFunction.IsEmpty(varItem.informacoesAdicionaisUrl))
                    continue;

                Siscomex.DueCctUrlFilterModel varUrlFilter = funcGetCctUrlFilter(varItem.informacoesAdicionaisUrl);
                if (varUrlFilter == null)
                    continue;

                string varCctDeliveryUrl = funcGetCctDeliveryApiLink(varUrlFilter);
                if (util.fiscal.io.clsFunction.IsEmpty(varCctDeliveryUrl))
                    continue;

                var varclsRetCctDeliveryItem = await funcGetDataAsync(varCctDeliveryUrl);
                if (varclsRetCctDeliveryItem.HasError)
                {
                    pclsReturn.AddRange(varclsRetCctDeliveryItem);
                    continue;
                }

                string varCctDeliveryItem = varclsRetCctDeliveryItem.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varCctDeliveryItem))
                    continue;

                var varCctDeliveryObj = JObject.Parse(varCctDeliveryItem);
                varCctDeliveryList.Add(varCctDeliveryObj);
            }
            // With no delivery found, an empty array is still written under "CctEntregaSite".
            pJObject["CctEntregaSite"] = new JArray(varCctDeliveryList);

            return pclsDueHeaderList;
        }

        /// <summary>
        /// Pulls the year and sequence out of one manifest fragment and builds the CCT manifest
        /// URL. The year is the 4 characters after the first "ano=", and the sequence runs from
        /// "&amp;sequence=" up to the next "]". For example, "...ano=1234...&amp;sequence=567]"
        /// gives ".../conhecimento/1234/567". A missing marker gives "".
        /// </summary>
        private string funcGetCctManifestApiLink(string pclsContent)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pclsContent))
                return string.Empty;

            string varCctManifestApiLink = string.Empty;

            int varPosI = pclsContent.IndexOf("ano=");
            if (varPosI < 0)
                return varCctManifestApiLink;

            varPosI = varPosI + "ano=".Length;
            int varPosII = 4;
            string varAno = util.fiscal.io.clsFunction.funcSubString(pclsContent, varPosI, varPosII);
            if (util.fiscal.io.clsFunction.IsEmpty(varAno))
                return varCctManifestApiLink;

            varPosI = pclsContent.IndexOf("&sequence=");
            if (varPosI < 0)
                return varCctManifestApiLink;

            varPosI = varPosI + "&sequence=".Length;
            int varPosFim = pclsContent.IndexOf("]", varPosI);
            if (varPosFim < 0)
                return varCctManifestApiLink;

            int varPosIII = varPosFim - varPosI;
            string varSequence = util.fiscal.io.clsFunction.funcSubString(pclsContent, varPosI, varPosIII);
            if (util.fiscal.io.clsFunction.IsEmpty(varSequence))
                return varCctManifestApiLink;

            varCctManifestApiLink = _ComexServerUrl + "/cct/api/manifestacao/embarque/conhecimento/" + varAno + "/" + varSequence;
            return varCctManifestApiLink;
        }

        /// <summary>
        /// Builds the CCT delivery detail URL from the filter's ano, id and tipo, inserted without
        /// URL encoding; for example, 1, 2 and 3 give
        /// ".../entrega/detalhar?ano=1&amp;id=2&amp;tipo=3".
        /// </summary>
        private string funcGetCctDeliveryApiLink(Siscomex.DueCctUrlFilterModel pclsUrlFilter)
        {
            if (pclsUrlFilter == null)
                return string.Empty;

            string varCctApiLink = string.Empty;

            varCctApiLink = _ComexServerUrl + "/cct/api/entrega/detalhar?";
            varCctApiLink = varCctApiLink + "ano" + "=" + pclsUrlFilter.ano + "&";
            varCctApiLink = varCctApiLink + "id" + "=" + pclsUrlFilter.id + "&";
            varCctApiLink = varCctApiLink + "tipo" + "=" + pclsUrlFilter.tipo;

            return varCctApiLink;
        }

        /// <summary>
        /// Gathers one LPCO from six endpoints (the external API, then the site summary, form,
        /// quotas, requirements and history) into one JObject. It maps that to an LpcoHeader, saves
        /// it and its DUE links, and returns the JObject as "LPCO-OBJECT" together with
        /// "LPCO-DUE-LINK-DONE".
        /// </summary>
        private async Task<clsReturn> funcSaveLpcoDataFromSiteAsync(string pLpcoNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (util.fiscal.io.clsFunction.IsEmpty(pLpcoNum))
                    return varclsReturnFunc;

                string varDestUrl = _ComexServerUrl + "/talpco/api/ext/lpco/" + pLpcoNum;
                clsReturn varclsRetLpcoApi = await funcGetDataAsync(varDestUrl);

                var varJObject = new JObject();
                string varLpcoApiJson = varclsRetLpcoApi.GetValue("Content");
                // The API record becomes the root of the merged JObject; site parts are added
                // under their own names below.
                if (util.fiscal.io.clsFunction.IsEmpty(varLpcoApiJson) == false)
                    varJObject = JObject.Parse(varLpcoApiJson);

                varDestUrl = _ComexServerUrl + "/talpco/api/lpco/" + pLpcoNum + "/resumo";
                clsReturn varclsRetLpcoSiteResume = await funcGetDataAsync(varDestUrl);
                // API errors count only when the summary also fails; then both sets of messages
                // are returned and nothing is saved.
                if (varclsRetLpcoSiteResume.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetLpcoApi);
                    varclsReturnFunc.AddRange(varclsRetLpcoSiteResume);
                }

                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                string varLpcoSiteResumeJson = varclsRetLpcoSiteResume.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varLpcoSiteResumeJson) == false)
                    varJObject["siteResumo"] = JObject.Parse(varLpcoSiteResumeJson);

                varDestUrl = _ComexServerUrl + "/talpco/api/lpco/" + pLpcoNum + "/formulario";
                clsReturn varclsRetLpcoSiteDetails = await funcGetDataAsync(varDestUrl);
                // Errors from the later endpoints are recorded, but the build goes on and the
                // header is still saved. Because the result then has errors, the caller
                // funcSaveDueDataFromSiteAsync adds them and does not use the returned JObject.
                if (varclsRetLpcoSiteDetails.HasError)
                    varclsReturnFunc.AddRange(varclsRetLpcoSiteDetails);

                string varLpcoSiteDetailsJson = varclsRetLpcoSiteDetails.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varLpcoSiteDetailsJson) == false)
                    varJObject["siteDetalhes"] = JObject.Parse(varLpcoSiteDetailsJson);

                varDestUrl = _ComexServerUrl + "/talpco/api/cotasLpco/listar-cotas-lpco?numLpco=" + pLpcoNum;
                clsReturn varclsRetLpcoSiteQuote = await funcGetDataAsync(varDestUrl);
                if (varclsRetLpcoSiteQuote.HasError)
                    varclsReturnFunc.AddRange(varclsRetLpcoSiteQuote);

                string varStrLpcoQuote = varclsRetLpcoSiteQuote.GetValue("Content");
                // Quotas, requirements and history arrive as JSON arrays, so they are parsed with
                // JArray.
                if (util.fiscal.io.clsFunction.IsEmpty(varStrLpcoQuote) == false)
                    varJObject["siteSaldos"] = JArray.Parse(varStrLpcoQuote);

                varDestUrl = _ComexServerUrl + "/talpco/api/exigencia-lpco/" + pLpcoNum;
                clsReturn varclsRetLpcoExigenciaSite = await funcGetDataAsync(varDestUrl);
                if (varclsRetLpcoExigenciaSite.HasError)
                    varclsReturnFunc.AddRange(varclsRetLpcoExigenciaSite);

                string varStrLpcoExigencia = varclsRetLpcoExigenciaSite.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varStrLpcoExigencia) == false)
                    varJObject["siteExigencias"] = JArray.Parse(varStrLpcoExigencia);

                varDestUrl = _ComexServerUrl + "/talpco/api/historico-lpco/" + pLpcoNum;
                clsReturn varclsRetLpcoEventosDoHistorico = await funcGetDataAsync(varDestUrl);
                if (varclsRetLpcoEventosDoHistorico.HasError)
                    varclsReturnFunc.AddRange(varclsRetLpcoEventosDoHistorico);

                string varStrLpcoEventosDoHistorico = varclsRetLpcoEventosDoHistorico.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varStrLpcoEventosDoHistorico) == false)
                    varJObject["siteEventosDoHistorico"] = JArray.Parse(varStrLpcoEventosDoHistorico);

                // The merged JSON is deserialized once, with API fields at the root and site parts
                // under the site* properties.
                var varclsObject = JsonConvert.DeserializeObject<Siscomex.DueLpcoApiModel>(varJObject.ToString());
                data.fiscal.io.LpcoHeader varclsLpcoHeader = new data.fiscal.io.LpcoHeader();

                // Each field takes the API value first and a site value when that is empty.
                varclsLpcoHeader.LpcoNum = varclsObject.numero;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.LpcoNum))
                    varclsLpcoHeader.LpcoNum = varclsObject.siteResumo?.numeroLpco;
                varclsLpcoHeader.Chave = varclsObject.chaveAcesso;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.Chave))
                    varclsLpcoHeader.Chave = varclsObject.siteDetalhes?.chaveAcesso;
                varclsLpcoHeader.ModelCode = varclsObject.codigoModelo;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.ModelCode))
                    varclsLpcoHeader.ModelCode = varclsObject.siteResumo?.codigoModelo;
                varclsLpcoHeader.ModelDesc = varclsObject.siteResumo?.nomeModelo;
                // API dates go through funcGetUsdDateTimeStr; site form dates are epoch
                // milliseconds and go through funcGetTimeStampToDateTime.
                varclsLpcoHeader.DtIniModel = funcGetUsdDateTimeStr(varclsObject.dataInicioVigenciaModelo);
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.DtIniModel))
                    varclsLpcoHeader.DtIniModel = funcGetTimeStampToDateTime(varclsObject.siteDetalhes?.modelo?.dataInicioVigencia);

                varclsLpcoHeader.Orgao = varclsObject.orgao;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.Orgao))
                    varclsLpcoHeader.Orgao = varclsObject.siteDetalhes?.modelo?.orgaoAnuente;

                varclsLpcoHeader.StCode = varclsObject.situacao?.id;
                varclsLpcoHeader.StDesc = varclsObject.situacao?.descricao;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.StDesc))
                    varclsLpcoHeader.StDesc = varclsObject.siteResumo?.descricaoSituacao;
                // When the mapping service knows the status, its code and technical text replace
                // the raw ones.
                Siscomex.LpcoStatModel varclsLpcoStatModel = await _clsLpcoStatusService.funcGetStatAsync(varclsLpcoHeader.StCode, varclsLpcoHeader.StDesc);
                if (varclsLpcoStatModel != null)
                {
                    varclsLpcoHeader.StCode = varclsLpcoStatModel.StCode;
                    varclsLpcoHeader.StDesc = varclsLpcoStatModel.StDescTecn;
                }

                varclsLpcoHeader.DtStAtual = funcGetUsdDateTimeStr(varclsObject.dataSituacaoAtual);
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.DtStAtual))
                    varclsLpcoHeader.DtStAtual = funcGetTimeStampToDateTime(varclsObject.siteDetalhes?.dataUltimaAlteracao);

                varclsLpcoHeader.DtIniVig = funcGetUsdDateTimeStr(varclsObject.dataInicioVigencia);
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.DtIniVig))
                    varclsLpcoHeader.DtIniVig = varclsObject.siteResumo?.dataInicioVigencia;

                varclsLpcoHeader.DtFimVig = funcGetUsdDateTimeStr(varclsObject.dataFimVigencia);
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.DtFimVig))
                    varclsLpcoHeader.DtFimVig = varclsObject.siteResumo?.dataFimVigencia;

                varclsLpcoHeader.ImpExpt = varclsObject.importadorExportador;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.ImpExpt))
                    varclsLpcoHeader.ImpExpt = varclsObject.siteDetalhes?.campoInterveniente?.valor;

                varclsLpcoHeader.PendProrg = varclsObject.prorrogacaoPendente;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.PendProrg))
                    varclsLpcoHeader.PendProrg = varclsObject.siteResumo?.situacaoProrrogacao;

                varclsLpcoHeader.PendRetif = varclsObject.retificacaoPendente;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.PendRetif))
                    varclsLpcoHeader.PendRetif = varclsObject.siteResumo?.situacaoRetificacao;

                varclsLpcoHeader.DtRegistro = funcGetUsdDateTimeStr(varclsObject.dataRegistro);
                // Without a registration date, the start of validity is used.
                if (util.fiscal.io.clsFunction.IsEmpty(varclsLpcoHeader.DtRegistro))
                    varclsLpcoHeader.DtRegistro = varclsLpcoHeader.DtIniVig;

                varclsLpcoHeader.MultiOper = varclsObject.siteResumo?.validoMultiplasOperacoes;

                varclsLpcoHeader.BaseLegal = varclsObject.siteResumo?.baseLegal;

                // The header is saved before the links, whether or not any link follows.
                await _clsDataLpcoHeader.funcSaveAsync(varclsLpcoHeader);

                if (varclsObject.listaVinculos == null)
                    varclsObject.listaVinculos = new List<Siscomex.DueLpcoApiListaVinculo>();
                string varLpcoDueLinkDone = string.Empty;
                foreach (Siscomex.DueLpcoApiListaVinculo varItem in varclsObject.listaVinculos)
                {
                    data.fiscal.io.LpcoDueLink varclsLpcoDueLink = new data.fiscal.io.LpcoDueLink();

                    varclsLpcoDueLink.LpcoNum = varclsObject.numero;
                    varclsLpcoDueLink.DueNum = varItem.numeroDocumento;
                    varclsLpcoDueLink.DueItem = varItem.numeroDocumentoItem;
                    // Link dates are read as Brazilian dates and stored as yyyy-MM-dd.
                    varclsLpcoDueLink.DtVinculo = funcGetBrlDateStr(varItem.dataVinculo);
                    varclsLpcoDueLink.DtAprCarDesp = funcGetBrlDateStr(varItem.dataACD);
                    varclsLpcoDueLink.DtDesembaraco = funcGetBrlDateStr(varItem.dataDesembaraco);
                    varclsLpcoDueLink.DtAverbacao = funcGetBrlDateStr(varItem.dataAverbacao);
                    varclsLpcoDueLink.DtCarCompExpt = funcGetBrlDateStr(varItem.dataCCE);

                    await _clsDataLpcoDueLink.funcSaveAsync(varclsLpcoDueLink);

                    // Any link sets the flag, which tells the caller not to build links from the
                    // site JSON.
                    varLpcoDueLinkDone = "DONE";
                }

                varclsReturnFunc.AddValue("LPCO-OBJECT", varJObject);
                varclsReturnFunc.AddValue("LPCO-DUE-LINK-DONE", varLpcoDueLinkDone);

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Treats the text as milliseconds since the Unix epoch in UTC and formats it without
        /// converting to local time; for example, "60000" gives one minute past the epoch.
        /// Non-numeric text throws from Convert.ToInt64.
        /// </summary>
        private string funcGetTimeStampToDateTime(string pTimeStamp)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pTimeStamp))
                return string.Empty;

            long varTimeStamp = Convert.ToInt64(pTimeStamp);

            DateTime varDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var varConvDateTime = varDate.AddMilliseconds(varTimeStamp).ToString("yyyy-MM-ddTHH:mm:ss");

            return varConvDateTime;
        }

        /// <summary>
        /// Parses with clsFunction.funcGetBrlDate and formats as yyyy-MM-dd; empty input gives "".
        /// </summary>
        private string funcGetBrlDateStr(string pDate)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pDate))
                return string.Empty;

            var varBrlDate = util.fiscal.io.clsFunction.funcGetBrlDate(pDate).ToString("yyyy-MM-dd"); ;
            return varBrlDate;
        }

        /// <summary>
        /// Parses with clsFunction.funcGetDateTime and formats as yyyy-MM-ddTHH:mm:ss; empty input
        /// gives "".
        /// </summary>
        private string funcGetUsdDateTimeStr(string pDate)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pDate))
                return string.Empty;

            var varUsdDate = util.fiscal.io.clsFunction.funcGetDateTime(pDate).ToString("yyyy-MM-ddTHH:mm:ss"); ;
            return varUsdDate;
        }

        /// <summary>
        /// Same output format, but parsed with clsFunction.funGetBrDateTime.
        /// </summary>
        private string funcGetBrlDateTimeStr(string pDate)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pDate))
                return string.Empty;

            var varBrDate = util.fiscal.io.clsFunction.funGetBrDateTime(pDate).ToString("yyyy-MM-ddTHH:mm:ss");

            return varBrDate;
        }

        /// <summary>
        /// Stores a downloaded dossier file and flags the headers. It needs both the "MemoryStream"
        /// and the "DispContent" values that funcGetDossieDataByJsonUrlAsync sets; without them the
        /// list is returned unchanged.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcSaveDossieDataFromSiteAsync(List<data.fiscal.io.DueHeader> pclsDueHeaderList, clsReturn pclsReturn)
        {
            if (pclsDueHeaderList == null)
                return pclsDueHeaderList;
            if (pclsDueHeaderList.Count <= 0)
                return pclsDueHeaderList;

            MemoryStream varMemoryStream = pclsReturn.GetObject<MemoryStream>("MemoryStream");
            if (varMemoryStream == null)
                return pclsDueHeaderList;

            string varMemoryContent = pclsReturn.GetValue("DispContent");
            if (util.fiscal.io.clsFunction.IsEmpty(varMemoryContent))
                return pclsDueHeaderList;

            // The dossier number is the digits and spaces of the Content-Disposition header,
            // trimmed; for example, 'attachment; filename="dossie 123.pdf"' gives "123".
            string varDossieNumber = Regex.Replace(varMemoryContent, "[^0-9 ]", "").Trim();
            if (util.fiscal.io.clsFunction.IsEmpty(varDossieNumber))
                return pclsDueHeaderList;

            // A random key gives each download its own stored file. The stream is disposed once
            // stored, so the value in pclsReturn cannot be read again.
            string varGuidBinaryFile = "DUE-LINK-" + Guid.NewGuid().ToString();
            await _clsDataDueHeader.funcSetStreamAsync(varGuidBinaryFile, varMemoryStream);
            varMemoryStream.Dispose();

            foreach (var varItem in pclsDueHeaderList)
            {
                // "X" marks headers that have a stored dossier; the save returns fresh stored
                // copies.
                varItem.HasDossie = "X";
            }
            pclsDueHeaderList = await funcSaveAsync(pclsDueHeaderList);

            var varclsDueHeader = pclsDueHeaderList.FirstOrDefault();
            var varclsDueLink = new data.fiscal.io.DueLink
            {
                Num = varclsDueHeader.Num,
                DocType = "DUE-DOSSIE-SITE",
                DocKey = varDossieNumber,
                DocLink = varGuidBinaryFile
            };
            // DUE-DOSSIE-SITE link: the key is the dossier number and the link is the stored
            // file's key.
            await _clsDataDueLink.funcInsertAsync(varclsDueLink);

            return pclsDueHeaderList;
        }

        /// <summary>
        /// Follows each international cargo document named in the site JSON's customs-transit block
        /// to its CCT manifest and applies each distinct manifest to the headers. All fetched
        /// manifests are stored in pJObject as "CctManifestoSite". Missing parts leave the list
        /// unchanged.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcSaveDueHeaderFromSiteConhecAsync(List<data.fiscal.io.DueHeader> pclsDueHeaderList, JObject pJObject, clsReturn pclsReturn)
        {
            if (pclsDueHeaderList == null)
                return pclsDueHeaderList;
            if (pclsDueHeaderList.Count <= 0)
                return pclsDueHeaderList;
            if (pJObject == null)
                return pclsDueHeaderList;

            var varObjConhec = pJObject["transitoAduaneiro"];
            if(varObjConhec == null)
                return pclsDueHeaderList;

            string varConhecContent = util.fiscal.io.clsFunction.funcGetValue((string)varObjConhec["conhecimentoCargaInternacional"], "");
            if (util.fiscal.io.clsFunction.IsEmpty(varConhecContent))
                return pclsDueHeaderList;

            // The text holds one or more records, each starting with "ConsultaDTO", so splitting
            // on that marker gives one fragment per record.
            string[] varConhecManifestos = varConhecContent.Split(new[] { "ConsultaDTO" }, StringSplitOptions.RemoveEmptyEntries);

            List<JObject> varCctManObjList = new List<JObject>();
            List<string> varCctManNumList = new List<string>();
            foreach (var varConhecManifestoItem in varConhecManifestos)
            {
                string varCctManifestoApiLink = funcGetCctManifestApiLink(varConhecManifestoItem);
                if (util.fiscal.io.clsFunction.IsEmpty(varCctManifestoApiLink))
                    continue;

                // A failed manifest request is recorded and the next fragment is tried.
                var varclsRetCctManifestoItem = await funcGetDataAsync(varCctManifestoApiLink);
                if (varclsRetCctManifestoItem.HasError)
                {
                    pclsReturn.AddRange(varclsRetCctManifestoItem);
                    continue;
                }

                string varCctManifestoContent = varclsRetCctManifestoItem.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varCctManifestoContent))
                    continue;

                var varCctManifestoObj = JObject.Parse(varCctManifestoContent);
                varCctManObjList.Add(varCctManifestoObj);

                Siscomex.DueCctManifestModel varclsCctManModel = varCctManifestoObj.ToObject<Siscomex.DueCctManifestModel>();

                string varConEmbNum = util.fiscal.io.clsFunction.funcGetValue(varclsCctManModel.conhecimento?.nrConhecimentoCarga, "");
                if (util.fiscal.io.clsFunction.IsEmpty(varConEmbNum))
                    varConEmbNum = util.fiscal.io.clsFunction.funcGetValue(varclsCctManModel.dadosGerais?.modalViagem, "");
                // Manifests are de-duplicated by cargo document number, or by travel mode when
                // that is empty, only for the header update; the JSON list keeps every manifest
                // fetched.
                if (varCctManNumList.Contains(varConEmbNum) == true)
                    continue;

                // Saves clones of every header, and the saved list replaces the input for the next
                // manifest.
                pclsDueHeaderList = await funcSaveDueHeaderFromSiteCctManifestAsync(pclsDueHeaderList, varclsCctManModel, pclsReturn);
                varCctManNumList.Add(varConEmbNum);

            }
            // Written even when empty, so the stored JSON always has the key after this step.
            pJObject["CctManifestoSite"] = new JArray(varCctManObjList);

            return pclsDueHeaderList;
        }

        /// <summary>
        /// This copies transport type, route and cargo document number and date onto clones of each
        /// header, saving them with at most one e-mail. The date has "-" replaced by "." to match
        /// the yyyy.MM.dd style of the other dates. The saved clones are returned.
        /// </summary>
        private async Task<List<data.fiscal.io.DueHeader>> funcSaveDueHeaderFromSiteCctManifestAsync(List<data.fiscal.io.DueHeader> pclsDueHeaderList, Siscomex.DueCctManifestModel pclsModel, clsReturn pclsReturn)
        {
            if (pclsDueHeaderList == null)
                return pclsDueHeaderList;
            if (pclsDueHeaderList.Count <= 0)
                return pclsDueHeaderList;
            if (pclsModel == null)
                return pclsDueHeaderList;

            var varCctChavesSequence = util.fiscal.io.clsFunction.funcGetValue(pclsModel.conhecimento?.chaveConhecimento?.sequence, "");
            var varCctChavesAno = util.fiscal.io.clsFunction.funcGetValue(pclsModel.conhecimento?.chaveConhecimento?.ano, "");

            List<data.fiscal.io.DueHeader> varclsDueHeaderList = new List<data.fiscal.io.DueHeader>();
            bool varTryEmailAlert = true;
            foreach (var varItem in pclsDueHeaderList)
            {
                data.fiscal.io.DueHeader varclsDueHeaderItem = varItem.GetClone();

                // Transport document type and route come from the manifest's general data.
                varclsDueHeaderItem.TipoDocTrans = util.fiscal.io.clsFunction.funcGetValue(pclsModel.dadosGerais?.tipoDocumentoTransporteChave, "");
                varclsDueHeaderItem.ViaTransCode = util.fiscal.io.clsFunction.funcGetValue(pclsModel.dadosGerais?.viaTransporteChave, "");

                // The cargo document number falls back to the travel mode, the same pair used for
                // de-duplication above.
                varclsDueHeaderItem.ConEmbNum = util.fiscal.io.clsFunction.funcGetValue(pclsModel.conhecimento?.nrConhecimentoCarga, "");
                if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeaderItem.ConEmbNum))
                    varclsDueHeaderItem.ConEmbNum = util.fiscal.io.clsFunction.funcGetValue(pclsModel.dadosGerais?.modalViagem, "");

                varclsDueHeaderItem.ConEmbData = util.fiscal.io.clsFunction.funcGetValue(pclsModel.conhecimento?.dataEmissaoConhecimento, "");
                if (util.fiscal.io.clsFunction.IsEmpty(varclsDueHeaderItem.ConEmbData))
                    varclsDueHeaderItem.ConEmbData = util.fiscal.io.clsFunction.funcGetValue(pclsModel.dadosGerais?.modalData, "");
                varclsDueHeaderItem.ConEmbData = varclsDueHeaderItem.ConEmbData.Replace("-", ".");

                varclsDueHeaderItem = await funcSaveAsync(varclsDueHeaderItem, varTryEmailAlert);
                if (varTryEmailAlert) varTryEmailAlert = false;

                varclsDueHeaderList.Add(varclsDueHeaderItem);
            }

            return varclsDueHeaderList;
        }

        /// <summary>
        /// Deserializes everything after "filtros=" as the filter, or returns null when the marker,
        /// or any text after it, is missing. For example,
        /// '...?filtros={"ano":"1","id":"2","tipo":"3"}' gives those three values. Malformed JSON
        /// throws.
        /// </summary>
        Siscomex.DueCctUrlFilterModel funcGetCctUrlFilter(string pUrlContent)
        {
            if (util.fiscal.io.clsFunction.IsEmpty(pUrlContent))
                return null;

            int varPosI = pUrlContent.IndexOf("filtros=");
            if (varPosI < 0)
                return null;
            varPosI = varPosI + "filtros=".Length;

            int varPosF = pUrlContent.Length;
            int varSize = varPosF - varPosI;
            string varJsonContent = util.fiscal.io.clsFunction.funcSubString(pUrlContent, varPosI, varSize);
            if (util.fiscal.io.clsFunction.IsEmpty(varJsonContent))
                return null;

            var varUrlFilter = JsonConvert.DeserializeObject<Siscomex.DueCctUrlFilterModel>(varJsonContent);
            return varUrlFilter;
        }

        /// <summary>
        /// Runs only when the Export-Siscomex-DowAutoNFe parameter is non-empty. It collects every
        /// export and remittance NF-e key of the DUE and queues an XML download for each key whose
        /// document is unknown, has no XML or has an XML error. It then asks the batch service to
        /// plan the task requests.
        /// </summary>
        private async Task<clsReturn> funcScheduleGetNFeXmlAsync(data.fiscal.io.FilialView pclsFilial, string pDueNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsFilial == null)
                    return varclsReturnFunc;

                if (util.fiscal.io.clsFunction.IsEmpty(pDueNum))
                    return varclsReturnFunc;

                string varStatus = await _clsDataParam.funcGetAsync("Export-Siscomex-DowAutoNFe");
                if (util.fiscal.io.clsFunction.IsEmpty(varStatus))
                    return varclsReturnFunc;

                List<data.fiscal.io.DueItem> varDueItemList = await _clsDataDueItem.funcGetListByNumAsync(pDueNum);
                List<data.fiscal.io.DueItemRem> varDueItemRemList = await _clsDataDueItemRem.funcGetListByNumAsync(pDueNum);

                List<string> varDocKeyList = new List<string>();

                foreach (var varclsDueItem in varDueItemList)
                {
                    varDocKeyList.Add(varclsDueItem.ExpNFe);
                }
                foreach (var varclsDueItemRem in varDueItemRemList)
                {
                    varDocKeyList.Add(varclsDueItemRem.RemNFe);
                }
                // A key cited by several items is handled once.
                varDocKeyList = varDocKeyList.Distinct().ToList();

                List<data.fiscal.io.Document> varDocList = new List<data.fiscal.io.Document>();
                foreach (var varDocKey in varDocKeyList)
                {
                    // These placeholder documents carry only the branch and key, for the bulk
                    // lookup.
                    varDocList.Add(new data.fiscal.io.Document() { Filial = pclsFilial.CNPJ, Chave = varDocKey });
                }
                varDocList = await _clsDataDoc.funcGetSyncListByListAsync(varDocList);

                var varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
                // Concurrency limit: ParallelThreads when parallel mode is on and the value is
                // positive, otherwise 1.
                int varParallelQuant = util.fiscal.io.clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
                if (varclsConfig.IsParallel() == false || varParallelQuant <= 0)
                    varParallelQuant = 1;

                SemaphoreSlim varSemaphore = new SemaphoreSlim(varParallelQuant);

                // The semaphore caps how many keys are matched and queued at once. Release sits in
                // finally, so a failing queue call still frees its slot.
                await Task.WhenAll(varDocKeyList.Select(async varDocKey =>
            {
                clsReturn varclsRetItem = new clsReturn();
                try
                {
                    // aguarda liberar vaga
                    await varSemaphore.WaitAsync();

                    // Matching uses the branch CNPJ and the key; a key with no stored document is
                    // queued too.
                    var varclsDocItem = varDocList.FirstOrDefault(r => util.fiscal.io.clsFunction.IsEqual(r.Filial, pclsFilial.CNPJ) && util.fiscal.io.clsFunction.IsEqual(r.Chave, varDocKey));
                    if (varclsDocItem == null)
                    {
                        varclsRetItem = await _clsScheduler.funcAddTaskToDownloadWithoutManAsync(pclsFilial, varDocKey, string.Empty);
                    }
                    else if (util.fiscal.io.clsFunction.IsEmpty(varclsDocItem.HasXml) || !util.fiscal.io.clsFunction.IsEmpty(varclsDocItem.XmlError))
                    {
                        // A document that exists but lacks XML, or whose XML failed, is downloaded
                        // again.
                        varclsRetItem = await _clsScheduler.funcAddTaskToDownloadWithoutManAsync(pclsFilial, varDocKey, string.Empty);
                    }
                }
                finally
                {
                    varSemaphore.Release();
                }
                if (varclsRetItem.HasError)
                    varclsReturnFunc.AddRange(varclsRetItem);
            }));

                clsBatchService varclsBatchService = new clsBatchService();
                // Planning runs whenever keys were found, even if none needed queuing.
                if (varDocKeyList.Count > 0)
                {
                    clsReturn varclsTmpReturn = await varclsBatchService.funcPlanTaskRequestAsync(pclsFilial);
                    if (varclsTmpReturn.HasError)
                        varclsReturnFunc.AddRange(varclsTmpReturn);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Writes one export NF-e item from the API data, keyed by branch, DUE number and item
        /// number, inserting or updating. It returns null, with nothing saved, when the item has no
        /// export NF-e, and then registers the NF-e key as a document if it is not known yet.
        /// </summary>
        private async Task<data.fiscal.io.DueItem> funcSaveApiDueItemAsync(data.fiscal.io.DueHeader pclsDueHeader, Siscomex.DueApiItem pDueApiItem)
        {
            if (pclsDueHeader == null)
                return null;
            if (pDueApiItem == null)
                return null;
            if (pDueApiItem.itemDaNotaFiscalDeExportacao == null)
                return null;
            if (pDueApiItem.itemDaNotaFiscalDeExportacao.notaFiscal == null)
                return null;

            data.fiscal.io.DueItem varclsDueItem = new data.fiscal.io.DueItem();

            varclsDueItem.Filial = pclsDueHeader.Filial;
            varclsDueItem.Num = pclsDueHeader.Num;
            varclsDueItem.Item = util.fiscal.io.clsFunction.funcGetValue(pDueApiItem.numero, "");

            varclsDueItem.ExpNFe = util.fiscal.io.clsFunction.funcGetValue(pDueApiItem.itemDaNotaFiscalDeExportacao.notaFiscal.chaveDeAcesso, "");
            varclsDueItem.ExpNFeItem = util.fiscal.io.clsFunction.funcGetValue(pDueApiItem.itemDaNotaFiscalDeExportacao.numeroDoItem, "");
            // Item numbers are left-padded to three digits, so "7" becomes "007".
            varclsDueItem.ExpNFeItem = varclsDueItem.ExpNFeItem.PadLeft(3, '0');
            varclsDueItem.ExpNFeItemQuant = util.fiscal.io.clsFunction.funcGetValue(pDueApiItem.itemDaNotaFiscalDeExportacao.quantidadeEstatistica, "");
            varclsDueItem.ExpNFeItemQuant = funcGetValor(varclsDueItem.ExpNFeItemQuant);
            varclsDueItem.ExpNFeItemUnit = util.fiscal.io.clsFunction.funcGetValue(pDueApiItem.itemDaNotaFiscalDeExportacao.unidadeComercial, "");
            varclsDueItem.ExpNFeItemCfop = util.fiscal.io.clsFunction.funcGetValue(pDueApiItem.itemDaNotaFiscalDeExportacao.cfop, "");

            // Existence is checked by branch, DUE number and item number; a match leads to an
            // update of the whole row.
            if (await _clsDataDueItem.funcGetItemByKeyAsync(pclsDueHeader.Filial, pclsDueHeader.Num, varclsDueItem.Item) == null)
            {
                varclsDueItem = await _clsDataDueItem.funcInsertAsync(varclsDueItem);
            }
            else
            {
                varclsDueItem = await _clsDataDueItem.funcUpdateAsync(varclsDueItem);
            }

            // Skips the registration call for keys that are already stored; funcSaveDocKeyAsync
            // makes the same check itself.
            if (await _clsDataDoc.funcGetItemByKeyAsync(varclsDueItem.Filial, varclsDueItem.ExpNFe) != null)
                return varclsDueItem;

            await funcSaveDocKeyAsync(varclsDueItem.Filial, varclsDueItem.ExpNFe);

            return varclsDueItem;
        }

        /// <summary>
        /// Site counterpart of funcSaveApiDueItemAsync, reading the site model's field names.
        /// </summary>
        private async Task<data.fiscal.io.DueItem> funcSaveSiteDueItemAsync(data.fiscal.io.DueHeader pclsDueHeader, Siscomex.DueSiteDetailListaInfoItemDue pDueSiteItem)
        {
            if (pclsDueHeader == null)
                return null;
            if (pDueSiteItem == null)
                return null;
            if (pDueSiteItem.itemNotaFiscalExportacao == null)
                return null;
            if (pDueSiteItem.itemNotaFiscalExportacao.notaFiscal == null)
                return null;

            data.fiscal.io.DueItem varclsDueItem = new data.fiscal.io.DueItem();

            varclsDueItem.Filial = pclsDueHeader.Filial;
            varclsDueItem.Num = pclsDueHeader.Num;
            varclsDueItem.Item = util.fiscal.io.clsFunction.funcGetValue(pDueSiteItem.identificadorItem, "");

            varclsDueItem.ExpNFe = util.fiscal.io.clsFunction.funcGetValue(pDueSiteItem.itemNotaFiscalExportacao.notaFiscal.chaveAcesso, "");
            varclsDueItem.ExpNFeItem = util.fiscal.io.clsFunction.funcGetValue(pDueSiteItem.itemNotaFiscalExportacao.numeroItem, "");
            varclsDueItem.ExpNFeItem = varclsDueItem.ExpNFeItem.PadLeft(3, '0');
            varclsDueItem.ExpNFeItemQuant = util.fiscal.io.clsFunction.funcGetValue(pDueSiteItem.itemNotaFiscalExportacao.qtEstatistica, "");
            varclsDueItem.ExpNFeItemQuant = funcGetValor(varclsDueItem.ExpNFeItemQuant);
            varclsDueItem.ExpNFeItemUnit = util.fiscal.io.clsFunction.funcGetValue(pDueSiteItem.itemNotaFiscalExportacao.unidadeComercial, "");
            varclsDueItem.ExpNFeItemCfop = util.fiscal.io.clsFunction.funcGetValue(pDueSiteItem.itemNotaFiscalExportacao.cfop, "");

            if (await _clsDataDueItem.funcGetItemByKeyAsync(pclsDueHeader.Filial, pclsDueHeader.Num, varclsDueItem.Item) == null)
            {
                varclsDueItem = await _clsDataDueItem.funcInsertAsync(varclsDueItem);
            }
            else
            {
                varclsDueItem = await _clsDataDueItem.funcUpdateAsync(varclsDueItem);
            }

            // No pre-check here; funcSaveDocKeyAsync skips keys that are already stored.
            await funcSaveDocKeyAsync(varclsDueItem.Filial, varclsDueItem.ExpNFe);

            return varclsDueItem;
        }

        /// <summary>
        /// Registers an NF-e key as a document through the handler clsXmlFactory picks for the key,
        /// tagged with the source "Siscomex". It does nothing for a known key, a key no handler
        /// serves, or an unknown branch. pTomaId fills the document's TomaID.
        /// </summary>
        private async Task<clsReturn> funcSaveDocKeyAsync(string pFilial, string pChave, string pTomaId = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (await _clsDataDoc.funcGetItemByKeyAsync(pFilial, pChave) != null)
                    return varclsReturnFunc;

                // Loaded on first use and kept in the field for later calls.
                if (_clsConfig == null)
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);

                var varHandler = _clsXmlFactory.funcGetClassByKey(_clsConfig, pChave);
                if (varHandler == null)
                    return varclsReturnFunc;

                data.fiscal.io.FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pFilial);

                if (varclsFilial == null)
                    return varclsReturnFunc;

                var varclsDocData = new data.fiscal.io.Document() { Filial = varclsFilial.CNPJ, Chave = pChave, TomaID = pTomaId };

                clsDocKeyOption varclsOption = new clsDocKeyOption()
                {
                    ParFilial = varclsFilial,
                    ParRootKey = pChave,
                    ParDocData = varclsDocData,
                    ParDFeSource = "Siscomex"
                };

                // The handler's result becomes this method's result.
                varclsReturnFunc = await varHandler.funcSaveDocKeyAsync(varclsOption);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Upserts one remittance row keyed by branch, DUE, DUE item, remittance key and padded
        /// item number. It links the export and remittance NF-e keys in both directions and
        /// registers the remittance key with the exporter as TomaID.
        /// </summary>
        private async Task<data.fiscal.io.DueItemRem> funcSaveApiDueItemRemAsync(data.fiscal.io.DueHeader pclsDueHeader, data.fiscal.io.DueItem pclsDueItem, Siscomex.DueApiItemDaNotaDeRemessa pObjItemRem)
        {
            if (pclsDueHeader == null)
                return null;
            if (pclsDueItem == null)
                return null;
            if (pObjItemRem == null)
                return null;

            data.fiscal.io.DueItemRem varclsDueItemRem = new data.fiscal.io.DueItemRem();

            varclsDueItemRem.Filial = pclsDueHeader.Filial;
            varclsDueItemRem.Num = pclsDueHeader.Num;
            varclsDueItemRem.Item = pclsDueItem.Item;
            varclsDueItemRem.RemNFe = util.fiscal.io.clsFunction.funcGetValue(pObjItemRem.notaFiscal?.chaveDeAcesso, "");
            varclsDueItemRem.RemNFeItem = util.fiscal.io.clsFunction.funcGetValue(pObjItemRem.numeroDoItem, "");
            varclsDueItemRem.RemNFeItem = varclsDueItemRem.RemNFeItem.PadLeft(3, '0');
            varclsDueItemRem.RemNFeItemQuant = util.fiscal.io.clsFunction.funcGetValue(pObjItemRem.quantidadeConsumida, "");
            varclsDueItemRem.RemNFeItemQuant = funcGetValor(varclsDueItemRem.RemNFeItemQuant);
            varclsDueItemRem.RemNFeItemUnit = util.fiscal.io.clsFunction.funcGetValue(pObjItemRem.unidadeComercial, "");
            varclsDueItemRem.RemNFeItemCfop = util.fiscal.io.clsFunction.funcGetValue(pObjItemRem.cfop, "");

            if (await _clsDataDueItemRem.funcGetItemByKeyAsync(pclsDueHeader.Filial, pclsDueHeader.Num, pclsDueItem.Item, varclsDueItemRem.RemNFe, varclsDueItemRem.RemNFeItem) == null)
            {
                varclsDueItemRem = await _clsDataDueItemRem.funcInsertAsync(varclsDueItemRem);
            }
            else
            {
                varclsDueItemRem = await _clsDataDueItemRem.funcUpdateAsync(varclsDueItemRem);
            }

            // Links are inserted in both directions, so either key finds the other.
            var varclsDocLink = new data.fiscal.io.DocLink()
            {
                DocKey = pclsDueItem.ExpNFe,
                RefKey = varclsDueItemRem.RemNFe
            };
            await _clsDataDocLink.funcInsertAsync(varclsDocLink);

            var varclsDocLinkRem = new data.fiscal.io.DocLink()
            {
                DocKey = varclsDueItemRem.RemNFe,
                RefKey = pclsDueItem.ExpNFe
            };
            await _clsDataDocLink.funcInsertAsync(varclsDocLinkRem);

            // The exporter's ID is passed as TomaID for the remittance NF-e.
            await funcSaveDocKeyAsync(varclsDueItemRem.Filial, varclsDueItemRem.RemNFe, pclsDueHeader.ExportaId);

            return varclsDueItemRem;
        }

        /// <summary>
        /// Links a complementary NF-e to the export NF-e in both directions and registers its key;
        /// without a key nothing is done.
        /// </summary>
        private async Task<clsReturn> funcSaveApiDueItemCompAsync(data.fiscal.io.DueHeader pclsDueHeader, data.fiscal.io.DueItem pclsDueItem, Siscomex.DueApiItemDaNotaComplementar pObjItemComp)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            if (pclsDueHeader == null)
                return null;
            if (pclsDueItem == null)
                return null;
            if (pObjItemComp == null)
                return null;
            if (pObjItemComp.notaFiscal == null)
                return null;
            if (pObjItemComp.notaFiscal?.chaveDeAcesso == null)
                return null;

            try
            {
                string varNotCompDocKey = pObjItemComp.notaFiscal?.chaveDeAcesso;
                var varclsDocLink = new data.fiscal.io.DocLink()
                {
                    DocKey = pclsDueItem.ExpNFe,
                    RefKey = varNotCompDocKey
                };
                await _clsDataDocLink.funcInsertAsync(varclsDocLink);

                var varclsDocLinkRem = new data.fiscal.io.DocLink()
                {
                    DocKey = varNotCompDocKey,
                    RefKey = pclsDueItem.ExpNFe
                };
                await _clsDataDocLink.funcInsertAsync(varclsDocLinkRem);

                varclsReturnFunc = await funcSaveDocKeyAsync(pclsDueHeader.Filial, varNotCompDocKey);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Finds history events whose name matches pName and returns the date of the last match as
        /// yyyy.MM.dd, or "" when none matches.
        /// </summary>
        private string funcGetApiEvtDateByEvtName(Siscomex.DueApiModel pclsDueApi, string pName)
        {
            if (pclsDueApi == null)
                return string.Empty;
            if (util.fiscal.io.clsFunction.IsEmpty(pName))
                return string.Empty;

            if (pclsDueApi.eventosDoHistorico == null)
                pclsDueApi.eventosDoHistorico = new List<Siscomex.DueApiEventosDoHistorico>();

            var varConhecList = pclsDueApi.eventosDoHistorico
                    .Where(r => util.fiscal.io.clsFunction.IsEqual(r.evento, pName, true));
            string varEvtDate = string.Empty;
            foreach (var varConhecItem in varConhecList)
            {
                System.DateTime varPointDate = DateTime.Now;
                // Dates containing "/" are read by funcGetUsdDate, others by funcGetDateTime. Each
                // match overwrites the previous one, so the last event listed wins.
                if (util.fiscal.io.clsFunction.Contains(varConhecItem.dataEHoraDoEvento, "/"))
                    varPointDate = util.fiscal.io.clsFunction.funcGetUsdDate(varConhecItem.dataEHoraDoEvento);
                else
                    varPointDate = util.fiscal.io.clsFunction.funcGetDateTime(varConhecItem.dataEHoraDoEvento);
                varEvtDate = varPointDate.ToString("yyyy.MM.dd");
            }

            return varEvtDate;
        }

        /// <summary>
        /// Site counterpart, reading each match's timestamp with funcGetDateTime; the last match
        /// wins here as well.
        /// </summary>
        private string funcGetSiteEvtDateByEvtName(Siscomex.DueSiteDetailModel pclsDueSite, string pName)
        {
            if (pclsDueSite == null)
                return string.Empty;
            if (util.fiscal.io.clsFunction.IsEmpty(pName))
                return string.Empty;

            if (pclsDueSite.listaHistorico == null)
                pclsDueSite.listaHistorico = new List<Siscomex.DueSiteDetailListaHistorico>();

            var varConhecList = pclsDueSite.listaHistorico
                .Where(r => util.fiscal.io.clsFunction.IsEqual(r.evento, pName, true));

            string varEvtDate = string.Empty;
            foreach (var varConhecItem in varConhecList)
            {
                System.DateTime varPointDate = util.fiscal.io.clsFunction.funcGetDateTime(varConhecItem.timestamp);
                varEvtDate = varPointDate.ToString("yyyy.MM.dd");
            }

            return varEvtDate;
        }

        /// <summary>
        /// Nature of operation from the item's CFOP: "0" if it is in the direct-export list
        /// parameter, "1" if it is in the indirect list, "" otherwise. The direct list is checked
        /// first, so a CFOP in both lists gives "0".
        /// </summary>
        private async Task<string> funcGetNatOperAsync(Siscomex.DueApiItem pclsDueApiItemModel)
        {
            if (pclsDueApiItemModel == null)
                return string.Empty;

            string varListaDireta = await _clsDataParam.funcGetAsync("Exp-Dir-NFe-Mae-Cfop-List");
            string varListaInderita = await _clsDataParam.funcGetAsync("Exp-Ind-NFe-Mae-Cfop-List");

            string varNatOper = string.Empty;

            if (pclsDueApiItemModel.itemDaNotaFiscalDeExportacao == null)
                return string.Empty;

            if (util.fiscal.io.clsFunction.Contains(varListaDireta, pclsDueApiItemModel.itemDaNotaFiscalDeExportacao.cfop))
                return "0";

            if (util.fiscal.io.clsFunction.Contains(varListaInderita, pclsDueApiItemModel.itemDaNotaFiscalDeExportacao.cfop))
                return "1";

            return varNatOper;
        }

        /// <summary>
        /// Document version: intersects the document's CFOPs with the parameter lists. Any overlap
        /// with the direct list gives "0"; failing that, overlap with the indirect list gives "1";
        /// failing that, overlap with the remittance list gives "1"; otherwise "".
        /// </summary>
        private async Task<string> funcGetNatOperAsync(data.fiscal.io.Document pclsDoc)
        {
            if (pclsDoc == null)
                return string.Empty;

            if (util.fiscal.io.clsFunction.IsEmpty(pclsDoc.CFOPList))
                return string.Empty;

            var varDocCfopList = Siscomex.clsComexCodes.funcGetDocCfopList(pclsDoc.CFOPList);
            if (varDocCfopList.Count <= 0)
                return string.Empty;

            string varListaFilDiretaMae = await _clsDataParam.funcGetAsync("Exp-Dir-NFe-Mae-Cfop-List");
            var varFilDirCfopList = Siscomex.clsComexCodes.funcGetDocCfopList(varListaFilDiretaMae);
            string varListaFilInderitaMae = await _clsDataParam.funcGetAsync("Exp-Ind-NFe-Mae-Cfop-List");
            var varFilIndCfopList = Siscomex.clsComexCodes.funcGetDocCfopList(varListaFilInderitaMae);

            string varListaFilDiretaRem = await _clsDataParam.funcGetAsync("Exp-Dir-NFe-Reme-Cfop-List");
            string varListaFilInderitaRem = await _clsDataParam.funcGetAsync("Exp-Ind-NFe-Reme-Cfop-List");
            var varRemessaFilIndCfopList = Siscomex.clsComexCodes.funcGetDocCfopList(varListaFilInderitaRem+ "," + varListaFilInderitaRem);

            string varNatOper = string.Empty;

            if (varDocCfopList.Intersect(varFilDirCfopList).Any())
                varNatOper = "0";
            else if (varDocCfopList.Intersect(varFilIndCfopList).Any())
                varNatOper = "1";
            else
            {
                if (varDocCfopList.Intersect(varRemessaFilIndCfopList).Any())
                    varNatOper = "1";
            }

            return varNatOper;
        }

        private async Task<string> funcGetNatOperAsync(Siscomex.DueSiteDetailListaInfoItemDue pclsDueSiteItemModel)
        {
            if (pclsDueSiteItemModel == null)
                return string.Empty;

            string varListaDireta = await _clsDataParam.funcGetAsync("Exp-Dir-NFe-Mae-Cfop-List");
            string varListaInderita = await _clsDataParam.funcGetAsync("Exp-Ind-NFe-Mae-Cfop-List");

            string varNatOper = string.Empty;

            if (pclsDueSiteItemModel.itemNotaFiscalExportacao == null)
                return string.Empty;

            if (util.fiscal.io.clsFunction.Contains(varListaDireta, pclsDueSiteItemModel.itemNotaFiscalExportacao.cfop))
                return "0";

            if (util.fiscal.io.clsFunction.Contains(varListaInderita, pclsDueSiteItemModel.itemNotaFiscalExportacao.cfop))
                return "1";

            return varNatOper;
        }

        /// <summary>
        /// Returns the value from clsFunction.funcGetValue with each '.' replaced by ','; for
        /// example, "1234.56" becomes "1234,56".
        /// </summary>
        private string funcGetValor(dynamic pValue)
        {
            dynamic varObjValue = util.fiscal.io.clsFunction.funcGetValue(pValue);
            varObjValue = varObjValue.Replace(".", ",");
            varObjValue = string.Format("{0:#,####}", varObjValue);

            System.Globalization.NumberFormatInfo varclsNumberDecimal =
                System.Globalization.NumberFormatInfo.GetInstance(_CurrentCulture);

            varObjValue.Replace(varclsNumberDecimal.CurrencyDecimalSeparator.ToString(), ",");
            return varObjValue;
        }

        /// <summary>
        /// Fixed list of thirteen portal roles. The Type values are what funcConnectAsync can send
        /// as Role-Type, with "IMPEXP" as its default.
        /// </summary>
        public List<clsComexApi.clsProfile> funcGetProfileList()
        {
            return new List<clsProfile>()
            {
                new clsProfile("IMPEXP", "Declarante importador / exportador", "X", ""),
                new clsProfile("DEPOSIT", "Depositário", "X", "X"),
                new clsProfile("OPERPORT", "Operador Portuário", "X", "X"),
                new clsProfile("TRANSPORT", "Transportador", "X", "X"),
                new clsProfile("TRANSPEST", "PF – Representante de TETI", "X", ""),
                new clsProfile("AGECARGA", "Agente de Carga", "X", ""),
                new clsProfile("AGEREMESS", "Remessa Expressa / Correio", "X", ""),
                new clsProfile("AJUDESPAC", "Ajudante de Despachante", "X", ""),
                new clsProfile("INSTFINANC", "Instituição Financeira", "X", ""),
                new clsProfile("CONTATOOEA", "Ponto de Contato OEA", "X", ""),
                new clsProfile("RESPLEGAL", "Responsável Legal OE", "X", ""),
                new clsProfile("HABILITAD", "Habilitador", "X", ""),
                new clsProfile("TERCEIROS", "Terceiros(Outros Intervenientes)", "", "X")
            };
        }

        #endregion

        #endregion

        #region Functions Private

        /// <summary>
        /// GET with the current session: Set-Token goes as Authorization and as the JWTPCMX_USR
        /// cookie, and the CSRF token as X-CSRF-Token. On success it returns "Content" (the body)
        /// and "CookieData" (Set-Cookie). On a WebException, HTTP 401 drops the cached tokens and
        /// clears IsConnected, the message is built from the error body, and UserCancel is set when
        /// that message contains "PUCX-ER1001".
        /// </summary>
        private async Task<clsReturn> funcGetDataAsync(string pUrlDest)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varRequestTest = (HttpWebRequest)WebRequest.Create(pUrlDest);
                varRequestTest.ContentType = "application/json";
                varRequestTest.Headers.Add("Authorization", _SetToken);
                varRequestTest.Headers.Add("X-CSRF-Token", _XCSRFToken);
                varRequestTest.UserAgent = _UserAgent;
                varRequestTest.Headers.Add("Cookie", "JWTPCMX_USR=" + _SetToken);
                varRequestTest.Method = "GET";

                // A non-success status throws WebException here and is handled in the catch below.
                var varResponse = await varRequestTest.GetResponseAsync();

                using (HttpWebResponse varHttpResponse = (HttpWebResponse)varResponse)
                {
                    // Renovar cache com novos tokens quando fornecidos
                    funcRenewTokenInCache(varHttpResponse);

                    // Set-Cookie is kept for funcGetDossieDataByJsonUrlAsync, which posts back
                    // with the page's cookies.
                    varclsReturnFunc.AddValue("CookieData", varHttpResponse.Headers["Set-Cookie"]);

                    using (Stream varRespStream = varHttpResponse.GetResponseStream())
                    {
                        // A StreamReader without an explicit encoding reads UTF-8 unless a
                        // byte-order mark says otherwise.
                        using (StreamReader varReader = new StreamReader(varRespStream))
                        {
                            string varStrResult = await varReader.ReadToEndAsync();
                            varclsReturnFunc.AddValue("Content", varStrResult);
                        }
                    }
                }
            }
            catch (WebException ex)
            {
                // Invalidar cache se receber erro de autenticação
                HttpWebResponse varHttpErrorResponse = ex.Response as HttpWebResponse;
                // Only 401 clears the session; other HTTP errors keep the tokens.
                if (varHttpErrorResponse != null && varHttpErrorResponse.StatusCode == HttpStatusCode.Unauthorized)
                {
                    funcInvalidateTokenCache(_CurrentCertSerial);
                    _IsConnected = false;
                }

                clsMessage varclsMsgApi = await funcGetApiRetStatusAsync(ex);
                varclsReturnFunc.UserCancel = util.fiscal.io.clsFunction.Contains(varclsMsgApi.Message, "PUCX-ER1001", true);
                varclsReturnFunc.AddMessage(varclsMsgApi);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Downloads a dossier file. The JSON gives a relative page URL (urlAbrirDossie, else
        /// urlDossie). The page is fetched with the session, its JSF ViewState is read from the
        /// HTML, and the same URL is posted as multipart form data with the page's cookies to
        /// trigger the download. The file comes back as "MemoryStream" and the Content-Disposition
        /// header as "DispContent".
        /// </summary>
        private async Task<clsReturn> funcGetDossieDataByJsonUrlAsync(string pJsonUrl)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (util.fiscal.io.clsFunction.IsEmpty(pJsonUrl))
                    return varclsReturnFunc;

                JObject varJDossieSite_01 = JObject.Parse(pJsonUrl);
                string varUrlDossie = util.fiscal.io.clsFunction.funcGetValue((string)varJDossieSite_01["urlAbrirDossie"], "");
                if (util.fiscal.io.clsFunction.IsEmpty(varUrlDossie))
                    varUrlDossie = util.fiscal.io.clsFunction.funcGetValue((string)varJDossieSite_01["urlDossie"], "");
                if (util.fiscal.io.clsFunction.IsEmpty(varUrlDossie))
                    return varclsReturnFunc;

                // The dossier URL is relative, so it is joined to the server root with a "/".
                string varDestUrl = _ComexServerUrl + "/" + varUrlDossie;
                varclsReturnFunc = await funcGetDataAsync(varDestUrl);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                string varDossieSiteHtml = varclsReturnFunc.GetValue("Content");
                if (util.fiscal.io.clsFunction.IsEmpty(varDossieSiteHtml))
                    return varclsReturnFunc;

                // Without Set-Cookie from the page, the form post would have no session, so the
                // method stops.
                string varCookieData = varclsReturnFunc.GetValue("CookieData");
                if (util.fiscal.io.clsFunction.IsEmpty(varCookieData))
                    return varclsReturnFunc;

                HtmlAgilityPack.HtmlDocument varclsHtmlDoc = funcGetHtmlDoc(varDossieSiteHtml);

                Dictionary<string, string> varMapItems = new Dictionary<string, string>()
                {
                    { "formPrincipal", "formPrincipal" }
                };

                // The ViewState value must be echoed back for the JSF server to accept the post.
                string javaxFacesValue = funcGetValue(varclsHtmlDoc, "javax.faces.ViewState", "Value");
                varMapItems.Add("javax.faces.ViewState", javaxFacesValue);
                // Each form field's value repeats its own name.
                varMapItems.Add("formPrincipal:j_idt28", "formPrincipal:j_idt28");

                // The post carries only the page's cookies, with no Authorization or CSRF header.
                var varRequest = (HttpWebRequest)WebRequest.Create(varDestUrl);
                varRequest.UserAgent = _UserAgent;
                varRequest.Headers.Add("Cookie", varCookieData);
                varRequest.Method = "POST";

                var varBoundary = funcGetBoundary();
                varRequest.ContentType = "multipart/form-data; boundary=" + varBoundary;

                List<MimePart> varMimePartList = new List<MimePart>();
                foreach (KeyValuePair<string, string> varItem in varMapItems)
                {
                    MimePart varMimeItem = new MimePart();
                    varMimeItem.Headers["Content-Disposition"] = "form-data; name=\"" + varItem.Key + "\"";
                    varMimeItem.Data = new MemoryStream(Encoding.UTF8.GetBytes(varItem.Value));
                    varMimePartList.Add(varMimeItem);
                }

                // ContentLength must be known before anything is written. It is the sum of each
                // part's header bytes, data bytes and trailing CRLF, plus the closing boundary.
                byte[] varFooterData = Encoding.UTF8.GetBytes("--" + varBoundary + "--\r\n");
                long varContentLength = 0;
                foreach (MimePart varMimeItem in varMimePartList)
                {
                    // GenerateHeaderFooterData also fills each part's Header bytes, so it has to
                    // run before the write loop.
                    varContentLength = varContentLength + (varMimeItem.GenerateHeaderFooterData(varBoundary));
                }

                varRequest.ContentLength = varContentLength + varFooterData.Length;
                byte[] buffer = new byte[8192];
                byte[] varBufFields = Encoding.UTF8.GetBytes("\r\n");

                using (Stream varReqStream = varRequest.GetRequestStream())
                {
                    // The write order matches the length computed above: header, data and CRLF for
                    // each part, then the footer.
                    foreach (MimePart varMimeItem in varMimePartList)
                    {
                        varReqStream.Write(varMimeItem.Header, 0, varMimeItem.Header.Length);
                        int read;
                        while ((read = varMimeItem.Data.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            varReqStream.Write(buffer, 0, read);
                        }
                        // Each part's data stream is disposed once copied into the request.
                        varMimeItem.Data.Dispose();

                        varReqStream.Write(varBufFields, 0, varBufFields.Length);
                    }
                    varReqStream.Write(varFooterData, 0, varFooterData.Length);
                }

                using (HttpWebResponse varResponse = (HttpWebResponse)await varRequest.GetResponseAsync())
                {
                    // funcSaveDossieDataFromSiteAsync reads the dossier number from this header.
                    varclsReturnFunc.AddValue("DispContent", varResponse.Headers["content-disposition"]);

                    using (Stream varRespStream = varResponse.GetResponseStream())
                    {
                        MemoryStream varMemoryStream = new MemoryStream();
                        // Copied into memory so the file outlives the response;
                        // funcSaveDossieDataFromSiteAsync stores it and disposes it.
                        varRespStream.CopyTo(varMemoryStream);

                        varclsReturnFunc.AddValue("MemoryStream", varMemoryStream);
                    }
                }

            }
            catch (WebException ex)
            {
                clsMessage varclsMsgApi = await funcGetApiRetStatusAsync(ex);
                varclsReturnFunc.UserCancel = util.fiscal.io.clsFunction.Contains(varclsMsgApi.Message, "PUCX-ER1001", true);
                varclsReturnFunc.AddMessage(varclsMsgApi);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The boundary is 27 dashes followed by the current tick count in hexadecimal, so it
        /// changes over time.
        /// </summary>
        private string funcGetBoundary()
        {
            return "---------------------------" + DateTime.Now.Ticks.ToString("x");
        }

        /// <summary>
        /// Returns null for empty HTML; funcGetValue then returns null too.
        /// </summary>
        private HtmlAgilityPack.HtmlDocument funcGetHtmlDoc(string pHtmlCode)
        {
            if (string.IsNullOrEmpty(pHtmlCode))
                return null;

            HtmlAgilityPack.HtmlDocument varHtmlDoc = new HtmlAgilityPack.HtmlDocument();
            varHtmlDoc.LoadHtml(pHtmlCode);

            return varHtmlDoc;
        }

        /// <summary>
        /// Returns the named attribute of the element with the given id, or null when the document,
        /// the element or the attribute is missing.
        /// </summary>
        private string funcGetValue(HtmlAgilityPack.HtmlDocument pclsHtmlDoc, string pElemntId, string pAtribute)
        {
            if (pclsHtmlDoc == null)
                return null;

            HtmlAgilityPack.HtmlNode varHtmlNode = pclsHtmlDoc.GetElementbyId(pElemntId);
            if (varHtmlNode == null)
                return null;

            HtmlAgilityPack.HtmlAttribute varHtmlAttr = varHtmlNode.Attributes[pAtribute];
            if (varHtmlAttr == null)
                return null;

            return varHtmlAttr.Value;
        }


        #endregion

        /// <summary>
        /// One multipart/form-data part. Set Data and Headers, then call GenerateHeaderFooterData
        /// before writing Header.
        /// </summary>
        private class MimePart
        {
            private NameValueCollection _headers = new NameValueCollection();

            public NameValueCollection Headers
            {
                get { return _headers; }
            }

            public byte[] Header { get; protected set; }

            /// <summary>
            /// Builds "--boundary", then each header as "Name: value", then a blank line, and
            /// stores the UTF-8 bytes in Header. It returns the Header length plus the Data length
            /// plus 2 for the CRLF written after the data. Data must be set first, because its
            /// Length is read here.
            /// </summary>
            public long GenerateHeaderFooterData(string boundary)
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.Append("--");
                stringBuilder.Append(boundary);
                // AppendLine ends each line with Environment.NewLine.
                stringBuilder.AppendLine();
                foreach (var key in _headers.AllKeys)
                {
                    stringBuilder.Append(key);
                    stringBuilder.Append(": ");
                    stringBuilder.AppendLine(_headers[key]);
                }
                stringBuilder.AppendLine();

                Header = Encoding.UTF8.GetBytes(stringBuilder.ToString());

                return Header.Length + Data.Length + 2;
            }

            public Stream Data { get; set; }
        }
    }
}
