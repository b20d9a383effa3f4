/*
 * Feature states numbered 0 to 2, with ftNotLoad set apart at 9.
 */
namespace srv.fiscal.io
{
    public enum enFeatStatus
    {
        ftFree = 0,
        ftPayed = 1,
        ftLocked = 2,
        ftNotLoad = 9
    }
}
