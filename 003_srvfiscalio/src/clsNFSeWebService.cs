/*
 * Queries the NFSe distribution web service and turns its answers into saved documents and status
 * reports. funcRequestAsync builds a GET request, or a JSON POST, signed with the certificate in
 * _Certificado. It sends the request through clsSecureTransport with a 30-second wait.
 * funcMapTransportResponse then turns the raw result into an XML document, a PDF stream, JSON text
 * or a coded message. funcDistInProcessResultAsync reads the processing status and the
 * Erros/Alertas messages from an XML response; when it goes on to processing, it passes each
 * DistribuicaoNSU node through funcProcessNodeListAsync to funcProcessNodeItemAsync, which unzips,
 * saves and, for NFSE items, generates a PDF. funcPostResultToApiAsync reports the same status as
 * a numeric code and text to a scan-installation endpoint, using the branch set once by the
 * constructor.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;
using System.Xml;
using srv.fiscal.io.SecureTransport;

namespace srv.fiscal.io
{
    /// <summary>
    /// _Filial, _Certificado, _clsXmlHelper, _clsDataParam and funcGetConfigAsync are not declared
    /// here and come from the clsAbsWebService base chain.
    /// </summary>
    public class clsNFSeWebService : clsAbsWebService
    {

        /// <summary>
        /// Both values are stored as given. The request path and the save path read them later
        /// without looking them up again.
        /// </summary>
        public clsNFSeWebService(FilialView pclsFilial, X509Certificate2 pclsCert)
        {
            _Filial = pclsFilial;
            _Certificado = pclsCert;
        }

        /// <summary>
        /// Returns an empty clsReturn, with no network call, when the scan was not local or no
        /// InstallId is configured. A blocked SEFAZ connection check returns its own messages.
        /// Otherwise it maps the response status to a code and text and posts them as a
        /// SrvScanInstModel. Exceptions are recorded in the returned clsReturn rather than thrown.
        /// </summary>
        public async Task<clsReturn> funcPostResultToApiAsync(XmlDocument pDocResponse, string pDocType, long pNsuPoint, string pLastScan, bool pLocalScan)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            var varclsService = new clsDFeDistInService();

            try
            {
                if (!pLocalScan)
                    return varclsReturnFunc; // Relatório apenas quando escaneado de forma local.

                Configuration varclsConfig = await funcGetConfigAsync();
                if (clsFunction.IsEmpty(varclsConfig.InstallId))
                    return varclsReturnFunc; // Relatório apenas com instalação configurada.

                // The connection check result replaces the return object, so any message it
                // carries ends the method before anything is posted.
                varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled(null);
                if (varclsReturnFunc.HasMessage())
                    return varclsReturnFunc;

                // Capturar retorno da SEFAZ.
                string varLastStat = _clsXmlHelper.Get(pDocResponse, "", "StatusProcessamento", clsXmlHelper.enReturn.Inner);

                // The scan title is empty here, so alert descriptions are built without the title
                // prefix that functGeAdviseListItem adds otherwise.
                clsReturn varclsAlerts = funcGetAlertList(pDocResponse, "");

                string varMessStat = string.Empty;
                // Uses the same numbers as funcDistInProcessResultAsync: DOCUMENTOS_LOCALIZADOS
                // becomes 138, and NENHUM_DOCUMENTO_LOCALIZADO becomes 137 with the first alert
                // appended. Anything else becomes 9999 with either the first alert or a generic
                // text. For example, an unknown status with one alert described as "Falha" gives
                // LastStat 9999 and Message "Falha".
                if (pDocResponse == null)
                {
                    varLastStat = "9999";
                    varMessStat = "Informação não retornada pela SEFAZ.";
                }
                else if (clsFunction.IsEqual(varLastStat, "DOCUMENTOS_LOCALIZADOS"))
                {
                    varLastStat = "138";
                    varMessStat = "Documentos localizados.";
                }
                else if (clsFunction.IsEqual(varLastStat, "NENHUM_DOCUMENTO_LOCALIZADO"))
                {
                    varLastStat = "137";
                    varMessStat = "Documentos não localizados.";
                    if (varclsAlerts.HasMessage())
                        varMessStat += " " + varclsAlerts.FirstMessage();
                }
                else if (varclsAlerts.HasMessage())
                {
                    varLastStat = "9999";
                    varMessStat = varclsAlerts.FirstMessage();
                }
                else
                {
                    varLastStat = "9999";
                    varMessStat = "Erro não identificado.";
                }

                // Relatório conforme Manual de Integração.
                var varclsEntity = new SrvScanInstModel()
                {
                    CNPJ = _Filial.CNPJ,
                    DocType = pDocType,
                    InstId = varclsConfig.InstallId,
                    NsuPoint = pNsuPoint.ToString(),
                    LastScan = pLastScan,
                    LastStat = varLastStat,
                    Message = varMessStat
                };

                // The post result replaces varclsReturnFunc, so the caller sees only the outcome
                // of the scan-installation call.
                varclsReturnFunc = await varclsService.funcPostScanInstAsync(varclsEntity);
            }
            catch (Exception exFunc)
            {
                varclsReturnFunc.AddException(exFunc);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Sends one request and, on success, returns Values holding DocResponse, PDF-STREAM or
        /// JsonResponse. An empty pJsonContent makes it a GET that accepts text/xml; otherwise it
        /// is a JSON POST. INTERNALSERVERERROR results and errors flagged ActionDone return the
        /// mapped result itself. Other errors are handed to the SEFAZ connection-error builder.
        /// </summary>
        public async Task<clsReturn> funcRequestAsync(string pUrlAddress, WebService pclsWebService, string pJsonContent = "")
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsSecureTransport transport = null;
            try
            {
                varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled(null);
                if (varclsReturnFunc.HasMessage())
                    return varclsReturnFunc;

                // The parameter is read as a number of seconds, and a missing value falls back to
                // 100. The same TimeSpan goes both into the request and into the transport.
                string varWebTimeoutReceived = await _clsDataParam.funcGetAsync("HttpClientRequestTimeout");
                if (clsFunction.IsEmpty(varWebTimeoutReceived))
                    varWebTimeoutReceived = "100";

                // With the default, the transport gets 100 seconds, but the wait below stops
                // waiting after 30 seconds, so the 30-second limit is what the caller experiences.
                TimeSpan varTimeoutReceived = TimeSpan.FromSeconds(clsFunction.funcConvStrToInt(varWebTimeoutReceived));

                // Monta a request segura com todos os campos explícitos.
                clsSecureTransportRequest varTransportRequest = funcBuildSecureTransportRequest(pUrlAddress, pJsonContent, varTimeoutReceived);

                // Cria o transporte seguro usando o certificado da classe.
                transport = new clsSecureTransport(_Certificado, null, varTimeoutReceived);

                // Envia a requisição de forma assíncrona com WaitAsync para impor um hard timeout.
                Task<clsReturn> varTaskRequest = transport.funcSendAsync(varTransportRequest);
                // varclsRetTransport must be mapped before the transport buffers are released,
                // because the mapping reads Body and BodyBytes from it.
                clsReturn varclsRetTransport;
                // When the wait reports that the send has not finished, a warning result is built
                // in its place. That result carries no StatusCode, Headers or Body for the mapping
                // to read.
                if (!await varTaskRequest.WaitAsync(TimeSpan.FromSeconds(30)))
                {
                    varclsRetTransport = new clsReturn();
                    varclsRetTransport.AddMessage(new clsMessage("W", "9999", "Tente novamente. Tempo de resposta superior a 30 segundos."));
                }
                else
                {
                    // .Result is read only on the branch where the wait reported the task as
                    // finished.
                    varclsRetTransport = varTaskRequest.Result;
                }

                // Converte o retorno do SecureTransport para o contrato esperado pelo resto do código.
                clsReturn varclsRetContent = funcMapTransportResponse(varclsRetTransport, pUrlAddress);
                
                // Libera os buffers do SecureTransport
                clsSecureTransportPolicy.funcReleaseTransportBuffers(varclsRetTransport);

                // Houve falha na requisição Web
                if (varclsRetContent.funcHasNumber("INTERNALSERVERERROR"))
                    return varclsRetContent;

                // Verificar se houve falha na request web
                if (varclsRetContent.HasError)
                {
                    // The error messages are copied first. ActionDone on an error result comes
                    // from the 429 or 401/403 branches of funcMapTransportResponse; in that case
                    // the mapped result is returned as it is and the connection-error builder is
                    // skipped.
                    varclsReturnFunc.AddRange(varclsRetContent.Messages);
                    if (varclsRetContent.ActionDone)
                        return varclsRetContent;
                }
                else
                {
                    // Verificar se houve falha na request Soap
                    clsReturn varclsRetSoap = await clsSecureTransportPolicy.funcSyncWebServiceProtocolAsync(pclsWebService, varclsRetTransport);
                    // On the success path, protocol-level faults found in the raw transport result
                    // are added before the mapped Values and messages. This lets the caller find
                    // the payload together with any warnings.
                    clsAbsWebService.funcAddRangeIfHasMessage(varclsReturnFunc, varclsRetSoap);

                    // Retornar Success que pode ou não possui mensagem de alerta.
                    varclsReturnFunc.AddRange(varclsRetContent.Values);
                    varclsReturnFunc.AddRange(varclsRetContent.Messages);
                    return varclsReturnFunc;
                }

                // Avalia possíveis erros de conexão com a SEFAZ.
                clsReturn varclsRetConnectErr = funcBuildSefazConnectionErrorReturn(varclsReturnFunc, pUrlAddress, varclsRetTransport, null, null );
                // Reached only for errors without ActionDone. varclsReturnFunc already holds the
                // mapped messages and is passed in along with the raw transport result.
                clsAbsWebService.funcAddRangeIfHasMessage(varclsReturnFunc, varclsRetConnectErr);
            }
            catch (Exception exFunc)
            {
                varclsReturnFunc.AddException(exFunc);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Example: pJsonContent "{}" gives a POST with a 2-byte UTF-8 body, and both Content-Type
        /// and Accept set to application/json. An empty string gives a GET with Accept text/xml.
        /// Redirects are always followed. The pt-BR header is added to the Headers collection that
        /// the request object already creates.
        /// </summary>
        private clsSecureTransportRequest funcBuildSecureTransportRequest(string pUrl, string pJsonContent, TimeSpan pTimeout)
        {
            bool varHasBody = !clsFunction.IsEmpty(pJsonContent);

            return new clsSecureTransportRequest()
            {
                Url = pUrl,
                Method = varHasBody ? "POST" : "GET",
                Body = varHasBody ? Encoding.UTF8.GetBytes(pJsonContent) : null,
                ContentType = varHasBody ? "application/json" : null,
                Accept = varHasBody ? "application/json" : "text/xml",
                Certificate = _Certificado,
                Timeout = pTimeout,
                AllowAutoRedirect = true,
                Headers = { ["Accept-Language"] = "pt-BR" }
            };
        }

        /// <summary>
        /// The order matters. First, a transport error with no body ends here. Next, a recognised
        /// Content-Type takes precedence over the status code, so an XML fault sent with HTTP 500
        /// comes back as DocResponse, not as INTERNALSERVERERROR. Only after that are 500, 429 and
        /// 401/403 checked, and what is left is reported from the body or the status line.
        /// </summary>
        private clsReturn funcMapTransportResponse(clsReturn pclsRetTransport, string pUrlAddress)
        {
            clsReturn varclsRetMapped = new clsReturn();
            string varMsgFunc;
            clsMessage varMsgErr;

            if (pclsRetTransport == null)
            {
                varMsgFunc = "SecureTransport returned a null response. " + pUrlAddress;
                varclsRetMapped.AddMessage(new clsMessage("E", "9999", varMsgFunc));
                return varclsRetMapped;
            }
            // A missing StatusCode, or one that is not an int, reads as 0, which also suppresses
            // the final HTTP status message.
            int varStatusCode = funcGetStatusCode(pclsRetTransport);
            string varStatusDescription = clsFunction.funcGetValue(pclsRetTransport.GetValue("StatusDescription"));

            // Content-Type is looked up by its exact key through TryGetValue, so a header in other
            // casing is found only if the dictionary's comparer ignores case.
            Dictionary<string, string> varResponseHeaders = pclsRetTransport.GetObject("Headers") as Dictionary<string, string>;
            string varResponseBody = pclsRetTransport.GetValue("Body");
            byte[] varResponseBytes = pclsRetTransport.GetObject("BodyBytes") as byte[];
            string varContentType = funcGetHeaderValue(varResponseHeaders, "Content-Type");

            // Avalia erros de transporte
            if (pclsRetTransport.HasError)
            {
                // A transport error that still carries bytes falls through, so its body can still
                // be routed or shown.
                if (varResponseBytes == null || varResponseBytes.Length == 0)
                {
                    // Sem conteúdo: propaga as mensagens do SecureTransport.
                    foreach (clsMessage varMsgItem in pclsRetTransport.Messages)
                        varclsRetMapped.AddMessage(varMsgItem);
                    return varclsRetMapped;
                }
            }

            // Roteia a resposta baseada no Content-Type retornado pela SEFAZ.
            clsReturn varclsRouted = funcRouteByContentType(varContentType, varResponseBody, varResponseBytes);
            // If routing threw, ActionDone is false and the exception messages in varclsRouted are
            // discarded; mapping then continues from the status code.
            if (varclsRouted.ActionDone)
                return varclsRouted; // Content-Type tratado (XML, PDF ou JSON)

            // Valida status code HTTP.
            if (varStatusCode == 500)
            {
                string varMessage = clsFunction.IsEmpty(varStatusDescription) ? "Internal Server Error" : varStatusDescription;
                // funcRequestAsync looks for the number INTERNALSERVERERROR and returns such a
                // result untouched.
                varclsRetMapped.Add("E", "INTERNALSERVERERROR", varMessage + ". " + pUrlAddress);
                return varclsRetMapped;
            }

            if (varStatusCode == 429)
            {
                varclsRetMapped.ActionDone = true; // Não incrementar as tentativas.
                varclsRetMapped.Add("E", "656", "Consumo Indevido. Muitas solicitações. Http Status 429.");
                return varclsRetMapped;
            }

            if (varStatusCode == 401 || varStatusCode == 403)
            {
                // ActionDone makes funcRequestAsync return this result at once instead of passing
                // it to the connection-error builder.
                varclsRetMapped.ActionDone = true;
                string varMsgErrAccess = string.Format("Certificado inválido ou revogado. Status {0} : Acesso negado pela SEFAZ.", varStatusCode);
                varMsgErr = new clsMessage("E", "9999", varMsgErrAccess);
                varclsRetMapped.AddMessage(varMsgErr);
                return varclsRetMapped;
            }

            // Preserva erros de transporte que ainda não foram tratados.
            if (pclsRetTransport.HasError)
            {
                // This step comes after the status checks, so for 500, 429, 401 and 403 the
                // transport's own messages are replaced by the single mapped message.
                foreach (clsMessage varMsgItem in pclsRetTransport.Messages)
                    varclsRetMapped.AddMessage(varMsgItem);           
            }

            // Fallback to body as a warning/info
            string varBodyFallback = clsFunction.funcGetValue(varResponseBody);
            // A non-empty body is shown as a warning even with status 200 when the Content-Type
            // was missing or was not XML, PDF or JSON.
            if (!clsFunction.IsEmpty(varBodyFallback))
            {
                varMsgFunc = varBodyFallback;
                varMsgErr = new clsMessage("W", "9999", varMsgFunc);
                varclsRetMapped.AddMessage(varMsgErr);
            }
            else if (clsFunction.IsEmpty(varclsRetMapped.FirstErrorMessage()) && varStatusCode > 0)
            {
                // Sem mensagem de erro nem body: reporta o status HTTP.
                string varHttpMsg = clsFunction.IsEmpty(varStatusDescription)
                    ? string.Format("HTTP {0}", varStatusCode) : varStatusDescription;
                // Example: status 404 with an empty body and no description gives warning number
                // "404" with the text "HTTP 404". If transport error messages were copied above,
                // FirstErrorMessage is not empty and this message is not added.
                varclsRetMapped.AddMessage(new clsMessage("W", varStatusCode.ToString(), varHttpMsg));
            }

            return varclsRetMapped;
        }

        /// <summary>
        /// Matches by substring, ignoring case, and checks xml, then pdf, then json. For example,
        /// "application/soap+xml; charset=utf-8" becomes an XML document. ActionDone true marks the
        /// response as handled; an empty or unlisted Content-Type leaves it false.
        /// </summary>
        private static clsReturn funcRouteByContentType(string pContentType, string pBody, byte[] pBodyBytes)
        {
            clsReturn varclsRetRoute = new clsReturn();

            if (clsFunction.IsEmpty(pContentType))
                return varclsRetRoute;

            try
            {
                if (clsFunction.Contains(pContentType, "xml", true))
                {
                    // Loading from the bytes lets the document's BOM or XML declaration decide how
                    // it is decoded. Null bytes become an empty stream, whose Load throws and is
                    // caught below.
                    var varXmlDocKnow = new XmlDocument { PreserveWhitespace = true };
                    using (MemoryStream stream = new MemoryStream(pBodyBytes ?? new byte[0]))
                        varXmlDocKnow.Load(stream);

                    varclsRetRoute.AddValue("DocResponse", varXmlDocKnow);
                    varclsRetRoute.ActionDone = true;
                    return varclsRetRoute;
                }

                if (clsFunction.Contains(pContentType, "pdf", true))
                {
                    // The MemoryStream wraps the body bytes and is handed over undisposed, so
                    // whoever reads PDF-STREAM owns it.
                    varclsRetRoute.AddValue("PDF-STREAM", new MemoryStream(pBodyBytes ?? new byte[0]));
                    varclsRetRoute.ActionDone = true;
                    return varclsRetRoute;
                }

                if (clsFunction.Contains(pContentType, "json", true))
                {
                    // JSON is passed on as text and not parsed, so a malformed body still counts
                    // as handled.
                    varclsRetRoute.AddValue("JsonResponse", clsFunction.funcGetValue(pBody));
                    varclsRetRoute.ActionDone = true;
                    return varclsRetRoute;
                }
            }
            catch (Exception exDoc)
            {
                varclsRetRoute.AddException(exDoc);
                varclsRetRoute.ActionDone = false;
            }

            return varclsRetRoute;
        }

        /// <summary>
        /// Only a boxed int is accepted; a long or a string stored under StatusCode yields 0.
        /// </summary>
        private static int funcGetStatusCode(clsReturn pclsRetTransport)
        {
            if (pclsRetTransport == null)
                return 0;

            object varValue = pclsRetTransport.GetObject("StatusCode");
            if (varValue is int)
                return (int)varValue;

            return 0;
        }

        private static string funcGetHeaderValue(Dictionary<string, string> pHeaders, string pName)
        {
            // Returns an empty string when there are no headers, the name is empty or the key is
            // absent, so callers never receive null.
            if (pHeaders == null || clsFunction.IsEmpty(pName))
                return string.Empty;

            string varValue;
            if (!pHeaders.TryGetValue(pName, out varValue))
                return string.Empty;

            return clsFunction.funcGetValue(varValue);
        }

        /// <summary>
        /// Returns early in three cases: a null response (warning 9999),
        /// NENHUM_DOCUMENTO_LOCALIZADO (the alerts, then S/137), and an unknown status with no
        /// alerts (error 9999). Found documents (S/138), or an unknown status that carries alerts,
        /// go on to process every DistribuicaoNSU node and add ultNSU.
        /// </summary>
        public async Task<clsReturn> funcDistInProcessResultAsync(XmlDocument pDocResponse, string pScanTitle, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            try
            {
                string varLastStat = _clsXmlHelper.Get(pDocResponse, "", "StatusProcessamento", clsXmlHelper.enReturn.Inner);
                // Alerts are read before the null check; funcGetAlertList returns an empty result
                // for a null document.
                clsReturn varclsAlerts = funcGetAlertList(pDocResponse, pScanTitle);

                if (pDocResponse == null)
                {
                    varclsReturnFunc.AddMessage(new clsMessage("W", "9999", pScanTitle + ". Informação não retornada pela SEFAZ"));
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEqual(varLastStat, "DOCUMENTOS_LOCALIZADOS"))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("S", "138", pScanTitle + ". Documentos localizados."));
                }
                else if (clsFunction.IsEqual(varLastStat, "NENHUM_DOCUMENTO_LOCALIZADO"))
                {
                    // Se alguma mensagem for informada então informar.
                    if (varclsAlerts.HasMessage())
                        varclsReturnFunc.AddRange(varclsAlerts);
                    varclsReturnFunc.AddMessage(new clsMessage("S", "137", pScanTitle + ". Documentos não localizados."));
                    return varclsReturnFunc;
                }
                else if (varclsAlerts.HasMessage())
                {
                    varclsReturnFunc.AddRange(varclsAlerts);
                }
                else
                {
                    // JsonConvert serialises the whole XmlDocument into JSON text, which goes into
                    // the error message.
                    string varPreXml = JsonConvert.SerializeObject(pDocResponse);
                    string varMessFunc = pScanTitle + ". Erro não identificado. " + varPreXml;
                    varclsReturnFunc.AddError("9999", varMessFunc);
                    return varclsReturnFunc;
                }

                // Alert entries are added through AddWarn, so only other entries in the alert
                // result, such as one recorded from an exception, can stop processing here.
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                // Processar todos os documentos.
                using (XmlNodeList varXmlNodeList = pDocResponse?.GetElementsByTagName("DistribuicaoNSU"))
                    varclsReturnFunc = await funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, true, false, "Sefaz", pBatchNum);

                // Retornar último NSU
                string varLastNsu = funcGetLastNsuOnXml(varclsReturnFunc).ToString();
                // The last NSU is computed from the combined result after every node has been
                // processed.
                varclsReturnFunc.AddValue(new clsValue("ultNSU", varLastNsu));
            }
            catch (Exception exFunc)
            {
                varclsReturnFunc.AddException(exFunc);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Processes the nodes one at a time in document order, awaiting each one. Each item's
        /// result, errors included, is appended to the caller's pclsReturnFunc, which is also the
        /// return value. funcProcessNodeItemAsync catches its own exceptions, so a failing item
        /// does not stop the next.
        /// </summary>
        public async Task<clsReturn> funcProcessNodeListAsync(clsReturn pclsReturnFunc, XmlNodeList pXmlNodeList, bool pZipFormat, bool pRetObject, string pDFeSource, string pBatchNum)
        {
            try
            {
                // Ignora a lista caso esteja vazia.
                if (pXmlNodeList == null)
                    return pclsReturnFunc;

                foreach (XmlNode varXmlNode in pXmlNodeList)
                {
                    // Retornar sucesso com informação.
                    clsReturn varclsErrorReturn = await funcProcessNodeItemAsync(varXmlNode, pZipFormat, pRetObject, pDFeSource, pBatchNum);
                    pclsReturnFunc.AddRange(varclsErrorReturn);
                }
            }
            catch (Exception exFunc)
            {
                pclsReturnFunc.AddException(exFunc);
            }

            return pclsReturnFunc;
        }

        /// <summary>
        /// Reads NSU, ArquivoXml, TipoDocumento and ChaveAcesso from one DistribuicaoNSU element,
        /// reading the configuration again for each item. It builds a typed object through
        /// clsXmlFactory and saves it. A null factory result ends with an empty result. Save errors
        /// return the save result itself; otherwise its Values are kept. For the NFSE type, a PDF
        /// is then generated from ChaveAcesso, and only the errors from that step are added.
        /// </summary>
        private async Task<clsReturn> funcProcessNodeItemAsync(XmlNode pXmlNode, bool pZipFormat, bool pRetObject, string pDFeSource, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Converte o nó para XmlElement para usar o clsXmlHelper
                XmlElement varXmlElement = (XmlElement)pXmlNode;

                // Obter parâmetros da configuração.
                Configuration varclsConfig = await funcGetConfigAsync();

                // Obtem o NSU do XML Interno
                string varNSUGov = _clsXmlHelper.Get(varXmlElement, "DistribuicaoNSU", "NSU", clsXmlHelper.enReturn.Inner);

                string varXmlZip = _clsXmlHelper.Get(varXmlElement, "DistribuicaoNSU", "ArquivoXml", clsXmlHelper.enReturn.Inner);
                string varDocType = _clsXmlHelper.Get(varXmlElement, "DistribuicaoNSU", "TipoDocumento", clsXmlHelper.enReturn.Inner);
                string varDocKey = _clsXmlHelper.Get(varXmlElement, "DistribuicaoNSU", "ChaveAcesso", clsXmlHelper.enReturn.Inner);

                // Descomprimir o XML
                string varXmlString = string.Empty;
                // funcDistInProcessResultAsync always passes true here. With false, the node's
                // OuterXml, including its DistribuicaoNSU wrapper, is parsed as the document.
                if (pZipFormat)
                    varXmlString = clsCompress.funcUnzipText(varXmlZip);
                else
                    varXmlString = pXmlNode.OuterXml;

                var varXmlDoc = clsXmlHandler.funcGetStr(varXmlString);
                var varclsFactoryCloud = new clsXmlFactory();
                var varclsXMLObj = await varclsFactoryCloud.funcGetClassAsync(varclsConfig, varXmlDoc, false);
                // When no class matches the document, the item is skipped and nothing is added.
                if (varclsXMLObj == null)
                    return varclsReturnFunc;

                clsXmlObjOption pclsXmlOption = new clsXmlObjOption()
                {
                    ParFilial = _Filial,
                    ParXmlObject = varXmlDoc,
                    ParChannel = null,
                    ParNSUGov = varNSUGov,
                    ParRetObject = pRetObject,
                    ParXmlJurVal = false,
                    ParDFeSource = pDFeSource,
                    ParBatchNum = pBatchNum
                };

                // Processar XML conforme Tipo de Documento e Origem.
                var varclsRetSaveXml = await varclsXMLObj.funcSaveXmlObjAsync(pclsXmlOption);
                // Returning the save result directly loses nothing, because varclsReturnFunc is
                // still empty at this point.
                if (varclsRetSaveXml.HasError)
                    return varclsRetSaveXml;

                // Only the Values are taken over, so messages from the save step, warnings
                // included, do not reach the caller.
                varclsReturnFunc.Values.AddRange(varclsRetSaveXml.Values);

                // Apenas gerar o PDF da NFSe, locais como ABRASF, é preciso extrair documento da NFSe.
                if (!clsFunction.IsEqual(varDocType, "NFSE"))
                    return varclsReturnFunc;

                clsNFSeDownPdf varclsNFSeDownPdf = new clsNFSeDownPdf(_Filial, varclsXMLObj);
                var varclsRet = await varclsNFSeDownPdf.funcGenerateDANFSeAsync(varDocKey);

                // A PDF failure adds its messages but keeps the saved values, so the caller gets
                // both the saved document data and the PDF error.
                if (varclsRet.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRet);
                }
            }
            catch (Exception exFunc)
            {
                // Retornar por evento de erro de processamento.
                varclsReturnFunc.AddException(exFunc);
            }
            
            return varclsReturnFunc;
        }

        /// <summary>
        /// Collects MensagemProcessamento entries under every Erros element first, then under every
        /// Alertas element, all as warnings, so both lists come back in that order. A null response
        /// gives an empty result.
        /// </summary>
        private clsReturn funcGetAlertList(XmlDocument pDocResponse, string pScanTitle)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pDocResponse == null)
                    return varclsReturnFunc;

                // Obter lista de erros.
                using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("Erros"))
                {
                    foreach (XmlNode varXmlNode in varXmlNodeList)
                    {
                        // Obter avisos retornados
                        clsReturn varclsRetList = functGeAdviseListItem(pScanTitle, varXmlNode);
                        varclsReturnFunc.AddRange(varclsRetList);
                    }
                }

                // Obter lista de alertas.
                using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("Alertas"))
                {
                    foreach (XmlNode varXmlNode in varXmlNodeList)
                    {
                        // Obter avisos retornados
                        clsReturn varclsRetList = functGeAdviseListItem(pScanTitle, varXmlNode);
                        varclsReturnFunc.AddRange(varclsRetList);
                    }
                }
            }
            catch (Exception exFunc)
            {
                varclsReturnFunc.AddException(exFunc);
            }

            return varclsReturnFunc;
        }

        private clsReturn functGeAdviseListItem(string pScanTitle, XmlNode pXmlNode)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                const string cnsAlertCont = "MensagemProcessamento";
                // GetElementsByTagName searches all descendants of the node, so nested
                // MensagemProcessamento elements are included as well.
                using (XmlNodeList varXmlNodeListItem = ((XmlElement)pXmlNode).GetElementsByTagName(cnsAlertCont))
                {
                    foreach (var varXmlNodeItem in varXmlNodeListItem)
                    {
                        XmlElement varXmlElementMessage = (XmlElement)varXmlNodeItem;
                        string varXmlCode = _clsXmlHelper.Get(varXmlElementMessage, "", "cMsg", clsXmlHelper.enReturn.Inner);
                        // Entries with an empty cMsg are skipped. Example: cMsg "E1" and xDesc
                        // "Falha" with the title "Scan" give warning E1 "Scan. Falha".
                        if (!clsFunction.IsEmpty(varXmlCode))
                        {
                            // A missing xDesc becomes an empty string, so with a title the warning
                            // text is just "Title. ".
                            string varxDesc = _clsXmlHelper.Get(varXmlElementMessage, "", "xDesc", clsXmlHelper.enReturn.Inner) ?? "";

                            if (!clsFunction.IsEmpty(pScanTitle))
                                varxDesc = pScanTitle + ". " + varxDesc;

                            //Retornar advertência para permitir processar outra informação em conjunto.
                            varclsReturnFunc.AddWarn(varXmlCode, varxDesc);
                        }
                    }
                }
            }
            catch (Exception exFunc)
            {
                varclsReturnFunc.AddException(exFunc);
            }
            return varclsReturnFunc;
        }

    }

}
