/*
 * Runs the incoming CTe distribution scan for one branch. After the timing, certificate and
 * web-service checks, it loops, asking either the DFeIn API or the SEFAZ service for documents
 * after NSUCTe. Each answer is processed, and the round moves NSUCTe, CTeInNsuMax, LastScanCTe and
 * the status fields on the shared branch object, saving it every round. EventStatusProcess reports
 * progress at the start and after each kept round. In SEFAZ mode, a run that ended on 656 can then
 * fall back to the single-number queries of clsCTeConsNsu on the same branch, and SEFAZ batch
 * downloads are planned last.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCTeDistIn : clsAbsDFeService, intDocScan
    {
        private clsDFeWebService _clsApiService;
        /// <summary>
        /// Besides naming the scan in progress events, this title forms the keys of the status code
        /// and description values, so changing it changes those keys.
        /// </summary>
        private string _ScanTitle = "CTes de Entrada";

        public clsCTeDistIn(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Nothing is done when GetCTeAndEvent is empty. Each round reads NSUCTe, fetches and
        /// processes an answer in a worker task, and stores the status on the branch. It then
        /// decides whether to repeat, updates the progress counters, reports progress, moves NSUCTe
        /// and the scan dates, saves the branch and decides whether to exit.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFinal = new clsReturn();
            clsReturn varclsReturnRes = null;
            new clsTraceService();
            clsDFeDistInService varclsService = new clsDFeDistInService();
            clsDataFilial varclsDataFilial = new clsDataFilial();
            clsDataParameter varclsDataParam = new clsDataParameter();

            if (clsFunction.IsEmpty(_Filial.GetCTeAndEvent))
            {
                return varclsReturnFinal;
            }

            // Verifica se ainda podemos executar a rotina
            if (clsFunction.IsEmpty(_Filial.CTeInFirstScan))
            {
                // The LastScanCTe interval applies only when CTeInFirstScan is empty, while the
                // ScanCTeFault check below always applies. Either check coming back without
                // ActionDone ends the call with that result.
                varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, _Filial.LastScanCTe, _ScanTitle);

                if (!varclsReturnFinal.ActionDone) return varclsReturnFinal;
            }

            varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, _Filial.ScanCTeFault, _ScanTitle);

            if (!varclsReturnFinal.ActionDone) return varclsReturnFinal;

            varclsReturnFinal = await funcSetCertificateAsync(_Filial, false, false);

            if (varclsReturnFinal.HasMessage()) return varclsReturnFinal;

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            varclsReturnRes = await _clsApiService.funcGetWebServiceAsync("CTeDistribuicaoDFe", _Filial.Estado, "CTe");
            if (varclsReturnRes.HasMessage()) return varclsReturnRes;

            WebService varclsWebService = varclsReturnRes.GetObject<WebService>("WebService");


            // This is the starting point handed to funcGetNumbers, and it is replaced each round
            // by the NSU_FirstOne that call returns.
            long varFirstNSU = clsFunction.funcConvStrToLong(_Filial.NSUCTe);

            EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs();
            varArguments.ScanFilial = _Filial;
            varArguments.ScanType = _ScanTitle;
            varArguments.Starting = true;
            varArguments.ScanTaskAction = pclsTaksAction;

            OnEventStatusProcess(varArguments);

            string varBatchNumber = string.Empty;

            if (pclsTaksAction != null) varBatchNumber = pclsTaksAction.BatchNum;

            bool varMustUseDFeInApi = await funcMustUseDFeInApiAsync("CTe");

            // Cleared first so a status from an earlier run does not remain. Each round then sets
            // them from the values the worker copied out.
            _Filial.CTeInStCode = string.Empty;
            _Filial.CTeInStDesc = string.Empty;

            bool varExitLoop = false;
            int varRepeatCount = 0;
            long varUltNSU = 0;
            long varMaxNSU = 0;

            while (!varExitLoop)
            {
                try
                {
                    varArguments.TimeBeforeAction = DateTime.Now;

                    // Read again each round, so every request starts where the previous round left
                    // NSUCTe.
                    long varLstNSU = clsFunction.funcConvStrToInt(_Filial.NSUCTe);

                    string varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                    XmlDocument varDocResponse = null;

                    string varNumDoc = string.IsNullOrEmpty(_Filial.CNPJ) ? string.Empty : _Filial.CNPJ;

                    // The worker copies these keyed values straight into varclsReturnFinal. Its
                    // own return is replaced by the funcProcessNSUListAsync result, so that return
                    // is not where the round's status is kept.
                    string varCTeCodeParam = this._ScanTitle + "InStCode" + varNumDoc;
                    string varCTeDescParam = this._ScanTitle + "InStDesc" + varNumDoc;

                    clsReturn varclsReturnTask = await Task.Run(async () =>
                    {
                        clsReturn varclsReturnFunc = new clsReturn();

                        try
                        {
                            // In API mode, funcGetListAsync asks for documents after varLstNSU.
                            // Otherwise, a distNSU request carrying NSUCTe goes to SEFAZ. Both
                            // paths read the answer from the DocResponse value.
                            if (varMustUseDFeInApi)
                            {
                                varclsReturnFunc = await funcCheckWebApiConfigAsync(true);
                                if (varclsReturnFunc.HasMessage()) return varclsReturnFunc;

                                varclsReturnFunc = await varclsService.funcGetListAsync(_Filial.CNPJ, "CTe", varLstNSU);
                                if (varclsReturnFunc.HasError) return varclsReturnFunc;
                            }
                            else
                            {
                                varclsReturnFunc = funcGenerateXML(varclsWebService);
                                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                                XmlDocument varDocRequest = varclsReturnFunc.GetObject<XmlDocument>("DocRequest");

                                varclsReturnFunc = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);

                                if (varclsReturnFunc.HasError) return varclsReturnFunc;
                            }

                            varDocResponse = varclsReturnFunc.GetObject<XmlDocument>("DocResponse");

                            clsReturn varReturn = await _clsApiService.funcDistInProcessResultAsync(varDocResponse, varclsReturnFunc, _ScanTitle, varBatchNumber, _Filial.CNPJ);

                            varclsReturnFinal.AddValue(new clsValue(varCTeCodeParam, varReturn.GetValue(varCTeCodeParam)));
                            varclsReturnFinal.AddValue(new clsValue(varCTeDescParam, varReturn.GetValue(varCTeDescParam)));

                            varclsReturnFunc.AddRange(varReturn);

                            varclsReturnFunc = await _clsApiService.funcProcessNSUListAsync(varReturn, "CTe", varLstNSU, !varMustUseDFeInApi);

                            varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                            clsReturn varReturnApi = await _clsApiService.funcPostResultToApiAsync(varDocResponse, "CTe", varLstNSU, varLastScan, !varMustUseDFeInApi);

                            // API posting results are added only for an admin. The post is still
                            // made in both modes, with a flag telling it which mode produced the
                            // response.
                            if (clsFunction.IsAdmin) varclsReturnFunc.AddRange(varReturnApi);

                        }
                        catch (Exception exceptionTask)
                        {
                            varclsReturnFunc.AddException(exceptionTask);
                        }

                        return varclsReturnFunc;
                    });

                    _Filial.CTeInStCode = varclsReturnFinal.GetValue(varCTeCodeParam);
                    _Filial.CTeInStDesc = varclsReturnFinal.GetValue(varCTeDescParam);

                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

                    List<string> varListToClear = new List<string>() { varCTeCodeParam, varCTeDescParam };

                    // The status values are removed from both returns once stored on the branch,
                    // so AddRange does not carry them into the final result.
                    varclsReturnTask.ClearValues(varListToClear);
                    varclsReturnFinal.ClearValues(varListToClear);

                    // The ScanCTeFault stamp is what the ScanCTeFault interval check at the start
                    // of later runs measures from.
                    if (varclsReturnTask.funcHasNumber("656")) _Filial.ScanCTeFault = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                    // A result that funcIsToRepeat flags is dropped and the round is run again,
                    // skipping the save and exit checks below. This happens only while the counter
                    // is at most 5. Starting from 0, that allows six reruns in a row before the
                    // result is kept.
                    if (clsFunction.funcIsToRepeat(varclsReturnTask) && varRepeatCount <= 5)
                    {
                        varRepeatCount++;
                        continue;
                    }
                    else
                        varclsReturnFinal.AddRange(varclsReturnTask);

                    // An error in the kept result ends the whole call here, before the NSU update,
                    // the single-number fallback and the batch planning.
                    if (varclsReturnFinal.HasError) return varclsReturnFinal;

                    long varUltNSUXml = clsFunction.funcConvStrToLong(varclsReturnTask.GetValue("ultNSU"));

                    // Any progress resets the repeat counter. A last number that does not go up,
                    // or a maximum that goes down, counts toward the cap of more than 5.
                    if (varUltNSUXml > varUltNSU)
                    {
                        varUltNSU = varUltNSUXml;
                        varRepeatCount = 0;
                    }
                    else
                        varRepeatCount++;

                    long varMaxNSUXml = clsFunction.funcConvStrToLong(varclsReturnTask.GetValue("maxNSU"));

                    if (varMaxNSUXml > varMaxNSU)
                    {
                        varMaxNSU = varMaxNSUXml;
                        varRepeatCount = 0;
                    }
                    else if (varMaxNSUXml < varMaxNSU)
                        varRepeatCount++;

                    varArguments.TimeAfterAction = DateTime.Now;
                    varArguments.Starting = false;
                    varArguments.ScanReturn = varclsReturnFinal;

                    varArguments = funcGetNumbers(varArguments, varFirstNSU, varUltNSU, varMaxNSU);

                    varFirstNSU = varArguments.NSU_FirstOne;

                    OnEventStatusProcess(varArguments);

                    // Example: a round reporting ultNSU 50 and maxNSU 200 leaves the flag false,
                    // and one reporting 200 and 200 sets it. The caught-up and 137 blocks below
                    // can override this.
                    varExitLoop = (varMaxNSU <= varUltNSU);

                    if (varMaxNSUXml > 0) _Filial.CTeInNsuMax = varMaxNSUXml.ToString();

                    // NSUCTe moves only past the number read at the start of the round, and only
                    // when the service sent both numbers. A 138 moves it whenever the tracked last
                    // number is higher.
                    if (varUltNSU > varLstNSU && varUltNSUXml > 0 && varMaxNSUXml > 0)
                        _Filial.NSUCTe = varUltNSU.ToString();

                    if (varclsReturnTask.funcHasNumber("138") && varUltNSU > varLstNSU)
                        _Filial.NSUCTe = varUltNSU.ToString();

                    // In SEFAZ mode, reaching the maximum ends the scan and marks it finished:
                    // LastScanCTe is set and CTeInFirstScan cleared, so later runs go through the
                    // interval check. In API mode the loop continues with the counter raised. A
                    // caught-up round with no new last number adds 2, so the cap of more than 5
                    // ends it within a few rounds, unless a null response or 656 ends it first.
                    if (varUltNSUXml >= varMaxNSUXml && varUltNSUXml > 0 && varMaxNSUXml > 0)
                    {
                        _Filial.LastScanCTe = varLastScan.ToString();
                        _Filial.CTeInFirstScan = string.Empty;
                        varExitLoop = true;

                        if (varMustUseDFeInApi)
                        {
                            varExitLoop = false;
                            varRepeatCount++;
                        }
                    }

                    if (varclsReturnFinal.funcHasNumber("137"))
                    {
                        _Filial.LastScanCTe = varLastScan.ToString();
                        _Filial.CTeInFirstScan = string.Empty;
                        varExitLoop = true;

                        if (varMustUseDFeInApi)
                        {
                            varExitLoop = false;
                            varRepeatCount++;
                        }
                    }

                    // Saved before the exit checks, so a moved NSUCTe is kept however the loop
                    // ends.
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

                    if (varMustUseDFeInApi && varDocResponse == null) varExitLoop = true;

                    if (varclsReturnFinal.funcHasNumber("656")) varExitLoop = true;

                    if (varRepeatCount > 5) varExitLoop = true;

                    if (pclsTaksAction != null) varclsReturnFinal.ClearValues();
                }
                catch (Exception exception)
                {
                    // A failed round is recorded and counted toward the same cap as rounds without
                    // progress. Up to that cap, the loop keeps trying.
                    varclsReturnFinal.AddException(exception);
                    varRepeatCount++;
                    if (varRepeatCount > 5) varExitLoop = true;
                }
            }

            // Caso configurado para buscar NSU não lidos, busca
            string varnotScanNsuSeq = await varclsDataParam.funcGetAsync("NotScanNsuSeq", false, true, false);
            // The fallback runs only in SEFAZ mode, only when NotScanNsuSeq is empty, and only
            // after a 656. It gets this same branch object, so the NSUCTe this loop left is where
            // its single-number queries start.
            if (!varMustUseDFeInApi && (clsFunction.IsEmpty(varnotScanNsuSeq))
                                    && varclsReturnFinal.funcHasNumber("656"))
            {
                clsReturn varclsReturnNSU = await new clsCTeConsNsu(_Filial).funcExecuteAsync(varBatchNumber);

                if (clsFunction.IsAdmin) varclsReturnFinal.AddRange(varclsReturnNSU);
            }

            // programa os batchs da SEFAZ que deverão ser baixados
            clsBatchService clsBatchService = new clsBatchService();
            clsReturn varclsBatchReturn = await clsBatchService.funcPlanTaskRequestAsync(_Filial);

            // Only planning errors are added; any other planning result is dropped.
            if (varclsBatchReturn.HasError) varclsReturnFinal.AddRange(varclsBatchReturn);
            
            return varclsReturnFinal;
        }

        /// <summary>
        /// Builds the same distDFeInt request as clsCTeConsNsu.funcGenerateXML, but with
        /// distNSU/ultNSU holding NSUCTe. This asks for the documents after that number instead of
        /// one number. Example: NSUCTe "350" is sent as "000000000000350".
        /// </summary>
        private clsReturn funcGenerateXML(WebService pclsWebService)
        {
            clsReturn varclsReturn = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();

                XmlNode varEnvelope = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);

                XmlNode varBody = funcSetBody(varDocRequest, varEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);

                varBody = funcSetService(varDocRequest, varBody, pclsWebService.WBSTAG, pclsWebService.WBSACT);

                varBody = funcSetDadosMsg(varDocRequest, varBody, "cte", pclsWebService.WBSACT);

                XmlElement varDistNSU = varDocRequest.CreateElement("distDFeInt");

                varDistNSU.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/cte");
                varDistNSU.SetAttribute("versao", pclsWebService.WBSVRS);

                varBody.AppendChild(varDistNSU);

                varBody = varDistNSU;

                funcAddNode(varDocRequest, varBody, "tpAmb", pclsWebService.WBSENV);

                funcAddNode(varDocRequest, varBody, "cUFAutor", _Filial.Estado);

                string varCNPJ = clsFunction.funcGetValue(this._Filial.CNPJ, "");
                varCNPJ = clsFunction.funcClearSpecialCaracter(varCNPJ);

                if (varCNPJ.Length <= 11)
                    funcAddNode(varDocRequest, varBody, "CPF", varCNPJ);
                else
                    funcAddNode(varDocRequest, varBody, "CNPJ", varCNPJ);

                XmlElement varConsNSU = varDocRequest.CreateElement("distNSU");

                varBody.AppendChild(varConsNSU);

                varBody = varConsNSU;

                string varNSU = clsFunction.funcGetValue(_Filial.NSUCTe, "");
                varNSU = varNSU.PadLeft(15, '0');

                funcAddNode(varDocRequest, varBody, "ultNSU", varNSU);

                varclsReturn.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception exception)
            {
                varclsReturn.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para buscar os CTes na SEFAZ.", exception));
            }

            return varclsReturn;
        }

        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot cause a null reference.
            EventStatusProcessHandler handler = EventStatusProcess;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventStatusProcessHandler EventStatusProcess;

        /// <summary>
        /// This class offers no outgoing scan, and every call here throws.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction)
        {
            throw new NotSupportedException();
        }
    }
}
