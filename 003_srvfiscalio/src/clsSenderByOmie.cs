/*
 * Posts one processed XML file to the Omie API, together with a document record looked up by
 * branch and by a key taken from the file name. The work happens only when the channel type is
 * OMIE and its proposal is SENDER. The request and response are traced. The export date is set
 * only when the post returned no errors.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using util.fiscal.io;
using NLog;

namespace srv.fiscal.io
{
    public class clsSenderByOmie : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// One Omie service client per sender instance, reused across calls to funcExecuteAsync.
        /// </summary>
        private clsOmieService _clsOmieClient = new clsOmieService();
        /// <summary>
        /// Document data source used to load the item that goes with the file being sent.
        /// </summary>
        private data.fiscal.io.clsDataDoc _clsDataDoc = new data.fiscal.io.clsDataDoc();

        public clsSenderByOmie(data.fiscal.io.Configuration pclsConfig, data.fiscal.io.Channel pclsChannel,
                                                                                                     util.fiscal.io.clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        /// <summary>
        /// Returns an empty result when the channel gates fail. Otherwise it returns the Omie
        /// errors, any export-date errors, or a single 9999 error when an exception is thrown.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(data.fiscal.io.TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varFilialId = pclsTaskAction.Filial;
                if (!clsFunction.IsEqual(this.varclsChannel.TypeInt, "OMIE"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if (!clsFunction.IsEqual(this.varclsChannel.Proposal, "SENDER"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"-> Configuração de Entrada incompleta ------------------------ ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"-> Inicio ---------------------------------------------------", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"--> Arquivo a Processar : {pFilePath}", "funcExecuteAsync");
                string[] varSeparator = new string[] { "-" };
                // The file name without its extension is split on hyphens. For example,
                // 12345-abc-1.xml gives the parts 12345, abc and 1. A name with no hyphen gives
                // one part, the whole name.
                string[] varParamsFileName = System.IO.Path.GetFileNameWithoutExtension(pFilePath).Split(varSeparator, StringSplitOptions.None);
                var varCount = 0;
                var varDocEntry = string.Empty;
                // Only the first part is kept as the document key, so 12345-abc-1.xml looks up key
                // 12345.
                foreach (var varParamValue in varParamsFileName)
                {
                    if (varCount == 0) { varDocEntry = varParamValue; }
                    varCount += 1;
                }
                var clsItem = await _clsDataDoc.funcGetItemByKeyAsync(varFilialId, varDocEntry);
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"--> Enviando para API da Omie", "funcExecuteAsync");
                // The channel, the looked-up item and the original file path all go to the post.
                // Its errors are merged into the result right away.
                var clsReturnOmie = await _clsOmieClient.funcPostDocItemAsync(this.varclsChannel, clsItem, pFilePath);
                if (clsReturnOmie.HasError)
                {
                    this.varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Omie", $"-> Error : {clsReturnOmie.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    varclsReturnFunc.AddRange(clsReturnOmie);
                }
                string varLogData = string.Empty;
                // The request body is serialized only when Trace_Active is set. Otherwise the
                // trace line below logs an empty request.
                if (!clsFunction.IsEmpty(this.varclsChannel.Trace_Active))
                {
                    var varLogRequest = clsReturnOmie.GetObject("Request");
                    if (varLogRequest != null)
                    {
                        varLogData = JsonConvert.SerializeObject(varLogRequest);
                    }
                }
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"-> Envio : {varLogData}", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"-> Resposta : {clsReturnOmie.GetValue("Response")}", "funcExecuteAsync");
                // At this point the result can only hold Omie errors, so this gate sets the XML
                // export date only after a successful post.
                if (!varclsReturnFunc.HasError)
                {
                    var clsReturnExport = await this.funcSetExportDateAsync(pFilePath, varFilialId, "XML");
                    if (clsReturnExport.HasError)
                    {
                        varclsReturnFunc.AddRange(clsReturnExport);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the item lookup or the post, becomes error
                // 9999 with the exception attached.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsChannel, "Integração via Omie", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                var varMessageText = $"Erro na Integração via Omie. {ex.Message}";
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageText, ex, ""));
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Omie", $"-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }
    }
}
