/*
 * Document direction: in, out or NotDefined, numbered 0 to 2.
 */
namespace srv.fiscal.io
{
    public enum enContDirect
    {
        DocIn = 0,
        DocOut = 1,
        NotDefined = 2
    }
}
