// Stand-in for RoboSharp.RoboCommand (RoboSharp drives Windows robocopy.exe, which does not exist
// here). The copy is done in process, with robocopy's rules for the options the callers set:
// /S or /E, /XF, /XD, /A, /M, /R, /W, /LOG, /LOG+, /V, /FP, /TS. /J (unbuffered I/O) changes
// nothing here. Unix files have no archive attribute: there the stand-in keeps it itself, outside
// the copied folders (see funcHasArchiveFlag).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RoboSharp
{
    public class RoboCommand
    {
        public delegate void FileProcessedHandler(object sender, FileProcessedEventArgs e);
        public delegate void CommandErrorHandler(object sender, CommandErrorEventArgs e);
        public delegate void CommandCompletedHandler(object sender, RoboCommandCompletedEventArgs e);

        public event FileProcessedHandler OnFileProcessed;
        public event CommandErrorHandler OnCommandError;
        public event CommandCompletedHandler OnCommandCompleted;

        public CopyOptions CopyOptions { get; set; } = new CopyOptions();
        public SelectionOptions SelectionOptions { get; set; } = new SelectionOptions();
        public RetryOptions RetryOptions { get; set; } = new RetryOptions();
        public LoggingOptions LoggingOptions { get; set; } = new LoggingOptions();

        private StreamWriter _LogWriter;

        /// <summary>
        /// Runs the copy on the thread pool; the task ends when the copy ends. A missing source
        /// folder or a destination that cannot be created raises OnCommandError and copies
        /// nothing (no OnCommandCompleted then), as RoboSharp does before starting robocopy.
        /// A file that still fails after the retries is written to the log and skipped, as
        /// robocopy does; OnCommandCompleted follows the run.
        /// </summary>
        public Task Start()
        {
            return Task.Run(() =>
            {
                string varSource = funcTrimEnd(CopyOptions.Source);
                string varDestin = funcTrimEnd(CopyOptions.Destination);

                if (string.IsNullOrEmpty(varSource) || !Directory.Exists(varSource))
                {
                    OnCommandError?.Invoke(this, new CommandErrorEventArgs("The Source directory does not exist.", new DirectoryNotFoundException("The Source directory does not exist.")));
                    return;
                }
                try
                {
                    if (string.IsNullOrEmpty(varDestin)) throw new ArgumentException("The Destination directory is empty.");
                    Directory.CreateDirectory(varDestin);
                }
                catch (Exception ex)
                {
                    OnCommandError?.Invoke(this, new CommandErrorEventArgs("The Destination directory is invalid.", ex));
                    return;
                }

                try
                {
                    funcOpenLog(varSource, varDestin);
                    funcCopyFolder(varSource, varDestin, true);
                }
                finally
                {
                    _LogWriter?.Dispose();
                    _LogWriter = null;
                }

                OnCommandCompleted?.Invoke(this, new RoboCommandCompletedEventArgs());
            });
        }

        private void funcCopyFolder(string pSource, string pDestin, bool pIsRoot)
        {
            List<string> varExcludeFiles = funcSplitList(SelectionOptions.ExcludeFiles);

            foreach (string varFile in Directory.GetFiles(pSource))
            {
                FileInfo varInfo = new FileInfo(varFile);
                if (varExcludeFiles.Any(m => funcMatch(varInfo.Name, m))) continue;
                funcCopyFile(varInfo, Path.Combine(pDestin, varInfo.Name));
            }

            if (!CopyOptions.CopySubdirectories && !CopyOptions.CopySubdirectoriesIncludingEmpty) return;

            List<string> varExcludeDirs = funcSplitList(SelectionOptions.ExcludeDirectories);
            foreach (string varDir in Directory.GetDirectories(pSource))
            {
                string varName = Path.GetFileName(varDir);
                if (varExcludeDirs.Any(x => funcIsExcludedDir(varDir, varName, x))) continue;

                string varTarget = Path.Combine(pDestin, varName);
                // /S leaves out folders that end up with no file; /E copies them too.
                bool varExisted = Directory.Exists(varTarget);
                Directory.CreateDirectory(varTarget);
                funcCopyFolder(varDir, varTarget, false);
                if (!CopyOptions.CopySubdirectoriesIncludingEmpty && !varExisted && !Directory.EnumerateFileSystemEntries(varTarget).Any())
                {
                    Directory.Delete(varTarget);
                }
            }
        }

        /// <summary>
        /// Copies unless the destination has the same size and time stamp (robocopy's "same"
        /// class). /A and /M copy only files with the archive attribute; /M clears it on the
        /// source after the copy.
        /// </summary>
        private void funcCopyFile(FileInfo pSource, string pDestin)
        {
            bool varArchiveOnly = SelectionOptions.OnlyCopyArchiveFiles || SelectionOptions.OnlyCopyArchiveFilesAndResetArchiveFlag;
            if (varArchiveOnly && !funcHasArchiveFlag(pSource)) return;

            FileInfo varDestin = new FileInfo(pDestin);
            if (varDestin.Exists && varDestin.Length == pSource.Length && varDestin.LastWriteTimeUtc == pSource.LastWriteTimeUtc)
            {
                if (LoggingOptions.VerboseOutput) funcLog("same", pSource);
                return;
            }

            string varClass = varDestin.Exists ? "Newer" : "New File";
            for (int varTry = 0; ; varTry++)
            {
                try
                {
                    File.Copy(pSource.FullName, pDestin, true);
                    File.SetLastWriteTimeUtc(pDestin, pSource.LastWriteTimeUtc);
                    break;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    if (varTry >= RetryOptions.RetryCount)
                    {
                        funcLogLine("ERROR : Copying File " + pSource.FullName + " : " + ex.Message);
                        return;
                    }
                    funcLogLine("ERROR : Copying File " + pSource.FullName + " : " + ex.Message + " ... Retrying");
                    Thread.Sleep(TimeSpan.FromSeconds(Math.Max(0, RetryOptions.RetryWaitTime)));
                }
            }

            if (SelectionOptions.OnlyCopyArchiveFilesAndResetArchiveFlag)
            {
                try { funcResetArchiveFlag(pSource); } catch { }
            }

            funcLog(varClass, pSource);
            string varName = LoggingOptions.IncludeFullPathNames ? pSource.FullName : pSource.Name;
            OnFileProcessed?.Invoke(this, new FileProcessedEventArgs(new ProcessedFileInfo { Name = varName }));
        }

        /// <summary>
        /// Windows: the file's archive attribute. Unix has none (Mono reports none), so the flag is
        /// kept here: /M writes the size and write time the file had when it copied it into
        /// LocalApplicationData/RoboSharp/Archive/<SHA-1 of its full path> (~/.local/share under
        /// Mono); the file has the flag while that record is missing or differs, i.e. it is new or
        /// changed since /M last copied it.
        /// </summary>
        private static bool funcHasArchiveFlag(FileInfo pFile)
        {
            if (Path.DirectorySeparatorChar == '\\') return (pFile.Attributes & FileAttributes.Archive) != 0;
            string varRecord = funcArchiveRecord(pFile);
            return !File.Exists(varRecord) || File.ReadAllText(varRecord) != pFile.Length + " " + pFile.LastWriteTimeUtc.Ticks;
        }

        private static void funcResetArchiveFlag(FileInfo pFile)
        {
            if (Path.DirectorySeparatorChar == '\\')
            {
                File.SetAttributes(pFile.FullName, pFile.Attributes & ~FileAttributes.Archive);
                return;
            }
            string varRecord = funcArchiveRecord(pFile);
            Directory.CreateDirectory(Path.GetDirectoryName(varRecord));
            File.WriteAllText(varRecord, pFile.Length + " " + pFile.LastWriteTimeUtc.Ticks);
        }

        private static string funcArchiveRecord(FileInfo pFile)
        {
            using (SHA1 varSha = SHA1.Create())
            {
                string varHash = BitConverter.ToString(varSha.ComputeHash(Encoding.UTF8.GetBytes(pFile.FullName))).Replace("-", "");
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RoboSharp", "Archive", varHash);
            }
        }

        private void funcOpenLog(string pSource, string pDestin)
        {
            string varPath = !string.IsNullOrEmpty(LoggingOptions.AppendLogPath) ? LoggingOptions.AppendLogPath : LoggingOptions.LogPath;
            if (string.IsNullOrEmpty(varPath)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(varPath)));
            _LogWriter = new StreamWriter(varPath, !string.IsNullOrEmpty(LoggingOptions.AppendLogPath));
            funcLogLine("Started : " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            funcLogLine("Source : " + pSource);
            funcLogLine("Dest : " + pDestin);
        }

        private void funcLog(string pClass, FileInfo pFile)
        {
            string varLine = "\t" + pClass + "\t\t" + pFile.Length + "\t";
            if (LoggingOptions.IncludeSourceTimeStamps) varLine += pFile.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss") + "\t";
            varLine += LoggingOptions.IncludeFullPathNames ? pFile.FullName : pFile.Name;
            funcLogLine(varLine);
        }

        private void funcLogLine(string pLine)
        {
            _LogWriter?.WriteLine(pLine);
        }

        /// <summary>
        /// A /XD entry with a path separator names one folder by full path; one without names
        /// folders by name, wildcards allowed. Compared without regard to case or to the kind of
        /// slash, as on Windows.
        /// </summary>
        private static bool funcIsExcludedDir(string pPath, string pName, string pEntry)
        {
            if (pEntry.IndexOfAny(new[] { '\\', '/' }) >= 0)
            {
                return string.Equals(funcNormPath(pPath), funcNormPath(pEntry), StringComparison.OrdinalIgnoreCase);
            }
            return funcMatch(pName, pEntry);
        }

        private static string funcNormPath(string pPath)
        {
            return pPath.Replace('\\', '/').TrimEnd('/');
        }

        private static string funcTrimEnd(string pPath)
        {
            if (string.IsNullOrEmpty(pPath)) return pPath;
            string varPath = pPath.Trim().Trim('"');
            return varPath.Length > 1 ? varPath.TrimEnd('\\', '/') : varPath;
        }

        /// <summary>
        /// Splits a robocopy list: entries apart by spaces, an entry with spaces in double quotes.
        /// Example: *.pdf "C:\A B" gives *.pdf and C:\A B.
        /// </summary>
        private static List<string> funcSplitList(string pList)
        {
            List<string> varList = new List<string>();
            if (string.IsNullOrWhiteSpace(pList)) return varList;
            foreach (Match varMatch in Regex.Matches(pList, "\"([^\"]*)\"|(\\S+)"))
            {
                string varItem = varMatch.Groups[1].Success ? varMatch.Groups[1].Value : varMatch.Groups[2].Value;
                if (!string.IsNullOrEmpty(varItem)) varList.Add(varItem);
            }
            return varList;
        }

        private static bool funcMatch(string pName, string pMask)
        {
            string varRegex = "^" + Regex.Escape(pMask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(pName, varRegex, RegexOptions.IgnoreCase);
        }
    }
}
