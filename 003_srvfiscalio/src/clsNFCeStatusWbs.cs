/*
 * Queries the status of one NFCe key at the SEFAZ protocol-query web service and stores what comes
 * back. funcExecuteAsync runs a fixed chain: load the branch certificate, resolve the
 * NfeConsultaProtocolo endpoint for the event's cOrgao, build the SOAP request, send it, then
 * process the response. It stops at the first failing step and returns the messages gathered so
 * far. funcGenerateXML picks the request layout from the web service version.
 * funcProcessResultAsync validates the protocol, saves the status and the procEventoNFe nodes,
 * then calls funcSaveDumnyEventAsync.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeStatusWbs : clsAbsDFeService, intDocEvent
    {
        private Event _Event { get; set; }
        /// <summary>
        /// Created in funcExecuteAsync and reused by funcProcessResultAsync, so the result step
        /// must run only after the request step has set it.
        /// </summary>
        private clsDFeWebService _clsApiService;

        public clsNFCeStatusWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // This runs first because the next step builds clsDFeWebService from the branch and
            // _Certificado. This step and the endpoint lookup are checked with HasMessage, while
            // later steps use HasError, so any message from these two returns early.
            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);

            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            // The lookup result carries the endpoint under the key WebService. Its WBSVRS, WBSOAP,
            // WBSACT and WBSENV fields drive the request built below.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("NfeConsultaProtocolo", _Event.cOrgao, "NFCe");

            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            // Request-building messages are merged into the running result before the error check,
            // so a failure returns them together with anything the lookup reported.
            clsReturn varRetXml = funcGenerateXML(_Event, varclsWebService);
            varclsReturnFunc.AddRange(varRetXml);

            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            XmlDocument varDocRequest = varRetXml.GetObject<XmlDocument>("DocRequest");

            clsReturn varRetReq = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(varRetReq);

            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            XmlDocument varDocResponse = varRetReq.GetObject<XmlDocument>("DocResponse");

            clsReturn varRetProc = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum, varclsWebService);
            varclsReturnFunc.AddRange(varRetProc);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns the response into stored data in a fixed order: report the status, validate the
        /// protocol, save the document status, process the event nodes, then save the event. A
        /// failing step appends its messages and returns, so later steps never run after an earlier
        /// one fails.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(
            XmlDocument pDocResponse, Event pEvent, string pBatchNum, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            string varStatCode = _clsXmlHelper.Get(pDocResponse, "", "cStat");
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "", "xMotivo");

            // Without a response nothing is validated or saved, and the caller receives only this
            // 9999 warning.
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ", null));
                return varclsReturnFunc;
            }

            string varDFeModel = clsFunction.funcGetDFeModel(pEvent.Chave);

            // The status is reported as type S when GetCanceled returns empty for this key's
            // model, status code and reason, and as type W otherwise. In both cases the SEFAZ code
            // and text pass through unchanged.
            if (clsFunction.IsEmpty(varclsDFeCodes.GetCanceled(varDFeModel, varStatCode, varStatReason)))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
            }

            // Protocol validation reuses the request's web service settings. Its messages are kept
            // only when it fails, so a passing check adds nothing.
            clsReturn varRetProc = await funcCheckXmlProtocolAsync(pDocResponse, pEvent, pclsWebService);

            if (varRetProc.HasError)
            {
                varclsReturnFunc.AddRange(varRetProc);
                return varclsReturnFunc;
            }

            clsDataConfig varclsDataConfig = new clsDataConfig();
            // The configuration is loaded here with an empty key and handed to clsXMLNFCeDoc,
            // which saves the response under the event's key.
            Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("", true);

            clsXMLNFCeDoc varDocHandler = new clsXMLNFCeDoc(varclsConfig, false);
            clsReturn varReturnSaved = await varDocHandler.funcSaveDocStatusAsync(pEvent.Chave, pDocResponse);

            if (varReturnSaved.HasError)
            {
                varclsReturnFunc.AddRange(varReturnSaved);
                return varclsReturnFunc;
            }

            using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("procEventoNFe"))
            {
                // The running result itself is passed in, so the node processor receives the
                // status message already added. The batch number and the event's agent go along
                // with the procEventoNFe node list.
                clsReturn varRetNodeList = await _clsApiService.funcProcessNodeListAsync(
                    varclsReturnFunc,
                    varXmlNodeList,
                    false,
                    false,
                    "Sefaz",
                    pBatchNum,
                    pEvent.Agent);

                if (varRetNodeList.HasError)
                {
                    varclsReturnFunc.AddRange(varRetNodeList);
                    return varclsReturnFunc;
                }
            }
            
            await varDocHandler.funcSaveDumnyEventAsync(pEvent, varStatCode, varStatReason, null);
            
            return varclsReturnFunc;
 
        }

        /// <summary>
        /// Chooses the request layout by version. When WBSVRS equals 4.00, the request is a
        /// body-only envelope. Any other value, such as 3.10, also gets a SOAP header carrying cUF
        /// and versaoDados.
        /// </summary>
        private clsReturn funcGenerateXML(Event pEvent, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            if (clsFunction.IsEqual(pclsWebService.WBSVRS, "4.00"))
            {
                varclsReturnFunc = funcGenerateXML_400(pEvent, pclsWebService);
            }
            else
            {
                varclsReturnFunc = funcGenerateXML_310(pEvent, pclsWebService);
            }

            return varclsReturnFunc;
        }

        private clsReturn funcGenerateXML_400(Event pEvent, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();

                // Each helper returns the node the next one nests under, so the chain yields
                // envelope, then body, then the nfe data-message node that receives consSitNFe.
                XmlNode varBodyParent = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                        varBodyParent = funcSetBody(varDocRequest, varBodyParent, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                        varBodyParent = funcSetDadosMsg(varDocRequest, varBodyParent, "nfe", pclsWebService.WBSACT);

                XmlElement varElemConsSitNFe = varDocRequest.CreateElement("consSitNFe");
                varElemConsSitNFe.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varElemConsSitNFe.SetAttribute("versao", pclsWebService.WBSVRS);
                varBodyParent.AppendChild(varElemConsSitNFe);

                varBodyParent = varElemConsSitNFe;

                // Children are appended in the order tpAmb, xServ, chNFe, which is their order in
                // the sent XML. WBSENV supplies the environment and the event key supplies the
                // queried key.
                funcAddNode(varDocRequest, varBodyParent, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varDocRequest, varBodyParent, "xServ", "CONSULTAR");
                funcAddNode(varDocRequest, varBodyParent, "chNFe", pEvent.Chave);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);

            }
            catch (Exception ex)
            {
                // When building fails, the exception becomes an E message with code 999 and
                // DocRequest is never added.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consulta Status da NFCe na SEFAZ.", ex));
            }

            return varclsReturnFunc;
        }

        private clsReturn funcGenerateXML_310(Event pEvent, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();

                // The envelope is held in its own variable because both the header and the body
                // hang off it. The body is attached to the envelope, not to the header chain.
                XmlNode varEnvelope = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varBodyParent = funcSetHeader(varDocRequest, varEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                        varBodyParent = funcSetCabecMsg(varDocRequest, varBodyParent, "nfe", pclsWebService.WBSACT);
                        // cUF takes the event's cOrgao, the same value that selected the endpoint,
                        // and versaoDados repeats WBSVRS inside the header.
                        funcAddNode(varDocRequest, varBodyParent, "cUF", pEvent.cOrgao);
                        funcAddNode(varDocRequest, varBodyParent, "versaoDados", pclsWebService.WBSVRS);

                varBodyParent = funcSetBody(varDocRequest, varEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                    varBodyParent = funcSetDadosMsg(varDocRequest, varBodyParent, "nfe", pclsWebService.WBSACT);

                XmlElement varElemConsSitNFe = varDocRequest.CreateElement("consSitNFe");
                varElemConsSitNFe.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varElemConsSitNFe.SetAttribute("versao", pclsWebService.WBSVRS);
                varBodyParent.AppendChild(varElemConsSitNFe);

                varBodyParent = varElemConsSitNFe;

                        funcAddNode(varDocRequest, varBodyParent, "tpAmb", pclsWebService.WBSENV);
                        funcAddNode(varDocRequest, varBodyParent, "xServ", "CONSULTAR");
                        funcAddNode(varDocRequest, varBodyParent, "chNFe", pEvent.Chave);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consulta Status da NFCe na SEFAZ.", ex));
            }

            return varclsReturnFunc;
        }
    }
}
