using System;
using System.Collections.Generic;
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
