/*
 * Runs one outbound file through an installed extension. funcExecuteAsync first checks that the
 * channel is a PLUGIN SENDER, then looks the extension up by the channel's GUID and passes it the
 * channel ID and the file path. A failing extension message is returned as it is. Otherwise only
 * the result of recording the XML export date for the task's company is returned.
 */
using data.fiscal.io;
using NLog;
using plugin.fiscal.io;
using System;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Hands one document of a SENDER channel of type PLUGIN to the sender of the installed extension
    /// named by Channel.Plugin_Guid, and records the XML export date when the extension reports no
    /// error. A missing extension returns an empty result, as in clsReceiverByPlugin.
    /// </summary>
    public class clsSenderByPlugin : clsAbsInterface, intInterfaceType
    {
        clsPluginService varclsPluginService = new clsPluginService();

        /// <summary>
        /// The configuration, channel and tracer are stored in fields inherited from the base
        /// class, and funcExecuteAsync reads the channel and tracer from them.
        /// </summary>
        public clsSenderByPlugin(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTracer;
        }

        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            // This stays empty on the early returns below, so those paths report no error to the
            // caller, and only the trace shows why nothing was sent.
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The company is read before the checks and is used only when recording the export
                // date.
                string varFilialId = pclsTaskAction.Filial;
                // A null TypeInt or Proposal throws here and ends in the catch as an E 9999
                // message.
                if (!varclsChannel.TypeInt.Equals("PLUGIN"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Extensão", "-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }
                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Extensão", "-> Configuração de Saída incompleta -------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Extensão", "-> Procurando extensão : " + varclsChannel.Plugin_Guid, "funcExecuteAsync");
                IPlugin varclsPlugin = varclsPluginService.funcGetByGuid(varclsChannel.Plugin_Guid);
                if (varclsPlugin == null)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Extensão", "-> Extensão não encontrada ------------------------ ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Extensão", "-> Inicio ---------------------------------------------------", "funcExecuteAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Extensão", "--> Arquivo a Processar : " + pFilePath, "funcExecuteAsync");
                clsRetFunc varRetFunc = varclsPlugin.funcExecuteChannelSender(varclsChannel.ID, pFilePath);
                // A separate result holds just the extension's one message, so HasError tests that
                // message alone before anything is merged.
                clsReturn varclsReturn = new clsReturn();
                varclsReturn.AddMessage(new clsMessage(varRetFunc.Type, varRetFunc.Number, varRetFunc.Message));
                if (varclsReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn);
                }
                else
                {
                    // On success the extension's own message is dropped, and only the export-date
                    // result is passed on.
                    varclsReturnFunc.AddRange(await funcSetExportDateAsync(pFilePath, varFilialId, "XML"));
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Extensão", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", "Erro na Integração via Extensão. " + ex.Message, ex, ""));
            }
            finally
            {
                // This also runs on the early returns, so every call, whether it sent a file or
                // skipped it, ends with the Fim trace.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Extensão", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }
    }
}
