/*
 * Sends the cancellation of a service-disagreement event for a CTe key to the reception event web
 * service. funcExecuteAsync first runs several checks: the branch document type, the certificate,
 * and a status-service query. It then searches the stored disagreement events for the key and
 * picks the first one with no cancellation referencing its protocol. That protocol becomes
 * _Event.ProtRef. Next it builds and signs the SOAP envelope in funcGenerateXML, posts it, and
 * hands the response to funcProcessResultAsync. There, an accepted cStat is stored on the event
 * and a procEventoCTe document is built by funcGetProcEvento for node processing. _clsApiService
 * is created inside funcExecuteAsync and later used by funcProcessResultAsync, so processing
 * cannot run before the request step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using System.IO;
using System.Xml;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Método de Cancelamento de Evento de Prestação em Desacordo
    /// Método para serviço: [CteRecepcaoEvento]
    /// </summary>
    public class clsCTeEvtDesServCanc : clsAbsDFeService, intDocEvent
    {
        /// <summary>
        /// Event
        /// </summary>
        private Event _Event { get; set; }
        /// <summary>
        /// Set in funcExecuteAsync; funcProcessResultAsync depends on it being assigned first.
        /// </summary>
        private clsDFeWebService _clsApiService;
        private clsDataEvent _clsDataEvent = new clsDataEvent();

        /// <summary>
        /// Event of "Desacordo com o Serviço" Cancel
        /// Busca o evento de desacordo ainda não cancelado e armazena [varclsEvtOriginal] como referência.
        /// </summary>
        /// <param name="pFilial">Branch</param>
        /// <param name="pEvent">Event</param>
        public clsCTeEvtDesServCanc(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();

            _Event = pEvent;
        }

        /// <summary>
        /// Run
        /// </summary>
        /// <param name="pEvtDate">Event Date</param>
        /// <param name="pBatchNum">BatchNum</param>
        /// <returns>clsReturn</returns>
        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            var varclsReturnFunc = new clsReturn();

            // Each step stops the run as soon as its clsReturn carries any message, warnings
            // included.
            varclsReturnFunc = funcCheckEventType(_Filial, _Event);
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            // A status-service event for the same key and agent runs before the cancellation. Its
            // returned value is not used by the steps that follow.
            String evtStatus = new clsDFeCodes().GetEvtConsStatuWebs();
            Event varclsEvtTpConsStatus = await new clsEventTemplate().GetAsync(_Filial, _Event.Chave, evtStatus, _Event.Agent);
            clsCTeStatusWbs varclsStatusCTeWebService = new clsCTeStatusWbs(_Filial, varclsEvtTpConsStatus);
            await varclsStatusCTeWebService.funcExecuteAsync(pEvtDate, pBatchNum);


            /** Referencia do documento original on [tpEvento] */
            String varEvtTpDesacordo = new clsDFeCodes().GetCTeDisagree();
            /** Cancelamento do Evento */
            String varEvtCancDesacordoSrv = new clsDFeCodes().GetCTeDisagreeCanc();

            Event varclsEvtOriginal = null;

            // Picks the first disagreement event that has no cancellation referencing its
            // protocol. For example, with disagreements under protocols A and B where A is already
            // cancelled, B is chosen.
            List<Event> varListEvents = await _clsDataEvent.funcGetListByChaveTpEventoAsync(_Event.Chave, varEvtTpDesacordo);
            foreach (Event varEvt in varListEvents)
            {
                var varclsEvtCanc = await _clsDataEvent.funcGetItemByChaveTpEvtProtRefAsync(varEvt.Chave, varEvtCancDesacordoSrv, varEvt.Protc);
                if (varclsEvtCanc == null)
                {
                    varclsEvtOriginal = varEvt.GetClone();
                    break;
                }
            }

            // With no open disagreement left, a 8888 warning is returned and nothing is sent.
            if (varclsEvtOriginal == null)
            {
                clsMessage varclsMessage = new clsMessage("W", "8888", "Evento de Desacordo de Serviço a ser cancelado não encontrado.");
                varclsReturnFunc.AddMessage(varclsMessage);
            }

            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            // This protocol is written into the request as nProtEvPrestDes.
            _Event.ProtRef = varclsEvtOriginal.Protc;

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);
            // A successful lookup carries the resolved endpoint under the "WebService" key.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("CteRecepcaoEvento", _Event.cOrgao, "CTe");
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            // The signed request is stored under "DocRequest"; errors from generation stop the
            // run.
            clsReturn varclsReturnOperation = funcGenerateXML(_Event, pEvtDate, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnOperation);
            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            XmlDocument varDocRequest = varclsReturnOperation.GetObject<XmlDocument>("DocRequest");
            // The response document is read under "DocResponse" and paired with the request for
            // result processing.
            clsReturn varclsReturnDoc = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnDoc);
            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            XmlDocument varDocResponse = varclsReturnDoc.GetObject<XmlDocument>("DocResponse");

            //----------------------------------------------------
            // Process Result and Extension Files [retEvento + -proc-] 
            //----------------------------------------------------
            clsReturn varReturnOperation = await funcProcessResultAsync(varDocRequest, varDocResponse, _Event, pBatchNum, varclsWebService);
            varclsReturnFunc.AddRange(varReturnOperation);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Process Service Response
        /// </summary>
        /// <param name="pDocRequest">Request</param>
        /// <param name="pDocResponse">Response</param>
        /// <param name="pEvent">Event</param>
        /// <param name="pBatchNum">Batch Number</param>
        /// <param name="pclsWebService">Webservice</param>
        /// <returns>Operation Result</returns>
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocRequest, XmlDocument pDocResponse, Event pEvent, String pBatchNum, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            // cStat and xMotivo are read from the response's infEvento node.
            string varstRetEvento = _clsXmlHelper.Get(pDocResponse, "infEvento", "cStat", clsXmlHelper.enReturn.Node);
            string varxMotivo = _clsXmlHelper.Get(pDocResponse, "infEvento", "xMotivo", clsXmlHelper.enReturn.Node);

            // A null response gives a 9999 warning and ends processing.
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }
            else
            {
                // An accepted status adds an "S" message and continues. Any other status adds a
                // "W" message with the returned code and reason, and returns without touching the
                // event.
                if (varclsDFeCodes.IsStatusOKEvent(varstRetEvento))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("S", varstRetEvento, varxMotivo));
                }
                else
                {
                    varclsReturnFunc.AddMessage(new clsMessage("W", varstRetEvento, varxMotivo));
                    return varclsReturnFunc;
                }
            }

            // Only an accepted status is recorded on the event.
            pEvent.cStat = varstRetEvento;
            pEvent.xMotivo = varxMotivo;

            XmlDocument varDocResponse = funcGetProcEvento(pDocRequest, pDocResponse, pclsWebService);

            using (XmlNodeList varXmlNodeList = varDocResponse.GetElementsByTagName("procEventoCTe"))
            {
                // The success message gathered so far is passed in, and the returned clsReturn
                // replaces it.
                varclsReturnFunc = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, false, false, "Sefaz", pBatchNum, pEvent.Agent);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Make Extension Response File (-proc-)
        /// </summary>
        /// <param name="_DocRequest">Request</param>
        /// <param name="_DocResponse">Response</param>
        /// <param name="pclsWebService">Webservice</param>
        /// <returns>XmlDocument</returns>
        private XmlDocument funcGetProcEvento(XmlDocument _DocRequest, XmlDocument _DocResponse, WebService pclsWebService)
        {
            XmlNode varXmlNode;
            XmlDocument varXmlReturn = new XmlDocument();
            varXmlReturn.PreserveWhitespace = true;

            XmlDeclaration varNewDeclaration = varXmlReturn.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement varencRoot = varXmlReturn.DocumentElement;
            // The document has no root yet, so the declaration simply becomes its first node.
            varXmlReturn.InsertBefore(varNewDeclaration, varencRoot);
            varXmlNode = varXmlReturn;

            // The proc document is procEventoCTe holding the signed request's eventoCTe and the
            // response's retEventoCTe, in that order.
            XmlElement varElement = varXmlReturn.CreateElement("procEventoCTe");
            varElement.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
            varElement.SetAttribute("versao", pclsWebService.WBSVRS);

            varXmlNode.AppendChild(varElement);
            varXmlNode = varElement;

            // Only the first eventoCTe and the first retEventoCTe are taken. The break stops after
            // one of each.
            foreach (XmlElement varXmlItem in _DocRequest.GetElementsByTagName("eventoCTe"))
            {
                varXmlNode.AppendChild(varXmlReturn.ImportNode(varXmlItem, true));
                break;
            }

            foreach (XmlElement varXmlItem in _DocResponse.GetElementsByTagName("retEventoCTe"))
            {
                varXmlNode.AppendChild(varXmlReturn.ImportNode(varXmlItem, true));
                break;
            }

            return varXmlReturn;
        }

        /// <summary>
        /// Generate XML Doc [Envelope]
        /// </summary>
        /// <param name="pEvent">Event</param>
        /// <param name="pEvtDate">Event Date</param>
        /// <param name="pclsWebService">Webservice</param>
        /// <returns>XML [Envelope]</returns>
        private clsReturn funcGenerateXML(Event pEvent, String pEvtDate, WebService pclsWebService)
        {
            // Builds the SOAP envelope. The header message carries cUF and versaoDados. The body
            // message carries eventoCTe, which holds infEvento with its detail and signature. This
            // is called with _Event as pEvent, so both names read the same object.
            clsReturn varRetorno = new clsReturn();

            try
            {
                XmlDocument varXmlDocument = funcGetDocRequest();
                XmlNode varXmlNode = funcSetEnvelope(varXmlDocument, pclsWebService.WBSOAP);

                XmlNode varXmlElement = funcSetHeader(varXmlDocument, varXmlNode, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlElement = funcSetCabecMsg(varXmlDocument, varXmlElement, "cte", pclsWebService.WBSACT);
                funcAddNode(varXmlDocument, varXmlElement, "cUF", _Event.cOrgao);
                funcAddNode(varXmlDocument, varXmlElement, "versaoDados", pclsWebService.WBSVRS);

                varXmlElement = funcSetBody(varXmlDocument, varXmlNode, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlElement = funcSetDadosMsg(varXmlDocument, varXmlElement, "cte", pclsWebService.WBSACT);

                XmlElement varEventoCTe = varXmlDocument.CreateElement("eventoCTe");
                varEventoCTe.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
                varEventoCTe.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlElement.AppendChild(varEventoCTe);
                varXmlElement = varEventoCTe;

                XmlElement varInfEvento = varXmlDocument.CreateElement("infEvento");
                // The Id joins "ID", tpEvento, the key and nSeqEvento. For example, type T, key K
                // and sequence 1 give "IDTK1". The signature below references this Id.
                String varClassType = "ID" + _Event.tpEvento + pEvent.Chave + _Event.nSeqEvento;
                varInfEvento.SetAttribute("Id", varClassType);
                varXmlElement.AppendChild(varInfEvento);
                varXmlElement = varInfEvento;

                funcAddNode(varXmlDocument, varXmlElement, "cOrgao", _Event.cOrgao);
                funcAddNode(varXmlDocument, varXmlElement, "tpAmb", pclsWebService.WBSENV);

                // A document of 11 or fewer characters is sent as CPF; a longer one is sent as
                // CNPJ.
                if (_Filial.CNPJ.Length <= 11)
                {
                    funcAddNode(varXmlDocument, varXmlElement, "CPF", _Filial.CNPJ);
                }
                else
                {
                    funcAddNode(varXmlDocument, varXmlElement, "CNPJ", _Filial.CNPJ);
                }

                //Fixo pra Cancelamento
                funcAddNode(varXmlDocument, varXmlElement, "chCTe", pEvent.Chave);

                // Without a supplied date, the current local time is used, with its UTC offset.
                if (String.IsNullOrEmpty(pEvtDate))
                {
                    funcAddNode(varXmlDocument, varXmlElement, "dhEvento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                }
                else
                {
                    funcAddNode(varXmlDocument, varXmlElement, "dhEvento", pEvtDate);
                }

                funcAddNode(varXmlDocument, varXmlElement, "tpEvento", _Event.tpEvento);
                funcAddNode(varXmlDocument, varXmlElement, "nSeqEvento", _Event.nSeqEvento);

                XmlElement varDetEvento = varXmlDocument.CreateElement("detEvento");
                varDetEvento.SetAttribute("versaoEvento", pclsWebService.WBSVRS);
                varXmlElement.AppendChild(varDetEvento);
                varXmlElement = varDetEvento;


                // The cancellation detail holds only the description and the protocol of the
                // disagreement being cancelled.
                XmlElement varIdentNode = varXmlDocument.CreateElement("evCancPrestDesacordo");
                varXmlElement.AppendChild(varIdentNode);
                varXmlElement = varIdentNode;

                funcAddNode(varXmlDocument, varXmlElement, "descEvento", _Event.xEvento);
                funcAddNode(varXmlDocument, varXmlElement, "nProtEvPrestDes", _Event.ProtRef);

                // Signs eventoCTe over the infEvento Id attribute. The signature element is
                // returned under "Object" and appended after infEvento.
                varRetorno = funcSignature(varEventoCTe, "infEvento", "Id");

                if (varRetorno.HasError) { return varRetorno; }

                XmlElement varXmlSignElement = (XmlElement)varRetorno.GetObject("Object");

                varEventoCTe.AppendChild(varXmlDocument.ImportNode(varXmlSignElement, true));

                varRetorno.AddValue("DocRequest", varXmlDocument);
            }
            catch (Exception ex)
            {
                // Failures are returned as an "E" message carrying the exception, not thrown.
                varRetorno.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para envio do Evento do CTe a SEFAZ.", ex, ""));
            }

            return varRetorno;
        }

        /// <summary>
        /// Blocks only one case: the branch document is not a CNPJ and the event type equals the
        /// disagreement code. All other combinations pass with an empty result.
        /// </summary>
        private clsReturn funcCheckEventType(FilialView pclsFilial, Event pclsEvent)
        {
            clsReturn varReturnFunc = new clsReturn();
            try
            {
                String varTipoEvento = clsFunction.funcGetValue(pclsEvent.tpEvento, "");
                String varEvtTpDesacordo = new clsDFeCodes().GetCTeDisagree();

                String varDocCNPJ = clsFunction.funcGetValue(pclsFilial.CNPJ, "");
                Boolean varIsCNPJ = clsFunction.funcIsCNPJ(varDocCNPJ);
                if (!varIsCNPJ)
                {
                    if (varTipoEvento.Equals(varEvtTpDesacordo))
                    {
                        clsMessage variclsMessage = new clsMessage("W", "8888", "Evento no Monitor disponível somente para Pessoa Jurídica.");
                        varReturnFunc.AddMessage(variclsMessage);
                    }
                }
            }
            catch (Exception ex)
            {
                varReturnFunc.AddException(ex);
            }

            return varReturnFunc;
        }
    }
}
