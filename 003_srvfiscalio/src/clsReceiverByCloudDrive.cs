/*
 * Reads fiscal files from a cloud drive folder for a receiving channel, passes each file to the
 * shared file processing, then moves or deletes it according to the outcome. funcExecuteAsync gets
 * a drive client from the factory and starts at the channel's input folder.
 * funcProcessMainFolderAsync re-lists that folder until it is empty and hands each batch to
 * funcProcessFileListAsync, which runs funcProcessFileItemAsync for every file under a concurrency
 * limit taken from configuration. When the channel's subfolder setting is not empty,
 * funcProcessSubFolderListAsync then recurses into each child folder that is not a result folder.
 */
using System;
using util.fiscal.io;
using ut=util.fiscal.io;
using data.fiscal.io;
using Channel = data.fiscal.io.Channel;
using NLog;
using System.Threading.Tasks;
using srv.fiscal.io.clouddrive;
using System.Collections.Generic;
using Microsoft.Graph;
using System.Linq;
using System.IO;

namespace srv.fiscal.io {
    public class clsReceiverByCloudDrive : clsAbsInterface, intInterfaceType {
        public clsReceiverByCloudDrive(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer)
        {
            varclsConfig  = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer  = pclsTracer;
        }

        /// <summary>
        /// A channel that is not of type CDRIVE, or not set up to receive, returns an empty result
        /// after a trace entry. The closing trace in finally runs on every path.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaskAction, string pFilePath)
        {
            clsReturn varclsReturnFunc  = new clsReturn();
            try
            {
                if(!varclsChannel.TypeInt.IsEqual("CDRIVE")) {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Inativa --------------------------------------------------- ", "funcExecuteAsync");
                    return varclsReturnFunc;
                }

                if(!varclsChannel.Proposal.IsEqual("RECEIV")) {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Configuração de Entrada incompleta -------------------------- ","funcExecuteAsync");
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Inicio --------------------------------------------------- ", "funcExecuteAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Obtendo Objeto de Comunicação " + varclsChannel.CloudDriveOAuthType, "funcExecuteAsync");

                clsCloudDriveFactory clsCloudClient     = new clsCloudDriveFactory();
                // The client returned here is used for every list, download, move and delete
                // below, including those in subfolders.
                var varOClient = clsCloudClient.funcGetClass(varclsConfig, varclsChannel, varclsTracer, pclsTaskAction, null);

                clsReturn varCldRetGetList = await funcProcessMainFolderAsync(varOClient, varclsChannel.CloudDriveFolderIn);
                if(varCldRetGetList.HasError) {
                    varclsReturnFunc.AddRange(varCldRetGetList);
                }
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via CloudDrive", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcExecuteAsync");
                string varMessage = "Erro na Integração via CloudDrive. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            finally {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim ------------------------------------------------------- ", "funcExecuteAsync");
            }
            
            return varclsReturnFunc;
        }
        
        /// <summary>
        /// Re-lists the folder until it comes back empty, because each processed file is moved or
        /// deleted out of it. A file that could not be moved or deleted ends the loop with the error.
        /// </summary>
        private async Task<clsReturn> funcProcessMainFolderAsync(intCloudDriveType pclsCloudClient, string pFolderPath)
        {
            clsReturn varclsReturnFunc      = new clsReturn();
            try
            {
                bool varExitLoop = false;
                while(!varExitLoop) {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Obtendo a Lista de Arquivos ...", "funcProcessMainFolderAsync");
                    // Each pass lists the folder again; a list error is copied in and ends the
                    // loop.
                    clsReturn varCldRetGetList = await pclsCloudClient.funcGetFileListAsync(pFolderPath);
                    if(varCldRetGetList.HasError) {
                        varclsReturnFunc.AddRange(varCldRetGetList);
                    }
                    if(varclsReturnFunc.HasError) {
                        varExitLoop = true;
                        break;
                    }

                    // A null or empty list means the folder has nothing left, and the loop ends
                    // without error.
                    List<DriveItem> varDriveItemList = (List<DriveItem>)varCldRetGetList.GetObject("Object");
                    if(varDriveItemList == null) {
                        varExitLoop = true;
                        break;
                    }

                    // Verificacao de arquivos
                    if(varDriveItemList.Count <=0) {
                        varExitLoop = true;
                        break;
                    }

                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Processando a Lista de Arquivos ...", "funcProcessMainFolderAsync");
                    // Errors from a batch end the loop before the folder is listed again.
                    clsReturn varclsRetItem = await funcProcessFileListAsync(pclsCloudClient, pFolderPath, varDriveItemList);
                    if(varclsRetItem.HasError) {
                        varclsReturnFunc.AddRange(varclsRetItem);
                    }
                    if(varclsReturnFunc.HasError) {
                        varExitLoop = true;
                        break;
                    }
                }

                if(varclsReturnFunc.HasError) 
                    return varclsReturnFunc;

                // Subfolders are visited only after this folder is empty and error-free, and only
                // when the channel's subfolder setting is not empty. Each subfolder goes through
                // this same method, so the walk goes depth-first down the whole tree.
                if(varclsChannel.CloudDriveSubDirIn.IsEmpty()) {
                    return varclsReturnFunc;
                }

                // Sub-Diretorios houver
                clsReturn varclsRetSubFolder = await funcProcessSubFolderListAsync(pclsCloudClient, pFolderPath);;
                if(varclsRetSubFolder.HasError) {
                    varclsReturnFunc.AddRange(varclsRetSubFolder);
                }
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via CloudDrive", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessMainFolderAsync");
                string varMessage = "Erro na Integração via CloudDrive. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            
            return varclsReturnFunc;
        }

        /// <summary>
        /// Starts a task for every file in the batch, with a semaphore holding all but the allowed
        /// number back, and merges the messages of every file into one result.
        /// </summary>
        private async Task<clsReturn> funcProcessFileListAsync(intCloudDriveType pclsCloudClient, string pFolderPath, List<DriveItem> pDriveItemList)
        {
            System.Threading.SemaphoreSlim varSemaphore;
            clsReturn varclsReturnFunc      = new clsReturn();
            try
            {
                // A parallel count that does not convert to a positive number, or parallel mode
                // off, processes the files one at a time.
                int varIntParallelThreads   = clsFunction.funcConvStrToInt(varclsConfig.ParallelThreads);
                if(!varclsConfig.IsParallel() || varIntParallelThreads <= 0)
                    varIntParallelThreads   = 1;

                // With a limit of 1 the files run strictly one after another. With a limit of 4
                // and ten files, four download and process while the other six wait on the
                // semaphore.
                varSemaphore                = new System.Threading.SemaphoreSlim(varIntParallelThreads);
                await System.Threading.Tasks.Task.WhenAll(pDriveItemList.Select(async varObjItem => {
                    clsReturn varclsRetItem = new clsReturn();
                    try {
                        await varSemaphore.WaitAsync();
                        varclsRetItem    = await funcProcessFileItemAsync(pclsCloudClient, varObjItem);
                    }
                    catch (Exception ex) {
                        varclsReturnFunc.AddException(ex);
                    }
                    finally {
                        varSemaphore.Release();
                    }

                    // Tasks can finish at the same time, so their messages are merged into the
                    // shared result under a lock object.
                    lock (varObjLock) {
                        varclsReturnFunc.AddRange(varclsRetItem.Messages);
                    }
                }));
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via CloudDrive", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessFileListAsync");
                string varMessage = "Erro na Integração via CloudDrive. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            
            return varclsReturnFunc;
        }
        /// <summary>
        /// Downloads one file, processes it, then chooses where the file goes from the outcome.
        /// Messages from the download, the processing and the move or delete all collect in one
        /// result, so a failed move makes the whole item report an error.
        /// </summary>
        private async Task<clsReturn> funcProcessFileItemAsync(intCloudDriveType pclsCloudClient, DriveItem pDriveItem)
        {
            clsReturn varclsReturnFunc      = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Processando o Arquivo : " + pDriveItem.Name, "funcProcessFileItemAsync");

                // A failed download returns at once and leaves the file in the folder.
                varclsReturnFunc    = await pclsCloudClient.funcGetFileStreamAsync(pDriveItem);
                if(varclsReturnFunc.HasError) {
                    return varclsReturnFunc;
                }

                // The stream is disposed before any move or delete, so it is no longer open when
                // the drive is asked to change the file.
                using (Stream varFileStream = varclsReturnFunc.GetObject<Stream>("FileStream"))
                {
                    clsReturn varclsRetItem = await funcProcessFileAsync(varFileStream, pDriveItem.Name);
                    varclsReturnFunc.AddRange(varclsRetItem);
                }

                string varActionIn  = clsFunction.funcGetValue(varclsChannel.CloudDriveActionIn, "");
                // The destination folder name comes from the processing result. An empty name
                // means no folder was chosen, and the channel's input action decides instead.
                string varFolderToMove = funcGetProcessTypeCode(varclsReturnFunc);

                // Files reported as processed are deleted when the input action is DELE, and
                // otherwise moved into the processed folder.
                if(varFolderToMove.IsEqual("Zalsaria_Processados", true)) {
                    if(varActionIn.IsEqual("DELE", true)) {
                        varclsReturnFunc.AddRange(await pclsCloudClient.funcDeleteFileAsync(pDriveItem));
                    }
                    else {
                        varclsReturnFunc.AddRange(await pclsCloudClient.funcMoveFileAsync(pDriveItem, varFolderToMove));
                    }
                }
                else if(!varFolderToMove.IsEmpty()) {
                    // Any other named result folder receives the file whatever the input action
                    // is.
                    varclsReturnFunc.AddRange(await pclsCloudClient.funcMoveFileAsync(pDriveItem, varFolderToMove));
                }
                else {
                    // Acao na Origem
                    if(varActionIn.IsEqual("DELE", true)) {
                        // With no folder name and the DELE action, the file is deleted whether or
                        // not processing reported an error.
                        varclsReturnFunc.AddRange(await pclsCloudClient.funcDeleteFileAsync(pDriveItem));
                    }

                    // Se houver erro, manda para para a pasta
                    else {
                        // Without DELE the file never stays in place: an error sends it to the
                        // error folder, and a result with neither error nor folder name sends it
                        // to the invalid folder.
                        if(varclsReturnFunc.HasError) {
                            varclsReturnFunc.AddRange(await pclsCloudClient.funcMoveFileAsync(pDriveItem, "Zalsaria_Com_Erro"));
                        }

                        // Invalido, manda para a pasta ZALSARIA_Invalidos
                        else {
                            varclsReturnFunc.AddRange(await pclsCloudClient.funcMoveFileAsync(pDriveItem, "Zalsaria_Invalidos"));
                        } 
                    }
                }
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via CloudDrive", "-> Arquivo : " + pDriveItem.Name + ".Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessFileItemAsync");
                string varMessage = "Erro na Integração via CloudDrive. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            
            return varclsReturnFunc;
        }

        /// <summary>
        /// Lists the child folders of pFolderPath and runs the full folder processing on each one
        /// that is not a result folder. An error in one child is recorded, and the loop goes on to
        /// the next child.
        /// </summary>
        private async Task<clsReturn> funcProcessSubFolderListAsync(intCloudDriveType pclsCloudClient, string pFolderPath)
        {
            clsReturn varclsReturnFunc      = new clsReturn();
            try
            {
                varclsReturnFunc = await pclsCloudClient.funcGetFolderListAsync(pFolderPath);
                if(varclsReturnFunc.HasError) {
                    return varclsReturnFunc;
                }

                List<DriveItem> varDriveItemList = varclsReturnFunc.GetObject<List<DriveItem>>("Object");
                if(varDriveItemList == null) {
                    return varclsReturnFunc;
                }

                foreach (DriveItem varDirItem in varDriveItemList)
                {
                    try {
                        // The child path joins parent and name with a slash and then passes
                        // through funcFixCloudFolder before use.
                        string varDirToProcess  = pFolderPath + "/" + varDirItem.Name;
                        varDirToProcess         = clsFunction.funcFixCloudFolder(varDirToProcess);
                        
                        // Names containing any of the eight result markers are skipped, so files
                        // already moved into the error, out-of-scope, invalid, partial,
                        // compressed, processed and similar folders are not picked up again.
                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_COM_ERRO", true)) 
                            continue;

                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_SEM_ESCOPO", true)) 
                            continue;

                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_SEM_VALIDADE", true)) 
                            continue;

                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_SEM_VINCULO", true)) 
                            continue;

                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_INVALIDOS", true)) 
                            continue;

                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_PARCIALMENTE", true)) 
                            continue;

                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_COMPACTADOS", true)) 
                            continue;

                        if(clsFunction.Contains(varDirItem.Name, "ZALSARIA_PROCESSADOS", true)) 
                            continue;

                        // The child is emptied first and its own children are then visited the
                        // same way, as long as the channel's subfolder setting is not empty.
                        clsReturn varclsRetItem = await funcProcessMainFolderAsync(pclsCloudClient, varDirToProcess);
                        if(varclsRetItem.HasError) {
                            varclsReturnFunc.AddRange(varclsRetItem);
                        }
                    }
                    catch(Exception ex) {
                        varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via CloudDrive", "-> Diretório : " + varDirItem.Name + ".Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessSubFolderListAsync");
                        string varMessage = "Erro na Integração via CloudDrive. " + ex.Message;
                        varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
                    }
                }
            }
            catch(Exception ex) {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via CloudDrive", "-> Erro " + ex.Message + " - " + ex.StackTrace, "funcProcessSubFolderListAsync");
                string varMessage = "Erro na Integração via CloudDrive. " + ex.Message;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage,ex));
            }
            
            return varclsReturnFunc;
        }
    }
}
