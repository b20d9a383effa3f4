/*
 * Saves an event read from a resEvento XML element and links it to each branch it concerns.
 * funcSaveXmlObjAsync drives the work. funcReadHeaderAsync parses the tags into an Event and
 * resolves the matching branches, and through funcHandleDocKeyAsync it saves the key's document
 * per branch. The main method then inserts or updates the event row, analyzes the main document
 * and saves status, file and task data for each branch. Results travel as named values in
 * clsReturn, and ProcType tells the caller which early outcome was reached. The constructor's
 * _Reload flag skips source stamping, file saving and task creation.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsXMLMDFeRsEvt : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Used only to load the configuration when the instance has none.
        /// </summary>
        private clsDataConfig clsDataConfig = new clsDataConfig();

        /// <summary>
        /// A null configuration is accepted here, because funcSaveXmlObjAsync loads one before it
        /// first reads UserEmail.
        /// </summary>
        public clsXMLMDFeRsEvt(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Returns early with ProcType set to enWithoutLink, enXmlNotValid, enOutOfEscope or
        /// enXmlLoaded when one of those outcomes stops the save. Otherwise it writes the event and
        /// runs the branch loop. Exceptions become messages through AddException instead of
        /// propagating.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            bool varNewRecord = false;
            bool varReturnedSaved = false;
            clsDataEvent varclsDataEvent = new clsDataEvent();

            try
            {
                clsReturn varHeader = await funcReadHeaderAsync(pOptions);

                if (varHeader.HasError)
                {
                    return varHeader;
                }

                Event varEventHeader = (Event)varHeader.GetObject("Object");
                List<FilialView> varclsFilialList = (List<FilialView>)varHeader.GetObject("ObjFilialList");

                // The branch list is tested before the event, so when the header holds neither
                // value the outcome is enWithoutLink with a W message, not enXmlNotValid.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varMessage = new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                // Loaded on demand so the email stamp below has a configuration to read. The
                // loaded value stays in the field for later calls on this instance.
                if (this._clsConfig == null)
                {
                    this._clsConfig = await clsDataConfig.funcGetItemByKeyAsync("", true);
                }

                // The configured email, this machine's name and the caller's agent are stamped
                // before the scope check, so they reach both the insert and the update paths.
                varEventHeader.Email = clsFunction.funcGetValue(this._clsConfig.UserEmail);
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;

                // Events the saving rule rejects are reported as enOutOfEscope, and the government
                // NSU is still returned when one was given.
                if (await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader) == false)
                {
                    if (string.IsNullOrEmpty(pOptions.ParNSUGov) == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }    
                    
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // The stored row decides the write. No row means insert. An existing row is either
                // left alone and reported as enXmlLoaded, or merged with the new data by
                // funcSetEvtData and then updated.
                Event varEventOrigin = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);

                if (varEventOrigin == null)
                {
                    varNewRecord = true;
                }
                else
                {
                    bool varIsToReplace = funcIsEvtToReplace(varEventOrigin, varEventHeader, this._Reload);

                    if (varIsToReplace == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }

                    varEventHeader = funcSetEvtData(varEventOrigin, varEventHeader, varIsToReplace);
                }

                // Only a fresh load records the XML source and load stamps, using yyyy.MM.dd and
                // HH:mm:ss from the local clock. On reload these fields are not overwritten here.
                if (this._Reload == false)
                {
                    varEventHeader.XmlSource = pOptions.ParDFeSource;
                    varEventHeader.XmlDtLoad = (DateTime.Now.ToString("yyyy.MM.dd"));
                    varEventHeader.XmlHrLoad = (DateTime.Now.ToString("HH:mm:ss"));
                }

                if (varNewRecord == true)
                {
                    await varclsDataEvent.funcInsertAsync(varEventHeader);
                }
                else
                {
                    await varclsDataEvent.funcUpdateAsync(varEventHeader);
                }

                // The analysis runs after the event row is written. Its errors are recorded but do
                // not stop the branch loop, and its DocIsValid, DocIsApproved and DocHasXML flags
                // feed the task step for every branch.
                clsReturn varReturnAnalise = await funcAnalizeMainDocumentAsync(varEventHeader, pOptions);

                if (varReturnAnalise.HasError)
                {
                    varclsReturnFunc.AddRange(varReturnAnalise);
                }

                bool varDocIsValid = varReturnAnalise.GetObject<bool>("DocIsValid");
                bool varDocIsApproved = varReturnAnalise.GetObject<bool>("DocIsApproved");
                bool varDocHasXML = varReturnAnalise.GetObject<bool>("DocHasXML");

                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    // The per-branch steps use the loop item, so each pass saves its own branch.
                    await funcSaveEvtStatusAsync(varFilialItem, varEventHeader);

                    if (this._Reload == false)
                    {
                        await funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }

                    if (this._Reload == false)
                    {
                        clsReturn varReturnTask = await funcTaskInterfaceEventAsync(
                            varFilialItem,
                            varEventHeader,
                            varDocHasXML,
                            varDocIsValid,
                            varDocIsApproved,
                            null);

                        // Task errors are collected and the loop moves on to the next branch.
                        if (varReturnTask.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturnTask);
                        }
                    }

                    // The flag lets this block run on the first pass only, so the direction value
                    // and the Object are added once however many branches match.
                    if (varReturnedSaved == false)
                    {

                        // Direction uses the caller's branch, not the loop item, and ParFilial
                        // must be a Filial because it is cast directly. A key containing its CNPJ
                        // yields MDFeEventOut; any other key yields MDFeEventInb.
                        if (varEventHeader.Chave.Contains(((Filial)pOptions.ParFilial).CNPJ))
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

                // The flag can still be false only when the branch list had no items, and then no
                // NSU is added.
                if (varReturnedSaved == false)
                {
                    return varclsReturnFunc;
                }

                if (string.IsNullOrEmpty(pOptions.ParNSUGov) == false)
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
        /// Builds the Event from resEvento and finds the branches it belongs to. Object and
        /// ObjFilialList are added only at the end. A null or empty branch list therefore returns a
        /// result without either value, and an exception returns only what AddException records.
        /// </summary>
        private async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varDtEmiSource = string.Empty;

                Event varDocument = new Event();

                // chMDFe becomes Chave, which the document lookup and funcHandleDocKeyAsync both
                // use below.
                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "chMDFe", clsXmlHelper.enReturn.Content);
                varDocument.NSUGov = pOptions.ParNSUGov;

                string varDFeSource = clsFunction.funcGetValue(pOptions.ParDFeSource).ToUpper();

                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = (DateTime.Now.ToString("yyyy.MM.dd"));
                varDocument.DFeHrLoad = (DateTime.Now.ToString("HH:mm:ss"));

                // The source is upper-cased first, so Sefaz or sefaz also matches and receives the
                // status date and time. Other sources leave those fields unset.
                if (clsFunction.IsEqual(varDFeSource, "SEFAZ", true) == true)
                {
                    varDocument.DFeDtStat = (DateTime.Now.ToString("yyyy.MM.dd"));
                    varDocument.DFeHrStat = (DateTime.Now.ToString("HH:mm:ss"));
                }

                varDocument.tpEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpEvento", clsXmlHelper.enReturn.Content);
                varDocument.nSeqEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nSeqEvento", clsXmlHelper.enReturn.Content);

                varDtEmiSource = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhEvento", clsXmlHelper.enReturn.Content);

                // dhEvento is split by the helper into the date and time fields. dhRecbto is split
                // the same way below for the authorization stamps.
                varDocument.DtEmi = _clsHelper.funcGetData(varDtEmiSource);
                varDocument.HrEmi = _clsHelper.funcGetHora(varDtEmiSource);

                varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "xEvento", clsXmlHelper.enReturn.Content);
                // xJust and xObs are read with an empty parent, unlike the resEvento tags around
                // them.
                varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xJust", clsXmlHelper.enReturn.Content);
                varDocument.xObs = _clsHelper.Get(pOptions.ParXmlObject, "", "xObs", clsXmlHelper.enReturn.Content);

                varDtEmiSource = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhRecbto", clsXmlHelper.enReturn.Content);

                varDocument.DtAut = _clsHelper.funcGetData(varDtEmiSource);
                varDocument.HrAut = _clsHelper.funcGetHora(varDtEmiSource);

                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nProt", clsXmlHelper.enReturn.Content);
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cStat", clsXmlHelper.enReturn.Content);
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "xMotivo", clsXmlHelper.enReturn.Content);

                varDocument.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ", clsXmlHelper.enReturn.Content);
                varDocument.cOrgao = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cOrgao", clsXmlHelper.enReturn.Content);

                varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "resEvento", "versao"); 

                varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpAmb", clsXmlHelper.enReturn.Content);

                // When resEvento carries no tpAmb, the lookup is retried with an empty parent.
                if (clsFunction.IsEmpty(varDocument.tpAmb))
                {
                    varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb", clsXmlHelper.enReturn.Content);
                }

                string varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ", clsXmlHelper.enReturn.Content);

                // The party identifier is the CNPJ, or the CPF when no CNPJ is present.
                if (String.IsNullOrEmpty(varCnpjCpf)) 
                {
                    varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CPF", clsXmlHelper.enReturn.Content);
                }

                    // Search identifiers, in order: the Filial of each stored document with this
                    // key, the identifier funcGetDFeIdent takes from the key, then the CNPJ or
                    // CPF. For example, one stored document gives three entries.
                    List<string> varPartIdentList = new List<string>();

                foreach (Document varDocAux in await funcGetDocListAsync(varDocument.Chave))
                {
                    varPartIdentList.Add(varDocAux.Filial);
                }

                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                varPartIdentList.Add(varCnpjCpf);

                // Branches are resolved with the current configuration and the caller's ParFilial.
                // Either empty outcome below ends the read without Object or ObjFilialList.
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(this._clsConfig, pOptions.ParFilial, varPartIdentList);

                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }

                if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                // Errors from this step are copied in as messages, but the header values are still
                // added so the event itself can be saved.
                clsReturn varReturnFunc = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument.Chave, varCnpjCpf);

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
        /// For each branch, gets the key's handler from clsXmlFactory and saves the document link.
        /// It then saves the document, with HasEvent set to X, under options built from the
        /// caller's. Errors from either save are collected and the loop goes on. A null handler
        /// returns at once, leaving later branches unprocessed. A null or empty list or an empty
        /// key returns an empty result.
        /// </summary>
        private async Task<clsReturn> funcHandleDocKeyAsync(
            clsXmlObjOption pOptions,
            List<FilialView> pclsFilialList,
            string pDocKey,
            string pCnpjCpf)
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

                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    clsXmlFactory varclsXmlFactory = new clsXmlFactory();
                    // The factory receives the same config, key and reload flag on every pass.
                    intXmlObject varHandler = varclsXmlFactory.funcGetClassByKey(this._clsConfig, pDocKey, this._Reload);

                    if (varHandler == null)
                    {
                        return varclsReturnFunc;
                    }

                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.HasEvent = "X";

                    clsReturn varRetSaveLink = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);

                    if (varRetSaveLink.HasError)
                    {
                        varclsReturnFunc.AddRange(varRetSaveLink.Messages);
                    }
                    
                    // Each branch gets its own options, with the loop item as ParFilial. The NSU,
                    // channel, source and batch number come from the caller unchanged.
                    clsDocKeyOption myOptions = new clsDocKeyOption();
                    
                        myOptions.ParFilial = varFilialItem;
                        myOptions.ParRootKey = pDocKey;
                        myOptions.ParDocData = varDocData;
                        myOptions.ParNSUGov = pOptions.ParNSUGov;
                        myOptions.ParChannel = pOptions.ParChannel;
                        myOptions.ParDFeSource = pOptions.ParDFeSource;
                        myOptions.ParBatchNum = pOptions.ParBatchNum;
                    
                    clsReturn varRetSaveDoc = await varHandler.funcSaveDocKeyAsync(myOptions);

                    if (varRetSaveDoc.HasError)
                    {
                        varclsReturnFunc.AddRange(varRetSaveDoc.Messages);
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
