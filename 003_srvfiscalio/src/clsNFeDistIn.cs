/*
 * Downloads incoming NFe documents for one branch by walking the distribution NSU sequence, either
 * through SOAP requests built here or through a web API list, and keeps the branch's NSU, max NSU,
 * scan timestamps and status text up to date. funcExecuteAsync either hands the whole run to
 * clsNFeDistInBot or calls funcExecuteInternalAsync. That method checks scan timing and the
 * certificate, resolves the NFeDistribuicaoDFe endpoint, then loops request, process and persist
 * passes until the NSU catches up or a stop condition is met. After the loop, replies carrying
 * number 656 can move the run to the bot or to clsNFeConsNsu, and a batch plan request follows
 * unless the run returned early. Progress goes out through EventStatusProcess after each completed
 * pass.
 */
using data.fiscal.io;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFeDistIn : clsAbsDFeService, intDocScan
    {
        /// <summary>
        /// Raised once per completed loop pass with timing, NSU figures and the accumulated result;
        /// see OnEventStatusProcess.
        /// </summary>
        public event EventStatusProcessHandler EventStatusProcess;
        /// <summary>
        /// Only the incoming scan is supported, so asking for the outgoing scan throws
        /// NotSupportedException.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { throw new NotSupportedException(); }
        /// <summary>
        /// Used both as the progress label and as the prefix of the per-CNPJ status keys built in
        /// each loop pass.
        /// </summary>
        string _ScanTitle = "NFes de Entrada";
        /// <summary>
        /// Created in funcExecuteInternalAsync once the certificate is set; every request, result
        /// processing and API post in the loop goes through it.
        /// </summary>
        clsDFeWebService _clsApiService;

        public clsNFeDistIn(data.fiscal.io.FilialView pFilial)
        {
            _Filial = pFilial;
            // The clone is taken before any change, so the branch as it was at construction goes
            // with the edited branch into each funcUpdateAsync call.
            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Returns an empty result when GetNFeAndEvent is empty, so no scan runs. With GetNFeInBot
        /// equal to "002" the bot scanner does the whole job and the SEFAZ loop is skipped. Any
        /// exception is folded into the returned result rather than thrown.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (clsFunction.IsEmpty(_Filial.GetNFeAndEvent))
                    return varclsReturnFunc;

                if (clsFunction.IsEqual(_Filial.GetNFeInBot, "002"))
                {
                    clsNFeDistInBot varclsScanBot = new clsNFeDistInBot(_Filial);
                    varclsReturnFunc = await varclsScanBot.funcExecuteAsync(pclsTaksAction);
                    return varclsReturnFunc;
                }

                varclsReturnFunc = await funcExecuteInternalAsync(pclsTaksAction);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Early returns happen when a timing check reports ActionDone false, when setting the
        /// certificate or finding the endpoint leaves any message, or when a merged pass result has
        /// an error. Each of these skips the bot, NSU-sequence and plan steps after the loop.
        /// </summary>
        async Task<clsReturn> funcExecuteInternalAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFinal = new clsReturn();
            clsDFeDistInService varclsService = new clsDFeDistInService();
            clsTraceService varclsTraceService = new clsTraceService();

            clsDataFilial varclsDataFilial = new clsDataFilial();
            clsDataParameter varclsDataParam = new clsDataParameter();


            if (clsFunction.IsEmpty(_Filial.GetNFeAndEvent))
                return varclsReturnFinal;

            // While NFeInFirstScan is empty, the time since LastScanNFe gates the run; while it
            // holds a value that check is skipped. The ScanNFeFault gate below applies in both
            // cases, and that field is stamped whenever a pass returns number 656.
            if (clsFunction.IsEmpty(_Filial.NFeInFirstScan))
            {
                varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, _Filial.LastScanNFe, _ScanTitle);
                if (!varclsReturnFinal.ActionDone)
                    return varclsReturnFinal;
            }

            varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, _Filial.ScanNFeFault, _ScanTitle);
            if (!varclsReturnFinal.ActionDone)
                return varclsReturnFinal;

            //verifica se certificado está válido
            varclsReturnFinal = await funcSetCertificateAsync(_Filial);
            // Any message, not only an error, stops the scan here.
            if (varclsReturnFinal.HasMessage())
                return varclsReturnFinal;

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);
            //buscar os endereçoes de servico na receita
            clsReturn varclsReturn = await _clsApiService.funcGetWebServiceAsync("NFeDistribuicaoDFe", _Filial.Estado, "NFe");
            if (varclsReturn.HasMessage())
                return varclsReturn;

            WebService varclsWebService = varclsReturn.GetObject<WebService>("WebService");

            // NSU the run started from; funcGetNumbers may replace it after each pass.
            long varFirstNSU = clsFunction.funcConvStrToLong(_Filial.NSUNFe);
            EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs();
            varArguments.ScanFilial = _Filial;
            varArguments.ScanType = _ScanTitle;
            varArguments.ScanTaskAction = pclsTaksAction;

            string varBatchNumber = string.Empty;
            if (pclsTaksAction != null)
                varBatchNumber = pclsTaksAction.BatchNum;

            // Chooses the path for every pass: true pulls the document list from the web API,
            // false sends distDFeInt over SOAP. It also sets, inverted, the last flag passed to
            // funcProcessNSUListAsync and funcPostResultToApiAsync.
            bool varMustUseDFeInApi = await funcMustUseDFeInApiAsync("NFe");

            // Cleared before the first pass; each pass then overwrites them from the status keys.
            _Filial.NFeInStCode = string.Empty;
            _Filial.NFeInStDesc = string.Empty;

            // varUltNSU and varMaxNSU hold the highest ultNSU and maxNSU seen in this run and
            // start at 0. If a pass returns neither, max <= ult still holds and the loop ends.
            bool varExitLoop = false;
            Int32 varRepeatCount = 0;
            long varUltNSU = 0;
            long varMaxNSU = 0;
            while (!varExitLoop)
            {
                try
                {
                    varArguments.TimeBeforeAction = DateTime.Now;
                    // Re-read every pass because the previous pass may have advanced NSUNFe. It is
                    // the starting NSU for the API list, the NSU-list processing and the API post,
                    // and the SOAP request reads the same field.
                    long varLstNSU = clsFunction.funcConvStrToLong(_Filial.NSUNFe);
                    string varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                    XmlDocument varDocResponse = null;

                    string varCnpj = string.IsNullOrEmpty(_Filial.CNPJ) ? string.Empty : _Filial.CNPJ;
                    // Keys are unique per title and CNPJ, e.g. CNPJ "123" gives "NFes de
                    // EntradaInStCode123"; an empty CNPJ leaves just the title and suffix.
                    string varNFeCodeParam = _ScanTitle + "InStCode" + varCnpj;
                    string varNFeDescParam = _ScanTitle + "InStDesc" + varCnpj;

                    // The lambda writes varDocResponse and adds the two status values straight
                    // into varclsReturnFinal, so both are read after the await. Exceptions inside
                    // it come back as part of the result, not thrown.
                    clsReturn varclsReturnTask =
                        await Task.Run<clsReturn>
                        (
                            async () =>
                            {
                                clsReturn varclsReturnFunc = new clsReturn();
                                try
                                {
                                    if (varMustUseDFeInApi)
                                    {
                                        varclsReturnFunc = await funcCheckWebApiConfigAsync();
                                        if (varclsReturnFunc.HasMessage())
                                            return varclsReturnFunc;

                                        varclsReturnFunc = await varclsService.funcGetListAsync(_Filial.CNPJ, "NFe", varLstNSU);
                                        if (varclsReturnFunc.HasError)
                                            return varclsReturnFunc;
                                    }
                                    else
                                    {
                                        //em caso de erro não continua
                                        varclsReturnFunc = funcGenerateXML(varclsWebService);
                                        if (varclsReturnFunc.HasError)
                                            return varclsReturnFunc;

                                        XmlDocument varDocRequest = varclsReturnFunc.GetObject<XmlDocument>("DocRequest");
                                        varclsReturnFunc = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
                                        if (varclsReturnFunc.HasError)
                                            return varclsReturnFunc;
                                    }

                                    // Both paths leave the reply under the DocResponse key; a null
                                    // reply on the API path later ends the loop.
                                    varDocResponse = varclsReturnFunc.GetObject<XmlDocument>("DocResponse");

                                    //em caso de erro continua
                                    clsReturn varclsReturnProcess = await _clsApiService.funcDistInProcessResultAsync(varDocResponse, varclsReturnFunc, _ScanTitle, varBatchNumber, _Filial.CNPJ);
                                    // Copied into the run result so the status survives
                                    // varclsReturnFunc being replaced by the
                                    // funcProcessNSUListAsync result just below.
                                    varclsReturnFinal.AddValue(new clsValue(varNFeCodeParam, varclsReturnProcess.GetValue(varNFeCodeParam)));
                                    varclsReturnFinal.AddValue(new clsValue(varNFeDescParam, varclsReturnProcess.GetValue(varNFeDescParam)));
                                    varclsReturnFunc.AddRange(varclsReturnProcess);

                                    varclsReturnFunc = await _clsApiService.funcProcessNSUListAsync(varclsReturnProcess, "NFe", varLstNSU, !varMustUseDFeInApi);

                                    varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                                    // Posted on both paths; its messages are kept only for admins.
                                    clsReturn varclsReturnResultApi = await _clsApiService.funcPostResultToApiAsync(varDocResponse, "NFe", varLstNSU, varLastScan, !varMustUseDFeInApi);
                                    if (clsFunction.IsAdmin)
                                        varclsReturnFunc.AddRange(varclsReturnResultApi);
                                }
                                catch (Exception ex)
                                {
                                    varclsReturnFunc.AddException(ex);
                                }
                                return varclsReturnFunc;
                            }
                        );

                    // Status is stored on the branch and persisted after every pass. The two keys
                    // are then removed from both results so they do not pile up when the pass
                    // result is merged.
                    _Filial.NFeInStCode = varclsReturnFinal.GetValue(varNFeCodeParam);
                    _Filial.NFeInStDesc = varclsReturnFinal.GetValue(varNFeDescParam);
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone);
                    List<string> varValueKeys = new List<string> { varNFeCodeParam, varNFeDescParam };
                    varclsReturnTask.ClearValues(varValueKeys);
                    varclsReturnFinal.ClearValues(varValueKeys);

                    // Feeds the ScanNFeFault timing check at the start of later runs.
                    if (varclsReturnTask.funcHasNumber("656"))
                        _Filial.ScanNFeFault = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                    // A repeatable result restarts the pass without merging it or touching NSU
                    // state. The check admits counts 0 to 5, so at most six back-to-back repeats
                    // happen before the result is handled normally.
                    if (clsFunction.funcIsToRepeat(varclsReturnTask) && varRepeatCount <= 5)
                    {
                        varRepeatCount++;
                        continue;
                    }

                    // An error in the merged result ends the run at once, skipping the fallbacks
                    // and plan request after the loop.
                    varclsReturnFinal.AddRange(varclsReturnTask);
                    if (varclsReturnFinal.HasError)
                        return varclsReturnFinal;

                    // The counter is reset only when ultNSU or maxNSU has gone up. A pass without
                    // progress counts toward the limit of more than five that ends the loop.
                    var varUltNSU_Temp = clsFunction.funcConvStrToLong(varclsReturnTask.GetValue("ultNSU"));
                    if (varUltNSU_Temp > varUltNSU)
                    {
                        varUltNSU = varUltNSU_Temp;
                        varRepeatCount = 0;
                    }
                    else
                    {
                        varRepeatCount++;
                    }

                    // Because both checks run, a pass where neither value rises adds 2. Three
                    // stalled passes take the counter 0, 2, 4, 6 and end the loop. A pass where
                    // only ultNSU rises leaves it at 1, and one where only maxNSU rises leaves it
                    // at 0.
                    var varMaxNSU_Temp = clsFunction.funcConvStrToLong(varclsReturnTask.GetValue("maxNSU"));
                    if (varMaxNSU_Temp > varMaxNSU)
                    {
                        varMaxNSU = varMaxNSU_Temp;
                        varRepeatCount = 0;
                    }
                    else
                    {
                        varRepeatCount++;
                    }

                    varArguments.TimeAfterAction = DateTime.Now;
                    varArguments.Starting = false;
                    varArguments.ScanReturn = varclsReturnFinal;

                    // funcGetNumbers fills the NSU figures on the event args, and its NSU_FirstOne
                    // becomes the base for the next pass.
                    varArguments = funcGetNumbers(varArguments, varFirstNSU, varUltNSU, varMaxNSU);
                    varFirstNSU = varArguments.NSU_FirstOne;
                    OnEventStatusProcess(varArguments);

                    //find the last nsu
                    varExitLoop = varMaxNSU <= varUltNSU;

                    // Max NSU is saved only when the reply carried one; a missing or 0 value keeps
                    // the stored one.
                    if (varMaxNSU_Temp > 0)
                        _Filial.NFeInNsuMax = varMaxNSU_Temp.ToString();

                    // NSUNFe advances only past the NSU this pass started from, and only when the
                    // reply carried both ultNSU and maxNSU. With number 138 present, progress
                    // alone is enough. Example: starting at 100 with a reply of ult 150 and max
                    // 300 gives NSUNFe 150, and the loop continues since 300 > 150.
                    if (varUltNSU > varLstNSU && varUltNSU_Temp > 0 && varMaxNSU_Temp > 0)
                        _Filial.NSUNFe = varUltNSU.ToString();

                    if (varclsReturnTask.funcHasNumber("138") && varUltNSU > varLstNSU)
                        _Filial.NSUNFe = varUltNSU.ToString();

                    // Caught up, e.g. ult 300 and max 300: the scan time is recorded and
                    // NFeInFirstScan is cleared, so the next run goes back to the LastScanNFe
                    // gate. On the API path the loop keeps going and this only counts toward the
                    // repeat limit.
                    if (varUltNSU_Temp >= varMaxNSU_Temp && varUltNSU_Temp > 0 && varMaxNSU_Temp > 0)
                    {
                        _Filial.LastScanNFe = varLastScan.ToString();
                        _Filial.NFeInFirstScan = string.Empty;
                        varExitLoop = true;

                        if (varMustUseDFeInApi)
                        {
                            varExitLoop = false;
                            varRepeatCount++;
                        }
                    }

                    // Number 137 is checked on the accumulated result rather than the pass result,
                    // with the same effect as the caught-up case above.
                    if (varclsReturnFinal.funcHasNumber("137"))
                    {
                        _Filial.LastScanNFe = varLastScan.ToString();
                        _Filial.NFeInFirstScan = string.Empty;
                        varExitLoop = true;

                        if (varMustUseDFeInApi)
                        {
                            varExitLoop = false;
                            varRepeatCount++;
                        }
                    }

                    //Atualiza ult nsu na base
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone);

                    // On the API path a pass without a reply document ends the loop, since the
                    // caught-up cases above keep it running there.
                    if (varMustUseDFeInApi && varDocResponse == null)
                        varExitLoop = true;

                    // 656 anywhere in the accumulated result ends the loop.
                    if (varclsReturnFinal.funcHasNumber("656"))
                        varExitLoop = true;

                    if (varRepeatCount > 5)
                        varExitLoop = true;

                    //Limpa mensagens antigas da memória
                    if (pclsTaksAction != null)
                        varclsReturnFinal.ClearValues();
                }
                catch (Exception ex)
                {
                    // An exception in a pass ends the loop but still lets the fallbacks and plan
                    // request below run.
                    varclsReturnFinal.AddException(ex);
                    varExitLoop = true;
                }
            }

            // A non-empty NotScanNsuSeq parameter turns off the per-NSU fallback below.
            string varNotScanNsuSeq = await varclsDataParam.funcGetAsync("NotScanNsuSeq");
            bool varMustWithBoot = false;
            // After 656, GetNFeInBot "001" sends the run to the bot. Any other setting is switched
            // to "001" and uses the bot only when funcHasPayedPlanAsync returns false.
            if (varclsReturnFinal.funcHasNumber("656"))
            {
                clsSoftwareService varclsService2 = new clsSoftwareService(await _clsDataConfig.funcGetItemByKeyAsync(""));
                if (clsFunction.IsEqual(_Filial.GetNFeInBot, "001"))
                {
                    varMustWithBoot = true;
                }
                else if (!await varclsService2.funcHasPayedPlanAsync())
                {
                    _Filial.GetNFeInBot = "001";
                    varMustWithBoot = true;
                }
            }

            if (varMustWithBoot)
            {
                // Non-admins see bot results only when those hold no error. When the bot reports
                // its action done, the 656 messages are cleared so the run no longer reports them.
                clsNFeDistInBot varclsScanBot = new clsNFeDistInBot(_Filial);
                clsReturn varClsReturnBot = await varclsScanBot.funcExecuteAsync(pclsTaksAction);
                if (clsFunction.IsAdmin)
                    varclsReturnFinal.AddRange(varClsReturnBot);
                else if (!varClsReturnBot.HasError)
                    varclsReturnFinal.AddRange(varClsReturnBot);

                if (varClsReturnBot.ActionDone)
                    varclsReturnFinal.ClearMessages("656");
            }
            else if (!varMustUseDFeInApi && clsFunction.IsEmpty(varNotScanNsuSeq) && varclsReturnFinal.funcHasNumber("656"))
            {
                // Reached only on the SOAP path, with 656 present, NotScanNsuSeq empty and the bot
                // not chosen; its results are kept only for admins.
                clsNFeConsNsu varclsConsNsu = new clsNFeConsNsu(_Filial);
                clsReturn varclsReturnConNsu = await varclsConsNsu.funcExecuteAsync(varBatchNumber);
                if (clsFunction.IsAdmin)
                    varclsReturnFinal.AddRange(varclsReturnConNsu);
            };

            clsBatchService varclsBatch = new clsBatchService();
            // Requested at the end of every run that reaches this point; only its errors are
            // merged.
            clsReturn varclsReturnPlanTask = await varclsBatch.funcPlanTaskRequestAsync(_Filial);
            if (varclsReturnPlanTask.HasError)
                varclsReturnFinal.AddRange(varclsReturnPlanTask);

            return varclsReturnFinal;
        }

        /// <summary>
        /// Builds the SOAP request as envelope, body, service wrapper and nfeDadosMsg, then
        /// distDFeInt with tpAmb, cUFAutor, CPF or CNPJ and distNSU/ultNSU. The NSU comes from the
        /// stored NSUNFe, not from the in-loop counters.
        /// </summary>
        clsReturn funcGenerateXML(WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();
                XmlNode varXmlNodeEnvelope = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varXmlNodeBody = funcSetBody(varDocRequest, varXmlNodeEnvelope, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                XmlNode varXmlNodeEnviNfe = funcSetService(varDocRequest, varXmlNodeBody, pclsWebService.WBSTAG, pclsWebService.WBSACT);
                varXmlNodeEnviNfe = funcSetDadosMsg(varDocRequest, varXmlNodeEnviNfe, "nfe", pclsWebService.WBSACT);

                XmlElement varXmlDistDFeInt = varDocRequest.CreateElement("distDFeInt");
                varXmlDistDFeInt.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
                varXmlDistDFeInt.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNodeEnviNfe.AppendChild(varXmlDistDFeInt);
                varXmlNodeEnviNfe = varXmlDistDFeInt;

                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "tpAmb", pclsWebService.WBSENV);
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "cUFAutor", _Filial.Estado);
                // After special characters are stripped, 11 characters or fewer go out as CPF and
                // longer values as CNPJ.
                string varCnpjCpf = clsFunction.funcGetValue(_Filial.CNPJ, "");
                varCnpjCpf = clsFunction.funcClearSpecialCaracter(varCnpjCpf);
                if (varCnpjCpf.Length <= 11)
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "CPF", varCnpjCpf);
                else
                    funcAddNode(varDocRequest, varXmlNodeEnviNfe, "CNPJ", varCnpjCpf);

                XmlElement varXmlDistNSU = varDocRequest.CreateElement("distNSU");
                varXmlNodeEnviNfe.AppendChild(varXmlDistNSU);
                varXmlNodeEnviNfe = varXmlDistNSU;

                string varNsu = clsFunction.funcGetValue(_Filial.NSUNFe, "");
                // Padded to 15 digits, e.g. "1234" becomes "000000000001234"; an empty NSUNFe
                // becomes fifteen zeros.
                varNsu = varNsu.PadLeft(15, '0');
                funcAddNode(varDocRequest, varXmlNodeEnviNfe, "ultNSU", varNsu);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception ex)
            {
                // Any build failure comes back as an E 999 message in place of a DocRequest.
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para buscar as NFes na SEFAZ.", ex));
            }

            return varclsReturnFunc;
        }

        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot leave a null delegate to invoke.
            EventStatusProcessHandler handler = EventStatusProcess;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
