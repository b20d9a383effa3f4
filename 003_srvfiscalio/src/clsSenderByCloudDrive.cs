/*
 * Uploads one processed XML file, and the PDF, NotFis and Conemb files made from it, to a cloud
 * drive folder for a branch. The work happens only when the channel type is CDRIVE and its
 * proposal is SENDER. Each output type has its own block, driven by whether the channel names a
 * file for it. After each successful upload, funcSetExportDateAsync records the export for that
 * file type. All messages collect in one clsReturn, and a thrown exception ends the remaining
 * blocks.
 */
using System;
using System.Threading.Tasks;
using util.fiscal.io;
using srv.fiscal.io.clouddrive;
using NLog;

namespace srv.fiscal.io
{
    /// <summary>
    /// The constructor stores the configuration, channel and tracer in members inherited from
    /// clsAbsInterface, and funcExecuteAsync makes every routing decision from that channel.
    /// </summary>
    public class clsSenderByCloudDrive : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// Stores the three references as given, with no checks, so a missing channel only shows up
        /// when funcExecuteAsync reads it.
        /// </summary>
        public clsSenderByCloudDrive(data.fiscal.io.Configuration pclsConfig, data.fiscal.io.Channel pclsChannel,
                                                                                            util.fiscal.io.clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }


        /// <summary>
        /// Returns an empty clsReturn, with no messages, when the channel is not an active cloud
        /// drive sender. Otherwise each output block runs in a fixed order: XML, PDF, NotFis, then
        /// Conemb. A failed block adds its errors but does not stop the blocks after it.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(data.fiscal.io.TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varFilialId = pclsTaskAction.Filial;
                // The channel type gate compares TypeInt with CDRIVE through clsFunction.IsEqual.
                // A mismatch returns early, and the finally block still runs, so the end trace is
                // written and funcReleasePdfFile is still called.
                if (!clsFunction.IsEqual(this.varclsChannel.TypeInt, "CDRIVE"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                // Only outbound channels continue. Any other proposal ends the call with the same
                // empty result as an inactive channel.
                if (!clsFunction.IsEqual(this.varclsChannel.Proposal, "SENDER"))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Configuração de Saída incompleta -------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Arquivo a Processar : {pFilePath}", "funcExecuteAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Obtendo Objeto de Comunicação {this.varclsChannel.CloudDriveOAuthType}", "funcExecuteAsync");
                var clsCloudFactory = new clsCloudDriveFactory();
                // One client, built from the channel's OAuth setup and passed null as its last
                // argument, is reused for all four uploads below.
                var varCloudClient = clsCloudFactory.funcGetClass(this.varclsConfig, this.varclsChannel, this.varclsTracer, pclsTaskAction, null);
                // A non-empty XML file setting enables the XML upload. Unlike the blocks below, it
                // does not check that the file exists first; it sends pFilePath directly.
                if (!clsFunction.IsEmpty(this.varclsChannel.DocOutFisXmlFile))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Enviando arquivo XML para transmissão", "funcExecuteAsync");
                    // For XML, the source file and the file to send are the same path, so
                    // pFilePath is passed twice. The final argument tags the upload type.
                    var clsReturnService = await varCloudClient.funcSendFileAsync(this.varclsChannel.CloudDriveFolderOut, pFilePath, pFilePath, varFilialId, "XML");
                    if (clsReturnService.HasError)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Error : {clsReturnService.funcGetAllMessageResult(true)}", "funcExecuteAsync"); ;
                        varclsReturnFunc.AddRange(clsReturnService);
                    }
                    else
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Arquivo XML enviado para o Cloud Drive", "funcExecuteAsync");
                        // The XML export date is set only after a successful upload. A failure
                        // here adds its errors but does not stop the PDF and EDI blocks.
                        var clsReturnExport = await this.funcSetExportDateAsync(pFilePath, varFilialId, "XML");
                        if (clsReturnExport.HasError)
                        {
                            varclsReturnFunc.AddRange(clsReturnExport);
                        }
                    }
                }
                // The PDF block runs when a PDF file setting is present. funcGetPdfFileNameAsync
                // builds the PDF from the XML and reports its path under the key PDF-FILE.
                if (!clsFunction.IsEmpty(this.varclsChannel.DocOutFisPdfFile))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Gerando arquivo PDF a partir do XML", "funcExecuteAsync");
                    var clsReturnPdf = await funcGetPdfFileNameAsync(pFilePath, varFilialId);
                    // Messages from PDF generation, including warnings and errors, are always
                    // merged into the result.
                    varclsReturnFunc.AddRange(clsReturnPdf);

                    // An empty value, or a path with no file on disk, skips the upload. In that
                    // case the result's error or warning state decides which trace line is
                    // written.
                    var varPdfFile = clsReturnPdf.GetValue("PDF-FILE");
                    var varPdfSent = false;
                    if (!clsFunction.IsEmpty(varPdfFile) && System.IO.File.Exists(varPdfFile))
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Enviando arquivo PDF para transmissão", "funcExecuteAsync");
                        // clsReturnPdf is reused for the upload result. The generation messages
                        // were merged just above, so none of them are lost when it is overwritten.
                        clsReturnPdf = await varCloudClient.funcSendFileAsync(this.varclsChannel.CloudDriveFolderOut, pFilePath, varPdfFile, varFilialId, "PDF");
                        // This flag is the only thing that allows the PDF export date to be set. A
                        // missing file or a failed upload leaves it false.
                        varPdfSent = !clsReturnPdf.HasError;
                        if (clsReturnPdf.HasError)
                        {
                            varclsReturnFunc.AddRange(clsReturnPdf);
                        }
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Arquivo PDF enviado para o Cloud Drive", "funcExecuteAsync");
                    }
                    else if (clsReturnPdf.HasError)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Erro : {clsReturnPdf.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (clsReturnPdf.HasWarning)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Aviso : {clsReturnPdf.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    // Set only when this PDF was uploaded; a failure of another file type does not
                    // stop it. The same rule applies to NotFis and Conemb below.
                    if (varPdfSent)
                    {
                        var clsReturnExport = await funcSetExportDateAsync(pFilePath, varFilialId, "PDF");
                        if (clsReturnExport.HasError)
                        {
                            varclsReturnFunc.AddRange(clsReturnExport);
                        }
                    }
                }
                // NotFis generation reports its file under EDI-FILE rather than PDF-FILE. It is
                // uploaded with the NOTFIS tag, and the same tag is used for its export date.
                if (!clsFunction.IsEmpty(this.varclsChannel.DocOutNotFisFile))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Gerando arquivo EDI NotFis a partir do XML", "funcExecuteAsync");
                    // Follows the same sequence as the PDF block: generate, merge messages, upload
                    // if the file exists, then set the export date only if it was uploaded.
                    var clsReturnEdi = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EdiNotFis);
                    var varEdiSent = false;
                    varclsReturnFunc.AddRange(clsReturnEdi);

                    // The EDI-FILE key is shared by both EDI types. Each block reads it from its
                    // own clsReturnEdi, so NotFis and Conemb values never mix.
                    var varEdiFile = clsReturnEdi.GetValue("EDI-FILE");
                    if (!clsFunction.IsEmpty(varEdiFile) && System.IO.File.Exists(varEdiFile))
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Enviando arquivo EDI Notfis para transmissão", "funcExecuteAsync");
                        clsReturnEdi = await varCloudClient.funcSendFileAsync(this.varclsChannel.CloudDriveFolderOut, pFilePath, varEdiFile, varFilialId, "NOTFIS");
                        varEdiSent = !clsReturnEdi.HasError;
                        if (clsReturnEdi.HasError)
                        {
                            varclsReturnFunc.AddRange(clsReturnEdi);
                        }
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Arquivo EDI Notfis enviado para o Cloud Drive", "funcExecuteAsync");
                    }
                    else if (clsReturnEdi.HasError)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Erro : {clsReturnEdi.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (clsReturnEdi.HasWarning)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Aviso : {clsReturnEdi.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    if (varEdiSent)
                    {
                        var clsReturnExport = await funcSetExportDateAsync(pFilePath, varFilialId, "NOTFIS");
                        if (clsReturnExport.HasError)
                        {
                            varclsReturnFunc.AddRange(clsReturnExport);
                        }
                    }
                }
                // The Conemb block is a copy of the NotFis block. Only the enEdiType value passed
                // to funcGetEdiFileNameAsync and the CONEMB tag differ, so the two blocks must be
                // changed together.
                if (!clsFunction.IsEmpty(this.varclsChannel.DocOutConembFile))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Gerando arquivo EDI Conemb a partir do XML", "funcExecuteAsync");
                    var clsReturnEdi = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EditConemb);
                    var varEdiSent = false;
                    varclsReturnFunc.AddRange(clsReturnEdi);

                    var varEdiFile = clsReturnEdi.GetValue("EDI-FILE");
                    if (!clsFunction.IsEmpty(varEdiFile) && System.IO.File.Exists(varEdiFile))
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Enviando arquivo EDI Conemb para transmissão", "funcExecuteAsync");
                        clsReturnEdi = await varCloudClient.funcSendFileAsync(this.varclsChannel.CloudDriveFolderOut, pFilePath, varEdiFile, varFilialId, "CONEMB");
                        varEdiSent = !clsReturnEdi.HasError;
                        if (clsReturnEdi.HasError)
                        {
                            varclsReturnFunc.AddRange(clsReturnEdi);
                        }
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"--> Arquivo EDI Conemb enviado para o Cloud Drive", "funcExecuteAsync");
                    }
                    else if (clsReturnEdi.HasError)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Erro : {clsReturnEdi.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (clsReturnEdi.HasWarning)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Aviso : {clsReturnEdi.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    if (varEdiSent)
                    {
                        var clsReturnExport = await funcSetExportDateAsync(pFilePath, varFilialId, "CONEMB");
                        if (clsReturnExport.HasError)
                        {
                            varclsReturnFunc.AddRange(clsReturnExport);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the blocks above ends the remaining uploads. Messages already
                // gathered stay in the result, and one error message with code 9999 is added that
                // carries the exception.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsChannel, "Integração via CloudDrive", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                var varMessageText = $"Erro na Integração via CloudDrive. {ex.Message}";
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageText, ex, ""));
            }
            finally
            {
                // Runs on every exit, including the early returns and the catch path, so
                // funcReleasePdfFile is called even when no PDF block ran.
                funcReleasePdfFile();
                this.varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", $"-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            // Callers check HasError on this result. A run with warnings only, or one skipped by
            // the gates, contains no errors.
            return varclsReturnFunc;
        }
    }
}
