/*
 * Moves fiscal files between the local disk and a OneDrive drive through Microsoft Graph: it
 * uploads, lists files and folders, downloads, moves, deletes, and runs a test upload-and-delete.
 * Each public operation is a retry wrapper that gets a GraphServiceClient from
 * funcGetConnectionAsync and then calls a private overload of the same name that takes that
 * client. The private overloads catch their own exceptions and report failures as errors in a
 * clsReturn, with results carried back as named values such as "DriveItem", "Object" and
 * "FileStream". The client and a key built from channel settings live in static fields, so all
 * instances share one cached client. That client is replaced when the key changes, when a retry
 * asks for a fresh connection, or when funcCloseConnection clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using util.fiscal.io;
using data.fiscal.io;
using Microsoft.Graph;
using System.IO;
using srv.fiscal.io;

namespace srv.fiscal.io.clouddrive
{
    /// <summary>
    /// Fields such as varclsChannel and helpers such as funcGetCloudFolderAsync and
    /// funcGetOAuth20UserDataAsync are not declared here, so they come from clsAbsCloudDrive.
    /// </summary>
    public class clsOneDrive : clsAbsCloudDrive, intCloudDriveType
    {
        #region Construtor
        /// <summary>
        /// Stores the arguments for later calls. varclsChannel supplies the folders and the
        /// settings that make up the connection key, and a null varclsTaskAction turns on the
        /// second flag passed to funcGetOAuth20UserDataAsync.
        /// </summary>
        public clsOneDrive(data.fiscal.io.Configuration pclsConfig, data.fiscal.io.Channel pclsChannel, clsTraceService pclsTraceService, TaskAction pclsTaskAction, List<ChannelScope> pclsScopeList)
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTraceService;
            varclsTaskAction = pclsTaskAction;
            varclsScopeList = pclsScopeList;
        }
        #endregion

        #region Métodos e Funções

        #region funcSendFileAsync
        //--> Função para envio de arquivos
        public async System.Threading.Tasks.Task<clsReturn> funcSendFileAsync(string pDirDestin, string pXmlPath, string pFilePath, string pFilialId, string pFileType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // Allows up to three attempts: varRetries is 1, 2 and 3 inside the loop, and the
                // loop stops once it passes 2. An error result retries until the third attempt,
                // and the last result is returned as it stands. A thrown exception retries only
                // after the first attempt. For example, if attempts 1 and 2 both throw, the second
                // exception is recorded and the loop stops.
                int varRetries = 0;
                bool varUseBuffer = true;

                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;
                        //--> Obtendo conexão com o cloud drive
                        var varCloudClient = await funcGetConnectionAsync(varUseBuffer);
                        // The private overload catches its own exceptions, so failures in the
                        // upload arrive here as HasError. Exceptions that reach the catch below
                        // come from funcGetConnectionAsync, which throws when the OAuth data
                        // cannot be obtained.
                        varclsReturnFunc = await funcSendFileAsync(varCloudClient, pDirDestin, pXmlPath, pFilePath, pFilialId, pFileType);
                        if (varclsReturnFunc.HasError)
                        {
                            // After an error, the next attempt calls
                            // funcGetConnectionAsync(false), which drops the shared cached client
                            // and fetches the OAuth data without the buffer.
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }

                        break; //Saindo do loop

                    }
                    catch (Exception ex)
                    {
                        // varRetries was already incremented, so this is true from the second
                        // attempt on, and an exception on attempt 2 ends the retries without using
                        // attempt 3.
                        if (varRetries > 1)
                        {
                            varclsReturnFunc.AddException(ex);
                            break; //Saindo do loop
                        }
                        else
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner try, so the caller always receives a
                // clsReturn instead of an exception.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Uploads pFilePath to every folder that funcGetFolderPathAsync resolves, under every name
        /// that funcGetFileNameAsync returns. When pRetFile is true, each uploaded DriveItem is
        /// added under the key "DriveItem", which funcTestConnectionAsync relies on.
        /// </summary>
        private async System.Threading.Tasks.Task<clsReturn> funcSendFileAsync(GraphServiceClient pCloudClient, string pFolderDestin, string pXmlPath, string pFilePath, string pFilialId, string pFileType, bool pRetFile = false)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Início de Processamento : funcSendFileAsync", "funcSendFileAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Arquivo a enviar : " + pFilePath, "funcSendFileAsync");

                // A missing local file returns at once with error code 9999 and nothing is sent.
                // The message names pXmlPath even though the check is made on pFilePath.
                if (!System.IO.File.Exists(pFilePath))
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Arquivo não encontrado. " + pXmlPath, "funcSendFileAsync");
                    varclsReturnFunc.AddError("9999", "Arquivo não encontrado. " + pXmlPath, null);
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Definindo o Diretório de Gravação", "funcSendFileAsync");
                // funcGetFolderPathAsync throws when a folder cannot be resolved. That exception
                // falls to the general catch below and becomes an error in the result.
                var varFolderList = await funcGetFolderPathAsync(pCloudClient, pFolderDestin, pXmlPath, pFilialId, pFileType);
                foreach (DriveItem varDestItem in varFolderList)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Diretório de gravação " + varDestItem.Name, "funcSendFileAsync");

                    //--> Lendo o arquivo na origem
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Lendo conteúdo do arquivo a transmitir", "funcSendFileAsync");
                    // The file is opened again for each destination folder and closed by the using
                    // block before the next folder.
                    using (var varSourceStream = new FileStream(pFilePath, FileMode.Open))
                    {
                        if (varSourceStream == null)
                        {
                            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Não foi possível abrir o arquivo : " + pFilePath, "funcSendFileAsync");
                            string varMessage = "Erro na Integração ao abrir o arquivo : " + pFilePath;
                            varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, null, ""));
                            return varclsReturnFunc;
                        }

                        varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Definindo o nome do arquivo remoto", "funcSendFileAsync");
                        // Called with a null first argument; it can return several names, and each
                        // is uploaded from the same stream. The name comes from the file sent.
                        var varFileNameList = await clsSrvGeral.funcGetFileNameAsync(null, pFolderDestin, pFilePath, pFilialId, pFileType, null);
                        // Every name reuses the same stream, which is rewound to the start before
                        // each PutAsync.
                        foreach (var varFileName in varFileNameList)
                        {
                            // PutAsync reads the stream forward, so without this reset a second
                            // name would be uploaded starting from wherever the previous upload
                            // left the stream.
                            varSourceStream.Position = 0;
                            //--> Enviar o arquivo XML pela rede
                            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Enviando arquivo", "funcSendFileAsync");
                            // The path is resolved relative to the destination folder's item id,
                            // not the drive root, so varFileName is the file name inside that
                            // folder.
                            var varDriveItem = await pCloudClient.Me.Drive.Items[varDestItem.Id].ItemWithPath(varFileName).Content.Request().PutAsync<DriveItem>(varSourceStream);
                            // Runs once for each upload, so several folders or names add several
                            // "DriveItem" values to the same result.
                            if (pRetFile)
                                varclsReturnFunc.AddValue("DriveItem", varDriveItem);

                            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Finalizado o envio do arquivo", "funcSendFileAsync");
                        }
                    }
                }
            }
            catch (ServiceException ex)
            {
                // ServiceException is the Graph SDK's error for failed requests. All three catches
                // log the same way and store the exception, so the caller sees HasError in every
                // case.
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao enviar o arquivo " + ex.Message, "funcSendFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao enviar o arquivo " + ex.Message, "funcSendFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao enviar o arquivo " + ex.Message, "funcSendFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                // Runs on every path, including the early returns above, so each "Início" trace
                // has a matching "Fim".
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcSendFileAsync", "funcSendFileAsync");
            }
            return varclsReturnFunc;
        }
        #endregion

        #region funcGetFolderPathAsync
        /// <summary>
        /// Turns a configured destination into Graph folder items. A plain path gives one folder. A
        /// path containing "#" is expanded by funcDynValueAsync into one or more paths, and each
        /// one is resolved. Any lookup error is thrown as an Exception carrying all of its
        /// messages.
        /// </summary>
        public async System.Threading.Tasks.Task<List<DriveItem>> funcGetFolderPathAsync(GraphServiceClient pCloudClient, string pDestination, string pFilePath, string pFilialId, string pFileType)
        {
            // A null destination is treated as an empty string before it is normalized.
            string varDestination = clsFunction.funcFixCloudFolder(pDestination ?? "");
            List<DriveItem> varFinalList = new List<DriveItem>();

            // Without "#" there is nothing dynamic, so the single folder is looked up and returned
            // as a one-item list.
            if (!clsFunction.Contains(varDestination, "#"))
            {
                var varReturn = await funcGetCloudFolderAsync(pCloudClient, varDestination);
                if (varReturn.HasError)
                    throw new Exception(varReturn.funcGetAllMessageResult(true));

                DriveItem varFolderItem = varReturn.GetObject<DriveItem>("DriveItem");
                varFinalList.Add(varFolderItem);
                return varFinalList;
            }

            // Cuts the path at the first "{" with funcSubString, but only when the brace is not
            // the first character. For example, "Out/#A/{x}" has "{" at index 7 and is cut there,
            // while "{x}/#A" keeps the whole text because the index is 0.
            int varPosIni = varDestination.IndexOf("{");
            if (varPosIni > 0)
                varDestination = clsFunction.funcSubString(varDestination, 0, varPosIni);

            // Backslashes become "//" before funcFixCloudFolder normalizes the path again.
            varDestination = varDestination.Replace("\\", "//");
            varDestination = clsFunction.funcFixCloudFolder(varDestination);

            // Can return several paths. Each one becomes a separate destination, so a single send
            // may upload to more than one folder.
            var varDynPathList = await clsSrvGeral.funcDynValueAsync(varclsChannel, varDestination, pFilePath, "", pFilialId, pFileType, null);
            foreach (var varItem in varDynPathList)
            {
                string varCloudPath = clsFunction.funcFixCloudFolder(varItem);
                var varReturn = await funcGetCloudFolderAsync(pCloudClient, varCloudPath);

                // Stops at the first folder that fails, and discards the folders already resolved.
                if (varReturn.HasError)
                    throw new Exception(varReturn.funcGetAllMessageResult(true));

                DriveItem varFolderItem = varReturn.GetObject<DriveItem>("DriveItem");
                varFinalList.Add(varFolderItem);
            }

            return varFinalList;
        }
        #endregion

        #region funcTestConnectionAsync
        //--> Função para testar conexão com o cloud drive enviando e excluindo um arquivo de teste
        public async System.Threading.Tasks.Task<clsReturn> funcTestConnectionAsync()
        {
            // Checks the whole channel setup with a real round trip: it authenticates, uploads a
            // test fiscal file to the channel's folder, deletes the uploaded item, and then clears
            // the shared connection.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Obtendo UserName e Access Token", "funcTestConnectionAsync");
                // Passes false for the buffer flag so that the OAuth data is fetched fresh. The
                // second flag is true when no task action was given.
                varclsReturnFunc = await funcGetOAuth20UserDataAsync(false, varclsTaskAction == null);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                //--> Obtendo conexão com o CloudDrive
                var varclsEmailClient = await funcGetConnectionAsync(true);

                //--> Enviando um arquivo de teste
                clsFileManager varclsFileManager = new clsFileManager();
                // The test file is sent as both the XML path and the file path, with empty filial
                // and file type.
                string varFilePath = varclsFileManager.funcGetFiscalFile();

                string varFolderDestin = string.Empty;
                // Receiving channels ("RECEIV") test their input folder, and every other Proposal
                // tests the output folder.
                if (clsFunction.IsEqual(varclsChannel.Proposal, "RECEIV"))
                    varFolderDestin = varclsChannel.CloudDriveFolderIn;
                else
                    varFolderDestin = varclsChannel.CloudDriveFolderOut;

                // Calls the private overload directly with pRetFile true, so the uploaded
                // DriveItem comes back without the retry wrapper.
                var varReturn = await funcSendFileAsync(varclsEmailClient, varFolderDestin, varFilePath, varFilePath, string.Empty, string.Empty, true);
                if (varReturn.HasError)
                    return varReturn;

                DriveItem varDriveItem = varReturn.GetObject<DriveItem>("DriveItem");
                // If no DriveItem was returned, nothing is deleted and the OAuth result is
                // returned as the outcome.
                if (varDriveItem == null)
                    return varclsReturnFunc;

                //--> Excluindo o arquivo de teste
                var varReturnDeleteFile = await funcDeleteFileAsync(varclsEmailClient, varDriveItem);
                // The deletion uses the private overload with the same client, so there is no
                // retry here.
                if (varReturnDeleteFile.HasError)
                    return varReturnDeleteFile;

                //--> Encerrando conexão
                var varCloseConnection = funcCloseConnection(varclsEmailClient);
                // Clears the static client and key, so the next operation builds a new connection.
                if (varCloseConnection.HasError)
                    return varCloseConnection;
            }
            catch (ServiceException ex)
            {
                // Each exception is added to the OAuth result object, which then reports HasError.
                varclsReturnFunc.AddException(ex);
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        #endregion

        #region funcCloseConnectionAsync
        //--> Função para encerrar conexão ao cloud drive
        public async System.Threading.Tasks.Task<clsReturn> funcCloseConnectionAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Passing true returns the cached client when the key matches. Otherwise a new
                // client is built first, which needs OAuth data, and then released right away.
                var varCloudClient = await funcGetConnectionAsync(true);
                varclsReturnFunc = funcCloseConnection(varCloudClient);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }
        #endregion

        #region funcGetFileListAsync
        //--> Função para obter lista de arquivos de uma pasta
        public async System.Threading.Tasks.Task<clsReturn> funcGetFileListAsync(string pFolderPath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseBuffer = true;
                // Same retry rules as funcSendFileAsync: up to three attempts on error results,
                // and at most two when exceptions are thrown.
                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        //--> Obtendo conexão com o cloud drive
                        var varCloudClient = await funcGetConnectionAsync(varUseBuffer);
                        varclsReturnFunc = await funcGetFileListAsync(varCloudClient, pFolderPath);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }

                        break; //Saindo do loop

                    }
                    catch (Exception ex)
                    {
                        if (varRetries > 1)
                        {
                            varclsReturnFunc.AddException(ex);
                            break; //Saindo do loop
                        }
                        else
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        private async System.Threading.Tasks.Task<clsReturn> funcGetFileListAsync(GraphServiceClient pCloudClient, string pFolderPath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The path is resolved from the drive root, unlike uploads, which are resolved
                // from a folder item id.
                string varFolderPath = clsFunction.funcFixCloudFolder(pFolderPath);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Inicio de Processamento : funcGetFileListAsync", "funcGetFileListAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Listando arquivos da pasta " + pFolderPath, "funcGetFileListAsync");
                // Only the first page is read, with at most 500 children requested. Any further
                // page is not fetched.
                var varDriveCollPage = await pCloudClient.Me.Drive.Root.ItemWithPath(varFolderPath).Children.Request().Top(500).GetAsync();
                // An empty or missing listing returns a result with no error and no "Object"
                // value, so callers must check for the value and not only HasError.
                if (varDriveCollPage == null)
                    return varclsReturnFunc;

                if (varDriveCollPage.Count <= 0)
                    return varclsReturnFunc;

                if (varDriveCollPage.CurrentPage == null)
                    return varclsReturnFunc;

                if (varDriveCollPage.CurrentPage.Count <= 0)
                    return varclsReturnFunc;

                // Keeps only files, then removes every name that is not .xml or .xsd
                // (case-insensitive) and that funcIsCompact does not accept. For example, "a.XML"
                // stays, "b.pdf" is removed, and "c.zip" stays only if funcIsCompact says so.
                List<DriveItem> varFileList = varDriveCollPage.CurrentPage.Where(r => r.File != null).ToList();
                varFileList.RemoveAll(s => !s.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
                                           !s.Name.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase) &&
                                           !clsFunction.funcIsCompact(s.Name));

                if (varFileList.Count <= 0)
                    return varclsReturnFunc;

                // The filtered List<DriveItem> is stored under "Object" for the caller to read.
                varclsReturnFunc.AddValue(new clsValue("Object", varFileList));
            }
            catch (ServiceException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao obter a lista de arquivos " + ex.Message, "funcGetFileListAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao obter a lista de arquivos " + ex.Message, "funcGetFileListAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao obter a lista de arquivos " + ex.Message, "funcGetFileListAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcGetFileListAsync", "funcGetFileListAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region funcGetFolderListAsync
        //--> Função para obter lista de diretórios de uma pasta
        public async System.Threading.Tasks.Task<clsReturn> funcGetFolderListAsync(string pFolderPath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseBuffer = true;
                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        //--> Obtendo conexão com o cloud drive
                        var varCloudClient = await funcGetConnectionAsync(varUseBuffer);
                        varclsReturnFunc = await funcGetFolderListAsync(varCloudClient, pFolderPath);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }

                        break; //Saindo do loop

                    }
                    catch (Exception ex)
                    {
                        if (varRetries > 1)
                        {
                            varclsReturnFunc.AddException(ex);
                            break; //Saindo do loop
                        }
                        else
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        private async System.Threading.Tasks.Task<clsReturn> funcGetFolderListAsync(GraphServiceClient pCloudClient, string pFolderPath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                string varFolderPath = clsFunction.funcFixCloudFolder(pFolderPath);

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Inicio de Processamento : funcGetFolderListAsync", "funcGetFolderListAsync");
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Listando diretórios da pasta " + varclsChannel.CloudDriveFolderIn, "funcGetFolderListAsync");
                // Graph filters to folders on the server, and the Where below checks the Folder
                // facet again on the returned page. As with files, only the first page of up to
                // 500 items is read.
                var varDriveCollPage = await pCloudClient.Me.Drive.Root.ItemWithPath(varFolderPath).Children.Request().Filter("folder ne null").Top(500).GetAsync();
                if (varDriveCollPage == null)
                    return varclsReturnFunc;

                if (varDriveCollPage.CurrentPage == null)
                    return varclsReturnFunc;

                if (varDriveCollPage.Count <= 0)
                    return varclsReturnFunc;

                // An empty result returns without error and without an "Object" value.
                List<DriveItem> varFolderList = varDriveCollPage.CurrentPage.Where(r => r.Folder != null).ToList();
                if (varFolderList.Count <= 0)
                    return varclsReturnFunc;

                varclsReturnFunc.AddValue(new clsValue("Object", varFolderList));
            }
            catch (ServiceException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao obter a lista de diretórios " + ex.Message, "funcGetFolderListAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao obter a lista de diretórios " + ex.Message, "funcGetFolderListAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao obter a lista de diretórios " + ex.Message, "funcGetFolderListAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcGetFolderListAsync", "funcGetFolderListAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region funcGetFileStreamAsync
        //--> Função para baixar o arquivo da cloud drive
        public async System.Threading.Tasks.Task<clsReturn> funcGetFileStreamAsync(DriveItem pDriveItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseBuffer = true;
                // Same retry rules as funcSendFileAsync: up to three attempts on error results,
                // and at most two when exceptions are thrown.
                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        //--> Obtendo conexão com o cloud drive
                        var varCloudClient = await funcGetConnectionAsync(varUseBuffer);
                        varclsReturnFunc = await funcGetFileStreamAsync(varCloudClient, pDriveItem);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }

                        break; //Saindo do loop

                    }
                    catch (Exception ex)
                    {
                        if (varRetries > 1)
                        {
                            varclsReturnFunc.AddException(ex);
                            break; //Saindo do loop
                        }
                        else
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        private async System.Threading.Tasks.Task<clsReturn> funcGetFileStreamAsync(GraphServiceClient pCloudClient, DriveItem pDriveItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Baixando arquivo " + pDriveItem.Name, "funcGetFileStreamAsync");
                // Downloads the item's content by id. The stream is stored under "FileStream" and
                // is not disposed here, so the caller must close it.
                var varStream = await pCloudClient.Me.Drive.Items[pDriveItem.Id].Content.Request().GetAsync();
                varclsReturnFunc.AddValue("FileStream", varStream);
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Arquivo baixado com sucesso !!!", "funcGetFileStreamAsync");
            }
            catch (ServiceException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao baixar o arquivo. " + ex.Message, "funcGetFileStreamAsync");
                varclsReturnFunc.AddException(ex);
                // The finally block still writes its end trace after these returns.
                return varclsReturnFunc;
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao baixar o arquivo. " + ex.Message, "funcGetFileStreamAsync");
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao baixar o arquivo. " + ex.Message, "funcGetFileStreamAsync");
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcGetStreamAsync", "funcGetFileStreamAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region funcMoveFileAsync
        //--> Função para mover o arquivo no cloud drive
        public async System.Threading.Tasks.Task<clsReturn> funcMoveFileAsync(DriveItem pDriveItem, string pFolderDestin)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseBuffer = true;
                // Same retry rules as funcSendFileAsync: up to three attempts on error results,
                // and at most two when exceptions are thrown.
                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        //--> Obtendo conexão com o cloud drive
                        var varCloudClient = await funcGetConnectionAsync(varUseBuffer);
                        varclsReturnFunc = await funcMoveFileAsync(varCloudClient, pDriveItem, pFolderDestin);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }

                        break; //Saindo do loop

                    }
                    catch (Exception ex)
                    {
                        if (varRetries > 1)
                        {
                            varclsReturnFunc.AddException(ex);
                            break; //Saindo do loop
                        }
                        else
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        private async System.Threading.Tasks.Task<clsReturn> funcMoveFileAsync(GraphServiceClient pCloudClient, DriveItem pDriveItem, string pFolderDestin)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The destination is relative to the folder that currently holds the item. For
                // example, a parent path ending in "/Inbox" with pFolderDestin "Done" gives
                // ".../Inbox/Done", which funcFixCloudFolder then normalizes.
                string varFolderDestin = pDriveItem.ParentReference.Path + "/" + pFolderDestin;
                varFolderDestin = clsFunction.funcFixCloudFolder(varFolderDestin);

                // The folder lookup result becomes this method's result, so a failed lookup is
                // returned as it is and the item is not moved.
                varclsReturnFunc = await funcGetCloudFolderAsync(pCloudClient, varFolderDestin);

                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                DriveItem varFolderItem = varclsReturnFunc.GetObject<DriveItem>("DriveItem");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Movendo arquivo para pasta " + varFolderItem.Name, "funcMoveFileAsync");
                // Moves the item by changing only its parent reference to the destination folder's
                // id. The name stays the same.
                await pCloudClient.Me.Drive.Items[pDriveItem.Id].Request().UpdateAsync(new DriveItem{ParentReference = new ItemReference {Id = varFolderItem.Id}});
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Arquivo movido com sucesso !!!", "funcMoveFileAsync");
            }
            catch (ServiceException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao mover o arquivo. " + ex.Message, "funcMoveFileAsync");
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao mover o arquivo. " + ex.Message, "funcMoveFileAsync");
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao mover o arquivo. " + ex.Message, "funcMoveFileAsync");
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcMoveFileAsync", "funcMoveFileAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region funcDeleteFileAsync
        //--> Função para excluir o arquivo no cloud drive
        public async System.Threading.Tasks.Task<clsReturn> funcDeleteFileAsync(DriveItem pDriveItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseBuffer = true;
                // Same retry rules as funcSendFileAsync: up to three attempts on error results,
                // and at most two when exceptions are thrown.
                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        //--> Obtendo conexão com o cloud drive
                        var varCloudClient = await funcGetConnectionAsync(varUseBuffer);
                        varclsReturnFunc = await funcDeleteFileAsync(varCloudClient, pDriveItem);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }

                        break; //Saindo do loop

                    }
                    catch (Exception ex)
                    {
                        if (varRetries > 1)
                        {
                            varclsReturnFunc.AddException(ex);
                            break; //Saindo do loop
                        }
                        else
                        {
                            varUseBuffer = false; //Da proxima vez, forçar uma nova conexão
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }
        private async System.Threading.Tasks.Task<clsReturn> funcDeleteFileAsync(GraphServiceClient pCloudClient, DriveItem pDriveItem)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Início de Processamento : funcDeleteFile", "funcDeleteFileAsync");
                // Deletes by item id. Only pDriveItem.Id is used, so an item built with just an id
                // is enough.
                await pCloudClient.Me.Drive.Items[pDriveItem.Id].Request().DeleteAsync();
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcDeleteFileAsync", "funcDeleteFileAsync");
            }
            catch (ServiceException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao excluir o arquivo. " + ex.Message, "funcDeleteFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (System.Runtime.Remoting.ServerException ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao excluir o arquivo. " + ex.Message, "funcDeleteFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao excluir o arquivo. " + ex.Message, "funcDeleteFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcDeleteFile", "funcDeleteFileAsync");
            }

            return varclsReturnFunc;
        }
        #endregion

        #region Funções Auxiliares
        //--> Função para encerrar a conexão com o cloud drive
        private clsReturn funcCloseConnection(GraphServiceClient pCloudClient)
        {
            // Releases the shared connection: no request is sent to the server. The static key and
            // client are reset after the try, so even when tracing throws, the next
            // funcGetConnectionAsync(true) builds a new client.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                clsReturn varRetFunc = new clsReturn();

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Início de Processamento : funcCloseConnection", "funcCloseConnection");

                //--> Verificando se a conexão já foi encerrada
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Verificando se a conexão esta aberta", "funcCloseConnection");
                if (pCloudClient != null)
                {
                    //--> Encerrando a conexão
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Encerrando conexão", "funcCloseConnection");

                    //--> Importante, na Cloud Drive não é necessário encerrar a sessão
                    pCloudClient = null;

                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Conexão encerrada", "funcCloseConnection");
                }
                else
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> A conexão já se encontra encerrada", "funcCloseConnection");

                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcCloseInbound", "funcCloseConnection");
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            // An empty key can never match a freshly built key unless every channel field is
            // empty, and the null client forces a rebuild anyway.
            _ConnString = string.Empty;
            _CloudClient = null;
            return varclsReturnFunc;
        }

        //--> Função para obter a string de conexão
        private string funcGetConnString()
        {
            // Builds the cache key by joining six channel settings with no separators. Changing
            // any of them, such as the tenant or client id, makes the key differ, and the cached
            // client is not reused.
            string varHost = string.Empty;

            //--> Obtendo a string de conexão
            varHost += clsFunction.funcGetValue(varclsChannel.Email_ServerIn, "");
            varHost += clsFunction.funcGetValue(varclsChannel.Email_PortIn, "");
            varHost += clsFunction.funcGetValue(varclsChannel.CloudDriveUserIdent, "");
            varHost += clsFunction.funcGetValue(varclsChannel.UrlEndpoint, "");
            varHost += clsFunction.funcGetValue(varclsChannel.CloudDriveTenantId, "");
            varHost += clsFunction.funcGetValue(varclsChannel.CloudDriveClientId, "");

            return varHost;
        }

        //--> Função para obter a conexão com o cloud drive com Autenticação OAUTH2
        private async System.Threading.Tasks.Task<GraphServiceClient> funcGetConnectionAsync(bool pUseBuffer)
        {
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Início de Processamento : funcGetConnection", "funcGetConnectionAsync");

            // With the buffer on, the cached client is reused only when the key matches and a
            // client exists. Otherwise execution falls through and a new client is built.
            if (pUseBuffer)
            {
                //--> Verificando se a string de conexão é a mesma (se não for, uma nova conexão será aberta)
                string varConnString = funcGetConnString();
                if (_ConnString.Equals(varConnString))
                {
                    if (_CloudClient != null)
                        return _CloudClient;
                }
            }
            else // Encerrar conexão previamente aberta
            {
                // With the buffer off, the shared cached client is dropped so that the next steps
                // always build a new one.
                if (_CloudClient != null)
                {
                    try
                    {
                        _CloudClient = null;
                    }
                    catch
                    {
                        _CloudClient = null;
                    }
                }
            }

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Obtendo UserName e Access Token", "funcGetConnectionAsync");
            // pUseBuffer is also passed to the OAuth lookup, so a forced reconnect fetches new
            // OAuth data as well. A failure throws, and the public wrappers treat that as a
            // retryable exception.
            var varReturn = await funcGetOAuth20UserDataAsync(pUseBuffer, varclsTaskAction == null);
            if (varReturn.HasError)
                throw new Exception(varReturn.funcGetAllMessageResult(true));

            // The user name and the access token are read from the named values "OAuth20UserName"
            // and "OAuth20UserToken" in the OAuth result.
            string email = varReturn.GetValue("OAuth20UserName");
            string varUserToken = varReturn.GetValue("OAuth20UserToken");

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> User Name : " + email, "funcGetConnectionAsync");
            // The token is masked in the trace, and only the user name is logged in clear.
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Access Token : ************", "funcGetConnectionAsync");
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Realizando Login OAUTH2 no Servidor", "funcGetConnectionAsync");

            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Criando instância do IMAP", "funcGetConnectionAsync");

            // Every Graph request gets a Bearer header with the token captured here. A cached
            // client keeps sending this same token until it is rebuilt by a call with pUseBuffer
            // false, by a key change, or after funcCloseConnection.
            GraphServiceClient varCloudClient = new GraphServiceClient(new Microsoft.Graph.DelegateAuthenticationProvider(request =>
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", varUserToken);
                return System.Threading.Tasks.Task.FromResult(0);
            }));
            
            varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcGetConnection", "funcGetConnectionAsync");

            //--> Configurando Buffer de informações
            _ConnString = funcGetConnString();
            // The new client and the current key become the shared cache for later calls with
            // pUseBuffer true.
            _CloudClient = varCloudClient;

            return varCloudClient;
        }
        #endregion

        #endregion

        #region Variáveis Locais

        /// <summary>
        /// Static, so the key and the client are shared by every clsOneDrive instance and channel.
        /// An instance whose settings differ replaces the cached client used by the others.
        /// </summary>
        private static string _ConnString = string.Empty;
        private static GraphServiceClient _CloudClient = null;

        #endregion
    }
}
