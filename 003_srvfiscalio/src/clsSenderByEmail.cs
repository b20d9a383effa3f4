/*
 * When the channel is an EMAIL sender, sends one fiscal XML file and the PDF, EDI NotFis and EDI
 * Conemb files generated from it as attachments of a single e-mail. Each type is included only
 * when its channel setting is not empty and its file exists, and a string of type names is built
 * alongside the attachment list. After the send, funcSetExportDateAsync marks each attached type
 * in order and stops at the first failed mark. No type is marked when the send itself failed, and
 * the finally block calls funcReleasePdfFile on every exit.
 */
using System;
using System.Collections.Generic;
using data.fiscal.io;
using util.fiscal.io;


namespace srv.fiscal.io
{
    public class clsSenderByEmail : clsAbsInterface, intInterfaceType
    {
        //----------------------------------------------------------

        public clsSenderByEmail(Configuration pclsConfig,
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

                // These are ordinal, case-sensitive checks, as in the other senders, and a
                // mismatch returns an empty result without error.
                if (!varclsChannel.TypeInt.Equals("EMAIL"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Configuração de Saída incompleta -------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"--> Arquivo a Processar : {pFilePath}", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"--> Obtendo Objeto de Comunicação {varclsChannel.Email_Protocol}", "funcExecuteAsync");
                // The client is created before any attachment is checked, with the task action and
                // a null last argument.
                var varclsEmailClient = new email.clsEmailFactory().funcGetClass(varclsConfig, varclsChannel, varclsTracer, pclsTaskAction, null);
                var varFileList = new List<string>();
                var varFileType = string.Empty;

                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisXmlFile))
                {
                    // A configured but missing XML ends the run before anything is generated or
                    // sent.
                    if (System.IO.File.Exists(pFilePath))
                    {
                        varFileList.Add(pFilePath);
                        // Each type name is appended followed by ", ", the separator later given
                        // to funcClearEnd.
                        varFileType = "XML, ";
                    }
                    else
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"--> Arquivo XML não encontrado !!!", "funcExecuteAsync");
                        return varclsReturnFunc;
                    }
                }

                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisPdfFile))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Diretório", $"--> Gerando arquivo PDF a partir do XML", "funcExecuteAsync");
                    // Generation uses pFilePath even when the XML type is not configured, so a
                    // channel can attach only derived files.
                    clsReturn varclsReturnPdf = await funcGetPdfFileNameAsync(pFilePath, varFilialId);
                    // Generation messages, warnings included, go into the result whether or not a
                    // file is attached.
                    varclsReturnFunc.AddRange(varclsReturnPdf);
                    var varPdfFile = varclsReturnPdf.GetValue("PDF-FILE");
                    // A type without a file is left out of both lists and is only logged; the
                    // e-mail still goes out with the other attachments.
                    if (!clsFunction.IsEmpty(varPdfFile) && System.IO.File.Exists(varPdfFile))
                    {
                        varFileList.Add(varPdfFile);
                        varFileType += "PDF, ";
                    }
                    else if (varclsReturnPdf.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Erro : {varclsReturnPdf.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (varclsReturnPdf.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Aviso : {varclsReturnPdf.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                }

                if (!clsFunction.IsEmpty(varclsChannel.DocOutNotFisFile))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Diretório", $"--> Gerando arquivo EDI NotFis a partir do XML", "funcExecuteAsync");
                    var varclsReturnNotFis = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EdiNotFis);
                    varclsReturnFunc.AddRange(varclsReturnNotFis);
                    var varNotFisFile = varclsReturnNotFis.GetValue("EDI-FILE");
                    if (!clsFunction.IsEmpty(varNotFisFile) && System.IO.File.Exists(varNotFisFile))
                    {
                        varFileList.Add(varNotFisFile);
                        varFileType += "EDI NotFis, ";
                    }
                    else if (varclsReturnNotFis.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Erro : {varclsReturnNotFis.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (varclsReturnNotFis.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Aviso : {varclsReturnNotFis.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                }

                if (!clsFunction.IsEmpty(varclsChannel.DocOutConembFile))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Diretório", $"--> Gerando arquivo EDI Conemb a partir do XML", "funcExecuteAsync");
                    var varclsReturnConemb = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EditConemb);
                    varclsReturnFunc.AddRange(varclsReturnConemb);
                    var varConembFile = varclsReturnConemb.GetValue("EDI-FILE");
                    if (!clsFunction.IsEmpty(varConembFile) && System.IO.File.Exists(varConembFile))
                    {
                        varFileList.Add(varConembFile);
                        varFileType += "EDI Conemb, ";
                    }
                    else if (varclsReturnConemb.HasError)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Erro : {varclsReturnConemb.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                    else if (varclsReturnConemb.HasWarning)
                    {
                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Aviso : {varclsReturnConemb.funcGetAllMessageResult(true)}", "funcExecuteAsync");
                    }
                }
                varFileType = clsFunction.funcClearEnd(varFileType, ", ");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"--> Enviando arquivos(s) {varFileType} por e-mail", "funcExecuteAsync");
                // With no attachments, nothing is sent and no export mark is set. The generation
                // messages stay in the result.
                if (varFileList.Count == 0)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"--> Arquivo {pFilePath} não gerou lista de arquivos nos formatos escolhidos({varFileType}).", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                // One call sends every attachment, so the send succeeds or fails for all types
                // together.
                var varclsReturnEmail = await varclsEmailClient.funcSendFileAsync(varFilialId, varFileList, varFileType);
                if (varclsReturnEmail.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnEmail);
                }
                // Written whether or not the send reported an error.
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"--> Arquivos {varFileType} enviado para o e-mail [ {varclsChannel.Email_MailBox} ]", "funcExecuteAsync");
                // Turns the type names into export codes. For example, "XML, PDF, EDI NotFis"
                // becomes "XML, PDF,  NOTFIS" after ToUpper and removing "EDI". The split then
                // gives "XML", " PDF" and "  NOTFIS", which Trim below reduces to XML, PDF and
                // NOTFIS.
                var varFileTypeArray = varFileType.ToUpper().Replace("EDI", "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Starts as the send outcome, so a failed send skips every mark.
                var varHasSendError = varclsReturnEmail.HasError;
                foreach (var varFileTypeItem in varFileTypeArray)
                {
                    if (!varHasSendError)
                    {
                        // seta o campo de exportado.
                        var varclsReturnExp = await funcSetExportDateAsync(pFilePath, varFilialId, varFileTypeItem.Trim());
                        if (varclsReturnExp.HasError)
                        {
                            // Set on the first failed mark, so later types in the list are not
                            // marked. For example, if PDF fails, NOTFIS is skipped while XML stays
                            // marked.
                            varHasSendError = true;
                            varclsReturnFunc.AddRange(varclsReturnExp);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Email", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                string varMsgErr = $"Erro na Integração via Email. {ex.Message}";
                // The exception becomes an "E"/"9999" message, and funcReleasePdfFile still runs
                // in finally.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErr, ex));
            }
            finally
            {
                funcReleasePdfFile();
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Email", $"-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;

        }


    }
}
