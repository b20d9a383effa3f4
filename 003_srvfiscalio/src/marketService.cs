/*
 * Defines the usage-metrics payload sent to the market endpoint and the service that posts it.
 * Callers fill a MarketModel, adding feature/value pairs through AddItem, and pass it to
 * clsMarketService.funcSyncAsync. That method compares the model with a static buffer holding the
 * last model posted without error, and skips the request when funcIsEqual reports them equal. The
 * buffer is shared by every clsMarketService instance in the process.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Flat snapshot of counts, dates and settings, with nested feature, usage and measure data and
    /// the free-form items list.
    /// </summary>
    public class MarketModel
    {
        public string mktemail { get; set; }
        public string mktinsid { get; set; }
        public string mktusername { get; set; }
        public string mktuserposition { get; set; }
        public string mktusercompany { get; set; }
        public string mktuserbusiness { get; set; }
        public string mktuserphone { get; set; }
        public string mktlastaccess { get; set; }
        public string mktfirstaccess { get; set; }
        public int mktcnpjrecorded { get; set; }
        public string mktuninstallerdate { get; set; }
        public int mktcompanyrecorded { get; set; }
        public int mkttotalcerta1 { get; set; }
        public int mkttotalcerta3 { get; set; }
        public int mktcnpjsaopaulo { get; set; }
        public Int64 mktnfetotaldocs { get; set; }
        public Int64 mktctetotaldocs { get; set; }
        public Int64 mktmdfetotaldocs { get; set; }
        public Int64 mktnfcetotaldocs { get; set; }
        public Int64 mktcfetotaldocs { get; set; }
        public Int64 mktnfsetotaldocs { get; set; }
        public Int64 mktgeraltotaldocs { get; set; }
        public Int64 mktnfeevents { get; set; }
        public Int64 mktcteevents { get; set; }
        public Int64 mktmdfeevents { get; set; }
        public Int64 mktevent747474 { get; set; }
        public Int64 mktevent757575 { get; set; }
        public Int64 mktevent858585 { get; set; }
        public Int64 mktqtdsuframavistoria { get; set; }
        public Int64 mktqtdsuframainternalizacao { get; set; }
        public string mktsoftversion { get; set; }
        public int mkttotalreferral { get; set; }
        public int mktemaildocs { get; set; }
        public int mktemailevents { get; set; }
        public string mktautostartup { get; set; }
        public int mktchannelsout { get; set; }
        public int mktchannelsinb { get; set; }
        public string mkttrialbegindate { get; set; }
        public string mkttrialenddate { get; set; }
        public string mktpricingdate { get; set; }
        public string mktpayedplans { get; set; }
        public Int64 mktdbasizemega { get; set; }
        public string mktdbatype { get; set; }
        public string mktbackupactive { get; set; }
        public string mktfirstintent { get; set; }
        public string mktrequesttrain { get; set; }
        public string mktlastutilization { get; set; }
        public string mktprogramlist { get; set; }
        public string mktfiscalserver { get; set; }
        public Int64 mktdatabasesize { get; set; }
        public string mktHasMercLivreDocs { get; set; }
        public string mktHasBlingDocs { get; set; }
        public string mktonboardingdate { get; set; }
        public string mktahamoment { get; set; }
        public MarketCoreFeatures mktcorefeats { get; set; }
        public List<MarketUserUsage> mktuserusage { get; set; }
        public string mktrecordedstates { get; set; }

        public List<MarketMeasureModel> mktmeasures { get; set; }

        /// <summary>
        /// A public field, so other code or a deserializer may leave it null; the Int64 overload
        /// recreates it in that case.
        /// </summary>
        public List<MarketModelItem> items = new List<MarketModelItem>();
        /// <summary>
        /// Rounds to the nearest whole number with Convert.ToInt64, with ties going to the even
        /// value: 2.5 becomes 2 and 3.5 becomes 4. NaN, or a value beyond the Int64 range, throws
        /// OverflowException.
        /// </summary>
        public void AddItem(string pItem, double pValue)
        {
            Int64 varValue = Convert.ToInt64(pValue);
            AddItem(pItem, varValue);
        }
        /// <summary>
        /// Parsing is left to clsFunction.funcConvStrToLong, and whatever it returns is stored.
        /// </summary>
        public void AddItem(string pItem, string pValue)
        {
            Int64 varValue = clsFunction.funcConvStrToLong(pValue);
            AddItem(pItem, varValue);
        }
        /// <summary>
        /// Always appends; calling twice with the same pItem leaves two entries rather than
        /// replacing the first.
        /// </summary>
        public void AddItem(string pItem, Int64 pValue)
        {
            if(items == null)
                items = new List<MarketModelItem>();
            MarketModelItem varItem = new MarketModelItem
            {
                featitem = pItem,
                featvalue = pValue
            };
            items.Add(varItem);
        }
    }

    /// <summary>
    /// One named counter added through AddItem.
    /// </summary>
    public class MarketModelItem
    {
        public string featitem { get; set; }
        public Int64 featvalue { get; set; }
    }

    /// <summary>
    /// Totals keep their fractions as decimal, unlike the Int64 counters and items.
    /// </summary>
    public class MarketMeasureModel
    {
        public string MeaExtId { get; set; }
        public decimal TotalPlan { get; set; }
        public decimal TotalReal { get; set; }
        public decimal TotalBalc { get; set; }
    }

    public class MarketUserUsage
    {
        public string mktdateday { get; set; }
        public double mktminutes { get; set; }
        public int mktscopens { get; set; }
    }

    public class MarketCoreFeatures
    {
        public string mktcorefeatureutauditspedfiscal { get; set; }
        public string mtkcorefeatureutdesacordocte { get; set; }
        public string mtkcorefeatureutautoimportemail { get; set; }
        public string mtkcorefeatureutautoexportpasta { get; set; }
        public string mtkcorefeatureutautoesportemail { get; set; }
        public string mktcorefeatureutautoexportapi { get; set; }
        public string mktcorefeatureutautoconnect { get; set; }
        public string mktcorefeatureutreportsexportacao { get; set; }
        public string mktcorefeatureutreportsadv { get; set; }
        public string mktcorefeatureutdownloadnfecommanif { get; set; }
        public string mktcorefeatureutdownloadnfesemmanif { get; set; }
        public string mktcorefeatureutdownloadnfecommanifauto { get; set; }
        public string mktcorefeatureutdownloadnfesemmanifauto { get; set; }
    }


    public class clsMarketService : clsFiscalApi
    {
        #region Variables

        /// <summary>
        /// Static, so it survives across instances. It starts as an empty MarketModel; after a
        /// successful post it holds the caller's instance itself, not a copy.
        /// </summary>
        private static MarketModel _clsBuffer = new MarketModel();
        private const string consApiService = "v1/market";
        Configuration _clsConfig;
        clsDataConfig _clsDataConfig = new clsDataConfig();
        clsDataParameter _clsDataParam = new clsDataParameter();
        clsMetricService varclsService = new clsMetricService();

        #endregion

        #region Constructor

        public clsMarketService(Configuration pclsConfig)
        {
            _clsConfig = pclsConfig;
        }

        #endregion

        #region Sync

        /// <summary>
        /// Returns an empty clsReturn for a null model or when the model equals the buffer. An API
        /// error is returned without updating the buffer, so the same model is posted again on the
        /// next call.
        /// </summary>
        public async Task<clsReturn> funcSyncAsync(MarketModel pclsMetric)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                if (pclsMetric == null)
                    return varclsReturnFunc;

                if (_clsConfig == null)
                    _clsConfig = await _clsDataConfig.funcGetItemByKeyAsync();

                // The comparison is delegated to funcIsEqual with the MarketModel type, and that
                // method decides which members are compared.
                if (_clsDataConfig.funcIsEqual(typeof(MarketModel), pclsMetric, _clsBuffer))
                    return varclsReturnFunc;

                string varEndPoint = $"{consApiService}/post/";
                varclsReturnFunc = await funcApiPostAsync(varEndPoint, pclsMetric);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                _ = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
                // Reached only after the post succeeded, so the buffer always reflects a model the
                // server accepted.
                _clsBuffer = pclsMetric;

            }
            catch (Exception e)
            {
                varclsReturnFunc.AddException(e);
            }
            return varclsReturnFunc;
        }

        #endregion

    }
}
