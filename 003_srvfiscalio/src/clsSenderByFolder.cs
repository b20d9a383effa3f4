/*
 * Delivers the files made from one fiscal XML to a channel's output directory, and removes them
 * again on recycle. funcExecuteAsync first checks that the channel is of type FOLDER and proposal
 * SENDER. It then creates a clsNetworkService for UNC paths that have credentials, and handles
 * XML, PDF, NotFis EDI and Conemb EDI in that order, each only when its channel setting is filled.
 * For each type it asks clsSrvGeral for destination folders and file names, copies through
 * funcCopyFileToDestin, and calls funcSetExportDateAsync once that type's copies succeed.
 * funcRecycleAsync runs the same folder and name lookup for XML and PDF and deletes through
 * funcDeleteFileFromDestin. Every step adds its errors to one clsReturn instead of throwing.
 */
using System;
using System.Collections.Generic;
using util.fiscal.io;
using data.fiscal.io;
using NLog;
using System.IO;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    /// <summary>
    /// Classe para integração das guias em forma de registro em diretório
    /// </summary>
    public class clsSenderByFolder : clsAbsInterface, intInterfaceType
    {
        /// <summary>
        /// Stores the configuration, channel and tracer in fields inherited from clsAbsInterface;
        /// every method below reads them, and nothing here checks them for null.
        /// </summary>
        public clsSenderByFolder(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTracer;
        }

        /// <summary>
        /// Copies every configured output of the XML at pFilePath into the channel's folders and
        /// returns all collected messages; a failure in one document type is recorded and the
        /// remaining types are still tried. Of the task action only Filial is read.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            // Single result shared by every branch below; nested results are merged into it with
            // AddRange.
            clsReturn varclsReturnFunc = new clsReturn();
            // Declared outside the try so the finally block can dispose it when an exception skips
            // the normal disposal further down.
            clsNetworkService varNetworkService = null;

            try
            {
                // Verificar como está configurando o Canal que vai receber o arquivo
                string varFilialId = pclsTaskAction.Filial;
                // Only the exact text FOLDER passes; any other type returns the still empty
                // result, which carries no error, and the finally block still runs.
                if (!varclsChannel.TypeInt.Equals("FOLDER"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                // Verificar se é canal de entrada ou saída
                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    // Channels whose proposal is not SENDER stop here too, again returning an
                    // empty result.
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Configuração de Saída incompleta -------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Inicio ---------------------------------------------------", "funcExecuteAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Arquivo a Processar : " + pFilePath, "funcExecuteAsync");

                // Configura o Objeto
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Definindo o Diretório de Gravação", "funcExecuteAsync");
                // Destination root with a trailing backslash, passed to the clsSrvGeral lookups;
                // the network check below uses the path from funcGetFolderPath instead.
                string varRootDestin = varclsChannel.Folder_FolderOut + "\\";

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Diretório de gravação " + varRootDestin, "funcExecuteAsync");

                string varPathRemotoFisico = clsFunction.funcGetFolderPath(varclsChannel.Folder_FolderOut);

                /// Se a rede não for a C: e tiver um usuário e senha efetua conexão
                if (!clsFunction.IsEmpty(varclsChannel.Folder_UserId))
                {
                    // A connection object is created only when a user id is configured and the
                    // physical path starts with a backslash, as UNC paths like \\server\share do;
                    // local drive paths are written without it.
                    if (varPathRemotoFisico.StartsWith("\\"))
                    {
                        varNetworkService = new clsNetworkService(varPathRemotoFisico, varclsChannel.Folder_UserId, varclsChannel.Folder_Password);
                    }
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Definindo nome do arquivo do diretório", "funcExecuteAsync");

                // Efetua a cópia do arquivo XML caso a configuração seja para XML e exista o arquivo    
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisXmlFile) && !File.Exists(pFilePath))
                {
                    // A configured XML output whose source file is missing is only traced: no
                    // message is added, the XML export date is not set, and the PDF and EDI steps
                    // below still run.
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Arquivo XML não encontrado !!!", "funcExecuteAsync");
                }
                else if (!clsFunction.IsEmpty(varclsChannel.DocOutFisXmlFile))
                {
                    // The lookup can return several folders and the XML is copied into each one;
                    // the empty fourth argument takes the place where funcRecycleAsync passes the
                    // document key.
                    List<string> varListSubFolder = await clsSrvGeral.funcGetFolderPathAsync(varclsChannel, varRootDestin, pFilePath, "", varFilialId, "XML", null);

                    foreach (var varFolder in varListSubFolder)
                    {
                        string varDestItem = varFolder;
                        // Names are fetched again for every folder with identical arguments, so
                        // each folder receives every returned name; for XML both the name source
                        // and the reference path are pFilePath.
                        List<string> varListFile = await clsSrvGeral.funcGetFileNameAsync(varclsChannel, varRootDestin, pFilePath, pFilePath, varFilialId, "XML", null);

                        foreach (var varFile in varListFile)
                        {
                            string Destino = clsFunction.funcFixFilePath(varDestItem + "\\" + varFile);
                            // A failed copy is collected and the loops go on, so one unreachable
                            // folder does not stop copies to the others; existing files with the
                            // same name are overwritten.
                            clsReturn varResultCopy = funcCopyFileToDestin(pFilePath, Destino, "XML");
                            if (varResultCopy.HasError)
                            {
                                varclsReturnFunc.AddRange(varResultCopy);
                            }
                        }
                    }

                    // Atualiza a Data de Saída e Saída Comunicação
                    if (!varclsReturnFunc.HasError)
                    {
                        // At this point the result can only hold XML copy errors, so a single
                        // failed copy to any folder keeps the XML export date from being written.
                        clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "XML");
                        if (varResultWriteMigrationFile.HasError)
                        {
                            varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                        }
                    }
                }

                // Efetua a cópia do arquivo PDF caso a configuração seja para gerar o Pdf
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisPdfFile))
                {
                    // The inherited funcGetPdfFileNameAsync produces the PDF from the XML and
                    // reports the generated file under the PDF-FILE key of its result.
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Gerando arquivo PDF a partir do XML", "funcExecuteAsync");
                    clsReturn varResultPdf = await funcGetPdfFileNameAsync(pFilePath, varFilialId);
                    // Warnings and errors from PDF generation are merged into the result here.
                    varclsReturnFunc.AddRange(varResultPdf);

                    // An empty value or a path not on disk means nothing usable was generated; the
                    // branch then only traces the error or warning already merged above.
                    string varDestItem = varResultPdf.GetValue("PDF-FILE");
                    // Se foi gerado o Pdf copia o arquivo para o diretório de trabalho
                    if (!clsFunction.IsEmpty(varDestItem) && File.Exists(varDestItem))
                    {
                        // This lookup uses the six-argument form, without the key argument the XML
                        // lookup passes, and tags the folders as PDF.
                        List<string> varListSubFolder = await clsSrvGeral.funcGetFolderPathAsync(varclsChannel, varRootDestin, pFilePath, varFilialId, "PDF", null);
                        // Starts true, so when the folder or name list is empty no copy runs and
                        // the PDF export date is still written; any single failed copy clears it.
                        bool varPdfCopied = true;
                        foreach (var varFolder in varListSubFolder)
                        {
                            string varFolderGuid = varFolder;
                            // Names are derived from the generated PDF, with the source XML path
                            // as the reference argument.
                            List<string> varListFile = await clsSrvGeral.funcGetFileNameAsync(varclsChannel, varRootDestin, varDestItem, pFilePath, varFilialId, "PDF", null);

                            foreach (string varFile in varListFile)
                            {
                                string varDestino = clsFunction.funcFixFilePath(varFolderGuid + "\\" + varFile);
                                // Reassigning varResultPdf only replaces the local variable; the
                                // generation messages were already merged earlier.
                                varResultPdf = funcCopyFileToDestin(varDestItem, varDestino, "PDF");
                                if (varResultPdf.HasError)
                                {
                                    varPdfCopied = false;
                                    varclsReturnFunc.AddRange(varResultPdf);
                                }
                            }
                        }

                        // Atualiza a Data de Saída e Saída Comunicação
                        if (varPdfCopied)
                        {
                            // The export date is recorded against the source XML path, not the PDF
                            // path, so every type reports against the same source with a different
                            // type tag.
                            clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "PDF");
                            if (varResultWriteMigrationFile.HasError)
                            {
                                varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                            }
                        }
                    }
                    else if (varResultPdf.HasError)
                    {
                        // Error and warning traces both go out at Info level; the messages
                        // themselves are already in the returned result.
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Erro : " + varResultPdf.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                    else if (varResultPdf.HasWarning)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Aviso : " + varResultPdf.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                }

                // Efetua a cópia do arquivo EDI NotFis caso a configuração seja para gerar o EDI NotFis
                if (!clsFunction.IsEmpty(varclsChannel.DocOutNotFisFile))
                {
                    // NotFis repeats the PDF pattern: generate with funcGetEdiFileNameAsync, read
                    // the EDI-FILE key, copy into every folder, and set the NOTFIS export date
                    // only if no copy failed.
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Gerando arquivo EDI NotFis a partir do XML", "funcExecuteAsync");
                    clsReturn varResultEdi = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EdiNotFis);
                    varclsReturnFunc.AddRange(varResultEdi);

                    string varDestItem = varResultEdi.GetValue("EDI-FILE");
                    // Se foi gerado o EDI copia o arquivo para o diretório de trabalho
                    if (!clsFunction.IsEmpty(varDestItem) && File.Exists(varDestItem))
                    {
                        List<string> varListSubFolder = await clsSrvGeral.funcGetFolderPathAsync(varclsChannel, varRootDestin, pFilePath, varFilialId, "NOTFIS", null);
                        // Like the PDF flag this starts true, so an empty folder or name list
                        // still sets the export date.
                        bool varNotFisCopied = true;

                        foreach (var varFolder in varListSubFolder)
                        {
                            string varFolderGuid = varFolder;
                            // The generated EDI file supplies the names and pFilePath is the
                            // reference path, matching the PDF lookup.
                            List<string> varListFile = await clsSrvGeral.funcGetFileNameAsync(varclsChannel, varRootDestin, varDestItem, pFilePath, varFilialId, "NOTFIS", null);
                            foreach (var varFile in varListFile)
                            {
                                string varDestino = clsFunction.funcFixFilePath(varFolderGuid + "\\" + varFile);
                                varResultEdi = funcCopyFileToDestin(varDestItem, varDestino, "NOTFIS");
                                if (varResultEdi.HasError)
                                {
                                    varNotFisCopied = false;
                                    varclsReturnFunc.AddRange(varResultEdi);
                                }
                            }
                        }

                        // Atualiza a Data de Saída e Saída Comunicação
                        if (varNotFisCopied)
                        {
                            // NOTFIS is gated only by its own flag, so it is written even when the
                            // XML or PDF steps before it failed.
                            clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "NOTFIS");
                            if (varResultWriteMigrationFile.HasError)
                            {
                                varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                            }
                        }
                    }
                    else if (varResultEdi.HasError)
                    {
                        // Reached only when no EDI file exists; the error was already merged by
                        // the AddRange above, so this just traces it.
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Erro : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                    else if (varResultEdi.HasWarning)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Aviso : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                }

                // Efetua a cópia do arquivo EDI Conemb caso a configuração seja para gerar o EDI Conemb
                if (!clsFunction.IsEmpty(varclsChannel.DocOutConembFile))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Gerando arquivo EDI Conemb a partir do XML", "funcExecuteAsync");
                    // Conemb generation is a separate call with its own result, so its EDI-FILE
                    // value cannot be confused with the NotFis one even though the key is the
                    // same.
                    clsReturn varResultEdi = await funcGetEdiFileNameAsync(pFilePath, varFilialId, enEdiType.EditConemb);
                    varclsReturnFunc.AddRange(varResultEdi);

                    string varDestItem = varResultEdi.GetValue("EDI-FILE");
                    // Se foi gerado o EDI copia o arquivo para o diretório de trabalho
                    if (!clsFunction.IsEmpty(varDestItem) && File.Exists(varDestItem))
                    {
                        List<string> varListSubFolder = await clsSrvGeral.funcGetFolderPathAsync(varclsChannel, varRootDestin, pFilePath, varFilialId, "CONEMB", null);
                        // Same rule as the other flags: starts true and is cleared by any failed
                        // copy.
                        bool varConembCopied = true;

                        foreach (string varFolder in varListSubFolder)
                        {
                            string varFolderGuid = varFolder;
                            List<string> varListFile = await clsSrvGeral.funcGetFileNameAsync(varclsChannel, varRootDestin, varDestItem, pFilePath, varFilialId, "CONEMB", null);
                            foreach (string varFile in varListFile)
                            {
                                string destino = clsFunction.funcFixFilePath(varFolderGuid + "\\" + varFile);
                                varResultEdi = funcCopyFileToDestin(varDestItem, destino, "CONEMB");
                                if (varResultEdi.HasError)
                                {
                                    varConembCopied = false;
                                    varclsReturnFunc.AddRange(varResultEdi);
                                }
                            }
                        }

                        // Atualiza a Data de Saída e Saída Comunicação
                        if (varConembCopied)
                        {
                            // CONEMB tag; like the others it is recorded against the source XML
                            // path.
                            clsReturn varResultWriteMigrationFile = await funcSetExportDateAsync(pFilePath, varFilialId, "CONEMB");
                            if (varResultWriteMigrationFile.HasError)
                            {
                                varclsReturnFunc.AddRange(varResultWriteMigrationFile);
                            }
                        }
                    }
                    else if (varResultEdi.HasError)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Erro : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                    else if (varResultEdi.HasWarning)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Aviso : " + varResultEdi.funcGetAllMessageResult(true), "funcExecuteAsync");
                    }
                }

                // Disposing here and setting the variable to null lets the finally block skip a
                // second Dispose on the normal path.
                if (varNetworkService != null)
                {
                    varNetworkService.Dispose();
                    varNetworkService = null;
                }
            }
            catch (Exception ex)
            {
                // Any exception not handled by the helpers ends the remaining types and becomes
                // one E/9999 message; it is not rethrown, so the caller sees it only through the
                // returned result.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Diretório", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessageReturn = "Erro na Integração via Diretório. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageReturn, ex, ""));

            }
            finally
            {
                // Runs on every exit, including the early returns for an inactive or non-sender
                // channel, so the inherited PDF release is called even when no PDF was made.
                funcReleasePdfFile();
                if (varNetworkService != null)
                {
                    varNetworkService.Dispose();
                    varNetworkService = null;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Deletes the XML and PDF copies of a document from the channel's output folders, finding
        /// them by the document key rather than a real source file; EDI outputs are not handled in
        /// this method.
        /// </summary>
        public async Task<clsReturn> funcRecycleAsync(Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsNetworkService varNetworkService = null;

            try
            {
                // Verificar como está configurando o Canal que vai receber o arquivo
                string varFilialId = pclsDoc.Filial;
                if (!varclsChannel.TypeInt.Equals("FOLDER"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "-> Inativa --------------------------------------------------- ", "funcRecycleAsync");
                    return varclsReturnFunc;
                }

                // Verificar se é canal de entrada ou saída
                if (!varclsChannel.Proposal.Equals("SENDER"))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "-> Configuração de Saída incompleta -------------------------- ", "funcRecycleAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "-> Inicio ---------------------------------------------------", "funcRecycleAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "--> Definindo o Diretório de Leitura", "funcRecycleAsync");
                string varRootDestin = varclsChannel.Folder_FolderOut + "\\";

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "--> Diretório de Leitura " + varRootDestin, "funcRecycleAsync");

                string varPathRemotoFisico = clsFunction.funcGetFolderPath(varclsChannel.Folder_FolderOut);

                /// Se a rede não for a C: e tiver um usuário e senha efetua conexão
                if (!clsFunction.IsEmpty(varclsChannel.Folder_UserId))
                {
                    if (varPathRemotoFisico.StartsWith("\\"))
                    {
                        varNetworkService = new clsNetworkService(varPathRemotoFisico, varclsChannel.Folder_UserId, varclsChannel.Folder_Password);
                    }
                }

                var varFilePath = "";
                // Efetua a exclusão do arquivo XML caso a configuração seja para XML 
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisXmlFile))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "--> Definindo nome do arquivo XML no diretório", "funcRecycleAsync");

                    // The C:\TEMP path only feeds the key and extension to the name lookups; this
                    // method never opens it. For example, key 123 gives C:\TEMP\123.xml.
                    varFilePath = @"C:\TEMP\" + pclsDoc.Chave + ".xml";

                    List<string> varListSubFolder = await clsSrvGeral.funcGetFolderPathAsync(varclsChannel, varRootDestin, varFilePath, pclsDoc.Chave, varFilialId, "XML", null);
                    foreach (var varFolder in varListSubFolder)
                    {
                        string varFolderGuid = varFolder;
                        List<string> varListFile = await clsSrvGeral.funcGetFileNameAsync(varclsChannel, varRootDestin, varFilePath, pclsDoc.Chave, varFilialId, "XML", null);

                        foreach (var varFile in varListFile)
                        {
                            string varDestino = clsFunction.funcFixFilePath(varFolderGuid + "\\" + varFile);
                            // A file that is already gone is not an error, so recycling the same
                            // document twice adds no messages; a failed delete is recorded and the
                            // loop goes on.
                            clsReturn varResultImp = funcDeleteFileFromDestin(varDestino, "XML");
                            if (varResultImp.HasError)
                            {
                                varclsReturnFunc.AddRange(varResultImp);
                            }
                        }
                    }
                }

                // Efetua a exclusão do arquivo PDF caso a configuração seja para gerar o Pdf
                if (!clsFunction.IsEmpty(varclsChannel.DocOutFisPdfFile))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "--> Definindo nome do arquivo PDF no diretório", "funcRecycleAsync");

                    // The same variable is reused with the .pdf extension so the PDF lookups
                    // derive PDF names from the same key.
                    varFilePath = @"C:\TEMP\" + pclsDoc.Chave + ".pdf";

                    List<string> varListSubFolder = await clsSrvGeral.funcGetFolderPathAsync(varclsChannel, varRootDestin, varFilePath, pclsDoc.Chave, varFilialId, "PDF", null);
                    foreach (var varFolder in varListSubFolder)
                    {
                        string varFolderGuid = varFolder;
                        List<string> varListFile = await clsSrvGeral.funcGetFileNameAsync(varclsChannel, varRootDestin, varFilePath, pclsDoc.Chave, varFilialId, "PDF", null);

                        foreach (var varFile in varListFile)
                        {
                            string varDestino = clsFunction.funcFixFilePath(varFolderGuid + "\\" + varFile);
                            clsReturn varResultImp = funcDeleteFileFromDestin(varDestino, "PDF");
                            if (varResultImp.HasError)
                            {
                                varclsReturnFunc.AddRange(varResultImp);
                            }
                        }
                    }
                }

                if (varNetworkService != null)
                {
                    varNetworkService.Dispose();
                    varNetworkService = null;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the remaining deletes and is returned as one E/9999 message;
                // files already deleted stay deleted.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Reciclagem via Diretório", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcRecycleAsync");
                string varMessageReturn = "Erro na Reciclagem via Diretório. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageReturn, ex, ""));

            }
            finally
            {
                if (varNetworkService != null)
                {
                    varNetworkService.Dispose();
                    varNetworkService = null;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "-> Fim ------------------------------------------------------- ", "funcRecycleAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Copies one file with overwrite enabled, so an existing destination is replaced. Any
        /// exception, such as a missing source file or destination directory, is traced and
        /// returned as an E/9999 message instead of propagating. pFileExt is used only in trace
        /// text.
        /// </summary>
        public clsReturn funcCopyFileToDestin(string pFileSource, string pFileDestin, string pFileExt)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Arquivo de gravação " + pFileDestin, "funcCopyFileToDestin");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Copiando arquivo " + pFileExt + " para o diretório de destino", "funcCopyFileToDestin");

                File.Copy(pFileSource, pFileDestin, true);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Diretório", "--> Arquivo " + pFileExt + " copiado de [ " + pFileSource + " ] para [ " + pFileDestin + " ]", "funcCopyFileToDestin");
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Diretório", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcCopyFileToDestin");

                string varMessageReturn = "Erro na Integração via Diretório. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageReturn, ex, ""));
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Deletes one file and returns an empty result when there is nothing to delete. pFileExt
        /// is used only in trace text, and exceptions such as denied access or a file in use become
        /// an E/9999 message.
        /// </summary>
        public clsReturn funcDeleteFileFromDestin(string pFileDestin, string pFileExt)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "--> Arquivo de gravação " + pFileDestin, "funcDeleteFileFromDestin");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Reciclagem via Diretório", "--> Excluindo arquivo " + pFileExt + " do diretório de destino", "funcDeleteFileFromDestin");

                // Se não existir Arquivo no diretório encerra a função
                if (!File.Exists(pFileDestin)) { return varclsReturnFunc; }

                File.Delete(pFileDestin);

            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Reciclagem via Diretório", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcDeleteFileFromDestin");

                string varMessageReturn = "Erro na Reciclagem via Diretório. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessageReturn, ex, ""));
            }

            return varclsReturnFunc;
        }
    }
}
