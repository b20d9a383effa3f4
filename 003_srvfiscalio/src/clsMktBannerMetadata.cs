using System.Globalization;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// How a marketing banner's values are kept locally: the flags the server sends as booleans
    /// are stored as the database marker ("X" or empty), numbers as invariant text, the action
    /// type trimmed and upper case; and the parameter keys of the per-banner show dates kept
    /// before banners had their own table.
    /// </summary>
    public static class clsMktBannerMetadata
    {
        /// <summary>Parameter holding the date until which the banner stays suspended.</summary>
        public static string funcGetLegacyNextShowParamKey(string pBannerId)
        {
            return "BANNER-NEXT-SHOW-" + (pBannerId ?? string.Empty).Trim();
        }

        /// <summary>Parameter holding the date the banner was last shown.</summary>
        public static string funcGetLegacyLastShowParamKey(string pBannerId)
        {
            return "BANNER-LAST-SHOW-" + (pBannerId ?? string.Empty).Trim();
        }

        public static string funcNormalizeActionType(string pActionType)
        {
            return (pActionType ?? string.Empty).Trim().ToUpperInvariant();
        }

        public static string funcFormatFeatExcludeAll(bool pValue)
        {
            return clsFunction.funcConvBoolToStr(pValue);
        }

        public static string funcFormatSqlFilterDataGtZero(bool pValue)
        {
            return clsFunction.funcConvBoolToStr(pValue);
        }

        public static string funcFormatMeasureUsagePct(int pValue)
        {
            return pValue.ToString(CultureInfo.InvariantCulture);
        }

        public static string funcFormatPermanentFlag(bool pValue)
        {
            return clsFunction.funcConvBoolToStr(pValue);
        }

        /// <summary>A permanent banner is never deleted by the sync.</summary>
        public static bool funcIsPermanent(MktBanner pBanner)
        {
            return pBanner != null && clsFunction.funcConvStrToBool(pBanner.mbPermanent);
        }
    }
}
