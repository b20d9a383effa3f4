/*
 * Copies folders with RoboSharp, the wrapper around robocopy: it backs up the application's data
 * folder to a local folder or to the cloud sync folder, restores one path into another, and
 * measures the data folder's size. Both copy methods read tracing settings from the stored
 * configuration into shared fields, attach the same RoboSharp handlers, and refuse to start while
 * a conflicting robocopy process runs. They then start the command and poll a shared flag. The
 * handlers turn progress, errors and completion into BackupStatusProcess events and update the
 * stored TaskAction, reloaded by the key kept in _clsTaskAction. On completion they switch the
 * stored backup type to "DIFR". The size is saved as a byte-count string that the two formatting
 * methods read back.
 */
using NLog;
using RoboSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    #region clsBackupService
    /// <summary>
    /// Holds per-run state in instance fields, so the handlers attached to a RoboCommand read the
    /// tracer settings and task action set by whichever copy method last ran on this instance.
    /// </summary>
    public class clsBackupService
    {
        /// <summary>
        /// Data access used to reload and save the TaskAction whose key is held in _clsTaskAction.
        /// </summary>
        private clsDataTaskAction _clsDataTaskAction = new clsDataTaskAction();
        private clsDataConfig varclsDataConfig = new clsDataConfig();
        /// <summary>
        /// Logger name from configuration, set at the start of each copy run and passed to every
        /// trace call the handlers make.
        /// </summary>
        private string _TracerLogger = string.Empty;
        /// <summary>
        /// Either "Backup" or "Restore"; it is also sent as Process in every status event, so
        /// listeners can tell which run a message belongs to.
        /// </summary>
        private string _TracerSource = string.Empty;
        private clsTraceService varclsTracer = new clsTraceService();
        private clsFileManager varclsFileManager = new clsFileManager();
        /// <summary>
        /// Set by funcSetTaskAction during a backup, and used by funcGetTaskActionAsync as the key
        /// to reload the stored record; funcRestoreBackupAsync never sets it, so a restore's
        /// handlers work with whatever value it already holds.
        /// </summary>
        public TaskAction _clsTaskAction;
        /// <summary>
        /// When false, the handlers skip all trace calls, and during a backup
        /// RoboSharp_OnFileProcessed is not attached at all.
        /// </summary>
        private bool _TracerActive = false;
        /// <summary>
        /// Set true at the start of RoboSharp_OnCommandCompleted and back to false in its finally
        /// block; both copy methods poll it after Start.
        /// </summary>
        private bool _OnCommandCompleted = false;

        #region Events

        /// <summary>
        /// Raised once per processed file (type I), on a command error (type E, Finished) and on
        /// completion (type S, Finished), each time from the RoboSharp handler that reported it.
        /// </summary>
        public event BackupStatusProcessHandler BackupStatusProcess;

        /// <summary>
        /// Invokes subscribers synchronously on the calling thread with this instance as sender;
        /// with no subscribers the null check makes it a no-op.
        /// </summary>
        protected virtual void OnBackupStatusProcess(BackupStatusProcessEventArgs e)
        {
            if (BackupStatusProcess != null)
                BackupStatusProcess(this, e);
        }
        #endregion

        // MÉTODOS PÚBLICOS -------------------------------------------------------------------------------
        public async Task<clsReturn> funcCalculateDbaSizeAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // DATABASE FACTORY
            clsDbaFactory varclsDbaFactory = new clsDbaFactory();
            // Loads the database class so funcIsLocalDba can answer; the size is only measured and
            // stored for a local database, otherwise an empty result without messages is returned.
            await varclsDbaFactory.funcGetClassAsync();

            if (!varclsDbaFactory.funcIsLocalDba())
                return varclsReturnFunc;

            // Runs the directory walk on the thread pool so the caller is not blocked while a
            // large tree is enumerated; failures inside become a message on the returned result
            // instead of an exception.
            varclsReturnFunc = await Task.Run(async () =>
            {
                clsReturn varclsReturnTask = new clsReturn();
                try
                {
                    clsFileManager varclsFileManager = new clsFileManager();
                    string varBaseFolder = varclsFileManager.funcGetFolderPath();
                    // Temporary folders to skip; each top-level folder path, with its trailing
                    // backslash trimmed, must match an entry exactly for List.Contains to exclude
                    // it.
                    List<string> varDontCalcList = varclsFileManager.funcTempFolderList(true);
                    long varTotalSize = 0;

                    DirectoryInfo varDirInfoSource = new DirectoryInfo(varBaseFolder);
                    // Only top-level subfolders are walked, so files lying directly in the base
                    // folder are not counted; each kept subfolder is summed recursively by
                    // funcDiskSize.
                    foreach (DirectoryInfo dir in varDirInfoSource.EnumerateDirectories())
                    {
                        string varPath = clsFunction.funcClearEnd(dir.FullName, "\\");

                        if (!varDontCalcList.Contains(varPath))
                            varTotalSize += funcDiskSize(dir, true);
                    }

                    Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();
                    // Stored as a decimal string of bytes that funcGetDbaSizeInMegaBytes and
                    // funcGetDbaSizeInUserView parse back; e.g. kept subfolders of 300 and 700
                    // bytes give "1000".
                    varclsConfig.BackupDataSize = varTotalSize.ToString();
                    await varclsDataConfig.funcUpdateAsync(varclsConfig);
                }
                catch (Exception ex)
                {
                    // Any failure in enumeration, the configuration read or the update lands here
                    // with code 9999, and the stored size is left unchanged if the update was not
                    // reached.
                    varclsReturnTask.AddMessage(0, new clsMessage("E", "9999",
                        "Erro na função funcCalculateDbaSizeAsync", ex));
                }
                return varclsReturnTask;
            });

            return varclsReturnFunc;
        }

        /// <summary>
        /// Sums file lengths in pDirInfo and, when pIncSubDir is true, recurses into every
        /// subfolder; e.g. a folder with files of 100 and 200 bytes and one subfolder holding a
        /// 50-byte file returns 350.
        /// </summary>
        private long funcDiskSize(DirectoryInfo pDirInfo, bool pIncSubDir)
        {
            long varTotalSize = 0;

            try
            {
                varTotalSize = pDirInfo.EnumerateFiles().Sum(file => file.Length);

                if (pIncSubDir)
                    varTotalSize += pDirInfo.EnumerateDirectories().Sum(dir => funcDiskSize(dir, true));
            }
            catch
            { }

            // Errors are swallowed. If listing this folder's files fails, it contributes 0
            // together with its subfolders. If listing subfolders fails, the file total already
            // computed is kept. Each recursive call catches its own errors, so one unreadable
            // subfolder does not zero its parent.
            return varTotalSize;
        }

        /// <summary>
        /// Copies the tree at pSource into pDestin with robocopy; unlike a backup, it excludes only
        /// the trace log's file name and treats only robocopy processes naming the same source as a
        /// conflict.
        /// </summary>
        public async Task<clsReturn> funcRestoreBackupAsync(string pSource, string pDestin)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            new clsFileManager();

            try
            {

                Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();

                // Drops one trailing backslash, so "D:\Bkp\" becomes "D:\Bkp"; the lowercased
                // source is later matched against other robocopy command lines.
                if (pSource.EndsWith("\\"))
                    pSource = pSource.Substring(0, pSource.Length - 1);

                if (pDestin.EndsWith("\\"))
                    pDestin = pDestin.Substring(0, pDestin.Length - 1);

                // The handlers read these fields, so they must be set before Start.
                _TracerActive = clsFunction.funcConvStrToBool(varclsConfig.BackupTracActive);
                _TracerLogger = varclsConfig.BackupTracLogger;
                _TracerSource = "Restore";

                // Writes a line of 90 dashes to mark the start of this run in the trace.
                if (_TracerActive)
                    varclsTracer.funcTrace(LogLevel.Warn, _TracerLogger, _TracerSource, new string('-', 90), "funcRestoreBackupAsync");

                RoboCommand varRoboCommand = new RoboCommand();

                // All three handlers are attached on a restore, including per-file progress even
                // when tracing is off.
                varRoboCommand.OnFileProcessed
                    += new RoboCommand.FileProcessedHandler(RoboSharp_OnFileProcessed);

                varRoboCommand.OnCommandError
                    += new RoboCommand.CommandErrorHandler(RoboSharp_OnCommandError);

                varRoboCommand.OnCommandCompleted
                    += new RoboCommand.CommandCompletedHandler(RoboSharp_OnCommandCompleted);

                varRoboCommand.CopyOptions.Source = pSource;
                varRoboCommand.CopyOptions.Destination = pDestin;
                // Together with CopySubdirectoriesIncludingEmpty, this recreates empty folders in
                // the destination as well.
                varRoboCommand.CopyOptions.CopySubdirectories = true;
                varRoboCommand.CopyOptions.UseUnbufferedIo = true;
                varRoboCommand.CopyOptions.CopySubdirectoriesIncludingEmpty = true;

                // Resolves the trace log's path from configuration and excludes files by that
                // name, so a file with the log's name is skipped wherever it sits in the tree.
                FileInfo varFileInfo = new FileInfo(varclsTracer.funcGetSource(varclsConfig));
                varRoboCommand.SelectionOptions.ExcludeFiles = varFileInfo.Name;

                // A file that fails to copy is retried up to 5 times, waiting 10 seconds between
                // tries.
                varRoboCommand.RetryOptions.RetryCount = 5;
                varRoboCommand.RetryOptions.RetryWaitTime = 10;

                if (_TracerActive)
                {
                    // Robocopy's own log goes to a separate file named from the logger with a
                    // "_robocopy" suffix; on a restore it is appended to rather than replaced.
                    string varLogPath = varclsTracer.funcGetSource($"{_TracerLogger}_robocopy", _TracerActive);
                    varRoboCommand.LoggingOptions.VerboseOutput = false;
                    varRoboCommand.LoggingOptions.IncludeFullPathNames = true;
                    varRoboCommand.LoggingOptions.IncludeSourceTimeStamps = true;
                    varRoboCommand.LoggingOptions.AppendLogPath = varLogPath;
                }

                // Lowercased on both sides so the check is case-insensitive; any running robocopy
                // whose command-line value contains this source path counts as a conflict.
                var varFolderStatus = pSource.ToLower();
                int varCount = 0;

                foreach (Process varProcess in Process.GetProcessesByName("robocopy"))
                {
                    string varCommandLine = clsFunction.funcGetCommandLine(varProcess);
                    string varTaskStatus = clsFunction.funcGetValue(varCommandLine);
                    varTaskStatus = varTaskStatus.ToLower();

                    if (!clsFunction.IsEmpty(varTaskStatus) && varTaskStatus.Contains(varFolderStatus))
                        varCount++;
                }

                // Returns an error without starting when a conflict is found; the RoboCommand
                // built above is simply discarded.
                if (varCount > 0)
                {
                    varclsReturnFunc.AddError($"O Serviço de cópia [Robocopy] já está em uso por outro processo.");
                    return varclsReturnFunc;
                }

                // Awaits RoboSharp's Start; the completion handler is raised by RoboSharp when the
                // command ends.
                await varRoboCommand.Start();

                // Polls once a second only while _OnCommandCompleted is true, i.e. while
                // RoboSharp_OnCommandCompleted is still doing its updates, and stops after 100
                // polls (about 100 seconds); if the flag is already false, the loop is skipped.
                int varCounter = 0;
                while (_OnCommandCompleted)
                {
                    varCounter += 1;
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    if (varCounter > 99)
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading configuration, setting up RoboSharp or Start are
                // returned as messages rather than thrown.
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Backs up the data folder only when backups are active, the database is local, the code
        /// is not running as a service and the backup feature type contains "PAYED"; if any check
        /// fails, it returns an empty result without messages.
        /// </summary>
        public async Task<clsReturn> funcExecuteBackupAsync(TaskAction pclsTaskAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsFeatureService varclsFeatureService = new clsFeatureService();
                string varFeatType = await varclsFeatureService.funcGetFeatTypeAsync(clsFeatureService.consFeatBackupOfData, true);

                Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();

                if (clsFunction.IsEmpty(varclsConfig.BackupActive))
                    return varclsReturnFunc;

                // DATABASE FACTORY
                var varclsDbaFactory = await new clsDbaFactory().funcGetClassAsync();

                if (!varclsDbaFactory.funcIsLocalDba())
                    return varclsReturnFunc;

                if (clsFunction.IsService)
                    return varclsReturnFunc;

                if (!clsFunction.Contains(varFeatType, "PAYED"))
                    return varclsReturnFunc;

                // Keeps the task action so the handlers can reload and update its stored record
                // later.
                funcSetTaskAction(pclsTaskAction);

                #region SOURCE
                string varSourceFolder = varclsFileManager.funcGetFolderPath();

                // The source and destination are both checked before returning, so a caller can
                // receive both messages at once.
                if (clsFunction.IsEmpty(varSourceFolder))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Diretório de origem não encontrado."));
                }
                #endregion

                #region DESTINATION
                // Only a FOLDER destination needs an existing folder; a CLOUD destination is
                // replaced below by the cloud sync folder, which clsCloudSyncService later
                // uploads.
                if (clsFunction.IsEqual(varclsConfig.BackupDestin, "FOLDER")
                    && !Directory.Exists(varclsConfig.BackupFolder))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Diretório de destino não encontrado."));
                }

                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                if (varSourceFolder.EndsWith("\\"))
                    varSourceFolder = varSourceFolder.Substring(0, varSourceFolder.Length - 1);


                string varDestinationFolder = varclsConfig.BackupFolder;
                if (clsFunction.IsEqual(varclsConfig.BackupDestin, "CLOUD"))
                    varDestinationFolder = varclsFileManager.funcGetCloudSyncFolder();

                if (varDestinationFolder.EndsWith("\\"))
                    varDestinationFolder = varDestinationFolder.Substring(0, varDestinationFolder.Length - 1);
                #endregion

                _TracerActive = clsFunction.funcConvStrToBool(varclsConfig.BackupTracActive);
                _TracerLogger = varclsConfig.BackupTracLogger;
                _TracerSource = "Backup";

                if (_TracerActive)
                    varclsTracer.funcTrace(LogLevel.Warn, _TracerLogger, _TracerSource, new string('-', 90), "funcExecuteBackupAsync");

                RoboCommand varRoboCommand = new RoboCommand();

                // Per-file events and traces are wired only when tracing is on; errors and
                // completion are always handled.
                if (_TracerActive)
                    varRoboCommand.OnFileProcessed
                        += new RoboCommand.FileProcessedHandler(RoboSharp_OnFileProcessed);

                varRoboCommand.OnCommandError
                    += new RoboCommand.CommandErrorHandler(RoboSharp_OnCommandError);

                varRoboCommand.OnCommandCompleted
                    += new RoboCommand.CommandCompletedHandler(RoboSharp_OnCommandCompleted);

                varRoboCommand.CopyOptions.Source = varSourceFolder;
                varRoboCommand.CopyOptions.Destination = varDestinationFolder;
                varRoboCommand.CopyOptions.CopySubdirectories = true;
                varRoboCommand.CopyOptions.UseUnbufferedIo = true;
                varRoboCommand.CopyOptions.CopySubdirectoriesIncludingEmpty = true;

                // The destination is the first excluded directory, quoted so a path with spaces
                // stays one entry; if the destination lies inside the source tree, the backup does
                // not copy into itself.
                string varBackupFolder = $"\"{varDestinationFolder}\"";

                // Database, SQLite, PDF and text files are never copied by a backup.
                varRoboCommand.SelectionOptions.ExcludeFiles = "*.pdf *.ldf *.mdf *.sqlite *.txt";

                // Appends each temporary folder, trimmed and quoted by funcGetFixedPath, unless
                // that text is already in the string; e.g. destination E:\Bkp and temp folder
                // C:\App\Tmp\ give the two quoted paths "E:\Bkp" and "C:\App\Tmp" separated by a
                // space.
                List<string> varDontReadList = varclsFileManager.funcTempFolderList(true);
                string varDetList = $"{varBackupFolder}";
                foreach (string varDontReadPath in varDontReadList)
                {
                    string varFixedPath = funcGetFixedPath(varDontReadPath);
                    if (!varDetList.Contains(varFixedPath))
                        varDetList += $" {varFixedPath}";
                }
                varRoboCommand.SelectionOptions.ExcludeDirectories = varDetList;

                varclsConfig.BackupType = clsFunction.funcGetValue(varclsConfig.BackupType);
                // FULL copies every file regardless of its archive attribute. Any other value
                // copies only files with the archive attribute set and clears it, so the next run
                // sees only files changed since. RoboSharp_OnCommandCompleted stores "DIFR" after
                // each run, so FULL applies to one run until the type is set back.
                if (clsFunction.IsEqual(varclsConfig.BackupType, "FULL"))
                {
                    varRoboCommand.SelectionOptions.OnlyCopyArchiveFilesAndResetArchiveFlag = false;
                    varRoboCommand.SelectionOptions.OnlyCopyArchiveFiles = false;
                }
                else
                    varRoboCommand.SelectionOptions.OnlyCopyArchiveFilesAndResetArchiveFlag = true;

                varRoboCommand.RetryOptions.RetryCount = 5;
                varRoboCommand.RetryOptions.RetryWaitTime = 10;

                // Unlike a restore, backup logging is verbose and uses LogPath, so each run starts
                // a fresh robocopy log.
                if (_TracerActive)
                {
                    string varLogPath = varclsTracer.funcGetSource($"{_TracerLogger}_robocopy", _TracerActive);
                    varRoboCommand.LoggingOptions.VerboseOutput = true;
                    varRoboCommand.LoggingOptions.IncludeFullPathNames = true;
                    varRoboCommand.LoggingOptions.LogPath = varLogPath;
                }

                // Any running robocopy process blocks a backup, whatever its paths.
                if (Process.GetProcessesByName("robocopy").Length > 0)
                {
                    varclsReturnFunc.AddError($"O Serviço de cópia [Robocopy] já está em uso por outro processo.");
                    return varclsReturnFunc;
                }

                await varRoboCommand.Start();

                // Same bounded poll as in funcRestoreBackupAsync, waiting only while the
                // completion handler is still running.
                int varCounter = 0;
                while (_OnCommandCompleted)
                {
                    varCounter += 1;
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    if (varCounter > 99)
                        break;
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Trims a trailing backslash and wraps the path in double quotes, so C:\App\Tmp\ becomes
        /// "C:\App\Tmp" in quotes and can sit in the space-separated exclusion list.
        /// </summary>
        private string funcGetFixedPath(string pFolderName)
        {
            string varFixedPath = clsFunction.funcClearEnd(pFolderName, "\\");
            return $"\"{varFixedPath}\"";
        }

        /// <summary>
        /// Reloads the stored record by the key in _clsTaskAction, so handler updates apply to the
        /// latest saved state.
        /// </summary>
        private async Task<TaskAction> funcGetTaskActionAsync()
        {
            return await _clsDataTaskAction.funcGetItemByKeyAsync(_clsTaskAction);
        }

        /// <summary>
        /// Stores the result of GetClone rather than the caller's reference; only
        /// funcExecuteBackupAsync calls this.
        /// </summary>
        private void funcSetTaskAction(TaskAction pclsTaskAction)
        {
            _clsTaskAction = pclsTaskAction.GetClone();
        }

        /// <summary>
        /// Reports each processed file name as an information status event, and traces it when
        /// tracing is active.
        /// </summary>
        public void RoboSharp_OnFileProcessed(Object sender, FileProcessedEventArgs e)
        {
            BackupStatusProcessEventArgs varclsBackupProcessEventArgs = new BackupStatusProcessEventArgs();

            varclsBackupProcessEventArgs.Message = e.ProcessedFile.Name;
            varclsBackupProcessEventArgs.Type = "I";
            varclsBackupProcessEventArgs.Process = _TracerSource;

            OnBackupStatusProcess(varclsBackupProcessEventArgs);

            if (_TracerActive)
                varclsTracer.funcTrace(LogLevel.Info, _TracerLogger, _TracerSource, e.ProcessedFile.Name, "RoboSharp_OnFileProcessed");
        }

        /// <summary>
        /// Declared async void, so whoever raises this RoboSharp handler cannot observe its
        /// failures; data-layer errors are caught and only traced. The error event is raised first
        /// and marks the run finished before the stored task action gets the error text.
        /// </summary>
        public async void RoboSharp_OnCommandError(Object sender, CommandErrorEventArgs e)
        {
            BackupStatusProcessEventArgs varclsCertProcessEventArgs = new BackupStatusProcessEventArgs();

            varclsCertProcessEventArgs.Message = e.Error;
            varclsCertProcessEventArgs.Type = "E";
            varclsCertProcessEventArgs.Process = _TracerSource;
            varclsCertProcessEventArgs.Finished = true;

            OnBackupStatusProcess(varclsCertProcessEventArgs);

            try
            {
                TaskAction varclsTaskAction = await funcGetTaskActionAsync();

                if (varclsTaskAction != null)
                {
                    varclsTaskAction.Message = e.Error;
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }
            }
            catch (Exception ex)
            {
                if (_TracerActive)
                    varclsTracer.funcTrace(LogLevel.Error, _TracerLogger, _TracerSource, ex.ToString(), "RoboSharp_OnCommandError");
            }

            // The closing trace combines RoboSharp's error text and exception through
            // funcGetExceptionMessage, and is written only with tracing on.
            if (!_TracerActive)
                return;

            string varMessage = clsFunction.funcGetExceptionMessage(e.Error, e.Exception);
            varclsTracer.funcTrace(LogLevel.Error, _TracerLogger, _TracerSource, varMessage, "RoboSharp_OnCommandError");
        }

        /// <summary>
        /// Finishes a run: it stores "DIFR" as the backup type, schedules a cloud sync for a CLOUD
        /// destination, raises a success event with the local time, and clears Running on the
        /// stored task action. It is attached on restores as well, so a restore also switches the
        /// stored type.
        /// </summary>
        public async void RoboSharp_OnCommandCompleted(Object sender, RoboCommandCompletedEventArgs e)
        {
            try
            {
                _OnCommandCompleted = true;

                Configuration varclsConfig = await varclsDataConfig.funcGetItemByKeyAsync();

                // After any completed run, the next backup copies only archive-flagged files (see
                // funcExecuteBackupAsync).
                varclsConfig.BackupType = "DIFR";
                await varclsDataConfig.funcUpdateAsync(varclsConfig);

                string varBackupDestin = clsFunction.funcGetValue(varclsConfig.BackupDestin);
                if (clsFunction.IsEqual(varBackupDestin, "CLOUD"))
                {
                    clsTaskScheduler varclsTaskScheduler = new clsTaskScheduler();
                    // For a cloud destination the copy only filled the local cloud sync folder;
                    // this adds the scheduler task for the sync step.
                    await varclsTaskScheduler.funcAddTaskToSyncDataToCloudAsync();
                }

                // Day/month/year with 24-hour time; the same text is used for the event and the
                // task action message.
                string varDateTime = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                string varMessage = "Concluído em " + varDateTime;

                BackupStatusProcessEventArgs varclsCertProcessEventArgs = new BackupStatusProcessEventArgs();

                varclsCertProcessEventArgs.Message = varMessage;
                varclsCertProcessEventArgs.Type = "S";
                varclsCertProcessEventArgs.Process = _TracerSource;
                varclsCertProcessEventArgs.Finished = true;

                OnBackupStatusProcess(varclsCertProcessEventArgs);

                TaskAction varclsTaskAction = await funcGetTaskActionAsync();
                if (varclsTaskAction != null)
                {
                    varclsTaskAction.Message = "Concluído em " + varDateTime;
                    varclsTaskAction.Running = string.Empty;
                    await _clsDataTaskAction.funcUpdateAsync(varclsTaskAction);
                }

                if (_TracerActive)
                    varclsTracer.funcTrace(LogLevel.Warn, _TracerLogger, _TracerSource, varMessage, "RoboSharp_OnCommandCompleted");
            }
            catch (Exception ex)
            {
                // The nested try keeps a tracer failure from escaping an async void method, where
                // no caller could catch it.
                try
                {
                    if (_TracerActive)
                        varclsTracer.funcTrace(LogLevel.Error, _TracerLogger, _TracerSource, ex.ToString(), "RoboSharp_OnCommandCompleted");
                }
                catch
                { }
            }
            finally
            {
                // Cleared in finally so the copy method's polling loop ends even when an update
                // above throws.
                _OnCommandCompleted = false;
            }
        }

        /// <summary>
        /// Parses the byte string stored by funcCalculateDbaSizeAsync and returns the megabyte
        /// value from clsFunction as text.
        /// </summary>
        public string funcGetDbaSizeInMegaBytes(Configuration pclsConfig)
        {
            long varTotalSize = clsFunction.funcConvStrToLong(pclsConfig.BackupDataSize);
            return clsFunction.funcGetInMegaBytes(varTotalSize).ToString();
        }

        /// <summary>
        /// Shows megabytes below 1024 MB and the gigabyte value otherwise; e.g. a helper result of
        /// 512 MB yields "512 MB", while 2048 MB yields the gigabyte figure with a "GB" suffix.
        /// </summary>
        public string funcGetDbaSizeInUserView(Configuration pclsConfig)
        {
            string varDbaSize = string.Empty;

            long varTotalSize = clsFunction.funcConvStrToLong(pclsConfig.BackupDataSize);
            double varTotalSizeMb = clsFunction.funcGetInMegaBytes(varTotalSize);
            double varTotalSizeGb = clsFunction.funcGetInGigaBytes(varTotalSize);

            if (varTotalSizeMb < 1024)
                varDbaSize = string.Format("{0} MB", varTotalSizeMb);
            else
                varDbaSize = string.Format("{0} GB", varTotalSizeGb);

            return varDbaSize;
        }

    }
    #endregion
}
