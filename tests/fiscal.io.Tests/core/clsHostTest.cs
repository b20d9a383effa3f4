/*
 * Runs the host loop against the shared core database and watches for the CLEARBOT/TEMPORARY task,
 * then cancels the loop and checks that the REINDEX and FIX-DATA-TABLE-DOC-04 rows also exist. The
 * loop runs as a task beside a polling loop. The test reads the rows through a separate
 * clsDataTaskAction, so it sees only what the host has written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using Xunit;

namespace fiscal.io.Tests.core
{
    /// <summary>
    /// The host's loop on a fresh SQLite database: the main tasks are registered, a due one runs
    /// through clsTaskManager and clsTaskRunner, and a cancel ends the loop.
    /// </summary>
    [Collection("core")]
    public class clsHostTest
    {
        private readonly clsCoreDbaFixture _clsFixture;

        public clsHostTest(clsCoreDbaFixture pclsFixture)
        {
            _clsFixture = pclsFixture;
        }

        [Fact]
        public async Task Loop_RegistersTheMainTasksRunsADueOneAndStops()
        {
            // LoopSeconds is static on Program, so it is set before funcRunAsync starts, and it
            // stays 1 for any later test in the same process.
            srv.fiscal.io.host.Program.LoopSeconds = 1;
            clsDataTaskAction varclsData = new clsDataTaskAction();
            TaskAction varclsClear = null;

            using (CancellationTokenSource varCancel = new CancellationTokenSource())
            {
                Task varLoop = srv.fiscal.io.host.Program.funcRunAsync(LogManager.GetLogger("HostTest"), "", varCancel.Token);

                // At most 120 tries of 500 ms, about a minute. The loop also stops early if the
                // host task completes on its own, for example by throwing.
                for (int varTry = 0; varTry < 120 && !varLoop.IsCompleted; varTry++)
                {
                    await Task.Delay(500);
                    // The row is read again on each try because the host creates it and only later
                    // writes LastRun. A row without LastRun keeps the polling going.
                    varclsClear = (await varclsData.funcGetListByActionDocTypeChannelAsync("CLEARBOT", "TEMPORARY", "")).FirstOrDefault();
                    if (varclsClear != null && !string.IsNullOrEmpty(varclsClear.LastRun)) break;
                }

                // The loop is cancelled and awaited, so an exception from the host fails the test
                // here. If the loop ignored the token, the await would hang.
                varCancel.Cancel();
                await varLoop;
            }

            Assert.NotNull(varclsClear);
            Assert.False(string.IsNullOrEmpty(varclsClear.LastRun));
            Assert.NotNull((await varclsData.funcGetListByActionDocTypeChannelAsync("REINDEX", "DATABASE", "")).FirstOrDefault());
            Assert.NotNull((await varclsData.funcGetListByActionDocTypeChannelAsync("FIX-DATA-TABLE-DOC-04", "FIX-DATA-TABLE-DOC-04", "")).FirstOrDefault());
        }
    }
}
