/*
 * Queries the current status of one MDFe at SEFAZ by the access key of the event given at
 * construction, then stores that status and any events returned with it. funcExecuteAsync loads
 * the certificate, looks up the consultation endpoint for the event's cOrgao, builds the
 * consSitMDFe request, sends it, and hands the response to funcProcessResultAsync. Processing runs
 * in a fixed order: status message, protocol check, document status save, procEventoMDFe nodes,
 * then a dummy event. An error at any stage stops the later stages.
 */
using data.fiscal.io;
using System;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsMDFeStatusWbs : clsAbsDFeService, intDocEvent
    {
        /// <summary>
        /// Created after the certificate loads. funcProcessResultAsync uses it for the
        /// procEventoMDFe nodes, so that method depends on funcExecuteAsync having set it.
        /// </summary>
        private clsDFeWebService _clsApiService;
        //-------------------------------------------------------------------------------------
        //--Acoes da Classe
        //-------------------------------------------------------------------------------------
        private Event _Event { get; set; }
        //-------------------------------------------------------------------------------------
        //--Construtor
        //-------------------------------------------------------------------------------------
        public clsMDFeStatusWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }
        //-------------------------------------------------------------------------------------
        //--Metodo para consultar o status do MDFe na SEFAZ
        //-------------------------------------------------------------------------------------
        public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            //
            //-- Set certificate
            varclsReturnFunc = await funcSetCertificateAsync(_Filial);
            // Any certificate message, a warning included, ends the run before a client exists.
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }
            _clsApiService = new clsDFeWebService(_Filial, _Certificado);
            //
            //-- get web service
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("MDFeConsultaMDF", _Event.cOrgao, "MDFe");
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }
            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");
            //
            //-- Monta XML para solicitar a consulta de status
            clsReturn varclsReturn = funcGenerateXML(_Event, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturn);
            // Only errors stop the flow. Warnings from building and sending stay in the merged
            // result.
            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }
            XmlDocument varDocRequest = varclsReturn.GetObject<XmlDocument>("DocRequest");
            //
            //-- Faz a solicitação no web service com retentativas
            clsReturn varclsReturnRqt = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnRqt);
            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }
            XmlDocument varDocResponse = varclsReturnRqt.GetObject<XmlDocument>("DocResponse");
            //
            //-- trata o retorno 
            clsReturn varclsReturn2 = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturn2);
            return varclsReturnFunc;
        }
        //-------------------------------------------------------------------------------------
        //-- Trata
        //-------------------------------------------------------------------------------------
        private async System.Threading.Tasks.Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, Event pEvent, string pBatchNum, WebService pclsWebService)
        {
            //
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();
            //
            //-- processa os codigos de retorno
            string varStatCode = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.NODEINNERTEXT);
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.NODEINNERTEXT);
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }
            //
            //-- Valida o tipo de modelo da NFe
            string varModelDFe = clsFunction.funcGetDFeModel(pEvent.Chave);
            //
            //-- Codigos aceitos 101-cancel        
            if (clsFunction.IsEmpty(varclsDFeCodes.GetCanceled(varModelDFe, varStatCode, varStatReason)))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
            }
            //
            //-- Validar o protocolo do documento 
            clsReturn varclsReturnProtocol = await funcCheckXmlProtocolAsync(pDocResponse, pEvent, pclsWebService);
            if (varclsReturnProtocol.HasError)
            {
                varclsReturnFunc.AddRange(varclsReturnProtocol);
                return varclsReturnFunc;
            }
            //
            //--Salva informações de status do documento
            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            clsXMLMDFeDoc varDocHandler = new clsXMLMDFeDoc(varclsConfig, false);
            clsReturn varclsReturnStatus = await varDocHandler.funcSaveDocStatusAsync(pEvent.Chave, pDocResponse);
            if (varclsReturnStatus.HasError)
            {
                varclsReturnFunc.AddRange(varclsReturnStatus);
                return varclsReturnFunc;
            }
            //
            //-- Localiza o PROCEVENTOMDFE e gera o XML 
            using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("procEventoMDFe"))
            {
                clsReturn varclsReturnNodeList = await _clsApiService.funcProcessNodeListAsync(
                    varclsReturnFunc, varXmlNodeList, false, false, "Sefaz", pBatchNum, pEvent.Agent);
                if (varclsReturnNodeList.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnNodeList);
                    return varclsReturnFunc;
                }
            }
            //
            //-- Salva um retorno dummy
            await varDocHandler.funcSaveDumnyEventAsync(pEvent, varStatCode, varStatReason, null);
            return varclsReturnFunc;
        }
        //--------------------------------------------------------------------------------------
        //-- Processo de pesquisa de retorno do DF-e.
        //--------------------------------------------------------------------------------------
        private clsReturn funcGenerateXML(Event pEvent, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                System.Xml.XmlDocument varDocRequest = funcGetDocRequest();
                //--Envelope
                System.Xml.XmlNode varXmlNode1 = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                //
                //--Header
                System.Xml.XmlNode varXmlNode2 = funcSetHeader(varDocRequest, varXmlNode1, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode2 = funcSetCabecMsg(varDocRequest, varXmlNode2, "mdfe", pclsWebService.WBSACT);
                // cUF repeats the cOrgao used to pick the endpoint, so the header matches the
                // service queried.
                funcAddNode(varDocRequest, varXmlNode2, "cUF", pEvent.cOrgao);
                funcAddNode(varDocRequest, varXmlNode2, "versaoDados", pclsWebService.WBSVRS);
                //
                //--Monta Body
                System.Xml.XmlNode varXmlNode2a = funcSetBody(varDocRequest, varXmlNode1, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode2a = funcSetDadosMsg(varDocRequest, varXmlNode2a, "mdfe", pclsWebService.WBSACT);
                //
                //-- pega a raiz do xml para montar o body
                System.Xml.XmlElement varEletmp = varDocRequest.CreateElement("consSitMDFe");
                varEletmp.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/mdfe");
                varEletmp.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNode2a.AppendChild(varEletmp);
                //--Trata consSitMDFe
                varXmlNode2a = varEletmp;
                funcAddNode(varDocRequest, varXmlNode2a, "tpAmb", pclsWebService.WBSENV);
                // The request names the CONSULTAR service and one access key, and asks for that
                // document's situation only.
                funcAddNode(varDocRequest, varXmlNode2a, "xServ", "CONSULTAR");
                funcAddNode(varDocRequest, varXmlNode2a, "chMDFe", pEvent.Chave);
                //
                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception ex)
            {
                // On an exception the result holds only this error and no DocRequest.
                // funcExecuteAsync sees it through HasError.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consulta Status do MDFe na SEFAZ.", ex));
            }
            return varclsReturnFunc;
        }
    }
}
