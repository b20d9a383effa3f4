/*
 * Stores an authorized MDF-e event XML and links it to every registered branch that the event
 * concerns. The public save method calls the header reader, which extracts the event fields, works
 * out which branches it belongs to and makes sure the referenced MDF-e key is registered for each
 * of them. The save method then inserts or replaces the event record, analyses the main document
 * and, per branch, records timeline status, binary files and interface tasks. Results and counters
 * travel back in a clsReturn under named values such as ProcType, Object, NSU and the MDFe event
 * counters. The _Reload flag, set at construction, turns off the load-source stamps, file saving
 * and interface tasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLMDFeEven : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Used only to load the configuration when the constructor was given none; the lookup uses
        /// an empty key.
        /// </summary>
        clsDataConfig clsDataConfig = new clsDataConfig();

        /// <summary>
        /// pclsConfig may be null, in which case the save method loads it on demand; pReload marks
        /// a reprocess of an event already loaded, which skips the file, task and load-stamp steps.
        /// </summary>
        public clsXMLMDFeEven(data.fiscal.io.Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Returns early with the header result whenever the header read failed or set a ProcType,
        /// so a missing protocol surfaces as enInvalidFile. A header with no branch list becomes
        /// enWithoutLink, and an unreadable header becomes enXmlNotValid. Events outside the scan
        /// rules return enOutOfEscope plus the NSU, and unchanged events that need no replacement
        /// return enXmlLoaded. Otherwise the event is written and processed once per branch.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {   // Task<clsReturn> intXmlObject.funcSaveXmlObjAsync
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                bool varNewRecord = false;
                bool varReturnedSaved = false;

                clsReturn varHeaderReturn = await this.funcReadHeaderAsync(pOptions);
                if (varHeaderReturn.HasError == true)
                {
                    return varHeaderReturn;
                }
                // ProcType is set by the header reader only on the missing-protocol path, so its
                // presence alone means stop here.
                if (varHeaderReturn.GetObject("ProcType") != null)
                {
                    return varHeaderReturn;
                }

                Event varEventHeader = (Event)varHeaderReturn.GetObject("Object");

                // The header reader leaves this list out both when the lookup returns null and
                // when it finds no branch, so both cases land in the enWithoutLink branch below.
                List<FilialView> varclsFilialList = (List<FilialView>)varHeaderReturn.GetObject("ObjFilialList");

                // Checked before the event itself because a header read that found no branch also
                // carries no Object; that case must be reported as unlinked rather than as invalid
                // XML.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varclsMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                //   Lê parâmetros locais.
                if (_clsConfig == null)
                {
                    // Loaded lazily and kept in the field, so later calls on the same instance
                    // reuse it.
                    _clsConfig = await this.clsDataConfig.funcGetItemByKeyAsync("", true);
                }

                // These audit fields are set before the scope check and the stored-record lookup,
                // so they also take part in the comparison and merge done against the stored
                // event.
                varEventHeader.Email = clsFunction.funcGetValue(_clsConfig.UserEmail, "");
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;

                // When the event is out of scope nothing is written, but the NSU is still returned
                // so the caller can advance its download position.
                if (await this.funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader) == false)
                {
                    if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }

                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                clsDataEvent obj = new clsDataEvent();
                // The lookup is keyed by the parsed event header; a null result means the event is
                // new and will be inserted.
                Event varFrom = await obj.funcGetItemByKeyAsync(varEventHeader);
                if (varFrom == null)
                {
                    varNewRecord = true;
                }
                else
                {
                    // With an existing record, funcIsEvtToReplace decides from the stored event,
                    // the new one and the reload flag whether to overwrite; if not, the call ends
                    // as already loaded without touching any branch.
                    bool replaceEvent = this.funcIsEvtToReplace(varFrom, varEventHeader, this._Reload);
                    if (!replaceEvent)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }

                    // Merges the stored record with the freshly read one so that the update below
                    // keeps what funcSetEvtData carries over from the stored data.
                    varEventHeader = this.funcSetEvtData(varFrom, varEventHeader, replaceEvent);
                }

                // On a reload the original source and load date/time stay as they were, so
                // reprocessing does not make the event look newly loaded.
                if (this._Reload == false)
                {
                    varEventHeader.XmlSource = pOptions.ParDFeSource;
                    varEventHeader.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                    varEventHeader.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                }



                if (varNewRecord == true)
                {
                    await obj.funcInsertAsync(varEventHeader);
                }
                else
                {
                    await obj.funcUpdateAsync(varEventHeader);
                }


                // Errors from the main-document analysis are collected but do not stop the branch
                // loop; its three flags are read even when it failed and feed the interface task.
                var varAnalyseDoc = await this.funcAnalizeMainDocumentAsync(varEventHeader, pOptions);

                if (varAnalyseDoc.HasError == true)
                {
                    varclsReturnFunc.AddRange(varAnalyseDoc);
                }

                var varDocIsValid = varAnalyseDoc.GetObject<bool>("DocIsValid");
                var varDocIsApproved = varAnalyseDoc.GetObject<bool>("DocIsApproved");
                var varDocHasXML = varAnalyseDoc.GetObject<bool>("DocHasXML");

                //   Percorre as empresas vinculadas
                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    //   Registra o evento na timeline.
                    await this.funcSaveEvtStatusAsync(varFilialItem, varEventHeader);

                    //   Salva arquivos binários do evento.
                    if (this._Reload == false)
                    {
                        await this.funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }

                    if (this._Reload == false)
                    {
                        var varTask = await this.funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved, null);

                        if (varTask.HasError == true)
                        {
                            varclsReturnFunc.AddRange(varTask);
                        }
                    }

                    // Only the first branch in the list fills the return counters and object, so
                    // one event counts once however many branches it is linked to.
                    if (varReturnedSaved == false)
                    {
                        // If the branch's CNPJ appears inside the key, the event belongs to a
                        // document that branch issued and counts as outbound; otherwise it counts
                        // as inbound.
                        if (varEventHeader.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("MDFeEventOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("MDFeEventInb", "1"));
                        }

                        if (pOptions.ParRetObject == true)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varEventHeader));
                        }

                        varReturnedSaved = true;
                    }
                }

                // Stays false only when the loop ran over no branch, and then no NSU is returned.
                if (varReturnedSaved == false)
                {
                    return varclsReturnFunc;
                }

                //   Atualiza o NSU.
                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }

            catch (Exception ex)
            {
                // Any exception, including one thrown after the record was written, becomes an
                // error on the result instead of propagating.
                varclsReturnFunc.AddException(ex);
            }

            //   Retorno.
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds an Event from the XML without saving it, then works out which registered branches
        /// it concerns and registers the referenced MDF-e key for each. On success it returns the
        /// event under Object and the branches under ObjFilialList. It returns without either value
        /// when the protocol is missing, which sets ProcType, or when no branch matches, which sets
        /// nothing. Partner and key-link errors are added to the messages without stopping the
        /// read.
        /// </summary>
        async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                var varDtEmi = string.Empty;

                //   Cria um objeto para receber alguns dados do TAG <Header></>.
                Event varDocument = new Event();

                //  Testa se o arquivo do evento não está abaixo de <infEvento>.
                varDocument.Chave = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "chMDFe", clsXmlHelper.enReturn.CurrNodeVal);
                // The key is searched first under infEvento, then under MDFe, then anywhere in the
                // document, and the first non-empty value is kept.
                if ((clsFunction.IsEmpty(varDocument.Chave)))
                {
                    varDocument.Chave = this._clsHelper.Get(pOptions.ParXmlObject, "MDFe", "chMDFe", clsXmlHelper.enReturn.CurrNodeVal);
                }
                if ((clsFunction.IsEmpty(varDocument.Chave)))
                {
                    varDocument.Chave = this._clsHelper.Get(pOptions.ParXmlObject, "", "chMDFe", clsXmlHelper.enReturn.CurrNodeVal);
                }

                //   Origem do arquivo. Pode vir de várias fontes, como Download, Arquivo, Nuvem.
                varDocument.NSUGov = pOptions.ParNSUGov;
                var varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                // Only files whose source is SEFAZ also get a status date and time, stamped at
                // load time.
                if (clsFunction.IsEqual(varDFeSource, "SEFAZ", true))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }

                varDocument.tpEvento = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpEvento", clsXmlHelper.enReturn.CurrNodeVal);
                varDocument.nSeqEvento = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nSeqEvento", clsXmlHelper.enReturn.CurrNodeVal);
                varDtEmi = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhEvento", clsXmlHelper.enReturn.CurrNodeVal);
                // The date and the time of the event are both split out of the same dhEvento
                // value.
                varDocument.DtEmi = this._clsHelper.funcGetData(varDtEmi);
                varDocument.HrEmi = this._clsHelper.funcGetHora(varDtEmi);
                varDocument.xEvento = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xEvento", clsXmlHelper.enReturn.CurrNodeVal);
                if ((string.IsNullOrEmpty(varDocument.xEvento)))
                {
                    // Falls back to descEvento anywhere in the file when infEvento has no xEvento.
                    varDocument.xEvento = this._clsHelper.Get(pOptions.ParXmlObject, "", "descEvento", clsXmlHelper.enReturn.CurrNodeVal);
                }
                varDocument.xJust = this._clsHelper.Get(pOptions.ParXmlObject, "", "xJust", clsXmlHelper.enReturn.CurrNodeVal);
                if ((string.IsNullOrEmpty(varDocument.xJust)))
                {
                    // A correction text is stored in the same field when no justification exists.
                    varDocument.xJust = this._clsHelper.Get(pOptions.ParXmlObject, "", "xCorrecao", clsXmlHelper.enReturn.CurrNodeVal);
                }
                varDocument.xObs = this._clsHelper.Get(pOptions.ParXmlObject, "", "xObs", clsXmlHelper.enReturn.CurrNodeVal);
                // The same local variable is reused for the registration timestamp, which gives
                // the authorization date and time.
                varDtEmi = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhRegEvento", clsXmlHelper.enReturn.CurrNodeVal);
                varDocument.DtAut = this._clsHelper.funcGetData(varDtEmi);
                varDocument.HrAut = this._clsHelper.funcGetHora(varDtEmi);
                varDocument.Protc = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nProt", clsXmlHelper.enReturn.CurrNodeVal);
                varDocument.cStat = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cStat", clsXmlHelper.enReturn.CurrNodeVal);
                varDocument.xMotivo = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xMotivo", clsXmlHelper.enReturn.CurrNodeVal);
                varDocument.Cnpj = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ", clsXmlHelper.enReturn.CurrNodeVal);
                varDocument.cOrgao = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cOrgao", clsXmlHelper.enReturn.CurrNodeVal);
                varDocument.Version = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "verEvento", clsXmlHelper.enReturn.CurrNodeVal);
                // The version falls back through the versao attribute of detEvento, eventoMDFe and
                // evento, then versaoEvento of detEvento; the first non-empty value wins.
                if ((clsFunction.IsEmpty(varDocument.Version)))
                {
                    varDocument.Version = this._clsHelper.GetAtribute(pOptions.ParXmlObject, "detEvento", "versao");
                }
                if ((clsFunction.IsEmpty(varDocument.Version)))
                {
                    varDocument.Version = this._clsHelper.GetAtribute(pOptions.ParXmlObject, "eventoMDFe", "versao");
                }
                if ((clsFunction.IsEmpty(varDocument.Version)))
                {
                    varDocument.Version = this._clsHelper.GetAtribute(pOptions.ParXmlObject, "evento", "versao");
                }
                if ((clsFunction.IsEmpty(varDocument.Version)))
                {
                    varDocument.Version = this._clsHelper.GetAtribute(pOptions.ParXmlObject, "detEvento", "versaoEvento");
                }
                varDocument.tpAmb = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpAmb", clsXmlHelper.enReturn.CurrNodeVal);
                if ((clsFunction.IsEmpty(varDocument.tpAmb)))
                {
                    varDocument.tpAmb = this._clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb", clsXmlHelper.enReturn.CurrNodeVal);
                }

                // An event without a protocol number is rejected before any partner or branch is
                // touched.
                if (string.IsNullOrEmpty(varDocument.Protc))
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Evento sem Protocolo de autorização.");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // Both partners are saved before the branch lookup so that branches can be created
                // from them below; either may be null.
                Partner varPartnerEmite = await funcSavePartnerAsync(pOptions.ParXmlObject, "emit");
                Partner varPartnerCertf = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data");

                //   Verifica se o arquivo pertence a uma empresa existente no banco.
                var varCnpjCpf = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ", clsXmlHelper.enReturn.CurrNodeVal);
                if (string.IsNullOrEmpty(varCnpjCpf))
                {
                    varCnpjCpf = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CPF", clsXmlHelper.enReturn.CurrNodeVal);
                }
                // The candidate identifiers are the branches of documents already stored under
                // this key, the issuer identity taken from the key, the CNPJ or CPF of infEvento,
                // and the IDs of the saved issuer and certificate partners. The CNPJ or CPF is
                // added even when it is empty.
                List<string> varPartIdentList = new List<string>();
                List<Partner> varPartObjctList = new List<Partner>();
                List<Document> varclsDocList = await this.funcGetDocListAsync(varDocument.Chave);
                foreach (var varClsDoc in varclsDocList)
                {
                    varPartIdentList.Add(varClsDoc.Filial);
                }
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                varPartIdentList.Add(varCnpjCpf);
                if (varPartnerEmite != null)
                {
                    varPartIdentList.Add(varPartnerEmite.ID);
                    varPartObjctList.Add(varPartnerEmite);
                }
                if (varPartnerCertf != null)
                {
                    varPartIdentList.Add(varPartnerCertf.ID);
                    varPartObjctList.Add(varPartnerCertf);
                }

                // Errors while creating branches from the partners are kept as messages, but the
                // lookup still runs.
                clsReturn varRetFilialNotFound = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);
                if (varRetFilialNotFound.HasError == true)
                {
                    varclsReturnFunc.AddRange(varRetFilialNotFound.Messages);
                }

                //   CNPJ ou CPF informado no XML.
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(this._clsConfig, pOptions.ParFilial, varPartIdentList);
                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                // Partners are tied to the branches found, and only then is the referenced key
                // registered for each branch.
                await this.funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);
                clsReturn varResult = await this.funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument.Chave, varCnpjCpf);
                if (varResult.HasError == true)
                {
                    varclsReturnFunc.AddRange(varResult.Messages);
                }

                //   Retorno.
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }

            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            //   Retorno.
            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns an empty result when there are no branches or no key. For each branch it asks
        /// the factory for the handler of the referenced key. It records a link between that key
        /// and the event, then saves the key for that branch with HasEvent set to X and the
        /// caller's NSU, channel, source and batch. If the factory gives no handler, the method
        /// returns at once and the remaining branches are skipped. Handler errors are collected as
        /// messages, and exceptions become errors on the result.
        /// </summary>
        private async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, string pDocKey, string pCnpjCpf)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsFilialList == null)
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

                //   Percorre as empresas vinculadas.
                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    // A new factory and handler are created for each branch, so no handler state
                    // is shared between branches.
                    clsXmlFactory objXmlFactory = new clsXmlFactory();
                    intXmlObject varHandler = objXmlFactory.funcGetClassByKey(this._clsConfig, pDocKey, this._Reload);
                    if (varHandler == null) { return varclsReturnFunc; }

                    //   Cria documento para linkar ao evento.
                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    // The stub document carries only the key and the event flag; the handler takes
                    // the remaining data from its own header logic.
                    varDocData.HasEvent = "X";
                    clsReturn varResult = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);
                    if (varResult.HasError == true)
                    {
                        varclsReturnFunc.AddRange(varResult.Messages);
                    }

                    //   Adiciona a referência de um documento a ser vinculado com o evento.
                    clsDocKeyOption varOptions = new clsDocKeyOption();
                    varOptions.ParFilial = varFilialItem;
                    varOptions.ParRootKey = pDocKey;
                    varOptions.ParDocData = varDocData;
                    varOptions.ParNSUGov = pOptions.ParNSUGov;
                    varOptions.ParChannel = pOptions.ParChannel;
                    varOptions.ParDFeSource = pOptions.ParDFeSource;
                    varOptions.ParBatchNum = pOptions.ParBatchNum;
                    varResult = await varHandler.funcSaveDocKeyAsync(varOptions);
                    if (varResult.HasError == true)
                    {
                        varclsReturnFunc.AddRange(varResult.Messages);
                    }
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
