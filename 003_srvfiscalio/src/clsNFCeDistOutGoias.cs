/*
 * Scans the outgoing documents with model code "65" for one branch, walking from a stored start
 * date to an end date in windows of at most 30 days. funcExecuteAsync first checks that the branch
 * is enabled, not locked by a feature flag and due for a scan. It then validates the web API
 * configuration and the special-credit balance before looping. Each window is searched and its XML
 * fetched through clsDFeGoService, and the branch's last-scan date is saved afterwards so the next
 * run resumes from there. Progress goes out through EventStatusProcess, along with log messages
 * forwarded from the DFe service.
 */
using data.fiscal.io;
using srv.fiscal.io.DFeData;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Each instance serves one branch, passed to the constructor.
    /// </summary>
    public class clsNFCeDistOutGoias : clsAbsDFeService, intDocScan
    {
        #region Variables

        clsDataFilial varclsDataFilial = new clsDataFilial();
        clsBalanceService varclsBalcService = new clsBalanceService();
        /// <summary>
        /// One argument object is reused for every status event, so subscribers always receive the
        /// same instance, with its fields overwritten between raises.
        /// </summary>
        EventStatusProcessEventArgs _clsArguments = new EventStatusProcessEventArgs();

        #endregion

        #region Constructors

        public clsNFCeDistOutGoias(FilialView pFilial)
        {
            _Filial = pFilial;
            // The snapshot taken here is passed together with the live branch to every
            // funcUpdateAsync call in the scan loop.
            _FilialClone = _Filial.GetClone();
        }

        #endregion

        #region Functions

        public event EventStatusProcessHandler EventStatusProcess;
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { return funcExecuteAsync(pclsTaskAction); }


        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Branches with no outgoing-NFCe setting return an empty result without reporting
                // any status.
                if (clsFunction.IsEmpty(_Filial.GetNFCeOutAndEvent))
                    return varclsReturnFunc;

                // A feature type containing "LOCK" disables the scan.
                if (clsFunction.Contains(await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocNFCeOut, true), "LOCK"))
                    return varclsReturnFunc;

                // A pending first scan (non-empty NFCeOutFirstScan) bypasses the timer. Otherwise
                // the run continues only when funcIsTimeToScan accepts DFeOutTimerScan and
                // LastScanNFCeOut.
                if (clsFunction.IsEmpty(_Filial.NFCeOutFirstScan) && !(clsSrvGeral.funcIsTimeToScan(_Filial.DFeOutTimerScan, _Filial.LastScanNFCeOut)))
                    return varclsReturnFunc;


                _clsArguments.ScanFilial = _Filial;
                _clsArguments.ScanType = "NFCes de Saída";
                _clsArguments.Starting = true;
                _clsArguments.ScanTaskAction = pclsTaksAction;
                _clsArguments.DatePercent = true;
                OnEventStatusProcess(_clsArguments);

                _clsArguments.Starting = false;

                _clsArguments.Message = "Verificando parâmetros de busca";
                OnEventStatusProcess(_clsArguments);
                // Any message from the configuration check ends the run, and that result is what
                // gets returned.
                varclsReturnFunc = await funcCheckWebApiConfigAsync(false);
                if (varclsReturnFunc.HasMessage())
                    return varclsReturnFunc;

                Configuration varclsConfiguration = await funcGetConfigAsync();
                clsDFeGoService varclsDFeService = new clsDFeGoService(varclsConfiguration, _Filial, _Certificado, "65");

                varclsDFeService.EventDFeData += funcEventDFeData;

                _clsArguments.TimeBeforeAction = DateTime.Now;
                string varBatchNumber = string.Empty;
                if (!(pclsTaksAction is null))
                    varBatchNumber = pclsTaksAction.BatchNum;

                // A batch number is taken from the task action when one is given, otherwise
                // generated. Either way it gets the "-65" suffix, so "ABC" becomes "ABC-65".
                if (clsFunction.IsEmpty(varBatchNumber))
                    varBatchNumber = clsFunction.funcGetBatchGuid(false);

                varBatchNumber += "-65";

                DateTime varStartDate = clsFunction.funcGetDate(_Filial.FirstScanNFCeOut);

                // Without a pending first scan, the scan resumes from the stored last-scan date
                // instead of the first-scan date.
                if (clsFunction.IsEmpty(_Filial.NFCeOutFirstScan))
                    varStartDate = clsFunction.funcGetDate(_Filial.LastScanNFCeOut);

                DateTime varEndOfDate = DateTime.Now;
                // The end is now, unless both the last-scan and first-scan markers are set. In
                // that case the stored LastScanNFCeOut bounds the range.
                if (!clsFunction.IsEmpty(_Filial.NFCeOutLastScan) && !clsFunction.IsEmpty(_Filial.NFCeOutFirstScan))
                    varEndOfDate = clsFunction.funcGetDate(_Filial.LastScanNFCeOut);

                _clsArguments.Message = "Consultando saldo de créditos especiais";
                OnEventStatusProcess(_clsArguments);

                var varBalances = await varclsBalcService.funcGetBalanceAsync(clsBalanceService.consMetDowQuerySpec, true);
                if (!varBalances.HasBalance)
                {
                    varclsReturnFunc.HasNoBalance = true;
                    varclsReturnFunc.AddMessage(varBalances.UserMessage);
                }

                // At this point the result holds only the configuration check and balance outcome.
                // Missing credit stops the run before any search.
                if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                    return varclsReturnFunc;


                _clsArguments.Message = "Iniciando a busca de documentos fiscais";
                OnEventStatusProcess(_clsArguments);

                _clsArguments.DFe_FirstOne = varStartDate;
                _clsArguments.DFe_MaxInGov = varEndOfDate;

                // Monta os parametros
                DateTime varDateBegin = varStartDate;
                // Parsing the date-only string gives today at midnight, which caps every window
                // end below.
                DateTime varTodayDate = clsFunction.funcGetDate(DateTime.Now.ToString("yyyy-MM-dd"));
                
                Boolean varExitLoop = false;
                DateTime varDateEndOf = varDateBegin;
                Boolean varFirstScan = true;

                while (!varExitLoop)
                {
                    if (varDateBegin > varEndOfDate)
                        break;

                    // A window spans 30 calendar days inclusive, so a window starting on day 1
                    // ends on day 30, unless the end date or today comes first.
                    varDateEndOf = varDateBegin.AddDays(29);

                    if (varDateEndOf > varEndOfDate)
                        varDateEndOf = varEndOfDate;

                    if (varDateEndOf > varTodayDate)
                        varDateEndOf = varTodayDate;

                    string varCheckDateBegin = string.Format("{0:dd.MM.yyyy}", varDateBegin);
                    string varCheckDateEnd = string.Format("{0:dd.MM.yyyy}", varDateEndOf);
                    // Comparing day strings, not full timestamps, ends the loop once a later
                    // window would cover only a single day. This happens when the previous window
                    // already reached today.
                    if (!varFirstScan && clsFunction.IsEqual(varCheckDateBegin, varCheckDateEnd))
                        break;

                    string varDates = $"[ {varDateBegin:dd.MM.yyyy} e {varDateEndOf:dd.MM.yyyy} ]";

                    _clsArguments.Message = $"{varDates} Buscando documentos fiscais";
                    OnEventStatusProcess(_clsArguments);

                    clsReturn varclsReturnSearch = await varclsDFeService.funcGetResultAsync(varDateBegin, varDateEndOf, varBatchNumber, varFirstScan);
                    varclsReturnFunc.AddRange(varclsReturnSearch);
                    if (varclsReturnSearch.HasError)
                    {
                        // A search error replaces the accumulated result with a stacked message
                        // for this window and stops scanning. The saved last-scan date therefore
                        // stays at the previous window.
                        varclsReturnFunc = clsSrvGeral.funcDFeGoStackMessage(varclsReturnSearch, _Filial, varDateBegin, varDateEndOf);
                        break;
                    }
                    clsReturn varclsReturnXml = await varclsDFeService.funcGetXmlDataAsync(varclsReturnSearch, varDateBegin, varDateEndOf);
                    varclsReturnFunc.AddRange(varclsReturnXml);
                    // An XML error is stacked the same way, and the check below then breaks out of
                    // the loop.
                    if (varclsReturnXml.HasError)
                        varclsReturnFunc = clsSrvGeral.funcDFeGoStackMessage(varclsReturnXml, _Filial, varDateBegin, varDateEndOf);

                    if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                        break;

                    varFirstScan = false;
                    // The next window starts the day after this one ended, or on the same day if
                    // it ended today. Starting on the same day makes the day-string check stop the
                    // loop on the next pass.
                    varDateBegin = varDateEndOf;

                    string varDateToUse = $"{DateTime.Now:dd.MM.yyyy}";
                    varCheckDateEnd = $"{varDateEndOf:dd.MM.yyyy}";
                    if (!clsFunction.IsEqual(varCheckDateEnd, varDateToUse))
                        varDateBegin = varDateBegin.AddDays(1);

                    _clsArguments.TimeAfterAction = DateTime.Now;
                    _clsArguments.Message = string.Empty;
                    _clsArguments.ScanReturn = varclsReturnFunc;
                    _clsArguments.DFe_LastLoad = varDateEndOf;
                    OnEventStatusProcess(_clsArguments);

                    
                    // Armazena data da busca
                    _Filial.NFCeOutFirstScan = string.Empty;
                    // The stored value keeps the window's end day but takes today's clock time,
                    // for example day 30 at the current hour.
                    string varLastScanNFCeOut = varDateEndOf.ToString("yyyy-MM-ddT") + DateTime.Now.ToString("HH:mm:ss");
                    _Filial.LastScanNFCeOut = varLastScanNFCeOut;
                    // Saving after every window means a later error or exception still leaves the
                    // completed windows recorded.
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

                    // Se for execução manual, limpa os valores da função e dos arquivos para não ser utilizado na próxima etapa
                    if (!(pclsTaksAction is null))
                        varclsReturnFunc.ClearValues();
                }

                clsBatchService varclsBatchService = new clsBatchService();
                // The plan request runs even after a break caused by an error. Only its failures
                // are merged into the result.
                clsReturn varclsReturnRequest = await varclsBatchService.funcPlanTaskRequestAsync(_Filial);
                if (varclsReturnRequest.HasError)
                    varclsReturnFunc.AddRange(varclsReturnRequest);
            }
            catch (Exception Ex)
            {
                // Exceptions are returned in the result rather than thrown to the caller.
                varclsReturnFunc.AddException(Ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Relays each log line from clsDFeGoService as a status message through the shared
        /// argument object. Any exception raised while reporting is caught and dropped, so it never
        /// reaches the DFe service.
        /// </summary>
        private void funcEventDFeData(object sender, EventDFeDataEventArgs e)
        {
            try
            {
                _clsArguments.Message = e.LogMessage;
                OnEventStatusProcess(_clsArguments);
            }
            catch (Exception Ex) { }
        }

        /// <summary>
        /// The event is raised only when it has subscribers.
        /// </summary>
        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            if (!(EventStatusProcess is null))
                EventStatusProcess(this, e);
        }

        #endregion

    }
}
