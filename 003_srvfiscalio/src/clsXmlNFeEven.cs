/*
 * Stores an NFe event read from XML. funcSaveXmlObjAsync calls funcReadHeaderAsync to build the
 * Event and find the branches it concerns, validates the result, and inserts the event or merges
 * it with the stored one. It then records status, the binary file and interface tasks for each
 * branch. funcReadHeaderAsync also registers the partners found in the XML and, through
 * funcHandleDocKeyAsync, asks the handler that clsXmlFactory picks for the event's document key to
 * save that key for every branch. Results travel in clsReturn values under names such as "Object",
 * "ObjFilialList", "ProcType" and "NSU". The _Reload flag set by the constructor skips the file,
 * source and interface steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using SharpCompress;
namespace srv.fiscal.io
{
    public class clsXMLNFeEven : clsAbsXmlObject, intXmlObject
    {
        #region "Data Objects"
        /// <summary>
        /// Loads the configuration in funcSaveXmlObjAsync when the constructor received none.
        /// </summary>
        private clsDataConfig clsDataConfig = new clsDataConfig();
        #endregion "Data Objects"
        /// <summary>
        /// pReload marks the reprocessing of an event. It is kept in _Reload and is also passed to
        /// funcIsEvtToReplace and to the handlers made by clsXmlFactory.
        /// </summary>
        public clsXMLNFeEven(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }
        /// <summary>
        /// A "ProcType" value in the returned clsReturn tells why processing stopped early: invalid
        /// file, no link, unreadable XML, out of scope or already loaded. On a full save the result
        /// carries "NFeEventOut" or "NFeEventInb" set to "1", the Event under "Object" when
        /// ParRetObject is set, and the NSU. Exceptions are caught and added to the result instead
        /// of being thrown.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // Decides below whether the event is inserted or updated.
            Boolean varNewRecord = false;
            // Set after the first branch, so the direction flag and the object are added only once
            // even when several branches share the event.
            Boolean varReturnedSaved = false;
            clsDataEvent varclsDataEvent = new clsDataEvent();
            try
            {
                #region " Extraindo os valores do cabeçalho do xml "
                // Header errors are returned unchanged, before any validation runs.
                clsReturn varReturnHead = await funcReadHeaderAsync(pOptions);
                if (varReturnHead.HasError)
                {
                    return varReturnHead;
                }
                Event varEventHeader = (Event)varReturnHead.GetObject("Object");
                List<FilialView> varclsFilialList = (List<FilialView>)varReturnHead.GetObject("ObjFilialList");
                #endregion " Extraindo os valores do cabeçalho do xml "
                #region " Validações "
                // The branch list is checked before the header because funcReadHeaderAsync returns
                // neither object when the event has no protocol or no monitored branch. That case
                // is reported here as a warning, not an error; an event without protocol keeps the
                // header's invalid-file result.
                if (varclsFilialList == null)
                {
                    if (varReturnHead.GetObject("ProcType") != null)
                    {
                        return varReturnHead;
                    }
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }
                // A branch list without an Event is reported as unreadable tags, with ProcType
                // enXmlNotValid and an error message.
                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varclsMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }
                // The configuration supplies UserEmail below and is passed to clsXmlFactory. When
                // the constructor got null, it is loaded here and kept in _clsConfig for later
                // calls.
                if (_clsConfig == null)
                {
                    _clsConfig = await clsDataConfig.funcGetItemByKeyAsync("", true);
                }
                // UserEmail falls back to the empty default given to funcGetValue.
                varEventHeader.Email = clsFunction.funcGetValue(_clsConfig.UserEmail, "");
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;
                // Events outside the configured scope are not stored. The NSU, when given, is
                // still returned together with ProcType enOutOfEscope.
                if (!await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader))
                {
                    if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }
                #endregion " Validações "
                #region " Salvando os Dados do Cabeçalho "
                // No stored event with the same key means an insert. Otherwise funcIsEvtToReplace,
                // also using _Reload, decides whether the new data takes priority.
                Event varEventHeaderOld = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);
                if (varEventHeaderOld == null)
                {
                    varNewRecord = true;
                }
                else
                {
                    Boolean varNewIsPriority = funcIsEvtToReplace(varEventHeaderOld, varEventHeader, _Reload);
                    //Se for tratar este evento e o mesmo já tiver sido tratado, retorna;
                    if (!varNewIsPriority)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }
                    // The event returned by funcSetEvtData, built from the stored and new events,
                    // becomes the record that is updated.
                    varEventHeader = funcSetEvtData(varEventHeaderOld, varEventHeader, varNewIsPriority);
                }
                // Source and load date/time (formats yyyy.MM.dd and HH:mm:ss) are stamped only on
                // a first load. On a reload the Event keeps whatever funcSetEvtData produced.
                if (!_Reload)
                {
                    varEventHeader.XmlSource = pOptions.ParDFeSource;
                    varEventHeader.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                    varEventHeader.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                }
                if (varNewRecord)
                {
                    await varclsDataEvent.funcInsertAsync(varEventHeader);
                }
                else
                {
                    await varclsDataEvent.funcUpdateAsync(varEventHeader);
                }
                #endregion " Salvando os Dados do Cabeçalho "
                // Event types accepted by IsNFeAverbConfirm also store their item lines through
                // clsXMLNFeEven790700. Errors from it stop processing before the main-document and
                // branch steps.
                if (_clsDFeCodes.IsNFeAverbConfirm(varEventHeader.tpEvento))
                {
                    clsXMLNFeEven790700 varclsXMLNFeEven790700 = new clsXMLNFeEven790700();
                    clsReturn varReturnProc = await varclsXMLNFeEven790700.funcSaveXmlObjAsync(varEventHeader, pOptions.ParXmlObject, pOptions.ParBatchNum);
                    varclsReturnFunc.AddRange(varReturnProc);
                }
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #region " Analizando Validade do Doc Principal(verifica se o doc principal existe)"
                // Errors from analysing the main document are kept but do not stop processing. The
                // three flags read below feed funcTaskInterfaceEventAsync.
                clsReturn varReturnHandle = await funcAnalizeMainDocumentAsync(varEventHeader, pOptions);
                if (varReturnHandle.HasError)
                {
                    varclsReturnFunc.AddRange(varReturnHandle);
                }
                bool varDocIsValid = varReturnHandle.GetObject<bool>("DocIsValid");
                bool varDocIsApproved = varReturnHandle.GetObject<bool>("DocIsApproved");
                bool varDocHasXML = varReturnHandle.GetObject<bool>("DocHasXML");
                #endregion " Analizando Validade da Nota "
                #region " Salvando os Dados Relacionados e arquivo " 
                // Each branch gets its own status record. The binary file and the interface task
                // are handled only on a first load.
                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    await funcSaveEvtStatusAsync(varFilialItem, varEventHeader);
                    if (!_Reload)
                    {
                        await funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }
                    //Tratamento interface só é efetuado na 1a carga
                    if (!_Reload)
                    {
                        clsReturn varReturnTask1 = await funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved, null);
                        if (varReturnTask1.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturnTask1);
                        }
                    }
                    if (!varReturnedSaved)
                    {
                        // Direction is judged from the first branch only. If the event key
                        // contains that branch's CNPJ, the event counts as outgoing; otherwise it
                        // counts as incoming.
                        if (varEventHeader.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFeEventOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFeEventInb", "1"));
                        }
                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varEventHeader));
                        }
                        varReturnedSaved = true;
                    }
                }
                // An empty branch list leaves varReturnedSaved false, so the method returns here
                // without the NSU.
                if(!varReturnedSaved)
                {
                    return varclsReturnFunc;
                }
                #endregion " Salvando os Dados Relacionados e arquivo "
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
        /// Builds the Event from the XML and finds the branches it belongs to. "Object" and
        /// "ObjFilialList" are returned only when the event has a protocol and at least one branch
        /// is found. Without a protocol it returns ProcType enInvalidFile with a warning. With a
        /// null or empty branch list it returns neither object.
        /// </summary>
        async private Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varData = string.Empty;
                Event varDocument = new Event();
                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "chNFe");
                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();

                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                // Status date and time are set only when the source, upper-cased above, matches
                // SEFAZ; other sources leave them unset.
                if (clsFunction.IsEqual(varDFeSource, "SEFAZ",true))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }
                varDocument.tpEvento = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpEvento");
                varDocument.nSeqEvento = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nSeqEvento");

                varData = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhEvento");
                varDocument.DtEmi = _clsHelper.funcGetData(varData);
                varDocument.HrEmi = _clsHelper.funcGetHora(varData);

                varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "", "xEvento");
                // An empty xEvento falls back to descEvento.
                if (string.IsNullOrEmpty(varDocument.xEvento))
                {
                    varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "", "descEvento");
                }
                // Correction-letter events prefer xCorrecao and fall back to xMotivo. Other events
                // prefer xJust and fall back to xCorrecao, so xJust holds the text for either
                // kind.
                if (_clsDFeCodes.IsCorrectionLetter(varDocument.tpEvento))
                {
                    varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xCorrecao");
                    if (string.IsNullOrEmpty(varDocument.xJust))
                    {
                        varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xMotivo");
                    } 
                }
                else
                {
                    varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xJust");
                    if (string.IsNullOrEmpty(varDocument.xJust ))
                    {
                        varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xCorrecao");
                    }
                }
                varDocument.xObs = _clsHelper.Get(pOptions.ParXmlObject, "", "xObs");

                varData = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhRegEvento");
                varDocument.DtAut = _clsHelper.funcGetData(varData);
                varDocument.HrAut = _clsHelper.funcGetHora(varData);
                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nProt");
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cStat");
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xMotivo");
                varDocument.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ");
                varDocument.cOrgao = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cOrgao");
                varDocument.Version = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "verEvento");
                varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpAmb");

                // An empty version falls back first to the versao attribute of detEvento, then to
                // that of evento.
                if (clsFunction.IsEmpty(varDocument.Version))
                {
                    varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "detEvento", "versao");
                }
                if (clsFunction.IsEmpty(varDocument.Version))
                {
                    varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "evento", "versao");
                }
                if (clsFunction.IsEmpty(varDocument.tpAmb))
                {
                    varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb");
                }
                varDocument.PINe = _clsHelper.Get(pOptions.ParXmlObject, "", "PINe");
                varData = _clsHelper.Get(pOptions.ParXmlObject, "", "dVistoria");
                varDocument.dtVistoria = _clsHelper.funcGetData(varData);
                varDocument.hrVistoria = _clsHelper.funcGetHora(varData);
                varDocument.locVistoria = _clsHelper.Get(pOptions.ParXmlObject, "", "locVistoria");
                varDocument.postoVistoria = _clsHelper.Get(pOptions.ParXmlObject, "", "postoVistoria");
                // When PINe is present, xHistorico replaces the xObs read earlier, even if
                // xHistorico is empty.
                if (!clsFunction.IsEmpty(varDocument.PINe))
                {
                    varDocument.xObs = _clsHelper.Get(pOptions.ParXmlObject, "", "xHistorico");
                }
                //Insucesso
                if (string.IsNullOrEmpty(varDocument.Protc))
                {
                    // No partner, branch or document work is done for an event without a protocol.
                    // funcSaveXmlObjAsync passes this result on because ProcType is set.
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Evento sem Protocolo de autorização.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }
                //Emissor
                Partner varPartnerEmite = await funcSavePartnerAsync(pOptions.ParXmlObject, "emit", "");
                Partner varPartnerCertf = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data", "");
                // The event's identifier comes from the infEvento CNPJ, then from CPF, then from
                // the certificate partner's ID.
                string varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ");
                if (string.IsNullOrEmpty(varCnpjCpf))
                {
                    varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CPF");
                }
                if (string.IsNullOrEmpty(varCnpjCpf) && varPartnerCertf != null)
                {
                    varCnpjCpf = varPartnerCertf.ID;
                }
                // Gathers every identifier that may match a monitored branch: the Filial of each
                // stored document with this key, the identifier funcGetDFeIdent takes from the
                // key, the event CNPJ/CPF and the partner IDs. Values are added as found, and
                // duplicates or empties are not removed.
                List<string> varPartIdentList = new List<string>();
                List<Partner> varPartObjctList = new List<Partner>();
                List<Document> varDocList = await funcGetDocListAsync(varDocument.Chave);
                foreach (Document varDocItem in varDocList)
                {
                    varPartIdentList.Add(varDocItem.Filial);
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
                // Branches may be created from the partners before the list is read. Errors here
                // are added to the result but do not stop the lookup.
                clsReturn varReturnFunc = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);
                if (varReturnFunc.HasError)
                {
                    varclsReturnFunc.AddRange(varReturnFunc.Messages);
                }
                // Both a null and an empty list return without Object or ObjFilialList, which
                // funcSaveXmlObjAsync then reports as an event without link.
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList, "");
                // Se ficou NULL é por que a Filial raiz são nulas (evento não pertence a nenhuma empresa monitorada
                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                // Se o retorno for 0, é por que todas as filiais estão inativas ou fora de escopo.
                if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                // Partner-branch links are saved only once at least one branch has been found.
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                //Vincula o documento principal ao evento
                if (!varDocument.tpEvento.Equals("210210") &&
                    !varDocument.tpEvento.Equals("210200") &&
                    !varDocument.tpEvento.Equals("210240") &&
                    !varDocument.tpEvento.Equals("210220"))
                {
                    // For every event type except the four listed, the identifier is cleared, so
                    // funcHandleDocKeyAsync leaves TomaID unset on the main document.
                    varCnpjCpf = string.Empty;
                }

                // Errors from linking the main document are collected, but the Event and the
                // branch list are still returned.
                varReturnFunc = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument.Chave, varCnpjCpf);
                if (varReturnFunc.HasError)
                {
                    varclsReturnFunc.AddRange(varReturnFunc.Messages);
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
        /// For each branch, saves the event's document key through the handler that clsXmlFactory
        /// chooses for that key. The document is marked with HasEvent "X", and TomaID is set when
        /// an identifier is given. A null or empty branch list, or an empty key, returns an empty
        /// result.
        /// </summary>
        async private Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, string pDocKey, string pCnpjCpf)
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
                if(string.IsNullOrEmpty(pDocKey))
                {
                    return varclsReturnFunc;
                }
                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    clsXmlFactory varclsXmlFactory = new clsXmlFactory();
                    // A null handler ends the loop at once and returns what earlier branches
                    // collected.
                    intXmlObject varHandler = varclsXmlFactory.funcGetClassByKey(_clsConfig, pDocKey, _Reload);
                    if (varHandler == null)
                    {
                        return varclsReturnFunc;
                    }
                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.HasEvent = "X";
                    if(!clsFunction.IsEmpty(pCnpjCpf))
                    {
                        varDocData.TomaID = pCnpjCpf;
                    }

                    // The key is passed as both arguments of funcSaveDocLinkAsync before the
                    // per-branch key record is saved.
                    clsReturn varReturnBRef = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);
                    if (varReturnBRef.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnBRef.Messages);
                    }
                    // Each branch gets its own clsDocKeyOption carrying the NSU, channel, source
                    // and batch number from the caller's options. Errors are collected and the
                    // next branch still runs.
                    clsDocKeyOption varOption = new clsDocKeyOption
                    {
                        ParFilial = varFilialItem,
                        ParRootKey = pDocKey,
                        ParDocData = varDocData,
                        ParNSUGov = pOptions.ParNSUGov,
                        ParChannel = pOptions.ParChannel,
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };
                    clsReturn varReturnHandle = await varHandler.funcSaveDocKeyAsync(varOption);
                    if (varReturnHandle.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnHandle.Messages);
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
