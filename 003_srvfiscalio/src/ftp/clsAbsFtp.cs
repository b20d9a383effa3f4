using data.fiscal.io;
using System;
using util.fiscal.io;

namespace srv.fiscal.io.ftp
{
    /// <summary>
    /// Base for the FTP implementations. Derived constructors fill the configuration, channel and
    /// tracer fields that the shared helpers read.
    /// </summary>
    public abstract class clsAbsFtp
    {
        protected Configuration varclsConfig;
        protected Channel varclsChannel;
        protected clsTraceService varclsTracer;

        /// <summary>
        /// Replaces the placeholders {AAAA}, {MM} and {DD} with the current local year (four
        /// digits), month and day (two digits each, zero-padded). Placeholders are case-sensitive,
        /// and text without them passes through unchanged.
        /// </summary>
        protected String funcGetDynFolderName(String pFolderIn)
        {
            return clsFunction.funcGetValue(pFolderIn, "")
                .Replace("{AAAA}", DateTime.Now.ToString("yyyy"))
                .Replace("{MM}", DateTime.Now.ToString("MM"))
                .Replace("{DD}", DateTime.Now.ToString("dd"));
        }
    }
}
