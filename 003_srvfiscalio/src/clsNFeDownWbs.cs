/*
 * Downloads one NFe by its access key through the NFeDistribuicaoDFe web service, using the
 * filial's certificate, and saves every recognized document in the response. funcExecuteAsync
 * loads the certificate, checks the shared _List656Message rate-limit record, looks up the service
 * for the filial's state, builds the request with funcGenerateXML, sends it and passes the
 * response to funcProcessResultAsync. When the return contains a "656" rejection, the time is
 * stored under the filial CNPJ and event type, and later calls with that key are refused locally
 * for an hour. A saved plain NFe document triggers a dummy "135" event for the requesting event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;

namespace srv.fiscal.io

{
    public class clsNFeDownWbs : clsAbsDFeService, intDocEvent
    {

        /// <summary>
        /// Supplies the access key (Chave) and tpEvento for the request and the rate-limit key. It
        /// is set only in the constructor.
        /// </summary>
        Event _Event { get; set; }
        /// <summary>
        /// Created anew in each funcExecuteAsync call after the certificate loads.
        /// funcProcessResultAsync reads NSUs through it, so processing depends on that call having
        /// run first.
        /// </summary>
        clsDFeWebService _clsApiService;

        public clsNFeDownWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = pFilial.GetClone();
            _Event = pEvent;
        }



        /// <summary>
        /// The steps stop at the first message from the certificate or service lookup, or at the
        /// first error from XML generation or the request. Later results are merged into the same
        /// return.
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


            // Example: CNPJ C and event type T give "C-NFe-T". The limit therefore applies per
            // filial and event type, not per access key.
            String varMessageKey = ((Filial)_Filial).CNPJ + "-NFe-" + _Event.tpEvento;


            if (_List656Message.TryGetValue(varMessageKey, out DateTime pLast656Date))
            {

                // Blocks only when the last 656 was recorded within the past hour. A 656 stored at
                // 10:15 blocks a call at 10:50 but not one at 11:20. The warning is returned
                // without contacting the service.
                if (pLast656Date > DateTime.Now.AddHours(-1))
                {
                    String varMessage = "Rejeicao: Consumo Indevido (Ultrapassou o limite de 20 consultas por hora)";
                    varclsReturnFunc.AddWarn("656", varMessage);
                    return varclsReturnFunc;
                }

            }

            // The endpoint is chosen by the filial's Estado, not by the state code inside the
            // access key.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("NFeDistribuicaoDFe", ((Filial)_Filial).Estado, "NFe");
            if (varclsReturnFunc.HasMessage()) return varclsReturnFunc;


            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");



            clsReturn varclsXmlReturn = funcGenerateXML(_Event, varclsWebService);
            varclsReturnFunc.AddRange(varclsXmlReturn);
            if (varclsReturnFunc.HasError) return varclsReturnFunc;


            //Call Service
            System.Xml.XmlDocument varDocRequest = varclsXmlReturn.GetObject<XmlDocument>("DocRequest");

            clsReturn varclsRequestReturn = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);

            varclsReturnFunc.AddRange(varclsRequestReturn);
            if (varclsReturnFunc.HasError) return varclsReturnFunc;


            System.Xml.XmlDocument varDocResponse = varclsRequestReturn.GetObject<XmlDocument>("DocResponse");

            clsReturn varclsProcessReturn = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum);
            varclsReturnFunc.AddRange(varclsProcessReturn);


            // Stores the time of the latest rejection for the key, replacing any earlier date.
            if (varclsReturnFunc.funcHasNumber("656"))
            {

                _List656Message[varMessageKey] = DateTime.Now;

            }


            return varclsReturnFunc;

        }



        /// <summary>
        /// Adds the response status as an "S" or "W" message. Only an accepted status goes on to
        /// unpack documents. The method ends with either a dummy success event or a warning that
        /// nothing was released.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, Event pEvent, String pBatchNum)
        {

            clsXmlFactory varXMLFactory = new clsXmlFactory();

            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();
            Boolean varXmlDocFound = false;

            Configuration varclsConfig = await funcGetConfigAsync();


            string varStatCode = _clsXmlHelper.Get(pDocResponse, "", "cStat");
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "", "xMotivo");



            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            // Any status not accepted by IsStatusOKDownload is returned as a warning, and no
            // document nodes are read.
            if (varclsDFeCodes.IsStatusOKDownload(varStatCode))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
                return varclsReturnFunc;
            }



            // Each docZip node holds one compressed document. It is unzipped, parsed, and given to
            // the factory to pick a handler class.
            XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("docZip");

            foreach (XmlNode varXmlNode in varXmlNodeList)
            {


                XmlDocument varXmlDocument = clsXmlHandler.funcGetStr(clsCompress.funcUnzipText(varXmlNode.InnerXml));

                intXmlObject varclsXMLObj = await varXMLFactory.funcGetClassAsync(varclsConfig, varXmlDocument, false);

                // Nodes the factory cannot map to a handler return null and are skipped without a
                // message.
                if (varclsXMLObj != null)
                {

                    clsXmlObjOption varclsXmlObjOption = new clsXmlObjOption()
                    {
                        ParFilial = _Filial,
                        ParXmlObject = varXmlDocument,
                        ParBatchNum = pBatchNum,
                        ParNSUGov = _clsApiService.funcGetNSUNumber(varXmlNode),
                        ParDFeSource = "Sefaz",
                    };

                    clsReturn varclsSaveReturn = await varclsXMLObj.funcSaveXmlObjAsync(varclsXmlObjOption);

                    // On a save error only that save result is returned; the status message and
                    // the results of earlier nodes are not included.
                    if (varclsSaveReturn.HasError) return varclsSaveReturn;

                    varclsReturnFunc.AddRange(varclsSaveReturn);

                    // Compares exact runtime types, so only a handler whose type is exactly
                    // clsXMLNFeDoc marks the download as found.
                    if (typeof(clsXMLNFeDoc).Equals(varclsXMLObj.GetType())) varXmlDocFound = true;

                }


            }


            if (varXmlDocFound)
            {
                clsXMLNFeDoc varDocHandler = new clsXMLNFeDoc(varclsConfig, false);
                // Records the download against the requesting event with code "135".
                await varDocHandler.funcSaveDumnyEventAsync(pEvent, "135", "Download realizado com sucesso");
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "999", "Download não liberado pela SEFAZ. A Ciência da Operação foi registrada antes?"));
            }


            return varclsReturnFunc;

        }





        /// <summary>
        /// Builds the SOAP envelope, then the body, the service element and the data message, and
        /// then distDFeInt. Each step returns the node the next step goes into. Children are
        /// appended in the order written, which is their order in the sent request.
        /// </summary>
        private clsReturn funcGenerateXML(Event pEvent, WebService pclsWebService)
        {

            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                XmlDocument varDocRequest = funcGetDocRequest();

                //Cria os elementos SOAP
                XmlNode varEnvelopeNode = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);

                XmlNode varBodyNode = funcSetBody(varDocRequest, varEnvelopeNode, pclsWebService.WBSOAP, pclsWebService.WBSACT);

                varBodyNode = funcSetService(varDocRequest, varBodyNode, pclsWebService.WBSTAG, pclsWebService.WBSACT);

                varBodyNode = funcSetDadosMsg(varDocRequest, varBodyNode, "nfe", pclsWebService.WBSACT);



                //Cria os elementos da NFe:

                XmlElement varElement = varDocRequest.CreateElement("distDFeInt");
                varElement.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varElement.SetAttribute("versao", pclsWebService.WBSVRS);
                varBodyNode.AppendChild(varElement);
                varBodyNode = varElement;


                funcAddNode(varDocRequest, varBodyNode, "tpAmb", pclsWebService.WBSENV);
                // In the NFe access-key layout the first two digits are the issuer's state code. A
                // key shorter than two characters throws here and is reported by the catch below.
                funcAddNode(varDocRequest, varBodyNode, "cUFAutor", pEvent.Chave.Substring(0, 2));


                String varCnpjCpf = clsFunction.funcGetValue(((Filial)_Filial).CNPJ, "");
                varCnpjCpf = clsFunction.funcClearSpecialCaracter(varCnpjCpf);


                // After funcClearSpecialCaracter, a value of up to 11 characters is sent as CPF
                // and a longer one as CNPJ: 11 characters gives CPF, 14 gives CNPJ.
                if (varCnpjCpf.Length <= 11)
                {
                    funcAddNode(varDocRequest, varBodyNode, "CPF", varCnpjCpf);
                }
                else
                {
                    funcAddNode(varDocRequest, varBodyNode, "CNPJ", varCnpjCpf);
                }






                // consChNFe asks for one document by its access key rather than by NSU.
                XmlElement varElement1 = varDocRequest.CreateElement("consChNFe");
                varBodyNode.AppendChild(varElement1);
                varBodyNode = varElement1;

                funcAddNode(varDocRequest, varBodyNode, "chNFe", pEvent.Chave);




                varclsReturnFunc.AddValue("DocRequest", varDocRequest);

            }
            catch (Exception ex)
            {
                // On an exception no DocRequest value is added, so callers must check HasError
                // before reading it.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para download da NFe na SEFAZ.", ex));
            }

            return varclsReturnFunc;

        }



    }


}
