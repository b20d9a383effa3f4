/*
 * Loads an MDFe XML into the document store, once for each branch (filial) the document belongs
 * to. funcSaveXmlObjAsync first calls funcReadHeaderAsync, which reads the header tags into a
 * Document, registers partners, finds the matching filials and records the linked CTe, NFe and
 * MDFe keys. The save method then clones that header for each filial, filters it by scan period
 * and interface rules, and merges it with any stored copy. It then inserts or updates it, saves
 * status and the XML file, and starts follow-up tasks. The _Reload flag set in the constructor
 * switches off the first-load-only steps across the whole flow. Linked keys are handed to the
 * handler that clsXmlFactory picks for each key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

using data.fiscal.io;

using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// The MDFe XML Class
    /// </summary>
    public class clsXMLMDFeDoc : clsAbsXmlObject, intXmlObject
    {
        #region DFe
        /// <summary>
        /// Keeps the configuration used by every data and filial lookup, and the reload flag. Later
        /// methods use that flag to skip load timestamps, the physical file, status queries,
        /// interface tasks and analysis, and it is passed on to funcIsDocToReplace and to the
        /// linked-key handlers.
        /// </summary>
        public clsXMLMDFeDoc(Configuration pclsConfig, bool pReload = false)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Returns a clsReturn holding ProcType, NSU, MDFeDocOut or MDFeDocInb and, optionally, the
        /// saved Document under "Object". Each filial goes through the same sequence: clone, scan
        /// period, emitted flag, interface check, stored-copy merge, tag settings, insert or
        /// update, status, file, status query, interface task and analysis. A filial that fails a
        /// check adds its ProcType and moves to the next filial.
        /// </summary>
        async public Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            // Set after the first filial that reaches the end of the loop, so only that filial
            // adds the counters and the Object value.
            bool varReturnedSaved = false;
            clsDataDoc varclsDataDoc = new clsDataDoc();

            try
            {
                // Any error from reading the header is returned as is, so no filial is processed.
                clsReturn varclsReturnReadHeader = await funcReadHeaderAsync(pOptions);
                if (varclsReturnReadHeader.HasError)
                {
                    return varclsReturnReadHeader;
                }

                Document varDocHeader = varclsReturnReadHeader.GetObject<Document>("Object");
                List<FilialView> varclsFilialList = varclsReturnReadHeader.GetObject<List<FilialView>>("ObjFilialList");

                // funcReadHeaderAsync adds the filial list and the header together, and only at
                // its end. So a key that is missing, or a document matching no filial, arrives
                // here as a null list and is reported as a warning of type enWithoutLink rather
                // than as an error.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMesageAux = new clsMessage("W", "888", "Documento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMesageAux);
                    return varclsReturnFunc;
                }

                if (varDocHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varclsMesageAux = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varclsMesageAux);
                    return varclsReturnFunc;
                }
                //
                // Valida XML no orgão juridico receptor
                // ______________________________________________________________
                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                // Legal validation runs only for documents that did not come from SEFAZ, or for
                // any source when the API flag is set. It then needs either the explicit option or
                // a non-empty DocInXmlJurVal on the channel. Both branches make the same call and
                // replace the header with its result.
                if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true) || pOptions.ParFiscIoApi)
                {
                    if (pOptions.ParXmlJurVal == true)
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                    else if (pOptions.ParChannel != null && !string.IsNullOrEmpty(pOptions.ParChannel.DocInXmlJurVal))
                    {
                        varDocHeader = funcXmlJuridicValidation(pOptions.ParXmlObject, varDocHeader);
                    }
                }
                //  ___________________________________________________________
                //
                // Busca o doc_link para o documento
                // ______________________________________________________________
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);
                //  ___________________________________________________________
                //
                // Percorre as filiais
                //______________________________________________________________________________
                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    bool varNewHeader = false;

                    // Each filial works on its own clone, so the Filial, Emitida and merged values
                    // set below do not leak into the next filial's copy.
                    Document varDocItem = varDocHeader.GetClone();
                    varDocItem.Filial = varFilialItem.CNPJ;

                    // The scan-period check uses the original header, not the clone. A filial
                    // outside its period adds enOutOfEscope, plus the government NSU when one was
                    // given, and is skipped with nothing written.
                    if (!(await funcDFeInIsOnScanPeriodAsync(pOptions, varFilialItem, varDocHeader)))
                    {
                        if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                        }
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }
                    // ___________________________________________________________
                    //
                    // Documento emitido
                    // ___________________________________________________________
                    if (clsFunction.IsEqual(varDocItem.Filial, varDocItem.EmitID))
                    {
                        varDocItem.Emitida = "X";
                    }
                    else
                    {
                        varDocItem.Emitida = string.Empty;
                    }

                    // A document the interface check rejects for this filial and channel is
                    // recorded as out of scope and skipped before any database read.
                    if (!(await funcCheckInterfaceDocAsync(varFilialItem, pOptions.ParChannel, varDocItem, 3)))
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                        continue;
                    }

                    Document varDocBuffer = null;
                    // Looks up the stored row by filial and access key. No row means an insert
                    // later; an existing row goes through the replace decision.
                    Document varDocFile = await varclsDataDoc.funcGetItemByKeyAsync(varDocItem.Filial, varDocItem.Chave);
                    if (varDocFile == null)
                    {
                        varNewHeader = true;
                    }
                    else
                    {
                        // The copy of the stored row is taken before merging and handed to
                        // funcSetBuffer just before the update, so the data layer receives the
                        // previous values.
                        varDocBuffer = varDocFile.GetClone();
                        bool varReplace = funcIsDocToReplace(varDocFile, varDocItem, _Reload);

                        // When the stored row is not to be replaced, the filial is reported as
                        // enXmlLoaded and nothing is written for it.
                        if (!varReplace)
                        {
                            varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                            continue;
                        }
                        varDocItem = funcSetDocData(varDocFile, varDocItem, varReplace);
                    }
                    varDocItem.HasXml = "X";
                    varDocItem.FisIoApi = clsFunction.funcConvBoolToStr(pOptions.ParFiscIoApi);
                    // ___________________________________________________________
                    //
                    // Carrega informações da origem e da situação do documento
                    // ___________________________________________________________
                    if (clsFunction.IsEmpty(varDocItem.Protc) && clsFunction.IsEmpty(varDocItem.XmlError))
                    {
                        varDocItem.XmlError = "0010"; //Protocolo da NF-e não está no arquivo XML.
                    }

                    // On reload the stored source and load date and time are kept, because
                    // funcSetDocData merged them in above. Only a first load stamps the current
                    // source and clock.
                    if (!_Reload)
                    {
                        varDocItem.XmlSource = pOptions.ParDFeSource;

                        varDocItem.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                        varDocItem.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                    }
                    // ___________________________________________________________
                    //
                    // Carrega informações da fila
                    // ___________________________________________________________
                    if (!string.IsNullOrEmpty(pOptions.ParBatchNum))
                    {
                        varDocItem.BatchNum = pOptions.ParBatchNum;
                    }
                    else if (pOptions.ParChannel != null)
                    {
                        varDocItem.BatchNum = pOptions.ParChannel.BatchNum;
                    }

                    // Tag-setting errors are collected but do not stop the save. When the call
                    // returns a modified Document, that object replaces the working one.
                    clsReturn varclsReturnTagSetting = await funcTagSettingAsync(varDocItem, pOptions.ParChannel);
                    if (varclsReturnTagSetting.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTagSetting.Messages);
                    }
                    Document varDocModif = varclsReturnTagSetting.GetObject<Document>("Object");
                    if (varDocModif != null)
                    {
                        varDocItem = varDocModif;
                    }

                    varclsDataDoc.funcSetBuffer(varDocBuffer);
                    // ___________________________________________________________
                    //
                    // Grava os dados nas tabelas
                    // ___________________________________________________________
                    if (varNewHeader)
                    {
                        await varclsDataDoc.funcInsertAsync(varDocItem);
                    }
                    else
                    {
                        await varclsDataDoc.funcUpdateAsync(varDocItem);
                    }

                    await funcSaveDocStatusAsync(varDocItem);
                    // ____________________________________________________
                    //
                    // Grava o arquivo XML Fisico
                    // ____________________________________________________
                    if (!_Reload)
                    {
                        await funcSaveBinaryFileDocAsync(varFilialItem, pOptions.ParXmlObject, varDocItem);
                    }
                    // __________________________________________________________________________
                    //
                    // Busca atualização de Status no InfoSimples
                    // __________________________________________________________________________
                    if (!clsFunction.IsEqual(varDFeSource, "SEFAZ", true) && !_Reload && !pOptions.ParNotStQuery)
                    {
                        clsReturn varclsReturnisOnSync = await funcTaskStatusQueryWebServiceAsync(varFilialItem, varDocItem, pOptions.ParDFeSource);
                        if (varclsReturnisOnSync.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnisOnSync);
                        }
                    }

                    // Interface tasks run only on a first load, and their errors are collected but
                    // do not stop processing.
                    if (!_Reload)
                    {
                        clsReturn varclsReturnTaskInterface = await funcTaskInterfaceDocAsync(varFilialItem, varDocItem);
                        if (varclsReturnTaskInterface.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTaskInterface);
                        }
                    }
                    // ___________________________________________________________
                    //
                    // Analiza e classifica o documento
                    // ___________________________________________________________
                    if (!_Reload)
                    {
                        clsReturn varclsReturnAnalizer = await funcDocAnalizerAsync(varDocItem);
                        if (varclsReturnAnalizer.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnAnalizer);
                        }
                    }

                    // Counts the document once per call, from the first filial that completes. The
                    // key containing this filial's CNPJ marks it as outgoing (MDFeDocOut);
                    // otherwise it is counted as inbound (MDFeDocInb). Later filials are still
                    // saved but add no counter or Object.
                    if (!varReturnedSaved)
                    {
                        if (varDocItem.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("MDFeDocOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("MDFeDocInb", "1"));
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varDocItem));
                        }

                        varReturnedSaved = true;
                        varDocBuffer = null;
                    }
                }
                //______________________________________________________________________________

                if (!varReturnedSaved)
                {
                    return varclsReturnFunc;
                }

                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the header Document from fixed MDFe tag paths. It then creates and looks up
        /// filials from the emitter and owner partners, saves partners per filial, and records
        /// linked document keys. On success the result holds "Object" and "ObjFilialList". A
        /// missing key, or no matching filial, returns a result without them.
        /// </summary>
        async public Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varData = string.Empty;
                //
                // Monta o Documento
                // ______________________________________________________________
                Document varDocument = new Document();
                //
                // Chave
                // ______________________________________________________________
                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "chMDFe", clsXmlHelper.enReturn.String);
                // The key comes from the protocol's chMDFe first. Otherwise it falls back to the
                // infMDFe Id attribute with the text "MDFe" removed from it.
                if (string.IsNullOrEmpty(varDocument.Chave))
                {
                    varDocument.Chave = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infMDFe", "Id");
                    varDocument.Chave = clsFunction.funcGetValue(varDocument.Chave, "").Replace("MDFe", "");
                }
                //
                // Chave Nula, grava o erro e interrompe a efetivação do documento
                // ______________________________________________________________
                if (string.IsNullOrEmpty(varDocument.Chave))
                {
                    // A missing key throws only when IsAdmin is set; the catch below then turns it
                    // into an exception entry. Otherwise an empty result is returned, which the
                    // save method reports as a document without a link.
                    if(clsFunction.IsAdmin)
                    {
                        throw new Exception("Falta a Chave de Acesso do Documento");
                    }
                    else
                    {
                        return varclsReturnFunc;
                    }
                }
                //
                // NSU Governo
                // ______________________________________________________________
                varDocument.NSUGov = pOptions.ParNSUGov;
                //
                // Origem DFe
                // ______________________________________________________________
                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                // The comparison is against the upper-cased source, so any casing of SEFAZ also
                // sets the status date and time to now.
                if (varDFeSource.Equals("SEFAZ"))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }
                //
                // Dados Emitente
                // ______________________________________________________________
                varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "emit", "CNPJ", clsXmlHelper.enReturn.String);
                // The emitter ID is the CNPJ, or the CPF when no CNPJ is present. The taker fields
                // copy the emitter, and linked keys later pass these to their handlers.
                if (string.IsNullOrEmpty(varDocument.EmitID))
                {
                    varDocument.EmitID = _clsHelper.Get(pOptions.ParXmlObject, "emit", "CPF", clsXmlHelper.enReturn.String);
                }
                varDocument.EmitNome = _clsHelper.Get(pOptions.ParXmlObject, "emit", "xNome", clsXmlHelper.enReturn.String);
                varDocument.TomaID = varDocument.EmitID;
                varDocument.TomaNome = varDocument.EmitNome;
                //
                // Dados do tipo de Documento e Número
                // ______________________________________________________________
                varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dhEmi", clsXmlHelper.enReturn.String);
                if (string.IsNullOrEmpty(varData))
                {
                    varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dEmi", clsXmlHelper.enReturn.String);
                }
                varDocument.DtEmi = _clsHelper.funcGetData(varData);
                varDocument.HrEmi = _clsHelper.funcGetHora(varData);
                // Nesse caso o tipo de documento será a modalidade do transporte
                // 1 - Rodoviário, 2 - Aéreo e assim por diante...
                varDocument.TpDoc = _clsHelper.Get(pOptions.ParXmlObject, "ide", "modal", clsXmlHelper.enReturn.String);                
                varDocument.Modal = _clsHelper.Get(pOptions.ParXmlObject, "ide", "modal", clsXmlHelper.enReturn.String);
                varDocument.Num = _clsHelper.Get(pOptions.ParXmlObject, "ide", "nMDF", clsXmlHelper.enReturn.String);
                varDocument.Serie = _clsHelper.Get(pOptions.ParXmlObject, "ide", "serie", clsXmlHelper.enReturn.String);
                varDocument.cUF = _clsHelper.Get(pOptions.ParXmlObject, "ide", "cUF", clsXmlHelper.enReturn.String);
                // Year and month are cut from fixed positions of DtEmi. A DtEmi shorter than seven
                // characters makes Substring throw, and the catch records the exception.
                varDocument.Ano = varDocument.DtEmi.Substring(2, 2);
                varDocument.Mes = varDocument.DtEmi.Substring(5, 2);
                varDocument.Model = _clsHelper.Get(pOptions.ParXmlObject, "ide", "mod", clsXmlHelper.enReturn.String);
                varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infMDFe", "versao");
                varDocument.ProcEmi = _clsHelper.Get(pOptions.ParXmlObject, "ide", "procEmi", clsXmlHelper.enReturn.String);
                varDocument.CFOPList = _clsHelper.Get(pOptions.ParXmlObject, "ide", "CFOP", clsXmlHelper.enReturn.String);
                varDocument.NCMList = string.Empty;
                //
                // valor total da carga
                // ______________________________________________________________
                varData = _clsHelper.Get(pOptions.ParXmlObject, "tot", "vCarga", clsXmlHelper.enReturn.String);
                varDocument.Valor = _clsHelper.funcGetValor(varData);
                //
                // Dados de Referencia
                // ______________________________________________________________
                varData = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "dhRecbto", clsXmlHelper.enReturn.String);
                if (string.IsNullOrEmpty(varData))
                {
                    varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dhEmi", clsXmlHelper.enReturn.String);
                }
                if (string.IsNullOrEmpty(varData))
                {
                    varData = _clsHelper.Get(pOptions.ParXmlObject, "ide", "dEmi", clsXmlHelper.enReturn.String);
                }
                varDocument.DtAut = _clsHelper.funcGetData(varData);
                varDocument.HrAut = _clsHelper.funcGetHora(varData);
                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "nProt", clsXmlHelper.enReturn.String);
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "cStat", clsXmlHelper.enReturn.String);
                // An absent cStat is treated as 100, and ParSetCancel forces 101. Both must happen
                // before GetCanceled and GetStatusDesc, which read cStat.
                if (clsFunction.IsEmpty(varDocument.cStat))
                {
                    varDocument.cStat = "100";    //Assume autorizado.
                }
                if (pOptions.ParSetCancel)
                {
                    varDocument.cStat = "101";
                }
                varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);

                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "xMotivo", clsXmlHelper.enReturn.String);
                if (clsFunction.IsEmpty(varDocument.xMotivo))
                {
                    varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);
                }
                varDocument.HasXml = "X";
                varDocument.DigVal = _clsHelper.Get(pOptions.ParXmlObject, "infProt", "digVal", clsXmlHelper.enReturn.String);
                if (string.IsNullOrEmpty(varDocument.DigVal))
                {
                    // Without a protocol digVal, the signature's DigestValue is used, searched
                    // with an empty parent tag.
                    varDocument.DigVal = _clsHelper.Get(pOptions.ParXmlObject, "", "DigestValue", clsXmlHelper.enReturn.String);
                }
                //
                // Monta os Partner
                // ______________________________________________________________
                List<string> varAutXMLList = funcGetAutXmlList(pOptions.ParXmlObject);

                // Reads three partners: the emitter with its address block, the owner, and the
                // certificate data. The emitter's registration, municipality and state are copied
                // onto the document.
                Partner varPartnerEmite = await funcSavePartnerAsync(pOptions.ParXmlObject, "emit", "enderEmit");
                Partner varPartnerProp = await funcSavePartnerAsync(pOptions.ParXmlObject, "prop", "");
                Partner varPartnerCertf = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data", "");

                if (varPartnerEmite != null)
                {
                    varDocument.EmitIE = varPartnerEmite.InscEst;
                    varDocument.EmitcMun = varPartnerEmite.CodMun;
                    varDocument.EmitxMun = varPartnerEmite.DesMun;
                    varDocument.EmitUf = varPartnerEmite.CodUf;
                }
                // ______________________________________________________________
                List<string> varPartIdentList = new List<string>();
                List<Partner> varPartObjctList = new List<Partner>();
                
                // The identifier list starts with the one funcGetDFeIdent derives from the key.
                // The AutXml entries and the partner IDs are added to it, and the whole list is
                // used to find matching filials.
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                //
                // Autorizados
                // ______________________________________________________________
                if (varAutXMLList.Count > 0)
                {
                    varPartIdentList.AddRange(varAutXMLList);
                }
                //
                // Integra o Partner Emitente a lista de Filiais
                // ______________________________________________________________  
                if (varPartnerEmite != null)
                {
                    varPartIdentList.Add(varPartnerEmite.ID);
                    varPartObjctList.Add(varPartnerEmite);
                }

                if (varPartnerProp != null)
                {
                    varPartIdentList.Add(varPartnerProp.ID);
                    varPartObjctList.Add(varPartnerProp);
                }
                //
                // Cria as Filiais na base com base nos Partner do documento
                // ______________________________________________________________
                clsReturn varclsReturnPartner = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);
                if (varclsReturnPartner.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnPartner.Messages);
                }
                //
                // Filial
                // ______________________________________________________________
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList);
                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }
                //
                // Integra o Partner Certificado
                // ______________________________________________________________ 
                if (varPartnerCertf != null)
                {
                    varPartIdentList.Add(varPartnerCertf.ID);
                    varPartObjctList.Add(varPartnerCertf);
                }
                // ______________________________________________________________ 
                //
                // Salva Partners e Partners_Filial
                // ______________________________________________________________
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);
                // ______________________________________________________________
                //
                // Documentos vinculados e doc_link
                // ______________________________________________________________
                //
                // CTe
                // ______________________________________________________________
                clsReturn varclsReturnDocKeyCt = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infCTe", "chCTe");
                if (varclsReturnDocKeyCt.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnDocKeyCt.Messages);
                }
                //
                // NFe
                // ______________________________________________________________
                clsReturn varclsReturnDocKeyNf = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infNFe", "chNFe");
                if (varclsReturnDocKeyNf.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnDocKeyNf.Messages);
                }
                //
                // MDFe
                // ______________________________________________________________
                clsReturn varclsReturnDocKeyMd = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument, "infMDFeTransp", "chMDFe");
                if (varclsReturnDocKeyMd.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnDocKeyMd.Messages);
                }

                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Finds every pTagHeader element anywhere in the XML and reloads each as its own document,
        /// then reads pTagDocKey from it. Each key found is passed to funcSaveDocKeyAsync, and the
        /// errors from each call are collected.
        /// </summary>
        async private Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, Document pDocument, string pTagHeader, string pTagDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Percorre todos os elementos encontrados dentro da tag pTagHeader
                XmlNodeList varXmlNodeList = pOptions.ParXmlObject.GetElementsByTagName(pTagHeader);
                foreach (XmlNode varXmlNode in varXmlNodeList)
                {
                    XmlDocument varXmlAux = new XmlDocument();
                    varXmlAux.PreserveWhitespace = true;

                    try
                    {
                        // A fragment that fails to load as standalone XML is skipped silently, and
                        // the remaining fragments are still processed.
                        varXmlAux.LoadXml(varXmlNode.OuterXml);
                    }
                    catch
                    {
                        continue;
                    }
                    
                    // Recupera a chave do documento vinculado atraves da tag pTagDocKey
                    string varDocKey = _clsHelper.Get(varXmlAux, "", pTagDocKey, clsXmlHelper.enReturn.String);
                    if (!string.IsNullOrEmpty(varDocKey))
                    {
                        clsReturn varclsReturnDocKey = await funcSaveDocKeyAsync(pOptions, pclsFilialList, pDocument, varDocKey);
                        if (varclsReturnDocKey.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnDocKey.Messages);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Saves one linked key for every filial. For each filial it asks clsXmlFactory for the
        /// handler matching the key, saves the link from the main key to the linked key, and then
        /// saves the linked document. A null or empty filial list, or an empty key, returns an
        /// empty result.
        /// </summary>
        async private Task<clsReturn> funcSaveDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, Document pDocument, string pDocKey)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsFilialList == null )
                {
                    return varclsReturnFunc;
                }

                if (pclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                if (string.IsNullOrEmpty(pDocKey))
                {
                    return varclsReturnFunc;
                }

                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    //
                    // Prepara a classe para tratar o xml de interesse
                    // ______________________________________________________________
                    intXmlObject varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);
                    if (varHandler == null)
                    {
                        return varclsReturnFunc;
                    }
                    //
                    // Prepara os dados do documento
                    // ______________________________________________________________
                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.TomaID = pDocument.TomaID;
                    varDocData.TomaNome = pDocument.TomaNome;
                    //
                    // Grava o vinculo principal <-> vinculado
                    // ______________________________________________________________
                    clsReturn varclsReturnDocKeyLink = await varHandler.funcSaveDocLinkAsync(pDocument.Chave, varDocData.Chave);
                    if (varclsReturnDocKeyLink.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnDocKeyLink.Messages);
                    }
                    //
                    // Salva o documento
                    // ______________________________________________________________
                    clsDocKeyOption varclsDocKeyOption = new clsDocKeyOption()
                    {
                        ParFilial = varFilialItem,
                        ParRootKey = pDocument.Chave,
                        ParDocData = varDocData,
                        ParNSUGov = pOptions.ParNSUGov,
                        ParChannel = pOptions.ParChannel,
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };
                    clsReturn varclsReturnDocKey = await varHandler.funcSaveDocKeyAsync(varclsDocKeyOption);
                    if (varclsReturnDocKey.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnDocKey.Messages);
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        #endregion DFe
    }
}
