/*
 * Queries SEFAZ for the current situation of one CTe and saves what comes back. funcExecuteAsync
 * loads the certificate, looks up the protocol query service for the event's cOrgao, builds the
 * consSitCTe request, sends it and hands the reply to funcProcessResultAsync. That method turns
 * the status into a message, checks the protocol, saves the document status and any procEventoCTe
 * nodes, and ends by writing a dummy event with the returned code and reason.
 */
using System;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    public class clsCTeStatusWbs : clsAbsDFeService, intDocEvent
    {
        /// <summary>
        /// Assigned in funcExecuteAsync and reused by funcProcessResultAsync to process the
        /// procEventoCTe nodes.
        /// </summary>
        private clsDFeWebService _clsApiService;

        private Event _Event { get; set; }

        public clsCTeStatusWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);
            // Any message from the certificate step ends the run; later steps stop only on errors.
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);
            // The service is chosen by the event's cOrgao, which is also written into cUF of the
            // header.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("CteConsultaProtocolo", _Event.cOrgao, "CTe");
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            };

            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            clsReturn returnGenerateXML = funcGenerateXML(_Event, varclsWebService);
            varclsReturnFunc.AddRange(returnGenerateXML);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
            XmlDocument varDocRequest = returnGenerateXML.GetObject<XmlDocument>("DocRequest");

            clsReturn varclsReturnRequest = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnRequest);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
            XmlDocument varDocResponse = varclsReturnRequest.GetObject<XmlDocument>("DocResponse");

            clsReturn returnProcessResult = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum, varclsWebService);
            varclsReturnFunc.AddRange(returnProcessResult);

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, Event pEvent, string pBatchNum, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            // The empty parent name makes the helper take cStat and xMotivo from the reply as a
            // whole.
            string varStatCode = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.Value);
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.Value);

            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            // varChave holds what funcGetDFeModel derives from the key, not the key itself;
            // GetCanceled receives it together with the code and reason.
            string varChave = clsFunction.funcGetDFeModel(pEvent.Chave);

            // An empty GetCanceled result gives an "S" message and anything else a "W"; unlike the
            // other services, both cases go on to save the reply.
            if (clsFunction.IsEmpty(varclsDFeCodes.GetCanceled(varChave, varStatCode, varStatReason)))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
            }

            // A protocol check error is returned with the status message; warnings from that check
            // are not merged.
            clsReturn varclsReturnCheckProtocol = await funcCheckXmlProtocolAsync(pDocResponse, pEvent, pclsWebService);
            if (varclsReturnCheckProtocol.HasError)
            {
                varclsReturnFunc.AddRange(varclsReturnCheckProtocol);
                return varclsReturnFunc;
            }

            clsDataConfig varclsDataConfig = new clsDataConfig();
            // This configuration, loaded with an empty key, drives the clsXMLCTeDoc handler used
            // for the status save and the dummy event.
            Configuration varConfiguration = await varclsDataConfig.funcGetItemByKeyAsync("", true);

            clsXMLCTeDoc varDocHandler = new clsXMLCTeDoc(varConfiguration, false);

            // Status is saved first, then the events, then the dummy event; an error in either
            // save returns before the dummy event is written.
            clsReturn varReturnStatus = await varDocHandler.funcSaveDocStatusAsync(pEvent.Chave, pDocResponse);
            if (varReturnStatus.HasError) { varclsReturnFunc.AddRange(varReturnStatus); return varclsReturnFunc; }

            using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("procEventoCTe"))
            {
                var varReturnProcNodeList = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, false, false, "Sefaz", pBatchNum, pEvent.Agent);
                if (varReturnProcNodeList.HasError) { varclsReturnFunc.AddRange(varReturnProcNodeList); return varclsReturnFunc; }
            }

            // The dummy event carries the code and reason from this reply, whether the message
            // above was "S" or "W".
            await varDocHandler.funcSaveDumnyEventAsync(pEvent, varStatCode, varStatReason, null);

            return varclsReturnFunc;
        }

        private clsReturn funcGenerateXML(Event pEvent, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varXmlDocument = funcGetDocRequest();
                XmlNode varXmlEnvelope = funcSetEnvelope(varXmlDocument, pclsWebService.WBSOAP);
                XmlNode varXmlNode = funcSetHeader(varXmlDocument, varXmlEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode = funcSetCabecMsg(varXmlDocument, varXmlNode, "cte", pclsWebService.WBSACT);

                funcAddNode(varXmlDocument, varXmlNode, "cUF", pEvent.cOrgao);
                funcAddNode(varXmlDocument, varXmlNode, "versaoDados", pclsWebService.WBSVRS);
                varXmlNode = funcSetBody(varXmlDocument, varXmlEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode = funcSetDadosMsg(varXmlDocument, varXmlNode, "cte", pclsWebService.WBSACT);

                // consSitCTe carries the environment, the fixed service name "CONSULTAR" and the
                // access key, appended in that order.
                var varNodeConsSitCTe = varXmlDocument.CreateElement("consSitCTe");
                varNodeConsSitCTe.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
                varNodeConsSitCTe.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNode.AppendChild(varNodeConsSitCTe);
                varXmlNode = varNodeConsSitCTe;

                funcAddNode(varXmlDocument, varXmlNode, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varXmlDocument, varXmlNode, "xServ", "CONSULTAR");
                funcAddNode(varXmlDocument, varXmlNode, "chCTe", pEvent.Chave);

                // Returned under "DocRequest", the key funcExecuteAsync reads after checking for
                // errors.
                varclsReturnFunc.AddValue("DocRequest", varXmlDocument);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consulta Status do CTe na SEFAZ.", ex));
            };

            return varclsReturnFunc;
        }
    }
}
