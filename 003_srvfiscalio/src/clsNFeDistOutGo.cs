/*
 * Runs one scan of outgoing fiscal documents for a single filial. It first checks the settings,
 * the lock feature, the scan timer, the web API configuration and the credit balance. It then
 * walks the date range in windows of up to 30 days, asking clsDFeGoService for each window's
 * results and then their XML. After each successful window it stores the window end as
 * LastScanNFeOut, clears NFeOutFirstScan and writes the filial back, so a later run resumes from
 * there. Progress is raised through EventStatusProcess on one shared args object, which also
 * carries the DFe service's log lines. When the loop ends, a batch download task is requested for
 * the filial.
 */
using System;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io.DFeData;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFeDistOutGo : clsAbsDFeService, intDocScan
    {
        #region Delegates and Events

        /// <summary>
        /// Raised at start, at each phase message, after each window and for every log line relayed
        /// from the DFe service.
        /// </summary>
        public event EventStatusProcessHandler EventStatusProcess;
        /// <summary>
        /// Scan entry point of intDocScan; it hands straight to funcExecuteAsync with the same task
        /// action.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { return funcExecuteAsync(pclsTaskAction); }

        #endregion

        #region Atributos

        private clsDataFilial varclsDataFilial = new clsDataFilial();
        private clsBalanceService varclsBalcService = new clsBalanceService();
        /// <summary>
        /// A single args instance is reused for every notification, so handlers see it mutated
        /// between calls and should copy what they keep.
        /// </summary>
        private EventStatusProcessEventArgs _clsArguments = new EventStatusProcessEventArgs();

        #endregion

        #region Construtor

        /// <summary>
        /// The clone is taken before any scan changes the filial and is later passed with the
        /// edited filial to funcUpdateAsync.
        /// </summary>
        public clsNFeDistOutGo(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        #endregion

        #region Métodos

        /// <inheritdoc />
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Verifica se parâmetros de consulta do DFe foram configurados
                if (clsFunction.IsEmpty(_Filial.GetNFeOutAndEvent))
                {
                    return varclsReturnFunc;
                }

                // Verifica se não existe a lock feature
                if (clsFunction.Contains(await _clsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatScanDocNFeOut, true), "LOCK"))
                {
                    return varclsReturnFunc;
                }

                // Verifica se o intervalo do timer está em conformidade
                if (clsFunction.IsEmpty(_Filial.NFeOutFirstScan) && !clsSrvGeral.funcIsTimeToScan(_Filial.DFeOutTimerScan, _Filial.LastScanNFeOut))
                {
                    return varclsReturnFunc;
                }

                _clsArguments.ScanFilial = _Filial;
                _clsArguments.ScanType = "NFes de Saída";
                // Starting is true only for this first notification and is reset right after it.
                _clsArguments.Starting = true;
                _clsArguments.ScanTaskAction = pclsTaksAction;
                _clsArguments.DatePercent = true;
                OnEventStatusProcess(_clsArguments);
                _clsArguments.Starting = false;

                #region Checagem dos parâmetros do Web Api

                _clsArguments.Message = "Verificando parâmetros de busca";
                OnEventStatusProcess(_clsArguments);

                varclsReturnFunc = await funcCheckWebApiConfigAsync();

                // Any message from the configuration check, not only an error, stops the scan
                // before the service is built.
                if (varclsReturnFunc.HasMessage())
                {
                    return varclsReturnFunc;
                }

                Configuration varclsConfig = await funcGetConfigAsync();

                // Cria o objeto que corresponde ao serviço do DFe
                clsDFeGoService varclsDFeService = new clsDFeGoService(varclsConfig, _Filial, _Certificado, "55");
                // Log lines from the service reach EventStatusProcess through funcEventDFeData
                // while the loop runs.
                varclsDFeService.EventDFeData += funcEventDFeData;

                #endregion

                #region Preparativos para busca

                _clsArguments.TimeBeforeAction = DateTime.Now;

                string varBatchNumber = string.Empty;

                if (pclsTaksAction != null)
                {
                    varBatchNumber = pclsTaksAction.BatchNum;
                }

                if (clsFunction.IsEmpty(varBatchNumber))
                {
                    varBatchNumber = clsFunction.funcGetBatchGuid();
                }

                // The same model code given to the service is appended, so a task batch "B"
                // becomes "B-55"; without a task action a new GUID is used instead of B.
                varBatchNumber += "-55";

                // Verifica a data de início das buscas. Caso seja a primeira, analisa as configurações de busca
                DateTime varStartDate = clsFunction.funcGetDate(_Filial.FirstScanNFeOut);

                // On an incremental run the scan restarts from the last saved window end rather
                // than the configured first-scan date.
                if (clsFunction.IsEmpty(_Filial.NFeOutFirstScan))
                {
                    varStartDate = clsFunction.funcGetDate(_Filial.LastScanNFeOut);
                }

                // Preenche as variáveis que serão utilizadas na busca, onde será verificado, por blocos de dias, o DFe

                DateTime varEndOfDate = DateTime.Now;

                if (!clsFunction.IsEmpty(_Filial.NFeOutLastScan) && !clsFunction.IsEmpty(_Filial.NFeOutFirstScan))
                {
                    // Upper bound of the scan: now, or the last saved scan date on the first scan
                    // when the NFeOutLastScan setting is filled.
                    varEndOfDate = clsFunction.funcGetDate(_Filial.LastScanNFeOut);
                }
				#endregion

				#region Verifica a existência de saldo para consultas de documentos fiscais

				_clsArguments.Message = "Consultando saldo de créditos especiais";
				OnEventStatusProcess(_clsArguments);

				// Read once before the loop; the loop's own balance check only sees a HasNoBalance
				// flag set by the service results.
				clsBalanceService.BalanceModel varBalanceModel = (await varclsBalcService.funcGetBalanceAsync(clsBalanceService.consMetDowQuerySpec, true));

				if (!varBalanceModel.HasBalance)
				{
					varclsReturnFunc.HasNoBalance = true;
					varclsReturnFunc.AddMessage(varBalanceModel.UserMessage);
				}

				if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
				{
					return varclsReturnFunc;
				}

				#endregion
				#region Inicia as buscas

				_clsArguments.Message = "Iniciando a busca de documentos fiscais";
                OnEventStatusProcess(_clsArguments);

	            _clsArguments.DFe_FirstOne = varStartDate;
                _clsArguments.DFe_MaxInGov = varEndOfDate;

				DateTime varDateBegin = varStartDate;
                // Today's date at day precision, unlike varEndOfDate, which may still hold the
                // current time of day.
                DateTime varTodayDate = clsFunction.funcGetDate(DateTime.Now.ToString("yyyy-MM-dd"));

                bool varExitLoop = false;
                DateTime varDateEndOf = varDateBegin;
                bool varFirstScan = true;

                // Example with a start 45 days back: window today-45..today-16, then
                // today-15..today (clipped), then begin and end both print as today and the loop
                // stops.
                while (!varExitLoop)
                {
                    // O most recent from DF-e
                    if (varDateBegin > varEndOfDate)
                    {
                        break;
                    }

                    // Begin plus 29 days gives an inclusive window of 30 calendar days.
                    varDateEndOf = varDateBegin.AddDays(29);

                    if (varDateEndOf > varTodayDate)
                    {
                        varDateEndOf = varTodayDate;
                    }

                    if (varDateEndOf > varEndOfDate)
                    {
                        varDateEndOf = varEndOfDate;
                    }

                    string varStrCompidf = $@"{varDateBegin:dd.MM.yyyy}";
                    string varStrCompIdle = $@"{varDateEndOf:dd.MM.yyyy}";

                    // The same-day check is skipped on the first pass, so a range that starts
                    // today is still scanned once.
                    if (!varFirstScan)
                    {
                        if (clsFunction.IsEqual(varStrCompidf, varStrCompIdle))
                        {
                            break;
                        }
                    }

                    string varStrDateDescr = $@"[ {varDateBegin:dd.MM.yyyy} e {varDateEndOf:dd.MM.yyyy} ]";

                    _clsArguments.Message = $@"{varStrDateDescr} Buscando documentos fiscais";
                    OnEventStatusProcess(_clsArguments);

                    // Inicia o serviço de busca de informações por intervalos.
                    clsReturn varclsReturnTemp = await varclsDFeService.funcGetResultAsync(varDateBegin, varDateEndOf, varBatchNumber, varFirstScan);

                    varclsReturnFunc.AddRange(varclsReturnTemp);

                    if (varclsReturnTemp.HasError)
                    {
                        // The aggregated result is replaced by the stacked message for this
                        // window, and the loop stops; the batch request below still runs.
                        varclsReturnFunc = clsSrvGeral.funcDFeGoStackMessage(varclsReturnTemp, _Filial, varDateBegin, varDateEndOf);
                        break;
                    }

                    // Recupera o XML do DFe (para convergência com o serviço utilizado pelas outras UFs).
                    clsReturn varclsReturnFunc2 = await varclsDFeService.funcGetXmlDataAsync(varclsReturnTemp, varDateBegin, varDateEndOf);

                    varclsReturnFunc.AddRange(varclsReturnFunc2);

                    if (varclsReturnFunc2.HasError)
                    {
                        // No break here: the check below ends the loop if the replacement carries
                        // an error.
                        varclsReturnFunc = clsSrvGeral.funcDFeGoStackMessage(varclsReturnFunc2, _Filial, varDateBegin, varDateEndOf);
                    }

                    if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance)
                    {
                        break;
                    }

                    varFirstScan = false;
                    varDateBegin = varDateEndOf;

                    string varStrCompTempl = $@"{DateTime.Now:dd.MM.yyyy}";
                    varStrCompIdle = $@"{varDateEndOf:dd.MM.yyyy}";

                    // The next window starts the day after this end unless the end is today, in
                    // which case it starts on the same day so today can be read again.
                    if (!clsFunction.IsEqual(varStrCompIdle, varStrCompTempl))
                    {
                        varDateBegin = varDateBegin.AddDays(1);
                    }

                    _clsArguments.TimeAfterAction = DateTime.Now;
                    _clsArguments.Message = string.Empty;
                    _clsArguments.ScanReturn = varclsReturnFunc;
                    _clsArguments.DFe_LastLoad = varDateEndOf;

                    OnEventStatusProcess(_clsArguments);

                    #region Áreas de atualização

                    // Clearing this switches later runs to incremental mode, so they start from
                    // LastScanNFeOut and are gated by the timer.
                    _Filial.NFeOutFirstScan = string.Empty;
                    // Stored as the window end date joined to the current clock time, for example
                    // a window ending on day D saved as D plus "T" plus HH:mm:ss.
                    string varLastScan = varDateEndOf.ToString(@"yyyy-MM-ddT") + DateTime.Now.ToString(@"HH:mm:ss");
                    _Filial.LastScanNFeOut = varLastScan;

                    // Saving after every window keeps the completed windows recorded even if a
                    // later window fails.
                    await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone);

                    if (pclsTaksAction != null)
                    {
                        // When a task action drives the run, values gathered so far are dropped
                        // once the window is saved, so the returned result only holds what
                        // follows.
                        varclsReturnFunc.ClearValues();
                    }

                    #endregion
                }

                #endregion
                #region Programa tarefa de lote de download de documentos fiscais

                // Runs after any loop exit, including a window error, but its result is merged
                // only when it reports an error.
                clsBatchService varclsBatcServ = new clsBatchService();
				clsReturn varclsReturnTempBatch = await varclsBatcServ.funcPlanTaskRequestAsync(_Filial);

                if (varclsReturnTempBatch.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnTempBatch);
                }

				#endregion
			}
            catch (Exception ex)
            {
                // Any exception ends the scan with it recorded in the result; windows already
                // saved stay saved.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        private void funcEventDFeData(object sender, EventDFeDataEventArgs e)
        {
            // Exceptions raised while relaying a log line are discarded, so a failing subscriber
            // does not break the DFe service call.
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
            // Reading the delegate into a local before invoking keeps a concurrent unsubscribe
            // from turning it null between the check and the call.
            EventStatusProcessHandler handler = EventStatusProcess;
            handler?.Invoke(this, e);
        }

        #endregion
    }
}
