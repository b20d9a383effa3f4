/*
 * Computes usage balances and costs for metered measures. funcGetBalanceAsync does most of the
 * work: it sums planned and used amounts from the measure objects of one external metric id, uses
 * the database size as usage for the storage metric, then derives the remaining balance, the usage
 * percentage and an alert level, and updates the global storage flags in clsFunction.
 * funcGetTotalBalanceAsync adds up the balances of the four metric constants. The cost methods
 * turn events, or one prospective document, into grouped scopes, look up a unit price for each
 * scope and multiply it by that scope's count. A static refresh timestamp, shared by all
 * instances, throttles database size queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;
using System.Globalization;
using System.Threading;

namespace srv.fiscal.io
{
    public class clsBalanceService
    {

        /// <summary>
        /// External metric ids passed to funcGetBalanceAsync. funcGetTotalBalanceAsync sums all
        /// four, and only consMetStorageOpen switches on the database size, refresh throttle and
        /// storage flag logic.
        /// </summary>
        public static string consMetInstallation = "MON-MEA-005";
        public static string consMetDowQuerySpec = "MON-MEA-010";
        public static string consMetFilialOpen = "MON-MEA-015";
        public static string consMetStorageOpen = "MON-MEA-020";

        /// <summary>
        /// Culture captured by the constructor and read by funcGetValor. It stays null if pt-BR
        /// cannot be created, and NumberFormatInfo.GetInstance then falls back to the current
        /// culture.
        /// </summary>
        private CultureInfo _CurrentCulture = null;

        /// <summary>
        /// Data access objects reused across calls. The cost methods still create a separate
        /// clsDataObjectMeasure for the single-measure lookup by external id.
        /// </summary>
        clsDataObjectMeasure varclsDataObjMeasure = new clsDataObjectMeasure();
        clsDataEstado varclsDataState = new clsDataEstado();
        clsDataMeasurePrice varclsDataPrice = new clsDataMeasurePrice();
        clsDataMeaDownItem varclsDataItem = new clsDataMeaDownItem();

        clsDbaStorageService _clsStorageService = new clsDbaStorageService();
        clsDataConfig _clsDataConfig = new clsDataConfig();

        /// <summary>
        /// Static, so shared by every instance: the time of the last live database size query.
        /// Starting far in the past makes the first throttled storage check refresh.
        /// </summary>
        private static DateTime _LastDbaStoreRefresh = new DateTime(2000, 01, 01);

        public clsBalanceService()
        {
            // Sets pt-BR on the calling thread, so the four-decimal formatting in funcGetValStr
            // uses that culture's separators. Culture errors are swallowed and _CurrentCulture
            // stays null.
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");
                this._CurrentCulture = Thread.CurrentThread.CurrentCulture;
            }
            catch (CultureNotFoundException)
            {
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Sums the remaining balance (TotalBalc) of the four metrics, each fetched with refresh
        /// on, so the storage size is queried again every time. A null result counts as zero
        /// through an empty BalanceModel. Example: balances 10, 0, 5 and 2 give 17.
        /// </summary>
        public async Task<decimal> funcGetTotalBalanceAsync()
        {
            clsBalanceService.BalanceModel varclsBalInstall = await this.funcGetBalanceAsync(consMetInstallation);
            if (varclsBalInstall == null)
            {
                varclsBalInstall = new BalanceModel();
            }
            BalanceModel varclsBalDownQuery = await this.funcGetBalanceAsync(clsBalanceService.consMetDowQuerySpec);
            if (varclsBalDownQuery == null)
            {
                varclsBalDownQuery = new BalanceModel();
            }
            BalanceModel varclsBalFilialOpen = await this.funcGetBalanceAsync(consMetFilialOpen);
            if (varclsBalFilialOpen == null)
            {
                varclsBalFilialOpen = new BalanceModel();
            }
            BalanceModel varclsBalStorageOpen = await this.funcGetBalanceAsync(consMetStorageOpen);
            if (varclsBalStorageOpen == null)
            {
                varclsBalStorageOpen = new BalanceModel();
            }
            return (varclsBalInstall.TotalBalc + varclsBalDownQuery.TotalBalc) + varclsBalFilialOpen.TotalBalc + varclsBalStorageOpen.TotalBalc;
        }

        /// <summary>
        /// Runs the measure sync through clsMeasureService and turns any exception into an entry on
        /// the returned clsReturn, so callers get a result object instead of a throw.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsMeasureService varclsMeaService = new clsMeasureService(null);
                varclsReturnFunc = await varclsMeaService.funcSyncAsync();
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// QUANT measures are shown as whole numbers. Any other type gets four decimals with the
        /// thread culture's separators, e.g. 1234.5 becomes 1.234,5000 under pt-BR.
        /// </summary>
        public string funcGetValStr(string pMeaType, decimal pValue)
        {
            if (clsFunction.IsEqual(pMeaType, "QUANT"))
            {
                return clsFunction.funcConvDecToInt(pValue).ToString();
            }
            else
            {
                return string.Format("{0:N4}", pValue);
            }
        }

        /// <summary>
        /// Turns a raw stored value into a decimal. A missing value goes through funcGetValue with
        /// an empty default, and dots become commas, so text like 12.5 reads as 12,5 before
        /// funcConvStrToDec parses it.
        /// </summary>
        public decimal funcGetValor(object pValue)
        {
            pValue = clsFunction.funcGetValue(pValue, "");

            string varValueRef = pValue.ToString();
            varValueRef = varValueRef.Replace(".", ",");

            varValueRef = string.Format("{0:N4}", varValueRef);

            NumberFormatInfo varNumberFormat = NumberFormatInfo.GetInstance(this._CurrentCulture);
            varValueRef.Replace(varNumberFormat.CurrencyDecimalSeparator, ",");
            return clsFunction.funcConvStrToDec(varValueRef);
        }

        /// <summary>
        /// Prices a set of events for one measure. A QUANT measure is priced as the number of
        /// remaining events. Any other measure is grouped into scopes, with one price lookup per
        /// scope.
        /// </summary>
        public async Task<decimal> funcGetTotalCostAsync(string pMeaExId, clsEventData pclsEvtData)
        {
            clsDataObjectMeasure varclsDataObj = new clsDataObjectMeasure();

            List<Event> varEvList = pclsEvtData.EvtList.ToList();

            if (!clsFunction.IsAdmin)
            {
                // Non-admins keep only events whose Protc is empty.
                varEvList.RemoveAll(r => !clsFunction.IsEmpty(r.Protc));
            }

            ObjectMeasure varclsMeasure = await varclsDataObj.funcGetItemByMeaExtIdAsync(pMeaExId);
            if (varclsMeasure == null)
            {
                // Unknown metric id, so there is nothing to price.
                return 0;
            }

            if (clsFunction.IsEqual(varclsMeasure.MeaType, "QUANT"))
            {
                // Count-based measures cost one unit per remaining event, e.g. 12 events give 12.
                return varEvList.Count;
            }
            // Every object of the measure adds its ObmRQtd to each scope's lookup quantity below.
            List<ObjectMeasure> varObjList = await this.varclsDataObjMeasure.funcGetListByMeaIdAsync(varclsMeasure.MeaId);

            List<clsDataMeaDownItem.clsEvtEscope> varObjEvtList = await this.funcGetSumDataAsync(varEvList);

            MeasurePrice varclsPrice = new MeasurePrice();
            varclsPrice.MdhId = "$)W&ALSALSD";
            decimal varTotalCost = 0;
            foreach (clsDataMeaDownItem.clsEvtEscope varclsObjItem in varObjEvtList)
            {
                List<MeaDownItem> varItemList = await this.varclsDataItem.funcGetListAsync(varclsObjItem);
                if (varItemList == null)
                {
                    varItemList = new List<MeaDownItem>();
                }

                clsDataMeasurePrice.clsPriceInput varclsInput = new clsDataMeasurePrice.clsPriceInput();
                varclsInput.MeaId = varclsMeasure.MeaId;
                varclsInput.MeaDownList = varItemList;
                varclsInput.Quantity = varclsObjItem.Quantity;
                // The lookup quantity is the scope count plus all ObmRQtd values, so the price
                // lookup sees usage already recorded. Example: a scope of 3 with objects holding
                // 10 and 5 looks up 18.
                foreach (ObjectMeasure varclsObj in varObjList)
                {
                    varclsInput.Quantity += clsFunction.funcConvStrToLong(varclsObj.ObmRQtd);
                }

                varclsPrice = await this.varclsDataPrice.funcGetItemByKeyAsync(varclsInput);
                if (varclsPrice == null)
                {
                    varclsPrice = new MeasurePrice();
                }

                // The multiplier is the scope's own count, not the lookup quantity, so in the
                // example above the cost is the unit price times 3. Costs of all scopes are
                // summed.
                varTotalCost += this.funcGetValor(varclsPrice.MepPriceByUnit) * Convert.ToDecimal(varclsObjItem.Quantity);
            }
            return varTotalCost;
        }

        /// <summary>
        /// Estimates the cost of one more document of model pDocModel for the branch. It uses the
        /// same price lookup as funcGetTotalCostAsync, with a one-document scope built from the
        /// branch itself.
        /// </summary>
        public async Task<decimal> funcGetTotalCostToDoneAsync(FilialView pclsFilial, string pMeaExId, string pDocModel)
        {
            clsDataObjectMeasure varclsDataObj = new clsDataObjectMeasure();
            ObjectMeasure varclsMeasure = await varclsDataObj.funcGetItemByMeaExtIdAsync(pMeaExId);
            if (varclsMeasure == null)
            {
                return 0;
            }
            List<ObjectMeasure> varObjList = await this.varclsDataObjMeasure.funcGetListByMeaIdAsync(varclsMeasure.MeaId);

            clsDataMeaDownItem.clsEvtEscope varclsScopeItem = this.funcGetEvtEscopeToDone(pclsFilial, pDocModel);
            List<MeaDownItem> varItemList = await this.varclsDataItem.funcGetListAsync(varclsScopeItem);
            if (varItemList == null)
            {
                varItemList = new List<MeaDownItem>();
            }

            clsDataMeasurePrice.clsPriceInput varclsInput = new clsDataMeasurePrice.clsPriceInput();
            varclsInput.MeaId = varclsMeasure.MeaId;
            varclsInput.MeaDownList = varItemList;
            // Starts at 1 from funcGetEvtEscopeToDone and adds every object's ObmRQtd. For
            // example, 1 plus 40 looks up 41, while the cost is still the unit price times 1.
            varclsInput.Quantity = varclsScopeItem.Quantity;
            foreach (ObjectMeasure varclsObj in varObjList)
            {
                varclsInput.Quantity += clsFunction.funcConvStrToLong(varclsObj.ObmRQtd);
            }

            MeasurePrice varclsPrice = await this.varclsDataPrice.funcGetItemByKeyAsync(varclsInput);
            if (varclsPrice == null)
            {
                varclsPrice = new MeasurePrice();
                varclsPrice.MdhId = "$)W&ALSALSD";
            }
            decimal varTotalCost = this.funcGetValor(varclsPrice.MepPriceByUnit) * Convert.ToDecimal(varclsScopeItem.Quantity);
            return varTotalCost;
        }

        /// <summary>
        /// Turns events into scopes and counts them by IdxKey. Example: of five events, three share
        /// document type, key prefix and certificate type and two share another combination, giving
        /// two scopes with Quantity 3 and 2.
        /// </summary>
        async Task<List<clsDataMeaDownItem.clsEvtEscope>> funcGetSumDataAsync(List<Event> pEvtList)
        {
            List<Event> varEvts = new List<Event>();

            List<Estado> varEstList = await this.varclsDataState.funcGetListAsync();

            List<clsDataMeaDownItem.clsEvtEscope> varObjEvtList = new List<clsDataMeaDownItem.clsEvtEscope>();

            FilialView varclsFilialTmp = new FilialView();

            foreach (Event varclsEvent in pEvtList)
            {
                // The branch is fetched again only when the CNPJ differs from the one held, so
                // consecutive events of the same branch reuse one lookup.
                if (!clsFunction.IsEqual(varclsFilialTmp.CNPJ, varclsEvent.Cnpj))
                {
                    varclsFilialTmp = await clsSrvGeral.funcGetFilialAsync(varclsEvent.Cnpj, false);
                }

                clsDataMeaDownItem.clsEvtEscope varEvtEscopo = this.funcGetEvtEscope(varclsFilialTmp, varclsEvent, "Y");
                varObjEvtList.Add(varEvtEscopo);
            }

            // Each grouped scope copies DcType, Source and CerType from the group's first member.
            // IdxKey and OnScan are not copied, and Quantity becomes the group size.
            List<clsDataMeaDownItem.clsEvtEscope> varResultList = varObjEvtList.GroupBy(r => r.IdxKey).Select(r => new clsDataMeaDownItem.clsEvtEscope
            {
                DcType = r.First().DcType,
                Source = r.First().Source,
                HasVal = "Y",
                CerType = r.First().CerType,
                Quantity = r.Count(),
            }).ToList();
            return varResultList;
        }

        /// <summary>
        /// Derives the pricing scope of an existing event. The document type comes from the model
        /// read out of the access key, Source from the key's first two characters, and the
        /// certificate type from the branch.
        /// </summary>
        public clsDataMeaDownItem.clsEvtEscope funcGetEvtEscope(FilialView pclsFilial, Event pclsEvent, string pHasVal)
        {
            string varDocModel = clsFunction.funcGetDFeModel(pclsEvent.Chave);
            string varEstFabri = clsFunction.funcSubString(pclsEvent.Chave, 0, 2);
            
            string varCerType = clsFunction.funcGetValue(pclsFilial.CertifType, "");
            // A3 is chosen when the branch says A3 or has no Certificado at all. Only a branch
            // that has a certificate and any other type counts as A1.
            if (clsFunction.IsEqual(varCerType, "A3"))
            {
                varCerType = "A3";
            }
            else if (clsFunction.IsEmpty(pclsFilial.Certificado))
            {
                varCerType = "A3";
            }
            else
            {
                varCerType = "A1";
            }

            
            clsDataMeaDownItem.clsEvtEscope varEvtEscopo = new clsDataMeaDownItem.clsEvtEscope();
            varEvtEscopo.DcType = clsFunction.funcGetDocType(varDocModel, false);
            varEvtEscopo.HasVal = pHasVal;
            varEvtEscopo.CerType = varCerType;
            varEvtEscopo.Source = varEstFabri;
            varEvtEscopo.OnScan = false;
            // IdxKey joins the four grouping fields, e.g. DcType:X|Source:YY|HasVal:Y|CerType:A1.
            // OnScan and Quantity are left out, so scopes that differ only in those fall into one
            // group.
            varEvtEscopo.IdxKey = "DcType:" + varEvtEscopo.DcType + "|Source:" + varEvtEscopo.Source + "|HasVal:" + varEvtEscopo.HasVal + "|CerType:" + varEvtEscopo.CerType;
            return varEvtEscopo;
        }

        /// <summary>
        /// Same scope shape for a document not yet issued. Source comes from the branch's Estado
        /// instead of an access key, OnScan is true and Quantity is fixed at 1.
        /// </summary>
        public clsDataMeaDownItem.clsEvtEscope funcGetEvtEscopeToDone(FilialView pclsFilial, string DocModel)
        {
            string varCerType = clsFunction.funcGetValue(pclsFilial.CertifType, "");
            if (clsFunction.IsEqual(varCerType, "A3"))
            {
                varCerType = "A3";
            }
            else if (clsFunction.IsEmpty(pclsFilial.Certificado))
            {
                varCerType = "A3";
            }
            else
            {
                varCerType = "A1";
            }

            clsDataMeaDownItem.clsEvtEscope varEvtEscopo = new clsDataMeaDownItem.clsEvtEscope();
            varEvtEscopo.DcType = clsFunction.funcGetDocType(DocModel, false);
            varEvtEscopo.HasVal = "Y";
            varEvtEscopo.CerType = varCerType;
            varEvtEscopo.Source = pclsFilial.Estado;
            varEvtEscopo.OnScan = true;
            varEvtEscopo.Quantity = 1;
            varEvtEscopo.IdxKey = "DcType:" + varEvtEscopo.DcType + "|Source:" + varEvtEscopo.Source + "|HasVal:" + varEvtEscopo.HasVal + "|CerType:" + varEvtEscopo.CerType;
            return varEvtEscopo;
        }

        /// <summary>
        /// Result of funcGetBalanceAsync for one metric: planned and used amounts, the remaining
        /// balance clamped at zero, the usage percentage, and the derived alert and user message.
        /// </summary>
        public class BalanceModel
        {
            public string InsId { get; set; }
            public string MeaExtId { get; set; }
            public string MeaType { get; set; }
            public string MeaUnit { get; set; }
            public decimal TotalPlan { get; set; }
            public decimal TotalReal { get; set; }
            public decimal TotalBalc { get; set; }
            public decimal TotalPerc { get; set; }
            public bool HasBalance { get; set; }
            public bool IsLocalDbaLimit { get; set; }
            public clsMessage UserMessage { get; set; }
            public bool MustAlert { get; set; }
            public string AlertIdent { get; set; }

            /// <summary>
            /// Maps the alert suffix built in funcGetBalanceAsync to a display color. FULL is
            /// tested first, then the warnings from most to least severe, and an empty AlertIdent
            /// gives the default blue.
            /// </summary>
            public System.Drawing.Color funcGetUserColor()
            {
                if (clsFunction.Contains(AlertIdent, "FULL", true))
                {
                    return System.Drawing.Color.LightSalmon;
                }
                else if (clsFunction.Contains(AlertIdent, "WARN-03", true))
                {
                    return System.Drawing.Color.Goldenrod;
                }
                else if (clsFunction.Contains(AlertIdent, "WARN-02", true))
                {
                    return System.Drawing.Color.Moccasin;
                }
                else if (clsFunction.Contains(AlertIdent, "WARN-01", true))
                {
                    return System.Drawing.Color.LemonChiffon;
                }
                else
                {
                    return System.Drawing.Color.DodgerBlue;
                }
            }
        }

        /// <summary>
        /// Builds the balance for one metric id. pRefresh false only matters for the storage
        /// metric, where it decides between querying the live database size and reading the size
        /// stored in configuration.
        /// </summary>
        public async Task<BalanceModel> funcGetBalanceAsync(string pMeaExId, bool pRefresh = true)
        {
            BalanceModel varclsBalanceModel = new BalanceModel();


            // Throttle for a non-forced storage check: it refreshes after 10 minutes while the
            // storage warning is active, otherwise after 30. Example: a last refresh 12 minutes
            // ago refreshes only in warning mode.
            if (!pRefresh)
            {
                if (clsFunction.IsEqual(pMeaExId, consMetStorageOpen, true))
                {
                    TimeSpan varTimeSpan = DateTime.Now.Subtract(clsBalanceService._LastDbaStoreRefresh);
                    double varMinutDif = varTimeSpan.TotalMinutes;
                    if (clsFunction.IsInStorageWarn)
                    {
                        pRefresh = (varMinutDif >= 10);
                    }
                    else
                    {
                        pRefresh = (varMinutDif >= 30);
                    }
                }
            }


            clsDataConfig varclsDataConfig = new clsDataConfig();
            // The trial end defaults to seven days from now. A stored end further out than that is
            // cut back to first access plus seven days, and first access itself defaults to now.
            Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync("");
            DateTime varHasFirstAccess = DateTime.Now;
            if (!clsFunction.IsEmpty(varclsConfig.FirstAccessDate))
            {
                varHasFirstAccess = clsFunction.funcGetDate(varclsConfig.FirstAccessDate);
            }
            DateTime varTrialEndDate = DateTime.Now.AddDays(7);
            if (!clsFunction.IsEmpty(varclsConfig.TrialEndDate))
            {
                varTrialEndDate = clsFunction.funcGetDate(varclsConfig.TrialEndDate);
            }
            if (varTrialEndDate > DateTime.Now.AddDays(7))
            {
                varTrialEndDate = varHasFirstAccess.AddDays(7);
            }

            varclsBalanceModel.InsId = varclsConfig.InstallId;
            varclsBalanceModel.MeaExtId = pMeaExId;

            varclsBalanceModel.HasBalance = true;
            string varTargetDate = DateTime.Now.ToString("yyyy.MM");
            string varHasPosPaid = string.Empty;
            List<ObjectMeasure> varList = await this.varclsDataObjMeasure.funcGetListByMeaExtIdAsync(pMeaExId);
            // An empty object list is kept so that, further down, a non-local database can report
            // balance available even with no plan.
            bool varHasNoObjMeasure = (varList.Count <= 0);
            // Only some objects add to the totals: CNTR or -ADHOC types, objects with an empty
            // MeaRata, objects dated in the current yyyy.MM period, or SIGN and SIGN-ADD types.
            // MeaType and MeaUnit come from the last object in the list, whether or not it was
            // counted.
            foreach (ObjectMeasure varclsObj in varList)
            {
                if (varclsObj.ObmTyp.Equals("CNTR") || varclsObj.ObmTyp.Contains("-ADHOC"))
                {
                    if (clsFunction.IsEmpty(varHasPosPaid))
                    {
                        varHasPosPaid = varclsObj.ObmOpen;
                    }
                    varclsBalanceModel.TotalPlan += this.funcGetValor(varclsObj.ObmPlan);
                    varclsBalanceModel.TotalReal += this.funcGetValor(varclsObj.ObmReal);
                }
                else if (clsFunction.IsEmpty(varclsObj.MeaRata))
                {
                    if (clsFunction.IsEmpty(varHasPosPaid))
                    {
                        varHasPosPaid = varclsObj.ObmOpen;
                    }
                    varclsBalanceModel.TotalPlan += this.funcGetValor(varclsObj.ObmPlan);
                    varclsBalanceModel.TotalReal += this.funcGetValor(varclsObj.ObmReal);
                }
                else if (clsFunction.IsEqual(varclsObj.ObmDate, varTargetDate))
                {
                    if (clsFunction.IsEmpty(varHasPosPaid))
                    {
                        varHasPosPaid = varclsObj.ObmOpen;
                    }
                    varclsBalanceModel.TotalPlan += this.funcGetValor(varclsObj.ObmPlan);
                    varclsBalanceModel.TotalReal += this.funcGetValor(varclsObj.ObmReal);
                }
                else if (varclsObj.ObmTyp.Equals("SIGN") || varclsObj.ObmTyp.Contains("SIGN-ADD"))
                {
                    if (clsFunction.IsEmpty(varHasPosPaid))
                    {
                        varHasPosPaid = varclsObj.ObmOpen;
                    }
                    varclsBalanceModel.TotalPlan += this.funcGetValor(varclsObj.ObmPlan);
                    varclsBalanceModel.TotalReal += this.funcGetValor(varclsObj.ObmReal);
                }
                varclsBalanceModel.MeaType = varclsObj.MeaType;
                varclsBalanceModel.MeaUnit = varclsObj.MeaUnit;
            }

            // For storage, usage is the database size rather than the object totals. A refresh
            // measures it live and stamps the shared timestamp; otherwise it is read from
            // configuration's DatabaseSize.
            if (clsFunction.IsEqual(pMeaExId, consMetStorageOpen, true))
            {
                if (pRefresh)
                {
                    long varDbaSize = await this._clsStorageService.funcGetDbaSizeAsync();
                    varclsBalanceModel.TotalReal = Convert.ToDecimal(varDbaSize);
                    clsBalanceService._LastDbaStoreRefresh = DateTime.Now;
                }
                else
                {
                    varclsConfig = await this._clsDataConfig.funcGetItemByKeyAsync("");
                    varclsBalanceModel.TotalReal = clsFunction.funcConvStrToDec(varclsConfig.DatabaseSize);
                }
            }

            varclsBalanceModel.IsLocalDbaLimit = false;
            // Storage with no plan gets a local ceiling by database type, 9216 for SQLSRVLOC and
            // 2048 for SQLLITE, flagged as IsLocalDbaLimit. Other types keep a plan of zero.
            if (varclsBalanceModel.TotalPlan <= 0)
            {
                if (clsFunction.IsEqual(pMeaExId, consMetStorageOpen, true))
                {
                    string varDbaType = await this._clsStorageService.funcGetDbaTypeAsync();
                    if (clsFunction.IsEqual(varDbaType, "SQLSRVLOC"))
                    {
                        varclsBalanceModel.TotalPlan = 9 * 1024;
                        varclsBalanceModel.IsLocalDbaLimit = true;
                    }
                    else if (clsFunction.IsEqual(varDbaType, "SQLLITE"))
                    {
                        varclsBalanceModel.TotalPlan = 2 * 1024;
                        varclsBalanceModel.IsLocalDbaLimit = true;
                    }
                }
            }

            // The balance is plan minus use, clamped at zero, e.g. plan 100 and use 120 give 0,
            // not -20.
            varclsBalanceModel.TotalBalc = varclsBalanceModel.TotalPlan - varclsBalanceModel.TotalReal;
            if (varclsBalanceModel.TotalBalc < 0)
            {
                varclsBalanceModel.TotalBalc = 0;
            }

            string varResMsg = string.Empty;
            string varResSeverity = string.Empty;

            
            clsDbaFactory varclsDbaMeasure = new clsDbaFactory();
            // A non-local database with no measure objects reports balance available whatever the
            // totals are. Otherwise a zero balance turns HasBalance off with warning severity.
            if (!varclsDbaMeasure.funcIsLocalDba() && varHasNoObjMeasure)
            {
                varResSeverity = "S";
                varclsBalanceModel.HasBalance = true;
                varResMsg = "Saldo disponível.";
            }
            else if (varclsBalanceModel.TotalBalc <= 0)
            {
                varResSeverity = "W";
                varclsBalanceModel.HasBalance = false;
                varResMsg = "Sem saldo de créditos especiais.";
            }
            else
            {
                varResSeverity = "S";
                varclsBalanceModel.HasBalance = true;
                varResMsg = "Saldo disponível.";
            }
            varResMsg = varResMsg + string.Format(" Planejado : {0} | Utilizado : {1}", varclsBalanceModel.TotalPlan, varclsBalanceModel.TotalReal);

            varclsBalanceModel.UserMessage = new clsMessage(varResSeverity, "9999", varResMsg, null, "NO-BALANCE");

            // Percent used, where no plan counts as full. For example, plan 200 and use 150 give
            // 75, while plan 0 gives 100.
            if (varclsBalanceModel.TotalPlan > 0)
            {
                varclsBalanceModel.TotalPerc = (varclsBalanceModel.TotalReal / varclsBalanceModel.TotalPlan) * 100;
            }
            else
            {
                varclsBalanceModel.TotalPerc = 100;
            }


            varclsBalanceModel.MustAlert = false;
            // Thresholds from the top: 100 or more is FULL, above 95 is WARN-03, above 85 is
            // WARN-02 and above 70 is WARN-01. So 75 gets WARN-01 and exactly 70 gets no alert.
            // The suffix is appended to the metric id and drives funcGetUserColor.
            if (varclsBalanceModel.TotalPerc >= 100)
            {
                varclsBalanceModel.MustAlert = true;
                varclsBalanceModel.AlertIdent = pMeaExId + "-FULL";
            }
            else if (varclsBalanceModel.TotalPerc > 95)
            {
                varclsBalanceModel.MustAlert = true;
                varclsBalanceModel.AlertIdent = pMeaExId + "-WARN-03";
            }
            else if (varclsBalanceModel.TotalPerc > 85)
            {
                varclsBalanceModel.MustAlert = true;
                varclsBalanceModel.AlertIdent = pMeaExId + "-WARN-02";
            }
            else if (varclsBalanceModel.TotalPerc > 70)
            {
                varclsBalanceModel.MustAlert = true;
                varclsBalanceModel.AlertIdent = pMeaExId + "-WARN-01";
            }
            else
            {
                varclsBalanceModel.MustAlert = false;
                varclsBalanceModel.AlertIdent = string.Empty;
            }

            // A storage result also sets the global HasStorageSpace and IsInStorageWarn flags, and
            // IsInStorageWarn in turn picks the refresh interval at the top of this method.
            if (clsFunction.IsEqual(pMeaExId, consMetStorageOpen, true))
            {
                // Space counts as available with no plan or under 100 percent. The warning is on
                // only while space remains and usage is 95 percent or more.
                if (varclsBalanceModel.TotalPlan <= 0)
                {
                    clsFunction.HasStorageSpace = true;
                }
                else if (varclsBalanceModel.TotalPerc < 100)
                {
                    clsFunction.HasStorageSpace = true;
                }
                else
                {
                    clsFunction.HasStorageSpace = false;
                }

                clsFunction.IsInStorageWarn = false;
                if (!clsFunction.HasStorageSpace)
                {
                    clsFunction.IsInStorageWarn = false;
                }
                else if (varclsBalanceModel.TotalPerc >= 95)
                {
                    clsFunction.IsInStorageWarn = true;
                }

                // During the trial, usage of 95 percent or more is overridden: space is reported,
                // warnings and alerts are cleared, balance is granted and the percentage is
                // reported as 0, which also gives the default color.
                if ((varclsBalanceModel.TotalPerc >= 95) && varTrialEndDate >= DateTime.Now)
                {
                    clsFunction.HasStorageSpace = true;
                    clsFunction.IsInStorageWarn = false;
                    varclsBalanceModel.MustAlert = false;
                    varclsBalanceModel.TotalPerc = 0;
                    varclsBalanceModel.HasBalance = true;
                    varclsBalanceModel.AlertIdent = string.Empty;
                }

            }

            return varclsBalanceModel;
        }
    }
}
