using System;
using System.IO;
using data.fiscal.io;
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

        /// <summary>
        /// Points the program at a fresh SQLite database and a fresh work folder (both temporary);
        /// returns the work folder.
        /// </summary>
        internal static string funcUseTempProgram()
        {
            string varFolder = Path.Combine(Path.GetTempPath(), "fiscalio-channels-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(varFolder);
            clsDbaFactory.funcSetDba("SQLLITE", "Data Source=" + Path.Combine(varFolder, "program.sqlite"), "", "", "CHAN-" + Guid.NewGuid().ToString("N"));
            global::util.fiscal.io.clsFileManager.BaseFolder = Path.Combine(varFolder, "work");
            return varFolder;
        }
    }
}
