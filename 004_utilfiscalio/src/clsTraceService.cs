namespace util.fiscal.io
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using NLog;
    using NLog.Config;
    using NLog.Targets;

    /// <summary>
    /// Rastreamento (trace) das rotinas em arquivos de texto pelo NLog, um arquivo por logger na pasta
    /// "Tracer" (clsFileManager). O logger é um nome ou um objeto de configuração (canal, sistema externo,
    /// configuração): do objeto vêm o nome (Trace_Logger, BackupTracLogger ou ID) e, quando ele tem
    /// Trace_Active, a chave que liga o trace (vazio = não grava).
    /// </summary>
    public class clsTraceService
    {
        /// <summary>
        /// Logger usado pelas formas de funcTrace sem logger
        /// </summary>
        public string Source { get; set; } = "TRACE";

        private static readonly object _Lock = new object();
        private static bool _Configured;

        /// <summary>
        /// Liga o NLog na pasta Tracer quando o programa não trouxe configuração própria (NLog.config)
        /// </summary>
        private static void funcConfigure()
        {
            if (_Configured) return;
            lock (_Lock)
            {
                if (_Configured) return;
                if (LogManager.Configuration == null)
                {
                    var varConfig = new LoggingConfiguration();
                    var varTarget = new FileTarget("tracer")
                    {
                        FileName = Path.Combine(new clsFileManager().funcGetFolderPath("Tracer"), "${logger}.log"),
                        Layout = "${date:format=yyyy-MM-dd HH\\:mm\\:ss.fff}|${level:uppercase=true}|${event-properties:item=Source}|${event-properties:item=Method}|${message}",
                        Encoding = System.Text.Encoding.UTF8,
                        KeepFileOpen = false,
                        ArchiveAboveSize = 10 * 1024 * 1024,
                        MaxArchiveFiles = 5
                    };
                    varConfig.AddTarget(varTarget);
                    varConfig.AddRuleForAllLevels(varTarget);
                    LogManager.Configuration = varConfig;
                }
                _Configured = true;
            }
        }

        private static string funcGetProperty(object pObject, params string[] pNames)
        {
            foreach (string varName in pNames)
            {
                PropertyInfo varProperty = pObject.GetType().GetProperty(varName, BindingFlags.Public | BindingFlags.Instance);
                if (varProperty == null) continue;
                string varValue = Convert.ToString(varProperty.GetValue(pObject));
                if (!clsFunction.IsEmpty(varValue)) return varValue;
            }
            return null;
        }

        /// <summary>
        /// Nome do logger: o texto dado, ou do objeto Trace_Logger, BackupTracLogger, ou o tipo + "_" + ID
        /// </summary>
        private string funcGetLoggerName(object pLogger)
        {
            if (pLogger == null) return clsFunction.funcGetValue(Source, "TRACE");
            if (pLogger is string varText) return clsFunction.funcGetValue(varText, clsFunction.funcGetValue(Source, "TRACE"));
            string varName = funcGetProperty(pLogger, "Trace_Logger", "BackupTracLogger");
            if (clsFunction.IsEmpty(varName))
            {
                string varId = funcGetProperty(pLogger, "ID", "Id", "Ident");
                varName = pLogger.GetType().Name + (clsFunction.IsEmpty(varId) ? "" : "_" + varId);
            }
            return clsFunction.funcClearFolderCaracter(varName);
        }

        /// <summary>
        /// O objeto liga o trace: sem a propriedade Trace_Active sempre; com ela, quando preenchida
        /// </summary>
        private static bool funcIsActive(object pLogger)
        {
            if (pLogger == null || pLogger is string) return true;
            PropertyInfo varProperty = pLogger.GetType().GetProperty("Trace_Active", BindingFlags.Public | BindingFlags.Instance);
            return varProperty == null || !clsFunction.IsEmpty(Convert.ToString(varProperty.GetValue(pLogger)));
        }

        /// <summary>
        /// Grava uma linha no trace
        /// </summary>
        /// <param name="pLevel">Nível</param>
        /// <param name="pLogger">Nome do logger ou objeto de configuração (canal, sistema externo...)</param>
        /// <param name="pSource">Origem (ex.: "Integração via Ftp")</param>
        /// <param name="pMessage">Mensagem</param>
        /// <param name="pMethod">Método que grava</param>
        public void funcTrace(LogLevel pLevel, object pLogger, string pSource, string pMessage, string pMethod = "")
        {
            try
            {
                if (!funcIsActive(pLogger)) return;
                funcConfigure();
                var varEvent = new LogEventInfo(pLevel ?? LogLevel.Info, funcGetLoggerName(pLogger), pMessage ?? "");
                varEvent.Properties["Source"] = pSource ?? "";
                varEvent.Properties["Method"] = pMethod ?? "";
                LogManager.GetLogger(varEvent.LoggerName).Log(varEvent);
            }
            catch (Exception)
            {
                // O trace nunca interrompe a rotina que o chama.
            }
        }

        /// <summary>
        /// Grava uma linha no logger Source
        /// </summary>
        /// <param name="pMessage">Mensagem</param>
        /// <param name="pMethod">Método que grava</param>
        /// <param name="pIsError">true = nível Error; false = Info</param>
        public void funcTrace(string pMessage, string pMethod, bool pIsError)
        {
            funcTrace(pIsError ? LogLevel.Error : LogLevel.Info, Source, Source, pMessage, pMethod);
        }

        /// <summary>
        /// Grava uma linha (Info) no logger informado
        /// </summary>
        public void funcTrace(string pLogger, string pMessage)
        {
            funcTrace(LogLevel.Info, pLogger, pLogger, pMessage, "");
        }

        /// <summary>
        /// Caminho do arquivo de trace de um logger (nome ou objeto de configuração); "" quando inativo
        /// </summary>
        public string funcGetSource(object pLogger, bool pActive = true)
        {
            if (!pActive) return "";
            return Path.Combine(new clsFileManager().funcGetFolderPath("Tracer"), funcGetLoggerName(pLogger) + ".log");
        }
    }
}
