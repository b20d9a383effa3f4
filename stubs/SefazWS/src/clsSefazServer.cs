// Stand-in for the tax authorities' web services, on plain HTTP at 127.0.0.1 (the `webservice` rows
// point at it): SOAP 1.2 distribution (distDFeInt: distNSU, consNSU, consChNFe/CTe/MDFe), event
// reception (envEvento, eventoCTe, eventoMDFe), status query (consSitNFe/CTe/MDFe) and the Goiás
// outbound list (a request with dataInicial/dataFinal); the national NFS-e API as REST
// (GET {base}/{NSU}?cnpjConsulta=, GET and POST {base}/{chave}/eventos). Answers are worked out from
// the items of clsSefazData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace SefazWS
{
    public class clsSefazServer : IDisposable
    {
        private const string consSoap = "http://www.w3.org/2003/05/soap-envelope";
        private const string consNfse = "http://www.sped.fazenda.gov.br/nfse";
        private readonly HttpListener _Listener = new HttpListener();
        private readonly clsSefazData _Data;

        public clsSefazServer(string pAddress, string pFolder)
        {
            // Requests are taken on plain HTTP with no client certificate. The tax authorities'
            // web services and the national NFS-e API are reached only over TLS, and they require
            // the caller's ICP-Brasil certificate to identify who is consulting.
            _Listener.Prefixes.Add(pAddress.EndsWith("/") ? pAddress : pAddress + "/");
            _Data = new clsSefazData(pFolder);
        }

        public void Start()
        {
            _Listener.Start();
            Task.Run(async () =>
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext varCtx;
                    try { varCtx = await _Listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    Task.Run(() => funcHandle(varCtx));
                }
            });
        }

        public void Dispose()
        {
            try { _Listener.Stop(); _Listener.Close(); } catch (Exception) { }
        }

        private void funcHandle(HttpListenerContext pCtx)
        {
            int varStatus = 200;
            string varType = "application/soap+xml; charset=utf-8";
            string varAnswer;
            try
            {
                string varBody;
                using (StreamReader varReader = new StreamReader(pCtx.Request.InputStream, Encoding.UTF8))
                    varBody = varReader.ReadToEnd();
                string[] varSegs = pCtx.Request.Url.AbsolutePath.Trim('/').Split('/');
                lock (clsSefazData.Lock)
                {
                    if (varSegs.Length >= 2 && varSegs[varSegs.Length - 1] == "eventos")
                    {
                        string varKey = varSegs[varSegs.Length - 2];
                        if (pCtx.Request.HttpMethod == "POST")
                        {
                            varType = "application/json; charset=utf-8";
                            varAnswer = funcNfseEvent(varKey, varBody, out varStatus);
                        }
                        else
                        {
                            varType = "application/xml; charset=utf-8";
                            varAnswer = funcNfseLot(_Data.funcLoad().Where(r => r.Family == "nfse" && r.Key == varKey).OrderBy(r => r.IsEvent).Select(r => new KeyValuePair<long, clsHeldItem>(0, r)).ToList());
                        }
                    }
                    else if (pCtx.Request.HttpMethod == "GET")
                    {
                        varType = "application/xml; charset=utf-8";
                        string varCnpj = pCtx.Request.QueryString["cnpjConsulta"] ?? pCtx.Request.QueryString["cpfConsulta"] ?? "";
                        varAnswer = funcNfseDist(varCnpj, long.Parse(varSegs[varSegs.Length - 1]));
                    }
                    else
                        varAnswer = funcSoap(varBody);
                }
            }
            catch (Exception ex)
            {
                // Any failure comes back as status 500 with the bare exception message as plain
                // text. This covers a body that does not parse, a bad NSU in the path and an
                // operation not recognised. A SOAP 1.2 service instead reports a failure as a
                // soap:Fault element inside an envelope.
                varStatus = 500;
                varType = "text/plain; charset=utf-8";
                varAnswer = ex.Message;
            }
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + pCtx.Request.HttpMethod + " " + pCtx.Request.Url.PathAndQuery + " -> " + varStatus);
            byte[] varBytes = Encoding.UTF8.GetBytes(varAnswer);
            pCtx.Response.StatusCode = varStatus;
            pCtx.Response.ContentType = varType;
            pCtx.Response.ContentLength64 = varBytes.Length;
            pCtx.Response.OutputStream.Write(varBytes, 0, varBytes.Length);
            pCtx.Response.Close();
        }

        #region [ SOAP ]

        private string funcSoap(string pBody)
        {
            XmlDocument varRequest = new XmlDocument { PreserveWhitespace = true };
            varRequest.LoadXml(pBody);
            XmlElement varBody = clsSefazData.funcFirst(varRequest, "Body");
            XmlElement varOper = varBody.ChildNodes.OfType<XmlElement>().First();
            XmlDocument varReply = new XmlDocument();
            XmlElement varEnv = varReply.CreateElement("soap", "Envelope", consSoap);
            varReply.AppendChild(varEnv);
            XmlElement varResp = varReply.CreateElement(varOper.LocalName + "Response", varOper.NamespaceURI);
            varEnv.AppendChild(varReply.CreateElement("soap", "Body", consSoap)).AppendChild(varResp);
            XmlElement varResult = (XmlElement)varResp.AppendChild(varReply.CreateElement(varOper.LocalName + "Result", varOper.NamespaceURI));

            List<clsHeldItem> varList = _Data.funcLoad();
            XmlElement varMsg;
            if ((varMsg = clsSefazData.funcFirst(varBody, "distDFeInt")) != null) funcDist(varReply, varResult, varMsg, varList);
            else if ((varMsg = clsSefazData.funcFirst(varBody, "envEvento")) != null) funcEnvEvento(varReply, varResult, varMsg, varList);
            else if ((varMsg = clsSefazData.funcFirst(varBody, "eventoCTe") ?? clsSefazData.funcFirst(varBody, "eventoMDFe")) != null)
                varResult.AppendChild(funcEvent(varReply, varMsg, varList, varMsg.LocalName == "eventoCTe" ? "cte" : "mdfe"));
            else if ((varMsg = clsSefazData.funcFirst(varBody, "consSitNFe") ?? clsSefazData.funcFirst(varBody, "consSitCTe") ?? clsSefazData.funcFirst(varBody, "consSitMDFe")) != null)
                funcStatus(varReply, varResult, varMsg, varList);
            else if ((varMsg = clsSefazData.funcFirst(varBody, "dataInicial")) != null) funcGoiasList(varReply, varResult, (XmlElement)varMsg.ParentNode, varList);
            else throw new InvalidOperationException("Serviço não reconhecido: " + varOper.LocalName);
            return varReply.OuterXml;
        }

        private static string funcNs(string pFamily)
        {
            return "http://www.portalfiscal.inf.br/" + pFamily;
        }

        private static string funcDocName(string pFamily)
        {
            return pFamily == "nfe" ? "NF-e" : pFamily == "cte" ? "CT-e" : "MDF-e";
        }

        private static XmlElement funcAdd(XmlElement pParent, string pName, string pValue = null)
        {
            XmlElement varElem = pParent.OwnerDocument.CreateElement(pName, pParent.NamespaceURI);
            if (pValue != null) varElem.InnerText = pValue;
            pParent.AppendChild(varElem);
            return varElem;
        }

        private static string funcNow()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
        }

        private static XmlElement funcHead(XmlDocument pDoc, XmlElement pParent, string pName, string pFamily, string pVersion, string pTpAmb, string pStat, string pMotivo)
        {
            XmlElement varRet = pDoc.CreateElement(pName, funcNs(pFamily));
            varRet.SetAttribute("versao", pVersion);
            pParent.AppendChild(varRet);
            funcAdd(varRet, "tpAmb", pTpAmb ?? "2");
            funcAdd(varRet, "verAplic", "SefazWS");
            funcAdd(varRet, "cStat", pStat);
            funcAdd(varRet, "xMotivo", pMotivo);
            return varRet;
        }

        /// <summary>distDFeInt: the items after ultNSU (50 at most), the one at NSU, or the document of a key.</summary>
        private void funcDist(XmlDocument pDoc, XmlElement pParent, XmlElement pMsg, List<clsHeldItem> pList)
        {
            string varFamily = pMsg.NamespaceURI.Substring(pMsg.NamespaceURI.LastIndexOf('/') + 1);
            string varCnpj = clsSefazData.funcText(pMsg, "CNPJ") ?? clsSefazData.funcText(pMsg, "CPF");
            List<KeyValuePair<long, string>> varIndex = _Data.funcGetIndex(pList, varFamily, varCnpj);
            long varMax = varIndex.Count == 0 ? 0 : varIndex.Max(r => r.Key);
            List<KeyValuePair<long, string>> varLot;
            long varAsked;
            string varStat = "138", varMotivo = "Documento localizado";
            XmlElement varConsCh = pMsg.ChildNodes.OfType<XmlElement>().FirstOrDefault(r => r.LocalName.StartsWith("consCh"));
            if (varConsCh != null)
            {
                string varKey = varConsCh.FirstChild.InnerText.Trim();
                clsHeldItem varItem = clsSefazData.funcGetDoc(pList, varFamily, varKey);
                varLot = varItem == null ? new List<KeyValuePair<long, string>>() : varIndex.Where(r => r.Value == varItem.File).Reverse().Take(1).ToList();
                if (varItem == null) { varStat = "217"; varMotivo = "Rejeição: " + funcDocName(varFamily) + " não consta na base de dados da SEFAZ"; }
                else if (varLot.Count == 0) { varStat = "640"; varMotivo = "Rejeição: CNPJ/CPF do interessado não possui permissão para consultar este documento"; }
                varAsked = varLot.Count == 0 ? 0 : varLot[0].Key;
            }
            else if (clsSefazData.funcFirst(pMsg, "consNSU") != null)
            {
                varAsked = long.Parse(clsSefazData.funcText(pMsg, "NSU"));
                varLot = varIndex.Where(r => r.Key == varAsked && _Data.funcFileExists(r.Value)).ToList();
            }
            else
            {
                long varUlt = long.Parse(clsSefazData.funcText(pMsg, "ultNSU") ?? "0");
                varLot = varIndex.Where(r => r.Key > varUlt && _Data.funcFileExists(r.Value)).OrderBy(r => r.Key).Take(50).ToList();
                varAsked = varLot.Count == 0 ? Math.Max(varUlt, varMax) : varLot[varLot.Count - 1].Key;
            }
            if (varLot.Count == 0 && varStat == "138") { varStat = "137"; varMotivo = "Nenhum documento localizado"; }
            XmlElement varRet = funcHead(pDoc, pParent, "retDistDFeInt", varFamily, "1.01", clsSefazData.funcText(pMsg, "tpAmb"), varStat, varMotivo);
            funcAdd(varRet, "dhResp", funcNow());
            funcAdd(varRet, "ultNSU", varAsked.ToString("D15"));
            funcAdd(varRet, "maxNSU", varMax.ToString("D15"));
            if (varLot.Count == 0) return;
            XmlElement varLote = funcAdd(varRet, "loteDistDFeInt");
            foreach (KeyValuePair<long, string> varLine in varLot)
            {
                clsHeldItem varItem = pList.FirstOrDefault(r => r.File == varLine.Value);
                if (varItem == null) continue;
                string varSchema;
                string varXml = funcDistContent(pList, varItem, varCnpj, out varSchema);
                XmlElement varZip = funcAdd(varLote, "docZip", clsSefazData.funcZip(varXml));
                varZip.SetAttribute("NSU", varLine.Key.ToString("D15"));
                varZip.SetAttribute("schema", varSchema);
            }
        }

        private static string funcDistContent(List<clsHeldItem> pList, clsHeldItem pItem, string pCnpj, out string pSchema)
        {
            XmlElement varRoot = pItem.Xml.DocumentElement;
            pSchema = varRoot.LocalName + "_v" + varRoot.GetAttribute("versao") + ".xsd";
            if (pItem.IsEvent || clsSefazData.funcMayGetWhole(pList, pItem, pCnpj))
                return varRoot.OuterXml;
            pSchema = "resNFe_v1.01.xsd";
            bool varCanceled = clsSefazData.funcGetEvents(pList, "nfe", pItem.Key).Any(r => r.TpEvento == "110111");
            StringBuilder varRes = new StringBuilder("<resNFe xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"1.01\">");
            varRes.Append("<chNFe>" + pItem.Key + "</chNFe><" + (pItem.Emit.Length > 11 ? "CNPJ" : "CPF") + ">" + pItem.Emit + "</" + (pItem.Emit.Length > 11 ? "CNPJ" : "CPF") + ">");
            XmlElement varEmit = clsSefazData.funcFirst(varRoot, "emit");
            foreach (string[] varField in new[] { new[] { "xNome", clsSefazData.funcText(varEmit, "xNome") }, new[] { "IE", clsSefazData.funcText(varEmit, "IE") },
                new[] { "dhEmi", clsSefazData.funcText(varRoot, "dhEmi") }, new[] { "tpNF", clsSefazData.funcText(varRoot, "tpNF") }, new[] { "vNF", clsSefazData.funcText(varRoot, "vNF") },
                new[] { "digVal", clsSefazData.funcText(varRoot, "digVal") }, new[] { "dhRecbto", clsSefazData.funcText(varRoot, "dhRecbto") },
                new[] { "nProt", clsSefazData.funcText(varRoot, "nProt") }, new[] { "cSitNFe", varCanceled ? "3" : "1" } })
                if (varField[1] != null) varRes.Append("<" + varField[0] + ">" + System.Security.SecurityElement.Escape(varField[1]) + "</" + varField[0] + ">");
            return varRes.Append("</resNFe>").ToString();
        }

        private void funcEnvEvento(XmlDocument pDoc, XmlElement pParent, XmlElement pMsg, List<clsHeldItem> pList)
        {
            XmlElement varRet = funcHead(pDoc, pParent, "retEnvEvento", "nfe", pMsg.GetAttribute("versao"), clsSefazData.funcText(pMsg, "tpAmb"), "128", "Lote de evento processado");
            varRet.InsertBefore(funcAdd(varRet, "idLote", clsSefazData.funcText(pMsg, "idLote")), varRet.FirstChild);
            funcAdd(varRet, "cOrgao", clsSefazData.funcText(pMsg, "cOrgao"));
            foreach (XmlElement varEvento in pMsg.ChildNodes.OfType<XmlElement>().Where(r => r.LocalName == "evento").ToList())
                varRet.AppendChild(funcEvent(pDoc, varEvento, pList, "nfe"));
        }

        /// <summary>
        /// One event: signed, of a document held, not a repeat. Accepted (135), it is kept as
        /// procEvento with its registration; a manifestation makes the whole NF-e due to its author.
        /// </summary>
        private XmlElement funcEvent(XmlDocument pDoc, XmlElement pEvento, List<clsHeldItem> pList, string pFamily)
        {
            string varSuffix = pFamily == "nfe" ? "NFe" : pFamily == "cte" ? "CTe" : "MDFe";
            XmlElement varInf = clsSefazData.funcFirst(pEvento, "infEvento");
            string varKey = clsSefazData.funcText(varInf, "ch" + varSuffix);
            string varTp = clsSefazData.funcText(varInf, "tpEvento");
            string varSeq = clsSefazData.funcText(varInf, "nSeqEvento") ?? "1";
            string varAuthor = clsSefazData.funcText(varInf, "CNPJ") ?? clsSefazData.funcText(varInf, "CPF");
            string varOrgao = clsSefazData.funcText(varInf, "cOrgao");
            string varStat = "135", varMotivo = "Evento registrado e vinculado a " + funcDocName(pFamily);
            string varSigError = clsSefazData.funcCheckSignature(pEvento);
            clsHeldItem varDoc = clsSefazData.funcGetDoc(pList, pFamily, varKey);
            bool varWasWhole = varDoc == null || clsSefazData.funcMayGetWhole(pList, varDoc, varAuthor);
            if (varSigError != null) { varStat = "297"; varMotivo = "Rejeição: " + varSigError; }
            else if (varDoc == null) { varStat = pFamily == "nfe" ? "494" : "217"; varMotivo = "Rejeição: Chave de Acesso inexistente"; }
            else if (clsSefazData.funcGetEvents(pList, pFamily, varKey).Any(r => r.TpEvento == varTp && r.Seq == varSeq)) { varStat = "573"; varMotivo = "Rejeição: Duplicidade de evento"; }

            XmlElement varRetEvt = pDoc.CreateElement("retEvento" + (pFamily == "nfe" ? "" : varSuffix), funcNs(pFamily));
            varRetEvt.SetAttribute("versao", pEvento.GetAttribute("versao"));
            XmlElement varRetInf = funcAdd(varRetEvt, "infEvento");
            funcAdd(varRetInf, "tpAmb", clsSefazData.funcText(varInf, "tpAmb") ?? "2");
            funcAdd(varRetInf, "verAplic", "SefazWS");
            funcAdd(varRetInf, "cOrgao", varOrgao);
            funcAdd(varRetInf, "cStat", varStat);
            funcAdd(varRetInf, "xMotivo", varMotivo);
            funcAdd(varRetInf, "ch" + varSuffix, varKey);
            if (varStat == "135")
            {
                funcAdd(varRetInf, "tpEvento", varTp);
                funcAdd(varRetInf, "xEvento", clsSefazData.funcText(varInf, "descEvento") ?? varTp);
                funcAdd(varRetInf, "nSeqEvento", varSeq);
                funcAdd(varRetInf, "dhRegEvento", funcNow());
                funcAdd(varRetInf, "nProt", _Data.funcNextProtocol(varOrgao));
                XmlDocument varProc = new XmlDocument { PreserveWhitespace = true };
                XmlElement varProcRoot = varProc.CreateElement("procEvento" + varSuffix, funcNs(pFamily));
                varProcRoot.SetAttribute("versao", pEvento.GetAttribute("versao"));
                varProc.AppendChild(varProcRoot);
                varProcRoot.AppendChild(varProc.ImportNode(pEvento, true));
                varProcRoot.AppendChild(varProc.ImportNode(varRetEvt, true));
                string varFile = "evt-" + pFamily + "-" + varKey + "-" + varTp + "-" + varSeq + ".xml";
                _Data.funcSave(varFile, varProc.OuterXml);
                if (pFamily == "nfe" && varTp.StartsWith("2102") && !varWasWhole)
                    _Data.funcRedeliver(_Data.funcLoad(), "nfe", varAuthor, varDoc.File);
            }
            Console.WriteLine("  evento " + varTp + " " + varKey + " -> " + varStat);
            return varRetEvt;
        }

        /// <summary>consSit*: the protocol of the document and its events; 101 once a cancellation is held, 217 for an unknown key.</summary>
        private void funcStatus(XmlDocument pDoc, XmlElement pParent, XmlElement pMsg, List<clsHeldItem> pList)
        {
            string varSuffix = pMsg.LocalName.Substring("consSit".Length);
            string varFamily = varSuffix.ToLower();
            string varKey = clsSefazData.funcText(pMsg, "ch" + varSuffix);
            clsHeldItem varDoc = clsSefazData.funcGetDoc(pList, varFamily, varKey);
            List<clsHeldItem> varEvents = clsSefazData.funcGetEvents(pList, varFamily, varKey);
            bool varCanceled = varEvents.Any(r => r.TpEvento == "110111");
            string varStat = varDoc == null ? "217" : varCanceled ? "101" : "100";
            string varMotivo = varDoc == null ? "Rejeição: " + funcDocName(varFamily) + " não consta na base de dados da SEFAZ"
                : varCanceled ? "Cancelamento de " + funcDocName(varFamily) + " homologado" : "Autorizado o uso da " + funcDocName(varFamily);
            XmlElement varRet = funcHead(pDoc, pParent, "retConsSit" + varSuffix, varFamily, pMsg.GetAttribute("versao"), clsSefazData.funcText(pMsg, "tpAmb"), varStat, varMotivo);
            funcAdd(varRet, "cUF", varKey.Substring(0, 2));
            funcAdd(varRet, "dhRecbto", funcNow());
            funcAdd(varRet, "ch" + varSuffix, varKey);
            if (varDoc == null) return;
            XmlElement varProt = clsSefazData.funcFirst(varDoc.Xml, "prot" + varSuffix);
            if (varProt != null) varRet.AppendChild(pDoc.ImportNode(varProt, true));
            foreach (clsHeldItem varEvent in varEvents)
                varRet.AppendChild(pDoc.ImportNode(varEvent.Xml.DocumentElement, true));
        }

        /// <summary>Goiás outbound list: the keys the CNPJ issued in the model between the two days.</summary>
        private void funcGoiasList(XmlDocument pDoc, XmlElement pParent, XmlElement pMsg, List<clsHeldItem> pList)
        {
            string varCnpj = clsSefazData.funcText(pMsg, "CNPJ");
            string varMod = clsSefazData.funcText(pMsg, "mod");
            DateTime varIni = DateTime.Parse(clsSefazData.funcText(pMsg, "dataInicial")).Date;
            DateTime varFim = DateTime.Parse(clsSefazData.funcText(pMsg, "dataFinal")).Date;
            string varFamily = varMod == "57" ? "cte" : varMod == "58" ? "mdfe" : "nfe";
            List<clsHeldItem> varDocs = pList.Where(r => !r.IsEvent && r.Family == varFamily && r.Mod == varMod && r.Emit == varCnpj
                && r.DhEmi.Date >= varIni && r.DhEmi.Date <= varFim).ToList();
            XmlElement varRet = funcHead(pDoc, pParent, "retConsDFeEmit", varFamily, "1.00", clsSefazData.funcText(pMsg, "tpAmb"),
                varDocs.Count == 0 ? "137" : "138", varDocs.Count == 0 ? "Nenhum documento localizado" : "Documento localizado");
            foreach (clsHeldItem varDoc in varDocs)
                funcAdd(varRet, varFamily == "nfe" ? "chNFe" : varFamily == "cte" ? "chCTe" : "chMDFe", varDoc.Key);
        }

        #endregion

        #region [ NFS-e ]

        private string funcNfseDist(string pCnpj, long pNsu)
        {
            List<clsHeldItem> varList = _Data.funcLoad();
            List<KeyValuePair<long, clsHeldItem>> varLot = _Data.funcGetIndex(varList, "nfse", pCnpj)
                .Where(r => r.Key > pNsu && _Data.funcFileExists(r.Value)).OrderBy(r => r.Key).Take(50)
                .Select(r => new KeyValuePair<long, clsHeldItem>(r.Key, varList.First(i => i.File == r.Value))).ToList();
            return funcNfseLot(varLot);
        }

        private static string funcNfseLot(List<KeyValuePair<long, clsHeldItem>> pLot)
        {
            StringBuilder varXml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><LoteDistribuicaoNSU><StatusProcessamento>");
            varXml.Append(pLot.Count == 0 ? "NENHUM_DOCUMENTO_LOCALIZADO" : "DOCUMENTOS_LOCALIZADOS").Append("</StatusProcessamento><TipoAmbiente>2</TipoAmbiente><VersaoAplicativo>SefazWS</VersaoAplicativo>");
            varXml.Append("<DataHoraProcessamento>" + funcNow() + "</DataHoraProcessamento>");
            if (pLot.Count > 0) varXml.Append("<LoteDFe>");
            foreach (KeyValuePair<long, clsHeldItem> varLine in pLot)
                varXml.Append("<DistribuicaoNSU><NSU>" + (varLine.Key > 0 ? varLine.Key.ToString() : "") + "</NSU><ChaveAcesso>" + varLine.Value.Key + "</ChaveAcesso><TipoDocumento>"
                    + (varLine.Value.IsEvent ? "EVENTO" : "NFSE") + "</TipoDocumento><ArquivoXml>" + clsSefazData.funcZip(varLine.Value.Xml.DocumentElement.OuterXml)
                    + "</ArquivoXml><DataHoraGeracao>" + funcNow() + "</DataHoraGeracao></DistribuicaoNSU>");
            if (pLot.Count > 0) varXml.Append("</LoteDFe>");
            return varXml.Append("</LoteDistribuicaoNSU>").ToString();
        }

        /// <summary>POST {chave}/eventos: the signed pedRegEvento of an NFS-e held, once per type; kept as evento.</summary>
        private string funcNfseEvent(string pKey, string pBody, out int pStatus)
        {
            Match varMatch = Regex.Match(pBody, "\"pedidoRegistroEventoXmlGZipB64\"\\s*:\\s*\"([^\"]*)\"");
            XmlDocument varPed = new XmlDocument { PreserveWhitespace = true };
            varPed.LoadXml(clsSefazData.funcUnzip(varMatch.Groups[1].Value));
            XmlElement varInf = clsSefazData.funcFirst(varPed, "infPedReg");
            string varTp = varInf.ChildNodes.OfType<XmlElement>().First(r => r.LocalName.Length == 7 && r.LocalName[0] == 'e').LocalName.Substring(1);
            List<clsHeldItem> varList = _Data.funcLoad();
            string varError = clsSefazData.funcCheckSignature(varPed.DocumentElement);
            string varCode = "E0714";
            if (varError == null && (clsSefazData.funcText(varInf, "chNFSe") != pKey || clsSefazData.funcGetDoc(varList, "nfse", pKey) == null)) { varCode = "E0831"; varError = "NFS-e não encontrada"; }
            else if (varError == null && clsSefazData.funcGetEvents(varList, "nfse", pKey).Any(r => r.TpEvento == varTp)) { varCode = "E0840"; varError = "Evento já registrado para a NFS-e"; }
            Console.WriteLine("  evento NFS-e " + varTp + " " + pKey + " -> " + (varError ?? "registrado"));
            if (varError != null)
            {
                pStatus = 400;
                return "{\"tipoAmbiente\":2,\"versaoAplicativo\":\"SefazWS\",\"dataHoraProcessamento\":\"" + funcNow() + "\",\"erro\":[{\"codigo\":\"" + varCode
                    + "\",\"descricao\":\"" + varError.Replace("\"", "'") + "\",\"complemento\":\"" + pKey + "\"}]}";
            }
            int varSeq = varList.Count(r => r.IsEvent && r.Family == "nfse") + 1;
            string varEvento = "<evento xmlns=\"" + consNfse + "\" versao=\"1.00\"><infEvento Id=\"EVT" + pKey + varTp + "001\"><verAplic>SefazWS</verAplic><ambGer>2</ambGer>"
                + "<nSeqEvento>1</nSeqEvento><dhProc>" + funcNow() + "</dhProc><nDFe>" + varSeq + "</nDFe>" + varPed.DocumentElement.OuterXml + "</infEvento></evento>";
            _Data.funcSave("evt-nfse-" + pKey + "-" + varTp + "-1.xml", varEvento);
            pStatus = 201;
            return "{\"tipoAmbiente\":2,\"versaoAplicativo\":\"SefazWS\",\"dataHoraProcessamento\":\"" + funcNow() + "\",\"eventoXmlGZipB64\":\"" + clsSefazData.funcZip(varEvento) + "\"}";
        }

        #endregion
    }
}
