/*
 * Sends one signed NFe event to the SEFAZ NfeRecepcaoEvento service and records the outcome.
 * funcExecuteAsync sets the certificate and resolves the endpoint. It then builds the request with
 * funcGenerateXML, which picks layout 4.00 or 3.10 from the endpoint data, posts it and passes the
 * reply to funcProcessResultAsync. That method checks the batch status, then the event status.
 * Only when both pass does it write cStat and xMotivo onto the event, join the sent evento and the
 * returned retEvento into one procEventoNFe document, and hand that to funcProcessNodeListAsync.
 * The Event given to the constructor supplies tpEvento, nSeqEvento, cOrgao, xEvento and xJust,
 * while the one passed to the builders supplies Chave.
 */
using data.fiscal.io;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFeEvent : clsAbsDFeService, intDocEvent
    {
        /// <summary>
        /// Event from the constructor; funcExecuteAsync passes this same object as pEvent to every
        /// helper, so on that path both names refer to one event.
        /// </summary>
        Event _Event { get; set; }
        /// <summary>
        /// Set by funcExecuteAsync and used again by funcProcessResultAsync, which therefore runs
        /// only after it.
        /// </summary>
        clsDFeWebService _clsApiService;

        public clsNFeEvent(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        /// <summary>
        /// An empty pEvtDate is replaced by the current time in the request, and pBatchNum only
        /// travels to node-list processing. The certificate and endpoint steps stop on any message.
        /// The generate and request steps merge their results and stop only on errors, so warnings
        /// from them stay in the final result.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            //verifica se certificado está válido
            varclsReturnFunc = await funcSetCertificateAsync(_Filial);
            if (varclsReturnFunc.HasMessage())
                return varclsReturnFunc;

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);
            //buscar os endereçoes de servico na receita
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("NfeRecepcaoEvento", _Filial.Estado, "NFe");
            if (varclsReturnFunc.HasMessage())
                return varclsReturnFunc;

            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            //em caso de erro não continua
            clsReturn varclsReturnGenerate = funcGenerateXML(_Event, pEvtDate, varclsWebService);
            // Generation messages are merged before the error check, so the caller sees why no
            // request was sent.
            varclsReturnFunc.AddRange(varclsReturnGenerate);
            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            XmlDocument varDocRequest = varclsReturnGenerate.GetObject<XmlDocument>("DocRequest");
            clsReturn varclsReturnRequest = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnRequest);
            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            XmlDocument varDocResponse = varclsReturnRequest.GetObject<XmlDocument>("DocResponse");

            //em caso de erro continua
            clsReturn varclsReturnProcessResult = await funcProcessResultAsync(varDocRequest,
                                                                               varDocResponse,
                                                                               _Event,
                                                                               pBatchNum,
                                                                               varclsWebService);
            // Result processing is merged whatever it reports, including warnings for a rejected
            // batch or event.
            varclsReturnFunc.AddRange(varclsReturnProcessResult);

            return varclsReturnFunc;
        }

        /// <summary>
        /// A failed batch returns a W message with the batch code and never reads infEvento. Only
        /// when batch and event both pass are cStat and xMotivo written to pEvent and the processed
        /// document built, so a rejected event leaves pEvent's status untouched.
        /// </summary>
        async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocRequest,
                                                     XmlDocument pDocResponse,
                                                     Event pEvent,
                                                     string pBatchNum,
                                                     WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsApiCode = new clsDFeCodes();

            // Verifica o retorno do lote
            string varStatus_CStat_Batch = _clsXmlHelper.Get(pDocResponse,
                                                             "",
                                                             "cStat",
                                                             clsXmlHelper.enReturn.Value);

            string varStatus_xMotivo_Batch = _clsXmlHelper.Get(pDocResponse,
                                                               "",
                                                               "xMotivo",
                                                               clsXmlHelper.enReturn.Value);

            // A missing reply yields a single W 9999 message and nothing else.
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W",
                                                           "9999",
                                                           "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            // IsStatusOKBatch decides which batch codes count as success; any other code stops
            // processing with a W message carrying that code and text.
            if (varclsApiCode.IsStatusOKBatch(varStatus_CStat_Batch))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S",
                                                           varStatus_CStat_Batch,
                                                           varStatus_xMotivo_Batch));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W",
                                                           varStatus_CStat_Batch,
                                                           varStatus_xMotivo_Batch));
                return varclsReturnFunc;
            }

            // Verifica o retorno do evento
            string varStatus_CStat_Event = _clsXmlHelper.Get(pDocResponse,
                                                             "infEvento",
                                                             "cStat",
                                                             clsXmlHelper.enReturn.Value);

            string varStatus_xMotivo_Event = _clsXmlHelper.Get(pDocResponse,
                                                               "infEvento",
                                                               "xMotivo",
                                                               clsXmlHelper.enReturn.Value);

            if (varclsApiCode.IsStatusOKEvent(varStatus_CStat_Event))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S",
                                                           varStatus_CStat_Event,
                                                           varStatus_xMotivo_Event));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W",
                                                           varStatus_CStat_Event,
                                                           varStatus_xMotivo_Event));
                return varclsReturnFunc;
            }

            pEvent.cStat = varStatus_CStat_Event;
            pEvent.xMotivo = varStatus_xMotivo_Event;

            XmlDocument varDocXmlNFeProc = funcGetProcEvento(pDocRequest, pDocResponse, pclsWebService);

            // The batch and event success messages are passed in as the first argument, and the
            // result returned replaces varclsReturnFunc.
            using (XmlNodeList varXmlNodeList = varDocXmlNFeProc.GetElementsByTagName("procEventoNFe"))
                varclsReturnFunc = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc,
                                                                                 varXmlNodeList,
                                                                                 false,
                                                                                 false,
                                                                                 "Sefaz",
                                                                                 pBatchNum,
                                                                                 pEvent.Agent);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds procEventoNFe from the first evento in the request and the first retEvento in the
        /// reply, each copied with ImportNode. If either is missing, the root simply lacks that
        /// child. The version attribute comes from the endpoint's WBSVRS.
        /// </summary>
        XmlDocument funcGetProcEvento(XmlDocument _DocRequest,
                                      XmlDocument _DocResponse,
                                      WebService pclsWebService)
        {
            XmlNode varXmlNode;

            XmlDocument varDocProce = new XmlDocument();
            // Whitespace of the imported nodes is kept, so the signed evento is copied without
            // reformatting.
            varDocProce.PreserveWhitespace = true;
            XmlDeclaration varXmlDeclarationProc = varDocProce.CreateXmlDeclaration("1.0", "UTF-8", null);
            // DocumentElement is still null here, so InsertBefore places the declaration as the
            // only child before the root is added.
            XmlElement varXmlElementProc = varDocProce.DocumentElement;
            varDocProce.InsertBefore(varXmlDeclarationProc, varXmlElementProc);
            varXmlNode = varDocProce;

            XmlElement varXmlProcEveNFe = varDocProce.CreateElement("procEventoNFe");
            varXmlProcEveNFe.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            varXmlProcEveNFe.SetAttribute("versao", pclsWebService.WBSVRS);
            varXmlNode.AppendChild(varXmlProcEveNFe);
            varXmlNode = varXmlProcEveNFe;

            // The break keeps only the first match.
            foreach (XmlElement varXmlNodeLista in _DocRequest.GetElementsByTagName("evento"))
            {
                varXmlNode.AppendChild(varDocProce.ImportNode(varXmlNodeLista, true));
                break;
            }

            foreach (XmlElement varXmlNodeLista in _DocResponse.GetElementsByTagName("retEvento"))
            {
                varXmlNode.AppendChild(varDocProce.ImportNode(varXmlNodeLista, true));
                break;
            }

            return varDocProce;
        }

        /// <summary>
        /// A WBSIDN containing "NFe-4.00" gets the 4.00 builder; any other value gets the 3.10
        /// builder. The two differ only in the SOAP header that 3.10 adds.
        /// </summary>
        clsReturn funcGenerateXML(Event pEvent, string pEvtDate, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            if (clsFunction.Contains(pclsWebService.WBSIDN, "NFe-4.00"))
                varclsReturnFunc = funcGenerateXML_400(pEvent, pEvtDate, pclsWebService);
            else
                varclsReturnFunc = funcGenerateXML_310(pEvent, pEvtDate, pclsWebService);

            return varclsReturnFunc;
        }

        //Gerar XML Layout 4.00
        clsReturn funcGenerateXML_400(Event pEvent, string pEvtDate, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();
                XmlNode varXmlNodeEnvelope = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varXmlNodeBody = funcSetBody(varDocRequest, varXmlNodeEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                XmlNode varXmlNodeEnviNfe = funcSetDadosMsg(varDocRequest, varXmlNodeBody, "nfe", pclsWebService.WBSACT);

                XmlElement varXmlEnvEvento = varDocRequest.CreateElement("envEvento");
                varXmlEnvEvento.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varXmlEnvEvento.SetAttribute("versao", pclsWebService.WBSVRS);
                // idLote is always "1", since each request carries one evento, and it is added
                // before evento so that it comes first in envEvento.
                funcAddNode(varDocRequest, varXmlEnvEvento, "idLote", "1");
                varXmlNodeEnviNfe.AppendChild(varXmlEnvEvento);
                varXmlNodeEnviNfe = varXmlEnvEvento;

                XmlElement varXmlEvento = varDocRequest.CreateElement("evento");
                varXmlEvento.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varXmlEvento.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNodeEnviNfe.AppendChild(varXmlEvento);
                varXmlNodeEnviNfe = varXmlEvento;

                XmlElement varXmlInfEvento = varDocRequest.CreateElement("infEvento");
                // Id joins tpEvento, Chave and nSeqEvento as given, e.g. "T", "K" and "01" give
                // "IDTK01". The nSeqEvento element below carries "1" instead, because
                // Convert.ToInt64 drops the leading zero.
                string varId = "ID" + _Event.tpEvento + pEvent.Chave + _Event.nSeqEvento;
                varXmlInfEvento.SetAttribute("Id", varId);
                varXmlNodeEnviNfe.AppendChild(varXmlInfEvento);
                varXmlNodeEnviNfe = varXmlInfEvento;

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "cOrgao", _Event.cOrgao);
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "tpAmb", pclsWebService.WBSENV);
                // CNPJ is used as stored, without stripping characters, and 11 characters or fewer
                // go out as CPF. A null CNPJ throws here and ends as the E 999 message.
                if (_Filial.CNPJ.Length <= 11)
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "CPF", _Filial.CNPJ);
                else
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "CNPJ", _Filial.CNPJ);

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "chNFe", pEvent.Chave);

                // An empty pEvtDate uses the local time now with its UTC offset, from the zzz
                // format, such as "-03:00".
                if (string.IsNullOrEmpty(pEvtDate))
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "dhEvento", System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                else
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "dhEvento", pEvtDate);

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "tpEvento", _Event.tpEvento);
                // A non-numeric nSeqEvento makes Convert.ToInt64 throw, which also ends as the E
                // 999 message.
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "nSeqEvento", System.Convert.ToInt64(_Event.nSeqEvento).ToString());
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "verEvento", pclsWebService.WBSVRS);

                XmlElement varXmlDetEvento = varDocRequest.CreateElement("detEvento");
                varXmlDetEvento.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNodeEnviNfe.AppendChild(varXmlDetEvento);
                varXmlNodeEnviNfe = varXmlDetEvento;

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "descEvento", _Event.xEvento);
                // xJust is added only when present.
                if (!clsFunction.IsEmpty(_Event.xJust))
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "xJust", _Event.xJust);

                // funcSignature signs the infEvento under evento by its Id attribute and returns
                // the signature element under the Object key; on error the signing result is
                // returned as is.
                varclsReturnFunc = funcSignature(varXmlEvento, "infEvento", "Id");
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                XmlElement varXmlSignature = (XmlElement)varclsReturnFunc.GetObject("Object");
                // ImportNode brings the signature into the request document, and it is then
                // appended inside evento after infEvento.
                varXmlEvento.AppendChild(varDocRequest.ImportNode(varXmlSignature, true));

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para envio do Evento da NFe a SEFAZ.", ex, ""));
            }

            return varclsReturnFunc;
        }

        //Gerar XML Layout 3.10
        clsReturn funcGenerateXML_310(Event pEvent, string pEvtDate, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();
                XmlNode varXmlNodeEnvelope = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varXmlNodeHeader = funcSetHeader(varDocRequest,
                                                         varXmlNodeEnvelope,
                                                         pclsWebService.WBSOAP,
                                                         pclsWebService.WBSACT);

                varXmlNodeHeader = funcSetCabecMsg(varDocRequest, varXmlNodeHeader, "nfe", pclsWebService.WBSACT);

                // cUF comes from the branch's Estado and versaoDados from the endpoint version.
                funcAddNode(varDocRequest, varXmlNodeHeader, "cUF", _Filial.Estado);
                funcAddNode(varDocRequest, varXmlNodeHeader, "versaoDados", pclsWebService.WBSVRS);

                XmlNode varXmlNodeBody = funcSetBody(varDocRequest,
                                                     varXmlNodeEnvelope,
                                                     pclsWebService.WBSOAP,
                                                     pclsWebService.WBSACT);

                XmlNode varXmlNodeEnviNfe = funcSetDadosMsg(varDocRequest, varXmlNodeBody, "nfe", pclsWebService.WBSACT);

                XmlElement varXmlEnvEvento = varDocRequest.CreateElement("envEvento");
                varXmlEnvEvento.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varXmlEnvEvento.SetAttribute("versao", pclsWebService.WBSVRS);
                funcAddNode(varDocRequest, varXmlEnvEvento, "idLote", "1");
                varXmlNodeEnviNfe.AppendChild(varXmlEnvEvento);
                varXmlNodeEnviNfe = varXmlEnvEvento;

                XmlElement varXmlEvento = varDocRequest.CreateElement("evento");
                varXmlEvento.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varXmlEvento.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNodeEnviNfe.AppendChild(varXmlEvento);
                varXmlNodeEnviNfe = varXmlEvento;

                XmlElement varXmlInfEvento = varDocRequest.CreateElement("infEvento");
                string varId = "ID" + _Event.tpEvento + pEvent.Chave + _Event.nSeqEvento;
                varXmlInfEvento.SetAttribute("Id", varId);
                varXmlNodeEnviNfe.AppendChild(varXmlInfEvento);
                varXmlNodeEnviNfe = varXmlInfEvento;

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "cOrgao", _Event.cOrgao);
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "tpAmb", pclsWebService.WBSENV);
                // Same CPF or CNPJ rule and null behaviour as in the 4.00 builder.
                if (_Filial.CNPJ.Length <= 11)
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "CPF", _Filial.CNPJ);
                else
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "CNPJ", _Filial.CNPJ);

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "chNFe", pEvent.Chave);

                if (string.IsNullOrEmpty(pEvtDate))
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "dhEvento", System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                else
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "dhEvento", pEvtDate);

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "tpEvento", _Event.tpEvento);
                // Same numeric conversion as in 4.00, so "01" goes out as "1" while the Id keeps
                // "01".
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "nSeqEvento", System.Convert.ToInt64(_Event.nSeqEvento).ToString());
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "verEvento", pclsWebService.WBSVRS);

                XmlElement varXmlDetEvento = varDocRequest.CreateElement("detEvento");
                varXmlDetEvento.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNodeEnviNfe.AppendChild(varXmlDetEvento);
                varXmlNodeEnviNfe = varXmlDetEvento;

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "descEvento", _Event.xEvento);
                // Here the presence test is string.IsNullOrEmpty, whereas the 4.00 builder uses
                // clsFunction.IsEmpty.
                if (!string.IsNullOrEmpty(_Event.xJust))
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "xJust", _Event.xJust);

                // Signing stays last among the infEvento steps, as in the 4.00 builder.
                varclsReturnFunc = funcSignature(varXmlEvento, "infEvento", "Id");
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                XmlElement varXmlSignature = (XmlElement)varclsReturnFunc.GetObject("Object");
                varXmlEvento.AppendChild(varDocRequest.ImportNode(varXmlSignature, true));

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (System.Exception ex)
            {
                // Build or signing exceptions come back as an E 999 message without a DocRequest,
                // and funcExecuteAsync then stops before sending.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para envio do Evento da NFe a SEFAZ.", ex, ""));
            }

            return varclsReturnFunc;
        }
    }
}
