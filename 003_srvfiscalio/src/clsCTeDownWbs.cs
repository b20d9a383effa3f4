/*
 * Downloads one CTe by its access key from the SEFAZ distribution service and stores every
 * document that comes back. funcExecuteAsync loads the branch certificate and refuses to call
 * while a recent 656 rejection is recorded for the branch and event type. It then looks up the web
 * service for the branch state, builds the request in funcGenerateXML, sends it and hands the
 * reply to funcProcessResultAsync. The 656 times live in a dictionary reached through the
 * clsAbsDFeService type, so every instance sees a time another one recorded. Each step's clsReturn
 * is merged into one result, and a step that reports an error ends the run.
 */
using System;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    public class clsCTeDownWbs : clsAbsDFeService, intDocEvent
    {
        /// <summary>
        /// Created in funcExecuteAsync only after the certificate loads; funcProcessResultAsync
        /// reads NSU numbers through it, so processing must not run before funcExecuteAsync assigns
        /// it.
        /// </summary>
        private clsDFeWebService _clsApiService;

        private Event _Event { get; set; }

        public clsCTeDownWbs(FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            // The event supplies the access key (Chave) sent in the request and the tpEvento that
            // is part of the 656 key.
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // Any message from the certificate step stops the run, not only an error; the later
            // steps stop only when HasError is set.
            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            };

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            // The key is per branch and event type: a CNPJ "11222333000144" with tpEvento "E"
            // gives "11222333000144-CTe-E".
            string varMessageKey = ((Filial)_Filial).CNPJ + "-CTe-" + _Event.tpEvento;
            // When the key is absent, TryGetValue leaves time656 at DateTime.MinValue, which never
            // passes the one-hour test, so a first call goes through.
            clsAbsDFeService._List656Message.TryGetValue(varMessageKey, out DateTime time656);
            // A 656 recorded at 10:15 blocks calls until 11:15; in that window the warning is
            // returned without contacting SEFAZ.
            if (time656 > DateTime.Now.AddHours(-1))
            {
                string msg656 = "Rejeicao: Consumo Indevido (Ultrapassou o limite de 20 consultas por hora)";
                varclsReturnFunc.AddWarn("656", msg656);
                return varclsReturnFunc;
            }

            // The service is chosen by the branch state, not by the event's cOrgao as in the other
            // CTe services.
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("CTeDistribuicaoDFe", ((Filial)_Filial).Estado, "CTe");
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            };
            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            // funcGenerateXML catches its own exceptions, so a build failure arrives as an "E"
            // message and stops the run through HasError.
            clsReturn returnGenerateXML = funcGenerateXML(_Event, varclsWebService);
            varclsReturnFunc.AddRange(returnGenerateXML);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
            XmlDocument varDocRequest = returnGenerateXML.GetObject<XmlDocument>("DocRequest");

            clsReturn returnRequest = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(returnRequest);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
            XmlDocument varDocResponse = returnRequest.GetObject<XmlDocument>("DocResponse");

            // There is no error check after this merge, so the 656 test below sees every message
            // gathered so far, including those from processing.
            clsReturn returnProcessResult = await funcProcessResultAsync(varDocResponse, _Event, pBatchNum);
            varclsReturnFunc.AddRange(returnProcessResult);

            // Each 656 replaces the recorded time for the key, so a later 656 moves the one-hour
            // window forward.
            if (varclsReturnFunc.funcHasNumber("656"))
            {
                clsAbsDFeService._List656Message[varMessageKey] = DateTime.Now;
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns cStat and xMotivo into an "S" or "W" message, then unpacks each docZip and saves
        /// it through the handler that clsXmlFactory picks for the loaded configuration.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, Event pEvent, string pBatchNum)
        {
            clsXmlFactory varXMLFactory = new clsXmlFactory();
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();
            bool varXmlDocFound = false;

            Configuration varclsConfig = await funcGetConfigAsync();

            // The empty parent name makes the helper read cStat and xMotivo from the reply as a
            // whole.
            string varStatCode = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.Value);
            string varStatReason = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.Value);
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }
            else if (varclsDFeCodes.IsStatusOKDownload(varStatCode))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varStatCode, varStatReason));
            }
            else 
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varStatCode, varStatReason));
                return varclsReturnFunc;
            }

            XmlNodeList docList = pDocResponse.GetElementsByTagName("docZip");
            foreach (XmlNode varXmlNode in docList)
            {
                // Each docZip holds compressed text; it is unpacked and parsed into its own
                // XmlDocument before a handler is chosen.
                string varDecompress = clsCompress.funcUnzipText(varXmlNode.InnerXml);
                XmlDocument varXmlDocument = clsXmlHandler.funcGetStr(varDecompress);

                intXmlObject varclsXMLObj = await varXMLFactory.funcGetClassAsync(varclsConfig, varXmlDocument, false);
                // A null handler means the factory has no class for that document, and it is
                // skipped without any message.
                if (varclsXMLObj != null)
                {
                    clsXmlObjOption varclsXmlObjOption = new clsXmlObjOption()
                    {
                        ParFilial = _Filial,
                        ParXmlObject = varXmlDocument,
                        ParBatchNum = pBatchNum,
                        ParNSUGov = _clsApiService.funcGetNSUNumber(varXmlNode),
                        ParDFeSource = "Sefaz"
                    };
                    // The options pass the branch, the parsed document, the batch number, the NSU
                    // read from the docZip node and the source "Sefaz".
                    clsReturn varclsReturnXmlObj = await varclsXMLObj.funcSaveXmlObjAsync(varclsXmlObjOption);
                    // A save error returns that save's result alone, dropping messages gathered
                    // from earlier documents; documents already saved stay saved.
                    if (varclsReturnXmlObj.HasError) { return varclsReturnXmlObj; }
                    varclsReturnFunc.AddRange(varclsReturnXmlObj);

                    //Marca caso tenha recebido o CTe do meu CNPJ
                    if (typeof(clsXMLCTeDoc).Equals(varclsXMLObj.GetType()))
                    {
                        // The test compares exact types, so a handler of a subclass does not
                        // count; only a document handled by clsXMLCTeDoc itself sets the flag.
                        varXmlDocFound = true;
                    }
                }
            }

            if (varXmlDocFound)
            {
                // Runs once after the loop, however many CTe documents arrived, writing a dummy
                // event with code "135" and the success text.
                clsXMLCTeDoc varclsXmlDocHandler = new clsXMLCTeDoc(varclsConfig, false);
                await varclsXmlDocHandler.funcSaveDumnyEventAsync(pEvent, "135", "Download realizado com sucesso", null);
            }
            else
            {
                // Reached when no document was handled by clsXMLCTeDoc, including an empty docZip
                // list.
                varclsReturnFunc.AddMessage(new clsMessage("W", "999", "Download do XML não liberado pela SEFAZ."));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Each helper returns the node it created, and that node becomes the parent for the next,
        /// giving envelope, body, service, dadosMsg, then distDFeInt with its fields and consChCTe.
        /// </summary>
        private clsReturn funcGenerateXML(Event pEvent, WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varXmlDocument = funcGetDocRequest();
                XmlNode varXmlNode = funcSetEnvelope(varXmlDocument, pclsWebService.WBSOAP);
                varXmlNode = funcSetBody(varXmlDocument, varXmlNode, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNode = funcSetService(varXmlDocument, varXmlNode, pclsWebService.WBSTAG, pclsWebService.WBSACT);
                varXmlNode = funcSetDadosMsg(varXmlDocument, varXmlNode, "cte", pclsWebService.WBSACT);

                var varNodeDistDFeInt = varXmlDocument.CreateElement("distDFeInt");
                varNodeDistDFeInt.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
                varNodeDistDFeInt.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNode.AppendChild(varNodeDistDFeInt);
                varXmlNode = varNodeDistDFeInt;

                funcAddNode(varXmlDocument, varXmlNode, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varXmlDocument, varXmlNode, "cUFAutor", ((Filial)_Filial).Estado);

                // The CNPJ field is cleaned of special characters before its length picks the tag:
                // "123.456.789-01" becomes 11 characters and goes out as CPF, while a 14-digit
                // value goes out as CNPJ.
                string varDocNum = clsFunction.funcGetValue(((Filial)_Filial).CNPJ, "");
                varDocNum = clsFunction.funcClearSpecialCaracter(varDocNum);

                if (varDocNum.Length <= 11)
                {
                    funcAddNode(varXmlDocument, varXmlNode, "CPF", varDocNum);
                }
                else
                {
                    funcAddNode(varXmlDocument, varXmlNode, "CNPJ", varDocNum);
                }

                var varConsChCTe = varXmlDocument.CreateElement("consChCTe");
                varXmlNode.AppendChild(varConsChCTe);
                varXmlNode = varConsChCTe;

                funcAddNode(varXmlDocument, varXmlNode, "chCTe", pEvent.Chave);

                // The document is returned under "DocRequest", the key funcExecuteAsync reads
                // after the error check.
                varclsReturnFunc.AddValue("DocRequest", varXmlDocument);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para download do CTe na SEFAZ.", ex));
            };

            return varclsReturnFunc;
        }
    }
}
