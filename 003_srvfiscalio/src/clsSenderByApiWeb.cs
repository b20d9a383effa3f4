/*
 * Sends one fiscal XML file to the channel's web API when the channel is an APIWEB sender, along
 * with PDF, EDI NotFis and EDI Conemb files generated from it when configured. Each file type is
 * handled only when its channel setting is not empty, in the fixed order XML, PDF, NotFis, Conemb,
 * and all posts go through the same client field. After a post without errors,
 * funcSetExportDateAsync marks that type as exported for the source XML. All post, generation and
 * marking messages collect in one result, and the finally block calls funcReleasePdfFile on every
 * exit.
 */
using System;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsSenderByApiWeb : clsAbsInterface, intInterfaceType
    {
        //-------------------------------
        private Integration.ApiWeb.clsWebApiClient varclsWebApiClient = new Integration.ApiWeb.clsWebApiClient();


        //----------------------------------------------------------

        public clsSenderByApiWeb(Configuration pclsConfig,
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
                string varFilialId = pclsTaskAction.Filial;

                // These are ordinal, case-sensitive checks. A null TypeInt or Proposal makes
                // Equals throw, and the catch turns that into an error message.
                if (!varclsChannel.TypeInt.Equals("APIWEB"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    // Returns an empty result without error, as the Proposal check below also
                    // does.
                    return varclsReturnFunc;
                }

                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Configuração de Entrada incompleta ------------------------ ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Inicio ---------------------------------------------------", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"--> Arquivo a Processar : {pFilePath}", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"--> Api Web de destino : {varclsChannel.HttpSrvOut_Address}", "funcExecuteAsync");
                // A missing source file ends the run with an empty result before any file type is
                // tried.
                if (!System.IO.File.Exists(pFilePath))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"--> Arquivo XML não encontrado !!!", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                // Enviando XML para WEBAPI
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisXmlFile))
                {
                    // The "XML" label and the filial id are passed with the file to
                    // funcPostFileAsync.
                    clsReturn varclsReturnApiWeb = await varclsWebApiClient.funcPostFileAsync(varclsChannel, "XML", varFilialId, pFilePath);
                    if (varclsReturnApiWeb.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Error : {varclsReturnApiWeb.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                        // The failed post's messages are merged, and no export mark is set for
                        // XML.
                        varclsReturnFunc.AddRange(varclsReturnApiWeb);
                    }
                    else
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Resposta : {varclsReturnApiWeb.GetValue("Object")}", "funcExecuteAsync");
                        // seta o campo de exportado.
                        clsReturn varclsReturnExp = await funcSetExportDateAsync(pFilePath, varFilialId, "XML");
                        // Only a failed marking adds messages; a successful one leaves the result
                        // unchanged.
                        if (varclsReturnExp.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnExp);
                        }
                    }
                 }

                // Enviando PDF para WEBAPI

                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisPdfFile))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"--> Gerando arquivo PDF a partir do XML", "funcExecuteAsync");
                    // Generation works from the source XML, so it runs even when the XML type is
                    // not configured or its post failed.
                    clsReturn varclsReturnPdf = await funcGetPdfFileNameAsync(pFilePath, varFilialId);
                    // All generation messages, warnings included, are merged before the code
                    // checks whether a file came out.
                    varclsReturnFunc.AddRange(varclsReturnPdf);
                    var varPdfFile = varclsReturnPdf.GetValue("PDF-FILE");
                    bool varPdfSent = false;

                    // A file is posted only when the result names one and that file exists on
                    // disk; otherwise the branches below only log why.
                    if (!clsFunction.IsEmpty(varPdfFile) && System.IO.File.Exists(varPdfFile))
                    {
                        // varclsReturnPdf is reused for the post result, so from here on the
                        // generation messages remain only in varclsReturnFunc.
                        varclsReturnPdf = await varclsWebApiClient.funcPostFileAsync(varclsChannel,
                                                                                "PDF", varFilialId,
                                                                                varPdfFile);
                        // Success is recorded before the error check, so the export mark below
                        // depends only on this post.
                        varPdfSent = !varclsReturnPdf.HasError;
                        if (varclsReturnPdf.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnPdf);
                        }
                        // Logged whether the post succeeded or not.
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Resposta : {varclsReturnPdf.GetValue("Object")}", "funcExecuteAsync");
                    }
                    else if (varclsReturnPdf.HasError)
                    {
                        // Reached only when no file was produced. These messages are already in
                        // the merged result.
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Erro : {varclsReturnPdf.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (varclsReturnPdf.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Aviso : {varclsReturnPdf.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }

                    // Set only when this PDF was posted; a failure of another file type does not
                    // stop it, and the same applies to each later type.
                    if (varPdfSent)
                    {
                        // seta o campo de exportado.
                        clsReturn varclsReturnPdfExp = await funcSetExportDateAsync(pFilePath, varFilialId, "PDF");
                        // Marked with the code "PDF"; NotFis and Conemb below use "NOTFIS" and
                        // "CONEMB".
                        if (varclsReturnPdfExp.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnPdfExp);
                        }
                    }
                }

                // Enviando EDI NotFis para WEBAPI

                if (!clsFunction.IsEmpty(varclsChannel.DocOutNotFisFile))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"--> Gerando arquivo EDI NotFis a partir do XML", "funcExecuteAsync");
                    // NotFis and Conemb follow the same pattern as PDF: generate from the XML,
                    // merge the messages, post if the file exists, and then mark the export if
                    // the post succeeded.
                    clsReturn varclsReturnNotFis = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EdiNotFis);
                    // funcGetEdiFileNameAsync serves both EDI types, selected by enEdiType, and
                    // returns the path under "EDI-FILE" rather than "PDF-FILE".
                    varclsReturnFunc.AddRange(varclsReturnNotFis);
                    var varNotFisFile = varclsReturnNotFis.GetValue("EDI-FILE");
                    bool varNotFisSent = false;

                    if (!clsFunction.IsEmpty(varNotFisFile) && System.IO.File.Exists(varNotFisFile))
                    {
                        // The post label "EDI NotFis" differs from the export code "NOTFIS" used
                        // below.
                        varclsReturnNotFis = await varclsWebApiClient.funcPostFileAsync(varclsChannel, "EDI NotFis", varFilialId, varNotFisFile);
                        varNotFisSent = !varclsReturnNotFis.HasError;
                        if (varclsReturnNotFis.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnNotFis);
                        }
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Resposta : {varclsReturnNotFis.GetValue("Object")}", "funcExecuteAsync");
                    }
                    else if (varclsReturnNotFis.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Erro : {varclsReturnNotFis.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (varclsReturnNotFis.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Aviso : {varclsReturnNotFis.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }

                    if (varNotFisSent)
                    {
                        // seta o campo de exportado.
                        var varclsReturnNotFisExp = await funcSetExportDateAsync(pFilePath, varFilialId, "NOTFIS");
                        if (varclsReturnNotFisExp.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnNotFisExp);
                        }
                    }
                }

                // Enviando EDI Conemb para WEBAPI
                if (!clsFunction.IsEmpty(varclsChannel.DocOutConembFile))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"--> Gerando arquivo EDI Conemb a partir do XML", "funcExecuteAsync");
                    // enEdiType.EditConemb, spelled as in the enum, selects Conemb generation.
                    clsReturn varclsReturnConemb = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EditConemb);
                    varclsReturnFunc.AddRange(varclsReturnConemb);
                    var varConembFile = varclsReturnConemb.GetValue("EDI-FILE");
                    bool varConembSent = false;

                    if (!clsFunction.IsEmpty(varConembFile) && System.IO.File.Exists(varConembFile))
                    {
                        varclsReturnConemb = await varclsWebApiClient.funcPostFileAsync(varclsChannel, "EDI Conemb", varFilialId, varConembFile);
                        varConembSent = !varclsReturnConemb.HasError;
                        if (varclsReturnConemb.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnConemb);
                        }
                        // Logged whether the post succeeded or not, as for PDF and NotFis.
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Resposta : {varclsReturnConemb.GetValue("Object")}", "funcExecuteAsync");
                    }
                    else if (varclsReturnConemb.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Erro : {varclsReturnConemb.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (varclsReturnConemb.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Aviso : {varclsReturnConemb.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }

                    if (varConembSent)
                    {
                        // seta o campo de exportado.
                        var varclsReturnConembExp = await funcSetExportDateAsync(pFilePath, varFilialId, "CONEMB");
                        if (varclsReturnConembExp.HasError)
                        {
                            varclsReturnFunc.AddRange(varclsReturnConembExp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Api Web", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                string varMsgErr = $"Erro na Integração via Api Web. {ex.Message}";
                // An exception stops the remaining file types. Messages gathered before it stay in
                // the result, and this "E"/"9999" message is added.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErr, ex));
            }
            finally
            {
                // Runs on every path out of the try, including the early returns for an inactive
                // channel or a missing file.
                funcReleasePdfFile();
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Api Web", $"-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }

    }
}
