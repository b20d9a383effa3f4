/*
 * Downloads inbound MDFe documents for a filial, from the distribution service or from an
 * alternative API, starting at the NSU stored in NSUMDFe. funcExecuteAsync first checks the
 * filial's flags and scan timing, sets the certificate and resolves the endpoint. It then loops:
 * each pass fetches one batch, hands it to clsDFeWebService for processing and posting, reads
 * ultNSU and maxNSU, advances NSUMDFe, persists the filial and raises EventStatusProcess with
 * progress. The loop ends when the last number reaches the maximum, on a 656, an error or a null
 * API response, or after repeated passes without progress. If a 656 occurred on the direct service
 * path, clsMDFeConsNsu then walks single NSUs, and a batch task is planned last.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    public class clsMDFeDistIn : clsAbsDFeService, intDocScan
    {
        private clsDFeWebService _clsApiService;
        private string _ScanTitle = "MDFes de Entrada";
        private ConcurrentDictionary<string, string> _StatusDictionary;

        public clsMDFeDistIn(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _StatusDictionary = new ConcurrentDictionary<string, string>();
            _StatusDictionary.TryAdd("656", "Consumo Indevido");
        }

        /// <summary>
        /// The returned clsReturn gathers messages across passes. When a TaskAction is given, its
        /// values are cleared after each pass, so only messages carry over.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFinal = new clsReturn();
            clsTraceService varclsTraceService = new clsTraceService();
            clsDFeDistInService varclsService = new clsDFeDistInService();
            clsDataFilial varclsDataFilial = new clsDataFilial();
            clsDataParameter varclsDataParam = new clsDataParameter();

            // A filial with GetMDFeAndEvent empty is skipped with an empty result, before any
            // timing check or request.
            if (clsFunction.IsEmpty(((Filial)_Filial).GetMDFeAndEvent))
            {
                return varclsReturnFinal;
            }

            //primeira pesquisa, verificar se é hora de pesquisar
            if (clsFunction.IsEmpty(((Filial)_Filial).MDFeInFirstScan))
            {
                // The LastScanMDFe interval is checked only while MDFeInFirstScan is empty. Once a
                // scan has set the flag, this check is bypassed.
                varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, ((Filial)_Filial).LastScanMDFe, _ScanTitle);
                if (varclsReturnFinal.ActionDone == false) {
                    return varclsReturnFinal;
                }
            }

            //erro 656 de pesquisa, verificar se é hora de repesquisar
            varclsReturnFinal = await funcIsTimeToScanAsync(_Filial, ((Filial)_Filial).ScanMDFeFault, _ScanTitle);
            if (varclsReturnFinal.ActionDone == false) {
                return varclsReturnFinal;
            }

            //set certificate value
            varclsReturnFinal = await funcSetCertificateAsync(_Filial, false);
            if (varclsReturnFinal.HasMessage()) {
                return varclsReturnFinal;
            }

            _clsApiService = new clsDFeWebService(_Filial, _Certificado);

            //get or upd webservice
            clsReturn varclsReturnSub = await _clsApiService.funcGetWebServiceAsync(
                "MDFeDistribuicaoDFe",
                ((Filial)_Filial).Estado,
                "MDFe"
            );
            if (varclsReturnSub.HasMessage()) {
                return varclsReturnSub;
            }
            WebService varclsWebService = varclsReturnSub.GetObject<WebService>("WebService");

            //OnEventStatusProcess
            long varFirstNSU = clsFunction.funcConvStrToLong(((Filial)_Filial).NSUMDFe);
            EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs();
            varArguments.ScanFilial = _Filial;
            varArguments.ScanType = _ScanTitle;
            varArguments.Starting = true;
            varArguments.ScanTaskAction = pclsTaksAction;
            OnEventStatusProcess(varArguments);

            string varBatchNumber = string.Empty;
            if (pclsTaksAction != null)
            {
                varBatchNumber = pclsTaksAction.BatchNum;
            }

            // Chosen once per run, so every pass uses the same source: API list when true, direct
            // SOAP request when false.
            bool varMustUseDFeInApi = await funcMustUseDFeInApiAsync("MDFe");
            ((Filial)_Filial).MDFeInStCode = String.Empty;
            ((Filial)_Filial).MDFeInStDesc = String.Empty;
            bool varExitLoop = false;
            int varRepeatCount = 0;
            long varULT_NSU = 0;
            long varMax_NSU = 0;

            while (!varExitLoop)
            {
                try
                {
                    varArguments.TimeBeforeAction = DateTime.Now;

                    // NSUMDFe is re-read at the start of each pass, so a pass requests from the
                    // value the previous pass saved.
                    long varLstNSU = clsFunction.funcConvStrToInt(((Filial)_Filial).NSUMDFe);
                    string varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    XmlDocument varDocResponse = null;

                    string varCNPJ = String.IsNullOrEmpty(((Filial)_Filial).CNPJ) ? string.Empty : ((Filial)_Filial).CNPJ;
                    string varMDFeCodeParam = _ScanTitle + "InStCode" + varCNPJ;
                    string varMDFeDescParam = _ScanTitle + "InStDesc" + varCNPJ;

                    // The lambda writes varDocResponse and the status values in varclsReturnFinal,
                    // both declared outside it. These are read after the await, so they must be
                    // set before the lambda returns.
                    clsReturn varclsReturnTask = await Task.Run(async () =>
                    {
                        clsReturn varclsReturnFunc = new clsReturn();
                        try
                        {
                            if (varMustUseDFeInApi == true)
                            {
                                varclsReturnFunc = await funcCheckWebApiConfigAsync(true);
                                if (varclsReturnFunc.HasMessage())
                                {
                                    return varclsReturnFunc;
                                }

                                // In API mode the list is requested from varLstNSU and comes back
                                // in the same clsReturn shape, with the DocResponse read below.
                                varclsReturnFunc = await varclsService.funcGetListAsync(((Filial)_Filial).CNPJ, "MDFe", varLstNSU);
                                if (varclsReturnFunc.HasError)
                                {
                                    return varclsReturnFunc;
                                }
                            }
                            else
                            {
                                varclsReturnFunc = funcGenerateXML(varclsWebService);
                                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                                XmlDocument varDocRequest = varclsReturnFunc.GetObject<XmlDocument>("DocRequest");

                                varclsReturnFunc = await _clsApiService.funcRequestAsync(varDocRequest, varclsWebService);
                                if (varclsReturnFunc.HasError) { return varclsReturnFunc; }
                            }

                            varDocResponse = varclsReturnFunc.GetObject<XmlDocument>("DocResponse");

                            //listar e verificar os MDFe do lote
                            clsReturn varclsReturnSubTask = await _clsApiService.funcDistInProcessResultAsync(varDocResponse, varclsReturnFunc, _ScanTitle, varBatchNumber, ((Filial)_Filial).CNPJ);
                            varclsReturnFunc.AddRange(varclsReturnSubTask);
                            // The status code and description travel through varclsReturnFinal
                            // under keys built from the scan title and CNPJ. After the await they
                            // are copied onto the filial and then removed again.
                            varclsReturnFinal.AddValue(new clsValue(varMDFeCodeParam, varclsReturnSubTask.GetValue(varMDFeCodeParam)));
                            varclsReturnFinal.AddValue(new clsValue(varMDFeDescParam, varclsReturnSubTask.GetValue(varMDFeDescParam)));

                            varclsReturnFunc.AddRange(varclsReturnSubTask);

                            // funcProcessNSUListAsync's result replaces varclsReturnFunc, so the
                            // pass result returned from the lambda comes from that call and not
                            // from the values added just above.
                            varclsReturnFunc = await _clsApiService.funcProcessNSUListAsync(varclsReturnSubTask, "MDFe", varLstNSU, !varMustUseDFeInApi);

                            //salvar a consulta na API
                            varLastScan = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                            clsReturn varclsReturnPostApi = await _clsApiService.funcPostResultToApiAsync(varDocResponse, "MDFe", varLstNSU, varLastScan, !varMustUseDFeInApi);
                            // The post result is added to the pass only for administrators; for
                            // others its messages are dropped.
                            if (clsFunction.IsAdmin)
                            {
                                varclsReturnFunc.AddRange(varclsReturnPostApi);
                            }
                        }
                        catch (Exception Error)
                        {
                            varclsReturnFunc.AddException(Error);
                        }

                        return varclsReturnFunc;
                    });

                    ((Filial)_Filial).MDFeInStCode = varclsReturnFinal.GetValue(varMDFeCodeParam);
                    ((Filial)_Filial).MDFeInStDesc = varclsReturnFinal.GetValue(varMDFeDescParam);
                    // The status fields are persisted before the retry check, so they are saved
                    // even on a pass that is repeated.
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone);
                    List<string> varParamToRemove = new List<string> { varMDFeCodeParam, varMDFeDescParam };
                    varclsReturnTask.ClearValues(varParamToRemove);
                    varclsReturnFinal.ClearValues(varParamToRemove);
                    //atualizar a data do ultimo erro 656
                    if (varclsReturnTask.funcHasNumber("656"))
                    {
                        ((Filial)_Filial).ScanMDFeFault = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    
                    // Passes whose result funcIsToRepeat accepts are retried while the counter is
                    // at most 5. That allows up to six retries, and each one skips merging the
                    // result and updating the NSU.
                    if (clsFunction.funcIsToRepeat(varclsReturnTask) && varRepeatCount <= 5)
                    {
                        varRepeatCount++;
                        continue;
                    }

                    varclsReturnFinal.AddRange(varclsReturnTask);
                    if (varclsReturnFinal.HasError) { return varclsReturnFinal; }

                    // Example: pass one returns ultNSU 50 and maxNSU 120, so both maxima rise and
                    // the counter resets to 0. Pass two returns 50 and 120 again; only the ult
                    // branch counts, so the counter becomes 1. An unchanged maxNSU alone adds
                    // nothing.
                    long varLoopULNsu = clsFunction.funcConvStrToLong(varclsReturnTask.GetValue("ultNSU"));
                    // A last number that does not go up from the last pass, or a maximum that goes
                    // down, counts as a retry instead of replacing the highest value seen.
                    if (varLoopULNsu > varULT_NSU)
                    {
                        varULT_NSU = varLoopULNsu;
                        varRepeatCount = 0;
                    }
                    else
                    {
                        varRepeatCount++;
                    }
                    long varLoopMaxNsu = clsFunction.funcConvStrToLong(varclsReturnTask.GetValue("maxNSU"));
                    if (varLoopMaxNsu > varMax_NSU)
                    {
                        varMax_NSU = varLoopMaxNsu;
                        varRepeatCount = 0;
                    }
                    else if (varLoopMaxNsu < varMax_NSU)
                    {
                        varRepeatCount++;
                    }

                    varArguments.TimeAfterAction = DateTime.Now;
                    varArguments.Starting = false;
                    varArguments.ScanReturn = varclsReturnFinal;
                    // funcGetNumbers may adjust the first NSU, so the value it returns is kept for
                    // the next pass.
                    varArguments = funcGetNumbers(varArguments, varFirstNSU, varULT_NSU, varMax_NSU);
                    varFirstNSU = varArguments.NSU_FirstOne;
                    OnEventStatusProcess(varArguments);

                    // Exit once the highest last number reaches the highest maximum. The later 137
                    // and completion checks can set this flag again or undo it.
                    varExitLoop = varMax_NSU <= varULT_NSU;

                    if (varLoopMaxNsu > 0) {
                        ((Filial)_Filial).MDFeInNsuMax = varLoopMaxNsu.ToString();
                    }

                    // NSUMDFe moves only forward and only when both numbers in this pass are
                    // positive. A reply without them leaves the stored position alone.
                    if (varULT_NSU > varLstNSU && varLoopULNsu > 0 && varLoopMaxNsu > 0) {
                        ((Filial)_Filial).NSUMDFe = varULT_NSU.ToString();
                    }

                    // A 138 in the pass also moves NSUMDFe to the highest last number seen, as
                    // long as that is past the starting value.
                    if (varclsReturnTask.funcHasNumber("138") && varULT_NSU > varLstNSU) {
                        ((Filial)_Filial).NSUMDFe = varULT_NSU.ToString();
                    }

                    // Reaching the end records LastScanMDFe and clears MDFeInFirstScan. In API
                    // mode the loop is kept running and the repeat counter rises, so API runs end
                    // through the counter, a null response or a 656.
                    if (varLoopULNsu >= varLoopMaxNsu && varLoopULNsu > 0 && varLoopMaxNsu > 0)
                    {
                        ((Filial)_Filial).LastScanMDFe = varLastScan.ToString();
                        ((Filial)_Filial).MDFeInFirstScan = string.Empty;
                        varExitLoop = true;

                        if (varMustUseDFeInApi)
                        {
                            varExitLoop = false;
                            varRepeatCount++;
                        }
                    }

                    //137 - Nenhum documento localizado
                    if (varclsReturnFinal.funcHasNumber("137"))
                    {
                        ((Filial)_Filial).LastScanMDFe = varLastScan.ToString();
                        ((Filial)_Filial).MDFeInFirstScan = string.Empty;
                        varExitLoop = true;

                        if (varMustUseDFeInApi)
                        {
                            varExitLoop = false;
                            varRepeatCount++;
                        }
                    }

                    // Persists the scan timestamps and NSU changes of this pass before any of the
                    // exit checks below.
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone);

                    if (varMustUseDFeInApi && varDocResponse == null)
                    {
                        varExitLoop = true;
                    }

                    if (varclsReturnFinal.funcHasNumber("656"))
                    {
                        varExitLoop = true;
                    }

                    // This cap applies on every path, including API mode passes kept open by the
                    // 137 and completion checks.
                    if (varRepeatCount > 5)
                    {
                        varExitLoop = true;
                    }

                    //limpar os retornos
                    if (pclsTaksAction != null)
                    {
                        // With a null TaskAction, values are never cleared, so ultNSU and maxNSU
                        // from every pass stay in the final result.
                        varclsReturnFinal.ClearValues();
                    }
                }
                catch (Exception Error)
                {
                    varclsReturnFinal.AddException(Error);
                    // An exception ends the loop, and the partial result is returned with the
                    // exception added.
                    varExitLoop = true;
                }
                finally
                {
                    if(varclsReturnFinal.Messages == null)
                        varclsReturnFinal.Messages = new List<clsMessage>();
                    
                    // Runs after every pass, including continue and return. For
                    // non-administrators, any message mentioning that host clears every message
                    // gathered so far.
                    if (varclsReturnFinal.Messages.Any(r => clsFunction.Contains(r.Message, "mdfe.svrs.rs.gov.br", true)) && !clsFunction.IsAdmin)
                    {
                        varclsReturnFinal.ClearMessages();
                    }
                }
            }

            //==============================================================
            //Baixar cada um dos XMLs de MDFe de entrada (Uso Administrador)
            //===============================================================
            string varNotScanSeq = await varclsDataParam.funcGetAsync("NotScanNsuSeq", false, true, false);
            // The single-NSU walk runs only on the direct service path, when the NotScanNsuSeq
            // parameter is empty and a 656 is in the result.
            if (varMustUseDFeInApi == false && clsFunction.IsEmpty(varNotScanSeq) && varclsReturnFinal.funcHasNumber("656"))
            {
                //baixar um por um os NSU do próximo ao último consultado até o próximo ao último retornado
                clsMDFeConsNsu varclsMDFeConsNsu = new clsMDFeConsNsu(_Filial);
                // The walk starts from NSUMDFe as this loop left it, and its messages reach the
                // caller only for administrators.
                clsReturn varclsReturnNSUu = await varclsMDFeConsNsu.funcExecuteAsync(varBatchNumber);
                if (clsFunction.IsAdmin) {
                    varclsReturnFinal.AddRange(varclsReturnNSUu);
                }
            }
            //atualizar No térimno da requisição
            clsBatchService varclsBatchService = new clsBatchService();
            clsReturn varclsReturnSched = await varclsBatchService.funcPlanTaskRequestAsync(_Filial);
            // The planning result is added only when it carries an error.
            if (varclsReturnSched.HasError) { varclsReturnFinal.AddRange(varclsReturnSched); }

            return varclsReturnFinal;
        }

        //****************************************************************
        //===> Generate XML
        //****************************************************************
        private clsReturn funcGenerateXML(WebService pclsWebService)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                XmlDocument varDocRequest = funcGetDocRequest();

                XmlNode varXmlNodeRoot = funcSetEnvelope(varDocRequest, pclsWebService.WBSOAP);
                XmlNode varXmlNodeCabecMsg = funcSetHeader(varDocRequest, varXmlNodeRoot, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNodeCabecMsg = funcSetCabecMsg(varDocRequest, varXmlNodeCabecMsg, "mdfe", pclsWebService.WBSACT);
                funcAddNode(varDocRequest, varXmlNodeCabecMsg, "cUF", ((Filial)_Filial).Estado);
                funcAddNode(varDocRequest, varXmlNodeCabecMsg, "versaoDados", pclsWebService.WBSVRS);
                XmlNode varXmlNodeDadosMsg = funcSetBody(varDocRequest, varXmlNodeRoot, pclsWebService.WBSOAP, pclsWebService.WBSACT);
                varXmlNodeDadosMsg = funcSetDadosMsg(varDocRequest, varXmlNodeDadosMsg, "mdfe", pclsWebService.WBSACT);

                XmlElement varXmlRequest = varDocRequest.CreateElement("distDFeInt");
                varXmlRequest.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/mdfe");
                varXmlRequest.SetAttribute("versao", pclsWebService.WBSVRS);
                varXmlNodeDadosMsg.AppendChild(varXmlRequest);
                varXmlNodeDadosMsg = varXmlRequest;

                funcAddNode(varDocRequest, varXmlNodeDadosMsg, "tpAmb", pclsWebService.WBSENV);

                string varCPFCNPJ = clsFunction.funcGetValue(((Filial)_Filial).CNPJ, "");
                varCPFCNPJ = clsFunction.funcClearSpecialCaracter(varCPFCNPJ);

                if (varCPFCNPJ.Length <= 11)
                {
                    funcAddNode(varDocRequest, varXmlNodeDadosMsg, "CPF", varCPFCNPJ);
                }
                else
                {
                    funcAddNode(varDocRequest, varXmlNodeDadosMsg, "CNPJ", varCPFCNPJ);
                }

                XmlElement varchNFe = varDocRequest.CreateElement("distNSU");
                varXmlNodeDadosMsg.AppendChild(varchNFe);

                varXmlNodeDadosMsg = varchNFe;

                // NSU
                string varNSU = clsFunction.funcGetValue(((Filial)_Filial).NSUMDFe, "");
                // An empty NSUMDFe is sent as fifteen zeros; "500" is sent as "000000000000500".
                varNSU = varNSU.PadLeft(15, '0');
                funcAddNode(varDocRequest, varXmlNodeDadosMsg, "ultNSU", varNSU);

                varclsReturnFunc.AddValue("DocRequest", varDocRequest);
            }
            catch (Exception Error)
            {
                varclsReturnFunc.AddMessage(new clsMessage("E", "999", "Erro ao gerar o arquivo XML para buscar os MDFes na SEFAZ.", Error));
            }

            return varclsReturnFunc;
        }

        //****************************************************************
        //===> Event
        //****************************************************************
        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // The delegate is read into a local first, so the null check and the invoke use the
            // same value even if subscribers change in between.
            EventStatusProcessHandler handler = EventStatusProcess;
            handler?.Invoke(this, e);
        }

        public event EventStatusProcessHandler EventStatusProcess;
        /// <summary>
        /// Only inbound scanning is supported here, so calling the outbound scan throws
        /// NotSupportedException.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { throw new NotSupportedException(); }
    }
}
