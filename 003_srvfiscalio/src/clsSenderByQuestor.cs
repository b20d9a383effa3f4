/*
 * Posts one processed XML file to a Questor web API for a branch. The work happens only when the
 * channel type is QUESTOR and its proposal is SENDER. It logs the target URL, the request (when
 * tracing is on) and the response. The XML export date is recorded only when the post returned no
 * errors.
 */
using Newtonsoft.Json;
using srv.fiscal.io.Integration.ApiWeb;
using System;
using System.Threading.Tasks;
using util.fiscal.io;
using NLog;

namespace srv.fiscal.io
{
    public class clsSenderByQuestor : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// One Questor API client per sender instance. It supplies both the target URL for logging
        /// and the file post.
        /// </summary>
        private clsQuestorService varclsWebApiClient = new clsQuestorService();

        public clsSenderByQuestor(data.fiscal.io.Configuration pclsConfig, data.fiscal.io.Channel pclsChannel,
                                                                                                      util.fiscal.io.clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        /// <summary>
        /// Returns an empty result when skipped by the gates, the post errors plus any export-date
        /// errors after a run, or a single 9999 error when an exception is thrown.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(data.fiscal.io.TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varFilialId = pclsTaskAction.Filial;
                // Unlike the other senders, this gate uses string.Equals, an ordinal,
                // case-sensitive comparison, so questor does not match. A null TypeInt or Proposal
                // throws here, and the catch reports it as error 9999.
                if (!this.varclsChannel.TypeInt.Equals("QUESTOR"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if (!this.varclsChannel.Proposal.Equals("SENDER"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"-> Configuração de Entrada incompleta ------------------------ ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"-> Inicio ---------------------------------------------------", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"--> Arquivo a Processar : {pFilePath}", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"--> Api Web de destino : {varclsWebApiClient.funcGetApiUrl()}", "funcExecuteAsync");

                // The whole file is posted as type XML for the branch. Errors are merged at once,
                // and they block the export-date step below.
                var clsReturnService = await varclsWebApiClient.funcPostFileAsync(this.varclsChannel, "XML", varFilialId, pFilePath);
                if (clsReturnService.HasError)
                {
                    this.varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Questor", $"-> Error : {clsReturnService.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    varclsReturnFunc.AddRange(clsReturnService);
                }
                string varLogData = string.Empty;
                // The request is serialized for the trace only when Trace_Active is non-empty and
                // the service returned a Request object. The response value is logged in every
                // case.
                if (!clsFunction.IsEmpty(this.varclsChannel.Trace_Active))
                {
                    var varLogRequest = clsReturnService.GetObject("Request");
                    if (varLogRequest != null)
                    {
                        varLogData = JsonConvert.SerializeObject(varLogRequest);
                    }
                }
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"-> Envio : {varLogData}", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"-> Resposta : {clsReturnService.GetValue("Response")}", "funcExecuteAsync");
                // Only the post's errors can be in the result here, so a successful post is what
                // lets the XML export date be set.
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
                // Any exception, including a failure building the API URL or sending the post,
                // becomes one 9999 error with the exception attached.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsChannel, "Integração via Questor", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                var varMessageText = $"Erro na Integração via Questor. {ex.Message}";
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageText, ex, ""));
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Questor", $"-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }


    }

}
