/*
 * Keeps a batch of documents and fiscal events in one shared EvtData container and processes them.
 * Callers fill DocList and EvtList through the add and delete methods, and the count, type,
 * partner and pending queries all read that same container. funcExecuteAsync sends one event
 * through a handler chosen by document model and retries on specific return conditions. If the
 * service stays unavailable, it schedules a background XML download instead; it then reloads the
 * stored event and either saves the related document or derives a status from the returned
 * messages. funcSendEmailAsync builds the subject, body and XML/PDF attachments for an event and
 * increments a configuration counter after a successful send, while funcSaveEventAsync turns a
 * finished batch item into a stored event.
 */
using data.fiscal.io;
using srv.fiscal.io.email;
using plugin.fiscal.io;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsEventService
    {
        #region >>> Declarações

        // Referências para classes
        private clsDFeCodes varclsDFeCodes = new clsDFeCodes();
        /// <summary>
        /// Document data access shared by funcSaveDocAsync (existence check and key-based document
        /// build) and funcGetDocAsync (fallback lookup by key).
        /// </summary>
        private clsDataDoc varclsDataDoc = new clsDataDoc();
        /// <summary>
        /// Event data access used only by funcGetEventAsync to reload the stored copy of an event
        /// after execution.
        /// </summary>
        private clsDataEvent varclsDataEvt = new clsDataEvent();
        /// <summary>
        /// Scheduler shared by both download fallbacks, so a with-manifest and a without-manifest
        /// task go through the same instance.
        /// </summary>
        private clsTaskScheduler varclsScheduler = new clsTaskScheduler();

        // Propriedades referentes aos eventos
        public clsEventData EvtData { get; set; } = new clsEventData();

        // Listas 
        public List<Event> DoneList = new List<Event>();
        public List<Event> RunnList = new List<Event>();

        #endregion

        /// <summary>
        /// This and the flag properties below read EvtData on every call and cache nothing, so
        /// replacing EvtData or changing its fields is reflected immediately.
        /// </summary>
        public bool IsCancel
        {
            get
            {
                return EvtData.Cancel;
            }
        }

        public string EvtUserType
        {
            get
            {
                return EvtData.EvtUserType;
            }
        }
        public bool IsEvtCTeDisagree
        {
            get
            {
                return EvtData.IsEvtCTeDisagree;
            }
        }

        public bool IsEvtStatusQueryFull
        {
            get
            {
                return EvtData.IsEvtStatusQueryFull;
            }
        }
        public bool IsEvtStatusQuery
        {
            get
            {
                return EvtData.IsEvtStatusQuery;
            }
        }
        public bool IsEvtDownloadFull
        {
            get
            {
                return EvtData.IsEvtDownloadFull;
            }
        }
        public bool IsEvtDownload
        {
            get
            {
                return EvtData.IsEvtDownload;
            }
        }

        /// <summary>
        /// Delegates the whole cost calculation to clsBalanceService, passing the
        /// consMetDowQuerySpec constant and the full EvtData, so the result covers every event and
        /// document currently held.
        /// </summary>
        public async Task<decimal> funcGetTotalCostAsync()
        {
            clsBalanceService varclsBalanceService = new clsBalanceService();
            return await varclsBalanceService.funcGetTotalCostAsync(clsBalanceService.consMetDowQuerySpec, EvtData);
        }

        /// <summary>
        /// Checks the four codes in a fixed order, and the first code found anywhere in EvtList
        /// wins, whatever its position in the list; e.g. a list holding "949494" then "747474"
        /// yields the "747474" batch type. With no match, the result is a new empty clsObjectType,
        /// never null.
        /// </summary>
        public clsObjectType funcGetObjectType()
        {
            clsBatchService varclsBatchService = new clsBatchService();
            clsObjectType varclsBatchType = new clsObjectType();

            if (EvtData.EvtList.Any(r => clsFunction.IsEqual(r.tpEvento, "747474")))
            {
                varclsBatchType = varclsBatchService.funcGetBatchTypeByEvent("747474");
                return varclsBatchType;
            }
            if (EvtData.EvtList.Any(r => clsFunction.IsEqual(r.tpEvento, "757575")))
            {
                varclsBatchType = varclsBatchService.funcGetBatchTypeByEvent("757575");
                return varclsBatchType;
            }
            if (EvtData.EvtList.Any(r => clsFunction.IsEqual(r.tpEvento, "949494")))
            {
                varclsBatchType = varclsBatchService.funcGetBatchTypeByEvent("949494");
                return varclsBatchType;
            }
            if (EvtData.EvtList.Any(r => clsFunction.IsEqual(r.tpEvento, "959595")))
            {
                varclsBatchType = varclsBatchService.funcGetBatchTypeByEvent("959595");
                return varclsBatchType;
            }
            return varclsBatchType;
        }
        /// <summary>
        /// Extracts the model from the key, maps it to a document type, then looks that type up in
        /// TypeList; TryGetValue leaves varType null when the type has no entry, so callers can
        /// receive null.
        /// </summary>
        public string funcGetEvtType(string pDocKey)
        {
            string varDocType = clsFunction.funcGetDocType(clsFunction.funcGetDFeModel(pDocKey), false);

            string varType;
            EvtData.TypeList.TryGetValue(varDocType, out varType);
            return varType;
        }
        /// <summary>
        /// Returns the live list rather than a copy, so callers that add or remove items change
        /// EvtData directly.
        /// </summary>
        public List<Event> funcGetEvtList()
        {
            return EvtData.EvtList;
        }

        public bool funcHasDoc(string pDocKey)
        {
            return EvtData.DocList.Any(r => clsFunction.IsEqual(r.Chave, pDocKey));
        }

        public bool funcHasEvt(string pTpEvent)
        {
            return EvtData.EvtList.Any(r => clsFunction.IsEqual(r.tpEvento, pTpEvent));
        }

        public int funcGetFilialCount()
        {
            return EvtData.FilialList.Count;
        }
        public int funcGetEvtCount()
        {
            return EvtData.EvtList.Count;
        }
        /// <summary>
        /// Returns null when FilialList is empty.
        /// </summary>
        public FilialView funcGetFirstFilial()
        {
            return EvtData.FilialList.FirstOrDefault();
        }

        /// <summary>
        /// Live list, same as funcGetEvtList: edits by the caller change EvtData.
        /// </summary>
        public List<FilialView> funcGetFilialList()
        {
            return EvtData.FilialList;
        }
        /// <summary>
        /// Prefers a document with an emitter name, then one with only an emitter ID, and falls
        /// back to an empty Document so the returned Partner is never null.
        /// </summary>
        public Partner funcGetFirstPartner()
        {
            Document varclsDoc = EvtData.DocList.FirstOrDefault(r => !clsFunction.IsEmpty(r.EmitNome));
            if (varclsDoc == null)
                varclsDoc = EvtData.DocList.FirstOrDefault(r => !clsFunction.IsEmpty(r.EmitID));

            if (varclsDoc == null)
                varclsDoc = new Document();

            Partner varclsPartner = new Partner();
            varclsPartner.ID = varclsDoc.EmitID;
            varclsPartner.Name = varclsDoc.EmitNome;

            varclsPartner.Name = clsFunction.funcGetValue(varclsPartner.Name, "");
            // The name is cut with funcSubString(0, 40), and " ..." is appended regardless of the
            // original length.
            varclsPartner.Name = clsFunction.funcSubString(varclsPartner.Name, 0, 40) + " ...";

            return varclsPartner;
        }

        /// <summary>
        /// Returns null when no event has that key, unlike funcGetFirstEvent, which always returns
        /// an object.
        /// </summary>
        public Event funcGetEvent(string pChave)
        {
            Event varclsEvent = EvtData.EvtList.FirstOrDefault(r => clsFunction.IsEqual(r.Chave, pChave));
            return varclsEvent;
        }

        /// <summary>
        /// With an empty EvtList, a new Event is returned that is not added to the list. Otherwise
        /// the first stored event itself is filled in, so these changes are visible through
        /// EvtData.
        /// </summary>
        public Event funcGetFirstEvent()
        {
            Event varclsEvent = EvtData.EvtList.FirstOrDefault();
            if (varclsEvent == null)
                varclsEvent = new Event();

            try
            {
                if (clsFunction.IsEmpty(varclsEvent.tpEvento))
                {
                    // On an empty TypeList, FirstOrDefault yields a default pair whose Value is
                    // null, leaving tpEvento null.
                    KeyValuePair<string, string> kv = EvtData.TypeList.FirstOrDefault();
                    varclsEvent.tpEvento = kv.Value;
                }

                if (clsFunction.IsEmpty(varclsEvent.xEvento))
                {
                    // Description lookup happens only after tpEvento may have been filled above,
                    // so the order of these two steps matters.
                    varclsEvent.xEvento = varclsDFeCodes.GetEventDesc("", varclsEvent.tpEvento);
                }

                if (clsFunction.IsEmpty(varclsEvent.xEvento))
                {
                    // Second source for the description: the manifest event list, matched on Value
                    // against tpEvento, used only when GetEventDesc gave nothing.
                    clsObjectType varclsType = varclsDFeCodes.funcGetManEvtList().FirstOrDefault(r => clsFunction.IsEqual(r.Value, varclsEvent.tpEvento));
                    if (varclsType != null)
                    {
                        varclsEvent.xEvento = varclsType.Name;
                    }
                }
            }
            catch
            {
                // Errors while filling fields are swallowed and the partly filled event is
                // returned; they are rethrown only when clsFunction.IsAdmin is set.
                if (clsFunction.IsAdmin)
                    throw;
            }
            return varclsEvent;
        }

        /// <summary>
        /// Two steps: collect the distinct models of the filial's documents, then map each model to
        /// its type.
        /// </summary>
        public List<string> funcGetDocTypeList(string pFilial)
        {
            List<string> varModelList = funcGetDocModelList(pFilial);
            return funcGetDocTypeList(varModelList);
        }
        public List<string> funcGetDocModelList(string pFilial)
        {
            // Missing models are replaced with an empty-string default before Distinct, so
            // documents without a model collapse into one entry.
            List <string> varModelList =
            (
                from r in EvtData.DocList
                where clsFunction.IsEqual(r.Filial, pFilial)
                select clsFunction.funcGetValue(r.Model, "")
            ).Distinct().ToList();

            return (varModelList);
        }

        public List<string> funcGetDocTypeList(List<string> pModelList)
        {
            List<string> varTypeList = new List<string>();

            // A null list is returned as null, and an empty list gives an empty result.
            if (pModelList == null)
                return pModelList;

            foreach (string varItem in pModelList)
            {
                varTypeList.Add(clsFunction.funcGetDocType(varItem, false));
            }
            return varTypeList;
        }

        /// <summary>
        /// Looks up each UF key one at a time; keys with no Estado record are skipped, so the
        /// result keeps the input order but can be shorter.
        /// </summary>
        public async Task<List<string>> funcGetStateSiglaListAsync(List<string> pUFList)
        {
            List<string> varSiglaList = new List<string>();
            clsDataEstado varclsDataState = new clsDataEstado();

            foreach (string varItem in pUFList)
            {
                Estado varclsState = await varclsDataState.funcGetItemByKeyAsync(varItem);
                if (varclsState != null)
                    varSiglaList.Add(varclsState.Sigla);
            }
            return varSiglaList;
        }

        public List<string> funcGetUfCodeList(string pFilial)
        {
            // Same filter as funcGetDocModelList but over cUF, giving the distinct UF codes of
            // that filial's documents.
            var varKeyList =
            (
                from r in EvtData.DocList
                where clsFunction.IsEqual(r.Filial, pFilial)
                select clsFunction.funcGetValue(r.cUF, "")
            ).Distinct().ToList();

            return varKeyList;
        }

        /// <summary>
        /// Appends to both lists with no explicit link; the pair corresponds only through the order
        /// in which they were added.
        /// </summary>
        public void funcAddItem(Document pclsDoc, Event pclsEvt)
        {
            EvtData.DocList.Add(pclsDoc);
            EvtData.EvtList.Add(pclsEvt);
        }

        public void funcDelDoc(Document pclsDoc)
        {
            // List.Remove drops only the first item that matches by Equals and does nothing if the
            // document is absent.
            EvtData.DocList.Remove(pclsDoc);
        }
        public void funcAddDoc(Document pclsDoc)
        {
            EvtData.DocList.Add(pclsDoc);
        }
        public void funcAddEvt(List<Event> pclsEvtList)
        {
            EvtData.EvtList.AddRange(pclsEvtList);
        }

        public void funcAddEvt(Event pclsEvt)
        {
            EvtData.EvtList.Add(pclsEvt);
        }

        public void funcDelEvt(Event pclsEvt)
        {
            EvtData.EvtList.Remove(pclsEvt);
        }

        /// <summary>
        /// Returns an empty clsReturn without saving anything when the batch item has an error, is
        /// not finished, or its filial cannot be found.
        /// </summary>
        public async Task<clsReturn> funcSaveEventAsync(BatchHead pclsBatchHeader, BatchItem pclsBachItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsBatchService varBatchService = new clsBatchService();
            clsEventTemplate varclsEvtTemplate = new clsEventTemplate();
            clsDataEvent varclsDataEvent = new clsDataEvent();

            try
            {
                if (pclsBachItem.HasError())
                {
                    return varclsReturnFunc;
                }
                if (!pclsBachItem.IsFinished())
                {
                    return varclsReturnFunc;
                }

                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsBatchHeader.BthFilial, false);
                if (varclsFilial == null)
                {
                    return varclsReturnFunc;
                }

                // The event type comes from the batch action, and the template builds the event
                // for that filial and document key with source "Sefaz".
                string varEvtType = varBatchService.funcGetEventTypeByAction(pclsBatchHeader.BthAction);
                Event varclsEvent = await varclsEvtTemplate.GetAsync(varclsFilial, pclsBachItem.BtiDocKey, varEvtType, "Sefaz");

                // The stored status is fixed at "999", the protocol is filled from
                // funcGetRandom(15), and the reason text is the batch item's message.
                varclsEvent.cStat = "999";
                varclsEvent.Protc = clsFunction.funcGetRandom(15);
                varclsEvent.xMotivo = pclsBachItem.BtiMessage;

                varclsEvent.DFeSource = "Sefaz";
                // Load and status stamps use the "yyyy.MM.dd" and "HH:mm:ss" formats; each reads
                // DateTime.Now separately, so date and time can straddle a second or day boundary.
                varclsEvent.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
                varclsEvent.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");
                varclsEvent.DFeDtStat = DateTime.Now.ToString("yyyy.MM.dd");
                varclsEvent.DFeHrStat = DateTime.Now.ToString("HH:mm:ss");

                await varclsDataEvent.funcInsertAsync(varclsEvent);

            }
            catch (Exception ex)
            {
                // Failures are reported through the returned clsReturn instead of being thrown.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcExecuteAsync(Document pclsDoc, Event pclsEvent)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Lendo a filial da empresa
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsDoc.Filial, false);

                // Iniciando o Factory para criação da class (NFe, CTe)
                clsDocEventFactory varclsFactory = new clsDocEventFactory();
                // The factory picks the handler by document model; a null handler means the model
                // is not supported, and an empty clsReturn comes back.
                intDocEvent varclsHandler = varclsFactory.funcGetClass(pclsDoc.Model, varclsFilial, pclsEvent, "");

                // Verificando a possibilidade da class existir
                if (varclsHandler == null)
                {
                    return varclsReturnFunc;
                }

                // Executa o envio do pacote
                varclsReturnFunc = await varclsHandler.funcExecuteAsync("", "");

                // On this warning, the caller's event has its tpEvento permanently rewritten to
                // "610110", and a fresh handler is built for it and executed, so the caller sees
                // the changed type afterwards.
                if (clsSrvGeral.funcIsWarningPrestServ(varclsReturnFunc))
                {
                    pclsEvent.tpEvento = "610110";

                    varclsHandler = varclsFactory.funcGetClass(pclsDoc.Model, varclsFilial, pclsEvent, "");
                    varclsReturnFunc = await varclsHandler.funcExecuteAsync("", "");
                }

                // Atualiza a data da máquina e tenta novamente a execução
                if (clsSrvGeral.funcIsIncorrectDate(varclsReturnFunc))
                {
                    // A new handler is built and run with the server's date string as the
                    // reference time instead of the machine clock.
                    varclsHandler = varclsFactory.funcGetClass(pclsDoc.Model, varclsFilial, pclsEvent, "");

                    string varRefDateTime = await clsSrvGeral.funcGetServerDateAsync();
                    varclsReturnFunc = await varclsHandler.funcExecuteAsync(varRefDateTime, "");
                }

                // Quando o serviço está fora, tenta novamente, 3 segundos depois, se der erro novamente, faz o Download
                if (clsSrvGeral.funcIsDownNotRelease(varclsReturnFunc))
                {
                    // Waits three seconds and retries with the same handler; if the service is
                    // still unavailable, the handler's result is replaced by the scheduling
                    // result.
                    await Task.Delay(3000);
                    varclsReturnFunc = await varclsHandler.funcExecuteAsync("", "");

                    if (clsSrvGeral.funcIsDownNotRelease(varclsReturnFunc))
                    {
                        // Tries the without-manifest download first, which needs NFeDownCont and
                        // balance, and only then the manifest-based one; the warning "9999" is
                        // appended only when one of them set ActionDone.
                        varclsReturnFunc = await funcTaskDownWithoutManAsync(varclsFilial, pclsEvent);

                        if (varclsReturnFunc.ActionDone == false)
                            varclsReturnFunc = await funcTaskDownWithManifestAsync(varclsFilial, pclsEvent);

                        if (varclsReturnFunc.ActionDone)
                            varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Download planejado em segundo plano devido atraso da SEFAZ na entrega do XML.", null, ""));
                    }
                }

                // Reloads the event from storage to get its persisted protocol and status; when it
                // is not stored, a clone is used so the caller's object is not modified by the
                // steps below.
                Event varclsEventDb = await funcGetEventAsync(pclsEvent);
                if (varclsEventDb == null)
                    varclsEventDb = pclsEvent.GetClone();

                // With a protocol, only errors from saving the related document are merged into
                // the result. Without one, the status is cleared first so funcGetStatus can fill
                // it from the returned messages.
                if (!string.IsNullOrEmpty(varclsEventDb.Protc))
                {
                    clsReturn varclsReturnAux = await funcSaveDocAsync(varclsFilial, varclsEventDb);
                    if (varclsReturnAux.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsReturnAux);
                    }
                }
                else
                {
                    varclsEventDb.cStat = string.Empty;
                    varclsEventDb.xMotivo = string.Empty;

                    varclsEventDb = funcGetStatus(varclsEventDb, varclsReturnFunc);
                }
                // The resulting event is attached under the name "clsEvent" so the caller can read
                // the final status.
                varclsReturnFunc.AddValue(new clsValue("clsEvent", varclsEventDb));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        public async Task<clsReturn> funcSendEmailAsync(Document pclsDoc, Event pclsEvent, List<string> pMailListTo, List<string> pMailListCc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsEmailService varclsEmailService = new clsEmailService();
            try
            {
                // Sends only for the event codes listed in IsEmailMandatory, and never when the
                // documents come from more than one emitter.
                if (IsEmailMandatory(pclsEvent.tpEvento) == false)
                    return varclsReturnFunc;

                // Lendo a filial da empresa
                FilialView varclsFilial = await clsSrvGeral.funcGetFilialAsync(pclsDoc.Filial, false);
                Configuration varclsConfig = await (new clsDataConfig()).funcGetItemByKeyAsync("", true);

                // Nothing is sent when both lists are empty; when only To is empty, the Cc list is
                // used as To, so those addresses appear in both.
                if (pMailListTo.Count + pMailListCc.Count <= 0)
                    return varclsReturnFunc;
                if (pMailListTo.Count <= 0)
                    pMailListTo = pMailListCc;

                clsEmailTemplate varclsEmailTemplate = new clsEmailTemplate(varclsConfig);
                if (varclsEmailTemplate == null)
                {
                    return varclsReturnFunc;
                }

                string varEmailTemplate = await varclsEmailTemplate.funcGetTemplateAsync(pclsEvent.tpEvento);

                if (clsFunction.IsEmpty(varEmailTemplate))
                    return varclsReturnFunc;

                string varEmailBody = await varclsEmailTemplate.funcFillEventDataAsync(varEmailTemplate, pclsDoc, pclsEvent);

                if (clsFunction.IsEmpty(varEmailBody))
                    return varclsReturnFunc;

                // Montando os anexos
                List<string> varAttachList = new List<string>();

                // XML
                clsXmlFactory varclsXmlFactory = new clsXmlFactory();
                intXmlObject varXmlObject = varclsXmlFactory.funcGetEventClass(varclsConfig, pclsDoc.Model, false);

                // The XML key is Chave-tpEvento-nSeqEvento, with the sequence left-padded to two
                // digits, e.g. "1" becomes "01".
                string varChave = pclsEvent.Chave + "-" + pclsEvent.tpEvento + "-" + pclsEvent.nSeqEvento.PadLeft(2, '0');
                string varXmlFilePath = await varXmlObject.funcGetBinaryFileAsync(varclsFilial, varChave, pclsDoc, "XML");

                if (System.IO.File.Exists(varXmlFilePath) == false)
                {
                    // Corrigindo o nSeqEvento caso atravessado
                    varChave = $"{pclsEvent.Chave}-{pclsEvent.tpEvento}-{clsFunction.funcConvStrToInt(pclsEvent.nSeqEvento)}";
                    varXmlFilePath = await varXmlObject.funcGetBinaryFileAsync(varclsFilial, varChave, pclsDoc, "XML");
                }

                // Whatever non-empty path the last lookup returned is attached.
                if (clsFunction.IsEmpty(varXmlFilePath) == false)
                {
                    varAttachList.Add(varXmlFilePath);
                }

                // Pdf
                string varPdfFilePath = string.Empty;
                intPdfObject varPdfObject = (new clsPdfFactory()).funcGetEventClass(varXmlObject, pclsDoc.Model);
                // A PDF is generated only when the XML file exists and the factory returned a
                // generator; it uses whichever key form found the XML, and it is attached only if
                // the file then exists.
                if ((System.IO.File.Exists(varXmlFilePath) == true) && (varPdfObject != null))
                {
                    await varPdfObject.funcGenerateAsync(varclsFilial, varChave, pclsDoc);
                    varPdfFilePath = varPdfObject.funcGetFilePath(varclsFilial, varChave);
                }
                if (System.IO.File.Exists(varPdfFilePath) == true)
                {
                    varAttachList.Add(varPdfFilePath);
                }

                // Montando o Title do Email
                string varDocType = clsFunction.funcGetDocType(pclsDoc.Model, true);
                // Subject layout is type, number-series, then the event description; e.g. Num
                // "123" and Serie "1" give "<type> 123-1 - Evento <description>".
                string varSubject = varDocType + " " + pclsDoc.Num + "-" + pclsDoc.Serie + " - Evento " + pclsEvent.xEvento;

                // Fazendo o Envio
                varclsReturnFunc = await varclsEmailService.funcSendEmailAsync(pMailListTo, pMailListCc, varSubject, varEmailBody, varAttachList);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Atualizando a quantidade 
                int varCount = clsFunction.funcConvStrToInt(varclsConfig.EmailForEvents) + 1;
                varclsConfig.EmailForEvents = varCount.ToString();
                clsDataConfig varclsDataConfig = new clsDataConfig();
                await varclsDataConfig.funcUpdateAsync(varclsConfig);

                // Liberando o File para ser apagado
                clsDataGeral.funcReleaseBinary(varclsConfig, varXmlFilePath);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcTaskDownWithManifestAsync(FilialView pclsFilial, Event pclsEvent)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsBalanceService varclsBalanceService = new clsBalanceService();

            try
            {
                // Schedules a web-service XML download for the event's key with the argument 3;
                // ActionDone is set only when scheduling reports no error.
                varclsReturnFunc = await varclsScheduler.funcAddTasktoDownloadXmlWbsAsync(pclsFilial, pclsEvent.Chave, string.Empty, 3);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns without setting ActionDone when NFeDownCont is empty or there is no balance,
        /// which lets funcExecuteAsync fall back to the manifest-based download.
        /// </summary>
        private async Task<clsReturn> funcTaskDownWithoutManAsync(FilialView pclsFilial, Event pclsEvent)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsBalanceService varclsBalanceService = new clsBalanceService();

            try
            {
                // Tratando a configuração da EMpresa para agendamento
                if (clsFunction.IsEmpty(pclsFilial.NFeDownCont))
                {
                    return varclsReturnFunc;
                }

                // Verifica se possui saldo para planejar o agendamento
                var varBalance = await varclsBalanceService.funcGetBalanceAsync(clsBalanceService.consMetDowQuerySpec, true);

                // Faz a verificação se é necessáreio flegar o campo de saldo
                if (varBalance.HasBalance == false)
                {
                    // HasNoBalance tells the caller why nothing was scheduled, as opposed to an
                    // error.
                    varclsReturnFunc.HasNoBalance = true;
                    return varclsReturnFunc;
                }

                // Adicionando ao agendamento para o download
                varclsReturnFunc = await varclsScheduler.funcAddTaskToDownloadWithoutManAsync(pclsFilial, pclsEvent.Chave, string.Empty);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcSaveDocAsync(FilialView pclsFilial, Event pclsEvent)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Dummy event types have no document behind them, so nothing is saved.
                if (varclsDFeCodes.IsDummyEvent(pclsEvent.tpEvento))
                {
                    return varclsReturnFunc;
                }

                // A document already stored for this CNPJ and key is left untouched; only missing
                // documents are created.
                Document varclsDoc = await varclsDataDoc.funcGetItemByKeyAsync(pclsFilial.CNPJ, pclsEvent.Chave);
                if (varclsDoc != null)
                {
                    return varclsReturnFunc;
                }

                // The document is built from the access key alone, with the filial recorded as the
                // Toma party.
                varclsDoc = varclsDataDoc.funcGetDocFromKey(pclsFilial.CNPJ, pclsEvent.Chave);
                varclsDoc.TomaID = pclsFilial.CNPJ;
                varclsDoc.TomaNome = pclsFilial.Nome;

                Configuration varclsConfig = await (new clsDataConfig()).funcGetItemByKeyAsync("", true);
                intXmlObject varXmlObject = (new clsXmlFactory()).funcGetClassByKey(varclsConfig, pclsEvent.Chave, false);
                clsDocKeyOption varclsOption = new clsDocKeyOption();
                varclsOption.ParFilial = pclsFilial;
                varclsOption.ParRootKey = varclsDoc.Chave;
                varclsOption.ParDocData = varclsDoc;
                varclsOption.ParChannel = null;
                varclsOption.ParSkipEmit = true;  // Pula essa tentativa pois não irá encontrar o emitente na tabela de terceiros
                // The event's Agent becomes the document source, defaulting to "Manual" when
                // empty.
                varclsOption.ParDFeSource = pclsEvent.Agent;
                if (clsFunction.IsEmpty(varclsOption.ParDFeSource))
                    varclsOption.ParDFeSource = "Manual";
                await varXmlObject.funcSaveDocKeyAsync(varclsOption);
            }
            catch (Exception ex)
            {
                // Exceptions become an error message with code "999" instead of being rethrown, so
                // funcExecuteAsync can merge them via HasError.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", ex.Message, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Priority is the first "W" message, then the first "S" message, then the first message of
        /// any type; with no messages, cStat is left as it was. Because a non-empty cStat ends the
        /// search early, callers must clear it first, as funcExecuteAsync does. E.g. messages [E
        /// 100, S 135, W 200] give cStat 200.
        /// </summary>
        public Event funcGetStatus(Event pclsEvent, clsReturn pclsReturn)
        {
            // Primeiro verfica se existe somente warning
            foreach (clsMessage varItem in pclsReturn.Messages)
            {
                if (varItem.Type.Equals("W"))
                {
                    pclsEvent.cStat = varItem.Number;
                    pclsEvent.xMotivo = varItem.Message;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(pclsEvent.cStat))
            {
                return pclsEvent;
            }

            foreach (clsMessage varItem in pclsReturn.Messages)
            {
                if (varItem.Type.Equals("S"))
                {
                    pclsEvent.cStat = varItem.Number;
                    pclsEvent.xMotivo = varItem.Message;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(pclsEvent.cStat))
            {
                return pclsEvent;
            }

            foreach (clsMessage varItem in pclsReturn.Messages)
            {
                pclsEvent.cStat = varItem.Number;
                pclsEvent.xMotivo = varItem.Message;
                break;
            }
            return pclsEvent;
        }

        /// <summary>
        /// Looks in the in-memory DocList first with exact string Equals, then in storage, and
        /// finally returns an empty Document, so the result is never null.
        /// </summary>
        public async Task<Document> funcGetDocAsync(string pChave)
        {
            Document varDoc = null;

            if (EvtData.DocList != null)
                varDoc = EvtData.DocList.FirstOrDefault(r => r.Chave.Equals(pChave));
            if (varDoc == null)
                varDoc = await varclsDataDoc.funcGetItemByChaveAsync(pChave);
            if (varDoc == null)
                varDoc = new Document();

            return varDoc;
        }

        /// <summary>
        /// With an empty sequence, the stored event is found by key and type; otherwise by key,
        /// type and sequence. The initial new Event is always overwritten, and the lookup may
        /// return null.
        /// </summary>
        private async Task<Event> funcGetEventAsync(Event pclsEvent)
        {
            Event varclsEvent = new Event();
            if (clsFunction.IsEmpty(pclsEvent.nSeqEvento))
                varclsEvent = await varclsDataEvt.funcGetItemByChaveTpEventoAsync(pclsEvent.Chave, pclsEvent.tpEvento);
            else
                varclsEvent = await varclsDataEvt.funcGetItemByKeyAsync(pclsEvent.Chave, pclsEvent.tpEvento, pclsEvent.nSeqEvento);
            return varclsEvent;
        }

        /// <summary>
        /// An event counts as pending while its protocol is empty.
        /// </summary>
        public int funcTotalPendent()
        {
            return EvtData.EvtList.Count(r => clsFunction.IsEmpty(r.Protc));
        }
        public bool funcHasPendent()
        {
            bool varHasPend = false;

            if (EvtData.EvtList.Any(r => clsFunction.IsEmpty(r.Protc)))
                varHasPend = true;
            else
                varHasPend = false;

            return varHasPend;
        }

        /// <summary>
        /// Download takes precedence over status query, which takes precedence over the generic
        /// text, and the plural form is used when EvtList has more than one event; e.g. a status
        /// query over three events gives the plural status message.
        /// </summary>
        public string funcGetMessageSucess()
        {
            string varMessage = string.Empty;
            if (IsEvtDownload && EvtData.EvtList.Count > 1)
                varMessage= "Downloads realizados com sucesso !!!";
            else
            if (IsEvtDownload)
                varMessage = "Download realizado com sucesso !!!";
            else
            if (IsEvtStatusQuery && EvtData.EvtList.Count > 1)
                varMessage = "Consultas de status realizadas com sucesso !!!";
            else
            if (IsEvtStatusQuery)
                varMessage = "Consulta de status realizada com sucesso !!!";
            else
            if (EvtData.EvtList.Count > 1)
                varMessage = "Eventos registrados com sucesso !!!";
            else
                varMessage = "Evento registrado com sucesso !!!";


            return varMessage;
        }

        /// <summary>
        /// Walks the documents sorted by EmitID and adds a partner each time the ID differs from
        /// the previous one, so each distinct emitter is counted once. The first document of each
        /// run also has EmitID and EmitNome normalized in place.
        /// </summary>
        private bool funcHasMorePartners()
        {
            bool varHasPatners = false;

            var varDocList = EvtData.DocList.OrderBy(r => r.EmitID);

            string varEmitId = string.Empty;

            List<Partner> varclsPartnerList = new List<Partner>();
            foreach (Document varDoc in varDocList)
            {
                if (!clsFunction.IsEqual(varEmitId, varDoc.EmitID))
                {
                    varDoc.EmitID = clsFunction.funcGetValue(varDoc.EmitID, "");
                    varDoc.EmitNome = clsFunction.funcGetValue(varDoc.EmitNome, "");

                    varEmitId = varDoc.EmitID;

                    Partner varclsPartner = new Partner();
                    varclsPartner.ID = varDoc.EmitID;
                    varclsPartner.Name = varDoc.EmitNome;

                    varclsPartnerList.Add(varclsPartner);
                }
            }

            if (varclsPartnerList.Count > 1)
            {
                varHasPatners = true;
            }
            else
            {
                varHasPatners = false;
            }
            return varHasPatners;
        }
        /// <summary>
        /// Only these four codes require a reason; null or empty codes return false.
        /// </summary>
        public bool IsReasonMandatory(string pTpEvento)
        {
            if (string.IsNullOrEmpty(pTpEvento))
                return false;
            

            if (clsFunction.IsEqual(pTpEvento, "210240"))
            {
                return true;
            }
            if (clsFunction.IsEqual(pTpEvento, "210220"))
            {
                return true;
            }
            if (clsFunction.IsEqual(pTpEvento, "610110"))
            {
                return true;
            }
            if (clsFunction.IsEqual(pTpEvento, "203206"))
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// The code list decides first, and then any batch with more than one emitter forces false,
        /// because the e-mail is built for a single partner.
        /// </summary>
        public bool IsEmailMandatory(string pTpEvento)
        {
            bool varResultado = false;
            if (string.IsNullOrEmpty(pTpEvento))
                return false;

            // Manifestação
            if (clsFunction.IsEqual(pTpEvento, "210240"))
            {
                varResultado = true;
            }
            else if (clsFunction.IsEqual(pTpEvento, "210220"))
            {
                varResultado = true;
            }
            else if (clsFunction.IsEqual(pTpEvento, "210200"))
            {
                varResultado = true;
            }
            else if (clsFunction.IsEqual(pTpEvento, "610110"))
            {
                varResultado = true;
            }
            else if (clsFunction.IsEqual(pTpEvento, "610111"))
            {
                varResultado = true;
            }
            else if (clsFunction.IsEqual(pTpEvento, "203202"))
            {
                varResultado = true;
            }
            else if (clsFunction.IsEqual(pTpEvento, "203206"))
            {
                varResultado = true;
            }
            else
            {
                varResultado = false;
            }

            if (funcHasMorePartners() == true)
            {
                varResultado = false;
            }

            return varResultado;
        }

        /// <summary>
        /// Counts events whose type matches the full-download code that clsDFeCodes provides.
        /// </summary>
        public int funcGetDownXmlFullCount()
        {
            string varEvtDownloadXmlFull = varclsDFeCodes.GetEvtDownloadXmlFull();

            int varTotal = EvtData.EvtList.Count(r => clsFunction.IsEqual(r.tpEvento, varEvtDownloadXmlFull));

            return varTotal;
        }
        /// <summary>
        /// Same count as above, using the full status-query code.
        /// </summary>
        public int funcGetConsStaFullCount()
        {
            string varEvtConsStatusFull = varclsDFeCodes.GetEvtConsStatusFull();

            int varTotal = EvtData.EvtList.Count(r => clsFunction.IsEqual(r.tpEvento, varEvtConsStatusFull));

            return varTotal;
        }
        public void funcDelDocByKey(string pKey)
        {
            // Unlike funcDelDoc, this removes every document whose key matches, including
            // duplicates.
            EvtData.DocList.RemoveAll(r => clsFunction.IsEqual(r.Chave, pKey));
        }
    }
}
