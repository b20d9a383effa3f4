using System;
using Xunit;

namespace fiscal.io.Tests.channels
{
    /// <summary>
    /// The addresses of the mail and SFTP servers that .ci/run starts on 127.0.0.1 (block
    /// "# servers: mail and sftp"). A missing variable fails the test.
    /// </summary>
    internal static class clsTestServer
    {
        internal static string funcGet(string pName)
        {
            string varValue = Environment.GetEnvironmentVariable(pName);
            Assert.False(string.IsNullOrEmpty(varValue), pName + " is not set: start the servers as .ci/run does (block \"# servers: mail and sftp\").");
            return varValue;
        }

        internal static int funcGetPort(string pName)
        {
            return int.Parse(funcGet(pName));
        }
    }
}
