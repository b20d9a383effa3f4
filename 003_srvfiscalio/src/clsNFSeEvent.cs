/*
 * Registers an event for an NFSe with the national web service and stores the event XML returned
 * for it. funcExecuteAsync loads the certificate and resolves the "NFSeEventNacional" endpoint for
 * the branch's state. funcGenerateXML builds and signs a pedRegEvento document, and
 * funcGenerateJson gzips it into a JSON body that is sent to "<address>/<key>/eventos".
 * funcProcessResultAsync turns the JSON reply into messages, updates the Event passed in and saves
 * the unzipped event XML through the handler chosen by clsXmlFactory. Each stage returns early
 * when the stage before it reports an error.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFSeEvent : clsAbsDFeService, intDocEvent
    {
        private clsNFSeWebService _clsApiService;
        private data.fiscal.io.Event _Event { get; set; }

        /// <summary>
        /// Supplies the justification code list used when building the event XML.
        /// </summary>
        private clsDFeCodes _clsDFeCodes = new clsDFeCodes();

        public clsNFSeEvent(FilialView pFilial, data.fiscal.io.Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);
            // Any message here, warnings included, stops the run before the endpoint lookup.
            if (varclsReturnFunc.HasMessage())
                return varclsReturnFunc;

            _clsApiService = new clsNFSeWebService(_Filial, _Certificado);

            var varclsReturnWS = await _clsApiService.funcGetWebServiceAsync("NFSeEventNacional", ((Filial)_Filial).Estado, "NFSe");
            if (varclsReturnWS.HasMessage())
                return varclsReturnWS;

            WebService varclsWebService = varclsReturnWS.GetObject<WebService>("WebService");

            var varclsReturnJ = funcGenerateJson(_Event, pEvtDate, varclsWebService);
            varclsReturnFunc.AddRange(varclsReturnJ);
            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            // This holds the serialized JSON body produced by funcGenerateJson.
            string varDocRequest = varclsReturnJ.GetValue("DocRequest");

            string varURL = varclsWebService.WBSADR + "/" + _Event.Chave + "/eventos";

            var varRetEven = await _clsApiService.funcRequestAsync(varURL, varclsWebService, varDocRequest);
            varclsReturnFunc.AddRange(varRetEven);

            string varDocResponse = varRetEven.GetValue("JsonResponse");
            // A failed request still carries on to result processing when a response body came
            // back, so the service's own error list can be reported.
            if (varDocResponse == null && varclsReturnFunc.HasError)
                return varclsReturnFunc;

            var varclsRetProc = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum);
            varclsReturnFunc.AddRange(varclsRetProc);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Success is decided only by the presence of eventoXmlGZipB64. If it is present, the event
        /// is updated in place and the event XML is saved; error items or an empty reply return
        /// messages without touching the event.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(string pDocResponse, data.fiscal.io.Event pEvent, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            // An empty reply skips deserialization and continues with an empty result object.
            clsEvtReturn varclsEvtReturn = clsFunction.IsEmpty(pDocResponse) ? null : JsonConvert.DeserializeObject<clsEvtReturn>(pDocResponse);
            if (varclsEvtReturn == null)
                varclsEvtReturn = new clsEvtReturn();

            // Json.NET writes null into the field when the JSON has "erro": null, replacing the
            // initializer, so the list is restored here before the loop.
            if (varclsEvtReturn.erro == null)
                varclsEvtReturn.erro = new List<clsEvtItemReturn>();

            foreach (clsEvtItemReturn varclsEvtItemReturn in varclsEvtReturn.erro)
            {
                // Each error item becomes an error keyed by codigo, for example descricao "X" and
                // complemento "Y" give "X : Y". Any such item returns before the success handling.
                string varDescAll = varclsEvtItemReturn.descricao + " : " + varclsEvtItemReturn.complemento;
                varclsReturnFunc.AddError(varclsEvtItemReturn.codigo, varDescAll);
            }
            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            // An empty reply with no error items is reported as a W 9999 warning.
            if (clsFunction.IsEmpty(pDocResponse))
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            if (!clsFunction.IsEmpty(varclsEvtReturn.eventoXmlGZipB64))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", "135", "Evento registrado e vinculado a NFSe"));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            // Métodos geram erros, processados a parte
            string varCStat = "135";
            // The status is fixed at 135 and run through clsDFeCodes; an accepted code leads on to
            // updating the event and saving its XML.
            string varXMotivo = "Evento registrado e vinculado a NFSe";
            if (varclsDFeCodes.IsStatusOKEvent(varCStat))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varCStat, varXMotivo));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varCStat, varXMotivo));
                return varclsReturnFunc;
            }

            // These fields are set on the caller's Event object, and they stay set even if the
            // save below fails.
            pEvent.cStat = varCStat;
            pEvent.xMotivo = varXMotivo;
            pEvent.Protc = varclsEvtReturn.dataHoraProcessamento;

            // The event XML arrives gzipped and Base64-encoded and is unpacked to text here.
            string varXMLStr = clsCompress.funcUnzipText(varclsEvtReturn.eventoXmlGZipB64);

            Configuration varclsConfigurationEvtAuto = await funcGetConfigAsync();

            var varXmlDocEvtRetSefaz = clsXmlHandler.funcGetStr(varXMLStr);
            clsXmlFactory varclsXMLFactory = new clsXmlFactory();
            intXmlObject varclsXmlObjectKey = await varclsXMLFactory.funcGetClassAsync(varclsConfigurationEvtAuto, varXmlDocEvtRetSefaz, false);
            // When no handler class fits the XML, the messages gathered so far are returned and
            // nothing is saved.
            if (varclsXmlObjectKey == null)
            {
                return varclsReturnFunc;
            }

            clsXmlObjOption varclsXmlSefazObjOption = new clsXmlObjOption()
            {
                ParFilial = _Filial,
                ParXmlObject = varXmlDocEvtRetSefaz,
                ParChannel = null,
                ParRetObject = false,
                ParXmlJurVal = false,
                ParDFeSource = "Sefaz",
                ParBatchNum = pBatchNum
            };

            // The handler saves the event XML with "Sefaz" as source and the caller's batch
            // number.
            clsReturn varReturn = await varclsXmlObjectKey.funcSaveXmlObjAsync(varclsXmlSefazObjOption);
            varclsXmlObjectKey = null;

            if (varReturn.HasError)
                return varReturn;

            // Only the save's values are merged; its messages are not.
            varclsReturnFunc.Values.AddRange(varReturn.Values);

            return varclsReturnFunc;
        }

        /// <summary>
        /// The signed XML's OuterXml is encoded as UTF-8, compressed by clsCompress into a string,
        /// wrapped in clsGZipContent and serialized with Json.NET into the request body.
        /// </summary>
        private clsReturn funcGenerateJson(data.fiscal.io.Event pEvent, string pEvtDate, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varclsReturnXML = funcGenerateXML(pEvent, pEvtDate, pclsWebService);
                if (varclsReturnXML.HasError)
                    return varclsReturnXML;

                XmlDocument varXmlRequest = varclsReturnXML.GetObject<XmlDocument>("XmlRequest");

                clsGZipContent varclsGZipContent = new clsGZipContent(clsCompress.funcZipBytesToString(Encoding.UTF8.GetBytes(varXmlRequest.OuterXml)));

                string varDocRequest = JsonConvert.SerializeObject(varclsGZipContent);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception varE)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo JSON para envio do Evento da NFSe a SEFAZ.", varE));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// The tree is pedRegEvento(xmlns, versao) containing infPedReg(Id), which holds tpAmb,
        /// verAplic, dhEvento, CPFAutor or CNPJAutor, chNFSe and e&lt;tpEvento&gt; with xDesc and
        /// an optional cMotivo and xMotivo. The signature is appended to pedRegEvento after
        /// infPedReg.
        /// </summary>
        private clsReturn funcGenerateXML(data.fiscal.io.Event pEvent, string pEvtDate, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                XmlDocument varXmlRequest = funcGetDocRequest();

                XmlElement varXmlNFSeEvent = varXmlRequest.CreateElement("pedRegEvento");
		        varXmlNFSeEvent.SetAttribute("xmlns", "http://www.sped.fazenda.gov.br/nfse");
                // The schema version and, below, the environment both come from the web service
                // record rather than the event.
                varXmlNFSeEvent.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlRequest.AppendChild(varXmlNFSeEvent);

                XmlElement varXmlWork = varXmlNFSeEvent;

                //--------------------------------------------------------------

                XmlElement varXmlInfPedReg = varXmlRequest.CreateElement("infPedReg");
                // The Id is "PRE", then the key, then the event type, so key "K1" and type
                // "101101" give "PREK1101101". The signature refers to this Id.
                string varInfPedReg = "PRE" + pEvent.Chave + _Event.tpEvento;
                varXmlInfPedReg.SetAttribute("Id", varInfPedReg);
                varXmlWork.AppendChild(varXmlInfPedReg);

                varXmlWork = varXmlInfPedReg;

                //--------------------------------------------------------------

                funcAddNode(varXmlRequest, varXmlWork, "tpAmb", pclsWebService.WBSENV);

                string varVersion = $"Fiscal.io {GetType().Assembly.GetName().Version}";
                // "Fiscal.io " plus the assembly version is limited to 20 characters by
                // funcSubString.
                varVersion = clsFunction.funcSubString(varVersion, 0, 20);
                funcAddNode(varXmlRequest, varXmlWork, "verAplic", varVersion);

                if (string.IsNullOrEmpty(pEvtDate))
                {
                    // With no date supplied the local time is used, and the zzz part adds the UTC
                    // offset.
                    funcAddNode(varXmlRequest, varXmlWork, "dhEvento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
                }
                else
                {
                    funcAddNode(varXmlRequest, varXmlWork, "dhEvento", pEvtDate);
                }

                // Eleven characters or fewer is taken as a CPF and anything longer as a CNPJ, so a
                // 14-digit number goes into CNPJAutor.
                if (((Filial)_Filial).CNPJ.Length <= 11)
                {
                    funcAddNode(varXmlRequest, varXmlWork, "CPFAutor", ((Filial)_Filial).CNPJ);
                }
                else
                {
                    funcAddNode(varXmlRequest, varXmlWork, "CNPJAutor", ((Filial)_Filial).CNPJ);
                }

                funcAddNode(varXmlRequest, varXmlWork, "chNFSe", pEvent.Chave);

                // The element name is built from the event type, so type "101101" yields
                // "e101101".
                XmlElement varXmlTpEvento = varXmlRequest.CreateElement("e" + _Event.tpEvento);

                funcAddNode(varXmlRequest, varXmlTpEvento, "xDesc", pEvent.xEvento);

                varXmlWork.AppendChild(varXmlTpEvento);

                varXmlWork = varXmlTpEvento;

                if (!clsFunction.IsEmpty(pEvent.xJust))
                {
                    // The justification text is looked up by name in the NFSe code list. Unmatched
                    // text falls back to code 9 with the text itself as xMotivo, so "foo" gives
                    // cMotivo 9 and xMotivo "foo".
                    clsObjectType varclsObjectType = _clsDFeCodes.funcNFSeJustCodeList(true)
                        .FirstOrDefault(r => clsFunction.IsEqual(r.Name, pEvent.xJust, true));
                    if (varclsObjectType == null)
                    {
                        varclsObjectType = new clsObjectType() { Value = "9", Name = pEvent.xJust };
                    }
                    funcAddNode(varXmlRequest, varXmlWork, "cMotivo", varclsObjectType.Value);
                    funcAddNode(varXmlRequest, varXmlWork, "xMotivo", varclsObjectType.Name);
                }

                // funcSignature signs the infPedReg element found through its Id attribute. Its
                // result replaces the working result, so the request is added to that object.
                varclsReturnFunc = funcSignature(varXmlNFSeEvent, "infPedReg", "Id");
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                XmlElement varXmlSignature = (XmlElement)varclsReturnFunc.GetObject("Object");
                // The signature is imported because it may belong to another XmlDocument, and
                // appending it directly would then fail.
                varXmlNFSeEvent.AppendChild(varXmlRequest.ImportNode(varXmlSignature, true));

                varclsReturnFunc.AddValue("XmlRequest", varXmlRequest);
            }
            catch (Exception varE)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para envio do Evento da NFSe a SEFAZ.", varE));
            }

            return varclsReturnFunc;
        }

        #region Classes de Retorno - JSON
        /// <summary>
        /// This mirrors the JSON reply of the event service, and Json.NET matches these field names
        /// to the JSON keys.
        /// </summary>
        private class clsEvtReturn
        {
            public string tipoAmbiente;
            public string versaoAplicativo;
            public string dataHoraProcessamento;
            public string eventoXmlGZipB64;
            public List<clsEvtItemReturn> erro = new List<clsEvtItemReturn>();
        }
        /// <summary>
        /// One error entry from the reply; its three fields are joined into a single error message.
        /// </summary>
        private class clsEvtItemReturn
        {
            public string codigo;
            public string descricao;
            public string complemento;
        }
        #endregion
    }
}
