/*
 * Starts the inbound HTTP API server for a channel whose TypeInt is "APIWEB" and keeps it across
 * runs. Servers are cached in a static list keyed by the channel's HttpSrvIn_IPAddress and
 * HttpSrvIn_Port. Every instance of this receiver, and every channel with the same address and
 * port, therefore reuses one clsWebApiServer. funcExecuteAsync looks up or creates the server,
 * starts it, and caches it only after a successful start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;
using srv.fiscal.io.Integration.ApiServer;
using NLog;

namespace srv.fiscal.io
{
    public class clsReceiverByApiWeb : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// Stores the configuration, channel and tracer in fields inherited from clsAbsInterface,
        /// which funcExecuteAsync reads.
        /// </summary>
        public clsReceiverByApiWeb(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        /// <summary>
        /// Static, so entries outlive each receiver instance. This class only ever adds entries and
        /// never removes them.
        /// </summary>
        private static List<clsObjectType> varWebApiServerList = new List<clsObjectType>();

        public async Task<util.fiscal.io.clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();
            try
            {
                if (this.varclsChannel.TypeInt.Equals("APIWEB") == false)
                {
                    // The early return still runs the finally block, so the "Fim" trace is written
                    // for inactive channels too.
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Inativa --------------------------------------------------- ");
                    return varclsReturnFunc;
                }

                // Cache key built by joining IPAddress and Port with a colon. For example, Port
                // "8080" on address "host" gives "host:8080".
                string varServerAddress = this.varclsChannel.HttpSrvIn_IPAddress + ":" + this.varclsChannel.HttpSrvIn_Port;
                clsWebApiServer varclsWebApiServer = null;
                clsObjectType varclsObjectTypeMessage = varWebApiServerList.FirstOrDefault((var) => var.Name.Equals(varServerAddress));
                if (varclsObjectTypeMessage != null)
                    varclsWebApiServer = (clsWebApiServer)varclsObjectTypeMessage.Object;
                if (varclsWebApiServer == null)
                    varclsWebApiServer = new clsWebApiServer();

                // Start is called on every run, including for cached servers. A failed start
                // returns at once, before the add below, so a newly built server is not cached and
                // the next run creates another one.
                varclsReturnFunc = await varclsWebApiServer.funcStartServerAsync(varclsTracer, varclsChannel);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                if (varclsObjectTypeMessage == null)
                    varWebApiServerList.Add(new clsObjectType { Name = varServerAddress, Object = varclsWebApiServer });
                
            }
            catch (Exception exp)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Api Web", "-> Erro " + exp.Message + " - " + exp.StackTrace);
                string varMessage = "Erro na Integração via Api Web. " + exp.Message;
                varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", varMessage, exp, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Api Web", "-> Fim ------------------------------------------------------- ");
            }
            return varclsReturnFunc;
        }
    }
}
