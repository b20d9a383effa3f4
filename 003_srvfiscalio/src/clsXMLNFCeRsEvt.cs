/*
 * Loads an event summary XML (resEvento) into an Event record and links it to the matching filiais
 * and to the document it refers to. funcSaveXmlObjAsync first calls funcReadHeaderAsync, which
 * reads the event fields, finds the candidate filiais and calls funcHandleDocKeyAsync to save a
 * document entry marked with HasEvent for the event key. Events inside scope are then inserted or
 * replaced, the main document is analysed, and each filial gets the event status, the binary file
 * and interface tasks. The returned values report the process type, the inbound or outbound flag,
 * the optional Event object and the NSU.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLNFCeRsEvt : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Used only when no configuration was passed in, to load it by an empty key before the
        /// user email is read.
        /// </summary>
        private readonly clsDataConfig clsDataConfig = new clsDataConfig();

        /// <summary>
        /// pReload marks reprocessing: it is passed to the replace check and to the factory, and it
        /// skips the load stamps, the binary file save and the interface tasks.
        /// </summary>
        public clsXMLNFCeRsEvt(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            var varclsReturnFunc = new clsReturn();
            var varNewRecord = false;
            var varReturnedSaved = false;
            var varclsDataEvent = new clsDataEvent();

            try
            {
                var varclsReturnHeader = await funcReadHeaderAsync(pOptions);

                if (varclsReturnHeader.HasError)
                {
                    return varclsReturnHeader;
                }

                // funcReadHeaderAsync adds the Event and the filial list only after at least one
                // filial has matched.
                var varEventHeader = (Event)varclsReturnHeader.GetObject("Object");
                var varclsFilialList = (List<FilialView>)varclsReturnHeader.GetObject("ObjFilialList");

                // The filial list is checked before the event, so an event with no matching
                // company is reported as unlinked with a W 888 message.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    var varMessage = new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    var varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                if (_clsConfig == null)
                {
                    // The configuration loaded here is kept in _clsConfig for later calls on the
                    // same instance.
                    _clsConfig = await clsDataConfig.funcGetItemByKeyAsync("");
                }

                varEventHeader.Email = _clsConfig.UserEmail.funcGetValue("");
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;

                var varMustBeSaved = await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader);

                // Out-of-scope events are not stored, but the NSU is still passed back when one
                // was given.
                if (!varMustBeSaved)
                {
                    if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                var varEventData = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);

                if (varEventData == null)
                {
                    varNewRecord = true;
                }
                else
                {
                    // An existing record is kept as it is unless funcIsEvtToReplace allows it;
                    // otherwise funcSetEvtData merges the stored data into the new header before
                    // the update.
                    var varIsEvtToReplace = funcIsEvtToReplace(varEventData, varEventHeader, _Reload);

                    if (varIsEvtToReplace == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }

                    varEventHeader = funcSetEvtData(varEventData, varEventHeader, varIsEvtToReplace);
                }

                if (!_Reload)
                {
                    // Source and load date and time are stamped only on a first load.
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

                var varclsReturnDocument = await funcAnalizeMainDocumentAsync(varEventHeader, pOptions);

                // Analysis errors are added to the result but do not stop saving the status, files
                // and tasks for each filial.
                if (varclsReturnDocument.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnDocument);
                }

                var varDocIsValid = varclsReturnDocument.GetObject<bool>("DocIsValid");
                var varDocIsApproved = varclsReturnDocument.GetObject<bool>("DocIsApproved");
                var varDocHasXML = varclsReturnDocument.GetObject<bool>("DocHasXML");

                foreach (var varFilialItem in varclsFilialList)
                {
                    // Runs for every matching filial, while the flag and Object values below are
                    // added just once.
                    await funcSaveEvtStatusAsync(varFilialItem, varEventHeader);

                    if (!_Reload)
                    {
                        await funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }

                    if (!_Reload)
                    {
                        var varclsReturnTask = await funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved);

                        if (varclsReturnTask.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTask);
                        }
                    }

                    if (varReturnedSaved == false)
                    {
                        // The direction flag comes from the first filial only: its CNPJ appearing
                        // in the key gives NFCeEventOut=1, otherwise NFCeEventInb=1.
                        if (varEventHeader.Chave.Contains(varFilialItem.CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFCeEventOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFCeEventInb", "1"));
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varEventHeader));
                        }

                        varReturnedSaved = true;
                    }
                }

                if (varReturnedSaved == false)
                {
                    return varclsReturnFunc;
                }

                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    // The NSU is added only after the loop has written the direction flag.
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Fills an Event from resEvento, stamps the load time and gathers the filial candidates.
        /// </summary>
        private async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varDocTime = string.Empty;
                var varDocument = new Event();

                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "chNFe");
                varDocument.NSUGov = pOptions.ParNSUGov;
                var varIsSef = pOptions.ParDFeSource.funcGetValue("").ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");

                // The status date and time are set only when the source is SEFAZ, compared without
                // regard to case.
                if (varIsSef.IsEqual("SEFAZ", true))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }

                varDocument.tpEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpEvento");
                varDocument.nSeqEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nSeqEvento");

                varDocTime = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhEvento");
                varDocument.DtEmi = _clsHelper.funcGetData((object)varDocTime);
                varDocument.HrEmi = _clsHelper.funcGetHora((object)varDocTime);

                // These three tags are searched without a parent, unlike the resEvento fields
                // around them.
                varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "", "xEvento");
                varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xJust");
                varDocument.xObs = _clsHelper.Get(pOptions.ParXmlObject, "", "xObs");

                varDocTime = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhRecbto");
                varDocument.DtAut = _clsHelper.funcGetData((object)varDocTime);
                varDocument.HrAut = _clsHelper.funcGetHora((object)varDocTime);

                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nProt");
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cStat");
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "xMotivo");

                varDocument.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ");
                varDocument.cOrgao = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cOrgao");

                varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "resEvento", "versao");
                varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpAmb");
                // When resEvento has no tpAmb, the first tpAmb found anywhere in the XML is used.
                if (varDocument.tpAmb.IsEmpty())
                {
                    varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb");
                }

                var varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ");
                if (string.IsNullOrEmpty(varCnpjCpf))
                {
                    varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CPF");
                }

                // The candidate identifiers are, in order: the filial of each document already
                // stored for this key, the identifier taken from the key, and the event's CNPJ or
                // CPF.
                var varPartIdentList = new List<string>();

                var varclsEventDocList = await funcGetDocListAsync(varDocument.Chave);

                foreach (var varEventItem in varclsEventDocList)
                {
                    varPartIdentList.Add(varEventItem.Filial);
                }

                varPartIdentList.Add(varDocument.Chave.funcGetDFeIdent());
                varPartIdentList.Add(varCnpjCpf);

                var varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList);

                // A null or empty filial list returns a result without Object or ObjFilialList,
                // which the caller reports as an unlinked event.
                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }

                if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                // The CNPJ or CPF is kept only for the four listed event types, so TomaID is
                // written on the document only for them.
                if (!varDocument.tpEvento.Equals("210210") && !varDocument.tpEvento.Equals("210200") && !varDocument.tpEvento.Equals("210240") && !varDocument.tpEvento.Equals("210220"))
                {
                    varCnpjCpf = string.Empty;
                }

                var varclsReturnKey = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument.Chave, varCnpjCpf);

                // Only the messages of a failed key step are copied; the Event and the filial list
                // are still returned.
                if (varclsReturnKey.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnKey.Messages);
                }

                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Saves a document entry for the event key once per filial, through the handler the
        /// factory chooses for that key, and gathers the errors without stopping the loop.
        /// </summary>
        private async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, string pDocKey, string pCnpjCpf)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                // A null or empty filial list, or an empty key, returns an empty result and saves
                // nothing.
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

                foreach (var varFilialItem in pclsFilialList)
                {
                    // A fresh factory and handler are created for each filial; if no handler
                    // exists for the key, the method returns what it has gathered so far.
                    var varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);

                    if (varHandler == null)
                    {
                        return varclsReturnFunc;
                    }

                    var varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    // HasEvent is set to "X" so the saved document entry carries the mark that an
                    // event exists for it.
                    varDocData.HasEvent = "X";

                    if (!pCnpjCpf.IsEmpty())
                    {
                        varDocData.TomaID = pCnpjCpf;
                    }

                    var varclsReturnLink = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);

                    if (varclsReturnLink.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnLink.Messages);
                    }

                    // Each filial gets its own option set; NSU, channel, source and batch number
                    // come unchanged from the caller's options.
                    var varDockKeyOption = new clsDocKeyOption()
                    {
                        ParFilial = varFilialItem,
                        ParRootKey = pDocKey,
                        ParDocData = varDocData,
                        ParNSUGov = pOptions.ParNSUGov,
                        ParChannel = pOptions.ParChannel,
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };

                    var varclsReturnDoc = await varHandler.funcSaveDocKeyAsync(varDockKeyOption);

                    if (varclsReturnDoc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnDoc.Messages);
                    }
                }
            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }
    }
}
