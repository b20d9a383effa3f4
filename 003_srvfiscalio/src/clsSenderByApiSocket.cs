/*
 * funcExecuteAsync drives one outbound run for a socket-API channel. It checks the channel type,
 * its proposal and that the XML exists, then sends, in a fixed order of XML, PDF, NotFis and
 * Conemb, each kind whose output setting is filled. Derived files are located by the inherited
 * lookups funcGetPdfFileNameAsync and funcGetEdiFileNameAsync, and their messages join the run
 * result before funcSendFileAsync posts the file. Every step writes into that one clsReturn, so an
 * error in an earlier step still lets later files be posted but stops their export dates.
 */
using System;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Sends the XML and any PDF, NotFis or Conemb files derived from it to the channel's socket API
    /// (SockSrvOut_IPAddress:SockSrvOut_Port) through clsSocketApiClient, and records an export date
    /// for each type sent while nothing has failed, as clsSenderByApiWeb does for the web API.
    /// </summary>
    public class clsSenderByApiSocket : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// One client per sender instance, reused for every file of the run.
        /// </summary>
        private Integration.ApiSocket.clsSocketApiClient varclsSocketApiClient = new Integration.ApiSocket.clsSocketApiClient();

        /// <summary>
        /// The three fields come from clsAbsInterface and are only assigned here; funcExecuteAsync
        /// reads varclsChannel in its first checks, so it must not be null.
        /// </summary>
        public clsSenderByApiSocket(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTracer;
        }

        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The task's branch is sent with every file and passed to the export-date stamp.
                string varFilialId = pclsTaskAction.Filial;

                // A channel of another type or purpose ends the run with an empty result, which
                // reads as success; a null TypeInt or Proposal throws here and ends as error 9999.
                if (!varclsChannel.TypeInt.Equals("APISOC"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }
                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Configuração de Saída incompleta -------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Inicio ---------------------------------------------------", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", $"--> Arquivo a Processar : {pFilePath}", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", $"--> Socket de destino : {varclsChannel.SockSrvOut_IPAddress}:{varclsChannel.SockSrvOut_Port}", "funcExecuteAsync");
                // A missing XML is only logged at Info level and also returns no error.
                if (!System.IO.File.Exists(pFilePath))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "--> Arquivo XML não encontrado !!!", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisXmlFile))
                {
                    await funcSendFileAsync(varclsReturnFunc, pFilePath, varFilialId, "XML", pFilePath, "XML");
                }
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisPdfFile))
                {
                    // The lookup's messages are merged first, so a failed lookup marks the run as
                    // failed before the send; an empty PDF-FILE value is then skipped.
                    clsReturn varclsReturnPdf = await funcGetPdfFileNameAsync(pFilePath, varFilialId);
                    varclsReturnFunc.AddRange(varclsReturnPdf);
                    await funcSendFileAsync(varclsReturnFunc, pFilePath, varFilialId, "PDF", varclsReturnPdf.GetValue("PDF-FILE"), "PDF");
                }
                if (!clsFunction.IsEmpty(varclsChannel.DocOutNotFisFile))
                {
                    clsReturn varclsReturnNotFis = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EdiNotFis);
                    varclsReturnFunc.AddRange(varclsReturnNotFis);
                    await funcSendFileAsync(varclsReturnFunc, pFilePath, varFilialId, "EDI NotFis", varclsReturnNotFis.GetValue("EDI-FILE"), "NOTFIS");
                }
                if (!clsFunction.IsEmpty(varclsChannel.DocOutConembFile))
                {
                    clsReturn varclsReturnConemb = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EditConemb);
                    varclsReturnFunc.AddRange(varclsReturnConemb);
                    await funcSendFileAsync(varclsReturnFunc, pFilePath, varFilialId, "EDI Conemb", varclsReturnConemb.GetValue("EDI-FILE"), "CONEMB");
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Socket", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", $"Erro na Integração via Api Socket. {ex.Message}", ex));
            }
            finally
            {
                // Runs on the early returns as well, so funcReleasePdfFile is called even when
                // nothing was sent.
                funcReleasePdfFile();
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Posts one file (a missing derived file is skipped) and, while the run has no error, stamps
        /// the export date of pExportType on the document of pXmlPath.
        /// </summary>
        private async Task funcSendFileAsync(clsReturn pclsReturnFunc, string pXmlPath, string pFilialId, string pObjType, string pFilePath, string pExportType)
        {
            // A derived file that was not produced adds no message, so the run does not fail on
            // it.
            if (clsFunction.IsEmpty(pFilePath) || !System.IO.File.Exists(pFilePath))
            {
                return;
            }
            // funcPostFile is synchronous and blocks this task while it runs.
            clsReturn varclsReturnSocket = varclsSocketApiClient.funcPostFile(varclsChannel, pObjType, pFilialId, pFilePath);
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Socket", $"-> Resposta : {varclsReturnSocket.GetValue("Object")} {varclsReturnSocket.funcGetAllMessageResult(true)}", "funcSendFileAsync");
            pclsReturnFunc.AddRange(varclsReturnSocket.Messages);
            // HasError covers everything gathered so far, not only this response: if the XML post
            // fails, the PDF is still posted but gets no export date, and the XML gets none
            // either.
            if (!pclsReturnFunc.HasError)
            {
                pclsReturnFunc.AddRange(await funcSetExportDateAsync(pXmlPath, pFilialId, pExportType));
            }
        }
    }
}
