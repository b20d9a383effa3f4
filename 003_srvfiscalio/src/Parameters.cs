/*
 * Decides how the application's licensed features are presented and sold. A feature's stored type
 * maps to status, icon and tree node: "FREE", "PAYED", or anything else treated as locked. The
 * class also decides whether promotional banners appear. Feature records are fetched by external
 * id through clsDataFeature, and an admin session short-circuits type lookups to "PAYED". Many
 * banner checks chain the same gates in order: a per-key banner timer in clsSrvGeral, a feature
 * type containing "LOCK", and document counters read as parameters. Sales text comes from the
 * products linked to a feature, and clsFeatStatus carries the derived status as a shallow-copyable
 * object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace srv.fiscal.io
{
    /// <summary>
    /// Each instance owns its own data-access objects, so callers can create a service per use
    /// without sharing state beyond what those data classes keep internally.
    /// </summary>
    public class clsFeatureService
    {
        /// <summary>
        /// Feature records are looked up by external id here; this is the source for every type,
        /// status and sales lookup below.
        /// </summary>
        private data.fiscal.io.clsDataFeature varclsDataFeature = new data.fiscal.io.clsDataFeature((data.fiscal.io.Configuration)null);

        /// <summary>
        /// Used for the plan checks: the payed-plan test in funcGetFeatTypeAsync() and the plan
        /// name read for the reform banner.
        /// </summary>
        private clsSoftwareService varclsSoftwareService = new clsSoftwareService(null);

        /// <summary>
        /// Resolves product ids from feature-product links into full product records in
        /// funcGetProductList.
        /// </summary>
        private data.fiscal.io.clsDataProduct varclsDataProduct = new data.fiscal.io.clsDataProduct((data.fiscal.io.Configuration)null);

        /// <summary>
        /// Supplies the links between a feature id and the products that include it.
        /// </summary>
        private data.fiscal.io.clsDataFeatureProduct varclsDataFeatureProduct = new data.fiscal.io.clsDataFeatureProduct();

        /// <summary>
        /// Reads the stored counters (TOTAL_DOCS_*, TOTAL_EVTS_790700) that gate banner display.
        /// </summary>
        private data.fiscal.io.clsDataParameter varclsDataParam = new data.fiscal.io.clsDataParameter();

        /// <summary>
        /// External ids of features, used as keys for funcGetItemByExtIdAsync and as banner timer
        /// keys; these are mutable static fields, so assigning one changes it for every caller.
        /// </summary>
        public static string consSupportPriority = "MON-FUNC-100";
        public static string consFeatBackupOfData = "MON-FUNC-102";

        public static string consFeatTagManager = "MON-FUNC-107";

        public static string consFeatSelectiveSearch = "MON-FUNC-105";
        public static string consSearchInteligent = "MON-FUNC-110";

        public static string consEventInBatch = "MON-FUNC-120";

        public static string consDownAutoComMan = "MON-FUNC-123";
        public static string consDownAutoSemMan = "MON-FUNC-125";
        public static string consStatusDFeWhSec = "MON-FUNC-127";

        public static string consFilterDocCanc = "MON-FUNC-130";
        public static string consShowAllDocsKey = "MON-FUNC-140";
        public static string consGroupByFilialKey = "MON-FUNC-150";
        public static string consGroupByModelKey = "MON-FUNC-160";
        public static string consGroupByNatOperKey = "MON-FUNC-170";
        public static string consGroupByCFOP = "MON-FUNC-180";
        public static string consGroupByTpDocKey = "MON-FUNC-190";
        public static string consFilterByManifest = "MON-FUNC-195";
        public static string consReportDocCanc = "MON-FUNC-200";
        public static string consReportDocCCe = "MON-FUNC-210";
        public static string consReportDocRetTercr = "MON-FUNC-220";
        public static string constReportDocNFSeDet = "MON-FUNC-660";
        public static string constReportDocNFSe = "MON-FUNC-670";
        public static string consReportDocRetPropr = "MON-FUNC-230";
        public static string consReportDocReject = "MON-FUNC-240";
        public static string consReportDocConf = "MON-FUNC-250";
        public static string consReportAnaliticSintetic = "MON-FUNC-252";
        public static string consFilterByLogistic = "MON-FUNC-255";
        public static string consReportDocNFePendCTe = "MON-FUNC-260";
        public static string consReportDocNFePendCLC = "MON-FUNC-270";
        public static string consReportDocNFePendSND = "MON-FUNC-280";
        public static string consReportDocCTeError = "MON-FUNC-290";
        public static string consReportDocNFeRptInCTe = "MON-FUNC-300";
        public static string consReportDocPrtSrv = "MON-FUNC-310";
        public static string consReportExpDueControl = "MON-FUNC-315";
        public static string consReportExpLpcoControl = "MON-FUNC-317";
        public static string consReportDocNFeAverConf = "MON-FUNC-320";
        public static string consReportDocExpIndRemBal = "MON-FUNC-325";
        public static string consReportDocExportBalance = "MON-FUNC-330";
        public static string consReportDocExpDirRemBal = "MON-FUNC-335";
        public static string consReportJumpOut = "MON-FUNC-340";

        public static string consFeatIntegEventFilter = "MON-FUNC-500";
        public static string consFeatSearchDocsInPast = "MON-FUNC-510";
        public static string consFeatMultiUserDatabase = "MON-FUNC-520";

        public static string consFeatXmlJuridicValidation = "MON-FUNC-530";
        public static string consFeatDynamicExportation = "MON-FUNC-535";

        public static string consFeatScanDocNFeOut = "MON-FUNC-540";
        public static string consFeatScanDocNFCeOut = "MON-FUNC-550";
        public static string consFeatScanDocCTeOut = "MON-FUNC-560";
        public static string consFeatScanDocCFeOut = "MON-FUNC-570";
        public static string consFeatScanDocNFSeIn = "MON-FUNC-575";

        public static string consFeatFiscalConnect = "MON-FUNC-580";
        public static string consFeatFiscalServer = "MON-FUNC-590";

        public static string consFeatFiscalAudit = "MON-FUNC-600";

        public static string consFeatAutTagDeter = "MON-FUNC-610";

        public static string consFeatChannelAdvFilter = "MON-FUNC-620";

        public static string consFeatExtension = "MON-FUNC-630";

        public static string consAccessManager = "MON-FUNC-640";
        public static string consChangeManager = "MON-FUNC-650";


        public static string consFeatPortaria = "MON-FUNC-700";
        public static string consFeatMercLivre = "MON-FUNC-710";
        public static string consFeatBling = "MON-FUNC-720";
        public static string consFeatOmie = "MON-FUNC-730";
        public static string consFeatQuestor = "MON-FUNC-740";
        public static string consFeatCloudDrive = "MON-FUNC-750";
        public static string consFeatReleaseDbaStorage = "MON-FUNC-760";

        /// <summary>
        /// Only the two report ids compared below get blue totals; any other id, including an
        /// unknown one, gets red.
        /// </summary>
        public Color funcGetTotalColor(string pExtId)
        {
            if (pExtId.Equals(clsFeatureService.consReportDocConf))
            {
                return Color.Blue;
            }
            if (pExtId.Equals(clsFeatureService.consReportDocNFeAverConf))
            {
                return Color.Blue;
            }
            return Color.Red;
        }

        /// <summary>
        /// Builds a tree node from the feature status. Tag carries the raw feature type string,
        /// which funcGetColor later inspects for "LOCK". Returns null when the feature does not
        /// exist.
        /// </summary>
        public async Task<TreeNode> funcGetNodeAsync(string pExtId)
        {
            clsFeatStatus varclsFeatStatus = await this.funcGetFeatStatusAsync(pExtId);
            if (varclsFeatStatus == null)
            {
                return null;
            }
            return new TreeNode
            {
                Text = varclsFeatStatus.ftDescTecn,
                Name = varclsFeatStatus.ftNodeKey,
                Tag = varclsFeatStatus.ftFeatType,
                ImageIndex = varclsFeatStatus.ftIcon,
                SelectedImageIndex = varclsFeatStatus.ftIcon,
                ForeColor = varclsFeatStatus.ftForeColor
            };
        }

        /// <summary>
        /// Picks the display color for a node. A null node, null Tag or null string Tag gives
        /// black, a Tag containing "LOCK" gives the caller's color, and any other Tag keeps the
        /// node's own ForeColor.
        /// </summary>
        public Color funcGetColor(TreeNode pTreeNode, Color pColor)
        {
            if (pTreeNode == null)
            {
                return Color.Black;
            }
            if (pTreeNode.Tag == null)
            {
                return Color.Black;
            }
            // The direct cast assumes Tag holds a string, as funcGetNodeAsync sets it.
            string text = (string)pTreeNode.Tag;
            if (text == null)
            {
                return Color.Black;
            }
            // A stored feature type that is empty yields a locked status in
            // funcGetFeatStatusAsync, but the Tag is then empty, so this branch is not taken for
            // it.
            if (text.Contains("LOCK"))
            {
                return pColor;
            }
            return pTreeNode.ForeColor;
        }

        /// <summary>
        /// Shows the fiscal server banner only when all of these hold, checked in order: the timer
        /// for pFeatId allows it, the caller reports documents, the feature is locked, the stored
        /// counters sum above zero, and no fiscal server is detected.
        /// </summary>
        public async Task<bool> funcIsToShowBannerFiscalServerAsync(string pFeatId, int pTotalDocs)
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync(pFeatId, 1);
            if (!varRetorno)
            {
                return false;
            }
            // pTotalDocs comes from the caller and is checked separately from the stored counters
            // summed below; both must be positive.
            if (pTotalDocs <= 0)
            {
                return false;
            }
            if (!util.fiscal.io.clsFunction.Contains(await funcGetFeatTypeAsync(pFeatId), "LOCK"))
            {
                return false;
            }
            if ((await funcGetTotalDocsAsync()) <= 0L)
            {
                return false;
            }
            // The final answer is the inverse of the fiscal-server check, so a detected server
            // always hides the banner.
            if ((await new clsWorkProcService().funcHasFiscalServerAsync()))
            {
                varRetorno = false;
            }
            else
            {
                varRetorno = true;
            }
            return varRetorno;
        }

        /// <summary>
        /// Applies the same gates as the fiscal server banner, but the last test is whether the
        /// configured database is local: only a local database shows the backup banner.
        /// </summary>
        public async Task<bool> funcIsToShowBannerBackupAsync(string pFeatId, int pTotalDocs)
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync(pFeatId, 1);
            if (!varRetorno)
            {
                return false;
            }
            if (pTotalDocs <= 0)
            {
                return false;
            }
            if (!util.fiscal.io.clsFunction.Contains(await funcGetFeatTypeAsync(pFeatId), "LOCK"))
            {
                return false;
            }
            if ((await funcGetTotalDocsAsync()) <= 0L)
            {
                return false;
            }
            // The database object from the factory is disposed when the using block exits,
            // including on the early return inside it.
            using (data.fiscal.io.intDatabase varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync())
            {
                if (!varclsDatabase.funcIsLocalDba())
                {
                    varRetorno = false;
                }
                else
                {
                    varRetorno = true;
                }
                return varRetorno;
            }
        }

        /// <summary>
        /// The document gate uses only the NFSe counter (TOTAL_DOCS_95), not the full sum, so this
        /// banner can appear when only that counter is positive.
        /// </summary>
        public async Task<bool> funcIsToShowBannerNFSeAsync(string pFeatId)
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync(pFeatId, 1);
            if (!varRetorno)
            {
                return false;
            }
            if (!util.fiscal.io.clsFunction.Contains(await funcGetFeatTypeAsync(pFeatId), "LOCK"))
            {
                return false;
            }
            if ((await funcGetTotalNFSeDocsAsync()) <= 0L)
            {
                varRetorno = false;
            }
            else
            {
                varRetorno = true;
            }
            return varRetorno;
        }

        /// <summary>
        /// After the usual timer, lock and total-document gates, the banner is shown only if the
        /// SAT serial table has at least one row.
        /// </summary>
        public async Task<bool> funcIsToShowBannerCFeSatOutAsync(string pFeatId)
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync(pFeatId, 1);
            if (!varRetorno)
            {
                return false;
            }
            if (!util.fiscal.io.clsFunction.Contains(await funcGetFeatTypeAsync(pFeatId), "LOCK"))
            {
                return false;
            }
            if ((await funcGetTotalDocsAsync()) <= 0L)
            {
                return false;
            }
            if ((await new data.fiscal.io.clsDataSatSerial().funcGetTotalAsync()) <= 0L)
            {
                varRetorno = false;
            }
            else
            {
                varRetorno = true;
            }
            return varRetorno;
        }

        /// <summary>
        /// The timer key gets the suffix "-MT", so this banner's display interval is tracked apart
        /// from any other banner using the same pFeatId. The feature type is still looked up with
        /// the plain pFeatId.
        /// </summary>
        public async Task<bool> funcIsToShowBannerNFeMTAsync(string pFeatId)
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync(pFeatId + "-MT", 1);
            if (!varRetorno)
            {
                return false;
            }
            if (!util.fiscal.io.clsFunction.Contains(await funcGetFeatTypeAsync(pFeatId), "LOCK"))
            {
                return false;
            }
            if ((await funcGetTotalDocsAsync()) <= 0L)
            {
                return false;
            }
            // The final decision depends on having at least one filial counted for state code
            // "51".
            if ((await new data.fiscal.io.clsDataFilial().funcGetTotalByStateAsync("51")) <= 0L)
            {
                varRetorno = false;
            }
            else
            {
                varRetorno = true;
            }
            return varRetorno;
        }

        /// <summary>
        /// Unlike the other feature banners, there is no total-document gate. It is shown when the
        /// timer allows, the feature is locked and the TOTAL_EVTS_790700 parameter converts to a
        /// positive integer.
        /// </summary>
        public async Task<bool> funcIsToShowBannerAverbExportAsync(string pFeatId)
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync(pFeatId, 1);
            if (!varRetorno)
            {
                return false;
            }
            if (!util.fiscal.io.clsFunction.Contains(await funcGetFeatTypeAsync(pFeatId), "LOCK"))
            {
                return false;
            }

            var lclTotalEventoAver = await this.varclsDataParam.funcGetAsync("TOTAL_EVTS_790700", true, true, false);
            // The stored value is text; the converted number must be above zero for the banner to
            // show.
            int lclTotalAver = util.fiscal.io.clsFunction.funcConvStrToInt(lclTotalEventoAver);

            if (lclTotalAver <= 0)
                return false;

            varRetorno = true;
            return varRetorno;
        }

        /// <summary>
        /// The timer key is pFeatId1 plus "-GO", so only the first id drives timing. The banner
        /// passes the lock gate if any one of the three features is locked, for example locked,
        /// PAYED, FREE still passes.
        /// </summary>
        public async Task<bool> funcIsToShowBannerNFeNFCeCTeGo(string pFeatId1, string pFeatId2, string pFeatId3)
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync(pFeatId1 + "-GO", 1);

            if (!varRetorno)
            {
                return false;
            }
            string varFeatType1 = await funcGetFeatTypeAsync(pFeatId1);
            string varFeatType2 = await funcGetFeatTypeAsync(pFeatId2);
            string varFeatType3 = await funcGetFeatTypeAsync(pFeatId3);

            if (!util.fiscal.io.clsFunction.Contains(varFeatType1, "LOCK") && !util.fiscal.io.clsFunction.Contains(varFeatType2, "LOCK") && !util.fiscal.io.clsFunction.Contains(varFeatType3, "LOCK"))
            {
                return false;
            }
            if ((await funcGetTotalDocsAsync()) <= 0L)
            {
                return false;
            }

            data.fiscal.io.clsDataFilial varclsDataFilial = new data.fiscal.io.clsDataFilial();
            // At least one filial must exist for state code "52"; otherwise the banner is hidden
            // even when everything else qualifies.
            long varTotalGoias = await varclsDataFilial.funcGetTotalByStateAsync("52");
            if (varTotalGoias <= 0) 
                return false;

            return true;
        }

        /// <summary>
        /// The timer is keyed by a fixed string, so this banner has a single shared interval. Once
        /// the timer allows, the banner is hidden only when the plan name is non-empty and contains
        /// "enter", with true passed as the third argument of Contains.
        /// </summary>
        public async Task<bool> funcIsToShowBannerReformaTributariaAsync()
        {
            bool varRetorno = await clsSrvGeral.funcIsToShowBannerTimerAsync("REFORMA-TRIBUTARIA", 1);

            if (!varRetorno)
            {
                return false;
            }
            string varSoftPlan = await varclsSoftwareService.funcGetPlanAsync(null);
            if (!util.fiscal.io.clsFunction.IsEmpty(varSoftPlan) && util.fiscal.io.clsFunction.Contains(varSoftPlan, "enter", true))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The database type is checked first, so the timer for "SQLLITE-WARNING" is consulted only
        /// when the configured database reports type "SQLLITE".
        /// </summary>
        public async Task<bool> funcIsToShowBannerSqlLiteAsync()
        {
            using (data.fiscal.io.intDatabase varclsDatabase = await new data.fiscal.io.clsDbaFactory().funcGetClassAsync())
            {
                if (!util.fiscal.io.clsFunction.IsEqual(varclsDatabase.funcGetDbaType(), "SQLLITE"))
                {
                    return false;
                }
                return await clsSrvGeral.funcIsToShowBannerTimerAsync("SQLLITE-WARNING", 1);
            }
        }

        /// <summary>
        /// Requires a positive plan total, MustAlert set and a non-empty AlertIdent before
        /// consulting the timer. Keying the timer by AlertIdent gives each distinct alert its own
        /// interval.
        /// </summary>
        public async Task<bool> funcIsToShowBannerStorageAsync(clsBalanceService.BalanceModel pclsBalance)
        {
            if (pclsBalance.TotalPlan <= 0)
            {
                return false;
            }
            if (!pclsBalance.MustAlert)
            {
                return false;
            }
            if (util.fiscal.io.clsFunction.IsEmpty(pclsBalance.AlertIdent))
            {
                return false;
            }
            return await clsSrvGeral.funcIsToShowBannerTimerAsync(pclsBalance.AlertIdent, 1);
        }
        /// <summary>
        /// Returns a clsReturn that stays empty when no banner is due. When every gate passes and a
        /// matching partner exists, it carries the Mercado Livre feature id under the key
        /// "marketplace".
        /// </summary>
        public async Task<util.fiscal.io.clsReturn> funcIsToShowBannerMarketplaceAsync()
        {
            util.fiscal.io.clsReturn varclsReturn = new util.fiscal.io.clsReturn();

            bool lclStatus = await clsSrvGeral.funcIsToShowBannerTimerAsync("INTEGRACAO_MARKETPLACE", 1);
            if (!lclStatus)
                return varclsReturn;

            string varFeatMerc = await this.funcGetFeatTypeAsync(clsFeatureService.consFeatMercLivre);
            string varFeatBling = await this.funcGetFeatTypeAsync(clsFeatureService.consFeatBling);

            // Both marketplace features must be locked; if either one is free or payed, nothing is
            // added.
            if (!util.fiscal.io.clsFunction.Contains(varFeatMerc, "LOCK") || !util.fiscal.io.clsFunction.Contains(varFeatBling, "LOCK"))
                return varclsReturn;

            if ((await this.funcGetTotalDocsAsync()) <= 0L)
                return varclsReturn;

            if (await this.funcHasMercLivrePartnerAsync())
                varclsReturn.AddValue("marketplace", clsFeatureService.consFeatMercLivre);

            return varclsReturn;
        }

        /// <summary>
        /// Checks for partners under two fixed root values; any non-empty result from either lookup
        /// counts, and the second lookup runs only when the first finds nothing.
        /// </summary>
        private async Task<bool> funcHasMercLivrePartnerAsync()
        {
            data.fiscal.io.clsDataPartner varclsDataPartner = new data.fiscal.io.clsDataPartner();

            List<data.fiscal.io.Partner> varPartnerList = await varclsDataPartner.funcGetItemByRootAsync("20121850");
            if (varPartnerList != null && varPartnerList.Count > 0)
                return true;

            List<data.fiscal.io.Partner> lclPartnerList = await varclsDataPartner.funcGetItemByRootAsync("03007331");
            if (lclPartnerList != null && lclPartnerList.Count > 0)
                return true;

            return false;
        }

        /// <summary>
        /// No banner timer is used here. The campaign shows when the feature is locked, the stored
        /// counters total at least 10 (exactly 10 qualifies since the test is below 10), and
        /// today's local date falls inside the hard-coded window.
        /// </summary>
        public async Task<bool> funcIsToShowCampaignMktAsync(string pFeatId)
        {
            if (!util.fiscal.io.clsFunction.Contains(await funcGetFeatTypeAsync(pFeatId), "LOCK"))
            {
                return false;
            }
            if ((await funcGetTotalDocsAsync()) < 10L)
            {
                return false;
            }
            DateTime varDataAtual = DateTime.Now.Date;

            // Both bounds are inclusive and compared on date only, because varDataAtual has its
            // time stripped.
            if (varDataAtual >= DateTime.Parse("2024/09/01") 
                && varDataAtual <= DateTime.Parse("2024/09/30"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the NFSe counter parameter and converts it to a number; funcGetTotalDocsAsync adds
        /// this same value to its sum.
        /// </summary>
        private async Task<long> funcGetTotalNFSeDocsAsync()
        {
            string varTotalNFSe = await varclsDataParam.funcGetAsync("TOTAL_DOCS_95", true, true, false);

            return util.fiscal.io.clsFunction.funcConvStrToLong(varTotalNFSe);
        }

        /// <summary>
        /// Sums seven stored counters: the six TOTAL_DOCS_* parameters read here plus the NFSe
        /// total. The parameters are read one after another, each awaited before the next. For
        /// example, counters of 5, 0, 0, 2, 0, 0 and 3 give 10.
        /// </summary>
        private async Task<long> funcGetTotalDocsAsync()
        {
            string varTotalNFeTotalDocs = await varclsDataParam.funcGetAsync("TOTAL_DOCS_55", true, true, false);
            string varTotalCTeModel57Docs = await varclsDataParam.funcGetAsync("TOTAL_DOCS_57", true, true, false);
            string varTotalCTeModel67Docs = await varclsDataParam.funcGetAsync("TOTAL_DOCS_67", true, true, false);
            string varTotalMDFeTotalDocs = await varclsDataParam.funcGetAsync("TOTAL_DOCS_58", true, true, false);
            string varTotalNFCeTotalDocs = await varclsDataParam.funcGetAsync("TOTAL_DOCS_65", true, true, false);
            string varTotalCFeTotalDocs = await varclsDataParam.funcGetAsync("TOTAL_DOCS_59", true, true, false);
            long varTotalNFSeDocs = await funcGetTotalNFSeDocsAsync();

            return util.fiscal.io.clsFunction.funcConvStrToLong(varTotalNFeTotalDocs) + util.fiscal.io.clsFunction.funcConvStrToLong(varTotalCTeModel57Docs) + util.fiscal.io.clsFunction.funcConvStrToLong(varTotalCTeModel67Docs) + util.fiscal.io.clsFunction.funcConvStrToLong(varTotalMDFeTotalDocs) + util.fiscal.io.clsFunction.funcConvStrToLong(varTotalNFCeTotalDocs) + util.fiscal.io.clsFunction.funcConvStrToLong(varTotalCFeTotalDocs) + varTotalNFSeDocs;
        }

        /// <summary>
        /// Returns a name/value pair for features the user may use. Missing features and locked
        /// features both give null, so callers cannot tell the two apart.
        /// </summary>
        public async Task<util.fiscal.io.clsObjectType> funcGetObjTypeAsync(string pExtId)
        {
            clsFeatStatus varclsFeatStatus = await this.funcGetFeatStatusAsync(pExtId);
            if (varclsFeatStatus == null)
            {
                return null;
            }
            if (varclsFeatStatus.ftStatus.Equals(enFeatStatus.ftLocked))
            {
                return null;
            }
            return new util.fiscal.io.clsObjectType
            {
                Name = varclsFeatStatus.ftDescTecn,
                Value = varclsFeatStatus.ftNodeKey
            };
        }

        /// <summary>
        /// Plan-wide variant with no feature id: admin or a payed plan gives "PAYED", otherwise
        /// "LOCKED". "LOCKED" still contains "LOCK", so Contains checks used elsewhere treat it as
        /// locked.
        /// </summary>
        public async Task<string> funcGetFeatTypeAsync()
        {
            if (util.fiscal.io.clsFunction.IsAdmin)
            {
                return "PAYED";
            }
            string varRetorno = string.Empty;
            if ((await varclsSoftwareService.funcHasPayedPlanAsync(null, true)))
            {
                varRetorno = "PAYED";
            }
            else
            {
                varRetorno = "LOCKED";
            }
            return varRetorno;
        }

        /// <summary>
        /// Collects the products that include a feature. Links are visited in numeric ProdId order,
        /// duplicate product ids are skipped, and product ids with no product record are dropped.
        /// Returns an empty list when the feature is unknown.
        /// </summary>
        public async Task<List<data.fiscal.io.Product>> funcGetProductList(string pExtId)
        {
            List<data.fiscal.io.Product> varProductList = new List<data.fiscal.io.Product>();

            data.fiscal.io.Feature varclsFeature = await this.varclsDataFeature.funcGetItemByExtIdAsync(pExtId);
            if (varclsFeature == null)
            {
                return varProductList;
            }
            List<data.fiscal.io.FeatureProduct> lclFeatureProdList = await this.varclsDataFeatureProduct.funcGetListByFeatureAsync(varclsFeature.FeatId);
            if (varclsFeature == null)
            {
                return varProductList;
            }
            // Sorting converts ProdId to an integer, so "9" is visited before "10" here, although
            // the final list is sorted by text.
            lclFeatureProdList = (from r in lclFeatureProdList
                                  orderby util.fiscal.io.clsFunction.funcConvStrToInt(r.ProdId)
                                  select r).ToList<data.fiscal.io.FeatureProduct>();
            foreach (data.fiscal.io.FeatureProduct varFeatProd in lclFeatureProdList)
            {
                // The duplicate check compares against products already added, so a product linked
                // twice to the feature appears only once.
                if (!varProductList.Any(delegate (data.fiscal.io.Product r)
                {
                    bool varRetorno = util.fiscal.io.clsFunction.IsEqual(r.ProdId, varFeatProd.ProdId);
                    return varRetorno;
                }))
                {
                    data.fiscal.io.Product varclsProduct = await this.varclsDataProduct.funcGetItemByKeyAsync(varFeatProd.ProdId);
                    if (varclsProduct != null)
                    {
                        varProductList.Add(varclsProduct);
                    }
                }
            }
            // Text ordering of ProdId: ids "9" and "10" end up as "10", "9".
            varProductList = (from r in varProductList
                              orderby r.ProdId
                              select r).ToList<data.fiscal.io.Product>();
            return varProductList;
        }

        /// <summary>
        /// Builds the sales panel data: the feature (an empty Feature when not found), its type, a
        /// readable list of product headers, and which purchase actions to offer.
        /// </summary>
        public async Task<strSalesData> funcGetSalesDataAsync(string pExtId)
        {
            strSalesData varSalesData = default(strSalesData);
            data.fiscal.io.Feature varclsFeature = await this.varclsDataFeature.funcGetItemByExtIdAsync(pExtId);
            varSalesData.Feature = varclsFeature;
            if (varSalesData.Feature == null)
            {
                varSalesData.Feature = new data.fiscal.io.Feature();
            }
            string varFeatType = await funcGetFeatTypeAsync(pExtId);
            varSalesData.FeatType = varFeatType;
            List<data.fiscal.io.Product> varProductList = await funcGetProductList(pExtId);
            int varCounterProduct = 0;
            bool lclHasPayedFeature = false;
            // Joins headers as a natural-language list: the first is taken as is, the last is
            // joined with " e ", the others with ", ". For example, A, B, C gives "A, B e C", and
            // A, B gives "A e B".
            foreach (data.fiscal.io.Product varclsProduct in varProductList)
            {
                if (util.fiscal.io.clsFunction.Contains(varclsProduct.ProdType, "PAYED"))
                {
                    lclHasPayedFeature = true;
                }
                varCounterProduct++;
                if (util.fiscal.io.clsFunction.IsEmpty(varSalesData.ProductList))
                {
                    varSalesData.ProductList = varclsProduct.ProdHtmlHeader;
                }
                else if (varCounterProduct.Equals(varProductList.Count))
                {
                    varSalesData.ProductList = varSalesData.ProductList + " e " + varclsProduct.ProdHtmlHeader;
                }
                else
                {
                    varSalesData.ProductList = varSalesData.ProductList + ", " + varclsProduct.ProdHtmlHeader;
                }
            }

            // The branches are checked in order. Any payed product forces on-demand wording with
            // no plan action. Otherwise two or more products use the plural plan text and one
            // product the singular. With no products, on-demand wording is used when any feature
            // exists, and the generic subscription text otherwise.
            if (lclHasPayedFeature)
            {
                varSalesData.PlanDirection = "Contratação de funcionalidade sob demanda.";
                varSalesData.ShowPlanAction = false;
                varSalesData.ShowContactAction = true;
            }
            else if (!util.fiscal.io.clsFunction.IsEmpty(varSalesData.ProductList) && varCounterProduct > 1)
            {
                varSalesData.PlanDirection = "Contratação nos planos " + varSalesData.ProductList + ".";
                varSalesData.ShowPlanAction = true;
                varSalesData.ShowContactAction = true;
            }
            else if (!util.fiscal.io.clsFunction.IsEmpty(varSalesData.ProductList))
            {
                varSalesData.PlanDirection = "Contratação no plano " + varSalesData.ProductList + ".";
                varSalesData.ShowPlanAction = true;
                varSalesData.ShowContactAction = true;
            }
            else if ((await this.varclsDataFeature.funcGetTotalAsync()) > 0)
            {
                varSalesData.PlanDirection = "Contratação de funcionalidade sob demanda.";
                varSalesData.ShowPlanAction = false;
                varSalesData.ShowContactAction = true;
            }
            else
            {
                varSalesData.PlanDirection = "Contratação nos planos de assinatura.";
                varSalesData.ShowPlanAction = true;
                varSalesData.ShowContactAction = true;
            }
            return varSalesData;
        }

        public async Task<string> funcGetFeatTypeAsync(data.fiscal.io.Feature pclsFeature)
        {
            return await funcGetFeatTypeAsync(pclsFeature.FeatType);
        }

        /// <summary>
        /// Resolves a feature's type string. Admin always gets "PAYED". A missing feature gives
        /// "LOCK", or "PAYED" when pIfNotFoundRetLock is false. A stored type that is empty after
        /// normalization becomes "LOCK", and any other value is returned as stored.
        /// </summary>
        public async Task<string> funcGetFeatTypeAsync(string pFeatExtId, bool pIfNotFoundRetLock = true)
        {
            if (util.fiscal.io.clsFunction.IsAdmin)
            {
                return "PAYED";
            }
            data.fiscal.io.Feature varclsFeature = await this.varclsDataFeature.funcGetItemByExtIdAsync(pFeatExtId);
            if (varclsFeature == null)
            {
                if (pIfNotFoundRetLock)
                {
                    return "LOCK";
                }
                return "PAYED";
            }
            else
            {
                // The fetched feature object is modified in place when its type is normalized or
                // defaulted.
                varclsFeature.FeatType = util.fiscal.io.clsFunction.funcGetValue(varclsFeature.FeatType, string.Empty);
                if (util.fiscal.io.clsFunction.IsEmpty(varclsFeature.FeatType))
                {
                    varclsFeature.FeatType = "LOCK";
                }
                return varclsFeature.FeatType;
            }
        }

        /// <summary>
        /// Maps a feature to its display status. An admin sees it as "PAYED". "FREE" is compared
        /// with IsEqual and "PAYED" with a case-sensitive Equals, and every other value, including
        /// empty, becomes ftLocked. Returns null when the feature is not found.
        /// </summary>
        public async Task<clsFeatStatus> funcGetFeatStatusAsync(string pFeatExtId)
        {
            clsFeatStatus varclsFeatStatus = new clsFeatStatus();
            data.fiscal.io.Feature lclFeature = await this.varclsDataFeature.funcGetItemByExtIdAsync(pFeatExtId);
            if (lclFeature == null)
            {
                return null;
            }
            lclFeature.FeatType = util.fiscal.io.clsFunction.funcGetValue(lclFeature.FeatType, string.Empty);

            if (util.fiscal.io.clsFunction.IsAdmin)
            {
                lclFeature.FeatType = "PAYED";
            }

            varclsFeatStatus.ftNodeKey = lclFeature.FeatExtId;
            varclsFeatStatus.ftDescFunc = lclFeature.FeatDescFunc;
            varclsFeatStatus.ftDescTecn = lclFeature.FeatDescTecn;
            varclsFeatStatus.ftLongText = lclFeature.FeatLongText;
            // ftFeatType keeps the normalized raw value, so it can be empty even though the status
            // below is locked.
            varclsFeatStatus.ftFeatType = util.fiscal.io.clsFunction.funcGetValue(lclFeature.FeatType, string.Empty);
            if (util.fiscal.io.clsFunction.IsEqual(lclFeature.FeatType, "FREE"))
            {
                varclsFeatStatus.ftStatus = enFeatStatus.ftFree;
                varclsFeatStatus.ftIcon = util.fiscal.io.clsFunction.icon_free;
                varclsFeatStatus.ftBitmpag = Properties.Resources.image_free;
                varclsFeatStatus.ftForeColor = Color.Black;
            }
            else if (lclFeature.FeatType.Equals("PAYED"))
            {
                varclsFeatStatus.ftStatus = enFeatStatus.ftPayed;
                varclsFeatStatus.ftIcon = util.fiscal.io.clsFunction.icon_payed;
                varclsFeatStatus.ftBitmpag = Properties.Resources.image_payed;
                varclsFeatStatus.ftForeColor = Color.Black;
            }
            else
            {
                varclsFeatStatus.ftStatus = enFeatStatus.ftLocked;
                varclsFeatStatus.ftIcon = util.fiscal.io.clsFunction.icon_locker;
                varclsFeatStatus.ftBitmpag = Properties.Resources.image_locker;
                // Every branch sets the fore color to black; only status, icon and bitmap differ
                // by type.
                varclsFeatStatus.ftForeColor = Color.Black;
            }
            return varclsFeatStatus;
        }

        /// <summary>
        /// Value type returned by funcGetSalesDataAsync; when created with default, its strings
        /// start as null and its flags as false.
        /// </summary>
        public struct strSalesData
        {
            public data.fiscal.io.Feature Feature { get; set; }

            public string FeatType { get; set; }

            public string ProductList { get; set; }

            public string PlanDirection { get; set; }

            public bool ShowPlanAction { get; set; }

            public bool ShowContactAction { get; set; }
        }
    }
    
    /// <summary>
    /// Holds one feature's derived status for display. Cloning is a shallow MemberwiseClone, so a
    /// clone shares the same Bitmap instance as the original.
    /// </summary>
    public class clsFeatStatus : ICloneable
    {
        public string ftNodeKey { get; set; }

        public int ftIcon { get; set; }

        public Bitmap ftBitmpag { get; set; }

        public enFeatStatus ftStatus { get; set; }

        public string ftFeatType { get; set; }

        public string ftDescFunc { get; set; }

        public string ftDescTecn { get; set; }

        public string ftLongText { get; set; }

        public Color ftForeColor { get; set; }

        /// <summary>
        /// Typed counterpart of ICloneable.Clone; both produce the same shallow copy.
        /// </summary>
        public clsFeatStatus GetClone()
        {
            return (clsFeatStatus)this.MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return (clsFeatStatus)this.MemberwiseClone();
        }
    }
}
