/*
 * Thirteen value kinds numbered 1 to 13; there is no zero member, so default(enEdiValueType)
 * matches none of them.
 */
namespace srv.fiscal.io
{
    public enum enEdiValueType
    {
        DocOutEdiWeight = 1,
        DocOutFreightWgtVol = 2,
        DocOutFreightValue = 3,
        DocOutTollValue = 4,
        DocOutDispatchValue = 5,
        DocOutSecCatValue = 6,
        DocOutItrValue = 7,
        DocOutAdemeValue = 8,
        DocOutOtherExpValue = 9,
        DocOutVolume = 10,
        DocOutGrossWeight = 11,
        DocOutNetWeight = 12,
        DocAmountValue = 13
    }
}
