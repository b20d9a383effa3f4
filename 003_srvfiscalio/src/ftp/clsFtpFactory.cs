using System;

using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io.ftp
{
    /// <summary>
    /// Picks the transfer implementation from the channel's Ftp_Protocol, compared in upper case.
    /// </summary>
    public class clsFtpFactory
    {
        public intFtpType funcGetClass(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            String varProtocol = clsFunction.funcGetValue(pclsChannel.Ftp_Protocol, "").ToUpper();

            // "SSH" and "FTP" go through IsEqual. Any value starting with "WCP" selects the WinScp
            // client, so variants after that prefix all map to it.
            if (clsFunction.IsEqual(varProtocol, "SSH"))
                return new clsFtpSsh(pclsConfig, pclsChannel, pclsTracer);
            if (clsFunction.IsEqual(varProtocol, "FTP"))
                return new clsFtpFluent(pclsConfig, pclsChannel, pclsTracer);
            if (varProtocol.StartsWith("WCP"))
                return new clsFtpWinScp(pclsConfig, pclsChannel, pclsTracer);

            // Unknown or empty protocols yield null, so callers must check before using the
            // result.
            return null;
        }
    }
}
