/*
 * Data shapes for exchanging marketing banners with the server. A sync request lists each local
 * banner's mktBannerId and mktpointer. The response returns banners to insert or update in upsert
 * and ids to remove in deleteIds, and SrvMktBannerEventModel describes one banner event.
 * Properties marked with JsonProperty use the given JSON name; the rest use their own names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// One banner as the server sends it in the upsert list.
    /// </summary>
    public class SrvMktBannerModel
    {
        public string mktBannerId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("local")]
        public string Local { get; set; }

        [JsonProperty("gZipImage")]
        public string GZipImage { get; set; }

        [JsonProperty("gZipButtonIcon")]
        public string GZipButtonIcon { get; set; }

        [JsonProperty("redirectLink")]
        public string RedirectLink { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("buttonText")]
        public string ButtonText { get; set; }

        [JsonProperty("buttonIcon")]
        public string ButtonIcon { get; set; }

        public string mktbtcolor { get; set; }

        public string mktbannercolor { get; set; }

        [JsonProperty("actionType")]
        public string ActionType { get; set; }

        [JsonProperty("feataction")]
        public string feataction { get; set; }

        [JsonProperty("popupBannerId")]
        public string popupBannerId { get; set; }

        [JsonProperty("featExclude")]
        public string FeatExclude { get; set; }

        [JsonProperty("mktfeatexcludeall")]
        public bool mktfeatexcludeall { get; set; }

        public long mktpointer { get; set; }

        public string mktStartDate { get; set; }

        public string mktEndDate { get; set; }

        public int mktfirstappear { get; set; }

        public int mktnextappear { get; set; }

        public int mkthideappear { get; set; }

        public int mktmaxdisplays { get; set; }

        /// <summary>
        /// Nullable, so a missing or null value stays distinct from false.
        /// </summary>
        public bool? mktshowreminder { get; set; }

        public int mktafterleaddeal { get; set; }

        public int mktafterlastbanner { get; set; }

        public bool mktpermanent { get; set; }

        public bool deleted { get; set; }

        /// <summary>
        /// Defaults to true, and Json.NET keeps that default when the key is absent from the JSON.
        /// </summary>
        public bool mktsqlfilterdatagtzero { get; set; } = true;
        public string mktsqlfilterdata { get; set; }

        public string mktPlanExt { get; set; }

        public string mktmeasureextid    { get; set; }
        public int    mktmeasureusagepct { get; set; }
    }

    /// <summary>
    /// Pairs a banner id with its mktpointer, the same two members found on SrvMktBannerModel.
    /// </summary>
    public class SrvMktBannerLocalSyncModel
    {
        public string mktBannerId { get; set; }
        public long mktpointer { get; set; }
    }

    public class SrvMktBannerSyncRequestModel
    {
        [JsonProperty("localBanners")]
        public List<SrvMktBannerLocalSyncModel> localBanners { get; set; }
    }

    /// <summary>
    /// Both lists stay null when their keys are missing, since neither has an initialiser.
    /// </summary>
    public class SrvMktBannerSyncResponseModel
    {
        [JsonProperty("upsert")]
        public List<SrvMktBannerModel> upsert { get; set; }

        [JsonProperty("deleteIds")]
        public List<string> deleteIds { get; set; }
    }

    public class SrvMktBannerEventModel
    {
        [JsonProperty("eventId")]
        public string EventId { get; set; }

        public string mktBannerId { get; set; }

        [JsonProperty("eventType")]
        public string EventType { get; set; }

        [JsonProperty("eventDateTime")]
        public string EventDateTime { get; set; }
    }
}
