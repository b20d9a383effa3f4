/*
 * Holds one customer-facing banner as string properties keyed on mbBannerId. It covers the
 * banner's text and button, its display window and appearance counters, its targeting filters, and
 * its open, close, action and lead statistics. Every field, including dates, counters and flags,
 * is a string, so nothing here enforces a range or a format, and callers must parse what they
 * compare.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Banner de comunicação com o cliente. Tabela mktbanner; chave mbBannerId.
    /// </summary>
    public class MktBanner
    {
        /// <summary>
        /// mbBannerId is the only key, and MktBannerEvent rows refer back to a banner through
        /// mbeBannerId.
        /// </summary>
        [Key]
        public string mbBannerId { get; set; }
        public string mbTitle { get; set; }
        public string mbMessage { get; set; }
        public string mbLocal { get; set; }
        public string mbPointer { get; set; }
        public string mbActionType { get; set; }
        public string mbFeatureAction { get; set; }
        public string mbRedirectLink { get; set; }
        public string mbButtonText { get; set; }
        public string mbButtonColor { get; set; }
        public string mbButtonIcon { get; set; }
        public string mbBannerColor { get; set; }
        public string mbImageDocName { get; set; }
        /// <summary>
        /// The start and end dates are text, so checking whether today falls inside the window
        /// needs parsing in a known format.
        /// </summary>
        public string mbStartDate { get; set; }
        public string mbEndDate { get; set; }
        public string mbFirstAppear { get; set; }
        public string mbNextAppear { get; set; }
        public string mbHideAppear { get; set; }
        public string mbLastShow { get; set; }
        public string mbNextShow { get; set; }
        /// <summary>
        /// The display cap is a string, so a limit check must parse it, and an empty value must be
        /// handled by the caller.
        /// </summary>
        public string mbMaxDisplays { get; set; }
        public string mbPermanent { get; set; }
        public string mbShowReminder { get; set; }
        public string mbPlanExt { get; set; }
        public string mbFeatExclude { get; set; }
        public string mbFeatExcludeAll { get; set; }
        public string mbMeasureExtId { get; set; }
        public string mbMeasureUsagePct { get; set; }
        public string mbSqlFilterData { get; set; }
        public string mbSqlFilterDataGtZero { get; set; }
        public string mbAfterLastBanner { get; set; }
        public string mbAfterLeadDeal { get; set; }
        public string mbPopupBannerId { get; set; }
        /// <summary>
        /// Each statistic has a Sent counterpart below, so the counts held here and the counts
        /// marked as sent are kept in separate fields.
        /// </summary>
        public string mbStatOpen { get; set; }
        public string mbStatClose { get; set; }
        public string mbStatAction { get; set; }
        public string mbStatLeadDeal { get; set; }
        public string mbStatSentOpen { get; set; }
        public string mbStatSentClose { get; set; }
        public string mbStatSentAction { get; set; }
        public string mbStatSentLeadDeal { get; set; }
        /// <summary>"X" quando o banner não vale para o cliente agora (clsDataMktBanner.funcEvaluateMktIsLockedAsync).</summary>
        public string mbIsLocked { get; set; }
    }
}
