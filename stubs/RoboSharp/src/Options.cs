// Stand-in for RoboSharp's option classes (CopyOptions, SelectionOptions, RetryOptions,
// LoggingOptions): only the options the callers set. RoboCommand reads them when it copies.
namespace RoboSharp
{
    public class CopyOptions
    {
        public string Source { get; set; }
        public string Destination { get; set; }
        /// <summary>/S</summary>
        public bool CopySubdirectories { get; set; }
        /// <summary>/E</summary>
        public bool CopySubdirectoriesIncludingEmpty { get; set; }
        /// <summary>/J</summary>
        public bool UseUnbufferedIo { get; set; }
    }

    public class SelectionOptions
    {
        /// <summary>/XF: file names or masks apart by spaces.</summary>
        public string ExcludeFiles { get; set; }
        /// <summary>/XD: folder names or full paths apart by spaces, in quotes when they hold spaces.</summary>
        public string ExcludeDirectories { get; set; }
        /// <summary>/A</summary>
        public bool OnlyCopyArchiveFiles { get; set; }
        /// <summary>/M</summary>
        public bool OnlyCopyArchiveFilesAndResetArchiveFlag { get; set; }
    }

    public class RetryOptions
    {
        /// <summary>/R (robocopy's default is a million; RoboSharp's is 0).</summary>
        public int RetryCount { get; set; }
        /// <summary>/W, in seconds.</summary>
        public int RetryWaitTime { get; set; } = 30;
    }

    public class LoggingOptions
    {
        /// <summary>/V: skipped files are logged too.</summary>
        public bool VerboseOutput { get; set; }
        /// <summary>/FP</summary>
        public bool IncludeFullPathNames { get; set; }
        /// <summary>/TS</summary>
        public bool IncludeSourceTimeStamps { get; set; }
        /// <summary>/LOG: the log is replaced.</summary>
        public string LogPath { get; set; }
        /// <summary>/LOG+: the log is appended to.</summary>
        public string AppendLogPath { get; set; }
    }
}
