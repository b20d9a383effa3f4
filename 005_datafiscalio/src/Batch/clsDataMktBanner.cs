using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Banners de comunicação (tabela mktbanner; chave mbBannerId) e os seus eventos a enviar
    /// (tabela mktbannerevent).
    /// </summary>
    public class clsDataMktBanner : clsAbsDataAccess<MktBanner>
    {
        public clsDataMktBanner() : base() { }
        public clsDataMktBanner(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O banner, ou null.</summary>
        public Task<MktBanner> funcGetItemByBannerIdAsync(string pBannerId)
        {
            return funcGetItemAsync<MktBanner>("mbbannerid = @BannerId", new { BannerId = (pBannerId ?? "").Trim() });
        }

        /// <summary>Os banners com os identificadores.</summary>
        public async Task<List<MktBanner>> funcGetItemsByBannerIdsAsync(IEnumerable<string> pBannerIdList)
        {
            List<MktBanner> varList = new List<MktBanner>();
            List<string> varIds = (pBannerIdList ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
            for (int i = 0; i < varIds.Count; i += 500)
            {
                Dictionary<string, object> varParams = clsDataSqlList.funcParams();
                varList.AddRange(await funcGetListAsync<MktBanner>(clsDataSqlList.funcIn("mbbannerid", varIds.Skip(i).Take(500), varParams), varParams));
            }
            return varList;
        }

        /// <summary>Todos os banners.</summary>
        public Task<List<MktBanner>> funcGetListAsync()
        {
            return funcGetListAsync<MktBanner>("", null);
        }

        /// <summary>Os banners que abrem o banner como popup.</summary>
        public Task<List<MktBanner>> funcGetReferencingBannersAsync(string pBannerId)
        {
            return funcGetListAsync<MktBanner>("mbpopupbannerid = @BannerId", new { BannerId = (pBannerId ?? "").Trim() });
        }

        /// <summary>
        /// Marca o banner como bloqueado (mbIsLocked = "X") quando não vale para o cliente no dia
        /// pRefDate: antes de mbStartDate, depois de mbEndDate, ou com lista de planos (mbPlanExt)
        /// sem nenhum dos planos do cliente (pPayedPlans, separados por vírgula). Grava só se mudou.
        /// </summary>
        public async Task<MktBanner> funcEvaluateMktIsLockedAsync(MktBanner pBanner, string pPayedPlans, DateTime pRefDate)
        {
            DateTime varDate;
            bool varLocked = (DateTime.TryParse(pBanner.mbStartDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out varDate) && pRefDate.Date < varDate.Date)
                || (DateTime.TryParse(pBanner.mbEndDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out varDate) && pRefDate.Date > varDate.Date);
            string[] varPlans = (pBanner.mbPlanExt ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).Where(r => r.Length > 0).ToArray();
            if (varPlans.Length > 0 && !(pPayedPlans ?? "").Split(',').Any(r => varPlans.Contains(r.Trim(), StringComparer.OrdinalIgnoreCase))) varLocked = true;
            string varFlag = varLocked ? "X" : "";
            if ((pBanner.mbIsLocked ?? "") == varFlag) return pBanner;
            pBanner.mbIsLocked = varFlag;
            return await funcUpdateAsync(pBanner);
        }

        /// <summary>Os eventos de banners ainda não enviados, na ordem em que ocorreram.</summary>
        public Task<List<MktBannerEvent>> funcGetPendingEventSyncListAsync()
        {
            return funcGetListAsync<MktBannerEvent>("mbesent IS NULL OR mbesent = ''", null, "mbedatetime");
        }

        /// <summary>Marca o evento como enviado.</summary>
        public Task<MktBannerEvent> funcMarkEventSentAsync(MktBannerEvent pclsEvent)
        {
            pclsEvent.mbeSent = "X";
            return funcUpdateAsync(pclsEvent);
        }
    }
}
