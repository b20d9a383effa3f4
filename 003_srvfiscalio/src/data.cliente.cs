/*
 * Runs the client's full background synchronization and builds the usage-metrics model sent with
 * it. funcSyncAsync lets only one sync run at a time across the process, using a static
 * single-slot semaphore. It then calls funcSyncDataAsync, which runs a fixed sequence of service
 * syncs and merges every step's messages into one clsReturn. Before most steps it waits while an
 * onboarding form is open. When asked, funcGetMetricsAsync gathers configuration, stored counters,
 * database facts and feature summaries into a MarketModel for the market service. Balance and
 * paid-plan state, sampled before and after the sync, decide which screen refresh is requested.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using Renci.SshNet;
using srv.fiscal.io.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Data;
using util.fiscal.io;
using System.Threading.Tasks;
using System.Net.Http;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using srv.fiscal.io;


namespace srv.fiscal.io
{
    /// <summary>
    /// Holds service and data-access instances as fields and reuses them across the sync and metric
    /// methods; only the semaphore is shared between instances.
    /// </summary>
    public class clsMetricService
    {
        /// <summary>
        /// Partner root values looked up in the metrics; if either lookup returns any partner,
        /// mktHasMercLivreDocs is set to "X".
        /// </summary>
        private const string MERC_LIVRE_ROOT_1 = "20121850";
        private const string MERC_LIVRE_ROOT_2 = "03007331";

        #region variables...

        /// <summary>
        /// Per-instance data helpers reused by several methods below; each new clsMetricService
        /// builds its own set.
        /// </summary>
        data.fiscal.io.clsDataFilial varclsDataFilial = new data.fiscal.io.clsDataFilial();
        clsUserUsageService varclsUserUsageService = new clsUserUsageService();
        data.fiscal.io.clsDataParameter varclsDataParam = new data.fiscal.io.clsDataParameter();
        data.fiscal.io.clsDataSoftware varclsDataSoftware = new data.fiscal.io.clsDataSoftware();

        #endregion variables...

        #region FIELD...

        /// <summary>
        /// Static, with initial and maximum count both 1, so every clsMetricService instance in the
        /// process shares this single slot.
        /// </summary>
        private static readonly SemaphoreSlim varSemaphore = new SemaphoreSlim(1, 1);

        #endregion FIELD...

        /// <summary>
        /// Only reads the count and does not take the slot; a count of 0 means some sync currently
        /// holds it.
        /// </summary>
        public bool funcIsRunning()
        {
            return varSemaphore.CurrentCount <= 0;
        }
        /// <summary>
        /// A call that finds a sync already holding the slot gets a warning and returns without
        /// waiting or syncing. Otherwise it takes the slot, and the finally block gives it back
        /// even when the sync throws.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync(bool pSyncMarket)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            if (funcIsRunning())
            {
                varclsReturnFunc.AddWarn("Já existe uma sincronização em andamento!");
            }
            // At this point the only message that can be present is the warning added just above,
            // so this is the early exit for a sync already in progress.
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }
            try
            {
                await varSemaphore.WaitAsync();
                // Replaces the local result with the sync's own clsReturn, so the caller sees
                // exactly the messages the sync collected.
                varclsReturnFunc = await funcSyncDataAsync(pSyncMarket);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varSemaphore.Release();
            }
            return varclsReturnFunc;
        }



        /// <summary>
        /// Used both for the total balance compared before and after the sync and for the
        /// per-measure balances in the metrics.
        /// </summary>
        private clsBalanceService varclsBalcService = new clsBalanceService();

        /// <summary>
        /// One-shot marker: once MARKET_ONBOARDING_DATE holds any value, later calls return without
        /// changing it. Failures are reported in the returned clsReturn rather than thrown.
        /// </summary>
        public async Task<clsReturn> funcTrySetOnboardAsDoneAsync()
        {
            #region VARIAVEIS LOCAIS...
            clsReturn varclsReturnFunc = new clsReturn();
            #endregion VARIAVEIS LOCAIS...
            try
            {
                string varOnboardDate = await varclsDataParam.funcGetAsync("MARKET_ONBOARDING_DATE");
                if (!clsFunction.IsEmpty(varOnboardDate))
                {
                    return varclsReturnFunc;
                }
                // Stores local time with its UTC offset appended (format yyyy-MM-ddTHH:mm:sszzz);
                // funcGetMetricsAsync later reads it back as mktonboardingdate.
                await varclsDataParam.funcSetAsync("MARKET_ONBOARDING_DATE", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Records MARKET_AHAMOMENT once, and only when the reported moment matches the user's
        /// stored first intention. It does nothing when FIRST_INTENTION is empty, when the marker
        /// is already set, or when pMoment matches none of the three pairs. Example: pMoment
        /// "CTE_DISAGREE" with an intention containing "Desacordo" sets the marker, while
        /// "SCAN_DOCS" with that same intention leaves it empty.
        /// </summary>
        public async Task<clsReturn> funcTrySetAhaMomentAsync(string pMoment)
        {
            #region VARIAVEIS LOCAIS...
            clsReturn varclsReturnFunc = new clsReturn();
            #endregion VARIAVEIS LOCAIS...
            try
            {
                // Passes pMoment through funcGetValue with an empty default before the comparisons
                // below.
                pMoment = clsFunction.funcGetValue(pMoment, "");
                string varFirstInten = await varclsDataParam.funcGetAsync("FIRST_INTENTION");
                if (clsFunction.IsEmpty(varFirstInten))
                {
                    return varclsReturnFunc;
                }
                string varAhaMoment = await varclsDataParam.funcGetAsync("MARKET_AHAMOMENT");
                if (!clsFunction.IsEmpty(varAhaMoment))
                {
                    return varclsReturnFunc;
                }
                // The three checks are independent; any one match is enough to set the flag.
                bool varSetAhaMoment = false;
                if (clsFunction.IsEqual(pMoment, "SCAN_DOCS") && clsFunction.Contains(varFirstInten, "Buscar", true))
                {
                    varSetAhaMoment = true;
                }
                if (clsFunction.IsEqual(pMoment, "CTE_DISAGREE") && clsFunction.Contains(varFirstInten, "Desacordo", true))
                {
                    varSetAhaMoment = true;
                }
                if (clsFunction.IsEqual(pMoment, "DOC_RECOVERY") && clsFunction.Contains(varFirstInten, "Passado", true))
                {
                    varSetAhaMoment = true;
                }
                if (!varSetAhaMoment)
                {
                    return varclsReturnFunc;
                }
                // Uses the same timestamp format as the onboarding marker; the metrics report it
                // as mktahamoment.
                await varclsDataParam.funcSetAsync("MARKET_AHAMOMENT", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        #region funcSyncDataAsync ...
        /// <summary>
        /// Runs every sync step in a fixed order and appends each step's messages to one result. An
        /// error returned by a step does not stop the later steps. An exception skips all remaining
        /// steps and is recorded instead. It returns an empty result without syncing anything when
        /// no user email is configured.
        /// </summary>
        private async Task<clsReturn> funcSyncDataAsync(bool pSyncMarket)
        {
            #region VARIAVEIS LOCAIS...
            clsReturn varclsReturnFunc = new clsReturn();
            data.fiscal.io.clsDataConfig varclsDataConfig = new data.fiscal.io.clsDataConfig();
            bool varIsInitialSync = false;
            #endregion VARIAVEIS LOCAIS...
            try
            {
                data.fiscal.io.Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
                if (clsFunction.IsEmpty(varclsConfig.UserEmail))
                {
                    return varclsReturnFunc;
                }
                // Captured before the contact and installation steps run, so it reflects whether
                // either id was missing when this sync started; it later forces a full screen
                // refresh.
                if (clsFunction.IsEmpty(varclsConfig.ContactId))
                {
                    varIsInitialSync = true;
                }
                else if (clsFunction.IsEmpty(varclsConfig.InstallId))
                {
                    varIsInitialSync = true;
                }
                #region DATA SERVIDOR ...
                // The server date is synced first, before any other service call.
                await clsSrvGeral.funcSyncServerDateAsync();
                #endregion DATA SERVIDOR ...

                #region DEVICES CLIENTE ...
                clsDeviceService srvDevice = new clsDeviceService();
                clsReturn varclsRetDevice = await srvDevice.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetDevice.Messages);
                #endregion DEVICES CLIENTE ...

                #region CONTATO ...
                clsContactService srvContact = new clsContactService();
                clsReturn varclsRetContact = await srvContact.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetContact.Messages);
                #endregion CONTATO ...

                #region INSTALACAO ...
                clsInstallationService srvInstall = new clsInstallationService();
                clsReturn varclsRetInst = await srvInstall.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetInst.Messages);
                #endregion INSTALACAO ...

                #region TRIAL ...
                clsTrialService srvTrial = new clsTrialService();
                clsReturn varclsRetTrial = await srvTrial.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetTrial.Messages);
                #endregion TRIAL ...

                #region WINDOWS USER ...
                clsWinUserService srvWinUser = new clsWinUserService();
                // The result of this step is not added to the returned messages.
                await srvWinUser.funcSetAsync();
                #endregion WINDOWS USER ...

                #region software
                // Re-reads the configuration so the services built below receive the record as
                // stored after the preceding steps, not the copy read at the start.
                varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
                clsSoftwareService varObjSoftClass = new clsSoftwareService(varclsConfig);
                // Paid-plan state before the remaining steps; it is compared with the state after
                // them to decide on a full refresh.
                bool varIsPayedBefore = await varObjSoftClass.funcHasPayedPlanAsync();
                #endregion software
                #region subscription
                // Waits until no onboarding form is open; the boolean it returns is ignored here
                // and at every later call.
                await funcOnboardIsOpenAsync();
                // Balance snapshot taken before companies, subscription and the other steps run,
                // for comparison at the end.
                decimal varBalanceBefore = await varclsBalcService.funcGetTotalBalanceAsync();
                #endregion subscription

                #region COMPANIES ...
                clsInstallFilialService srvInstFilial = new clsInstallFilialService();
                clsReturn varclsRetCmp = await srvInstFilial.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetCmp.Messages);
                #endregion COMPANIES ...

                #region SUBSCRIPTION...
                await funcOnboardIsOpenAsync();

                clsReturn varclsReturnSubscription = await varObjSoftClass.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsReturnSubscription.Messages);
                #endregion SUBSCRIPTION...

                #region PARTICIPANTES ...
                await funcOnboardIsOpenAsync();

                clsPartnerService srvPartner = new clsPartnerService(varclsConfig);
                clsReturn varclsRetPart = await srvPartner.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetPart.Messages);
                #endregion PARTICIPANTES ...

                #region ITENS ...
                await funcOnboardIsOpenAsync();

                clsInvoiceService varObjService = new clsInvoiceService(varclsConfig);
                clsReturn varclsReturnInvoice = await varObjService.funcGetInvoiceAsync();
                varclsReturnFunc.AddRange(varclsReturnInvoice.Messages);
                #endregion ITENS ...

                #region M E D I D A S ...
                await funcOnboardIsOpenAsync();

                clsMeasureService varclsMeaService = new clsMeasureService(varclsConfig);
                clsReturn varclsReturnMeasure = await varclsMeaService.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsReturnMeasure.Messages);
                #endregion M E D I D A S ...


                #region M E D I D A S   P R E Ç O S...
                await funcOnboardIsOpenAsync();

                clsMeaPriceService varclsMeaPriceService = new clsMeaPriceService(varclsConfig);
                clsReturn varclsReturnMeasurePrice = await varclsMeaPriceService.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsReturnMeasurePrice.Messages);
                #endregion M E D I D A S   P R E Ç O S...

                #region SEFAZ ...
                await funcOnboardIsOpenAsync();

                clsDFeDistOutService varclsDFeDistOutService = new clsDFeDistOutService(varclsConfig);
                clsReturn varclsRetDFeDistOut = await varclsDFeDistOutService.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetDFeDistOut.Messages);
                #endregion SEFAZ ...

                #region CLIENT INVOICE ...
                await funcOnboardIsOpenAsync();

                srv.fiscal.io.Api.clsClientService varclsClientService = new srv.fiscal.io.Api.clsClientService(varclsConfig);
                clsReturn varclsRetClient = await varclsClientService.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetClient.Messages);
                #endregion CLIENT INVOICE ...


                #region NPSSURVEY...
                await funcOnboardIsOpenAsync();
                clsNpsSurveyService varclsNpsSurvey = new clsNpsSurveyService();
                clsReturn varclsRetNpsSurvey = await varclsNpsSurvey.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsRetNpsSurvey.Messages);
                #endregion NPSSURVEY...

                #region M A R K E T...
                // The metrics model is built and sent only when the caller asks for it. The model
                // stored under "Market" is passed to the market service as returned. Usage data is
                // recycled only when that market sync reports no error.
                if (pSyncMarket)
                {
                    await funcOnboardIsOpenAsync();
                    clsReturn varclsMarketdata = await funcGetMetricsAsync();
                    varclsReturnFunc.AddRange(varclsMarketdata.Messages);
                    MarketModel varclsMarketFormat = varclsMarketdata.GetObject<MarketModel>("Market");
                    clsMarketService varclsMarketService = new clsMarketService(varclsConfig);
                    clsReturn varclsReturnMarket = await varclsMarketService.funcSyncAsync(varclsMarketFormat);
                    varclsReturnFunc.AddRange(varclsReturnMarket.Messages);
                    if (!varclsReturnMarket.HasError)
                    {
                        await varclsUserUsageService.funcRecycleAsync();
                    }
                }
                #endregion M A R K E T...

                #region M A R K E T   B A N N E R S ...
                await funcOnboardIsOpenAsync();
                clsMktBannerSyncService varclsMarketBannerSync = new clsMktBannerSyncService();
                clsReturn varclsReturnMarketBanner = await varclsMarketBannerSync.funcSyncAsync();
                varclsReturnFunc.AddRange(varclsReturnMarketBanner.Messages);
                #endregion M A R K E T   B A N N E R S ...
                #region subscription
                // Final decision, in priority order: an initial sync or a change in paid-plan
                // state asks for an "ALL" refresh; otherwise a changed total balance asks for
                // "BALANCE". Example: not initial, paid both times, balance 100 before and 80
                // after gives "BALANCE". If nothing changed, no refresh is requested.
                await funcOnboardIsOpenAsync();

                decimal varBalanceAfter = await varclsBalcService.funcGetTotalBalanceAsync();
                bool varIsPayedAfter = await varObjSoftClass.funcHasPayedPlanAsync();
                if (varIsInitialSync)
                {
                    clsFunction.funcSetToUpdateScreen("ALL");
                }
                else if (varIsPayedBefore != varIsPayedAfter)
                {
                    clsFunction.funcSetToUpdateScreen("ALL");
                }
                else if (varBalanceBefore != varBalanceAfter)
                {
                    clsFunction.funcSetToUpdateScreen("BALANCE");
                }

                #endregion subscription
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        #endregion funcSyncDataAsync ...


        #region functions...
        /// <summary>
        /// Polls Application.OpenForms every 5 seconds until no open form's Name contains
        /// "frmOnboard". There is no timeout, so the sync pauses for as long as such a form stays
        /// open. It always returns true.
        /// </summary>
        private async Task<bool> funcOnboardIsOpenAsync()
        {
            bool varIsOpen = false;
            bool varExitLoop = false;
            while (!varExitLoop)
            {
                // Reset on every pass so that a form closed since the last check is no longer
                // counted.
                varIsOpen = false;
                FormCollection varforms = Application.OpenForms;
                foreach (Form itemform in varforms)
                {
                    if (!clsFunction.Contains(itemform.Name, "frmOnboard", true))
                    {
                        continue;
                    }
                    varIsOpen = true;
                    break;
                }
                if (varIsOpen)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
                else
                {
                    varExitLoop = true;
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs at most once per stored flag. It copies grouped document counts into parameters
        /// named TOTAL_DOCS_&lt;model&gt; and grouped event counts into TOTAL_EVTS_&lt;type&gt;.
        /// Example: a group with Item "55" and Quant 12 stores "12" under TOTAL_DOCS_55.
        /// </summary>
        private async Task<clsReturn> funcSetDataCounterAsync()
        {
            #region VARIAVEIS LOCAIS...
            clsReturn varclsReturnFunc = new clsReturn();
            #endregion VARIAVEIS LOCAIS...
            try
            {
                if (!clsFunction.IsEmpty(await varclsDataParam.funcGetAsync("TOTAL_MARKET_STARTED", true, true, false)))
                {
                    return varclsReturnFunc;
                }
                data.fiscal.io.clsDataDoc objDataTotal = new data.fiscal.io.clsDataDoc();
                List<DataQuant> varTotalItems = await objDataTotal.funcGetTotalGroupByModelAsync();
                foreach (DataQuant item in varTotalItems)
                {
                    await varclsDataParam.funcSetAsync(
                        (string.Format("{0}_{1}", "TOTAL_DOCS", item.Item)),
                        (string.Format("{0}", item.Quant)), true);
                }
                data.fiscal.io.clsDataEvent objDataEvt = new data.fiscal.io.clsDataEvent();
                varTotalItems = await objDataEvt.funcGetTotalGroupByTypeAsync();
                foreach (DataQuant item in varTotalItems)
                {
                    await varclsDataParam.funcSetAsync(
                        (string.Format("{0}_{1}", "TOTAL_EVTS", item.Item)),
                        (string.Format("{0}", item.Quant)), true);
                }
                // The flag is written last, so an exception during the copy leaves it unset and
                // the next metrics run repeats the whole copy.
                await varclsDataParam.funcSetAsync("TOTAL_MARKET_STARTED", "TRUE", true);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Builds the MarketModel and returns it under the "Market" key. It starts by seeding the
        /// stored counters; if that seeding fails, the method returns its error without building a
        /// model. Most fields are read inside their own try/catch with an empty or zero fallback,
        /// so one failing source does not abort the rest.
        /// </summary>
        private async Task<clsReturn> funcGetMetricsAsync()
        {
            #region VARIAVEIS LOCAIS...
            clsReturn varclsReturnFunc = new clsReturn();
            #endregion VARIAVEIS LOCAIS...
            try
            {
                data.fiscal.io.clsDataConfig varclsDataConfig = new data.fiscal.io.clsDataConfig();
                MarketModel varclsMarket = new MarketModel();
                data.fiscal.io.Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
                #region set sync count...
                // The result of the counter step becomes this method's result, so any non-error
                // messages it carries are kept.
                varclsReturnFunc = await funcSetDataCounterAsync();
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                #endregion set sync count...
                #region DATA ...
                varclsMarket.mktemail = clsFunction.funcGetValue(varclsConfig.UserEmail);
                varclsMarket.mktemail = clsFunction.funcFixEmail(varclsMarket.mktemail);
                varclsMarket.mktusername = clsFunction.funcGetValue(varclsConfig.UserName);
                varclsMarket.mktuserposition = clsFunction.funcGetValue(varclsConfig.UserPosition);
                varclsMarket.mktusercompany = clsFunction.funcGetValue(varclsConfig.UserCompany);
                varclsMarket.mktuserbusiness = clsFunction.funcGetValue(varclsConfig.UserBusiness);
                varclsMarket.mktuserphone = clsFunction.funcGetValue(varclsConfig.UserPhone);
                varclsMarket.mktinsid = varclsConfig.InstallId;
                try
                {
                    long varTotalDbaCNPJ = await varclsDataFilial.funcGetDbaTotalAsync();
                    // The long count is cast to int to fit the model field; on any exception the
                    // field falls back to 0.
                    varclsMarket.mktcnpjrecorded = (int)varTotalDbaCNPJ;
                }

                catch
                {
                    varclsMarket.mktcnpjrecorded = 0;
                }
                try
                {
                    long varTotalDbaCompany = await varclsDataFilial.funcGetDbaTotalByRootAsync();
                    varclsMarket.mktcompanyrecorded = (int)varTotalDbaCompany;
                }
                catch
                {
                    varclsMarket.mktcompanyrecorded = 0;
                }
                try
                {
                    // Counts branches for the state code "35" only.
                    long varTotalDbaCNPJSaoPaulo = await varclsDataFilial.funcGetTotalByStateAsync("35");
                    varclsMarket.mktcnpjsaopaulo = (int)varTotalDbaCNPJSaoPaulo;
                }
                catch
                {
                    varclsMarket.mktcnpjsaopaulo = 0;
                }
                try
                {
                    long varTotalCertA1 = await varclsDataFilial.funcGetTotalByCertifTypeAsync("A1");
                    varclsMarket.mkttotalcerta1 = (int)varTotalCertA1;
                }
                catch
                {
                    varclsMarket.mkttotalcerta1 = 0;
                }
                try
                {
                    long varTotalCertA3 = await varclsDataFilial.funcGetTotalByCertifTypeAsync("A3");
                    varclsMarket.mkttotalcerta3 = (int)varTotalCertA3;
                }
                catch
                {
                    varclsMarket.mkttotalcerta3 = 0;
                }
                #endregion DATA ...

                #region DOC ITEMS...
                // The document totals come from the TOTAL_DOCS_<model> parameters seeded above,
                // not from a fresh query.
                string varTotalNFeModel55 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_DOCS", "55")),
                    true, true, false);
                varclsMarket.mktnfetotaldocs = clsFunction.funcConvStrToLong(varTotalNFeModel55);
                string varTotalCTeModel57 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_DOCS", "57")),
                    true, true, false);
                string varTotalCTeModel67 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_DOCS", "67")),
                    true, true, false);
                // Two model counters are summed into one field. Example: "3" under model 57 and
                // "2" under 67 give 5.
                varclsMarket.mktctetotaldocs = (clsFunction.funcConvStrToLong(varTotalCTeModel57)) + (clsFunction.funcConvStrToLong(varTotalCTeModel67));

                string varTotalMDFeModel = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_DOCS", "58")),
                    true, true, false);
                varclsMarket.mktmdfetotaldocs = clsFunction.funcConvStrToLong(varTotalMDFeModel);
                string varTotalNFCEModel = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_DOCS", "65")),
                    true, true, false);
                varclsMarket.mktnfcetotaldocs = clsFunction.funcConvStrToLong(varTotalNFCEModel);
                string varTotalCFeModel = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_DOCS", "59")),
                    true, true, false);
                varclsMarket.mktcfetotaldocs = clsFunction.funcConvStrToLong(varTotalCFeModel);

                string varTotalNFSeModel = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_DOCS", "95")),
                    true, true, false);
                varclsMarket.mktnfsetotaldocs = clsFunction.funcConvStrToLong(varTotalNFSeModel);

                // General total is the sum of the six per-type document totals just computed.
                varclsMarket.mktgeraltotaldocs = varclsMarket.mktnfetotaldocs +
                                                 varclsMarket.mktctetotaldocs +
                                                 varclsMarket.mktmdfetotaldocs +
                                                 varclsMarket.mktnfcetotaldocs +
                                                 varclsMarket.mktcfetotaldocs +
                                                 varclsMarket.mktnfsetotaldocs;
                #endregion DOC ITEMS...
                #region EVENT ITEMS...
                string varTotalEvt210210 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "210210")),
                    true, true, false);
                string varTotalEvt210200 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "210200")),
                    true, true, false);
                string varTotalEvt210240 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "210240")),
                    true, true, false);
                string varTotalEvt210220 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "210220")),
                    true, true, false);
                // Four event-type counters are added into the single mktnfeevents value.
                varclsMarket.mktnfeevents = (clsFunction.funcConvStrToLong(varTotalEvt210210)) + (clsFunction.funcConvStrToLong(varTotalEvt210200)) + (clsFunction.funcConvStrToLong(varTotalEvt210240)) + (clsFunction.funcConvStrToLong(varTotalEvt210220));

                string varTotalEvt610110 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "610110")),
                    true, true, false);
                varclsMarket.mktcteevents = clsFunction.funcConvStrToLong(varTotalEvt610110);
                string varTotalEvt310620 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "310620")),
                    true, true, false);
                varclsMarket.mktmdfeevents = clsFunction.funcConvStrToLong(varTotalEvt310620);
                string varTotalEvt747474 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "747474")),
                    true, true, false);
                varclsMarket.mktevent747474 = clsFunction.funcConvStrToLong(varTotalEvt747474);

                string varTotalEvt757575 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "757575")),
                    true, true, false);
                varclsMarket.mktevent757575 = clsFunction.funcConvStrToLong(varTotalEvt757575);

                string varTotalEvt858585 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "858585")),
                    true, true, false);
                varclsMarket.mktevent858585 = clsFunction.funcConvStrToLong(varTotalEvt858585);

                string varTotalEvtSufVistoria990900 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "990900")),
                    true, true, false);
                string varTotalEvt630690 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "630690")),
                    true, true, false);
                varclsMarket.mktqtdsuframavistoria = clsFunction.funcConvStrToLong(varTotalEvtSufVistoria990900);

                // Adds the 630690 counter to the 990900 value assigned just above, so the field
                // holds both.
                varclsMarket.mktqtdsuframavistoria = varclsMarket.mktqtdsuframavistoria + clsFunction.funcConvStrToLong(varTotalEvt630690);

                string varTotalEvtSufInternalizacao990910 = await varclsDataParam.funcGetAsync(
                    (string.Format("{0}_{1}", "TOTAL_EVTS", "990910")),
                    true, true, false);
                varclsMarket.mktqtdsuframainternalizacao = clsFunction.funcConvStrToLong(varTotalEvtSufInternalizacao990910);
                #endregion EVENT ITEMS...

                #region PROGRAM DATA ...
                #region version...
                try
                {
                    varclsMarket.mktsoftversion = Application.ProductVersion;
                }
                catch
                {
                    varclsMarket.mktsoftversion = string.Empty;
                }
                #endregion version...
                #region total referral boss-wife ...
                try
                {
                    data.fiscal.io.clsDataReferralEmail varRefEmailData = new data.fiscal.io.clsDataReferralEmail();
                    long varTotalRefEmail = await varRefEmailData.funcGetTotalAsync();
                    varclsMarket.mkttotalreferral = (int)varTotalRefEmail;
                }
                catch
                {
                    varclsMarket.mkttotalreferral = 0;
                }
                #endregion total referral boss-wife ...
                // The database handler is disposed when this block ends, after the first-access
                // date, engine type and size have been read.
                using (data.fiscal.io.intDatabase varDbaHandler = await (new clsDbaFactory()).funcGetClassAsync())
                {
                    #region first access...
                    try
                    {
                        string varDbaDtCreate = varDbaHandler.funcGetCreationDate();
                        string varFirstAccess = clsFunction.funcGetValue(varclsConfig.FirstAccessDate);
                        // When the configuration has no first-access date, the database creation
                        // date is saved into it. varFirstAccess was read before this update, so it
                        // still holds the earlier value.
                        if (clsFunction.IsEmpty(varclsConfig.FirstAccessDate))
                        {
                            varclsConfig.FirstAccessDate = varDbaDtCreate;
                            await varclsDataConfig.funcUpdateAsync(varclsConfig);
                        }
                        // Sends whichever of the two strings sorts first under string.CompareTo;
                        // when both use the same date format, that is the earlier date.
                        if (varDbaDtCreate.CompareTo(varFirstAccess) <= 0)
                        {
                            varclsMarket.mktfirstaccess = varDbaDtCreate;
                        }
                        else
                        {
                            varclsMarket.mktfirstaccess = varFirstAccess;
                        }
                    }
                    catch
                    {
                        varclsMarket.mktfirstaccess = string.Empty;
                    }
                    #endregion first access...
                    #region database engine type ...
                    try
                    {
                        varclsMarket.mktdbatype = varDbaHandler.funcGetDbaType();
                    }
                    catch
                    {
                        varclsMarket.mktdbatype = string.Empty;
                    }
                    #endregion database engine type ...
                    #region size of dba ...
                    try
                    {
                        clsDbaStorageService varLclService = new clsDbaStorageService();
                        long varTotalDbaSize = await varLclService.funcGetDbaSizeAsync();
                        varclsMarket.mktdatabasesize = varTotalDbaSize;
                    }
                    catch
                    {
                        varclsMarket.mktdatabasesize = 0;
                    }
                    #endregion size of dba ...
                }
                #region last access...
                try
                {
                    // Sends only today's local date as yyyy-MM-dd, without a time part.
                    varclsMarket.mktlastaccess = DateTime.Now.ToString("yyyy-MM-dd");
                }
                catch
                {
                    varclsMarket.mktlastaccess = string.Empty;
                }
                #endregion last access...
                #region last time the software was used...
                try
                {
                    varclsMarket.mktlastutilization = await varclsDataParam.funcGetAsync("USER_LAST_USE");
                }
                catch
                {
                    varclsMarket.mktlastutilization = string.Empty;
                }

                #endregion last time the software was used...
                #region list of programs...
                try
                {
                    clsFileManager varclsFileManager = new clsFileManager();
                    varclsMarket.mktprogramlist = varclsFileManager.funcGetSoftwareList();
                }
                catch
                {
                    varclsMarket.mktprogramlist = string.Empty;
                }
                #endregion list of programs...
                #region uninstaller date...
                try
                {
                    clsFileManager varclsFileManager = new clsFileManager();
                    varclsMarket.mktprogramlist = varclsFileManager.funcGetSoftwareList();
                }
                catch
                {
                    varclsMarket.mktprogramlist = string.Empty;
                }
                #endregion uninstaller date...
                #region fiscal server ...
                try
                {
                    // Reports clsFunction.IsService converted to a string through
                    // funcConvBoolToStr.
                    varclsMarket.mktfiscalserver = clsFunction.funcConvBoolToStr(clsFunction.IsService);
                }
                catch
                {
                    varclsMarket.mktfiscalserver = string.Empty;
                }
                #endregion fiscal server ...
                #region request train...
                try
                {
                    varclsMarket.mktrequesttrain = clsFunction.funcGetValue(varclsConfig.UserTrain);
                }
                catch
                {
                    varclsMarket.mktrequesttrain = string.Empty;
                }
                #endregion request train...
                #region mktUninstallerDate ...
                try
                {
                    varclsMarket.mktuninstallerdate = string.Empty;
                }
                catch
                {
                    varclsMarket.mktuninstallerdate = string.Empty;
                }
                #endregion mktUninstallerDate ...
                #region mktEmailDocs ...
                try
                {
                    // The stored configuration strings are converted to int; any exception leaves
                    // 0.
                    varclsMarket.mktemaildocs = clsFunction.funcConvStrToInt(varclsConfig.EmailForDocs);
                }
                catch
                {
                    varclsMarket.mktemaildocs = 0;
                }
                #endregion mktEmailDocs ...
                #region mktEmailEvents...
                try
                {
                    varclsMarket.mktemailevents = clsFunction.funcConvStrToInt(varclsConfig.EmailForEvents);
                }
                catch
                {
                    varclsMarket.mktemailevents = 0;
                }
                #endregion mktEmailEvents...
                #region startup ...
                try
                {
                    // Reports "Inativo" when NotAutoStartup is "S", otherwise "Ativo".
                    varclsMarket.mktautostartup = await funcGetAutoStartupAsync();
                }
                catch
                {
                    varclsMarket.mktautostartup = string.Empty;
                }
                #endregion startup ...
                #region channels inbound ...
                try
                {
                    // Only the number of inbound channels is sent, not their details.
                    List<data.fiscal.io.Channel> varChannelsInb = await (new clsDataChannel()).funcGetReceivListAsync();
                    varclsMarket.mktchannelsinb = varChannelsInb.Count;
                }
                catch
                {
                    varclsMarket.mktchannelsinb = 0;
                }
                #endregion channels inbound ...
                #region channels outbound ...
                try
                {
                    List<data.fiscal.io.Channel> varChannelsOut = await (new clsDataChannel()).funcGetSenderListAsync();
                    varclsMarket.mktchannelsout = varChannelsOut.Count;
                }
                catch
                {
                    varclsMarket.mktchannelsout = 0;
                }
                #endregion channels outbound ...
                #region trial...
                try
                {
                    varclsMarket.mkttrialbegindate = clsFunction.funcGetValue(varclsConfig.TrialBeginDate);
                }
                catch
                {
                    varclsMarket.mkttrialbegindate = string.Empty;
                }
                try
                {
                    varclsMarket.mkttrialenddate = clsFunction.funcGetValue(varclsConfig.TrialEndDate);
                }
                catch
                {
                    varclsMarket.mkttrialenddate = string.Empty;
                }
                #endregion trial...
                #region payed plans ...
                try
                {
                    varclsMarket.mktpricingdate = await varclsDataParam.funcGetAsync("PRICING_CALL_DATE");
                }
                catch
                {
                    varclsMarket.mktpricingdate = string.Empty;
                }
                #endregion payed plans ...
                #region list of payed plans...
                try
                {
                    // Returns the comma-separated paid plan ids, or the free ones when no paid
                    // plan exists.
                    varclsMarket.mktpayedplans = await funcGetPayedPlansAsync();
                }
                catch
                {
                    varclsMarket.mktpayedplans = string.Empty;
                }
                #endregion list of payed plans...
                #region size of dba in megabytes...
                try
                {
                    clsBackupService varclsBackupService = new clsBackupService();
                    // The size comes back as a string and is converted to long; any exception
                    // leaves 0.
                    string varClientDbaSizeInMega = varclsBackupService.funcGetDbaSizeInMegaBytes(varclsConfig);
                    varclsMarket.mktdbasizemega = clsFunction.funcConvStrToLong(varClientDbaSizeInMega);
                }
                catch
                {
                    varclsMarket.mktdbasizemega = 0;
                }
                #endregion size of dba in megabytes...

                #region backup...
                try
                {
                    varclsMarket.mktbackupactive = varclsConfig.BackupActive;
                }
                catch
                {
                    varclsMarket.mktbackupactive = string.Empty;
                }
                #endregion backup...

                #region mercado livre ...
                // Both root lookups are merged, and null results are skipped; only whether any
                // partner was found is reported.
                try
                {
                    var varclsDataParner = new clsDataPartner();
                    var varMLDocs = new List<Partner>();
                    var varItensMLSellClientCnpj = await varclsDataParner.funcGetItemByRootAsync(MERC_LIVRE_ROOT_1);
                    if (varItensMLSellClientCnpj != null)
                    {
                        varMLDocs.AddRange(varItensMLSellClientCnpj);
                    }
                    var varItensMLBuyProviderCnpj = await varclsDataParner.funcGetItemByRootAsync(MERC_LIVRE_ROOT_2);
                    if (varItensMLBuyProviderCnpj != null)
                    {
                        varMLDocs.AddRange(varItensMLBuyProviderCnpj);
                    }

                    if (varMLDocs.Count > 0)
                    {
                        varclsMarket.mktHasMercLivreDocs = "X";
                    }
                    else
                    {
                        varclsMarket.mktHasMercLivreDocs = string.Empty;
                    }
                }
                catch
                {
                    varclsMarket.mktHasMercLivreDocs = string.Empty;
                }
                #endregion mercado livre ...


                #region first intent...
                try
                {
                    varclsMarket.mktfirstintent = await varclsDataParam.funcGetAsync("FIRST_INTENTION");
                }
                catch
                {
                    varclsMarket.mktfirstintent = string.Empty;
                }
                #endregion first intent...
                #region mktUninstallerDate...
                // The field sent is a fixed far-future constant date from the DateTime
                // constructor, formatted yyyy-MM-dd, replacing the empty value assigned earlier.
                varclsMarket.mktuninstallerdate = new DateTime(9999, 12, 31).ToString("yyyy-MM-dd");
                #endregion mktUninstallerDate...
                #region onboarding date...
                try
                {
                    varclsMarket.mktonboardingdate = await varclsDataParam.funcGetAsync("MARKET_ONBOARDING_DATE");
                }
                catch
                {
                    varclsMarket.mktonboardingdate = string.Empty;
                }
                #endregion onboarding date...
                #region onboarding aha moment...
                try
                {
                    varclsMarket.mktahamoment = await varclsDataParam.funcGetAsync("MARKET_AHAMOMENT");
                }
                catch
                {
                    varclsMarket.mktahamoment = string.Empty;
                }
                #endregion onboarding aha moment...
                #region USER USAGE ...
                try
                {
                    // On any failure an empty list is sent rather than null.
                    List<MarketUserUsage> varMrkUsage = await varclsUserUsageService.funcGetMarketListAsync();
                    varclsMarket.mktuserusage = varMrkUsage;
                }
                catch
                {
                    varclsMarket.mktuserusage = new List<MarketUserUsage>();
                }
                #endregion USER USAGE ...


                #region recorded states...
                try
                {
                    varclsMarket.mktrecordedstates = await funcGetRecordedStatesAsync();
                }
                catch
                {
                    varclsMarket.mktrecordedstates = string.Empty;
                }
                #endregion recorded states...
                #region measures...
                try
                {
                    varclsMarket.mktmeasures = await funcGetMarketMeasuresAsync();
                }
                catch
                {
                    varclsMarket.mktmeasures = new List<MarketMeasureModel>();
                }
                #endregion measures...
                #endregion PROGRAM DATA ...
                #region M E T R I C S - F E A T...
                // Feature metrics are added to the same model object. Their errors are merged only
                // when the call reports an error. The model is replaced only when a "Market" value
                // comes back.
                clsReturn varMktFeatList = await funcGetFeatMetricListAsync(varclsConfig, varclsMarket);
                if (varMktFeatList.HasError)
                {
                    varclsReturnFunc.AddRange(varMktFeatList);
                }

                // The returned model is the same object that was passed in. Even when the callee
                // returns early without a "Market" value, its items list has already been reset on
                // varclsMarket.
                MarketModel varclsMarketAux = varMktFeatList.GetObject<MarketModel>("Market");
                if (varclsMarketAux != null) varclsMarket = varclsMarketAux;
                #endregion M E T R I C S - F E A T...
                // funcSyncDataAsync reads this key to get the model for the market service.
                varclsReturnFunc.AddValue("Market", varclsMarket);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Lists the external ids of this software's products as a comma-separated string. Paid
        /// types take precedence: if any product type contains "PAYED", only those ids are
        /// returned; otherwise the "FREE" ids are. Example: A PAYED, B FREE, C PAYED gives "A,C",
        /// while only B FREE gives "B". It returns empty when the software or its product list is
        /// missing.
        /// </summary>
        public async Task<string> funcGetPayedPlansAsync()
        {
            clsDataProduct varObjData = new clsDataProduct();
            string varPayedPlans = string.Empty;
            string varFreePlans = string.Empty;
            string varSoftExtId = clsFunction.funcGetSoftExtId();
            Software varclsSoft = await varclsDataSoftware.funcGetItemByExtIdAsync(varSoftExtId);
            if (varclsSoft == null)
            {
                return varPayedPlans;
            }
            List<Product> varProducts = await varObjData.funcGetListBySoftwareAsync(varclsSoft.SoftId);
            if (varProducts == null)
            {
                return varPayedPlans;
            }
            foreach (Product varItem in varProducts)
            {
                if (varItem == null)
                {
                    continue;
                }
                // The paid check runs first, so a type containing both words counts as paid only.
                if (clsFunction.Contains(varItem.ProdType, "PAYED"))
                {
                    varPayedPlans = varPayedPlans + varItem.ProdExtId + ",";
                    continue;
                }
                if (clsFunction.Contains(varItem.ProdType, "FREE"))
                {
                    varFreePlans = varFreePlans + varItem.ProdExtId + ",";
                    continue;
                }
            }
            // funcClearEnd with "," is applied after the loop, which appends a comma after every
            // id.
            varPayedPlans = clsFunction.funcClearEnd(varPayedPlans, ",");
            varFreePlans = clsFunction.funcClearEnd(varFreePlans, ",");

            if (!clsFunction.IsEmpty(varPayedPlans))
            {
                return varPayedPlans;
            }
            return varFreePlans;
        }
        /// <summary>
        /// Adds per-feature items to pclsMarket. Each feature with an external id gets a clicks
        /// item read from the parameter "&lt;FeatExtId&gt;-CLICKS". When a table handler exists for
        /// the feature, it also gets quantity and value items from that handler's summary. Errors
        /// from individual summaries are collected while the loop continues.
        /// </summary>
        private async Task<clsReturn> funcGetFeatMetricListAsync(data.fiscal.io.Configuration pclsConfig, MarketModel pclsMarket)
        {
            #region VARIAVEIS LOCAIS...
            data.fiscal.io.clsDataSoftware varDtSoft = new data.fiscal.io.clsDataSoftware();
            data.fiscal.io.clsDataFeature varObjData = new data.fiscal.io.clsDataFeature(pclsConfig);
            clsReturn varclsReturnFunc = new clsReturn();
            #endregion VARIAVEIS LOCAIS...
            try
            {
                // Always starts from an empty items list, so repeated runs on the same model do
                // not accumulate items.
                pclsMarket.items = new List<MarketModelItem>();
                Software varclsSoft = await varDtSoft.funcGetItemByExtIdAsync(clsFunction.funcGetSoftExtId());
                if (varclsSoft == null)
                {
                    return varclsReturnFunc;
                }
                List<data.fiscal.io.Feature> varFeatures = await varObjData.funcGetListBySoftwareAsync(varclsSoft.SoftId);
                if (varFeatures == null)
                {
                    return varclsReturnFunc;
                }
                if (pclsMarket.items == null)
                {
                    pclsMarket.items = new List<MarketModelItem>();
                }
                clsTabDataSqlHandler varclsTabHandler = new clsTabDataSqlHandler();
                foreach (data.fiscal.io.Feature varFeature in varFeatures)
                {
                    if (clsFunction.IsEmpty(varFeature.FeatExtId))
                    {
                        continue;
                    }
                    // Item names are the id lower-cased with hyphens replaced by underscores.
                    // Example: "NFE-Scan" becomes "nfe_scan_clicks", "nfe_scan_quants" and
                    // "nfe_scan_values".
                    string varFeatName = varFeature.FeatExtId.Replace("-", "_").ToLower();
                    string varFeatNameClick = varFeatName + "_clicks";
                    string varFeatAux = await varclsDataParam.funcGetAsync(varFeature.FeatExtId + "-CLICKS", false, false, false);
                    pclsMarket.AddItem(varFeatNameClick, varFeatAux);
                    var objSql = varclsTabHandler.funcGetClass(varFeature.FeatExtId);
                    // Features without a table handler keep only their clicks item.
                    if (objSql == null)
                    {
                        continue;
                    }
                    clsReturn objReturn = await objSql.funcResumeAsync(varFeature.FeatType);
                    if (objReturn.HasError)
                    {
                        varclsReturnFunc.AddRange(objReturn);
                    }
                    // The summary is read from the "ObjQtdVlr" key; when that key is absent, the
                    // feature gets no quants or values items.
                    DataResume varddQtdVlr = (DataResume)objReturn.GetObject("ObjQtdVlr");
                    if (varddQtdVlr == null)
                    {
                        continue;
                    }
                    string varFeatNameH = varFeatName + "_quants";
                    pclsMarket.AddItem(varFeatNameH, varddQtdVlr.Quant);
                    string varFeatNameV = varFeatName + "_values";
                    // The summary Value is cast to double before being added as an item.
                    pclsMarket.AddItem(varFeatNameV, (double)varddQtdVlr.Value);
                }
                varclsReturnFunc.AddValue("Market", pclsMarket);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Reads the configuration fresh instead of using the caller's copy, and maps "S" in
        /// NotAutoStartup to "Inativo" and anything else to "Ativo".
        /// </summary>
        private async Task<string> funcGetAutoStartupAsync()
        {
            string varstatus = string.Empty;

            data.fiscal.io.clsDataConfig varclsDataConfig = new data.fiscal.io.clsDataConfig();
            data.fiscal.io.Configuration varclsConfiguration = await varclsDataConfig.funcGetItemByKeyAsync();
            if (clsFunction.IsEqual(clsFunction.funcGetValue(varclsConfiguration.NotAutoStartup), "S"))
            {
                varstatus = "Inativo";
            }
            else
            {
                varstatus = "Ativo";
            }
            return varstatus;
        }
        /// <summary>
        /// Builds a comma-separated list of state abbreviations from the distinct, non-empty Estado
        /// values of the branch list. Values with no matching state record are skipped. Distinct
        /// uses the default case-sensitive string comparison.
        /// </summary>
        private async Task<string> funcGetRecordedStatesAsync()
        {
            string varStatesRecorded = string.Empty;
            data.fiscal.io.clsDataEstado varclsDataEstado = new data.fiscal.io.clsDataEstado();
            var varFilialViews = await varclsDataFilial.funcGetListAsync();
            var varSigla = varFilialViews.Where(r => !clsFunction.IsEmpty(r.Estado)).Select(r => r.Estado).Distinct();
            foreach (var itemSigla in varSigla)
            {
                var itemEstado = await varclsDataEstado.funcGetItemByKeyAsync(itemSigla);
                if (itemEstado != null)
                {
                    varStatesRecorded = varStatesRecorded + itemEstado.Sigla + ",";
                }
            }
            varStatesRecorded = clsFunction.funcClearEnd(varStatesRecorded, ",");
            return varStatesRecorded;
        }

        /// <summary>
        /// Returns one balance summary per measure external id. Ids are trimmed and de-duplicated
        /// case-insensitively, and the first occurrence wins. Example: "kg", " KG " and "Kg"
        /// produce a single entry for "kg". Null items, empty ids and a null list are skipped and
        /// yield no entries.
        /// </summary>
        private async Task<List<MarketMeasureModel>> funcGetMarketMeasuresAsync()
        {
            var varResult = new List<MarketMeasureModel>();
            var varObjMeasureClass = new data.fiscal.io.clsDataObjectMeasure();
            var varItems = await varObjMeasureClass.funcGetListAsync();
            if (varItems == null)
            {
                return varResult;
            }
            var varSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in varItems)
            {
                if (item == null)
                {
                    continue;
                }
                string varMeaExtId = clsFunction.funcGetValue(item.MeaExtId).Trim();
                if (clsFunction.IsEmpty(varMeaExtId) || varSeen.Contains(varMeaExtId))
                {
                    continue;
                }
                varSeen.Add(varMeaExtId);
                // One balance lookup is made per distinct id; the true flag is passed unchanged to
                // funcGetBalanceAsync.
                var varBalances = await varclsBalcService.funcGetBalanceAsync(varMeaExtId, true);
                varResult.Add(new MarketMeasureModel()
                {
                    MeaExtId = varMeaExtId,
                    TotalPlan = varBalances.TotalPlan,
                    TotalReal = varBalances.TotalReal,
                    TotalBalc = varBalances.TotalBalc
                });
            }
            return varResult;
        }
        #endregion functions...
    }
}
