/*
 * Runs single tasks through clsTaskRunner or clsTaskManager on the shared core database. The tests
 * then check the returned clsReturn and the row as stored afterwards. funcRunAsync inserts the
 * task as already due and runs it with the configuration from clsDataConfig. It then reads the row
 * back by TaskId, so a null row means the runner deleted it. The other tests build on the same row
 * fields: Counter, NextRun, HasError, Finished and Message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using srv.fiscal.io;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.core
{
    /// <summary>
    /// clsTaskRunner on tasks of a fresh SQLite database: each TaskAction reaches its handler in
    /// clsTaskFunction (its worker's result or its clean error), and the result decides whether
    /// the row is deleted, finished or rescheduled.
    /// </summary>
    [Collection("core")]
    public class clsTaskRunnerTest
    {
        private readonly clsCoreDbaFixture _clsFixture;

        public clsTaskRunnerTest(clsCoreDbaFixture pclsFixture)
        {
            _clsFixture = pclsFixture;
        }

        /// <summary>
        /// Returns both the run result and the stored row. The row is null when the run deleted the
        /// task.
        /// </summary>
        private static async Task<(clsReturn, TaskAction)> funcRunAsync(TaskAction pclsTask)
        {
            // A fresh id per call keeps theory cases and tests from finding each other's rows in
            // the shared database.
            pclsTask.TaskId = Guid.NewGuid().ToString("N");
            // One minute in the past makes the task due. The offset format matches the text that
            // the other task queries compare against.
            pclsTask.NextRun = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:sszzz");
            clsDataTaskAction varclsData = new clsDataTaskAction();
            await varclsData.funcInsertAsync(pclsTask);

            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            clsReturn varclsReturn = await new clsTaskRunner(varclsConfig, new clsTraceService()).funcExecuteAsync(pclsTask);
            return (varclsReturn, await varclsData.funcGetItemByKeyAsync(pclsTask.TaskId));
        }

        /// <summary>
        /// null: the worker ran without error and the one-shot task ended (row deleted).
        /// </summary>
        [Theory]
        [InlineData("CONSULTA-PROTOCOLO", "NFe", "Documento não encontrado", false)]
        [InlineData("CIENCIA+DOWNLOAD", "NFe", "Documento não encontrado", false)]
        [InlineData("CONEXÃO", "", "Sistema externo não encontrado", true)]
        [InlineData("INTEGRAÇÃO", "", "Canal não encontrado", true)]
        [InlineData("EXTENSION", "", "Extensão não encontrada", true)]
        [InlineData("BATCH-REQUEST-DATA", "", "Lote não encontrado", true)]
        [InlineData("REINDEX", "DATABASE", null, true)]
        [InlineData("CLEARBOT", "TEMPORARY", null, true)]
        [InlineData("SOFTWARE-UPDATE", "", null, true)]
        [InlineData("NO-SUCH-ACTION", "", "Nenhuma função identificada", true)]
        public async Task Dispatch_ReachesTheWorkerOfEachAction(string pAction, string pDocType, string pError, bool pDeleted)
        {
            // DocKey "NOKEY" and Channel "NOCHANNEL" make each lookup miss, so an action either
            // fails with its handler's not-found message or, for the system actions, runs with no
            // error. pDeleted is false only for the two NFe rows, which stay in the table.
            var (varclsReturn, varclsRow) = await funcRunAsync(new TaskAction { Action = pAction, DocType = pDocType, DocKey = "NOKEY", Channel = "NOCHANNEL", Filial = "" });

            // A null pError means the run must have no error. The full message list is shown if it
            // does.
            if (pError == null) Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());
            else Assert.Contains(pError, varclsReturn.FirstErrorMessage());
            Assert.Equal(pDeleted, varclsRow == null);
        }

        [Fact]
        public async Task Backup_CopiesTheLocalDatabaseIntoTheBackupFolder()
        {
            var (varclsReturn, _) = await funcRunAsync(new TaskAction { Action = "BACKUP", DocType = "DATABASE", DocKey = "LOCALDBA" });

            Assert.False(varclsReturn.HasError, varclsReturn.funcGetAllMessageResult());
            // The backup succeeds when at least one file whose name starts with "fiscal_" is in
            // the folder clsFileManager gives for "Backup".
            Assert.Contains(Directory.GetFiles(new clsFileManager().funcGetFolderPath("Backup")), r => Path.GetFileName(r).StartsWith("fiscal_"));
        }

        [Fact]
        public async Task Finish_KeepsTheRowWhenNextActionIsFinish()
        {
            // NextAction "FINISH" keeps the row: it is marked finished instead of deleted, and its
            // NextRun is cleared.
            var (_, varclsRow) = await funcRunAsync(new TaskAction { Action = "CLEARBOT", DocType = "TEMPORARY", NextAction = "FINISH" });

            Assert.Equal("X", varclsRow.Finished);
            Assert.True(clsFunction.IsEmpty(varclsRow.NextRun));
        }

        /// <summary>
        /// A failing task with a wait time waits 30 minutes from its 6th failed attempt on.
        /// </summary>
        [Fact]
        public async Task Error_BacksOffByTheAttemptCount()
        {
            // CmdStr "false" runs a command that exits with failure. Times "99" keeps the task
            // below its attempt limit, so the row stays. Counter "6" becomes "7" after this
            // failure.
            var (varclsReturn, varclsRow) = await funcRunAsync(new TaskAction { Action = "TAREFA-CUSTOMIZADA", CmdStr = "false", WaitMint = "5", Times = "99", Counter = "6" });

            Assert.True(varclsReturn.HasError);
            Assert.Equal("X", varclsRow.HasError);
            Assert.Equal("7", varclsRow.Counter);
            double varMinutes = clsFunction.funcGetDateTime(varclsRow.NextRun).Subtract(DateTime.Now).TotalMinutes;
            // The range of 28 to 31 minutes allows for the time the run takes and for rounding in
            // NextRun. The 5 in WaitMint does not set this wait.
            Assert.InRange(varMinutes, 28, 31);
        }

        /// <summary>
        /// A task that failed and then runs well through clsTaskManager (which marks it running first) keeps no error.
        /// </summary>
        [Fact]
        public async Task Error_ClearedByTheNextRunThatGoesWell()
        {
            // The first run fails and, with NextAction FINISH, leaves the row in place with
            // HasError "X".
            var (_, varclsRow) = await funcRunAsync(new TaskAction { Action = "TAREFA-CUSTOMIZADA", CmdStr = "false", WaitMint = "5", Times = "99", NextAction = "FINISH" });
            Assert.Equal("X", varclsRow.HasError);
            // The command is switched to one that succeeds, and the row is made due again before
            // it is written back.
            varclsRow.CmdStr = "true";
            varclsRow.NextRun = DateTime.Now.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:sszzz");
            await new clsDataTaskAction().funcUpdateAsync(varclsRow);

            Configuration varclsConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            // Running through the manager instead of the runner directly includes the step that
            // marks the row as running.
            await new clsTaskManager(new clsTraceService()).funcExecuteTaskListAsync(varclsConfig, new List<TaskAction> { varclsRow }, 1);

            varclsRow = await new clsDataTaskAction().funcGetItemByKeyAsync(varclsRow.TaskId);
            Assert.Equal("X", varclsRow.Finished);
            // A good run must clear both the error flag and the message. The message is shown if
            // it is still set.
            Assert.True(clsFunction.IsEmpty(varclsRow.HasError) && clsFunction.IsEmpty(varclsRow.Message), varclsRow.Message);
        }

        /// <summary>
        /// A ONETIME custom task, saved as the scheduler saves it, is due at once: the due tasks run it once and it ends finished.
        /// </summary>
        [Fact]
        public async Task OneTime_CustomTaskRunsOnceAndIsFinished()
        {
            string varKey = Guid.NewGuid().ToString("N");
            // A unique path in the temp folder. The command creates it, so its existence proves
            // the command ran.
            string varFlag = Path.Combine(Path.GetTempPath(), varKey);
            // Saved through the scheduler with FreqType ONETIME and no NextRun given. The due-task
            // run that follows finds it at once.
            await new clsTaskScheduler().funcAddTaskCustomAsync(new TaskAction { DocType = "CUSTOM", DocKey = varKey, FreqType = "ONETIME", CmdStr = "touch " + varFlag });

            // Runs the due tasks that match this action, doc type and key.
            await new clsTaskManager(new clsTraceService()).funcExecuteByServerAsync("TAREFA-CUSTOMIZADA", "CUSTOM", varKey);

            TaskAction varclsRow = await new clsDataTaskAction().funcGetItemByKeyAsync("", "TAREFA-CUSTOMIZADA", "CUSTOM", varKey);
            Assert.True(File.Exists(varFlag));
            Assert.Equal("X", varclsRow.Finished);
            // Removes the flag file so later runs do not see it.
            File.Delete(varFlag);
        }

        [Fact]
        public async Task OneShot_EndsAfterThirtyDaysEvenOnError()
        {
            // DtRecord is 31 days back. Even though the command fails and attempts remain, the row
            // ends finished and keeps its error flag.
            var (_, varclsRow) = await funcRunAsync(new TaskAction { Action = "TAREFA-CUSTOMIZADA", CmdStr = "false", WaitMint = "5", Times = "99", NextAction = "FINISH",
                DtRecord = DateTime.Now.AddDays(-31).ToString("yyyy-MM-ddTHH:mm:sszzz") });

            Assert.Equal("X", varclsRow.Finished);
            Assert.Equal("X", varclsRow.HasError);
        }
    }
}
