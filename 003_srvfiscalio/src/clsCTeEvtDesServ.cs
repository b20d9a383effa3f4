/*
 * Sends a signed evPrestDesacordo event for one CTe to SEFAZ and stores the resulting
 * procEventoCTe. funcExecuteAsync first runs funcCheckEventType, then loads the certificate, looks
 * up the event reception service for the event's cOrgao, builds and signs the request in
 * funcGenerateXML, sends it and passes both request and reply to funcProcessResultAsync. That
 * method joins the sent eventoCTe and the returned retEventoCTe through funcGetProcEvento and
 * hands the joined node to _clsApiService for saving. Any message from the first three steps ends
 * the run; the later steps end it only on an error.
 */
using data.fiscal.io;
using System;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCTeEvtDesServ : clsAbsDFeService, intDocEvent
    {
        /// <summary>
        /// Assigned in funcExecuteAsync; funcProcessResultAsync uses it to save the procEventoCTe,
        /// so processing depends on that assignment having run first.
        /// </summary>
        private clsDFeWebService _clsApiService;

        private Event _Event { get; set; }

        public clsCTeEvtDesServ(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // The type check runs before the certificate is loaded, so a rejected event costs no
            // certificate or network work.
            varclsReturnFunc = funcCheckEventType(_Filial, _Event);
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            };

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);
            // The service is looked up by the event's cOrgao, the same value written into cUF and
            // cOrgao of the request.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("CteRecepcaoEvento", _Event.cOrgao, "CTe");
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            };

            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            // pEvtDate reaches funcGenerateXML unchanged; a null or empty value makes it stamp the
            // current time instead.
            clsReturn returnGenerateXML = funcGenerateXML(_Event, pEvtDate, varclsWebService);
            varclsReturnFunc.AddRange(returnGenerateXML);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
            XmlDocument varDocRequest = returnGenerateXML.GetObject<XmlDocument>("DocRequest");

            clsReturn varclsReturnRequest = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService); ;
            varclsReturnFunc.AddRange(varclsReturnRequest);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
            XmlDocument varDocResponse = varclsReturnRequest.GetObject<XmlDocument>("DocResponse");

            // The request is passed along as well, because the stored procEventoCTe copies the
            // sent eventoCTe out of it.
            clsReturn returnProcessResult = await funcProcessResultAsync(varDocRequest, varDocResponse, _Event, pBatchNum, varclsWebService);
            varclsReturnFunc.AddRange(returnProcessResult);

            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocRequest, XmlDocument pDocResponse, Event pEvent, string pBatchNum, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            // Status is read under infEvento, the event's own result inside the reply.
            string varStatCode = _clsXmlHelper.Get(pDocResponse, "infEvento", "cStat", clsXmlHelper.enReturn.Value);
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "infEvento", "xMotivo", clsXmlHelper.enReturn.Value);

            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }
            else if (varclsDFeCodes.IsStatusOKEvent(varStatCode))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
                return varclsReturnFunc;
            }

            // The event object is changed in place, so the caller sees the SEFAZ code and reason
            // after the call.
            pEvent.cStat = varStatCode;
            pEvent.xMotivo = varStatReason;

            XmlDocument varDocResult = funcGetProcEvento(pDocRequest, pDocResponse, pclsWebService);
            using (XmlNodeList varXmlNodeList = varDocResult.GetElementsByTagName("procEventoCTe"))
            {
                // The current result is handed in and the returned one replaces it, so whatever
                // funcProcessNodeListAsync gives back is this method's final result.
                varclsReturnFunc = await _clsApiService.funcProcessNodeListAsync(varclsReturnFunc, varXmlNodeList, false, false, "Sefaz", pBatchNum, pEvent.Agent);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds a procEventoCTe with the first eventoCTe of the request and the first
        /// retEventoCTe of the reply; any further matches are ignored.
        /// </summary>
        private XmlDocument funcGetProcEvento(XmlDocument _DocRequest, XmlDocument _DocResponse, WebService pclsWebService)
        {
            XmlNode varXmlNode;

            XmlDocument varXmlDocument = new XmlDocument();
            // Whitespace is kept so the copied nodes keep their exact text.
            varXmlDocument.PreserveWhitespace = true;
            XmlDeclaration varXmlDecl = varXmlDocument.CreateXmlDeclaration("1.0", "UTF-8", null);
            // DocumentElement is still null here, so InsertBefore with a null reference appends
            // the declaration as the document's first child.
            XmlElement varXmlElem = varXmlDocument.DocumentElement;
            _ = varXmlDocument.InsertBefore(varXmlDecl, varXmlElem);

            varXmlNode = varXmlDocument;

            var varNodeConsChCTe = varXmlDocument.CreateElement("procEventoCTe");
            varNodeConsChCTe.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
            varNodeConsChCTe.SetAttribute("versao", pclsWebService.WBSVRS);
            varXmlNode.AppendChild(varNodeConsChCTe);
            varXmlNode = varNodeConsChCTe;

            //Nodes eventType type
            foreach (XmlElement varChildDocEvent in _DocRequest.GetElementsByTagName("eventoCTe"))
            {
                // ImportNode makes a deep copy owned by the new document; a node belonging to
                // another document cannot be appended directly.
                varXmlNode.AppendChild(varXmlDocument.ImportNode(varChildDocEvent, true));
                break;
            }

            //Nodes response return
            foreach (XmlElement varChildDocEvent in _DocResponse.GetElementsByTagName("retEventoCTe"))
            {
                varXmlNode.AppendChild(varXmlDocument.ImportNode(varChildDocEvent, true));
                break;
            }

            return varXmlDocument;
        }

        /// <summary>
        /// Builds a SOAP header with cabecMsg holding cUF and versaoDados, then a body whose
        /// dadosMsg holds eventoCTe with infEvento, detEvento and evPrestDesacordo, and finally
        /// signs infEvento.
        /// </summary>
        private clsReturn funcGenerateXML(Event pEvent, string pEvtDate, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varXmlDocument = funcGetDocRequest();
                XmlNode varXmlEnvelope = funcSetEnvelope(varXmlDocument, pclsWebService.WBSOAP);
                XmlNode varXmlNode = funcSetHeader(varXmlDocument, varXmlEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode = funcSetCabecMsg(varXmlDocument, varXmlNode, "cte", pclsWebService.WBSACT);

                funcAddNode(varXmlDocument, varXmlNode, "cUF", _Event.cOrgao);
                funcAddNode(varXmlDocument, varXmlNode, "versaoDados", pclsWebService.WBSVRS);
                // The body is built from varXmlEnvelope rather than varXmlNode, so it sits beside
                // the header under the envelope instead of inside cabecMsg.
                varXmlNode = funcSetBody(varXmlDocument, varXmlEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode = funcSetDadosMsg(varXmlDocument, varXmlNode, "cte", pclsWebService.WBSACT);

                var varConsChCTe = varXmlDocument.CreateElement("eventoCTe");
                varConsChCTe.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
                varConsChCTe.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNode.AppendChild(varConsChCTe);
                varXmlNode = varConsChCTe;

                var varNodeInfEvento = varXmlDocument.CreateElement("infEvento");
                // The Id is plain concatenation: tpEvento "E", key "K" and sequence "1" give
                // "IDEK1"; funcSignature later locates infEvento by this attribute.
                string varId = "ID" + _Event.tpEvento + pEvent.Chave + _Event.nSeqEvento;
                varNodeInfEvento.SetAttribute("Id", varId);
                varXmlNode.AppendChild(varNodeInfEvento);
                varXmlNode = varNodeInfEvento;

                funcAddNode(varXmlDocument, varXmlNode, "cOrgao", _Event.cOrgao);
                funcAddNode(varXmlDocument, varXmlNode, "tpAmb", pclsWebService.WBSENV);
                // The stored CNPJ is sent as it is; a value of 11 characters or fewer goes out as
                // CPF, a longer one as CNPJ.
                if (((Filial)_Filial).CNPJ.Length <= 11)
                {
                    funcAddNode(varXmlDocument, varXmlNode, "CPF", ((Filial)_Filial).CNPJ);
                }
                else
                {
                    funcAddNode(varXmlDocument, varXmlNode, "CNPJ", ((Filial)_Filial).CNPJ);
                }

                funcAddNode(varXmlDocument, varXmlNode, "chCTe", pEvent.Chave);
                // Without a given date the current local time is used; "zzz" appends the UTC
                // offset with a colon, such as "-03:00".
                if (String.IsNullOrEmpty(pEvtDate))
                {
                    funcAddNode(varXmlDocument, varXmlNode, "dhEvento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                }
                else
                {
                    funcAddNode(varXmlDocument, varXmlNode, "dhEvento", pEvtDate);
                }
                funcAddNode(varXmlDocument, varXmlNode, "tpEvento", _Event.tpEvento);
                funcAddNode(varXmlDocument, varXmlNode, "nSeqEvento", _Event.nSeqEvento);

                var varNodedetEvento = varXmlDocument.CreateElement("detEvento");
                // versaoEvento takes the same version string as the service record.
                varNodedetEvento.SetAttribute("versaoEvento", pclsWebService.WBSVRS);
                varXmlNode.AppendChild(varNodedetEvento);
                varXmlNode = varNodedetEvento;

                var varNodevEvPrestDesacordo = varXmlDocument.CreateElement("evPrestDesacordo");
                varXmlNode.AppendChild(varNodevEvPrestDesacordo);
                varXmlNode = varNodevEvPrestDesacordo;

                funcAddNode(varXmlDocument, varXmlNode, "descEvento", _Event.xEvento);
                // indDesacordoOper is always "1"; the free text goes in xObs after clsFunction
                // strips special characters from xJust.
                funcAddNode(varXmlDocument, varXmlNode, "indDesacordoOper", "1");
                funcAddNode(varXmlDocument, varXmlNode, "xObs", clsFunction.funcClearSpecialCaracter(_Event.xJust));

                // The signing result replaces varclsReturnFunc; on error it is returned as is,
                // without any DocRequest.
                varclsReturnFunc = funcSignature(varConsChCTe, "infEvento", "Id");
                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }

                XmlElement varNewChild = (XmlElement)varclsReturnFunc.GetObject("Object");
                // The element funcSignature returns under "Object" is imported and appended to
                // eventoCTe after infEvento.
                varConsChCTe.AppendChild(varXmlDocument.ImportNode(varNewChild, true));

                // The unsigned-then-signed document is stored under "DocRequest", the key
                // funcExecuteAsync reads.
                varclsReturnFunc.AddValue("DocRequest", varXmlDocument);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para envio do Evento do CTe a SEFAZ.", ex));
            };

            return varclsReturnFunc;
        }

        /// <summary>
        /// Adds a "W" 8888 message when tpEvento equals the disagreement code from clsDFeCodes and
        /// funcIsCNPJ rejects the branch document; every other combination returns an empty result.
        /// Exceptions are recorded with AddException rather than thrown, and funcExecuteAsync stops
        /// on any message either way.
        /// </summary>
        private clsReturn funcCheckEventType(FilialView pclsFilial, Event pclsEvent)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varDocType = clsFunction.funcGetValue(pclsEvent.tpEvento, "");
                string varDisagreeEvent = new clsDFeCodes().GetCTeDisagree();

                if (!clsFunction.funcIsCNPJ(clsFunction.funcGetValue(((Filial)pclsFilial).CNPJ, "")) && varDocType.Equals(varDisagreeEvent))
                {
                    clsMessage msg = new clsMessage("W", "8888", "Evento no Monitor disponível somente para Pessoa Jurídica.");
                    varclsReturnFunc.AddMessage(msg);
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
