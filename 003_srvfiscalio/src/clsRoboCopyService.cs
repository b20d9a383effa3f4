using data.fiscal.io;
using NLog;
using RoboSharp;
using System;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Copies a channel's source folder, subfolders included, into a local folder with RoboCopy, so the
    /// receiver imports the copies and leaves the source in place (Folder_ActionIn KEEP, WinSCP sync).
    /// Only files with the archive flag are copied and the flag is cleared, so each file comes over
    /// once even though the copies are deleted after import. Errors come back in the clsReturn.
    /// </summary>
    public class clsRoboCopyService
    {
        private object varLogger;
        private string varTracerSource;
        private clsTraceService varclsTracer = new clsTraceService();

        public clsRoboCopyService(TaskAction pclsTaskAction, string pTracerSource)
        {
            varLogger = pclsTaskAction;
            varTracerSource = pTracerSource;
        }

        public clsRoboCopyService(Channel pclsChannel, string pTracerSource)
        {
            varLogger = pclsChannel;
            varTracerSource = pTracerSource;
        }

        public async Task<clsReturn> funcExecuteRoboCopyAsync(string pSource, string pDestination)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varLogger, varTracerSource, "-> RoboCopy : " + pSource + " -> " + pDestination, "funcExecuteRoboCopyAsync");

                RoboCommand varRoboCommand = new RoboCommand();
                varRoboCommand.OnCommandError += (sender, e) =>
                {
                    varclsTracer.funcTrace(LogLevel.Error, varLogger, varTracerSource, "-> Erro RoboCopy : " + e.Error, "funcExecuteRoboCopyAsync");
                    varclsReturnFunc.AddError("Erro na cópia RoboCopy. " + e.Error, e.Exception);
                };
                varRoboCommand.OnFileProcessed += (sender, e) =>
                    varclsTracer.funcTrace(LogLevel.Info, varLogger, varTracerSource, "--> " + e.ProcessedFile.Name, "funcExecuteRoboCopyAsync");

                varRoboCommand.CopyOptions.Source = pSource;
                varRoboCommand.CopyOptions.Destination = pDestination;
                varRoboCommand.CopyOptions.CopySubdirectories = true;
                varRoboCommand.SelectionOptions.OnlyCopyArchiveFilesAndResetArchiveFlag = true;
                varRoboCommand.RetryOptions.RetryCount = 5;
                varRoboCommand.RetryOptions.RetryWaitTime = 10;

                await varRoboCommand.Start();
            }
            catch (Exception exp)
            {
                varclsTracer.funcTrace(LogLevel.Error, varLogger, varTracerSource, "-> Erro " + exp.Message, "funcExecuteRoboCopyAsync");
                varclsReturnFunc.AddException(exp);
            }
            return varclsReturnFunc;
        }
    }
}
