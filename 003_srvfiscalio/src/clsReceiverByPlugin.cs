/*
 * Runs a channel's receive step through an extension. The constructor stores the configuration,
 * channel and tracer in the inherited fields. funcExecuteAsync checks that the channel is of type
 * PLUGIN with proposal RECEIV, looks up the extension by the channel's Plugin_Guid through this
 * instance's clsPluginService, and asks it to receive for the channel ID. Each path ends by
 * returning a clsReturn, and the finally block traces the end marker whether the call succeeded,
 * stopped early or threw.
 */
using data.fiscal.io;
using NLog;
using plugin.fiscal.io;
using System;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsReceiverByPlugin : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// Receiver By Plugin
        /// </summary>
        /// <param name="pclsConfig"></param>
        /// <param name="pclsChannel"></param>
        /// <param name="pclsTracer"></param>
        public clsReceiverByPlugin(
            data.fiscal.io.Configuration pclsConfig, 
            data.fiscal.io.Channel pclsChannel, 
            clsTraceService pclsTracer) 
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTracer;
        }


        /// <summary>
        /// Created per instance, so each receiver looks up extensions through its own service; a
        /// null lookup result is treated as extension not found.
        /// </summary>
        clsPluginService varclsPluginService = new clsPluginService();

        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varFilialGuid = pclsTaskAction.Filial;
                // A channel that is not PLUGIN, or is PLUGIN but not RECEIV, gets back an empty
                // clsReturn with no error, so the caller sees success and only the trace records
                // why nothing ran.
                if (!varclsChannel.TypeInt.Equals("PLUGIN"))
                {
                    varclsTracer.funcTrace(
                        LogLevel.Info,
                        varclsChannel,
                        "Integração via Extensão",
                        "-> Inativa --------------------------------------------------- ",
                        "funcExecuteAsync"
                    );
                    return varclsReturnFunc;
                }
                else if (!varclsChannel.Proposal.Equals("RECEIV"))
                {
                    varclsTracer.funcTrace(
                        LogLevel.Info,
                        varclsChannel,
                        "Integração via Extensão",
                        "-> Configuração de Entrada incompleta ------------------------ ",
                        "funcExecuteAsync"
                    );
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Extensão",
                    "-> Procurando extensão : " + varclsChannel.Plugin_Guid,
                    "funcExecuteAsync"
                );
                // Plugin_Guid is passed to the lookup exactly as stored on the channel.
                IPlugin varclsPlugin = varclsPluginService.funcGetByGuid(varclsChannel.Plugin_Guid);
                if (varclsPlugin == null)
                {
                    varclsTracer.funcTrace(
                        LogLevel.Info,
                        varclsChannel,
                        "Integração via Extensão",
                        "-> Extensão não encontrada ------------------------ ",
                        "funcExecuteAsync"
                    );
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Extensão",
                    "-> Inicio ---------------------------------------------------",
                    "funcExecuteAsync"
                );
                // The extension reports a single clsRetFunc; its type, number and text are wrapped
                // into one clsMessage so HasError can be evaluated through the shared return type.
                clsRetFunc varRetFunc = varclsPlugin.funcExecuteChannelReceiver(varclsChannel.ID);
                util.fiscal.io.clsReturn varclsReturn = new clsReturn();
                varclsReturn.AddMessage(new clsMessage(varRetFunc.Type, varRetFunc.Number, varRetFunc.Message));
                // Only an error result is copied into the returned value; a warning or
                // informational message from the extension stays in the local varclsReturn and is
                // not returned.
                if (varclsReturn.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturn);
                }

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(
                    LogLevel.Error,
                    varclsChannel,
                    "Integração via Extensão",
                    "-> Erro " + ex.Message + " - " + ex.StackTrace,
                    "funcExecuteAsync"
                );

                string varMsg = "Erro na Integração via Extensão. " + ex.Message;
                // Any exception, including one thrown inside the extension, becomes an E/9999
                // message that carries the exception, so callers receive it as a message instead
                // of a throw.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsg, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(
                    LogLevel.Info,
                    varclsChannel,
                    "Integração via Extensão",
                    "-> Fim ------------------------------------------------------- ",
                    "funcExecuteAsync"
                );
            }

            return varclsReturnFunc;
        }
    }
}
