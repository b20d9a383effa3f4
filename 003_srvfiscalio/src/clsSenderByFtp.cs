/*
 * Sends the outputs of one fiscal XML to an FTP server through an intFtpType client obtained from
 * clsFtpFactory. funcExecuteAsync first checks that the channel is of type FTP and proposal
 * SENDER. It then handles XML, PDF, NotFis EDI and Conemb EDI in that order, each only when its
 * channel setting is filled. The XML is uploaded as it is; the other types are first generated by
 * inherited helpers, which report the file under the PDF-FILE or EDI-FILE key, and then uploaded
 * to Ftp_FolderOut. After each successful upload funcSetExportDateAsync records that type against
 * the source XML, and all messages gather in one clsReturn.
 */
using System;
using System.Collections.Generic;
using util.fiscal.io;
using data.fiscal.io;
using System.IO;
using NLog;
using srv.fiscal.io.ftp;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe para integração via FTP
    /// </summary>
    public class clsSenderByFtp : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// Same field setup as the folder sender; every member reads the inherited config, channel
        /// and tracer, and none of them is checked for null.
        /// </summary>
        public clsSenderByFtp(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        /// <summary>
        /// Uploads each configured output of pFilePath and returns all collected messages; a
        /// failure in one type does not stop the next. Of the task action only Filial is read, and
        /// no network credentials are handled here.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Verificar como está configurando o Canal que vai receber o arquivo
                string varFilialId = pclsTaskAction.Filial;
                // Only the exact text FTP passes; any other type returns the still empty result
                // after tracing, and the finally block still runs.
                if (!varclsChannel.TypeInt.Equals("FTP"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                // Verificar se é canal de entrada ou saída
                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    // Channels whose proposal is not SENDER also return the empty result, which
                    // carries no error.
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Configuração de Saída incompleta -------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo a Processar : " + pFilePath, "funcExecuteAsync");

                // Configura o Objeto de Comunicação
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Obtendo Objeto de Comunicação " + varclsChannel.Ftp_Protocol, "funcExecuteAsync");

                // One client instance is created per call and reused for all four uploads below.
                intFtpType varclsFtpClient = new clsFtpFactory().funcGetClass(varclsConfig, varclsChannel, varclsTracer);

                // Efetua o envio do XML para o Ftp
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisXmlFile))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Enviando arquivo XML para transmissão", "funcExecuteAsync");

                    // For XML the source file itself is uploaded; for the other types the original
                    // XML path is still passed second, for the folder tags; the name comes from the file sent.
                    clsReturn varResultFtpSendFile = await varclsFtpClient.funcSendFileAsync(varclsChannel.Ftp_FolderOut, pFilePath, pFilePath, varFilialId, "XML");

                    // On failure the XML export date is not written, but the PDF and EDI types are
                    // still attempted.
                    if (varResultFtpSendFile.HasError)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Api Ftp", "-> Error : " + varResultFtpSendFile.funcGetAllMessageResult(true), "funcExecuteAsync");
                        varclsReturnFunc.AddRange(varResultFtpSendFile);
                    }
                    else
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo XML enviado para o Servidor FTP", "funcExecuteAsync");

                        // Atualiza a Data de Saída e Saída Comunicação
                        clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "XML");
                        if (varResultWriteMigrationFile.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                        }
                    }
                }

                // Efetua o envio do PDF para o Ftp
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisPdfFile))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Gerando arquivo PDF a partir do XML", "funcExecuteAsync");
                    // Generation messages, errors and warnings alike, are merged right away, so
                    // they reach the caller even when no file is produced.
                    clsReturn varResultPdf = await funcGetPdfFileNameAsync(pFilePath, varFilialId);
                    varclsReturnFunc.AddRange(varResultPdf);

                    // Se foi gerado o Pdf envia o Pdf para o Ftp
                    string varDestItem = varResultPdf.GetValue("PDF-FILE");
                    // Starts false, unlike the folder sender's flags, so the PDF export date is
                    // written only after an upload was attempted and returned no error.
                    bool varPdfSent = false;
                    if (!clsFunction.IsEmpty(varDestItem) && File.Exists(varDestItem))
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Enviando arquivo PDF para transmissão", "funcExecuteAsync");

                        varResultPdf = await varclsFtpClient.funcSendFileAsync(varclsChannel.Ftp_FolderOut, pFilePath, varDestItem, varFilialId, "PDF");
                        // Success is judged from the upload result alone; warnings from the upload
                        // are not merged, only errors are.
                        varPdfSent = !varResultPdf.HasError;

                        if (varResultPdf.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultPdf);
                        }

                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo PDF enviado para o Servidor FTP", "funcExecuteAsync");
                    }
                    else if (varResultPdf.HasError)
                    {
                        // Reached when generation produced no usable file; the error was already
                        // merged above, so this only adds an Info-level trace.
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Erro : " + varResultPdf.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                    else if (varResultPdf.HasWarning)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Aviso : " + varResultPdf.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }

                    // Atualiza a Data de Saída e Saída Comunicação
                    if (varPdfSent)
                    {
                        // PDF tag, recorded against the source XML path like every other type.
                        clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "PDF");
                        if (varResultWriteMigrationFile.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                        }
                    }
                }

                // Efetua o envio do arquivo EDI NotFis para o Ftp
                if (!clsFunction.IsEmpty(varclsChannel.DocOutNotFisFile))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Gerando arquivo EDI NotFis a partir do XML", "funcExecuteAsync");
                    clsReturn varResultEdi = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EdiNotFis);
                    // Stays false unless the upload below runs and returns no error, so a missing
                    // EDI file never sets the NOTFIS export date.
                    bool varNotFisSent = false;
                    varclsReturnFunc.AddRange(varResultEdi);

                    // Se foi gerado o EDI envia o EDI para o Ftp
                    string varDestItem = varResultEdi.GetValue("EDI-FILE");
                    if (!clsFunction.IsEmpty(varDestItem) && File.Exists(varDestItem))
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Enviando arquivo EDI Notfis para transmissão", "funcExecuteAsync");

                        // Same upload call as for PDF, with the generated EDI file third and the
                        // NOTFIS tag.
                        varResultEdi = await varclsFtpClient.funcSendFileAsync(varclsChannel.Ftp_FolderOut, pFilePath, varDestItem, varFilialId, "NOTFIS");
                        varNotFisSent = !varResultEdi.HasError;

                        if (varResultEdi.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultEdi);
                        }

                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo EDI Notfis enviado para o Servidor FTP", "funcExecuteAsync");
                    }
                    else if (varResultEdi.HasError)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Erro : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                    else if (varResultEdi.HasWarning)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Aviso : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }

                    // Atualiza a Data de Saída e Saída Comunicação
                    if (varNotFisSent)
                    {
                        // NOTFIS depends only on its own upload, so it is written even when the
                        // XML or PDF steps failed.
                        clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "NOTFIS");
                        if (varResultWriteMigrationFile.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                        }
                    }
                }

                // Efetua o envio do arquivo EDI Conemb para o Ftp
                if (!clsFunction.IsEmpty(varclsChannel.DocOutConembFile))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Gerando arquivo EDI Conemb a partir do XML", "funcExecuteAsync");
                    // Conemb generation runs even when NotFis failed, since each block looks only
                    // at its own channel setting and results.
                    clsReturn varResultEdi = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EditConemb);
                    bool varConembSent = false;
                    varclsReturnFunc.AddRange(varResultEdi);

                    // Se foi gerado o EDI envia o EDI para o Ftp
                    string varDestItem = varResultEdi.GetValue("EDI-FILE");
                    if (!clsFunction.IsEmpty(varDestItem) && File.Exists(varDestItem))
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Enviando arquivo EDI Conemb para transmissão", "funcExecuteAsync");

                        // Same upload call with the generated Conemb file and the CONEMB tag.
                        varResultEdi = await varclsFtpClient.funcSendFileAsync(varclsChannel.Ftp_FolderOut, pFilePath, varDestItem, varFilialId, "CONEMB");
                        varConembSent = !varResultEdi.HasError;

                        if (varResultEdi.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultEdi);
                        }

                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo EDI Conemb enviado para o Servidor FTP", "funcExecuteAsync");
                    }
                    else if (varResultEdi.HasError)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Erro : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                    else if (varResultEdi.HasWarning)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Aviso : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }

                    // Atualiza a Data de Saída e Saída Comunicação
                    if (varConembSent)
                    {
                        // Last export date of the run; like the others it is recorded against the
                        // source XML path.
                        clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "CONEMB");
                        if (varResultWriteMigrationFile.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the factory or any upload ends all remaining types and is
                // returned as one E/9999 message, not rethrown.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessageReturn = "Erro na Integração via Ftp. " + ex.Message;

                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageReturn, ex, ""));
            }
            finally
            {
                // Called on every exit, including the early returns for an inactive or non-sender
                // channel.
                funcReleasePdfFile();
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }
    }
}
