/*
 * Two EDI kinds numbered 1 and 2, with None set apart at 99.
 */
namespace srv.fiscal.io
{
    public enum enEdiType
    {
        EdiNotFis = 1,
        EditConemb = 2,
        None = 99
    }
}
