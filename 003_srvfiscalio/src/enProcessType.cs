/*
 * Internal processing outcomes numbered 0 to 4, with enNotDefined set apart at 9.
 */
namespace srv.fiscal.io
{
    internal enum enProcessType
    {
        enXmlLoaded = 0,
        enOutOfEscope = 1,
        enXmlNotValid = 2,
        enWithoutLink = 3,
        enInvalidFile = 4,
        enNotDefined = 9
    }
}
