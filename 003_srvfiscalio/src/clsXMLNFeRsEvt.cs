/*
 * Saves an event summary XML (resEvento) for every registered branch the event relates to.
 * funcReadHeaderAsync reads the event fields and works out the related branches. Through
 * funcHandleDocKeyAsync it also registers the referenced access key with the handler the factory
 * picks for it. funcSaveXmlObjAsync then decides whether the event is new, replaces an existing
 * record or leaves it alone, saves it, analyses the main document and runs the per-branch status,
 * file and integration steps. The header and branch list pass between methods inside clsReturn
 * under "Object" and "ObjFilialList", and the reload flag skips the load stamps, the binary file
 * and the integration queue.
 */
using data.fiscal.io;
using util.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    public partial class clsXMLNFeRsEvt : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Used only to load the configuration when the instance was built without one.
        /// </summary>
        private clsDataConfig clsDataConfig = new clsDataConfig();

        /// <summary>
        /// Keeps the configuration, which may be null and is then loaded on first save, and the
        /// reload flag in the inherited fields.
        /// </summary>
        public clsXMLNFeRsEvt(Configuration pclsConfig, Boolean pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Processes one event XML in a fixed order: read and link, filter, insert or update, the
        /// confirmation-event save, main document analysis, then the per-branch steps. A read error
        /// is returned as is, while errors from later sub-steps are merged so the remaining steps
        /// still run.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            Boolean varNewRecord = false;
            Boolean varReturnedSaved = false;
            clsDataEvent varclsDataEvent = new clsDataEvent();

            try
            {
                clsReturn varclsReadReturn = await funcReadHeaderAsync(pOptions);
                if (varclsReadReturn.HasError)
                {
                    return varclsReadReturn;
                }

                Event varEventHeader = (Event)varclsReadReturn.GetObject("Object");
                List<FilialView> varclsFilialList = (List<FilialView>)varclsReadReturn.GetObject("ObjFilialList");
                // The branch list is checked before the event because funcReadHeaderAsync leaves
                // both values out when no branch matched.
                if (varclsFilialList == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    varclsReturnFunc.AddMessage(new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.", null, ""));
                    return varclsReturnFunc;
                }

                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    varclsReturnFunc.AddMessage(new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, ""));
                    return varclsReturnFunc;

                }

                if (_clsConfig == null)
                {
                    // The configuration is loaded with an empty key and kept in the field, so
                    // later calls on the same instance reuse it; its UserEmail is then stamped on
                    // the event.
                    _clsConfig = await clsDataConfig.funcGetItemByKeyAsync(String.Empty, true);
                }
                varEventHeader.Email = clsFunction.funcGetValue(_clsConfig.UserEmail, "");
                varEventHeader.Machine = System.Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;

                // Events filtered out here still hand back the NSU they came with and are marked
                // enOutOfEscope without being stored.
                if (!await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader))
                {
                    if (!String.IsNullOrEmpty(pOptions.ParNSUGov))
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                Event varclsEventData = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);
                if (varclsEventData == null)
                {
                    varNewRecord = true;
                }
                else
                {
                    // With a stored copy, funcIsEvtToReplace decides using the reload flag; false
                    // means the stored event stands and the call ends as enXmlLoaded with nothing
                    // written.
                    Boolean varOverwriteOrEquals = funcIsEvtToReplace(varclsEventData, varEventHeader, this._Reload);
                    if (!varOverwriteOrEquals)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }

                    // When replacing, funcSetEvtData combines the stored record with the newly
                    // read header, and that result is what gets updated.
                    varEventHeader = funcSetEvtData(varclsEventData, varEventHeader, varOverwriteOrEquals);
                }

                //A recarga não troca os dados de carga.
                if (!_Reload)
                {
                    varEventHeader.XmlSource = pOptions.ParDFeSource;
                    varEventHeader.XmlDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                    varEventHeader.XmlHrLoad = System.DateTime.Now.ToString("HH:mm:ss");
                }

                // varNewRecord is true only when no stored event matched, so replacing an existing
                // event goes through the update.
                if (varNewRecord)
                {
                    await varclsDataEvent.funcInsertAsync(varEventHeader);
                }
                else
                {
                    await varclsDataEvent.funcUpdateAsync(varEventHeader);
                }



                //Save in this event table
                if (_clsDFeCodes.IsNFeAverbConfirm(varEventHeader.tpEvento))
                {
                    // Event types recognised by IsNFeAverbConfirm are also saved by
                    // clsXMLNFeEven790700 with the raw XML and batch number; its messages are
                    // merged rather than ending the call.
                    clsXMLNFeEven790700 varclsTask = new clsXMLNFeEven790700();
                    clsReturn varclsXMLReturn = await varclsTask.funcSaveXmlObjAsync(varEventHeader, pOptions.ParXmlObject, pOptions.ParBatchNum);
                    if (varclsXMLReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsXMLReturn.Messages);
                    }
                }

                //Evento acessando o documento principal (Regras e Download do documento principal)
                clsReturn varclsMainReturn = await funcAnalizeMainDocumentAsync(varEventHeader, pOptions);
                if (varclsMainReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsMainReturn);
                }
                // The three flags are read even when the analysis reported errors; they feed the
                // integration task for every branch below.
                Boolean varDocIsValid = varclsMainReturn.GetObject<Boolean>("DocIsValid");
                Boolean varDocIsApproved = varclsMainReturn.GetObject<Boolean>("DocIsApproved");
                Boolean varDocHasXML = varclsMainReturn.GetObject<Boolean>("DocHasXML");


                // Each branch gets its own status record and, on first load, its own binary file
                // and integration task, in that order.
                foreach (FilialView varFilialItem in varclsFilialList)
                {

                    await funcSaveEvtStatusAsync(varFilialItem, varEventHeader);

                    if (!_Reload)
                    {
                        await funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }

                    //Enqueue the EventTask (Callback) send for integration.
                    if (!_Reload)
                    {//To Callback...
                        clsReturn varclsQueueReturn = await funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved);
                        if (varclsQueueReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsQueueReturn);
                        }
                    }

                    // Only the first branch sets the direction flag and the optional "Object"
                    // value, so the result never holds them twice; the direction is outgoing when
                    // the key contains that branch's CNPJ.
                    if (!varReturnedSaved)
                    {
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

                // The NSU is handed back only after at least one branch was processed.
                if (!varReturnedSaved)
                {
                    return varclsReturnFunc;
                }

                if (!String.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }

            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;

        }

        /// <summary>
        /// Reads the event fields from the resEvento element, finds the branches the event concerns
        /// and registers the referenced document key for them. The event and the branch list are
        /// both added only at the end, so any early return leaves the caller with neither.
        /// </summary>
        private async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                String varTmpValue = String.Empty;
                Event varEventHeader = new Event();
                varEventHeader.Chave = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "chNFe", clsXmlHelper.enReturn.InnerText);

                //Buscando por Tags que podem conter a data e hora em dois formatos.
                String varConvTmp = pOptions.ParDFeSource;
                // The uppercased copy is used only for the SEFAZ comparison; DFeSource keeps the
                // caller's spelling.
                varConvTmp = clsFunction.funcGetValue(varConvTmp, "").ToUpper();
                varEventHeader.DFeSource = pOptions.ParDFeSource;

                varEventHeader.DFeDtLoad = System.DateTime.Now.ToString("yyyy.MM.dd");
                varEventHeader.DFeHrLoad = System.DateTime.Now.ToString("HH:mm:ss");
                // Status date and time are stamped only when the event arrives from the SEFAZ
                // source; other sources leave them unset here.
                if (clsFunction.IsEqual(varConvTmp, "SEFAZ", true))
                {
                    //Hora do Registro do evento na base do SEFAZ (Haverá evento com data e hora BRxx, quando o SEFAZ Registrar)
                    varEventHeader.DFeDtStat = System.DateTime.Now.ToString("yyyy.MM.dd");
                    varEventHeader.DFeHrStat = System.DateTime.Now.ToString("HH:mm:ss");
                }

                varEventHeader.tpEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpEvento", clsXmlHelper.enReturn.InnerText);
                varEventHeader.nSeqEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nSeqEvento", clsXmlHelper.enReturn.InnerText);
                // dhEvento and dhRecbto are each split by the helper into a date field and a time
                // field.
                varTmpValue = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhEvento", clsXmlHelper.enReturn.InnerText);
                varEventHeader.DtEmi = _clsHelper.funcGetData(varTmpValue);
                varEventHeader.HrEmi = _clsHelper.funcGetHora(varTmpValue);
                varEventHeader.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "xEvento", clsXmlHelper.enReturn.InnerText);
                // xJust and xObs are read with an empty parent name instead of resEvento, as is
                // the tpAmb fallback below when resEvento has none.
                varEventHeader.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xJust", clsXmlHelper.enReturn.InnerText);
                varEventHeader.xObs = _clsHelper.Get(pOptions.ParXmlObject, "", "xObs", clsXmlHelper.enReturn.InnerText);
                varTmpValue = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "dhRecbto", clsXmlHelper.enReturn.InnerText);
                varEventHeader.DtAut = _clsHelper.funcGetData(varTmpValue);
                varEventHeader.HrAut = _clsHelper.funcGetHora(varTmpValue);
                varEventHeader.Protc = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "nProt", clsXmlHelper.enReturn.InnerText);
                varEventHeader.cStat = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cStat", clsXmlHelper.enReturn.InnerText);
                varEventHeader.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "xMotivo", clsXmlHelper.enReturn.InnerText);
                varEventHeader.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ", clsXmlHelper.enReturn.InnerText);
                varEventHeader.cOrgao = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "cOrgao", clsXmlHelper.enReturn.InnerText);
                varEventHeader.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "resEvento", "versao");
                varEventHeader.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "tpAmb", clsXmlHelper.enReturn.InnerText);
                if (clsFunction.IsEmpty(varEventHeader.tpAmb))
                {
                    varEventHeader.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb", clsXmlHelper.enReturn.InnerText);
                }

                // The event author is taken from CNPJ, or from CPF when no CNPJ is present.
                String varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CNPJ", clsXmlHelper.enReturn.InnerText);
                if (String.IsNullOrEmpty(varCnpjCpf))
                {
                    varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "resEvento", "CPF", clsXmlHelper.enReturn.InnerText);
                }

                // Candidate identifiers are the branches that already store a document with this
                // key, the emitter identifier taken from the key, and the event author;
                // clsSrvGeral.funcGetFilialListAsync turns them into the registered branch list.
                List<String> varPartIdentList = new List<String>();
                foreach (Document varItem in await funcGetDocListAsync(varEventHeader.Chave))
                {
                    varPartIdentList.Add(varItem.Filial);
                }
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varEventHeader.Chave));
                varPartIdentList.Add(varCnpjCpf);

                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig,
                                                                                             pOptions.ParFilial,
                                                                                             varPartIdentList,
                                                                                             "");
                // No matching branch means no header is returned, which funcSaveXmlObjAsync
                // reports as enWithoutLink.
                if (varclsFilialList == null) return varclsReturnFunc;
                if (varclsFilialList.Count == 0) return varclsReturnFunc;

                // Only for these four event types is the author passed on as the document's taker;
                // for every other type the taker is left unset.
                if (!((varEventHeader.tpEvento.Equals("210210")) ||
                     (varEventHeader.tpEvento.Equals("210200")) ||
                     (varEventHeader.tpEvento.Equals("210240")) ||
                     (varEventHeader.tpEvento.Equals("210220"))))
                {
                    varCnpjCpf = String.Empty;
                }

                // Errors from linking the key are merged but do not stop the event from being
                // returned.
                clsReturn varclsHandleReturn = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varEventHeader.Chave, varCnpjCpf);
                if (varclsHandleReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsHandleReturn.Messages);
                }

                varclsReturnFunc.AddValue(new clsValue("Object", varEventHeader));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// For each branch, asks clsXmlFactory for the handler matching the key and has it save the
        /// key link and the document key, marking the document with HasEvent. Save errors are
        /// collected and the loop goes on.
        /// </summary>
        private async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions,
            List<FilialView> pclsFilialList,
            String pDocKey,
            String pCnpjCpf)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {

                if (pclsFilialList == null) return varclsReturnFunc;
                if (pclsFilialList.Count == 0) return varclsReturnFunc;
                if (String.IsNullOrEmpty(pDocKey)) return varclsReturnFunc;

                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    clsXmlFactory varclsFactory = new clsXmlFactory();
                    intXmlObject varHandler = varclsFactory.funcGetClassByKey(_clsConfig, pDocKey, this._Reload);
                    // A key with no handler ends the whole loop, so any remaining branches are not
                    // processed either.
                    if (varHandler == null) return varclsReturnFunc;

                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.HasEvent = "X";
                    // The taker is set only when funcReadHeaderAsync passed an author, which it
                    // keeps for four event types.
                    if (!clsFunction.IsEmpty(pCnpjCpf))
                    {
                        varDocData.TomaID = pCnpjCpf; 
                    }

                    // Both arguments are the same key here, since varDocData.Chave was just set to
                    // pDocKey.
                    clsReturn varLinkReturn = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);
                    if (varLinkReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varLinkReturn.Messages);
                    }

                    clsDocKeyOption varDocKeyOption = new clsDocKeyOption();
                    varDocKeyOption.ParFilial = varFilialItem;
                    varDocKeyOption.ParRootKey = pDocKey;
                    varDocKeyOption.ParDocData = varDocData;
                    //Se for por arquivo, já vai conter um número por documento.
                    varDocKeyOption.ParNSUGov = pOptions.ParNSUGov;
                    varDocKeyOption.ParChannel = pOptions.ParChannel;
                    varDocKeyOption.ParDFeSource = pOptions.ParDFeSource;
                    varDocKeyOption.ParBatchNum = pOptions.ParBatchNum;
                    // When the factory returns clsXMLNFeKey, this is its funcSaveDocKeyAsync; the
                    // document carries no status code, so that method's header defaults cStat to
                    // 100.
                    clsReturn varSaveReturn = await varHandler.funcSaveDocKeyAsync(varDocKeyOption);
                    if (varSaveReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varSaveReturn.Messages);
                    }

                }
            }
            catch (Exception varErro)
            {
                varclsReturnFunc.AddException(varErro);
            }
            return varclsReturnFunc;
        }

    }
}
