/*
 * Checks that clsTraceService writes a Channel_<ID>.log file in the Tracer folder under BaseFolder
 * only for channels whose Trace_Active is X. Level, subject, method and message are separated by
 * bars.
 */
using System.IO;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class clsTraceServiceTest
    {
        private class Channel
        {
            public string ID { get; set; }
            public string Trace_Active { get; set; }
        }

        [Fact]
        public void Trace_WritesOneFilePerLoggerOnlyForActiveChannels()
        {
            // A random temp folder keeps this test's log files apart from any earlier ones.
            clsFileManager.BaseFolder = Path.Combine(Path.GetTempPath(), "fio" + Path.GetRandomFileName());
            // the Tracer folder is fixed when a process first configures the logging: start from none, as a new process does
            NLog.LogManager.Configuration = null;
            // Resetting the private static _Configured flag by reflection makes the next trace
            // configure logging again with the new BaseFolder.
            typeof(clsTraceService).GetField("_Configured", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            var varTracer = new clsTraceService();

            varTracer.funcTrace(NLog.LogLevel.Info, new Channel { ID = "CH01", Trace_Active = "X" }, "Integração via Ftp", "-> enviado", "funcSendAsync");
            varTracer.funcTrace(NLog.LogLevel.Info, new Channel { ID = "CH02", Trace_Active = "" }, "Integração via Ftp", "-> enviado", "funcSendAsync");
            // Flush writes buffered entries before the file is read.
            NLog.LogManager.Flush();

            string varFile = varTracer.funcGetSource(new Channel { ID = "CH01" });
            Assert.Equal(Path.Combine(clsFileManager.BaseFolder, "Tracer", "Channel_CH01.log"), varFile);
            Assert.Contains("|INFO|Integração via Ftp|funcSendAsync|-> enviado", File.ReadAllText(varFile));
            // CH02 has an empty Trace_Active, so no file may exist for it.
            Assert.False(File.Exists(varTracer.funcGetSource(new Channel { ID = "CH02" })));
            Directory.Delete(clsFileManager.BaseFolder, true);
        }
    }
}
