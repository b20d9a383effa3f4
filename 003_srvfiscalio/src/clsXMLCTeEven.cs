/*
 * Turns a CT-e event XML into a stored event record and links it to every registered filial that
 * takes part in it. funcSaveXmlObjAsync drives the flow: funcReadHeaderAsync parses the event
 * fields, resolves the participating filiais and registers the referenced document keys through
 * funcHandleDFeKeyAsync. The event is then inserted or updated, the main CT-e is analysed, and
 * per-filial status, file and integration work follows. All steps report through clsReturn objects
 * whose messages are merged upward rather than thrown. The inherited _clsConfig and _Reload fields
 * are shared state read by every method; _Reload suppresses file storage, task creation and load
 * stamping.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public partial class clsXMLCTeEven : clsAbsXmlObject, intXmlObject
    {
        /// <summary>
        /// Data-access object used by funcSaveXmlObjAsync to load a configuration when none was
        /// supplied to the constructor.
        /// </summary>
        private clsDataConfig clsDataConfig = new clsDataConfig();
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pclsConfig">Configuration object (loaded from database)</param>
        /// <param name="pReload">Reload the xml object</param>
        public clsXMLCTeEven(Configuration pclsConfig, Boolean pReload)
        {
            // A null configuration is accepted here; funcSaveXmlObjAsync fetches one through
            // clsDataConfig when _clsConfig is still null at that point.
            this._clsConfig = pclsConfig;
            // When true, the object re-processes an already loaded event: existing load source and
            // timestamps are kept, and no binary file or integration task is created.
            this._Reload = pReload;
        }

        /// <summary>
        /// Save Object.
        /// </summary>
        /// <param name="pOptions">Save options</param>
        /// <returns></returns>
        async public Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pOptions)
        {
            // Accumulates values (ProcType, NSU, CTeEventOut/CTeEventInb, Object) and messages for
            // the caller; every exit path returns this object or the reader's result.
            clsReturn varclsReturnFunc = new clsReturn();
            Boolean varNewRecord = false;
            // Set once the first filial has produced the direction flag and optional Object, so
            // those values are added only once even when several filiais share the event.
            Boolean varReturnedSaved = false;

            clsDataEvent varclsDataEvent = new clsDataEvent();

            try
            {
                // Reads the event fields, resolves filiais and registers referenced keys before
                // anything about the event itself is persisted.
                clsReturn varclsReturn = await this.funcReadHeaderAsync(pOptions);
                // Reader errors are returned unchanged, so the caller sees the reader's own
                // messages and values.
                if (varclsReturn.HasError)
                {
                    return varclsReturn;
                }

                Event varEventHeader = (Event)varclsReturn.GetObject("Object");
                // When the reader stopped early (no protocol, or no matching filial), this list
                // never came back.
                List<FilialView> varclsFilialList = (List<FilialView>)varclsReturn.GetObject("ObjFilialList");

                if (varclsFilialList == null)
                {
                    // A ProcType already set by the reader, such as enInvalidFile for a missing
                    // protocol, is passed back as is instead of being reported as an unlinked
                    // event.
                    if (varclsReturn.GetObject("ProcType") != null)
                    {
                        return varclsReturn;
                    }

                    // No filial matched any of the event's identifiers, so the event is reported
                    // as not linked to a registered company, with a warning rather than an error.
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));

                    clsMessage varMessage = new clsMessage("W", "888", "Evento não pertence a nenhuma empresa cadastrada no Monitor.");
                    varclsReturnFunc.AddMessage(varMessage);

                    return varclsReturnFunc;
                }

                // Guards against a reader result that has a filial list but no parsed event
                // object.
                if (ReferenceEquals(varEventHeader, null))
                {
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlNotValid));

                    clsMessage varMessage = new clsMessage("E", "888", "Não foi possível ler uma ou mais tags do arquivo XML.");
                    varclsReturnFunc.AddMessage(varMessage);

                    return varclsReturnFunc;
                }

                if (ReferenceEquals(this._clsConfig, null))
                {
                    // Lazy configuration load; the user e-mail read just below depends on it.
                    this._clsConfig = await this.clsDataConfig.funcGetItemByKeyAsync("", true);
                }

                // Stamps who processed the event: the configured user e-mail (funcGetValue
                // substitutes an empty string for a missing value), this machine's name and the
                // agent passed in the options.
                varEventHeader.Email = clsFunction.funcGetValue(this._clsConfig.UserEmail, "");
                varEventHeader.Machine = Environment.MachineName;
                varEventHeader.Agent = pOptions.ParEvtAgent;

                // Scope check against the resolved filiais; an out-of-scope event is not
                // persisted, but the NSU is still returned so the caller can advance its sequence.
                Boolean varMustBeSaved = await funcCheckIfEventMustBeSavedAsync(pOptions, varclsFilialList, varEventHeader);
                if (!varMustBeSaved)
                {
                    if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                    {
                        varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                    }

                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                    return varclsReturnFunc;
                }

                //Verifica se já existe o evento na base de dados
                Event varDocumentDB = await varclsDataEvent.funcGetItemByKeyAsync(varEventHeader);
                // No stored record for this key means an insert later; otherwise
                // funcIsEvtToReplace decides whether the incoming event supersedes the stored one.
                if (ReferenceEquals(varDocumentDB, null))
                {
                    varNewRecord = true;
                }
                else
                {
                    Boolean varReplceXml = this.funcIsEvtToReplace(varDocumentDB, varEventHeader, this._Reload);
                    if (!varReplceXml)
                    {
                        // The stored event is kept; enXmlLoaded tells the caller nothing was
                        // written.
                        varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enXmlLoaded));
                        return varclsReturnFunc;
                    }
                    // Merges the stored record with the new header; the third argument is always
                    // true at this point because the false case returned above.
                    varEventHeader = funcSetEvtData(varDocumentDB, varEventHeader, varReplceXml);
                }

                // On a normal load the source and load date/time (formats yyyy.MM.dd and HH:mm:ss)
                // are overwritten; on reload the values from the merged record stay.
                if (!this._Reload)
                {
                    varEventHeader.XmlSource = pOptions.ParDFeSource;
                    varEventHeader.XmlDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                    varEventHeader.XmlHrLoad = DateTime.Now.ToString("HH:mm:ss");
                }

                // Insert versus update follows the lookup above; the event row is written before
                // the main document analysis and the per-filial steps run.
                if (varNewRecord)
                {
                    await varclsDataEvent.funcInsertAsync(varEventHeader);
                }
                else
                {
                    await varclsDataEvent.funcUpdateAsync(varEventHeader);
                }

                //Atualiza as informações do CT-e
                clsReturn varMainDocReturn = await this.funcAnalizeMainDocumentAsync(varEventHeader, pOptions);
                // Analysis errors are collected but do not stop processing; the three flags read
                // below feed the integration task of each filial.
                if (varMainDocReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varMainDocReturn);
                }
                Boolean varDocIsValid = varMainDocReturn.GetObject<Boolean>("DocIsValid");
                Boolean varDocIsApproved = varMainDocReturn.GetObject<Boolean>("DocIsApproved");
                Boolean varDocHasXML = varMainDocReturn.GetObject<Boolean>("DocHasXML");

                // Each resolved filial gets its own status row, and on a normal load its own
                // stored copy of the XML and its own integration task.
                foreach (FilialView varFilialItem in varclsFilialList)
                {
                    //Salva o status do evento
                    await this.funcSaveEvtStatusAsync(varFilialItem, varEventHeader);

                    //Salva o xml estruturado no servidor no Amazon na Empresa correta
                    if (!this._Reload)
                    {
                        await this.funcSaveBinaryFileEventAsync(varFilialItem, pOptions.ParXmlObject, varEventHeader);
                    }


                    if (!this._Reload)
                    {
                        //Insere a task para integração
                        clsReturn varReturn = await this.funcTaskInterfaceEventAsync(varFilialItem, varEventHeader, varDocHasXML, varDocIsValid, varDocIsApproved);
                        // A failed task insert for one filial is recorded and the loop continues
                        // with the next filial.
                        if (varReturn.HasError)
                        {
                            varclsReturnFunc.AddRange(varReturn);
                        }
                    }

                    if (varReturnedSaved == false)
                    {
                        // Direction is decided from the first filial only: if the event key
                        // contains that filial's CNPJ the event counts as outgoing (CTeEventOut),
                        // otherwise as incoming (CTeEventInb).
                        if (varEventHeader.Chave.Contains(((Filial)varFilialItem).CNPJ))
                        {
                            varclsReturnFunc.AddValue(new clsValue("CTeEventOut", "1"));
                        }
                        else
                        {
                            varclsReturnFunc.AddValue(new clsValue("CTeEventInb", "1"));
                        }

                        // The parsed event object is returned only on request, and only once even
                        // when several filiais are processed.
                        if (pOptions.ParRetObject == true)
                        {
                            varclsReturnFunc.AddValue(new clsValue("Object", varEventHeader));
                        }
                        varReturnedSaved = true;
                    }
                }

                //Se nao conseguiu salvar o evento não retorna nenhum objeto
                if (varReturnedSaved == false)
                {
                    // Reached only when the loop did not run, so no NSU is added in that case.
                    return varclsReturnFunc;
                }

                // The NSU is echoed back only after a successful save pass.
                if (!string.IsNullOrEmpty(pOptions.ParNSUGov))
                {
                    varclsReturnFunc.AddValue(new clsValue("NSU", pOptions.ParNSUGov));
                }

            }
            catch (Exception ex)
            {
                // Any exception, including from the data layer, becomes part of the return value
                // instead of propagating to the caller.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Load dados básicos
        /// </summary>
        /// <param name="pOptions">Load options</param>
        /// <returns></returns>
        async private Task<clsReturn> funcReadHeaderAsync(clsXmlObjOption pOptions)
        {
            // On success holds "Object" (the parsed Event) and "ObjFilialList"; early exits leave
            // one or both out, which funcSaveXmlObjAsync checks.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varStrDate = string.Empty;

                Event varDocument = new Event();

                // Each field is read from the infEvento group; an empty parent name is used below
                // as a fallback that searches the whole XML for the tag.
                varDocument.Chave = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "chCTe", clsXmlHelper.enReturn.NULL);


                varDocument.NSUGov = pOptions.ParNSUGov;

                // The source is upper-cased only for the comparison, so a source of "sefaz" in any
                // casing also stamps the status date and time.
                string vaUF = clsFunction.funcGetValue(pOptions.ParDFeSource, "").ToUpper();
                varDocument.DFeSource = pOptions.ParDFeSource;
                varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                // Only this source sets DFeDtStat/DFeHrStat; other sources leave them unset.
                if (clsFunction.IsEqual(vaUF, "SEFAZ"))
                {
                    varDocument.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                    varDocument.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");
                }

                varDocument.tpEvento = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpEvento", clsXmlHelper.enReturn.NULL);
                varDocument.nSeqEvento = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nSeqEvento", clsXmlHelper.enReturn.NULL);

                // dhEvento is split by the helper into separate date and time fields.
                varStrDate = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhEvento", clsXmlHelper.enReturn.NULL);
                varDocument.DtEmi = _clsHelper.funcGetData(varStrDate);
                varDocument.HrEmi = _clsHelper.funcGetHora(varStrDate);

                varDocument.xEvento = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xEvento", clsXmlHelper.enReturn.NULL);
                // Falls back to descEvento anywhere in the document when infEvento carries no
                // xEvento.
                if (string.IsNullOrEmpty(varDocument.xEvento))
                {
                    varDocument.xEvento = this._clsHelper.Get(pOptions.ParXmlObject, "", "descEvento", clsXmlHelper.enReturn.NULL);
                }

                // Lookup order depends on the event type: correction letters prefer xCorrecao then
                // xMotivo, all other events prefer xJust then xCorrecao.
                if (_clsDFeCodes.IsCorrectionLetter(varDocument.tpEvento))
                {
                    varDocument.xJust = this._clsHelper.Get(pOptions.ParXmlObject, "", "xCorrecao", clsXmlHelper.enReturn.NULL);
                    if (string.IsNullOrEmpty(varDocument.xJust))
                    {
                        varDocument.xJust = this._clsHelper.Get(pOptions.ParXmlObject, "", "xMotivo", clsXmlHelper.enReturn.NULL);
                    }
                }
                else
                {
                    varDocument.xJust = this._clsHelper.Get(pOptions.ParXmlObject, "", "xJust", clsXmlHelper.enReturn.NULL);
                    if (string.IsNullOrEmpty(varDocument.xJust))
                    {
                        varDocument.xJust = this._clsHelper.Get(pOptions.ParXmlObject, "", "xCorrecao", clsXmlHelper.enReturn.NULL);
                    }
                }

                // When neither lookup found a text, one is assembled from the changed-value tags.
                // Example: valorAlterado "A" and campoAlterado "B" with no grupoAlterado give
                // "Valor Alterado : A / Campo Alterado : B / ".
                if(string.IsNullOrEmpty(varDocument.xJust))
                {
                    //Adiciona outras informações
                    string varValorAlterado = this._clsHelper.Get(pOptions.ParXmlObject, "", "valorAlterado", clsXmlHelper.enReturn.NULL);
                    if(!string.IsNullOrEmpty(varValorAlterado))
                    {
                        // Concatenating onto a null or empty xJust is valid in C#; the result
                        // starts with the label.
                        varDocument.xJust = varDocument.xJust + "Valor Alterado : " + varValorAlterado + " / ";
                    }

                    string varCampoAlterado = this._clsHelper.Get(pOptions.ParXmlObject, "", "campoAlterado", clsXmlHelper.enReturn.NULL);
                    if (!string.IsNullOrEmpty(varCampoAlterado))
                    {
                        varDocument.xJust = varDocument.xJust + "Campo Alterado : " + varCampoAlterado + " / ";
                    }

                    string varGrupoAlterado = this._clsHelper.Get(pOptions.ParXmlObject, "", "grupoAlterado", clsXmlHelper.enReturn.NULL);
                    if (!string.IsNullOrEmpty(varGrupoAlterado))
                    {
                        varDocument.xJust = varDocument.xJust + "Grupo Alterado : " + varGrupoAlterado;
                    }
                }

                varDocument.xObs = this._clsHelper.Get(pOptions.ParXmlObject, "", "xObs", clsXmlHelper.enReturn.NULL);

                // The registration timestamp becomes the authorization date and time of the event.
                varStrDate = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhRegEvento", clsXmlHelper.enReturn.NULL);
                varDocument.DtAut = _clsHelper.funcGetData(varStrDate);
                varDocument.HrAut = _clsHelper.funcGetHora(varStrDate);

                varDocument.Protc = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "nProt", clsXmlHelper.enReturn.NULL);

                varDocument.cStat = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cStat", clsXmlHelper.enReturn.NULL);

                varDocument.xMotivo = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "xMotivo", clsXmlHelper.enReturn.NULL);

                varDocument.Cnpj = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ", clsXmlHelper.enReturn.NULL);
                varDocument.cOrgao = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "cOrgao", clsXmlHelper.enReturn.NULL);

                // Version fallback chain: detEvento versaoEvento, then eventoCTe versao, then
                // evento versao; the first non-empty value wins.
                varDocument.Version = this._clsHelper.GetAtribute(pOptions.ParXmlObject, "detEvento", "versaoEvento");
                if (clsFunction.IsEmpty(varDocument.Version))
                {
                    varDocument.Version = this._clsHelper.GetAtribute(pOptions.ParXmlObject, "eventoCTe", "versao");
                }
                if (clsFunction.IsEmpty(varDocument.Version))
                {
                    varDocument.Version = this._clsHelper.GetAtribute(pOptions.ParXmlObject, "evento", "versao");
                }

                // tpAmb is first read from infEvento, then searched for anywhere in the document.
                varDocument.tpAmb = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "tpAmb", clsXmlHelper.enReturn.NULL);

                //Busca o tpAmb em outro local do dados caso nao encontre
                if (clsFunction.IsEmpty(varDocument.tpAmb))
                {
                    varDocument.tpAmb = this._clsHelper.Get(pOptions.ParXmlObject, "", "tpAmb", clsXmlHelper.enReturn.NULL);
                }

                // Checked after all fields are read but before any partner, filial or key is
                // saved, so an event without a protocol writes nothing.
                if (string.IsNullOrEmpty(varDocument.Protc))
                {
                    //Se o evento nao tiver autorizado
                    varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enInvalidFile));

                    clsMessage varMessage = new clsMessage("W", "888", "Evento sem Protocolo de autorização.");
                    varclsReturnFunc.AddMessage(varMessage);

                    return varclsReturnFunc;
                }

                //Partner 01 - Emitente do CT-e (para identificar a Matriz/Filial)
                Partner varPartnerEmite = await this.funcSavePartnerAsync(pOptions.ParXmlObject, "emit", "");

                // A partner built from the signing certificate data; it supplies the identifier
                // when the event has neither CNPJ nor CPF.
                Partner varPartnerCertf = await this.funcSavePartnerAsync(pOptions.ParXmlObject, "X509Data", "");

                // Identifier priority for the event author: CNPJ, then CPF, then the certificate
                // partner's ID.
                string varCnpjCpf01 = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CNPJ", clsXmlHelper.enReturn.NULL);
                if (string.IsNullOrEmpty(varCnpjCpf01))
                {
                    varCnpjCpf01 = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "CPF", clsXmlHelper.enReturn.NULL);
                }
                if (string.IsNullOrEmpty(varCnpjCpf01) && !ReferenceEquals(varPartnerCertf, null))
                {
                    varCnpjCpf01 = varPartnerCertf.ID;
                }

                // Same tag as the authorization timestamp read above; passed as the receipt date
                // when the main key is registered.
                string varDhRegEvento = this._clsHelper.Get(pOptions.ParXmlObject, "infEvento", "dhRegEvento", clsXmlHelper.enReturn.NULL);
                varDocument.ProtRef = this._clsHelper.Get(pOptions.ParXmlObject, "evCancPrestDesacordo", "nProtEvPrestDes", clsXmlHelper.enReturn.NULL);

                // The identifier list drives the filial lookup, while the partner list drives
                // filial creation and partner linking.
                List<string> varPartIdentList = new List<string>();
                List<Partner> varPartObjctList = new List<Partner>();

                //Adiciona as informações referentes aos documentos chave de acesso, cnpj da filia, cnpj/cpf do partner certificado
                foreach (Document varDocumentoItem in await this.funcGetDocListAsync(varDocument.Chave))
                {
                    // Filiais of documents already stored under the event's key are included, so
                    // an event follows its stored CT-e to the same companies.
                    varPartIdentList.Add(varDocumentoItem.Filial);
                }
                varPartIdentList.Add(varCnpjCpf01);
                // funcGetDFeIdent extracts an identifier from the CT-e key and from the referenced
                // MDF-e key; an absent MDF-e key is still passed through this call.
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varDocument.Chave));

                //Adiciona o MDF-e referenciado
                string varChaveMDFe = this._clsHelper.Get(pOptions.ParXmlObject, "MDFe", "chMDFe", clsXmlHelper.enReturn.NULL);
                varPartIdentList.Add(clsFunction.funcGetDFeIdent(varChaveMDFe));

                // Partners that could not be built are left out of both lists.
                if (!ReferenceEquals(varPartnerEmite, null))
                {
                    varPartIdentList.Add(varPartnerEmite.ID);
                    varPartObjctList.Add(varPartnerEmite);
                }
                if (!ReferenceEquals(varPartnerCertf, null))
                {
                    varPartIdentList.Add(varPartnerCertf.ID);
                    varPartObjctList.Add(varPartnerCertf);
                }

                // Runs before the filial lookup; its errors are kept as messages but do not stop
                // reading.
                clsReturn varclsReturn = await clsSrvGeral.funcCreateFilialBasedOnPartner(this._clsConfig, varPartObjctList);
                if (varclsReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn.Messages);
                }

                //Busca as filiais a partir da configuração
                List<FilialView> varclsFilialList = await clsSrvGeral.funcGetFilialListAsync(this._clsConfig, pOptions.ParFilial, varPartIdentList, "");
                // Null and empty results both end the read without ObjFilialList, which
                // funcSaveXmlObjAsync treats as an unlinked event.
                if (ReferenceEquals(varclsFilialList, null))
                {
                    return varclsReturnFunc;
                }

                if (varclsFilialList.Count == 0)
                {
                    return varclsReturnFunc;
                }

                //Salva a lista dos partners que fazem parte do evento
                await this.funcSavePartnerFilialAsync(varclsFilialList, varPartObjctList);

                //Limpa o cpf/cnpj caso nao seja um EPEC
                if (!varDocument.tpEvento.Equals("610110"))
                {
                    // varCnpjCpf01 is reset to an empty string for every event type except 610110.
                    varCnpjCpf01 = string.Empty;
                }

                // Registers the main CT-e key with no emission date; funcHandleDFeKeyAsync then
                // copies the receipt timestamp into it, and with no root key the key becomes its
                // own root.
                clsReturn varclsReturn1 = await this.funcHandleDFeKeyAsync(pOptions, varclsFilialList, varDocument.Chave, "", varDhRegEvento, varDocument.Protc);
                if (varclsReturn1.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn1.Messages);
                }

                //Quando for Evento de Cancelamento de CT-e Substituto
                string varCTeSubstituto = this._clsHelper.Get(pOptions.ParXmlObject, "evCTeAnulado", "chCTeAnulacao", clsXmlHelper.enReturn.NULL);
                // Empty when the event has no evCTeAnulado group, in which case
                // funcHandleDFeKeyAsync returns without work.
                string varCTeSubstitutoDhRecbto = this._clsHelper.Get(pOptions.ParXmlObject, "evCTeAnulado", "dhRecbto", clsXmlHelper.enReturn.NULL);
                string varCTeSubstitutoProtocol = this._clsHelper.Get(pOptions.ParXmlObject, "evCTeAnulado", "nProt", clsXmlHelper.enReturn.NULL);

                // The annulment key is rooted at the event's CT-e key, so its key record points to
                // the main document.
                clsReturn varclsReturn2 = await this.funcHandleDFeKeyAsync(pOptions, varclsFilialList, varCTeSubstituto, "",
                                                                            varCTeSubstitutoDhRecbto, varCTeSubstitutoProtocol,
                                                                            varDocument.Chave);
                if (varclsReturn2.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn2.Messages);
                }

                //Registra no evento o MDFe
                string varMDFe = this._clsHelper.Get(pOptions.ParXmlObject, "MDFe", "chMDFe", clsXmlHelper.enReturn.NULL);
                // The MDF-e key is registered with its own emission and receipt times and is
                // rooted at the event's CT-e key as well.
                string varMDFeDhEmi = this._clsHelper.Get(pOptions.ParXmlObject, "MDFe", "dhEmi", clsXmlHelper.enReturn.NULL);
                string varMDFeDhRecbto = this._clsHelper.Get(pOptions.ParXmlObject, "MDFe", "dhRecbto", clsXmlHelper.enReturn.NULL);
                string varMDFeProtocol = this._clsHelper.Get(pOptions.ParXmlObject, "MDFe", "nProt", clsXmlHelper.enReturn.NULL);

                // Like the other key registrations, failures here become messages and the event
                // object is still returned.
                clsReturn varclsReturn3 = await this.funcHandleDFeKeyAsync(pOptions, varclsFilialList, varMDFe, varMDFeDhEmi,
                                                                            varMDFeDhRecbto, varMDFeProtocol,
                                                                            varDocument.Chave);
                if (varclsReturn3.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn3.Messages);
                }

                // Both values are added only when every step above completed; funcSaveXmlObjAsync
                // depends on their presence.
                varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
                varclsReturnFunc.AddValue(new clsValue("ObjFilialList", varclsFilialList));
            }
            catch (Exception ex)
            {
                // An exception leaves out Object and ObjFilialList, and the reader result is
                // returned to funcSaveXmlObjAsync with the exception recorded.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Salva os dados referentes aos documenntos contidos no evento
        /// </summary>
        /// <param name="pOptions">Load options</param>
        /// <param name="pclsFilialList">Filial List</param>
        /// <param name="pDocKey">Document Key</param>
        /// <param name="pDhEmi">Document Date</param>
        /// <param name="pDhRecbto">Transmission Date</param>
        /// <param name="pProtocol">Protocol Number</param>
        /// <param name="pRootKey">Object Root Key</param>
        /// <returns></returns>
        async private Task<clsReturn> funcHandleDFeKeyAsync(clsXmlObjOption pOptions,
                                                            List<FilialView> pclsFilialList, string pDocKey,
                                                            string pDhEmi = "", string pDhRecbto = "",
                                                            string pProtocol = "", string pRootKey = "")
        {

            // Collects messages from every filial; a null or empty filial list or key returns it
            // empty.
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

                // Lets callers pass optional keys (annulment, MDF-e) straight from the XML without
                // checking for absent tags.
                if (string.IsNullOrEmpty(pDocKey))
                {
                    return varclsReturnFunc;
                }

                // Per filial, a type-specific handler links the key to its root document and
                // writes a key record for that filial.
                foreach (FilialView varFilialItem in pclsFilialList)
                {
                    //Cria o manuseador
                    clsXmlFactory varclsXmlFactory = new clsXmlFactory();
                    // The factory picks a handler class from the key; if none fits, the method
                    // stops and any later filiais are skipped.
                    intXmlObject varHandler = varclsXmlFactory.funcGetClassByKey(this._clsConfig, pDocKey, this._Reload);
                    if (varHandler == null)
                    {
                        return varclsReturnFunc;
                    }

                    // Each missing timestamp copies the other. Example: pDhEmi empty and pDhRecbto
                    // set give both the receipt time; if both are empty both stay empty. The
                    // parameters keep their new values for later iterations.
                    if (clsFunction.IsEmpty(pDhEmi))
                    {
                        pDhEmi = pDhRecbto;
                    }

                    if (clsFunction.IsEmpty(pDhRecbto))
                    {
                        pDhRecbto = pDhEmi;
                    }

                    // Without a root key the document is its own root, as for the event's main
                    // CT-e key.
                    if (clsFunction.IsEmpty(pRootKey))
                    {
                        pRootKey = pDocKey;
                    }

                    Document varDocData = new Document();
                    varDocData.Chave = pDocKey;
                    varDocData.DtEmi = _clsHelper.funcGetData(pDhEmi);
                    varDocData.HrEmi = _clsHelper.funcGetHora(pDhEmi);
                    varDocData.DtAut = _clsHelper.funcGetData(pDhRecbto);
                    varDocData.HrAut = _clsHelper.funcGetHora(pDhRecbto);
                    varDocData.Protc = pProtocol;
                    // Marks the document record as having at least one event.
                    varDocData.HasEvent = "X";

                    //Cria um tipo de documento vazio
                    clsReturn varclsReturn = await varHandler.funcSaveDocLinkAsync(pDocKey, pRootKey);
                    // Link errors are recorded, and the key record is still written for this
                    // filial.
                    if (varclsReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturn.Messages);
                    }

                    // The options carry the filial, root key, document data and the batch,
                    // channel, NSU and source of the current load.
                    clsDocKeyOption varDocOptions = new clsDocKeyOption();
                    varDocOptions.ParFilial = varFilialItem;
                    varDocOptions.ParRootKey = pRootKey;
                    varDocOptions.ParDocData = varDocData;
                    varDocOptions.ParNSUGov = pOptions.ParNSUGov;
                    varDocOptions.ParChannel = pOptions.ParChannel;
                    varDocOptions.ParDFeSource = pOptions.ParDFeSource;
                    varDocOptions.ParBatchNum = pOptions.ParBatchNum;

                    //Insere/Atualiza a tabela de chaves de tal forma que ela sempre que ser apontadom para o documento principal
                    clsReturn varclsReturn1 = await varHandler.funcSaveDocKeyAsync(varDocOptions);
                    // Key-record errors are recorded and the loop continues with the next filial.
                    if (varclsReturn1.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturn1.Messages);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; filiais not yet processed get no key record.
                varclsReturnFunc.AddException(ex);
            }

            // Only messages are merged by the callers; no values are added here.
            return varclsReturnFunc;
        }
    }
}
