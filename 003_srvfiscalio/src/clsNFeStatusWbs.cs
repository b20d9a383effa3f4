/*
 * Queries SEFAZ for the current status of one NFe by access key through NfeConsultaProtocolo. It
 * then saves the returned status, its protocol events and a dummy event for the triggering event.
 * funcExecuteAsync loads the certificate, picks the web service by the event's cOrgao, builds the
 * request with funcGenerateXML, sends it and passes the response to funcProcessResultAsync.
 * funcGenerateXML chooses between a 4.00 layout, where consSitNFe goes straight into the body, and
 * an older layout that also fills a SOAP header with cUF and versaoDados. Processing stops at the
 * first error from the protocol check, the status save or the event-node processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using System.Xml;
using plugin.fiscal.io;

namespace srv.fiscal.io

{
    public class clsNFeStatusWbs : clsAbsDFeService, intDocEvent
    {

        /// <summary>
        /// Supplies the access key, cOrgao and Agent used for the query and for the saved events.
        /// It is set only in the constructor.
        /// </summary>
        Event _Event { get; set; }
        /// <summary>
        /// Created in each funcExecuteAsync call. funcProcessResultAsync uses it to process
        /// procEventoNFe nodes, so processing depends on that call having run first.
        /// </summary>
        clsDFeWebService _clsApiService;

        public clsNFeStatusWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = pFilial.GetClone();
            _Event = pEvent;
        }




        /// <summary>
        /// pBatchNum is passed down to the event nodes and saved with them.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(String pEvtDate, String pBatchNum)
        {

            clsReturn varclsReturnFunc = new clsReturn();


            //Busca o certificado  
            varclsReturnFunc = await funcSetCertificateAsync(_Filial);
            // Any certificate message stops the call before a web service object exists.
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }



            _clsApiService = new clsDFeWebService(_Filial, _Certificado);




            //Busca a WebService de acordo com o processo e o UF
            clsReturn varclsWbsReturn = await _clsApiService.funcGetWebServiceAsync("NfeConsultaProtocolo", _Event.cOrgao, "NFe");
            // A lookup message returns the lookup result on its own.
            if (varclsWbsReturn.HasMessage()) return varclsWbsReturn;


            WebService varclsWebService = varclsWbsReturn.GetObject<WebService>("WebService");



            clsReturn varclsXmlReturn = funcGenerateXML(_Event, varclsWebService);
            varclsReturnFunc.AddRange(varclsXmlReturn);
            if (varclsReturnFunc.HasError) return varclsReturnFunc;


            //Call Service
            System.Xml.XmlDocument varDocRequest = varclsXmlReturn.GetObject<XmlDocument>("DocRequest");

            clsReturn varclsRequestReturn = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);

            varclsReturnFunc.AddRange(varclsRequestReturn);
            if (varclsReturnFunc.HasError) return varclsReturnFunc;


            System.Xml.XmlDocument varDocResponse = varclsRequestReturn.GetObject<XmlDocument>("DocResponse");

            clsReturn varclsProcessReturn = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum, varclsWebService);
            varclsReturnFunc.AddRange(varclsProcessReturn);


            return varclsReturnFunc;

        }



        /// <summary>
        /// Unlike the download path, processing continues whether the status is reported as success
        /// or warning. After the status message, it runs a protocol check, saves the document
        /// status, processes the event nodes and saves a dummy event, stopping at the first error.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, Event pEvent, String pBatchNum, WebService pclsWebService)
        {

            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();


            string varStatCode = _clsXmlHelper.Get(pDocResponse, "", "cStat");
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "", "xMotivo");

            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            // The model is taken from the access key by funcGetDFeModel and is used only for the
            // cancellation lookup.
            String varDFeModel = clsFunction.funcGetDFeModel(pEvent.Chave);

            // An empty result from GetCanceled for this model and status gives an "S" message. A
            // non-empty result gives a "W" message, and the steps below still run.
            if (clsFunction.IsEmpty(varclsDFeCodes.GetCanceled(varDFeModel, varStatCode, varStatReason)))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
            }


            // A protocol check error stops processing before anything is saved.
            clsReturn varclsProtocolReturn = await funcCheckXmlProtocolAsync(pDocResponse, pEvent, pclsWebService);
            if (varclsProtocolReturn.HasError) { varclsReturnFunc.AddRange(varclsProtocolReturn); return varclsReturnFunc; }



            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            clsXMLNFeDoc varDocHandler = new clsXMLNFeDoc(varclsConfig, false);

            // The document status is saved before the event nodes are processed.
            clsReturn varclsStatusReturn = await varDocHandler.funcSaveDocStatusAsync(pEvent.Chave, pDocResponse);

            if (varclsStatusReturn.HasError)
            {
                varclsReturnFunc.AddRange(varclsStatusReturn);
                return varclsReturnFunc;
            }




            using (XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("procEventoNFe"))
            {

                // Every procEventoNFe node is passed with source "Sefaz", the batch number and the
                // event's Agent. The current return object is passed in as well.
                clsReturn varclsNodeReturn = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, false, false, "Sefaz", pBatchNum, pEvent.Agent);

                if (varclsNodeReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsNodeReturn);
                    return varclsReturnFunc;
                }



            }


            // Stores the response's own cStat and xMotivo. This is reached only when every step
            // above succeeded, and its result is not checked.
            await varDocHandler.funcSaveDumnyEventAsync(pEvent, varStatCode, varStatReason);

            return varclsReturnFunc;

        }




        /// <summary>
        /// Picks the builder by WBSIDN: a value containing "NFe-4.00" uses funcGenerateXML_400, and
        /// any other value, including an empty one, uses funcGenerateXML_310.
        /// </summary>
        private clsReturn funcGenerateXML(Event pEvent, WebService pclsWebService)
        {

            clsReturn varclsReturnFunc = new clsReturn();


            if (clsFunction.Contains(pclsWebService.WBSIDN, "NFe-4.00"))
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

                //Cria o corpo do documento





                //Cria um XML(XmlDocument)
                XmlDocument varDocRequest = funcGetDocRequest();
                XmlNode varEnvelopeNode = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varBodyNode = funcSetBody(varDocRequest, varEnvelopeNode, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                // The 4.00 layout has no SOAP header. The data message goes directly into the
                // body.
                XmlNode varDataNode = funcSetDadosMsg(varDocRequest, varBodyNode, "nfe", pclsWebService.WBSACT);



                //Cria os elementos:
                XmlElement varDocRoot = varDocRequest.CreateElement("consSitNFe");
                varDocRoot.SetAttribute("versao", pclsWebService.WBSVRS);
                varDocRoot.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varDataNode.AppendChild(varDocRoot);
                varDataNode = varDocRoot;

                // tpAmb, xServ with "CONSULTAR", and chNFe are appended in this order, which is
                // their order in the request.
                funcAddNode(varDocRequest, varDataNode, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varDocRequest, varDataNode, "xServ", "CONSULTAR");
                funcAddNode(varDocRequest, varDataNode, "chNFe", pEvent.Chave);




                varclsReturnFunc.AddValue("DocRequest", varDocRequest);

            }
            catch (Exception ex)
            {
                // On an exception no DocRequest value is added, and the caller's HasError check
                // stops the call.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consulta Status da NFe na SEFAZ.", ex));
            }

            return varclsReturnFunc;

        }


        private clsReturn funcGenerateXML_310(Event pEvent, WebService pclsWebService)
        {


            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                //Cria o corpo do documento




                //Cria um XML(XmlDocument)
                XmlDocument varDocRequest = funcGetDocRequest();

                XmlNode varEnvelopeNode = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                // The header is appended to the envelope before the body, so it comes first in the
                // request.
                XmlNode varHeaderNode = funcSetHeader(varDocRequest, varEnvelopeNode, pclsWebService.WBSOAP, pclsWebService.WBSACT);

                varHeaderNode = funcSetCabecMsg(varDocRequest, varHeaderNode, "nfe", pclsWebService.WBSACT);
                // cUF comes from the event's cOrgao, and versaoDados uses the same WBSVRS as the
                // consSitNFe versao attribute.
                funcAddNode(varDocRequest, varHeaderNode, "cUF", pEvent.cOrgao);
                funcAddNode(varDocRequest, varHeaderNode, "versaoDados", pclsWebService.WBSVRS);

                XmlNode varBodyNode = funcSetBody(varDocRequest, varEnvelopeNode, pclsWebService.WBSOAP, pclsWebService.WBSACT);


                varBodyNode = funcSetDadosMsg(varDocRequest, varBodyNode, "nfe", pclsWebService.WBSACT);



                //Cria os elementos:
                XmlElement varDocRoot = varDocRequest.CreateElement("consSitNFe");
                varDocRoot.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varDocRoot.SetAttribute("versao", pclsWebService.WBSVRS);
                varBodyNode.AppendChild(varDocRoot);
                varBodyNode = varDocRoot;

                funcAddNode(varDocRequest, varBodyNode, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varDocRequest, varBodyNode, "xServ", "CONSULTAR");
                funcAddNode(varDocRequest, varBodyNode, "chNFe", pEvent.Chave);




                varclsReturnFunc.AddValue("DocRequest", varDocRequest);

            }
            catch (Exception ex)
            {
                // Same handling as the 4.00 builder: no DocRequest value is added on an exception.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para Consulta Status da NFe na SEFAZ.", ex));
            }

            return varclsReturnFunc;

        }




    }


}
