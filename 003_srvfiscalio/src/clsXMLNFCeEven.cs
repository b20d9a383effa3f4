/*
 * Stores an event XML for the companies it concerns. The header reader pulls the event fields out
 * of the XML, saves the issuer and certificate holder as partners, works out which registered
 * filials the event belongs to, and hands the referenced document key to that key's handler, which
 * stores the document marked as having an event. The save method then inserts or replaces the
 * event record, analyses the main document, and for each filial saves status, the raw file and
 * interface tasks. Results travel in clsReturn values under names such as Object, ObjFilialList,
 * ProcType and NSU. The _Reload flag set at construction turns off load stamping, file saving and
 * task creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Keeps its configuration and reload flag in the inherited _clsConfig and _Reload fields,
    /// which both this class's methods and the base helpers read.
    /// </summary>
    public class clsXMLNFCeEven : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Used only to load the configuration when the constructor received null, so the user
        /// e-mail can be read from it.
        /// </summary>
        private clsDataConfig clsDataConfig = new clsDataConfig();

        /// <summary>
        /// A null configuration is accepted here and loaded on the first save. With pReload true,
        /// the save does not stamp source and load time and skips the raw file copy and task
        /// creation.
        /// </summary>
        public clsXMLNFCeEven(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Never throws: every exception becomes an error entry in the returned clsReturn. ProcType
        /// tells the caller which early exit was taken (invalid file, no company, invalid XML, out
        /// of scope, already loaded). A completed save instead sets one NFCeEventOut or
        /// NFCeEventInb counter, the optional Object and the NSU.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // varNewRecord chooses insert or update. varReturnedSaved makes the counters and
            // Object be added only once, even when several filials share the event.
            bool varNewRecord = false;
            bool varReturnedSaved = false;
            data.fiscal.io.clsDataEvent varclsDataEvent = new data.fiscal.io.clsDataEvent();

            try
            {
                clsReturn varclsReturnHeader = await funcReadHeaderAsync(pOptions);
                // An error with no event object means the read failed outright, for example
                // through an exception, so the header result is returned as is. If an object came
                // back, the errors are kept as messages and processing goes on.
                if ((varclsReturnHeader.HasError) && varclsReturnHeader.GetObject("Object") == null)
                {
                    return varclsReturnHeader;
                }
                if (varclsReturnHeader.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnHeader.Messages);
                }

                // A null from either lookup is handled by the checks below.
                Event varEventHeader = (Event)varclsReturnHeader.GetObject("Object");
                List<FilialView> varclsFilialList = (List<FilialView>)varclsReturnHeader.GetObject("ObjFilialList");


                // Checked before the header object because funcReadHeaderAsync returns without
                // "ObjFilialList" both when no company matches and when the event has no protocol;
                // the latter keeps the header's invalid-file result.
                if (varclsFilialList == null)
                {
                    if (varclsReturnHeader.GetObject("ProcType") != null)
                    {
                        return varclsReturnHeader;
                    }

                    // An unmatched event is reported as a warning with ProcType enWithoutLink, not
                    // as an error.
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varMessage;
                    varMessage = new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");

                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }


                // Rejects the XML with enXmlNotValid when a filial list came back but no event
                // object did.
                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varMessage;
                    varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");

                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                if (_clsConfig == null)
                {
                    // This lazy load is needed because the next lines read UserEmail from this
                    // configuration.
                    _clsConfig = await clsDataConfig.funcGetItemByKeyAsync("");
                }

                varEventHeader.Email = util.fiscal.io.clsFunction.funcGetValue(_clsConfig.UserEmail);
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;


                // Events outside scope for these filials are not stored. The result still carries
                // ProcType enOutOfEscope and the NSU from the options, when one was given.
                if (await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader) == false)
                {
                    if (string.IsNullOrEmpty(pOptions.ParNSUGov) == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // The existing event is looked up using the header itself, so the key fields read
                // from the XML must already be set.
                Event varEvtData = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);

                if (varEvtData == null)
                {
                    varNewRecord = true;
                }
                else
                {
                    // When a record exists, funcIsEvtToReplace decides, taking the reload flag
                    // into account, whether to overwrite it. If not, nothing is written and
                    // ProcType enXmlLoaded is returned. Otherwise funcSetEvtData combines the
                    // stored and new data into the record that gets updated.
                    bool varEvtReplaceIt = funcIsEvtToReplace(varEvtData, varEventHeader, _Reload);
                    if (varEvtReplaceIt == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }
                    varEventHeader = funcSetEvtData(varEvtData, varEventHeader, varEvtReplaceIt);
                }

                // Source and load time are stamped only on a normal load. The date is year, month
                // and day separated by dots, and the time is 24-hour HH:mm:ss. On a reload these
                // fields are left as they are on the record being written.
                if (_Reload == false)
                {
                    varEventHeader.XmlSource = pOptions.ParDFeSource;
                    varEventHeader.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                    varEventHeader.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                }

                // The insert or update follows from the lookup above, and either one runs before
                // any per-filial work.
                if (varNewRecord)
                {
                    await varclsDataEvent.funcInsertAsync(varEventHeader);
                }
                else
                {
                    await varclsDataEvent.funcUpdateAsync(varEventHeader);
                }

                // Analysis errors are collected but do not stop the save. Its three flags are read
                // once and passed unchanged to the task interface of every filial.
                clsReturn varclsReturn = await funcAnalizeMainDocumentAsync(varEventHeader, pOptions);
                if (varclsReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn);
                }

                bool varDocIsValid = varclsReturn.GetObject<bool>("DocIsValid");
                bool varDocIsApproved = varclsReturn.GetObject<bool>("DocIsApproved");
                bool varDocHasXML = varclsReturn.GetObject<bool>("DocHasXML");

                // Each filial gets its own status row. The raw XML copy and interface task run
                // only outside reload, and task errors are gathered while the loop keeps going.
                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    await funcSaveEvtStatusAsync(varFilialItem, varEventHeader);

                    if (_Reload == false)
                    {
                        await funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }

                    if (_Reload == false)
                    {
                        clsReturn varclsReturnTaskHandler = await funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved, null);

                        if (varclsReturnTaskHandler.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnTaskHandler);
                        }
                    }

                    // Runs for the first filial only, so the direction counter and optional Object
                    // appear once however many filials the event belongs to.
                    if (varReturnedSaved == false)
                    {
                        // If the event's access key contains this filial's CNPJ, the event counts
                        // as outgoing (NFCeEventOut); otherwise it counts as incoming
                        // (NFCeEventInb). A FilialView that is not a Filial would make this cast
                        // throw InvalidCastException, which the catch records.
                        if ((varEventHeader.Chave.Contains(((Filial)varFilialItem).CNPJ)))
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

                // This is reached only when the filial loop did not run, and in that case no NSU
                // is added.
                if (varReturnedSaved == false)
                {
                    return varclsReturnFunc;
                }

                if (string.IsNullOrEmpty(pOptions.ParNSUGov) == false)
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (System.Exception e)
            {
                // Values added before the exception stay in the result next to the error entry.
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the Event from the XML and finds the filials it belongs to. Object and
        /// ObjFilialList are added together at the very end, so a result has both or neither.
        /// ProcType enInvalidFile is set only when the protocol number is missing. Before the
        /// filial lookup, partners are saved and filials may be created from them; after it, the
        /// referenced document key is stored for each matched filial.
        /// </summary>
        private async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            Event varDocument;

            try
            {
                string varDocDt;

                varDocument = new Event();

                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "chNFe", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);

                // The source is upper-cased only for the SEFAZ comparison, while the text as given
                // is what gets stored. The status date and time are stamped only when that
                // comparison matches.
                string varXmlSource = util.fiscal.io.clsFunction.funcGetValue(pOptions.ParDFeSource).ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;

                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                if (util.fiscal.io.clsFunction.IsEqual(varXmlSource, "SEFAZ", true))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }

                varDocument.tpEvento = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpEvento", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocument.nSeqEvento = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nSeqEvento", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                // dhEvento holds date and time together, and funcGetData and funcGetHora split it
                // into DtEmi and HrEmi. dhRegEvento is split the same way into DtAut and HrAut
                // further down.
                varDocDt = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhEvento", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocument.DtEmi = _clsHelper.funcGetData(varDocDt);
                varDocument.HrEmi = _clsHelper.funcGetHora(varDocDt);
                varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xEvento", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                // Fallbacks when the infEvento lookup is empty: descEvento for the description,
                // xCorrecao for the justification, the versao attribute of detEvento and then of
                // evento for the version, and tpAmb searched with an empty parent name.
                if (string.IsNullOrEmpty(varDocument.xEvento))
                {
                    varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "", "descEvento", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                }
                varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xJust", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                if (string.IsNullOrEmpty(varDocument.xJust))
                {
                    varDocument.xJust = _clsHelper.Get(pOptions.ParXmlObject, "", "xCorrecao", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                }
                varDocument.xObs = _clsHelper.Get(pOptions.ParXmlObject, "", "xObs", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocDt = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhRegEvento", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocument.DtAut = _clsHelper.funcGetData(varDocDt);
                varDocument.HrAut = _clsHelper.funcGetHora(varDocDt);
                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nProt", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocument.cStat = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cStat", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocument.xMotivo = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xMotivo", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocument.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);

                varDocument.cOrgao = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cOrgao", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                varDocument.Version = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "verEvento", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varDocument.Version))
                {
                    varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "detEvento", "versao");
                }
                if (util.fiscal.io.clsFunction.IsEmpty(varDocument.Version))
                {
                    varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "evento", "versao");
                }
                varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpAmb", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                if (util.fiscal.io.clsFunction.IsEmpty(varDocument.tpAmb))
                {
                    varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                }

                //Verificação da Chave + Protocolo
                if (string.IsNullOrEmpty(varDocument.Protc))
                {
                    // This returns before any partner, filial or document is touched, so an event
                    // without a protocol leaves nothing stored.
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                    clsMessage varMessage;
                    varMessage = new clsMessage("W", "888", "Evento sem Protocolo de autorização.", null, "");

                    varclsReturnFunc.AddMessage(varMessage);
                    return varclsReturnFunc;
                }

                // The issuer and the certificate holder are saved as partners, and either call may
                // return null.
                Partner varPartnerEmite = await funcSavePartnerAsync(pOptions.ParXmlObject, "emit");
                Partner varPartnerCertf = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data");

                // The event author's identifier is tried as CNPJ first, then CPF, then the
                // certificate holder's ID.
                string varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                if (string.IsNullOrEmpty(varCnpjCpf))
                {
                    varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CPF", util.fiscal.io.clsXmlHelper.enReturn.AttributeValue);
                }
                if ((string.IsNullOrEmpty(varCnpjCpf) && (varPartnerCertf != null)))
                {
                    varCnpjCpf = varPartnerCertf.ID;
                }

                // Identifiers used to look up filials: the filial of every stored document with
                // this key, the issuer identifier taken from the key, the author found above, and
                // both partner IDs. Entries can repeat or be empty, and the list is passed on as
                // is.
                System.Collections.Generic.List<string> varPartIdentList = new System.Collections.Generic.List<string>();
                System.Collections.Generic.List<Partner> varPartObjctList = new System.Collections.Generic.List<Partner>();
                foreach (Document varDocItem in await funcGetDocListAsync(varDocument.Chave))
                {
                    varPartIdentList.Add(varDocItem.Filial);
                }
                varPartIdentList.Add(util.fiscal.io.clsFunction.funcGetDFeIdent(varDocument.Chave));
                varPartIdentList.Add(varCnpjCpf);
                if ((varPartnerEmite != null))
                {
                    varPartIdentList.Add(varPartnerEmite.ID);
                    varPartObjctList.Add(varPartnerEmite);
                }
                if ((varPartnerCertf != null))
                {
                    varPartIdentList.Add(varPartnerCertf.ID);
                    varPartObjctList.Add(varPartnerCertf);
                }

                // Runs before the filial lookup, so any filial it creates can be found by it. Its
                // errors are kept as messages and do not stop the read.
                clsReturn varclsReturnFilial = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);

                if (varclsReturnFilial.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnFilial.Messages);
                }

                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList);

                // With no matching filial, the method returns without Object or ObjFilialList, and
                // the caller reports the event as belonging to no registered company.
                if ((varclsFilialList == null))
                {
                    return varclsReturnFunc;
                }
                if ((varclsFilialList.Count == 0))
                {
                    return varclsReturnFunc;
                }

                // Links the partners to the matched filials. For tpEvento values other than the
                // four listed, the author identifier is cleared, so it is not passed on as the
                // document's TomaID.
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);
                if (varDocument.tpEvento.Equals("210210") == false &&
                    varDocument.tpEvento.Equals("210200") == false &&
                    varDocument.tpEvento.Equals("210240") == false &&
                    varDocument.tpEvento.Equals("210220") == false)
                {
                    varCnpjCpf = string.Empty;
                }

                //Verificação de Eventos - Carga de Documento X Evento
                clsReturn varclsReturnEvt = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument.Chave, varCnpjCpf);
                if (varclsReturnEvt.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnEvt.Messages);
                }

                // Because these are added last, an exception anywhere above leaves the result with
                // neither value.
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
        /// For each filial, asks the factory for the handler matching the referenced document key.
        /// That handler stores the document with HasEvent set to X and, when an author was given,
        /// that author as TomaID. Returns without doing anything for a null or empty filial list or
        /// an empty key. A null handler ends the whole loop, not just the current filial, and
        /// handler errors are copied over as messages only.
        /// </summary>
        private async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, string pDocKey, string pCnpjCpf)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

            try
            {
                if ((pclsFilialList == null))
                {
                    return varclsReturnFunc;
                }
                if ((pclsFilialList.Count == 0))
                {
                    return varclsReturnFunc;
                }
                if (string.IsNullOrEmpty(pDocKey))
                {
                    return varclsReturnFunc;
                }

                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    // A fresh handler is created on every pass, chosen from the key, the
                    // configuration and the reload flag.
                    intXmlObject varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);
                    if (varHandler == null)
                    {
                        return varclsReturnFunc;
                    }

                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.HasEvent = "X";
                    if (util.fiscal.io.clsFunction.IsEmpty(pCnpjCpf) == false)
                    {
                        varDocData.TomaID = pCnpjCpf;
                    }

                    // The document link is saved before the document itself, with the same key
                    // passed for both arguments.
                    clsReturn varReturnLink = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);
                    if (varReturnLink.HasError)
                    {
                        varclsReturnFunc.AddRange(varReturnLink.Messages);
                    }

                    // The options carry this filial, the key as root and the Document built above,
                    // plus the NSU, channel, source and batch number copied from the event's own
                    // options.
                    clsDocKeyOption varOptions = new clsDocKeyOption();
                    varOptions.ParFilial = varFilialItem;
                    varOptions.ParRootKey = pDocKey;
                    varOptions.ParDocData = varDocData;
                    varOptions.ParNSUGov = pOptions.ParNSUGov;
                    varOptions.ParChannel = pOptions.ParChannel;
                    varOptions.ParDFeSource = pOptions.ParDFeSource;
                    varOptions.ParBatchNum = pOptions.ParBatchNum;

                    clsReturn varclsReturnTaskHandler = await varHandler.funcSaveDocKeyAsync(varOptions);
                    if (varclsReturnTaskHandler.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTaskHandler.Messages);
                    }
                }
            }
            catch (System.Exception e)
            {
                varclsReturnFunc.AddException(e);
            }

            return varclsReturnFunc;
        }
    }
}
