/*
 * Sends XML files to Onvio for a channel and later polls Onvio for the outcome, using the stored
 * TaskAction as the link between the two calls. funcExecuteAsync checks that the channel is an
 * active "ONVIO" sender. It then posts the file when TaskAction.TaskPoint is empty, or polls with
 * TaskPoint as the ticket when it is set. When confirmation is on, a post saves the returned id as
 * TaskPoint and marks the task with "TASK_KEPTAC" so it is run again. The next run polls until
 * status S2 arrives, and only then records the export date. Both paths normalize the service
 * response so that missing status objects become empty ones before they are read.
 */
using Newtonsoft.Json;
using NLog;
using SharpCompress.Common;
using System;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

using srv.fiscal.io.Integration.ApiWeb;

namespace srv.fiscal.io
{
    public class clsSenderByOnvio : clsAbsInterface, intInterfaceType
    {
        #region Funções de Feedback
        /// <summary>
        /// Each of the four feedback flags returns false, so this sender reports no drafts, events,
        /// PDF or EDI output.
        /// </summary>
        public bool funcDFeDrafts()
        {
            return false;
        }
        public bool funcOutEvents()
        {
            return false;
        }
        public bool funcOutPdfDoc()
        {
            return false;
        }
        public bool funcOutEdiDoc()
        {
            return false;
        }
        #endregion
        #region Variáveis 
        /// <summary>
        /// One client instance per sender is shared by the post and poll paths.
        /// </summary>
        private clsOnvioService varclsWebApiClient = new clsOnvioService();
        #endregion
        #region Construtor
        /// <summary>
        /// The configuration, channel and tracer are stored in base-class fields. Every method
        /// reads varclsChannel and varclsTracer directly, so the caller must not pass null here.
        /// </summary>
        public clsSenderByOnvio(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTracer;
        }
        #endregion
        #region Funções Públicas
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            
            try
            {
                string varFilialId = pclsTaskAction.Filial;

                // A channel whose TypeInt is not "ONVIO" returns an empty result with no error,
                // after an info trace. A null TypeInt throws, and the catch below turns that into
                // a 9999 error.
                if (!varclsChannel.TypeInt.Equals("ONVIO"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Configuração de Entrada incompleta ------------------------ ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                // TaskPoint is the Onvio ticket. It is empty before the first send and is filled
                // by funcPostFileAsync in confirmation mode, so a set value means the file was
                // already posted and only its result is pending.
                if (clsFunction.IsEmpty(pclsTaskAction.TaskPoint))
                {
                                        
                    varclsReturnFunc = await funcPostFileAsync(pclsTaskAction, pFilePath);
                    
                }
                else
                {
                    varclsReturnFunc = await funcGetResultAsync(pclsTaskAction, pFilePath);
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Onvio", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string l_Msg = "Erro na Integração via Onvio. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", l_Msg, ex, "")) ;
            }
            finally
            {
                // Runs on every exit, including the early returns above, so each call writes
                // exactly one end trace.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }


            return varclsReturnFunc;
        }
        #endregion
        #region Funções Internas
        /// <summary>
        /// Posts one file as "XML" and turns the service answer into the task outcome. The outcome
        /// is one of three: kept for polling, an error, or the export date set.
        /// </summary>
        private async Task<clsReturn> funcPostFileAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varFilialId = pclsTaskAction.Filial;
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Inicio ---------------------------------------------------", "funcPostFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "--> Arquivo a Processar : " + pFilePath, "funcPostFileAsync");
                clsReturn varReturnPost = await varclsWebApiClient.funcPostFileAsync(varclsChannel, "XML", varFilialId, pFilePath);
                if (varReturnPost.HasError)
                {
                    varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Onvio", "-> Error : " + varReturnPost.funcGetAllMessageResult(true), "funcPostFileAsync");
                    // Service errors are copied but the method continues, so the request and any
                    // response can still be traced before the HasError check below returns.
                    varclsReturnFunc.AddRange(varReturnPost);
                }

                string varRequest = varReturnPost.GetValue("Request");
                // The normalizer replaces null status, filesExpanded and per-file statuses with
                // empty objects, so the dereferences below do not hit null even after a failed
                // call.
                clsOnvioService.clsModelPostFileContent clsPostFile = funcGetPostFileDataModel(varReturnPost);
                string varResponse = string.Empty;
                // The response is serialized only when tracing is active; otherwise an empty
                // string is logged as the response.
                if (!clsFunction.IsEmpty(varclsChannel.Trace_Active) && (clsPostFile != null))
                {
                    varResponse = JsonConvert.SerializeObject(clsPostFile);
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Envio : " + varRequest, "funcPostFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Resposta : " + varResponse, "funcPostFileAsync");

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                
                // Only the first expanded file is examined. An empty list leaves both statuses as
                // blank new objects, so their codes count as empty in the message choice below.
                clsOnvioService.clsModelModelStatus varModelStatusApi = clsPostFile.filesExpanded.FirstOrDefault()?.apiStatus;
                if (varModelStatusApi == null) {
                    varModelStatusApi = new clsOnvioService.clsModelModelStatus();
                }
                clsOnvioService.clsModelModelStatus varModelStatusBoxe = clsPostFile.filesExpanded.FirstOrDefault()?.boxeStatus;
                if (varModelStatusBoxe == null) {
                    varModelStatusBoxe = new clsOnvioService.clsModelModelStatus();
                }

                // Confirmation mode is used when Onvio_Confirm is set and the response carries an
                // id. The id becomes the ticket, the top-level status is saved as the task message
                // and persisted, and "TASK_KEPTAC" asks the caller to keep the task for polling.
                // The status code is not checked in this branch. If Onvio_Confirm is set but no id
                // came back, the code falls through to the code checks below.
                if (!clsFunction.IsEmpty(varclsChannel.Onvio_Confirm) && !clsFunction.IsEmpty(clsPostFile.id)) {
                    pclsTaskAction.TaskPoint = clsPostFile.id;
                    pclsTaskAction.Message = clsPostFile.status.code + " : " + clsPostFile.status.message;
                    await new clsDataTaskAction().funcUpdateAsync(pclsTaskAction);
                    varclsReturnFunc.AddWarn(pclsTaskAction.Message);
                    varclsReturnFunc.AddValue("TASK_KEPTAC", "TASK_KEPTAC");
                }
                else if (!clsFunction.IsEqual(clsPostFile.status.code, "S1", "S2"))
                {
                    string varMessage = string.Empty;
                    if (!clsFunction.IsEmpty(varModelStatusApi.code))
                    {
                        varMessage = varModelStatusApi.code + " : " + varModelStatusApi.message;
                    }
                    else if (!clsFunction.IsEmpty(varModelStatusBoxe.code))
                    {
                        varMessage = varModelStatusBoxe.code + " : " + varModelStatusBoxe.message;
                    }
                    else
                    {
                        varMessage = clsPostFile.status.code + " : " + clsPostFile.status.message;
                    }
                    varclsReturnFunc.AddError(varMessage);
                }
                else
                {
                    // An S1 or S2 answer without confirmation counts as delivered, so the export
                    // date is set at once. Only a failure of that update is added to the result.
                    clsReturn varSetExportDate = await funcSetExportDateAsync(pFilePath, varFilialId, "XML");
                    if (varSetExportDate.HasError)
                    {
                        varclsReturnFunc.AddRange(varSetExportDate);
                    }
                }

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Onvio", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcPostFileAsync");
                string l_Msg = "Erro na Integração via Onvio. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", l_Msg, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Fim ------------------------------------------------------- ", "funcPostFileAsync");
            }

            // Exceptions are traced with their stack and returned as a 9999 error, so the caller
            // never sees a throw from this method.
            return varclsReturnFunc;

        }

        /// <summary>
        /// Polls a stored ticket. The task is kept while the status is S1 or empty; any code other
        /// than S2 is reported as an error, and the outcome is decided once S2 arrives.
        /// </summary>
        private async Task<clsReturn> funcGetResultAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                string varFilialId = pclsTaskAction.Filial;

                // Without confirmation mode or a stored ticket there is nothing to poll, so an
                // empty result with no error is returned.
                if (clsFunction.IsEmpty(varclsChannel.Onvio_Confirm))
                {
                    return varclsReturnFunc;
                }
                if (clsFunction.IsEmpty(pclsTaskAction.TaskPoint))
                {
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Inicio ---------------------------------------------------", "funcGetResultAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "--> Obtendo resposta " + pclsTaskAction.TaskPoint + " : " + pFilePath, "funcGetResultAsync");

                // The stored ticket and branch are sent to the service to read the current
                // processing state of the earlier post.
                clsReturn varReturnPost = await varclsWebApiClient.funcGetResultAsync(varclsChannel, varFilialId, pclsTaskAction.TaskPoint);
                if (varReturnPost.HasError)
                {
                    varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Onvio", "-> Error : " + varReturnPost.funcGetAllMessageResult(true), "funcGetResultAsync");
                    // As in the post path, errors are copied but the request and response are
                    // still traced before returning.
                    varclsReturnFunc.AddRange(varReturnPost);
                }

                string varRequest = varReturnPost.GetValue("Request");
                // Normalized the same way as the post response, so status and filesExpanded are
                // never null below.
                clsOnvioService.clsModelGetFileResult clsGetFileResult = funcGetFileResultDataModel(varReturnPost);
                string varResponse = string.Empty;
                if (!clsFunction.IsEmpty(varclsChannel.Trace_Active) && (clsGetFileResult != null))
                {
                    varResponse = JsonConvert.SerializeObject(clsGetFileResult);
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Envio : " + varRequest, "funcGetResultAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Resposta : " + varResponse, "funcGetResultAsync");

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Only the first expanded file's API and box statuses decide the final outcome
                // once S2 is reached.
                clsOnvioService.clsModelModelStatus varModelStatusApi = clsGetFileResult.filesExpanded.FirstOrDefault()?.apiStatus;
                if (varModelStatusApi == null)
                {
                    varModelStatusApi = new clsOnvioService.clsModelModelStatus();
                }
                clsOnvioService.clsModelModelStatus varModelStatusBoxe = clsGetFileResult.filesExpanded.FirstOrDefault()?.boxeStatus;
                if (varModelStatusBoxe == null)
                {
                    varModelStatusBoxe = new clsOnvioService.clsModelModelStatus();
                }

                bool varIsStillProcessing = false;
                // S1, or an empty code from a blank response, keeps the task waiting; any other
                // code except S2 is reported as an error.
                if (clsFunction.IsEqual(clsGetFileResult.status.code, "S1") || clsFunction.IsEmpty(clsGetFileResult.status.code))
                {
                    varIsStillProcessing = true;
                }
                else if (!clsFunction.IsEqual(clsGetFileResult.status.code, "S2"))
                {
                    // Erro no Envio
                    varclsReturnFunc.AddError(clsGetFileResult.status.code + " : " + clsGetFileResult.status.message);
                    return varclsReturnFunc;
                }
                if (varIsStillProcessing)
                {
                    // The ticket is overwritten with the id from the response only when the
                    // response carries an id; otherwise the stored ticket is kept.
                    if (!clsFunction.IsEmpty(clsGetFileResult.id))
                    {
                        pclsTaskAction.TaskPoint = clsGetFileResult.id;
                    }
                    pclsTaskAction.Message = clsGetFileResult.status.code + " : " + clsGetFileResult.status.message;
                    // The updated ticket and message are persisted before "TASK_KEPTAC" is
                    // returned, so the next run polls with the saved TaskPoint.
                    await new clsDataTaskAction().funcUpdateAsync(pclsTaskAction);
                    varclsReturnFunc.AddWarn(pclsTaskAction.Message);
                    varclsReturnFunc.AddValue("TASK_KEPTAC", "TASK_KEPTAC");
                }
                else
                {
                    // At S2, the export date is set only when clsFunction.Contains matches the
                    // first file's API code against "SA2" or "EA10". Every other API code,
                    // including an empty one, is reported as an error.
                    if (clsFunction.Contains(varModelStatusApi.code, "SA2", "EA10")) {
                        clsReturn varSetExportDate = await funcSetExportDateAsync(pFilePath, varFilialId, "XML");
                        if (varSetExportDate.HasError)
                        {
                            varclsReturnFunc.AddRange(varSetExportDate);
                        }
                    }
                    else
                    {
                        // Same message priority as the post path: API status first, then box
                        // status, then the top-level status.
                        string varMessage = string.Empty;
                        if (!clsFunction.IsEmpty(varModelStatusApi.code))
                        {
                            varMessage = varModelStatusApi.code + " : " + varModelStatusApi.message;
                        }
                        else if (!clsFunction.IsEmpty(varModelStatusBoxe.code))
                        {
                            varMessage = varModelStatusBoxe.code + " : " + varModelStatusBoxe.message;
                        }
                        else
                        {
                            varMessage = clsGetFileResult.status.code + " : " + clsGetFileResult.status.message;
                        }
                        varclsReturnFunc.AddError(varMessage);
                    }
                }

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Onvio", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcGetResultAsync");
                string l_Msg = "Erro na Integração via Onvio. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", l_Msg, ex, ""));
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Onvio", "-> Fim ------------------------------------------------------- ", "funcGetResultAsync");
            }

            return varclsReturnFunc;

        }

        /// <summary>
        /// Takes the "Response" object from the service result and fills every null level with an
        /// empty model. A missing object, status, file list or per-file status becomes a new
        /// instance, so callers can read codes without null checks.
        /// </summary>
        private clsOnvioService.clsModelPostFileContent funcGetPostFileDataModel(clsReturn pclsReturnFunc)
        {
            clsOnvioService.clsModelPostFileContent varclsModelPostFileResult = pclsReturnFunc.GetObject<clsOnvioService.clsModelPostFileContent>("Response");


            if (varclsModelPostFileResult == null)
            {
                varclsModelPostFileResult = new clsOnvioService.clsModelPostFileContent();
            }
            if (varclsModelPostFileResult.status == null)
            {
                varclsModelPostFileResult.status = new clsOnvioService.clsModelModelStatus();
            }
            if (varclsModelPostFileResult.filesExpanded == null)
            {
                varclsModelPostFileResult.filesExpanded = new System.Collections.Generic.List<clsOnvioService.clsModelFileExpand>();
            }
            foreach (var fileExpand in varclsModelPostFileResult.filesExpanded) {
                if (fileExpand.apiStatus == null) {
                    fileExpand.apiStatus = new clsOnvioService.clsModelModelStatus();
                }
                if (fileExpand.boxeStatus == null)
                {
                    fileExpand.boxeStatus = new clsOnvioService.clsModelModelStatus();
                }
            }
            return varclsModelPostFileResult;
        }
        /// <summary>
        /// Does the same normalization as funcGetPostFileDataModel, but for the polling result type
        /// read from "Response".
        /// </summary>
        private clsOnvioService.clsModelGetFileResult funcGetFileResultDataModel(clsReturn pclsReturnFunc)
        {
            clsOnvioService.clsModelGetFileResult varclsModelPostFileResult = pclsReturnFunc.GetObject<clsOnvioService.clsModelGetFileResult>("Response");

            if (varclsModelPostFileResult == null)
            {
                varclsModelPostFileResult = new clsOnvioService.clsModelGetFileResult();
            }
            if (varclsModelPostFileResult.status == null)
            {
                varclsModelPostFileResult.status = new clsOnvioService.clsModelModelStatus();
            }
            if (varclsModelPostFileResult.filesExpanded == null)
            {
                varclsModelPostFileResult.filesExpanded = new System.Collections.Generic.List<clsOnvioService.clsModelFileExpand>();
            }
            foreach (var fileExpand in varclsModelPostFileResult.filesExpanded)
            {
                if (fileExpand.apiStatus == null)
                {
                    fileExpand.apiStatus = new clsOnvioService.clsModelModelStatus();
                }
                if (fileExpand.boxeStatus == null)
                {
                    fileExpand.boxeStatus = new clsOnvioService.clsModelModelStatus();
                }
            }
            return varclsModelPostFileResult;
        }

        #endregion
    }


}
