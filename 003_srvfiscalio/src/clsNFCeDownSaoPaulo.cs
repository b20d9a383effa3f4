/*
 * Downloads the XML of one NFC-e from the São Paulo service for the key held in an event and saves
 * every document the response returns. funcExecuteAsync loads the certificate, looks up the
 * NFCeOutDownSaoPaulo service, builds the request in funcGenerateXML, sends it and passes the
 * response to funcProcessResultAsync. There, funcCheckXmlProtocol gives each returned document an
 * authorization protocol when it lacks one, and the document is then saved through the XML class
 * the factory picks for it. The event gets a code 135 record only when an NFC-e document was among
 * those saved; otherwise a warning is returned.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeDownSaoPaulo : clsAbsDFeService, intDocEvent
    {
        private clsDFeWebService _clsApiService;

        private Event _Event { get; set; }

        /// <summary>
        /// The event is kept for the whole instance: its Chave is the key requested, and it is the
        /// event recorded as done after a successful download.
        /// </summary>
        public clsNFCeDownSaoPaulo(data.fiscal.io.FilialView pFilial, Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            varclsReturnFunc = await this.funcSetCertificateAsync(_Filial);
            // Any message from loading the certificate or looking up the service returns at once;
            // later steps add their messages to the same result and stop at the first error.
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            //Definindo Serviço para a UF
            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            //Obtendo url do webservice do Estado
            varclsReturnFunc = await _clsApiService.funcGetWebServiceAsync("NFCeOutDownSaoPaulo", _Filial.Estado, "NFCe");
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            WebService varclsWebService = varclsReturnFunc.GetObject<WebService>("WebService");

            //Montando Arquivo XML
            clsReturn varclsArqXmlRet = funcGenerateXML(_Event, varclsWebService);
            varclsReturnFunc.AddRange(varclsArqXmlRet);
            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }
            XmlDocument varDocRequest = varclsArqXmlRet.GetObject<XmlDocument>("DocRequest");

            //Fazendo Request
            clsReturn varclsRetRequest = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
            varclsReturnFunc.AddRange(varclsRetRequest);
            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            XmlDocument varDocResposta = varclsRetRequest.GetObject<XmlDocument>("DocResponse");

            clsReturn varclsRetActions = await funcProcessResultAsync(varDocResposta, _Event, pBatchNum);

            varclsReturnFunc.AddRange(varclsRetActions);

            return varclsReturnFunc;
        }

        /// <summary>
        /// Treats every child of every proc element as a separate document. As soon as a protocol
        /// repair or a save fails, it returns only the failing result, dropping the messages
        /// gathered so far.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, Event pEvent, string pBatchNum)
        {
            clsXmlFactory varXMLFactory = new clsXmlFactory();
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();
            Boolean varXmlDocFound = false;

            Configuration varclsConfig = await funcGetConfigAsync();

            var varNodeField = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.CONTENT);
            var varMessageField = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.CONTENT);

            //Não retornado o status pela Sefaz
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            //É retornado o erro com a tag cStat em casos de erro.
            if (varclsDFeCodes.IsStatusOKDownSp(varNodeField))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varNodeField, varMessageField));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varNodeField, varMessageField));
                return varclsReturnFunc;
            }

            #region Grava os documentos retornados no download

            var varNodesList = pDocResponse.GetElementsByTagName("proc");
            foreach (XmlNode xNode in varNodesList)
            {
                foreach (System.Xml.XmlNode xNodeL1 in xNode.ChildNodes)
                {
                    String varDocXml = clsFunction.funcGetValue(xNodeL1.OuterXml);

                    //Carregar o XML
                    XmlDocument varXmlDoc = clsXmlHandler.funcGetStr(varDocXml);

                    //Verificando se o protocolo está presente
                    clsReturn varclsRetProt = funcCheckXmlProtocol(varXmlDoc);
                    if (varclsRetProt.HasError)
                    {
                        return varclsRetProt;
                    }

                    // Documents the factory has no class for are skipped without a message.
                    intXmlObject varclsXMLObj = await varXMLFactory.funcGetClassAsync(varclsConfig, varXmlDoc, false);
                    if (varclsXMLObj != null)
                    {
                        clsXmlObjOption varOptXmlObj = new clsXmlObjOption
                        {
                            ParFilial = _Filial,
                            ParXmlObject = varXmlDoc,
                            ParDFeSource = "Sefaz",
                            ParBatchNum = pBatchNum,
                            ParNotStQuery = true
                        };

                        clsReturn varclsRetInsert = await varclsXMLObj.funcSaveXmlObjAsync(varOptXmlObj);
                        if (varclsRetInsert.HasError)
                        {
                            return varclsRetInsert;
                        }
                        varclsReturnFunc.AddRange(varclsRetInsert);

                        // Only an instance of exactly clsXMLNFCeDoc counts as the NFC-e itself;
                        // subclasses and other returned documents do not.
                        if (typeof(clsXMLNFCeDoc).Equals(varclsXMLObj.GetType()))
                        {
                            varXmlDocFound = true;
                        }
                    }
                }
            }

            #endregion

            #region Finaliza o evento conforme o resultado do download

            //Adiciona dummy
            if (varXmlDocFound == true)
            {
                clsXMLNFCeDoc varclsXmlDoc = new clsXMLNFCeDoc(varclsConfig, false);
                await varclsXmlDoc.funcSaveDumnyEventAsync(pEvent, "135", "Download realizado com sucesso");
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "999", "Download não liberado pela SEFAZ São Paulo"));
            }

            #endregion

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the download request: an nfceDownloadXML element holding the service's
        /// environment and the event's key, placed under the SOAP body and dadosMsg wrapper. A
        /// build failure returns error code 999.
        /// </summary>
        private clsReturn funcGenerateXML(data.fiscal.io.Event pEvent, data.fiscal.io.WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();
                XmlNode varNodeEnvel = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varNodeBody = funcSetBody(varDocRequest, varNodeEnvel, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varNodeBody = funcSetDadosMsg(varDocRequest, varNodeBody, "nfe", pclsWebService.WBSACT);

                XmlElement varDestNode = varDocRequest.CreateElement("nfceDownloadXML");
                varDestNode.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varDestNode.SetAttribute("versao", pclsWebService.WBSVRS);
                funcAddNode(varDocRequest, varDestNode, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varDocRequest, varDestNode, "chNFCe", pEvent.Chave);

                varNodeBody.AppendChild(varDestNode);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para download da NFCe na SEFAZ São Paulo.", ex));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Adds a protNFe block, built from data already in the document, to a document that has
        /// none, editing the document in place. It returns an empty result both when a protocol
        /// already exists and when any needed node is missing; in those cases the document is saved
        /// as it was.
        /// </summary>
        private clsReturn funcCheckXmlProtocol(XmlDocument pDocResponse)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //Verificando se o protocolo AutorDoc foi criado
                if (pDocResponse.GetElementsByTagName("protNFe")?.Count > 0)
                {
                    return varclsReturnFunc;
                }

                if (pDocResponse.GetElementsByTagName("infProt")?.Count > 0)
                {
                    return varclsReturnFunc;
                }

                //Verifica a existência dos nós 
                XmlNode varNodeTagProcNFe = pDocResponse.GetElementsByTagName("nfeProc")?[0];
                // The XmlNodeList indexer gives null when nothing matches, so any missing node
                // ends the repair quietly.
                if (varNodeTagProcNFe == null) return varclsReturnFunc;

                XmlNode varNodeInfNfe = pDocResponse.GetElementsByTagName("infNFe")?[0];
                if (varNodeInfNfe == null) return varclsReturnFunc;

                XmlNode varNodeTagNProt = pDocResponse.GetElementsByTagName("nProt")?[0];
                if (varNodeTagNProt == null) return varclsReturnFunc;

                XmlNode varNodeTagDhInc = pDocResponse.GetElementsByTagName("dhInc")?[0];
                if (varNodeTagDhInc == null) return varclsReturnFunc;

                XmlNode varNodeDigest = pDocResponse.GetElementsByTagName("DigestValue")?[0];
                if (varNodeDigest == null) return varclsReturnFunc;

                // nProt and dhInc are taken out of nfeProc, but the removed nodes keep their text,
                // which is read below for the new protocol. If either is not a direct child of
                // nfeProc, RemoveChild throws and the exception ends up in the result, which makes
                // the caller stop.
                varNodeTagProcNFe.RemoveChild(varNodeTagNProt);
                varNodeTagProcNFe.RemoveChild(varNodeTagDhInc);

                // If the xmlns, versao or Id attribute is missing, GetNamedItem returns null and
                // the exception that follows is caught below.
                string varXmlns = varNodeTagProcNFe.Attributes.GetNamedItem("xmlns").Value;
                string varVersao = varNodeTagProcNFe.Attributes.GetNamedItem("versao").Value;
                string varId = varNodeInfNfe.Attributes.GetNamedItem("Id").Value;

                // The key is the infNFe Id with every "NFe" removed; for example, an Id of "NFe"
                // followed by the key yields just the key.
                varId = varId.Replace("NFe", "");

                var varTagProtNFe = pDocResponse.CreateElement("protNFe");
                varTagProtNFe.SetAttribute("xmlns", varXmlns);
                varTagProtNFe.SetAttribute("versao", varVersao);
                varNodeTagProcNFe.AppendChild(varTagProtNFe);

                var varTagInfProt = pDocResponse.CreateElement("infProt");
                varTagProtNFe.AppendChild(varTagInfProt);
                // tpAmb comes from the branch's Environment, not from the document, while cStat
                // 100 and its reason are fixed values.
                funcAddNode(pDocResponse, varTagInfProt, "tpAmb", _Filial.Environment);
                funcAddNode(pDocResponse, varTagInfProt, "chNFe", varId);
                funcAddNode(pDocResponse, varTagInfProt, "dhRecbto", varNodeTagDhInc.InnerText);
                funcAddNode(pDocResponse, varTagInfProt, "nProt", varNodeTagNProt.InnerText);
                funcAddNode(pDocResponse, varTagInfProt, "digVal", varNodeDigest.InnerText);
                funcAddNode(pDocResponse, varTagInfProt, "cStat", "100");
                funcAddNode(pDocResponse, varTagInfProt, "xMotivo", "Autorizado o uso da NFC-e");
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
    }
}
