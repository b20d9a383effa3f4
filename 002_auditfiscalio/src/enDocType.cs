/*
 * Lists the two fiscal file kinds, ICMS/IPI and PIS/COFINS.
 */
namespace audit.fiscal.io
{
    public enum enDocType
    {
        EfdIcmsIpi = 0,
        EfdPisCofins = 1
    }
}
