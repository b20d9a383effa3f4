/*
 * Enumerations that classify network resources by scope, type and display kind. Most values are
 * set explicitly, so casting to or from an integer gives exactly the listed numbers.
 */
using System.Drawing.Printing;

namespace util.fiscal.io
{
    public enum ResourceScope
    {
        Connected = 1,
        /// <summary>
        /// Has no explicit value, so it takes 2, one more than Connected.
        /// </summary>
        GlobalNetwork,
        Remembered = 3,
        Recent = 4,
        Context = 5
    }

    public enum ResourceType
    {
        Any = 0,
        Disk = 1,
        Print = 2,
        /// <summary>
        /// The numbering skips from 2 to 8, so values 3 to 7 have no name.
        /// </summary>
        Reserved = 8
    }

    public enum ResourceDisplaytype
    {
        Generic = 0x0,
        Domain = 0x1,
        Server = 0x2,
        Share = 0x3,
        File = 0x4,
        Group = 0x5,
        Network = 0x6,
        Root = 0x7,
        Shareadmin = 0x8,
        Directory = 0x9,
        Tree = 0xA,
        Ndscontainer = 0xB
    }
}
