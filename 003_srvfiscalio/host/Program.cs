using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using NLog.Targets;
using util.fiscal.io;

namespace srv.fiscal.io.host
{
    /// <summary>
    /// Starts the service as the executable clsWorkProcService installs would: reads its command
    /// line (/WORKPROC= /DBATYPE= /DBACONSTR= /DBANAME= /DBADESC= /DBAGUID=), opens the database,
    /// sets the process flags and runs the task loop (Program.Loop.cs) until Ctrl+C or SIGTERM.
    /// /ENCRYPT=text prints text encrypted as /DBACONSTR takes it.
    /// </summary>
    public static partial class Program
    {
        private static readonly string[] _ArgNames = { "WORKPROC", "DBATYPE", "DBACONSTR", "DBANAME", "DBADESC", "DBAGUID", "ENCRYPT" };

        private static Task _TaskLoop = Task.CompletedTask;

        public static int Main(string[] args)
        {
            Dictionary<string, string> varArgs = funcParseArgs(args);

            if (varArgs.ContainsKey("ENCRYPT"))
            {
                Console.WriteLine(new clsSecurity().funcEncryptTextSymetric(varArgs["ENCRYPT"], false));
                return 0;
            }

            string varCStr = varArgs.ContainsKey("DBACONSTR") ? new clsSecurity().funcDecryptSymetric(varArgs["DBACONSTR"], false) : "";
            clsDbaFactory.funcSetDba(funcGetArg(varArgs, "DBATYPE"), varCStr, funcGetArg(varArgs, "DBANAME"), funcGetArg(varArgs, "DBADESC"), funcGetArg(varArgs, "DBAGUID"));
            clsFunction.IsService = true;

            funcSetLog();
            ILogger varLogger = LogManager.GetLogger("Host");
            clsDbaFactory varclsDbaFactory = new clsDbaFactory();
            varLogger.Info("Início: banco " + varclsDbaFactory.funcGetDbaType() + " " + varclsDbaFactory.funcGetDbaName() + ", pastas em " + clsFileManager.BaseFolder);

            int varExitCode = 0;
            using (CancellationTokenSource varCancel = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; varCancel.Cancel(); };
                // SIGTERM (systemd, kill) and SIGINT (Ctrl+C where Mono's console raises no
                // CancelKeyPress, as with the output sent to a file) end the loop under Mono.
                Thread varSigTerm = new Thread(() => { Mono.Unix.UnixSignal.WaitAny(new[] { new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGTERM), new Mono.Unix.UnixSignal(Mono.Unix.Native.Signum.SIGINT) }); varCancel.Cancel(); }) { IsBackground = true };
                if (Type.GetType("Mono.Runtime") != null) varSigTerm.Start();

                funcStartLoop(varLogger, funcGetArg(varArgs, "WORKPROC"), varCancel.Token);

                try { _TaskLoop.Wait(); }
                catch (AggregateException ex) when (ex.InnerException is OperationCanceledException) { }
                catch (AggregateException ex) { varLogger.Error(ex.InnerException, "Erro: " + ex.InnerException.Message); varExitCode = 1; }
            }

            varLogger.Info("Fim.");
            LogManager.Shutdown();
            return varExitCode;
        }

        /// <summary>
        /// Starts the task loop in _TaskLoop (Program.Loop.cs).
        /// </summary>
        static partial void funcStartLoop(ILogger pLogger, string pWorkProc, CancellationToken pCancel);

        /// <summary>
        /// The values of the command line. clsWorkProcService writes "\"/[WORKPROC=name \"/DBATYPE=...",
        /// so quotes and "[" are dropped and each value runs to the next /NAME=.
        /// </summary>
        private static Dictionary<string, string> funcParseArgs(string[] pArgs)
        {
            Dictionary<string, string> varArgs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string varLine = string.Join(" ", pArgs).Replace("\"", "").Replace("/[", "/");
            foreach (Match varMatch in Regex.Matches(varLine, @"/(" + string.Join("|", _ArgNames) + @")=(.*?)(?=\s*/(?:" + string.Join("|", _ArgNames) + @")=|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                varArgs[varMatch.Groups[1].Value.ToUpper()] = varMatch.Groups[2].Value.Trim();
            }
            return varArgs;
        }

        private static string funcGetArg(Dictionary<string, string> pArgs, string pName)
        {
            return pArgs.ContainsKey(pName) ? pArgs[pName] : "";
        }

        /// <summary>
        /// The trace files in the Tracer folder (clsTraceService's own set-up) and the console.
        /// </summary>
        private static void funcSetLog()
        {
            new clsTraceService().funcTrace("Host", "Serviço iniciado.");
            NLog.Config.LoggingConfiguration varConfig = LogManager.Configuration;
            varConfig.AddRuleForAllLevels(new ConsoleTarget("console") { Layout = "${date:format=HH\\:mm\\:ss}|${level:uppercase=true}|${logger}|${event-properties:item=Source}|${message}" });
            LogManager.Configuration = varConfig;
        }
    }
}
