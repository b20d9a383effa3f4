/*
 * Reads an NFSe event XML, works out which registered branches (filiais) it belongs to, and
 * inserts or updates the event row. It then records per-branch status, stored file and interface
 * data. funcSaveXmlObjAsync drives the flow. It first calls funcReadHeaderAsync, which extracts
 * the header fields, saves the certificate partner, resolves the branch list and passes the linked
 * document key to funcHandleDocKeyAsync. Results travel between methods as named values in
 * clsReturn ("Object", "ObjFilialList", "ProcType"). The constructor's reload flag decides whether
 * load stamps, stored files and interface events are written.
 */
using System;
using System.Collections.Generic;
using util.fiscal.io;
using data.fiscal.io;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe responsavel por validar e gravar o xml do evento NFSe no banco de dados.
    ///<para>Finalidade     : Validar e gravar o xml do evento na base</para>
    ///</summary>
    public class clsXMLNFSeEven : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Used only when the configuration passed to the constructor is null; the save path then
        /// loads it with an empty key on first use.
        /// </summary>
        private clsDataConfig clsDataConfig = new clsDataConfig();

        #region Methods

        /// <summary>
        /// The configuration may be null here; funcSaveXmlObjAsync loads it before it reads the
        /// user e-mail. The reload flag is kept for every later step and is also handed to the
        /// handlers the factory creates.
        /// </summary>
        public clsXMLNFSeEven(Configuration pclsConfig, bool pReload)
        {
            _clsConfig = pclsConfig;
            _Reload = pReload;
        }

        /// <summary>
        /// Returns a clsReturn whose "ProcType" value tells the caller how the file ended up:
        /// without link, not valid, out of scope or already loaded. When no such value is set, the
        /// event was saved, and the return carries an inbound or outbound counter and optionally
        /// the event object and government NSU.
        /// </summary>
        public async Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            Boolean varNewRecord = false;
            Boolean varReturnedSaved = false;
            clsDataEvent varclsDataEvent = new clsDataEvent();

            try
            {
                // Le as tags principais da NFSe                
                clsReturn varclsReturnFuncTemp = await funcReadHeaderAsync(pOptions);

                // Header reading stores "ObjFilialList" only as its last step, so an error with no
                // list means it stopped early; its result goes back unchanged.
                if (varclsReturnFuncTemp.HasError && varclsReturnFuncTemp.GetObject("ObjFilialList") == null)
                {
                    return varclsReturnFuncTemp;
                }
                // Errors that came with a usable branch list are kept, but processing goes on;
                // they later stop the flow right after the event row is saved.
                if (varclsReturnFuncTemp.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnFuncTemp.Messages);
                }

                Event varEventHeader = (Event)varclsReturnFuncTemp.GetObject("Object");
                List<FilialView> varclsFilialList = (List<FilialView>)(varclsReturnFuncTemp.GetObject("ObjFilialList"));

                if (varclsFilialList == null)
                {
                    // A "ProcType" already set by the header reader (for example enInvalidFile
                    // when the protocol is missing) takes precedence over the generic "no company"
                    // warning.
                    if (varclsReturnFuncTemp.GetObject("ProcType") != null)
                    {
                        return varclsReturnFuncTemp;
                    }

                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                if (varEventHeader == null)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));
                    clsMessage varclsMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // The configuration is loaded lazily so that UserEmail is available for the event
                // row.
                if (_clsConfig == null)
                {
                    _clsConfig = await clsDataConfig.funcGetItemByKeyAsync("", true);
                }

                varEventHeader.Email = clsFunction.funcGetValue(_clsConfig.UserEmail, "");
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;

                // If the event is outside the branches' scope, nothing is written; the NSU is
                // still returned so the caller can track the document it came from.
                Boolean varEventIsAllowedToSave = await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader);

                if (varEventIsAllowedToSave == false)
                {
                    if (clsFunction.IsEmpty(pOptions.ParNSUGov) == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }

                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                // The lookup uses the freshly read header as the key. A missing row means insert;
                // an existing row is either left alone (enXmlLoaded) or merged with the new data
                // before update.
                Event varEventHeaderDB = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);

                if (varEventHeaderDB == null)
                {
                    varNewRecord = true;
                }
                else
                {
                    Boolean varReplacingEvt = funcIsEvtToReplace(varEventHeaderDB, varEventHeader, _Reload);

                    if (varReplacingEvt == false)
                    {
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }

                    varEventHeader = funcSetEvtData(varEventHeaderDB, varEventHeader, varReplacingEvt);
                }

                // Source and load date/time are stamped only on a first load; a reload leaves
                // whatever the merge with the stored row produced.
                if (_Reload == false)
                {
                    varEventHeader.XmlSource = pOptions.ParDFeSource;
                    varEventHeader.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                    varEventHeader.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                }

                if (varNewRecord == true)
                {
                    await varclsDataEvent.funcInsertAsync(varEventHeader);
                }
                else
                {
                    await varclsDataEvent.funcUpdateAsync(varEventHeader);
                }

                // At this point the event row is already written; errors carried over from header
                // reading stop the per-branch status, file and interface steps.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Analiza se documento é rejeitado, cancelado ou nenhum dos dois
                varclsReturnFuncTemp = await funcAnalizeMainDocumentAsync(varEventHeader, pOptions);

                if (varclsReturnFuncTemp.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnFuncTemp);
                }

                // These flags come from the main-document analysis and feed only the interface
                // task below; a missing value reads as the Boolean default.
                Boolean varDocIsValid = varclsReturnFuncTemp.GetObject<Boolean>("DocIsValid");
                Boolean varDocIsApproved = varclsReturnFuncTemp.GetObject<Boolean>("DocIsApproved");
                Boolean varDocHasXML = varclsReturnFuncTemp.GetObject<Boolean>("DocHasXML"); //Indica se emite xml final para a quele evento
                
                // Each branch gets its own status record. The stored file and interface event are
                // skipped on reload, so reprocessing does not duplicate them.
                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    await funcSaveEvtStatusAsync(varFilialItem, varEventHeader);

                    if (_Reload == false)
                    {
                        await funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }

                    if (_Reload == false)
                    {
                        clsReturn varclsReturnEvent = await funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved, null);

                        if (varclsReturnEvent.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnEvent);
                        }
                    }

                    // Counters and the returned object are added once, for the first branch only.
                    // The event counts as outbound ("NFSeEventOut") when the event key contains
                    // that branch's CNPJ, and as inbound otherwise.
                    if (varReturnedSaved == false)
                    {
                        if (clsFunction.Contains(varEventHeader.Chave, varFilialItem.CNPJ) == true)
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFSeEventOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("NFSeEventInb", "1"));
                        }

                        if (pOptions.ParRetObject)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varEventHeader));
                        }

                        varReturnedSaved = true;
                    }
                }

                // The flag is still false only if the branch list had no items; in that case the
                // NSU is not added.
                if (varReturnedSaved == false)
                {
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(pOptions.ParNSUGov) == false)
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }
            }
            catch (Exception errException)
            {
                varclsReturnFunc.AddException(errException);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the Event from the XML and resolves the branch list. It stores "Object" and
        /// "ObjFilialList" only when at least one branch is found, so the caller can tell a missing
        /// link from a parse problem.
        /// </summary>
        private async Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                String varData = String.Empty;
                Event varDocument = new Event();
                
                varDocument.Chave = _clsHelper.Get(pOptions.ParXmlObject, "", "chNFSe", clsXmlHelper.enReturn.enString);
                // The document key is chNFSe with the "NFS" prefix removed; the same trimmed key
                // later removes the key part from the event Id.
                varDocument.Chave = clsFunction.funcGetValue(varDocument.Chave, "").Replace("NFS", "");

                // The Id is read from infEvento first and from infPedReg (the request form) when
                // absent.
                String varIdent = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infEvento", "Id");
                if (clsFunction.IsEmpty(varIdent))
                {
                    varIdent = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infPedReg", "Id");
                }
                varIdent = clsFunction.funcGetValue(varIdent, "").Replace("EVT", "").Replace("PRE", "");
                // After the "EVT"/"PRE" prefixes and the key are stripped, the first six
                // characters are the event type; for example "PRE" + key + "123456001" gives
                // "123456". An Id with fewer than six characters left throws, and the catch below
                // turns that into an error result.
                varIdent = varIdent.Replace(varDocument.Chave, "").Substring(0, 6);

                // Le tags principais
                String varXmlSource = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                // Status date and time are set at load time only for SEFAZ-sourced files; other
                // sources leave them empty.
                if (clsFunction.IsEqual(varXmlSource, "SEFAZ", true))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }
                varDocument.tpEvento = varIdent;
                varDocument.nSeqEvento = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nSeqEvento", clsXmlHelper.enReturn.enString);
                varData = _clsHelper.Get(pOptions.ParXmlObject, "infPedReg", "dhEvento", clsXmlHelper.enReturn.enString);
                varDocument.DtEmi = _clsHelper.funcGetData(varData);
                varDocument.HrEmi = _clsHelper.funcGetHora(varData);
                varDocument.xEvento = _clsHelper.Get(pOptions.ParXmlObject, "", "xDesc", clsXmlHelper.enReturn.enString);
                // Rejection data from infRej wins over infEvento. The justification is written
                // only when a reason code exists, formatted as "code : text".
                String varCodeMotv = _clsHelper.Get(pOptions.ParXmlObject, "infRej", "cMotivo", clsXmlHelper.enReturn.enString);
                
                if (clsFunction.IsEmpty(varCodeMotv))
                {
                    varCodeMotv = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cMotivo", clsXmlHelper.enReturn.enString);
                }
                String varMotive = _clsHelper.Get(pOptions.ParXmlObject, "infRej", "xMotivo", clsXmlHelper.enReturn.enString);
                if (clsFunction.IsEmpty(varMotive))
                {
                    varMotive = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xMotivo", clsXmlHelper.enReturn.enString);
                }

                if (!clsFunction.IsEmpty(varCodeMotv))
                {
                    varDocument.xJust = varCodeMotv + " : " + varMotive;
                }

                varData = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhProc", clsXmlHelper.enReturn.enString);
                varDocument.DtAut = _clsHelper.funcGetData(varData);
                varDocument.HrAut = _clsHelper.funcGetHora(varData);
                // Status and message are fixed values; the protocol field holds the dhProc
                // processing timestamp, so a file without dhProc fails the check below.
                varDocument.cStat = "100";
                varDocument.xMotivo = "Evento registrado e vinculado a NFSe";
                varDocument.Protc = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhProc", clsXmlHelper.enReturn.enString);

                // The author document is CNPJ when present, otherwise CPF.
                varDocument.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "infPedReg", "CNPJAutor", clsXmlHelper.enReturn.enString);
                if (clsFunction.IsEmpty(varDocument.Cnpj))
                {
                    varDocument.Cnpj = _clsHelper.Get(pOptions.ParXmlObject, "infPedReg", "CPFAutor", clsXmlHelper.enReturn.enString);
                }

                // Version comes from the evento element, falling back to infPedReg. Environment is
                // read from infPedReg, falling back to the first tpAmb found anywhere.
                varDocument.cOrgao = _clsHelper.Get(pOptions.ParXmlObject, "infEvento", "ambGer", clsXmlHelper.enReturn.enString);
                varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "evento", "versao");
                if (clsFunction.IsEmpty(varDocument.Version))
                {
                    varDocument.Version = _clsHelper.GetAtribute(pOptions.ParXmlObject, "infPedReg", "versao");
                }
                varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "infPedReg", "tpAmb", clsXmlHelper.enReturn.enString);
                if (clsFunction.IsEmpty(varDocument.tpAmb))
                {
                    varDocument.tpAmb = _clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb", clsXmlHelper.enReturn.enString);
                }

                if (clsFunction.IsEmpty(varDocument.Protc) == true)
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));
                    clsMessage varclsMessage = new clsMessage("W", "888", "Evento sem Protocolo de autorização.", null, "");
                    varclsReturnFunc.AddMessage(varclsMessage);
                    return varclsReturnFunc;
                }

                // Grava emitente e destinatario
                Partner varPartnerCertf = await funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data", "");

                String varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "infPedReg", "CNPJAutor", clsXmlHelper.enReturn.enString);
                if (clsFunction.IsEmpty(varCnpjCpf))
                {
                    varCnpjCpf = _clsHelper.Get(pOptions.ParXmlObject, "infPedReg", "CPFAutor", clsXmlHelper.enReturn.enString);
                }
                // When the XML names no author, the certificate partner's ID becomes the author
                // identifier, which is also used as TomaID on the linked document.
                if (clsFunction.IsEmpty(varCnpjCpf) && varPartnerCertf != null)
                {
                    varCnpjCpf = varPartnerCertf.ID;
                }

                // Candidate identifiers used to match branches: branches of documents already
                // stored under this key, the identifier derived from the key, the author, and the
                // certificate partner.
                List<String> varPartIdentList = new List<String>();
                List<Partner> varPartObjctList = new List<Partner>();
                List<Document> varDocumentList = await funcGetDocListAsync(varDocument.Chave);

                foreach (Document varDocItem in varDocumentList)
                {
                    varPartIdentList.Add(varDocItem.Filial);
                }

                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));
                varPartIdentList.Add(varCnpjCpf);

                if (varPartnerCertf != null)
                {
                    varPartIdentList.Add(varPartnerCertf.ID);
                    varPartObjctList.Add(varPartnerCertf);
                }

                // Cria a empresa destinantario caso a mesma esteja sendo utilizada como formato de escopo
                clsReturn varclsReturnDestin = await clsSrvGeral.funcCreateFilialBasedOnPartner(_clsConfig, varPartObjctList);

                if (varclsReturnDestin.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnDestin.Messages);
                }

                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(_clsConfig, pOptions.ParFilial, varPartIdentList, "");

                // Null or empty both return without "ObjFilialList". The caller then reports
                // enWithoutLink, or the ProcType if one was set.
                if (varclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                else if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                // The certificate partner is linked to every matched branch before the document
                // key is handled.
                await funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                // Errors from handling the linked document are collected but do not prevent the
                // event from being returned and saved.
                clsReturn varclsReturnDocKey = await funcHandleDocKeyAsync(pOptions, varclsFilialList, varDocument.Chave, varCnpjCpf);

                if (varclsReturnDocKey.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnDocKey.Messages);
                }

                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception errException)
            {
                varclsReturnFunc.AddException(errException);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// For each branch, asks the factory for the handler that matches the linked document key.
        /// It marks that document as having an event (HasEvent "X"), saves the link, and saves the
        /// document key under that branch with the caller's NSU, channel, source and batch. Errors
        /// are collected per branch; the loop continues.
        /// </summary>
        private async Task<clsReturn> funcHandleDocKeyAsync(clsXmlObjOption pOptions, List<FilialView> pclsFilialList, String pDocKey, String pCnpjCpf)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // A null or empty branch list, or an empty key, leaves nothing to link and returns
                // an empty, error-free result.
                if (pclsFilialList == null)
                {
                    return varclsReturnFunc;
                }
                else if (pclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }
                else if (clsFunction.IsEmpty(pDocKey) == true)
                {
                    return varclsReturnFunc;
                }

                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    // Identifica o tipo de arquivo XML para direcionar a classe de tratamento
                    intXmlObject varHandler = new clsXmlFactory().funcGetClassByKey(_clsConfig, pDocKey, _Reload);

                    // A key the factory does not recognise stops the method for all remaining
                    // branches without adding an error.
                    if (varHandler == null)
                        return varclsReturnFunc;

                    Document varDocData = new Document();

                    varDocData.Chave = pDocKey;
                    varDocData.HasEvent = "X";
                    // TomaID is set only when an author or certificate identifier was found;
                    // otherwise the handler gets it unset.
                    if (!clsFunction.IsEmpty(pCnpjCpf))
                    {
                        varDocData.TomaID = pCnpjCpf;
                    }

                    // Salva Link
                    clsReturn varclsReturnDoc = await varHandler.funcSaveDocLinkAsync(pDocKey, varDocData.Chave);

                    if (varclsReturnDoc.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnDoc.Messages);
                    }

                    clsDocKeyOption varOptions = new clsDocKeyOption
                    {
                        ParFilial = varFilialItem, 
                        ParRootKey = pDocKey, 
                        ParDocData = varDocData, 
                        ParNSUGov = pOptions.ParNSUGov, 
                        ParChannel = pOptions.ParChannel, 
                        ParDFeSource = pOptions.ParDFeSource,
                        ParBatchNum = pOptions.ParBatchNum
                    };

                    clsReturn varclsReturnTemp = await varHandler.funcSaveDocKeyAsync(varOptions);
                    if(varclsReturnTemp.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnTemp.Messages);
                    }
                }
            }
            catch (Exception errException)
            {
                varclsReturnFunc.AddException(errException);
            }

            return varclsReturnFunc;
        }

        #endregion
    }
}
