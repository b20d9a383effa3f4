/*
 * Scans a branch's incoming and outgoing NFSe documents by NSU. funcExecuteAsync wraps
 * funcExecuteIntAsync, which first passes the scan-interval gates and loads the certificate and
 * web service settings. It then loops, and each pass requests documents from the stored NSU either
 * through the DFe API or straight from the web service. Each pass processes the response, updates
 * and saves the branch's NSU and scan times, and raises EventStatusProcess. The loop stops when
 * the NSU stops advancing, on codes 137 or 656, or after too many repeats, and a batch task is
 * then planned; an unretried error returns at once instead.
 */
using data.fiscal.io;
using plugin.fiscal.io;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFSeDistIn : clsAbsDFeService, intDocScan
    {
        #region ..: Variaveis :..

        /// <summary>
        /// Built once per run in funcExecuteIntAsync from the branch and its certificate, then
        /// shared by the request task and every result-processing call.
        /// </summary>
        private clsNFSeWebService _clsApiService;
        /// <summary>
        /// Title passed to the scan gates, result processing and status events.
        /// </summary>
        private string _ScanTitle = "NFSes de Entrada e Saída";

        #endregion

        #region ..: Construtor e Destruidor :..

        /// <summary>
        /// The clone is the baseline handed to funcUpdateAsync with the modified branch after each
        /// pass.
        /// </summary>
        public clsNFSeDistIn(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }
        #endregion

        #region ..: Events de Controle do Status :..

        public event EventStatusProcessHandler EventStatusProcess;
        /// <summary>
        /// This service offers no outgoing scan; callers use funcExecuteAsync.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { throw new NotSupportedException(); }
        #endregion

        #region ..: Métodos :..

        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsReturnFunc = await funcExecuteIntAsync(pclsTaksAction);

                // When the NFSe-in scan feature is marked LOCK, a non-admin still runs the scan
                // but gets the result back without messages.
                string strOperLock = await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocNFSeIn, true);
                if (clsFunction.Contains(strOperLock, "LOCK") && (!clsFunction.IsAdmin))
                {
                    varclsReturnFunc.ClearMessages();
                }

            }
            catch (Exception ex)
            {
                // Exceptions from the run or the feature lookup come back inside the result
                // instead of being thrown.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        private async Task<clsReturn> funcExecuteIntAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFinal = new clsReturn();
            clsDFeDistInService varclsService = new clsDFeDistInService();
            clsTraceService varclsTrace = new clsTraceService();
            clsDataFilial varclsDataFilial = new clsDataFilial();
            clsDataParameter varclsDataParameter = new clsDataParameter();

            // Branches not set to fetch NFSe get an empty result with ActionDone unset.
            if (clsFunction.IsEmpty(_Filial.GetNFSeAndEvent))
            {
                return varclsReturnFinal;
            }

            // The regular interval gate applies only once the first scan is over, which the code
            // marks when a 137 answer empties NFSeInFirstScan; the fault gate below always
            // applies.
            if (clsFunction.IsEmpty(_Filial.NFSeInFirstScan))
            {
                varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, _Filial.LastScanNFSe, _ScanTitle);
                if (!varclsReturnFinal.ActionDone)
                {
                    return varclsReturnFinal;
                }
            }

            // After a 656 answer ScanNFSeFault holds that time, so this gate holds back scans
            // until funcIsTimeToScanAsync allows them again.
            varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, _Filial.ScanNFSeFault, _ScanTitle);
            if (!varclsReturnFinal.ActionDone)
            {
                return varclsReturnFinal;
            }

            // Any certificate message stops the scan, not only errors, since HasMessage is
            // checked.
            varclsReturnFinal = await funcSetCertificateAsync(_Filial, false, false);
            if (varclsReturnFinal.HasMessage()) { return varclsReturnFinal; }

            _clsApiService = new clsNFSeWebService(_Filial, _Certificado);
            clsReturn varReturnWS = await _clsApiService.funcGetWebServiceAsync("NFSeDistribuicaoDFe", _Filial.Estado, "NFSe");

            if (varReturnWS.HasMessage()) { return varReturnWS; }

            WebService varclsWebService = varReturnWS.GetObject<WebService>("WebService");
            // Start NSU of the run, handed to funcGetNumbers and replaced by its NSU_FirstOne
            // after each pass.
            long varFirstNSU = clsFunction.funcConvStrToLong(_Filial.NSUNFSe);

            EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs();
            varArguments.ScanFilial = _Filial;
            varArguments.ScanType = _ScanTitle;
            varArguments.ScanTaskAction = pclsTaksAction;

            // The batch number tags processed results and stays empty when there is no task
            // action.
            string varBatchNumber = string.Empty;
            if (pclsTaksAction != null)
            {
                varBatchNumber = pclsTaksAction.BatchNum;
            }

            // Chosen once per run; the negated flag also tells the NSU-list and post-result calls
            // which source was used.
            bool varMustUseDFeInApi = await funcMustUseDFeInApiAsync("NFSe");
            bool varExitLoop = false;
            int varRepeatCount = 0;
            // Counts 137 answers while the API is used, so that path keeps going until a sixth
            // one.
            int var137Count = 0;

            while (!varExitLoop)
            {
                try
                {
                    varArguments.TimeBeforeAction = DateTime.Now;

                    // Each pass resumes from the NSU saved on the branch, which earlier passes
                    // advance.
                    long varLstNSU = clsFunction.funcConvStrToLong(_Filial.NSUNFSe);
                    // Reset on each pass, so the comparison below takes any non-negative ultNSU
                    // and resets the repeat count.
                    long varUltNSU = 0;

                    var varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                    System.Xml.XmlDocument varDocResponse = null;

                    // Runs on a thread-pool task; exceptions inside are caught into the returned
                    // object, so they reach the retry and error checks below rather than the outer
                    // catch.
                    clsReturn varReturnCallApiResult = await Task.Run(async () =>
                    {
                        clsReturn varclsReturnFunc = new clsReturn();
                        try
                        {
                            if (varMustUseDFeInApi)
                            {
                                varclsReturnFunc = await funcCheckWebApiConfigAsync(true);
                                if (varclsReturnFunc.HasMessage()) { return varclsReturnFunc; }

                                varclsReturnFunc = await varclsService.funcGetListAsync(_Filial.CNPJ, "NFSe", varLstNSU);
                                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }

                            }
                            else
                            {
                                // Example: a WBSADR ending in /dfe with NSU 100 for a CNPJ branch
                                // gives .../dfe/100?cnpjConsulta= followed by the CNPJ.
                                string fullwebserviceAdr = string.Format("{0}/{1}", varclsWebService.WBSADR, varLstNSU);
                                if (clsFunction.IsEqual(_Filial.TipoDoc, "CPF", true))
                                {
                                    fullwebserviceAdr += "?cpfConsulta=" + _Filial.CNPJ;
                                }
                                else
                                {
                                    fullwebserviceAdr += "?cnpjConsulta=" + _Filial.CNPJ;
                                }

                                varclsReturnFunc = await _clsApiService.funcRequestAsync(fullwebserviceAdr, varclsWebService, "");
                                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                            }

                            // The same response XML feeds result processing and the post to the
                            // API.
                            varDocResponse = varclsReturnFunc.GetObject<System.Xml.XmlDocument>("DocResponse");

                            clsReturn varclsMsgRetNFSe = await _clsApiService.funcDistInProcessResultAsync(varDocResponse, _ScanTitle, varBatchNumber);
                            varclsReturnFunc.AddRange(varclsMsgRetNFSe);

                            // From here varclsReturnFunc holds the NSU-list outcome, which
                            // supplies ultNSU and the return codes read after the task.
                            varclsReturnFunc = await _clsApiService.funcProcessNSUListAsync(varclsMsgRetNFSe, "NFSe", varLstNSU, !varMustUseDFeInApi);

                            varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                            // Messages from the post surface only for admins.
                            clsReturn varReturnPostResultToApi = await _clsApiService.funcPostResultToApiAsync(varDocResponse, "NFSe", varLstNSU, varLastScan, !varMustUseDFeInApi);
                            if (clsFunction.IsAdmin)
                            {
                                varclsReturnFunc.AddRange(varReturnPostResultToApi);
                            }

                            // INTERNALSERVERERROR messages are dropped before the result leaves
                            // the task.
                            varclsReturnFunc.ClearMessages("INTERNALSERVERERROR");
                        }
                        catch (Exception ex)
                        {
                            varclsReturnFunc.AddException(ex);
                        }

                        return varclsReturnFunc;
                    }
                    );

                    varclsReturnFinal.AddRange(varReturnCallApiResult);

                    // Code 656 stores the fault time for the gate at the start and ends the loop
                    // further down.
                    if (varclsReturnFinal.funcHasNumber("656"))
                    {
                        _Filial.ScanNFSeFault = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    }

                    // Retries while the count is 0 through 5, so at most six retries; the branch
                    // NSU is unchanged, so the same request is repeated, and continue skips the
                    // save and status event.
                    if (clsFunction.funcIsToRepeat(varReturnCallApiResult) && (varRepeatCount <= 5))
                    {
                        varRepeatCount += 1;
                        varclsReturnFinal.Clear();
                        continue;
                    }
                    else
                    {
                        // An error that is not retried returns at once, without saving this pass
                        // or planning the batch task.
                        if (varclsReturnFinal.HasError)
                        {
                            return varclsReturnFinal;
                        }
                    }

                    long varMaxNSU = clsFunction.funcConvStrToLong(varReturnCallApiResult.GetValue("ultNSU"));

                    //VErifica se houve algum NSU retornado
                    if (varMaxNSU >= varUltNSU)
                    {
                        varUltNSU = varMaxNSU;
                        varRepeatCount = 0;
                    }
                    else
                    {
                        varRepeatCount += 1;
                    }

                    varArguments.TimeAfterAction = DateTime.Now;
                    varArguments.Starting = false;
                    varArguments.ScanReturn = varclsReturnFinal;
                    // The status arguments get the run's first NSU and this pass's ultNSU; the
                    // first NSU is read back so it carries over to later passes.
                    varArguments = funcGetNumbers(varArguments, varFirstNSU, varUltNSU, varUltNSU);
                    varFirstNSU = varArguments.NSU_FirstOne;
                    OnEventStatusProcess(varArguments);

                    // Example: stored NSU 100 and ultNSU 150 keep the loop going and store 150;
                    // the next pass starts at 150, and if it gets 150 back the loop ends.
                    varExitLoop = varUltNSU <= varLstNSU;

                    // The NSU is stored only when it moved forward and is positive.
                    if ((varUltNSU > varLstNSU) && varMaxNSU > 0)
                    {
                        _Filial.NSUNFSe = varUltNSU.ToString();
                    }

                    if ((varReturnCallApiResult.funcHasNumber("138")) && varUltNSU > varLstNSU)
                    {
                        _Filial.NSUNFSe = varUltNSU.ToString();
                    }

                    // Motivo 137 tempo retornado pela sefaz deve ser respeitado
                    if (varclsReturnFinal.funcHasNumber("137"))
                    {
                        // The scan time is kept for the interval gate, and the first-scan flag is
                        // cleared so that gate applies from now on. Without the API the loop stops
                        // here; with it, each 137 also counts as a repeat, so the repeat limit can
                        // stop it first.
                        _Filial.LastScanNFSe = varLastScan.ToString();
                        _Filial.NFSeInFirstScan = string.Empty;

                        varExitLoop = true;

                        if (varMustUseDFeInApi)
                        {
                            var137Count += 1;
                            varExitLoop = var137Count > 5;
                            varRepeatCount += 1;
                        }
                    }

                    // Branch changes such as the NSU and scan times are saved every pass, with the
                    // clone as the reference.
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

                    if (varMustUseDFeInApi && (_clsApiService == null))
                    {
                        varExitLoop = true;
                    }

                    if (varclsReturnFinal.funcHasNumber("656"))
                    {
                        varExitLoop = true;
                    }

                    // Also reached through repeated 137 answers or an ultNSU below zero.
                    if (varRepeatCount > 5)
                    {
                        varExitLoop = true;
                    }

                    // With a task action, values gathered in the accumulated result are cleared
                    // each pass, while its messages remain.
                    if (pclsTaksAction != null)
                    {
                        varclsReturnFinal.ClearValues();
                    }
                }
                catch (Exception ex)
                {
                    // The exception is recorded and the loop goes on with the exit flag as last
                    // set.
                    varclsReturnFinal.AddException(ex);
                }
            }

            clsBatchService varclsBatchService = new clsBatchService();
            // Only planning errors are added; otherwise the scan result is returned unchanged.
            clsReturn varReturnPlanTaskRequest = await varclsBatchService.funcPlanTaskRequestAsync(_Filial);
            if (varReturnPlanTaskRequest.HasError)
            {
                varclsReturnFinal.AddRange(varReturnPlanTaskRequest);
            }

            return varclsReturnFinal;
        }

        // Wrap the event invocation inside the OnEventStatusProcess method.
        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // Copying to a local means a handler removed between the check and the call cannot
            // cause a null invocation.
            EventStatusProcessHandler statusProcess = EventStatusProcess;

            if (statusProcess != null)
            {
                statusProcess(this, e);
            }
        }
        #endregion
    }
}
