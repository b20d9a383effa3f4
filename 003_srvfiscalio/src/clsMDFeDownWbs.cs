/*
 * Connects to the national MDFe distribution web service to download the XML of one MDFe, chosen
 * by the access key of the event given at construction, and records a synchronized event once the
 * document is stored. funcExecuteAsync is the only entry point and runs these steps in order: load
 * the certificate, check the per-branch 656 block, look up the endpoint, build the SOAP request in
 * funcGenerateXML, send it, then pass the response to funcProcessResultAsync.
 * funcProcessResultAsync unzips each returned docZip and saves it through the object the XML
 * factory gives back. When it finds an MDFe document, it calls funcSaveEventDownloadAsync to write
 * the event and bump a counter. The 656 timestamps live in the inherited _List656Message, so every
 * request for the same key sees them.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsMDFeDownWbs : clsAbsDFeService, intDocEvent
    {
        /// <summary>
        /// Built in funcExecuteAsync only after the certificate loads. funcProcessResultAsync
        /// reuses it to read each document's NSU, so that method must run only after
        /// funcExecuteAsync has set this field.
        /// </summary>
        private clsDFeWebService _clsApiService;
        private Event _Event { get; set; }

        public clsMDFeDownWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }
        //-------------------------------------------------------------------------------------
        //-- Metodo para Download de XML na SEFAZ Nacional
        //-------------------------------------------------------------------------------------
        public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            //
            //-- Set certificate
            varclsReturnFunc = await funcSetCertificateAsync(_Filial);
            // Any message from the certificate step stops the run, a warning included, before a
            // web service client is created.
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }
            _clsApiService = new clsDFeWebService(_Filial, _Certificado);
            //
            //-- Tratamento de bloqueio 656
            string varMessageKey;
            DateTime varDateTime;
            // Blocks are kept per branch, model and event type, so two events of different
            // tpEvento on the same CNPJ get separate keys such as "<CNPJ>-MDFe-<tpEvento>".
            varMessageKey = _Filial.CNPJ + "-MDFe-" + _Event.tpEvento;
            _List656Message.TryGetValue(varMessageKey, out varDateTime);
            // A missing key leaves varDateTime at DateTime.MinValue, so the check fails and the
            // request goes ahead. If a 656 was stored at 10:00, a call at 10:40 compares 10:00
            // with 09:40 and returns the warning without contacting SEFAZ. A call at 11:05
            // compares 10:00 with 10:05 and goes ahead.
            if (varDateTime > DateTime.Now.AddHours(-1))
            {
                string varMessage = "Rejeicao: Consumo Indevido (Ultrapassou o limite de 20 consultas por hora)";
                varclsReturnFunc.AddWarn("656", varMessage);
                return varclsReturnFunc;
            }
            //
            //-- get web service
            clsReturn varclsReturnWS = await _clsApiService.funcGetWebServiceAsync("MDFeDistribuicaoDFe", _Filial.Estado, "MDFe");
            if (varclsReturnWS.HasMessage())
            {
                return varclsReturnWS;
            }
            WebService varclsWebService = varclsReturnWS.GetObject<WebService>("WebService");
            //
            //-- Monta XML para solicitr o download do XML
            clsReturn varclsReturn = funcGenerateXML(_Event, varclsWebService);
            // From here on, messages are merged and only errors stop the flow, so warnings from
            // building, sending and processing all reach the caller together.
            varclsReturnFunc.AddRange(varclsReturn);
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
            clsReturn varclsReturn2 = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum);
            varclsReturnFunc.AddRange(varclsReturn2);
            //
            //-- Possidel bloqueio 656
            if (varclsReturnFunc.funcHasNumber("656") == true)
            {
                // The timestamp is overwritten on each 656, so the hour counts from the newest
                // stored 656.
                _List656Message[varMessageKey] = DateTime.Now;
            }
            //
            return varclsReturnFunc;
        }
        //-------------------------------------------------------------------------------------
        //-- Trata o retorno do Download de XML na SEFAZ Nacional
        //-------------------------------------------------------------------------------------
        private async System.Threading.Tasks.Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, Event pEvent, string pBatchNum)
        {
            clsXmlFactory varXMLFactory = new clsXmlFactory();
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();
            bool varXmlDocFound = false;
            //
            Configuration varclsConfig = await this.funcGetConfigAsync();
            //
            string varStatCode = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.NODEINNERTEXT);
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.NODEINNERTEXT);
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }
            //
            //-- Status code 
            if (varclsDFeCodes.IsStatusOKDownload(varStatCode))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
                return varclsReturnFunc;
            }
            //
            //--Processa os XMLs retornados
            System.Xml.XmlNodeList varXmlNodeList = pDocResponse.GetElementsByTagName("docZip");
            // Each docZip holds one compressed document. Every entry is unzipped, parsed and saved
            // on its own, in response order.
            foreach (System.Xml.XmlNode varXmlNode in varXmlNodeList)
            {
                string varXmlUnzip = clsCompress.funcUnzipText(varXmlNode.InnerXml);
                System.Xml.XmlDocument varXmlDocument = clsXmlHandler.funcGetStr(varXmlUnzip);
                //
                //-- Gera intXmlObject
                intXmlObject varclsXMLObj = await varXMLFactory.funcGetClassAsync(varclsConfig, varXmlDocument, false);
                if (varclsXMLObj != null)
                {
                    var varOption = new clsXmlObjOption()
                    {
                        ParFilial = this._Filial,
                        ParXmlObject = varXmlDocument,
                        ParBatchNum = pBatchNum,
                        ParNSUGov = _clsApiService.funcGetNSUNumber(varXmlNode),
                        ParDFeSource = "Sefaz"
                    };
                    //
                    //-- Salva o XML no S3
                    clsReturn varclsReturn1 = await varclsXMLObj.funcSaveXmlObjAsync(varOption);
                    // If saving one document fails, only that save's result is returned. Messages
                    // gathered for earlier documents and the download event are left out.
                    if (varclsReturn1.HasError)
                    {
                        return varclsReturn1;
                    }
                    //
                    //--Adiciona para returno de retorno da funcao
                    varclsReturnFunc.AddRange(varclsReturn1.Messages);
                    //
                    //-- Verifica se o XML está autorizado para download
                    if (typeof(clsXMLMDFeDoc).Equals(varclsXMLObj.GetType()))
                    {
                        varXmlDocFound = true;
                    }
                }
            }
            //
            //-- verifica se XML localizado
            if (varXmlDocFound == true)
            {
                await funcSaveEventDownloadAsync(pEvent);
            }
            else
            {
                // Uses code "999", unlike the "9999" used for a missing response.
                varclsReturnFunc.AddMessage(new clsMessage("W", "999", "Download do XML não liberado pela SEFAZ."));
            }
            //
            return varclsReturnFunc;
        }
        //-------------------------------------------------------------------------------------
        //-- Cria Evento para controle do registro Sincronizado
        //-------------------------------------------------------------------------------------
        /// <summary>
        ///-- Cria Evento para controle do registro Sincronizado
        /// </summary>
        /// <param name="pEvent"></param>
        /// <returns></returns>
        private async System.Threading.Tasks.Task<clsReturn> funcSaveEventDownloadAsync(Event pEvent)
        {
            bool varNewRecord = false;
            clsReturn varclsReturn = new clsReturn();
            util.fiscal.io.clsXmlHelper varclsHelper = new util.fiscal.io.clsXmlHelper();
            // The local time with its offset is formatted once, so the emission and authorization
            // date and time below all come from the same instant.
            string varDataAtual = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            //
            //--Verifica se o documento realmente existe na base de dados.
            Document varDocument = await new clsDataDoc().funcGetItemByKeyAsync(_Filial.CNPJ, pEvent.Chave);
            // With no stored document there is no protocol to copy, so the method returns an empty
            // result and writes neither an event nor a counter.
            if (varDocument == null)
            {
                return varclsReturn;
            }
            //
            //--Verifica se o registro já foi inserido
            Event varEvent = await new clsDataEvent()
                .funcGetItemByKeyAsync(pEvent.Chave, pEvent.tpEvento, pEvent.nSeqEvento);
            if (varEvent == null)
            {
                varNewRecord = true;
            }
            //
            //-- Adiociona protocolo do documento.
            pEvent.Protc = varDocument.Protc;
            pEvent.DtEmi = varclsHelper.funcGetData(varDataAtual);
            pEvent.HrEmi = varclsHelper.funcGetHora(varDataAtual);
            pEvent.DtAut = varclsHelper.funcGetData(varDataAtual);
            pEvent.HrAut = varclsHelper.funcGetHora(varDataAtual);
            pEvent.cStat = "135";
            pEvent.xMotivo = "Download realizado no Monitor";
            if (varNewRecord == true)
            {
                await new clsDataEvent().funcInsertAsync(pEvent);
            }
            else
            {
                await new clsDataEvent().funcUpdateAsync(pEvent);
            }
            //
            //-- Adiciona Counter do Event
            string varCounter = "monitor_event_" + pEvent.tpEvento;
            await new clsDataParameter().funcAddCounterAsync(varCounter, true);
            return varclsReturn;
        }
        //-------------------------------------------------------------------------------------
        //-- Generate XML
        //-------------------------------------------------------------------------------------
        /// <summary>
        /// Gera o xml de requisição que será enviado para o download
        /// do MDFe
        /// </summary>
        /// <param name="pEvent"></param>
        /// <returns>clsReturn com o XmlDocument em "DocRequest"</returns>
        private clsReturn funcGenerateXML(Event pEvent, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The request is nested as envelope → header/cabecMsg and body/dadosMsg →
                // distDFeInt → consChMDFe. The inherited helpers create each level and return the
                // node that the next call appends to.
                System.Xml.XmlDocument varDocRequest = funcGetDocRequest();
                //
                //--Envelope
                System.Xml.XmlNode varXmlNode1 = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                //
                //--Header
                System.Xml.XmlNode varXmlNode2 = funcSetHeader(varDocRequest, varXmlNode1, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode2 = funcSetCabecMsg(varDocRequest, varXmlNode2, "mdfe", pclsWebService.WBSACT);
                // cUF is the branch's state, the same value used to pick the endpoint.
                funcAddNode(varDocRequest, varXmlNode2, "cUF", _Filial.Estado);
                funcAddNode(varDocRequest, varXmlNode2, "versaoDados", pclsWebService.WBSVRS);
                //
                //--Monta Body
                System.Xml.XmlNode varXmlNode4 = funcSetBody(varDocRequest, varXmlNode1, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode4 = funcSetDadosMsg(varDocRequest, varXmlNode4, "mdfe", pclsWebService.WBSACT);
                //
                //--Dados do Serviços
                System.Xml.XmlElement varEletmp = varDocRequest.CreateElement("distDFeInt");
                //--Atributos da Tag DistDFeInt
                varEletmp.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/mdfe");
                // The versao attribute and versaoDados both come from the web service record, so
                // the header and the body always declare the same version.
                varEletmp.SetAttribute("versao", pclsWebService.WBSVRS);
                //--Adiciona a Tag
                varXmlNode4.AppendChild(varEletmp);
                //--Trata DistDFeInt
                varXmlNode4 = varEletmp;
                funcAddNode(varDocRequest, varXmlNode4, "tpAmb", pclsWebService.WBSENV);
                //
                //--CPF/CNPJ Autor
                string varCNPJ = clsFunction.funcGetValue(_Filial.CNPJ);
                varCNPJ = clsFunction.funcClearSpecialCaracter(varCNPJ);
                //--Verifica se é CPF ou CNPJ
                if (varCNPJ.Length <= 11)
                {
                    funcAddNode(varDocRequest, varXmlNode4, "CPF", varCNPJ);
                }
                else
                {
                    funcAddNode(varDocRequest, varXmlNode4, "CNPJ", varCNPJ);
                }
                //--Consulta por chave específica
                System.Xml.XmlElement varEleChave = varDocRequest.CreateElement("consChMDFe");
                varXmlNode4.AppendChild(varEleChave);
                varXmlNode4 = varEleChave;
                funcAddNode(varDocRequest, varXmlNode4, "chMDFe", pEvent.Chave);
                // DocRequest is added only when every step succeeds. On an exception the result
                // holds just the "E" message, which funcExecuteAsync sees through HasError.
                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para download do MDFe na SEFAZ.", ex));
            }
            return varclsReturnFunc;
        }
    }
}
