/*
 * Pulls files from an FTP-type channel that is set up for receiving and processes them. Each
 * remote file is then deleted or moved according to the processing result and the channel's
 * inbound action. funcExecuteAsync checks the channel, gets a client from ftp.clsFtpFactory and
 * lists Ftp_FolderIn. With action KEEP the listing yields a folder path that goes to
 * funcProcessFolderDataAsync; otherwise the file names go to funcProcessListAsync, which runs
 * funcProcessItemAsync for every name under a semaphore sized from configuration and merges all
 * item messages into one result. Each item is downloaded into the local FtpCache folder, processed
 * by funcProcessFileAsync, handled on the server, and its local copy removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using data.fiscal.io;
using util.fiscal.io;


namespace srv.fiscal.io
{
    public class clsReceiverByFtp : clsAbsInterface, intInterfaceType
    {
        //----------------------------------------------------------

        public clsReceiverByFtp(Configuration pclsConfig,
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

                // Both this check and the Proposal check below end the run with an empty result,
                // so the caller sees no error for a channel that is not an FTP receiver.
                if (!clsFunction.IsEqual(varclsChannel.TypeInt, "FTP"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if (!clsFunction.IsEqual(varclsChannel.Proposal, "RECEIV"))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"-> Configuração de Entrada incompleta -------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"--> Diretório a Processar : {varclsChannel.Ftp_FolderIn}", "funcExecuteAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"--> Obtendo Objeto de Comunicação {varclsChannel.Ftp_Protocol}", "funcExecuteAsync");
                // The factory picks the client from the channel settings. The same client is used
                // for the listing here and for every download, move and delete below.
                var varclsFtpClient = new ftp.clsFtpFactory().funcGetClass(varclsConfig, varclsChannel, varclsTracer);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"--> Obtendo a Lista de arquivos no Diretório : {varclsChannel.Ftp_FolderIn}", "funcExecuteAsync");
                varclsReturnFunc = await varclsFtpClient.funcGetFileListAsync(varclsChannel.Ftp_FolderIn);
                // A failed listing returns its own result, with its error messages, unchanged.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                else
                {
                    // Compared without the third argument that the per-file rules below pass to
                    // IsEqual.
                    if (clsFunction.IsEqual(varclsChannel.Ftp_ActionIn, "KEEP"))
                    {
                        // In this mode the listing result's "Object" value is read as a folder
                        // path string, and an empty value ends the run with the listing result.
                        string varFolderPath = varclsReturnFunc.GetValue("Object");
                        if (clsFunction.IsEmpty(varFolderPath))
                        {
                            return varclsReturnFunc;
                        }
                        else
                        {
                            // The true argument is passed through to funcProcessFolderDataAsync as
                            // it is.
                            varclsReturnFunc = await funcProcessFolderDataAsync(varFolderPath, varFilialId, true);
                        }
                    }
                    else
                    {
                        // Here "Object" is cast to a list of names. A value of another type makes
                        // the cast throw, and the catch below records that as an error.
                        var varFileList = (List<string>)varclsReturnFunc.GetObject("Object");
                        // A null or empty list returns the listing result, so no processing step
                        // runs.
                        if (varFileList == null)
                        {
                            return varclsReturnFunc;
                        }
                        else if (varFileList.Count <= 0)
                        {
                            return varclsReturnFunc;
                        }
                        else
                        {
                            // The merged result for all files replaces the listing result.
                            varclsReturnFunc = await funcProcessListAsync(varclsFtpClient, varFileList, varFilialId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Ftp", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcExecuteAsync");
                string varMsgErr = $"Erro na Integração via Ftp. {ex.Message}";
                // The exception becomes an "E"/"9999" message, and the finally block still logs
                // the end marker.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErr, ex));
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            return varclsReturnFunc;
        }


        //----------------------------------------------------------
        private async System.Threading.Tasks.Task<clsReturn> funcProcessListAsync(ftp.intFtpType pclsFtpClient,
                                                                                  List<string> pFileList,
                                                                                  string pFilialId)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();
            try
            {
                // All items share this one local cache folder, and each item writes to a path
                // named after its own file.
                string varLocalFolder = varclsFileManager.funcGetFolderPath("FtpCache");

                // The worker count comes from configuration and is forced to 1 when parallel mode
                // is off or the setting is empty or zero, so files are then handled one at a time.
                int varParallelThreads = clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
                if (!varclsConfig.IsParallel() || varParallelThreads <= 0)
                {
                    varParallelThreads = 1; // caso não seja paralelo defini o valor para 1
                }
                // With ParallelThreads "4" and parallel mode on, up to four items download and
                // process at once. With parallel mode off the count is 1, and items run one after
                // another.
                var varSemaphore = new System.Threading.SemaphoreSlim(varParallelThreads);

                // implementando com programação paralela
                await System.Threading.Tasks.Task.WhenAll(pFileList.Select(async varObjItem =>
                {
                    clsReturn varclsRetItem = new clsReturn();
                    try
                    {
                        // Select and WhenAll create every item's task at once, and the semaphore
                        // makes all tasks beyond the limit wait here; e.g. ten files with a limit
                        // of four leave six waiting.
                        await varSemaphore.WaitAsync(); // <-- aguarda a liberação do semáforo
                        varclsRetItem = await funcProcessItemAsync(pclsFtpClient,
                                                                   varLocalFolder,
                                                                   varObjItem,
                                                                   pFilialId);
                    }
                    catch (Exception ex)
                    {
                        // An exception from one item is added to the shared result, and the other
                        // items keep running.
                        varclsReturnFunc.AddException(ex);
                    }
                    finally
                    {
                        // Released in finally, so a failing item still frees its slot for a
                        // waiting one.
                        varSemaphore.Release(); // <-- Libera o semaforo
                    }

                    // Items finish on different threads, so merging into the shared result is done
                    // under varObjLock.
                    lock (varObjLock)
                    {
                        // Only the item's messages are copied. If the item threw, varclsRetItem is
                        // still the empty result created above.
                        varclsReturnFunc.AddRange(varclsRetItem.Messages);
                    }
                }));
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Ftp", $"-> Erro {ex.Message} - {ex.StackTrace}", "funcProcessListAsync");
                string varMsgErr = $"Erro na Integração via Ftp. {ex.Message}";
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErr, ex));
            }
            // Returned after WhenAll completes, so the result holds the messages of every item.
            return varclsReturnFunc;

        }


        //---------------------------------------------------------
        private async System.Threading.Tasks.Task<clsReturn> funcProcessItemAsync(ftp.intFtpType pclsFtpClient,
                                                                           string pLocalFolder,
                                                                           string pFileName,
                                                                           string pFilialId)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Directory entries "." and ".." can appear in a listing and are skipped with an
                // empty result.
                if (pFileName.Equals(".") || pFileName.Equals(".."))
                {
                    return varclsReturnFunc;
                }

                // Any name with a directory part is rejected. For "in/a.xml", GetFileName gives
                // "a.xml", which differs, so the name is skipped, while "a.xml" passes. This keeps
                // the local path built below inside the cache folder.
                if (!string.Equals(System.IO.Path.GetFileName(pFileName), pFileName, StringComparison.Ordinal))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"--> Nome de arquivo inválido ignorado : {pFileName}", "funcProcessItemAsync");
                    return varclsReturnFunc;
                }

                // e.g. cache folder "cache" and file "a.xml" give "cache\a.xml", which is then
                // passed through funcFixFilePath.
                string varLocalFileName = pLocalFolder + @"\" + pFileName;
                varLocalFileName = clsFunction.funcFixFilePath(varLocalFileName);

                try
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via Ftp", $"--> Baixando arquivo : {pFileName}", "funcProcessItemAsync");
                    varclsReturnFunc = await pclsFtpClient.funcReceiveFileAsync(varclsChannel.Ftp_FolderIn,
                                                                 varLocalFileName);
                    // A failed download returns here, so the remote file is neither moved nor
                    // deleted and stays in Ftp_FolderIn.
                    if (varclsReturnFunc.HasError)
                    {
                        return varclsReturnFunc;
                    }
                }
                catch (Exception ex)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Ftp", $"-> Arquivo : {pFileName}.Erro {ex.Message} - {ex.StackTrace}", "funcProcessItemAsync");
                    // A thrown download error is logged with the file name and returned as an
                    // "E"/"9999" message, which again leaves the remote file in place.
                    string varMsgErr = $"Erro na Integração via Diretório. {ex.Message}";
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErr, ex));
                    return varclsReturnFunc;
                }
                // Processing runs only when the download succeeded, and its result replaces
                // varclsReturnFunc.
                varclsReturnFunc = await funcProcessFileAsync(varLocalFileName);

                // Read once and used by both branches below for the DELE and KEEP checks.
                string varActionIn = clsFunction.funcGetValue(varclsChannel.Ftp_ActionIn, "");
                // The folder code comes from the processing result. "Zalsaria_Processados" gets
                // special handling, any other non-empty code moves the file into that folder, and
                // an empty code falls through to the action-based rules below.
                string varProcessCodeFolder = funcGetProcessTypeCode(varclsReturnFunc);

                // For this code, action DELE deletes the remote file, and any other action moves
                // it into the Zalsaria_Processados folder.
                if (clsFunction.IsEqual(varProcessCodeFolder, "Zalsaria_Processados", true))
                {
                    if (clsFunction.IsEqual(varActionIn, "DELE", true))
                    {
                        await pclsFtpClient.funcDeleteFileAsync(varclsChannel.Ftp_FolderIn,
                                                                     pFileName);
                    }
                    else
                    {
                        await pclsFtpClient.funcMoveFileAsync(varclsChannel.Ftp_FolderIn,
                                                                     pFileName,
                                                                     varProcessCodeFolder); // processados - moveremos para Caso Exista Processado
                    }
                }
                else if (!clsFunction.IsEmpty(varProcessCodeFolder))
                {
                    // The code itself is the name of the destination folder on the server.
                    await pclsFtpClient.funcMoveFileAsync(varclsChannel.Ftp_FolderIn,
                                                                 pFileName,
                                                                 varProcessCodeFolder);
                }
                else
                {
                    // With no code, DELE and KEEP both delete the remote file, whether or not
                    // processing succeeded.
                    if (clsFunction.IsEqual(varActionIn, "DELE", true))
                    {
                        await pclsFtpClient.funcDeleteFileAsync(varclsChannel.Ftp_FolderIn,
                                                                     pFileName);
                    }
                    else if (clsFunction.IsEqual(varActionIn, "KEEP", true))
                    {
                        await pclsFtpClient.funcDeleteFileAsync(varclsChannel.Ftp_FolderIn,
                                                                         pFileName);
                    }
                    else if (varclsReturnFunc.HasError)
                    {
                        // If the action is neither DELE nor KEEP, failed files go to
                        // Zalsaria_Com_Erro and all others go to Zalsaria_Invalidos.
                        await pclsFtpClient.funcMoveFileAsync(varclsChannel.Ftp_FolderIn, 
                                                                     pFileName,
                                                                     "Zalsaria_Com_Erro"); // Itens Com Erro - Movendo para Caso exista com Erro
                    }
                    else
                    {
                        await pclsFtpClient.funcMoveFileAsync(varclsChannel.Ftp_FolderIn, 
                                                                     pFileName,
                                                                     "Zalsaria_Invalidos"); // Itens Inválidos - Movendo para Caso exista Inválidos
                    }

                }

                try
                {
                    // Runs after the remote file is handled, and errors here are ignored so they
                    // cannot change the item result. If a move or delete throws, the outer catch
                    // is reached first and this copy stays in the cache.
                    if (System.IO.File.Exists(varLocalFileName))
                    {
                        System.IO.File.Delete(varLocalFileName);
                    }
                }
                catch { }


            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via Ftp", $"-> Arquivo : {pFileName}.Erro {ex.Message} - {ex.StackTrace}", "funcProcessItemAsync");
                string varMsgErr = $"Erro na Integração via Ftp. {ex.Message}";
                // The result gathered so far keeps its messages, and this error is added to them.
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMsgErr, ex));
            }
            return varclsReturnFunc;

        }

    }
}
