/*
 * Polls the São Paulo NFC-e listing service for the keys of outgoing documents a branch has
 * issued. It walks time windows from a stored checkpoint up to now, and for each key it saves a
 * record and starts a download of its XML. funcExecuteAsync checks whether the run should go ahead
 * and computes the date range. Then, for each window, it calls funcGenerateXML, sends the web
 * request and passes the response to funcProcessResultAsync, which calls funcDownloadXmlAsync for
 * each key found. Progress reaches subscribers through one shared EventStatusProcessEventArgs that
 * is changed and raised again at each step. After each completed window the branch's
 * LastScanNFCeOut checkpoint is written back, so a later run resumes from there.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFCeDistOutSaoPaulo : clsAbsDFeService, intDocScan
    {
        private string _ScanTitle = "NFCes de Saída : São Paulo";
        private clsDataFilial _clsDataFilial = new clsDataFilial();
        private clsDataEvent _clsDataEvent = new clsDataEvent();
        private clsEventTemplate _clsEventTemplate = new clsEventTemplate();
        private clsDocEventFactory _clsEvtFactory = new clsDocEventFactory();
        /// <summary>
        /// One instance is reused for every progress report of a run, so handlers always get the
        /// same object with whatever fields the latest step set. Fields such as ScanReturn and
        /// DFe_LastLoad stay set from earlier raises until they are overwritten.
        /// </summary>
        private EventStatusProcessEventArgs _clsArguments = new EventStatusProcessEventArgs();

        /// <summary>
        /// Keeps the branch plus a clone taken at construction; the clone is passed along with the
        /// modified branch each time the checkpoint is saved.
        /// </summary>
        public clsNFCeDistOutSaoPaulo(data.fiscal.io.FilialView pFilial)
        {
            _Filial = pFilial;

            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Returns an empty result, with no messages, when any check below skips the run. Errors
        /// from building, requests or saving end the run early and are returned, and any unexpected
        /// exception is caught and added to the result rather than thrown.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Validação de UF        
                if (clsFunction.IsEqual(_Filial.Estado, "35") == false)
                {
                    // The scan runs only for branches whose Estado equals "35"; other branches
                    // leave without a message.
                    return varclsReturnFunc;
                }

                //Validação de Configuração
                if (clsFunction.IsEmpty(_Filial.GetNFCeOutAndEvent))
                {
                    return varclsReturnFunc;
                }

                //Verificação de processamento
                string varFeatType01 = await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocNFCeOut);
                string varFeatType02 = await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocCFeOut);
                // The run is skipped only when both feature types contain LOCK; one lock alone
                // does not stop it.
                if (clsFunction.Contains(varFeatType01, "LOCK") && clsFunction.Contains(varFeatType02, "LOCK"))
                {
                    return varclsReturnFunc;
                }

                //Verificando se está no horário : Não está em primeira consulta
                if (clsFunction.IsEmpty(_Filial.NFCeOutFirstScan) == true && clsSrvGeral.funcIsTimeToScan(_Filial.DFeOutTimerScan, _Filial.LastScanNFCeOut) == false)
                {
                    // The timer is consulted only when NFCeOutFirstScan is empty; while a first
                    // scan is pending, the run goes ahead regardless of DFeOutTimerScan and
                    // LastScanNFCeOut.
                    return varclsReturnFunc;
                }

                //Disparando evento de processamento 
                _clsArguments.ScanFilial = _Filial;
                _clsArguments.ScanType = _ScanTitle;
                _clsArguments.Starting = true;
                _clsArguments.ScanTaskAction = pclsTaksAction;
                _clsArguments.DatePercent = true;
                OnEventStatusProcess(_clsArguments);
                _clsArguments.Starting = false;
                _clsArguments.Message = "Verificando parâmetros de busca";
                OnEventStatusProcess(_clsArguments);

                //Validação de Requisitos
                varclsReturnFunc = await this.funcCheckWebApiConfigAsync(false);
                // Any message from the Web API configuration check aborts the run, not only an
                // error.
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }

                //Definindo Serviço para a UF
                clsDFeWebService varclsApiService = new clsDFeWebService(_Filial, _Certificado);

                _clsArguments.TimeBeforeAction = DateTime.Now;

                //Variaveis para remessa de arquivos na Sefaz
                string varBatchNumber = String.Empty;
                if (pclsTaksAction != null)
                {
                    varBatchNumber = pclsTaksAction.BatchNum;
                }

                if (clsFunction.IsEmpty(varBatchNumber))
                {
                    varBatchNumber = clsFunction.funcGetBatchGuid();
                }

                // The batch number comes from the task action, or from funcGetBatchGuid when there
                // is none or it is empty, and it always gets the suffix -65. For example, a task
                // batch "B7" becomes "B7-65". This value is handed to every save and download in
                // this run.
                varBatchNumber += "-65";

                DateTime varStartDate = clsFunction.funcGetDateTime(_Filial.FirstScanNFCeOut);
                // A pending first scan starts at FirstScanNFCeOut; otherwise the run resumes at
                // the LastScanNFCeOut checkpoint.
                if (clsFunction.IsEmpty(_Filial.NFCeOutFirstScan))
                {
                    varStartDate = clsFunction.funcGetDateTime(_Filial.LastScanNFCeOut);
                }

                // The start is never more than 99 days back: a checkpoint 150 days old is moved up
                // to now minus 99 days.
                if (varStartDate < DateTime.Now.AddDays(-99))
                {
                    varStartDate = DateTime.Now.AddDays(-99);
                }

                DateTime varEndOfDate = DateTime.Now;

                // With the flag NFCeOutLastScan, the first scan ends at LastScanNFCeOut; later runs,
                // which start there, scan up to now.
                if (!clsFunction.IsEmpty(_Filial.NFCeOutLastScan) && !clsFunction.IsEmpty(_Filial.NFCeOutFirstScan))
                {
                    varEndOfDate = clsFunction.funcGetDateTime(_Filial.LastScanNFCeOut);
                }

                _clsArguments.Message = "Iniciando a busca de documentos fiscais";
                OnEventStatusProcess(_clsArguments);

                clsReturn varclsReturnWBS = await varclsApiService.funcGetWebServiceAsync("NFCeOutListSaoPaulo", _Filial.Estado, "NFCe");
                if (varclsReturnWBS.HasMessage())
                {
                    return varclsReturnWBS;
                }

                data.fiscal.io.WebService varclsWebService = varclsReturnWBS.GetObject<WebService>("WebService");

                _clsArguments.DFe_FirstOne = varStartDate;
                _clsArguments.DFe_MaxInGov = varEndOfDate;

                DateTime varDateBegin = varStartDate;
                DateTime varTodayDate = DateTime.Now;
                Boolean varExitLoop = false;
                DateTime varDateEndOf = varDateBegin;
                // Each window starts at 60 minutes and is reset to 60 after every completed
                // window.
                int varTotalMinutes = 60;

                while (varExitLoop == false)
                {
                    // The loop ends once the window start reaches the end of the range; if the
                    // start is already at or past it, no request is sent at all.
                    if (varDateBegin >= varEndOfDate)
                    {
                        break;
                    }

                    varDateEndOf = varDateBegin.AddMinutes(varTotalMinutes);
                    if (varDateEndOf > varEndOfDate)
                    {
                        varDateEndOf = varEndOfDate;
                    }
                    // The window is cut at the range end and at the time the loop started. For
                    // example, begin 10:30 with end 11:00 gives a 30-minute window instead of 60.
                    if (varDateEndOf > varTodayDate)
                    {
                        varDateEndOf = varTodayDate;
                    }

                    clsReturn varclsRetWindow = new clsReturn();
                    Boolean varExitScan = false;
                    // Retries the same window until the response is accepted, the window can
                    // shrink no further, or a step fails. A failed XML build or request breaks out
                    // with its errors already added to the overall result.
                    while (varExitScan == false)
                    {
                        string varMessagePeriod = string.Format("[ {0:dd.MM hh:mm} e {1:dd.MM hh:mm} ]", varDateBegin, varDateEndOf);
                        _clsArguments.Message = varMessagePeriod + " Buscando documentos fiscais";
                        OnEventStatusProcess(_clsArguments);

                        //Montando Arquivo XML
                        clsReturn varclsArqXmlRet = funcGenerateXML(varclsWebService, varDateBegin, varDateEndOf);
                        if (varclsArqXmlRet.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsArqXmlRet);
                            break;
                        }

                        XmlDocument varDocRequest = varclsArqXmlRet.GetObject<XmlDocument>("DocRequest");

                        //Fazendo Request
                        clsReturn varclsRetRequest = await varclsApiService.funcRequestAsync(varDocRequest, varclsWebService);
                        if (varclsRetRequest.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsRetRequest);
                            break;
                        }

                        XmlDocument varDocResposta = varclsRetRequest.GetObject<XmlDocument>("DocResponse");

                        // The results of every window build up in varclsReturnFunc, while
                        // varclsRetWindow keeps only the latest response for the checks after the
                        // inner loop.
                        clsReturn varclsRetActions = await this.funcProcessResultAsync(varDocResposta, varBatchNumber);

                        varclsReturnFunc.AddRange(varclsRetActions);
                        varclsRetWindow = varclsRetActions;
                        if (varclsRetRequest.HasError)
                        {
                            break;
                        }

                        // Code 101 shrinks the window: 60, 30, 15 minutes and so on, keeping the
                        // same start. Halving stops once the window is down to 1 minute.
                        if (varclsRetActions.HasValue("101") && varTotalMinutes > 1)
                        {
                            // Integer halving gives 30, 15, 7, 3 and then 1, so one window is
                            // requested at most six times.
                            varTotalMinutes = varTotalMinutes / 2;
                            varDateEndOf = varDateBegin.AddMinutes(varTotalMinutes);
                        }
                        else
                        {
                            varExitScan = true;
                            break;
                        }
                    }

                    // Errors or warnings from any window end the run here, before the checkpoint
                    // is saved and before the follow-up task is planned. This includes a rejected
                    // cStat, which funcProcessResultAsync turns into a warning.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }

                    if (varclsReturnFunc.HasWarning)
                    {
                        return varclsReturnFunc;
                    }

                    //Não tem mais documentos para este período naquele dia
                    if (varclsReturnFunc.HasValue("656") == true)
                    {
                        varExitLoop = true;
                        break;
                    }

                    //Houve erro para fazer o request
                    if (varclsRetWindow.HasValue("100", "101", "107"))
                    {
                        varExitLoop = true;
                        break;
                    }

                    // The next window starts exactly where this one ended, so windows follow each
                    // other without gaps or overlap.
                    varDateBegin = varDateEndOf;

                    varTotalMinutes = 60;

                    _clsArguments.TimeAfterAction = DateTime.Now;
                    _clsArguments.Message = string.Empty;
                    _clsArguments.ScanReturn = varclsReturnFunc;
                    _clsArguments.DFe_LastLoad = varDateEndOf;
                    OnEventStatusProcess(_clsArguments);

                    // Clearing NFCeOutFirstScan makes later runs start from LastScanNFCeOut and
                    // subjects them to the timer again. The checkpoint is stored with seconds,
                    // while requests send minutes only.
                    _Filial.NFCeOutFirstScan = string.Empty;
                    string varLastScanDate = varDateEndOf.ToString("yyyy-MM-ddTHH:mm:ss");
                    _Filial.LastScanNFCeOut = varLastScanDate;
                    await this._clsDataFilial.funcUpdateAsync(_Filial, _FilialClone);

                    if (pclsTaksAction != null)
                    {
                        // Values are cleared only when a task action was given; without one,
                        // values from earlier windows stay in the overall result and are seen by
                        // later HasValue checks.
                        varclsReturnFunc.ClearValues();
                    }
                }

                //Adicionar mais uma tarefa para dentro de meia hora
                clsBatchService varclsBatchSvc = new clsBatchService();
                // Reached only when the loop ends without errors or warnings; a planning error is
                // added to the result, but the checkpoint already saved stays.
                clsReturn varclsRetPlan = await varclsBatchSvc.funcPlanTaskRequestAsync(_Filial);
                if (varclsRetPlan.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetPlan);
                }
            }
            catch (System.Exception ex)
            {
                // This also catches the NotImplementedException that funcProcessResultAsync throws
                // for a key with no XML class.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns one listing response into status messages, saved document keys and download
        /// attempts. It returns at the first key whose save or download reports an error; since the
        /// caller then skips the checkpoint, the same window is asked for again on a later run.
        /// </summary>
        private async Task<clsReturn> funcProcessResultAsync(XmlDocument pDocResponse, string pBatchNum)
        {
            clsXmlFactory varXMLFactory = new clsXmlFactory();
            clsReturn varclsReturnFunc = new clsReturn();
            clsDFeCodes varclsDFeCodes = new clsDFeCodes();

            Configuration varclsConfig = await funcGetConfigAsync();

            var varNodeField = _clsXmlHelper.Get(pDocResponse, "", "cStat", clsXmlHelper.enReturn.CONTENT);
            var varMessageField = _clsXmlHelper.Get(pDocResponse, "", "xMotivo", clsXmlHelper.enReturn.CONTENT);

            //Não retornado o status pela Sefaz
            if (pDocResponse == null)
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", "9999", "Informação não retornada pela SEFAZ"));
                return varclsReturnFunc;
            }

            //É retornado o erro com a tag cStat em casos de erro.
            if (varclsDFeCodes.IsStatusOKDFeDistSp(varNodeField))
            {
                varclsReturnFunc.AddMessage(new clsMessage("S", varNodeField, varMessageField));
            }
            else
            {
                varclsReturnFunc.AddMessage(new clsMessage("W", varNodeField, varMessageField));
                return varclsReturnFunc;
            }

            var varUlNFe = _clsXmlHelper.Get(pDocResponse, "", "dhEmisUltNfce", clsXmlHelper.enReturn.CONTENT);
            if (!clsFunction.IsEmpty(varUlNFe))
            {
                // The issue time of the last NFC-e is kept as a value only when the response has
                // one.
                varclsReturnFunc.AddValue("dhEmisUltNfce", varUlNFe);
            }

            List<string> varDocKeyList = new List<string>();

            var varkeyList = pDocResponse.GetElementsByTagName("chNFCe");
            // Each chNFCe element gives one key; the model derived from the key chooses the XML
            // class that saves it.
            foreach (XmlNode xNode in varkeyList)
            {
                Document varclsDoc = new Document();
                varclsDoc.Chave = clsFunction.funcGetValue(xNode.InnerXml);
                varclsDoc.Model = clsFunction.funcGetDFeModel(varclsDoc.Chave);

                varDocKeyList.Add(varclsDoc.Chave);

                intXmlObject varclsObjectXml = new clsXmlFactory().funcGetClassByKey(varclsConfig, varclsDoc.Chave, false);

                if (varclsObjectXml == null)
                {
                    // A key whose model has no class aborts the whole run through the caller's
                    // catch, not just this key.
                    throw new NotImplementedException("Factory não implementada. Chave " + varclsDoc.Chave);
                }

                clsDocKeyOption varOptDocKey = new clsDocKeyOption
                {
                    ParFilial = _Filial,
                    ParRootKey = varclsDoc.Chave,
                    ParNotStQuery = true,
                    ParDocData = varclsDoc,
                    ParDFeSource = "Sefaz",
                    ParBatchNum = pBatchNum
                };

                clsReturn varclsRetInsert = await varclsObjectXml.funcSaveDocKeyAsync(varOptDocKey);

                varclsReturnFunc.AddRange(varclsRetInsert.Messages);
                if (varclsReturnFunc.HasError)
                {
                    break;
                }

                // Each key is downloaded right after it is saved, one key at a time.
                clsReturn varclsRetDownload = await this.funcDownloadXmlAsync(varclsDoc, pBatchNum);
                if (varclsRetDownload.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetDownload);
                    break;
                }
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Does nothing for keys that already have a done event with code 959595; otherwise it runs
        /// a DownloadXmlWbs event through the class chosen for the document model. On failure it
        /// queues a task, but still returns the download errors, so the caller stops at this key.
        /// </summary>
        private async Task<clsReturn> funcDownloadXmlAsync(Document pclsDoc, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                Event varEvt = await _clsDataEvent.funcGetEventDoneAsync(pclsDoc.Chave, "959595");
                if (varEvt != null)
                {
                    return varclsReturnFunc;
                }

                Event varclsEvt = await _clsEventTemplate.GetAsync(_Filial, pclsDoc.Chave, enEvent.DownloadXmlWbs, string.Empty);

                varclsReturnFunc = await _clsEvtFactory.funcGetClass(pclsDoc.Model, _Filial, varclsEvt).funcExecuteAsync("", pBatchNum);
                if (varclsReturnFunc.HasError == false)
                {
                    return varclsReturnFunc;
                }

                //Adicionar tarefa para tentativa de ser baixada via WebServices Nacional
                clsTaskScheduler varclsTasker = new clsTaskScheduler();
                clsReturn varclsReturnTask = await varclsTasker.funcAddTasktoDownloadXmlWbsAsync(_Filial, pclsDoc.Chave, pBatchNum);
                if (varclsReturnTask.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTask);
                }
            }
            catch (System.Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the SOAP request for one listing window. Times are written to the minute, so
        /// seconds are dropped; for example, 10:30:45 is sent as 10:30. A build failure becomes an
        /// error message with code 999 instead of an exception.
        /// </summary>
        private clsReturn funcGenerateXML(data.fiscal.io.WebService pclsWebService, DateTime pDateStart, DateTime DateEndOf)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();
                XmlNode varNodeEnvel = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varNodeBody = funcSetBody(varDocRequest, varNodeEnvel, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varNodeBody = funcSetDadosMsg(varDocRequest, varNodeBody, "nfe", pclsWebService.WBSACT);

                XmlElement varDestNode = varDocRequest.CreateElement("nfceListagemChaves");
                varDestNode.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varDestNode.SetAttribute("versao", pclsWebService.WBSVRS);
                funcAddNode(varDocRequest, varDestNode, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varDocRequest, varDestNode, "dataHoraInicial", pDateStart.ToString("yyyy-MM-ddTHH:mm"));
                funcAddNode(varDocRequest, varDestNode, "dataHoraFinal", DateEndOf.ToString("yyyy-MM-ddTHH:mm"));

                varNodeBody.AppendChild(varDestNode);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para buscar as NFCes na SEFAZ São Paulo.", ex));
            }

            return varclsReturnFunc;
        }

        #region Event Status

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null invocation.
        /// </summary>
        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            EventStatusProcessHandler Handler = EventStatusProcess;
            if (Handler != null)
            {
                Handler(this, e);
            }
        }

        public event EventStatusProcessHandler EventStatusProcess;
        /// <summary>
        /// This is the intDocScan entry point; it forwards to funcExecuteAsync.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { return funcExecuteAsync(pclsTaskAction); }

        #endregion
    }
}
