/*
 * Scans outgoing CFe-SAT documents for one branch and reports progress through the
 * EventStatusProcess event. funcDFeOutScanAsync forwards to funcExecuteAsync, which returns a
 * newly created clsReturn. funcExecuteItemAsync first passes the connectivity, state, branch-flag,
 * configuration and credit checks. It then gets access from clsCFeSatService, syncs the SAT serial
 * list and walks each selected serial in time windows, saving the serial's LastScan after every
 * successful window. The window size adapts: it is halved on a batch overflow, doubled after five
 * straight successes and capped at the configured interval. Task planning and the IS-CFE-SEARCH
 * flag run on every path that reaches the serial loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;
using srv.fiscal.io.DFeData;

namespace srv.fiscal.io
{
    public class clsCFeSatDistOut : clsAbsDFeService, intDocScan
    {
        private clsBalanceService varclsBalcService = new clsBalanceService();
        private clsDataParameter varclsDataParameter = new clsDataParameter();
        /// <summary>
        /// Every trace call in this class uses the category "CFESAT_NSU" and the source "CFe Sat".
        /// </summary>
        private clsTraceService varclsTracerService = new clsTraceService();
        /// <summary>
        /// Feature marker tested for "LOCK". When it contains LOCK, the credit check is skipped,
        /// each serial's begin is pulled up to one day ago, and the run stops after more than 50
        /// documents.
        /// </summary>
        private string _FeatType = string.Empty;

        /// <summary>
        /// The clone taken here is passed together with the branch to funcUpdateAsync whenever the
        /// scan markers are saved.
        /// </summary>
        public clsCFeSatDistOut(FilialView pFilial)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Returns a newly created clsReturn. funcDFeOutScanAsync forwards here.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            return new clsReturn();
        }

        /// <summary>
        /// Returns early with the failing result at each gate. It returns a warning when access is
        /// not ready or no serial is stored. Otherwise it returns the accumulated messages, plus
        /// the downloaded values when pclsTaksAction is null, because those values are cleared
        /// after each window otherwise.
        /// </summary>
        private async Task<clsReturn> funcExecuteItemAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsDataFilial varclsDataFilial = new clsDataFilial();
            clsDataSatSerial varclsDataSatSerial = new clsDataSatSerial();
            clsDataParameter varclsDataParam = new clsDataParameter();

            // Any message from the connectivity check stops the run, not only an error.
            varclsReturnFunc = clsSrvGeral.funcConnectToSefazIsEnabled();

            if (varclsReturnFunc.HasMessage()) { return varclsReturnFunc; }

            //Não faz a execução caso não seja o estado do SAT
            if (!clsFunction.IsEqual(_Filial.Estado, "35")) { return varclsReturnFunc; }

            // An empty GetCFeOutAndEvent disables the scan. The sync-failure counter further down
            // empties it after repeated failures, so later runs stop here.
            if (clsFunction.IsEmpty(_Filial.GetCFeOutAndEvent)) { return varclsReturnFunc; }

            // One args object is reused for every progress event, so subscribers see it mutated
            // between raises. Starting stays true only during the early gate messages.
            EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs()
            {
                ScanFilial = _Filial,
                ScanType = "CFes de Saída",
                Starting = true,
                ScanTaskAction = pclsTaksAction,
                DatePercent = true
            };

            OnEventStatusProcess(varArguments);

            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", "--> Iniciando processamento de documentos");

            varArguments.Message = "Verificando parâmetros de busca ...";
            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> Verificando parâmetros de busca ...");
            OnEventStatusProcess(varArguments);
            // Any message from the web API configuration check ends the run.
            varclsReturnFunc = await funcCheckWebApiConfigAsync(false);
            if (varclsReturnFunc.HasMessage()) { return varclsReturnFunc; }

            //Verifica se existe saldo de crédito no cliente para realizar a execução da distribuição
            varArguments.Message = "Consultando saldo de créditos especiais";
            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> Consultando saldo de créditos especiais");
            OnEventStatusProcess(varArguments);
            // The balance is fetched only when this cost is positive and _FeatType lacks LOCK. A
            // zero or negative cost skips the balance check entirely.
            decimal varCostToDone = await varclsBalcService.funcGetTotalCostToDoneAsync(_Filial, clsBalanceService.consMetDowQuerySpec, "59");

            if (!clsFunction.Contains(_FeatType, "LOCK"))
            {
                if (varCostToDone > 0)
                {
                    clsBalanceService.BalanceModel varclsBalance = await varclsBalcService.funcGetBalanceAsync(clsBalanceService.consMetDowQuerySpec, true);

                    //Necessário setar em mensagem de erro caso o usuário não tenha saldo
                    if (!varclsBalance.HasBalance)
                    {
                        // HasNoBalance lets callers tell a missing credit balance apart from a
                        // plain error.
                        varclsReturnFunc.HasNoBalance = true;
                        varclsReturnFunc.AddMessage(varclsBalance.UserMessage);
                    }

                    if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance) { return varclsReturnFunc; }
                }
            }

            // TimeBeforeAction marks the start of the timed phase. TimeAfterAction is set after
            // each successful window.
            varArguments.TimeBeforeAction = DateTime.Now;
            varArguments.Starting = false;
            varArguments.Message = "Conectando ao Retaguarda SAT-CF-e";
            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> Conectando ao Retaguarda SAT-CF-e");
            OnEventStatusProcess(varArguments);

            //Retorna as configurações
            Configuration varclsConfigNFe = await funcGetConfigAsync();

            // varclsReturnAcc, obtained next, carries the session that every later service call
            // receives and that funcStackMessage serializes into error text.
            clsCFeSatService varclsCFeService = new clsCFeSatService(varclsConfigNFe, _Filial, _Certificado);

            clsReturn varclsReturnAcc = await varclsCFeService.funcGetAccessAsync();

            // When access is not ready, the first-scan marker is cleared, the last-scan stamp is
            // set to now and a per-CNPJ counter is bumped. For example, once the counter returns
            // 6, GetCFeOutAndEvent is emptied so later runs stop at the flag check. The result is
            // then downgraded to a warning.
            if (clsCFeSatService.funcIsNotReady(varclsReturnAcc))
            {
                _Filial.CFeOutFirstScan = string.Empty;
                _Filial.LastScanCFeOut = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

                int varCountSync = await varclsDataParameter.funcAddCounterAsync(_Filial.CNPJ + "-CFE-SYNC-SAT-SERIAL-COUNT", true);

                if (varCountSync > 5) { _Filial.GetCFeOutAndEvent = ""; }

                await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

                varclsReturnAcc.SetAsWarn();
                return varclsReturnAcc;
            }
            else if (varclsReturnAcc.HasError) { return varclsReturnAcc; }

            varArguments.Starting = false;
            varArguments.Message = "Identificando lista de equipamentos";
            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> Identificando lista de equipamentos");
            OnEventStatusProcess(varArguments);

            //Consulta a lista de SAT-Serial
            varclsReturnFunc = await varclsCFeService.funcGetSatSerialListAsync(varclsReturnAcc);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }

            varArguments.Starting = false;
            varArguments.Message = "Sincronizando lista de equipamentos";
            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> Sincronizando lista de equipamentos");
            OnEventStatusProcess(varArguments);

            //Faz a sincronização do equipamento junto à base de dados
            varclsReturnFunc = await varclsCFeService.funcSyncSatSerialAsync(varclsReturnAcc);
            if (varclsReturnFunc.HasError) { return varclsReturnFunc; }

            //Retorna todos os equipamentos da filial

            string varSatSerialLogTrace = string.Empty;
            // Serials are read back from storage after the sync, so the loop works on persisted
            // rows with their LastScan, LastConc and Selected values.
            List<SatSerial> varSatSerialList = await varclsDataSatSerial.funcGetListByFilialAsync(_Filial.CNPJ, true);

            // With no stored serial, the same bookkeeping as the not-ready case runs, the counter
            // is logged, and a warning is returned.
            if (varSatSerialList.Count <= 0)
            {
                _Filial.CFeOutFirstScan = string.Empty;
                _Filial.LastScanCFeOut = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                varSatSerialLogTrace = "[]";

                int varCountSync = await varclsDataParameter.funcAddCounterAsync(_Filial.CNPJ + "-CFE-SYNC-SAT-SERIAL-COUNT", true);

                if (varCountSync > 5) { _Filial.GetCFeOutAndEvent = ""; }

                varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> Counter CFe Sat: {varCountSync}");
                await varclsDataFilial.funcUpdateAsync(_Filial, _FilialClone, false);

                varclsReturnFunc.SetAsWarn();
                return varclsReturnFunc;
            }

            // Builds a log text such as " S1 - A S2 - LastStat inexistente", putting placeholders
            // in place of empty fields.
            foreach (SatSerial varclsSatSerial in varSatSerialList)
            {
                string varLastScan = (string.IsNullOrEmpty(varclsSatSerial.Serial)) ? "Serial inexistente" : varclsSatSerial.Serial;
                string varLastStat = (string.IsNullOrEmpty(varclsSatSerial.LastStat)) ? "LastStat inexistente" : varclsSatSerial.LastStat;

                varSatSerialLogTrace += " " + varLastScan + " - " + varLastStat;
            }

            string varMsgLog = $"--> CNPJ: {_Filial.CNPJ} - Foram identificados {varSatSerialList.Count()} " +
                $"equipamentos SAT: {varSatSerialLogTrace.Trim()}";

            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", varMsgLog);

            //Intervalo onde será solicitada a última consulta (Intervalo * Horas de consulta)
            string varCFeSatInterval = await varclsDataParam.funcGetAsync("CFeSatInterval", true, true, false);

            // Defaults to 24 hours when unset. A stored "6", for example, limits each window to 6
            // hours.
            if (clsFunction.IsEmpty(varCFeSatInterval)) { varCFeSatInterval = "24"; }

            double varCFeSatTotalHours = clsFunction.funcConvStrToDouble(varCFeSatInterval, false);

            //Será usado a data do primeiro documento encontrado -SAT
            string varStartDate = _Filial.FirstScanCFeOut;
            DateTime varEndOfDate = DateTime.Now;

            if (!clsFunction.IsEmpty(_Filial.CFeOutLastScan))
            {
                varEndOfDate = clsFunction.funcGetDateTime(_Filial.LastScanCFeOut);
            }

            //Faz a repetição de acordo com a quantidade de serial encontrado e processa esses documentos
            int varCFeSatFounded = 0;

            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> EndOfDate Scan CFe Sat: {varEndOfDate}");

            foreach (SatSerial varclsSatSerial in varSatSerialList)
            {
                // Only serials whose Selected value is non-empty are scanned. The others are
                // skipped without a message.
                if (!clsFunction.IsEmpty(varclsSatSerial.Selected))
                {
                    varArguments.Message = "SAT " + varclsSatSerial.Serial + " : Iniciando a busca dos documentos fiscais ...";
                    varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> Iniciando a busca dos documentos fiscais ...");
                    OnEventStatusProcess(varArguments);

                    //A última consulta é usada como o "fim" da busca, caso seja vazio, é setado com a data de hoje
                    if (clsFunction.IsEmpty(varclsSatSerial.LastConc)) { varclsSatSerial.LastConc = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"); }
                    DateTime varLastConc = clsFunction.funcGetDateTime(varclsSatSerial.LastConc);

                    // A serial with no LastScan starts from the branch's FirstScanCFeOut.
                    if (clsFunction.IsEmpty(varclsSatSerial.LastScan)) { varclsSatSerial.LastScan = varStartDate; }

                    //Pega a útlima data que foi feita a varredura
                    DateTime varLastScan = clsFunction.funcGetDateTime(varclsSatSerial.LastScan);

                    DateTime varDateBegin = clsFunction.funcGetDateTime(varclsSatSerial.LastScan); //Aponta para a data inicial da data do processamento
                    // One day before now, the earliest begin allowed under LOCK.
                    DateTime varDateMaxGov = DateTime.Now.AddDays(-1); //Aponta para o dia anterior na data inicial

                    //Caso esteja havendo lock no serviço, verifica se a última busca é mais velha que um dia
                    if (clsFunction.Contains(_FeatType, "LOCK"))
                    {
                        if (varDateBegin < varDateMaxGov)
                        {
                            varDateBegin = varDateMaxGov;
                        }
                    }

                    // The search end for this serial is the earlier of LastConc and varEndOfDate.
                    if (varEndOfDate < varLastConc) { varLastConc = varEndOfDate; }

                    varArguments.DFe_FirstOne = varDateBegin;
                    varArguments.DFe_MaxInGov = varLastConc;

                    bool varExitLoop = false;
                    DateTime varDateEndOf = varDateBegin;
                    double varTotalHours = varCFeSatTotalHours;
                    // varSuccess counts consecutive successful windows and drives the window
                    // growth below.
                    int varSuccess = 0;

                    int varTotalCFeSatBySerial = 0;

                    // Example: LastScan is day 1 10:00, the interval is 24 and the end bound is
                    // day 2 15:00. The windows are day 1 10:00 to day 2 10:00, then day 2 10:00 to
                    // 15:00, and then begin reaches the bound and the loop stops. A window that
                    // overflows does not move varDateBegin, so it is retried with a smaller size.
                    while (!varExitLoop)
                    {
                        if (varDateBegin >= varEndOfDate) { break; }

                        varDateEndOf = varDateBegin.AddHours(varTotalHours);

                        //Verifica se extrapolou as horas até a última concentração
                        if (varDateEndOf > varLastConc) { varDateEndOf = varLastConc; }

                        //Verifica se extrapolou as horas até a data atual 
                        if (varDateEndOf > varEndOfDate) { varDateEndOf = varEndOfDate; }

                        //A data que vai ser usada de base é maior ou igual à última concentração
                        if (varDateBegin >= varLastConc) { break; }

                        varArguments.Message = "SAT " + varclsSatSerial.Serial + " : Busca entre ";
                        varArguments.Message += string.Format("{0:dd/MM/yyyy HH:mm} e {1:dd/MM/yyyy HH:mm}",
                            varDateBegin, varDateEndOf);

                        varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", $"--> SAT " + varclsSatSerial.Serial + " : Busca entre \n " +
                            $"{String.Format("{0:dd/MM/yyyy HH:mm} e {1:dd/MM/yyyy HH:mm}", varDateBegin, varDateEndOf)}");

                        OnEventStatusProcess(varArguments);

                        // Faz a consulta no GSAT e verifica possíveis erros
                        clsReturn varclsReturnData = await varclsCFeService.funcGetXmlDataAsync(varclsSatSerial, varclsReturnAcc, varDateBegin, varDateEndOf);

                        // Each window's result overwrites this flag, so only the latest window's
                        // HasNoBalance counts.
                        varclsReturnFunc.HasNoBalance = varclsReturnData.HasNoBalance;

                        // On a batch overflow, the same begin is retried with half the hours (for
                        // example 24, then 12, then 6) and the success streak resets. That
                        // window's messages and values are not merged.
                        if (clsFunction.funcIsCFeSatBatchOverFlowError(varclsReturnData))
                        {
                            varSuccess = 0;
                            varDateEndOf.AddHours(-varTotalHours);
                            varTotalHours /= 2;

                            if (varTotalHours <= 0) { varTotalHours = 0.1; }
                        }
                        else
                        {
                            varSuccess++;

                            // After five consecutive successes the window doubles, for example
                            // from 6 to 12. The cap below then keeps it at or under the configured
                            // interval.
                            if (varSuccess >= 5)
                            {
                                varTotalHours *= 2;
                                varSuccess = 0;
                            }

                            //Limita o total de horas ao intervalo configurado
                            if (varTotalHours > varCFeSatTotalHours) { varTotalHours = varCFeSatTotalHours; }

                            //Adicionar o retorno da função caso tenha erro
                            varclsReturnFunc.AddRange(varclsReturnData);

                            if (varclsReturnFunc.HasError)
                            {
                                // Adds an error message naming the branch, serial, period and
                                // session, so the failing window can be identified.
                                varclsReturnFunc = funcStackMessage(varclsReturnFunc, varclsReturnAcc, varclsSatSerial, varDateBegin, varDateEndOf);
                            }

                            //Só pede para parar caso tenha erro de fato, caso contrário, continua o processo
                            if (varclsReturnFunc.HasError || varclsReturnFunc.HasNoBalance) { break; }

                            // Counts this window's values named CFeSatDocOut for the per-serial
                            // log total.
                            varTotalCFeSatBySerial += varclsReturnData.Values.Count(r => clsFunction.IsEqual(r.Name, "CFeSatDocOut", true));

                            //Pega e soma a partir da úlima busca
                            varDateBegin = varDateEndOf;

                            varArguments.TimeAfterAction = DateTime.Now;
                            varArguments.Message = string.Empty;
                            varArguments.ScanReturn = varclsReturnFunc;
                            varArguments.DFe_LastLoad = varDateEndOf;
                            varArguments.CFe_SatSerial = varclsSatSerial.Serial;
                            OnEventStatusProcess(varArguments);

                            // LastScan is saved after each successful window, so a run that stops
                            // midway resumes from the last completed window end.
                            varclsSatSerial.LastScan = varDateEndOf.ToString("yyyy-MM-ddTHH:mm:ss");
                            await varclsDataSatSerial.funcUpdateAsync(varclsSatSerial, false);

                            //Limita a 50 documentos quando o serviço está em LOCK
                            if (clsFunction.Contains(_FeatType, "LOCK"))
                            {
                                // Under LOCK, counts the CFeSatDocOut values in the running
                                // result. Past 50, both this window loop and the serial loop stop.
                                varCFeSatFounded += varclsReturnFunc.Values.Count(r => clsFunction.IsEqual(r.Name, "CFeSatDocOut", true));

                                if (varCFeSatFounded > 50) { break; }
                            }

                            //Limpa para que não duplique as varreduras ao buscar um evento específico (HasChav), caso não tenha evento específico (HasChav) é nulo...
                            if (pclsTaksAction != null) { varclsReturnFunc.ClearValues(); }
                        }
                    }/*ULTIMO PROCESSO BATCH DA FILIAL*/

                    string varMsgLogTrace = $"--> CNPJ: {_Filial.CNPJ} - SAT {varclsSatSerial.Serial} : Busca entre " +
                        String.Format($"{varDateBegin:dd/MM/yyyy HH:mm} e {varDateEndOf:dd/MM/yyyy HH:mm} : {varTotalCFeSatBySerial} documentos encontrados");

                    varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", varMsgLogTrace);

                    varTotalCFeSatBySerial = 0;

                    // Ends the serial loop when the LOCK cap was passed or the latest window
                    // reported no balance. Errors are not tested here, so the next serial starts
                    // with the error still in varclsReturnFunc.
                    if ((clsFunction.Contains(_FeatType, "LOCK") && varCFeSatFounded > 50) || varclsReturnFunc.HasNoBalance) { break; }

                    GC.Collect();
                }/*FIM DO GSAT PROCESSO*/
            }

            //Caso não tenha erros no processamento do documento, seta a última varredura como a última consulta
            if (!varclsReturnFunc.HasError && !varclsReturnFunc.HasNoBalance)
            {
                // Markers are saved only when no error or balance shortage was recorded.
                // LastScanCFeOut takes varEndOfDate only while CFeOutLastScan is empty, and
                // CFeOutFirstScan is always cleared in this branch.
                if (clsFunction.IsEmpty(_Filial.CFeOutLastScan))
                {
                    _Filial.LastScanCFeOut = varEndOfDate.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                
                _Filial.CFeOutFirstScan = string.Empty;

                await new clsDataFilial().funcUpdateAsync(_Filial, _FilialClone, false);
            }

            //Após o processamento, planeja os eventos
            clsBatchService varclsBatchService = new clsBatchService();
            // Planning runs whatever the scan outcome. Only its errors are merged into the
            // returned result.
            clsReturn varclsReturnPlan = await varclsBatchService.funcPlanTaskRequestAsync(_Filial);
            if (varclsReturnPlan.HasError) { varclsReturnFunc.AddRange(varclsReturnPlan); }

            // Sets IS-CFE-SEARCH to "X" on every path that reached the serial loop, including
            // error and no-balance exits from it.
            await varclsDataParameter.funcSetAsync("IS-CFE-SEARCH", "X", true, false);
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds a four-part text (branch CNPJ and name, serial, period, session JSON), traces it,
        /// and adds it to pclsReturn as an "E" message with code "99999". pclsReturn is changed in
        /// place and also returned.
        /// </summary>
        private clsReturn funcStackMessage(clsReturn pclsReturn, clsReturn pclsRetData, SatSerial clsSatSerial, DateTime pDateBegin, DateTime pDateEndOf)
        {
            string varEmitente = "Filial : " + _Filial.CNPJ + " - " + _Filial.Nome + Environment.NewLine;
            string varserial = "Serial : " + clsSatSerial.Serial + Environment.NewLine;
            string varAddPeriod = $"Início : {pDateBegin} / Fim : {pDateEndOf}{Environment.NewLine}";
            // A session that cannot be serialized yields an empty JSON part instead of an
            // exception.
            string varSessao = "Sessão : " + funcGetJsonObject(pclsRetData);
            string varMenssagem = varEmitente + varserial + varAddPeriod + varSessao;

            varclsTracerService.funcTrace(NLog.LogLevel.Info, "CFESAT_NSU", "CFe Sat", "--> Menssagem: " + varMenssagem);

            clsMessage varclsMsg = new clsMessage("E", "99999", varMenssagem);
            pclsReturn.AddMessage(varclsMsg);

            return pclsReturn;
        }

        /// <summary>
        /// Returns the Json.NET text of pObject, or an empty string when serialization throws.
        /// </summary>
        private string funcGetJsonObject(object pObject)
        {
            try
            {
                return JsonConvert.SerializeObject(pObject);
            }
            catch { return string.Empty; }
        }

        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // Copying the delegate first means a handler removed between the null check and the
            // call cannot cause a NullReferenceException.
            EventStatusProcessHandler varevntStatusProcess = EventStatusProcess;

            if (varevntStatusProcess != null)
            {
                varevntStatusProcess(this, e);
            }
        }

        public event EventStatusProcessHandler EventStatusProcess;
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction) { return funcExecuteAsync(pclsTaskAction); }
    }
}
