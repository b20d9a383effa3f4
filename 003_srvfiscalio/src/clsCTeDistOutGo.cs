/*
 * Runs an outgoing CTe document scan for one branch, walking from a start date to an end date in
 * windows of at most 30 days. funcExecuteAsync first checks several guards: the branch setting,
 * the CNPJ, a feature lock and the scan timer. It then checks the web API configuration and the
 * special-credit balance, and builds a clsDFeGoService. For each window it fetches results, then
 * their XML, and saves the branch's last-scan marker. All progress goes through one shared
 * EventStatusProcessEventArgs instance raised via EventStatusProcess, including log lines
 * forwarded from the DFe service. After the loop it requests a batch plan task for the branch.
 */
using data.fiscal.io;
using plugin.fiscal.io;
using srv.fiscal.io.DFeData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsCTeDistOutGo : clsAbsDFeService, intDocScan
    {
        clsDataFilial varclsDataFilial = new clsDataFilial();
        private clsBalanceService varclsBalcService = new clsBalanceService();
        /// <summary>
        /// Every notification in this class reuses this one instance. Handlers see it mutated
        /// between raises and must read it during the call.
        /// </summary>
        private EventStatusProcessEventArgs _clsArguments = new EventStatusProcessEventArgs();
        public event EventStatusProcessHandler EventStatusProcess;
        /// <summary>
        /// Entry point for the document-scan contract; it only delegates to funcExecuteAsync.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { return funcExecuteAsync(pclsTaskAction); }

        public clsCTeDistOutGo(FilialView pFilial)
        {
            _Filial = pFilial;
            // The clone is the baseline passed with _Filial to funcUpdateAsync after each window.
            _FilialClone = _Filial.GetClone();
        }

        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                // Each early guard returns an empty clsReturn, so a skipped scan reports no
                // message.
                if (clsFunction.IsEmpty(_Filial.GetCTeOutAndEvent))
                {
                    return varclsReturnFunc;
                }

                if (!clsFunction.funcIsCNPJ(_Filial.CNPJ))
                {
                    return varclsReturnFunc;
                }

                // Any feature type text containing "LOCK" disables this scan.
                if (clsFunction.Contains(await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocCTeOut, true), "LOCK"))
                {
                    return varclsReturnFunc;
                }

                // The interval timer is only checked when CTeOutFirstScan is empty, so a pending
                // first scan runs regardless of LastScanCTeOut.
                if (clsFunction.IsEmpty(_Filial.CTeOutFirstScan))
                {
                    if (!clsSrvGeral.funcIsTimeToScan(_Filial.DFeOutTimerScan, _Filial.LastScanCTeOut))
                    {
                        return varclsReturnFunc;
                    }
                }

                _clsArguments.ScanFilial = _Filial;
                _clsArguments.ScanType = "CTes de Saída";
                // Starting is true only for this first raise and is reset right after.
                _clsArguments.Starting = true;
                _clsArguments.ScanTaskAction = pclsTaksAction;
                _clsArguments.DatePercent = true;
                
                OnEventStatusProcess(_clsArguments);
                _clsArguments.Starting = false;

                _clsArguments.Message = "Verificando parâmetros de busca";
                OnEventStatusProcess(_clsArguments);

                varclsReturnFunc = await funcCheckWebApiConfigAsync(false);
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }

                Configuration varConfiguration = await funcGetConfigAsync();

                clsDFeGoService varclsDFeService = new clsDFeGoService(varConfiguration, _Filial, _Certificado, "57");
                // Log lines from the DFe service reach EventStatusProcess through
                // funcEventDFeData.
                varclsDFeService.EventDFeData += funcEventDFeData;

                _clsArguments.TimeBeforeAction = DateTime.Now;

                String varBatchNumber = string.Empty;
                if (pclsTaksAction != null) { varBatchNumber = pclsTaksAction.BatchNum; }

                if (clsFunction.IsEmpty(varBatchNumber))
                {
                    varBatchNumber = clsFunction.funcGetBatchGuid(false);
                }

                // The batch number comes from the task action or a new GUID and gets a "-57"
                // suffix; for example "ABC" becomes "ABC-57".
                varBatchNumber += "-57";

                //Data de inicio da busca
                DateTime varStartDate = clsFunction.funcGetDate(_Filial.FirstScanCTeOut);
                // With no pending first scan, the scan resumes from the stored last-scan value
                // instead of FirstScanCTeOut.
                if (clsFunction.IsEmpty(_Filial.CTeOutFirstScan))
                {
                    varStartDate = clsFunction.funcGetDate(_Filial.LastScanCTeOut);
                }

                DateTime varEndOfDate = DateTime.Now;
                // The end stays at now unless both CTeOutLastScan and CTeOutFirstScan are set, in
                // which case LastScanCTeOut caps the range.
                if (!clsFunction.IsEmpty(_Filial.CTeOutLastScan) && !clsFunction.IsEmpty(_Filial.CTeOutFirstScan))
                {
                    varEndOfDate = clsFunction.funcGetDate(_Filial.LastScanCTeOut);
                }

                _clsArguments.Message = "Consultando saldo de créditos especiais";
                OnEventStatusProcess(_clsArguments);

                var varBalance = await varclsBalcService.funcGetBalanceAsync(clsBalanceService.consMetDowQuerySpec, true);
                // A missing balance sets HasNoBalance and stops before any window is fetched.
                if (!varBalance.HasBalance)
                {
                    varclsReturnFunc.HasNoBalance = true;
                    varclsReturnFunc.AddMessage(varBalance.UserMessage);
                }

                if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                {
                    return varclsReturnFunc;
                }

                _clsArguments.Message = "Iniciando a busca de documentos fiscais";
                OnEventStatusProcess(_clsArguments);

                _clsArguments.DFe_FirstOne = varStartDate;
                _clsArguments.DFe_MaxInGov = varEndOfDate;

                DateTime varDateBegin = varStartDate;
                // Today's date is rebuilt from a date-only string, so it caps windows at today's
                // date rather than the current instant.
                DateTime varTodayDate = clsFunction.funcGetDate(DateTime.Now.ToString("yyyy-MM-dd"));

                var varExitLoop = false;
                DateTime varDateEndOf = varDateBegin;
                Boolean varFirstScan = true;

                while (!varExitLoop)
                {

                    if (varDateBegin > varEndOfDate)
                    {
                        break;
                    }

                    // The window spans begin plus 29 days, capped by the range end and by today.
                    varDateEndOf = varDateBegin.AddDays(29);
                    if (varDateEndOf > varEndOfDate) { varDateEndOf = varEndOfDate; }
                    if (varDateEndOf > varTodayDate) { varDateEndOf = varTodayDate; }

                    String sDateBegin = string.Format("{0:dd.MM.yyyy}", varDateBegin);
                    String sDateEndOf = string.Format("{0:dd.MM.yyyy}", varDateEndOf);

                    // On the first pass a single-day window is allowed; afterwards a window whose
                    // begin and end show the same date ends the loop. Example: begin is the 1st
                    // and today is the 15th, so the window is the 1st to the 15th. Because that
                    // end equals today, the begin stays on the 15th. The next window is then the
                    // 15th to the 15th, and the loop breaks.
                    if (!varFirstScan)
                    {
                        if (clsFunction.IsEqual(sDateBegin, sDateEndOf))
                        {
                            break;
                        }
                    }



                    var varDateMsg = string.Format("[ {0:dd.MM.yyyy} e {1:dd.MM.yyyy} ]", varDateBegin, varDateEndOf);

                    _clsArguments.Message = varDateMsg + " Buscando documentos fiscais";
                    OnEventStatusProcess(_clsArguments);

                    // varFirstScan tells the service whether this is the first window of the run.
                    clsReturn varclsReturn = await varclsDFeService.funcGetResultAsync(varDateBegin, varDateEndOf, varBatchNumber, varFirstScan);
                    varclsReturnFunc.AddRange(varclsReturn);
                    if (varclsReturn.HasError)
                    {
                        // A fetch error replaces the accumulated result with a stacked message for
                        // this window and stops the loop.
                        varclsReturnFunc = clsSrvGeral.funcDFeGoStackMessage(varclsReturn, _Filial, varDateBegin, varDateEndOf);
                        break;
                    }

                    clsReturn varclsReturn1 = await varclsDFeService.funcGetXmlDataAsync(varclsReturn, varDateBegin, varDateEndOf);
                    varclsReturnFunc.AddRange(varclsReturn1);
                    if (varclsReturn1.HasError)
                    {
                        // An XML error also replaces the result; the check below then breaks.
                        varclsReturnFunc = clsSrvGeral.funcDFeGoStackMessage(varclsReturn1, _Filial, varDateBegin, varDateEndOf);
                    }

                    if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                    {
                        break;
                    }

                    varFirstScan = false;
                    varDateBegin = varDateEndOf;

                    String varYesterday = string.Format("{0:dd.MM.yyyy}", DateTime.Now);

                    sDateEndOf = string.Format("{0:dd.MM.yyyy}", varDateEndOf);
                    // The next begin moves one day past the window end, unless that end falls on
                    // today. In that case it stays put, so the same-date check above stops the
                    // next pass.
                    if (!clsFunction.IsEqual(sDateEndOf, varYesterday))
                    {
                        varDateBegin = varDateBegin.AddDays(1);
                    }

                    _clsArguments.TimeAfterAction = DateTime.Now;
                    _clsArguments.Message = string.Empty;
                    // Handlers read ScanReturn during this raise, before any clear below.
                    _clsArguments.ScanReturn = varclsReturnFunc;
                    _clsArguments.DFe_LastLoad = varDateEndOf;
                    OnEventStatusProcess(_clsArguments);

                    // After each finished window, the first-scan flag is cleared and the last-scan
                    // marker is saved as the window end's date plus the current time. A later run
                    // with no pending first scan then starts from there.
                    _Filial.CTeOutFirstScan = string.Empty;
                    String varLastScan = varDateEndOf.ToString("yyyy-MM-ddT") + DateTime.Now.ToString("HH:mm:ss");
                    _Filial.LastScanCTeOut = varLastScan;

                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

                    // For task-driven runs the result is cleared each window, so it does not grow
                    // across windows.
                    if (pclsTaksAction != null)
                    {
                        varclsReturnFunc.ClearValues();
                    }
                }


                clsBatchService varclsBatchService = new clsBatchService();
                // The plan task request runs after the loop, including after a break; only its
                // errors are added.
                var varreturnPlanTask = await varclsBatchService.funcPlanTaskRequestAsync(_Filial);
                if (varreturnPlanTask.HasError)
                {
                    varclsReturnFunc.AddRange(varreturnPlanTask);
                }
         
            }
            catch (Exception ex)
            {
                // Exceptions are returned inside the clsReturn, not thrown to the caller.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Forwards a DFe service log line as a status message. Any exception from a handler is
        /// swallowed, so the service's processing continues.
        /// </summary>
        private void funcEventDFeData(object sender, EventDFeDataEventArgs e)
        {
            try
            {
                _clsArguments.Message = e.LogMessage;
                OnEventStatusProcess(_clsArguments);
            }
            catch (Exception)
            {
            }
            
        }

        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot leave a null delegate.
            EventStatusProcessHandler handler = EventStatusProcess;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
