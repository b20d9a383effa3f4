/*
 * Two solver choices; UserInSolver is 0, so it is the default value.
 */
namespace srv.fiscal.io
{
    public enum enImageSolver
    {
        UserInSolver = 0,
        FiscalSolver = 1
    }
}
