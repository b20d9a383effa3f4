/*
 * Starts, or restarts, a socket API server for a channel whose TypeInt is "APISOC", and keeps each
 * started server in a static list keyed by "IP:Port" so that later runs for the same address reuse
 * the same server object. funcExecuteAsync looks the address up in that list and creates a server
 * only when none is found. It then calls funcStartServerAsync on the server and records it only
 * after a start without errors. The list is static, so every instance of this class in the process
 * shares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsReceiverByApiSocket : clsAbsInterface, intInterfaceType
    {


        //-------------------------------
        // Servidores Web Api Socket Aberto

        static List<clsObjectType> varWebApiServerList = new List<clsObjectType>();


        //----------------------------------------------------------

        public clsReceiverByApiSocket(Configuration pclsConfig,
                                      Channel pclsChannel,
                                      clsTraceService pclsTracer)
        {

            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTracer;
        }
        //----------------------------------------------------------
        public async System.Threading.Tasks.Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction,
                                                                             string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // This is an ordinal, case-sensitive comparison. Any other type logs "Inativa" and
                // returns an empty result, and the finally block below still logs the end marker.
                if (!varclsChannel.TypeInt.Equals("APISOC"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", $"-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }
                else
                {
                    string varServerAddress = varclsChannel.SockSrvIn_IPAddress + ":" + varclsChannel.SockSrvIn_Port;
                    var varclsWebApiServer = varWebApiServerList.FirstOrDefault(r => r.Name.Equals(varServerAddress));
                    Integration.ApiServer.clsSocketApiServer varclsSocketApiServer = null;
                    if (varclsWebApiServer != null)
                    {
                        varclsSocketApiServer = (Integration.ApiServer.clsSocketApiServer)varclsWebApiServer.Object;
                    }
                    // This covers both a missing list entry and an entry whose Object is null.
                    if (varclsSocketApiServer == null)
                    {
                        varclsSocketApiServer = new Integration.ApiServer.clsSocketApiServer();
                    }

                    // Called on every run, for a reused server as well as for a new one.
                    varclsReturnFunc = await varclsSocketApiServer.funcStartServerAsync(varclsTracer, varclsChannel);
                    if (varclsReturnFunc.HasError)
                    {
                        // A server that failed to start is not added, so the next run creates a
                        // new instance for that address.
                        return varclsReturnFunc;
                    }
                    else if (varclsWebApiServer == null)
                    {
                        // Added only when the address was not already in the list; an existing
                        // entry is left as it is.
                        varWebApiServerList.Add(new clsObjectType() { Name = varServerAddress, Object = varclsSocketApiServer });
                    }
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                string varMsgErr = $"Erro na Integração via Api Socket. {ex.Message}";
                // The exception becomes an "E"/"9999" message in the returned result instead of
                // reaching the caller.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErr, ex));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", $"-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }


    }
}
