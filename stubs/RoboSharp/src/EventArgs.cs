// Stand-in for RoboSharp's event arguments (FileProcessedEventArgs, ProcessedFileInfo,
// CommandErrorEventArgs, RoboCommandCompletedEventArgs), raised by the stand-in RoboCommand.
using System;

namespace RoboSharp
{
    public class ProcessedFileInfo
    {
        /// <summary>The file name, or its full path with IncludeFullPathNames.</summary>
        public string Name { get; set; }
    }

    public class FileProcessedEventArgs : EventArgs
    {
        public ProcessedFileInfo ProcessedFile { get; }
        public FileProcessedEventArgs(ProcessedFileInfo pFile) { ProcessedFile = pFile; }
    }

    public class CommandErrorEventArgs : EventArgs
    {
        public string Error { get; }
        public Exception Exception { get; }
        public CommandErrorEventArgs(string pError, Exception pException) { Error = pError; Exception = pException; }
    }

    public class RoboCommandCompletedEventArgs : EventArgs
    {
    }
}
