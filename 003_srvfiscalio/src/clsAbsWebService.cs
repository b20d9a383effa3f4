using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using srv.fiscal.io.SecureTransport;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Base of the tax-authority transports (clsDFeWebService SOAP, clsNFSeWebService REST): the
    /// endpoint row of a service, the relay through the product's API, the NSU gap check after a
    /// distribution pass and the wording of connection errors.
    /// </summary>
    public abstract class clsAbsWebService
    {
        #region [ PROPRIEDADES ]

        protected FilialView _Filial;
        protected X509Certificate2 _Certificado;
        protected clsDataParameter _clsDataParam = new clsDataParameter();
        protected clsXmlHelper _clsXmlHelper = new clsXmlHelper();
        static protected clsDataConfig _clsDataConfig = new clsDataConfig();

        #endregion

        protected async Task<Configuration> funcGetConfigAsync()
        {
            return await _clsDataConfig.funcGetItemByKeyAsync();
        }

        #region [ WEBSERVICE ]

        /// <summary>
        /// The WebService row (value "WebService") of a service for a state and document type, in
        /// the branch's environment. A missing row or address is an error: the endpoints are data.
        /// </summary>
        public async Task<clsReturn> funcGetWebServiceAsync(string pService, string pEstado, string pDocType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                WebService varclsWebService = await new clsDataWebService().funcGetItemAsync(pService, pEstado, pDocType, _Filial?.Environment);
                if (varclsWebService == null || clsFunction.IsEmpty(varclsWebService.WBSADR))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999",
                        "Serviço " + pService + " (" + pDocType + ") não cadastrado para o estado " + pEstado + "."));
                    return varclsReturnFunc;
                }
                varclsReturnFunc.AddValue(new clsValue("WebService", varclsWebService));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        #endregion

        #region [ NSU ]

        /// <summary>
        /// After a distribution pass: every NSU missing between the point asked for (or the first
        /// one received) and the highest one received is queued as a CONSULTA-NSU-FALTANTE task.
        /// Only a local scan asks SEFAZ for single NSUs. The pass result is returned with what the
        /// queueing added.
        /// </summary>
        public async Task<clsReturn> funcProcessNSUListAsync(clsReturn pclsReturn, string pDocType, long pNsuPoint, bool pLocalScan)
        {
            clsReturn varclsReturnFunc = pclsReturn ?? new clsReturn();
            try
            {
                if (!pLocalScan || _Filial == null)
                    return varclsReturnFunc;

                List<long> varNsuList = funcGetNsuList(varclsReturnFunc);
                if (varNsuList.Count == 0)
                    return varclsReturnFunc;

                long varFirst = pNsuPoint > 0 ? pNsuPoint + 1 : varNsuList.Min();
                long varLast = varNsuList.Max();
                HashSet<long> varReceived = new HashSet<long>(varNsuList);
                clsTaskScheduler varclsScheduler = new clsTaskScheduler();
                for (long varNsu = varFirst; varNsu < varLast; varNsu++)
                {
                    if (varReceived.Contains(varNsu))
                        continue;
                    clsReturn varclsRetTask = await varclsScheduler.funcAddTaskToConsultaNsuNumberAsync(_Filial, pDocType, varNsu);
                    if (varclsRetTask.HasError)
                        varclsReturnFunc.AddRange(varclsRetTask.Messages);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// The highest NSU among the documents saved in a pass (values "NSU"), 0 when none.
        /// </summary>
        protected long funcGetLastNsuOnXml(clsReturn pclsReturn)
        {
            List<long> varNsuList = funcGetNsuList(pclsReturn);
            return varNsuList.Count == 0 ? 0 : varNsuList.Max();
        }

        private static List<long> funcGetNsuList(clsReturn pclsReturn)
        {
            if (pclsReturn?.Values == null)
                return new List<long>();
            return pclsReturn.Values
                .Where(r => clsFunction.IsEqual(r.Name, "NSU"))
                .Select(r => clsFunction.funcConvStrToLong(clsFunction.funcGetValue(r.Value?.ToString(), "")))
                .Where(r => r > 0)
                .ToList();
        }

        #endregion

        #region [ API ]

        /// <summary>
        /// Sends the request XML to the product's API, which relays it to the address and returns
        /// the tax authority's reply (value "DocResponse").
        /// </summary>
        protected async Task<clsReturn> funcApiRequestAsync(WebService pclsWebService, string pUrlAddress, string pServiceXml)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                DFeModel varclsModel = new DFeModel
                {
                    clsWebService = pclsWebService,
                    RequestAddress = pUrlAddress,
                    RequestContent = pServiceXml
                };
                varclsReturnFunc = await new clsDFeService().funcPostAsync(varclsModel);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                DFeModel varclsResponse = varclsReturnFunc.GetObject("Object") as DFeModel;
                if (varclsResponse == null || clsFunction.IsEmpty(varclsResponse.ResponseContent))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Resposta da SEFAZ não retornada pela API. " + pUrlAddress));
                    return varclsReturnFunc;
                }

                XmlDocument varDocResponse = new XmlDocument { PreserveWhitespace = true };
                varDocResponse.LoadXml(varclsResponse.ResponseContent);
                varclsReturnFunc.AddValue(new clsValue("DocResponse", varDocResponse));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        #endregion

        #region [ MENSAGENS ]

        /// <summary>
        /// When the request ended in error, one error naming the address, the transport used, the
        /// attempts made and the data sent, so the failed connection can be diagnosed. Empty
        /// otherwise.
        /// </summary>
        protected clsReturn funcBuildSefazConnectionErrorReturn(clsReturn pclsReturn, string pUrlAddress, clsReturn pclsRetTransport, List<string> pAttempts, string pParData)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            if (pclsReturn == null || !pclsReturn.HasError)
                return varclsReturnFunc;

            List<string> varAttempts = pAttempts ?? (pclsRetTransport?.GetObject("TransportAttempts") as List<string>);
            string varMessage = "Falha de comunicação com a SEFAZ. " + clsFunction.funcGetValue(pUrlAddress, "");
            if (pclsRetTransport != null)
                varMessage += " [ " + funcGetProtocolLabel(pclsRetTransport) + " ]";
            string varAttemptText = clsSecureTransportPolicy.funcFormatAttempts(varAttempts);
            if (!clsFunction.IsEmpty(varAttemptText))
                varMessage += Environment.NewLine + "Tentativas :" + Environment.NewLine + varAttemptText;
            if (!clsFunction.IsEmpty(pParData))
                varMessage += Environment.NewLine + pParData;

            varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage));
            return varclsReturnFunc;
        }

        /// <summary>
        /// Adds the messages of pclsSource to pclsTarget when it has any.
        /// </summary>
        public static void funcAddRangeIfHasMessage(clsReturn pclsTarget, clsReturn pclsSource)
        {
            if (pclsTarget == null || pclsSource == null || !pclsSource.HasMessage())
                return;
            pclsTarget.AddRange(pclsSource.Messages);
        }

        /// <summary>
        /// The visible text of an HTML (or XML) reply: title and body without tags, scripts and
        /// extra blanks. Plain text comes back trimmed.
        /// </summary>
        protected string funcGetHtmlText(string pHtml)
        {
            if (clsFunction.IsEmpty(pHtml))
                return string.Empty;
            string varText = Regex.Replace(pHtml, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            varText = Regex.Replace(varText, @"<[^>]+>", " ");
            varText = System.Net.WebUtility.HtmlDecode(varText);
            return Regex.Replace(varText, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Engine and TLS protocol that carried the request ("SChannel Tls12"), from the
        /// transport's EngineUsed/ProtocolUsed values.
        /// </summary>
        protected string funcGetProtocolLabel(clsReturn pclsRetTransport)
        {
            string varEngine = clsFunction.funcGetValue(pclsRetTransport?.GetValue("EngineUsed"), "");
            string varProtocol = clsFunction.funcGetValue(pclsRetTransport?.GetValue("ProtocolUsed"), "");
            int varProtocolNum;
            if (int.TryParse(varProtocol, out varProtocolNum))
                varProtocol = ((System.Net.SecurityProtocolType)varProtocolNum).ToString();
            string varLabel = (varEngine + " " + varProtocol).Trim();
            return clsFunction.IsEmpty(varLabel) ? "sem conexão" : varLabel;
        }

        #endregion
    }
}
