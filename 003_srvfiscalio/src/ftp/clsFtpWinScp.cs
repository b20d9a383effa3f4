/*
 * Moves, deletes, downloads, uploads and lists files on a remote server through a WinSCP Session,
 * with settings taken from the channel, and tests that the server and a folder can be reached.
 * Every public operation waits on one static semaphore, gets a session from
 * funcGetConnectionAsync, resolves the working folder and hands off to a private overload that
 * does the transfer and reports through clsReturn. The session is cached in static fields, keyed
 * by server, port and user, so instances with the same key share one open session. An error result
 * or a first exception makes the wrapper retry with a newly opened session. Only the test methods
 * and funcCloseConnectionAsync close the session and clear the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using util.fiscal.io;
using WinSCP;

namespace srv.fiscal.io.ftp
{
    /// <summary>
    /// Per-channel file transfer over WinSCP. It uses the config, channel and tracer fields
    /// inherited from clsAbsFtp, and the static fields below, which all instances share.
    /// </summary>
    public class clsFtpWinScp : clsAbsFtp, intFtpType
    {
        /// <summary>
        /// Key of the cached session: server, port and user ID joined as built by funcGetConString.
        /// The password is not part of it, so a password change with the same key still reuses the
        /// cached session.
        /// </summary>
        private static string _ConnString = string.Empty;
        /// <summary>
        /// Session reused by every instance while the key matches. It is set only after Open
        /// succeeds and cleared by funcCloseConnectionAsync or when a new session replaces it.
        /// </summary>
        private static Session _FtpClient = null;
        /// <summary>
        /// Allows only one operation at a time across all instances, because they share _FtpClient.
        /// Each public method holds it for a whole attempt, including connecting.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Only stores the collaborators. No connection is opened until an operation runs.
        /// </summary>
        public clsFtpWinScp(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTraceService)
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTraceService;
        }

        /// <summary>
        /// Moves a file into a subfolder of the resolved directory. It retries like the other
        /// public wrappers: an error result leads to another attempt with a new session, up to
        /// three attempts. A thrown exception is retried only after the first attempt; otherwise it
        /// is added to the result and the loop ends. The result of the last attempt is returned.
        /// </summary>
        public async Task<clsReturn> funcMoveFileAsync(string pFtpDirectory, string pFileName, string pFtpDestination)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseBuffer = true;
                // The counter is raised inside the body, so the loop runs with 0, 1 and 2, which
                // gives at most three attempts.
                while (varRetries <= 2)
                {
                    try
                    {
                        // The semaphore is taken on each pass and released in finally, so
                        // `continue` and `break` both free it before the next wait or the return.
                        await _semaphore.WaitAsync();
                        varRetries++;
                        // The first attempt may reuse the cached session. Later attempts pass
                        // false, which closes the cached session and opens a new one, so a stale
                        // session is not reused on retry.
                        Session varclsFtpClient = await funcGetConnectionAsync(varUseBuffer);
                        string varWorkFtpDirectory = funcGetDynFolderName(pFtpDirectory);
                        varclsReturnFunc = await funcMoveFileAsync(varclsFtpClient, varWorkFtpDirectory, pFileName, pFtpDestination);
                        // An error result forces a new connection on the next pass. After the
                        // third attempt the loop ends and this error result is what the caller
                        // receives.
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        // varRetries is 1 only when the first attempt threw, so a single exception
                        // leads to one retry. An exception on attempt 2 or 3 is recorded and ends
                        // the loop.
                        if (varRetries <= 1)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        // The exception is added to whichever result object is current, which may
                        // be the error result of an earlier attempt.
                        varclsReturnFunc.AddException(ex);
                        break;
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if something outside the inner try throws, since the inner catch
                // handles attempt failures.
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Deletes a file from the resolved directory, using the same three-attempt retry and
        /// semaphore pattern as funcMoveFileAsync.
        /// </summary>
        public async Task<clsReturn> funcDeleteFileAsync(string pFtpDirectory, string pFileName)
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
                        await _semaphore.WaitAsync();
                        varRetries++;
                        Session varclsFtpClient = await funcGetConnectionAsync(varUseBuffer);
                        string varWorkFtpDirectory = funcGetDynFolderName(pFtpDirectory);
                        varclsReturnFunc = await funcDeleteFileAsync(varclsFtpClient, varWorkFtpDirectory, pFileName);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (varRetries <= 1)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        varclsReturnFunc.AddException(ex);
                        break;
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Downloads a remote file to the local path pFilePath. The remote name is taken from the
        /// local file name. It uses the same retry pattern, and the private overload builds the
        /// remote path.
        /// </summary>
        public async Task<clsReturn> funcReceiveFileAsync(string pFtpDirectory, string pFilePath)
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
                        await _semaphore.WaitAsync();
                        varRetries++;
                        Session varclsFtpClient = await funcGetConnectionAsync(varUseBuffer);
                        string varWorkFtpDirectory = funcGetDynFolderName(pFtpDirectory);
                        varclsReturnFunc = await funcReceiveFileAsync(varclsFtpClient, varWorkFtpDirectory, pFilePath);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (varRetries <= 1)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        varclsReturnFunc.AddException(ex);
                        break;
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Uploads a local file with the same retry pattern. Unlike the other wrappers it passes
        /// the raw directory, because the private overload resolves the dynamic folder name itself.
        /// </summary>
        public async Task<clsReturn> funcSendFileAsync(string pFtpDirectory, string pXmlPath, string pFilePath, string pFilialId, string pFileType)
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
                        await _semaphore.WaitAsync();
                        varRetries++;
                        Session varclsFtpClient = await funcGetConnectionAsync(varUseBuffer);
                        varclsReturnFunc = await funcSendFileAsync(varclsFtpClient, pFtpDirectory, pXmlPath, pFilePath, pFilialId, pFileType);
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (varRetries <= 1)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        varclsReturnFunc.AddException(ex);
                        break;
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Checks that a folder can be written to. It uploads a file from clsFileManager, deletes
        /// it by name and closes the session. It makes no retries and always opens a new session.
        /// An early return on error leaves that session open and cached in _FtpClient.
        /// </summary>
        public async Task<clsReturn> funcTestDirectoryAsync(string pFtpDirectory)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            await _semaphore.WaitAsync();
            try
            {
                // false forces a new session, so the test checks the current settings instead of a
                // session opened earlier.
                Session varclsFtpClient = await funcGetConnectionAsync(false);
                string varFilePath = new clsFileManager().funcGetFiscalFile();
                string varFtpDirectory = funcGetDynFolderName(pFtpDirectory);
                // The same local path is given as both the XML path and the file path, with empty
                // filial and file type, so dynamic folder expansion gets no filial or type data.
                varclsReturnFunc = await funcSendFileAsync(varclsFtpClient, varFtpDirectory, varFilePath, varFilePath, string.Empty, string.Empty);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                FileInfo varFileInfo = new FileInfo(varFilePath);
                // Only the file name part is passed, because the upload places the file under the
                // resolved folder with its own name.
                varclsReturnFunc = await funcDeleteFileAsync(varclsFtpClient, varFtpDirectory, varFileInfo.Name);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
                // Closing also clears the static cache, so the next operation opens a new session.
                varclsReturnFunc = await funcCloseConnectionAsync(varclsFtpClient);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                _semaphore.Release();
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Opens a new session and closes it again. Success means Open did not throw. Like
        /// funcTestDirectoryAsync, it holds the semaphore for the whole check and does not retry.
        /// </summary>
        public async Task<clsReturn> funcTestConnectionAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            await _semaphore.WaitAsync();
            try
            {
                Session varclsFtpClient = await funcGetConnectionAsync(false);
                Type t = varclsFtpClient.GetType();
                bool myBoolean = varclsFtpClient.Opened;
                varclsReturnFunc = await funcCloseConnectionAsync(varclsFtpClient);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                _semaphore.Release();
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Closes the session if it is open and always clears the static cache afterwards, even if
        /// Close threw. Assigning null to pFtpClient only clears the local parameter. The shared
        /// reference is dropped by the statements after the try.
        /// </summary>
        private async Task<clsReturn> funcCloseConnectionAsync(Session pFtpClient)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcDisconnect", "funcCloseConnectionAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Verificando se a conexão esta aberta", "funcCloseConnectionAsync");
                if (pFtpClient != null)
                {
                    if (pFtpClient.Opened == true)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Encerrando conexão", "funcCloseConnectionAsync");
                        pFtpClient.Close();
                        pFtpClient = null;
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Conexão Ftp encerrada", "funcCloseConnectionAsync");
                    }
                    else
                    {
                        pFtpClient = null;
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> A conexão já se encontra encerrada", "funcCloseConnectionAsync");
                    }
                }
                else
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> A conexão já se encontra encerrada", "funcCloseConnectionAsync");
                }
            }
            catch (Exception exAll)
            {
                varclsReturnFunc.AddException(exAll);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcDisconnect", "funcCloseConnectionAsync");
            }
            // This runs outside try/finally, after any exception has been recorded, so a failed
            // Close still leaves no cached session behind.
            _ConnString = string.Empty;
            _FtpClient = null;
            return varclsReturnFunc;
        }

        /// <summary>
        /// Lists the files of the resolved directory. When the channel's Ftp_ActionIn is "KEEP",
        /// the remote folder is mirrored locally and the value returned is the local integration
        /// folder path. Otherwise the value is a list of remote file names. Either way it is stored
        /// under the key "Object". The retry pattern matches the other public wrappers.
        /// </summary>
        public async Task<clsReturn> funcGetFileListAsync(string pFtpDirectory)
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
                        await _semaphore.WaitAsync();
                        varRetries++;
                        Session varclsFtpClient = await funcGetConnectionAsync(varUseBuffer);
                        string varWorkFtpDirectory = funcGetDynFolderName(pFtpDirectory);
                        // The value stored under "Object" depends on this choice (string path or
                        // List<string>), so callers must read it according to Ftp_ActionIn.
                        if (clsFunction.IsEqual(varclsChannel.Ftp_ActionIn, "KEEP"))
                        {
                            varclsReturnFunc = await funcSyncFileListAsync(varclsFtpClient, varWorkFtpDirectory);
                        }
                        else
                        {
                            varclsReturnFunc = await funcGetFileListAsync(varclsFtpClient, varWorkFtpDirectory);
                        }
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (varRetries <= 1)
                        {
                            varUseBuffer = false;
                            continue;
                        }
                        varclsReturnFunc.AddException(ex);
                        break;
                    }
                    finally
                    {
                        _semaphore.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Collects the name, without path, of each entry that WinSCP enumerates in the directory.
        /// On failure the exception is recorded and no value is added.
        /// </summary>
        private async Task<clsReturn> funcGetFileListAsync(Session pFtpClient, string pFtpDirectory)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcGetFileListAsync", "funcGetFileListAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Listando arquivos do diretório :" + pFtpDirectory, "funcGetFileListAsync");
                List<string> varFileList = new List<string>();
                // EnumerationOptions.None does not recurse, so only entries directly in
                // pFtpDirectory are listed.
                foreach (RemoteFileInfo fileInfo in pFtpClient.EnumerateRemoteFiles(pFtpDirectory, string.Empty, EnumerationOptions.None))
                {
                    varFileList.Add(fileInfo.Name);
                }
                varclsReturnFunc.AddValue(new clsValue("Object", varFileList));
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao obter a lista de arquivos " + ex.Message, "funcGetFileListAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcGetFileListAsync", "funcGetFileListAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Mirrors the remote folder into a local cache and copies the result to an integration
        /// folder. The local layout is FtpCache/&lt;channel ID&gt;/Syncronized/&lt;folder&gt; and
        /// FtpCache/&lt;channel ID&gt;/Integration/&lt;folder&gt;. Mirrors of other folders under
        /// Syncronized are deleted first, so each channel keeps only one. The RoboCopy result is
        /// returned, with the integration folder path added.
        /// </summary>
        private async Task<clsReturn> funcSyncFileListAsync(Session pFtpClient, string pFtpDirectory)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsFileManager varclsFileManager = new clsFileManager();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcSyncFileListAsync", "funcSyncFileListAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo o diretório local : Sincronized", "funcSyncFileListAsync");
                // FileInfo.Name gives the last path segment. For example "/in/nfe" yields "nfe". A
                // path ending in a separator yields an empty name.
                string varFolder = new FileInfo(pFtpDirectory).Name;
                string varLocalFolder = varclsFileManager.funcGetFolderPath("FtpCache");
                varLocalFolder = clsFunction.funcFixFilePath(varLocalFolder + "/" + varclsChannel.ID);
                string varSincronizedFolder = clsFunction.funcFixFilePath(varLocalFolder + "/" + "Syncronized" + "/" + varFolder);
                // Both local folders are created up front so the synchronize and copy steps always
                // have a target.
                if (!Directory.Exists(varSincronizedFolder))
                {
                    Directory.CreateDirectory(varSincronizedFolder);
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo o diretório local : Integration", "funcSyncFileListAsync");
                string varIntgFolder = clsFunction.funcFixFilePath(varLocalFolder + "/" + "Integration" + "/" + varFolder);
                if (!Directory.Exists(varIntgFolder))
                {
                    Directory.CreateDirectory(varIntgFolder);
                }
                // With an empty folder name the synchronized folder is the Syncronized root
                // itself. Skipping cleanup then keeps this loop from deleting the folder about to
                // be synchronized.
                if (!clsFunction.IsEmpty(varFolder))
                {
                    string varRootFolder = clsFunction.funcFixFilePath(varLocalFolder + "/" + "Syncronized" + "/");
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Procurando diretórios fora do escopo em : " + varRootFolder, "funcSyncFileListAsync");
                    foreach (string varDirectory in Directory.GetDirectories(varRootFolder))
                    {
                        try
                        {
                            // Keeps the current folder's mirror. Each other subfolder is deleted
                            // recursively, and a failed delete is only traced so the sync still
                            // runs.
                            if (clsFunction.IsEqual(varDirectory, varSincronizedFolder))
                            {
                                continue;
                            }
                            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Removendo diretório fora do escopo : " + varDirectory, "funcSyncFileListAsync");
                            Directory.Delete(varDirectory, true);
                        }
                        catch (Exception ex)
                        {
                            varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "-> Erro : " + ex.Message, "funcSyncFileListAsync");
                        }
                    }
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Sincronizando informações entre FTP e Local", "funcSyncFileListAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--------> Origem : " + pFtpDirectory, "funcSyncFileListAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--------> Destino : " + varSincronizedFolder, "funcSyncFileListAsync");
                // Local mode downloads remote changes into the mirror, comparing by time. The two
                // false arguments turn off removing local files and mirroring, so files deleted
                // remotely stay in the local cache.
                pFtpClient.SynchronizeDirectories(SynchronizationMode.Local, varSincronizedFolder, pFtpDirectory, false, false, SynchronizationCriteria.Time);
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Transferindo informações para Importação", "funcSyncFileListAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--------> Origem : " + varSincronizedFolder, "funcSyncFileListAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--------> Destino : " + varIntgFolder, "funcSyncFileListAsync");
                clsRoboCopyService varclsService = new clsRoboCopyService(varclsChannel, "Integração via Ftp");
                // The result object is replaced by the copy service's result, so a copy error
                // makes HasError true and the public wrapper retries the whole sync.
                varclsReturnFunc = await varclsService.funcExecuteRoboCopyAsync(varSincronizedFolder, varIntgFolder);
                // Added even when the copy reported an error, so callers should check HasError
                // before using the path.
                varclsReturnFunc.AddValue(new clsValue("Object", varIntgFolder));
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao sincronizar dos diretórios " + ex.Message, "funcSyncFileListAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcSyncFileListAsync", "funcSyncFileListAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Downloads into the directory of pFilePath. The remote file name is the local file name,
        /// so a download to "C:\x\a.xml" fetches "&lt;directory&gt;/a.xml".
        /// </summary>
        private async Task<clsReturn> funcReceiveFileAsync(Session pFtpClient, string pFtpDirectory, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcReceiveFileAsync", "funcReceiveFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo destino do arquivo a receber ", "funcReceiveFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo será gravado em " + pFilePath, "funcReceiveFileAsync");
                FileInfo fileDestination = new FileInfo(pFilePath);

                // The remote path is built from the directory and the target's name only. Any
                // folders in pFilePath only choose the local destination.
                string varFilePath = clsFunction.funcFixFtpFolder(pFtpDirectory + "/" + fileDestination.Name);
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo será transferido de " + varFilePath, "funcReceiveFileAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Exclui o arquivo no destino ( se ja existir )", "funcReceiveFileAsync");
                // The existing local copy is deleted before the transfer, and Overwrite is also
                // set, so the existing file does not block the download.
                if (File.Exists(pFilePath))
                {
                    File.Delete(pFilePath);
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Transferindo arquivo do origem para o destino", "funcReceiveFileAsync");
                TransferOptions options = new TransferOptions();
                options.OverwriteMode = OverwriteMode.Overwrite;

                // false keeps the remote file after download. Moving or deleting it is left to
                // funcMoveFileAsync or funcDeleteFileAsync.
                pFtpClient.GetFileToDirectory(varFilePath, fileDestination.DirectoryName, false, options);
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcReceiveFile", "funcReceiveFileAsync");
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao receber o arquivo " + ex.Message, "funcReceiveFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcReceiveFileAsync", "funcReceiveFileAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Uploads one local file to every folder that funcGetFolderPathAsync resolves, under every
        /// name from clsSrvGeral.funcGetFileNameAsync. For example, two folders and one name give
        /// two uploads. A missing local file gives error "9999" without contacting the server.
        /// </summary>
        private async Task<clsReturn> funcSendFileAsync(Session pFtpClient, string pFtpDirectory, string pXmlPath, string pFilePath, string pFilialId, string pFileType)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcSendFileAsync", "funcSendFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo a enviar : " + pFilePath, "funcSendFileAsync");
                // The early return still runs the finally trace. The error code lets callers tell
                // a missing local file from a transfer failure.
                if (!File.Exists(pFilePath))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo não encontrado. " + pFilePath, "funcSendFileAsync");
                    varclsReturnFunc.AddError("9999", "Arquivo não encontrado. " + pFilePath);
                    return varclsReturnFunc;
                }
                // The private method resolves the dynamic folder itself, so funcSendFileAsync
                // receives the raw directory.
                pFtpDirectory = funcGetDynFolderName(pFtpDirectory);
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Definindo o Diretório de Gravação", "funcSendFileAsync");
                string varFolderTosend = clsFunction.funcFixFilePath(pFtpDirectory + "//");

                // The folder list may create remote directories as a side effect when the path
                // contains a "#" placeholder.
                List<string> varFolderList = await funcGetFolderPathAsync(pFtpClient, varFolderTosend, pFilePath, pFilialId, pFileType);
                foreach (string varFolder in varFolderList)
                {
                    string varDestination = clsFunction.funcFixFtpFolder(varFolder);
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Diretório de gravação " + varDestination, "funcSendFileAsync");
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo o nome do arquivo remoto", "funcSendFileAsync");
                    // Names are computed again for each folder, with the unresolved directory as
                    // context.
                    List<string> varFilenameList = await clsSrvGeral.funcGetFileNameAsync(null, pFtpDirectory, pFilePath, pFilialId, pFileType, null);
                    string IDOCDatName = "Zalsaria.txt";
                    foreach (string varFileName in varFilenameList)
                    {
                        string varWorkFileName = varFileName;
                        // A file whose local path ends with this fixed name keeps that name on the
                        // server, in place of the generated names.
                        if (pFilePath.EndsWith(IDOCDatName))
                        {
                            varWorkFileName = IDOCDatName;
                        }
                        string varDestinationFileName = clsFunction.funcFixFtpFolder(varDestination + "//" + varWorkFileName);
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo de gravação " + varDestinationFileName, "funcSendFileAsync");
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Enviando arquivo ao Servidor Ftp", "funcSendFileAsync");
                        var options = new TransferOptions();
                        options.OverwriteMode = OverwriteMode.Overwrite;
                        // Check() throws if the transfer failed. The exception leaves both loops,
                        // so later destinations are not uploaded and the error is recorded by the
                        // catch below.
                        pFtpClient.PutFiles(pFilePath, varDestinationFileName, false, options).Check();
                    }
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao enviar o arquivo " + ex.Message, "funcSendFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcSendFileAsync", "funcSendFileAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Turns a destination that may contain "#" placeholders into concrete remote folders,
        /// creating any that do not exist. Without "#" the destination is returned as is and
        /// nothing on the server is checked or created. The session must already be open.
        /// </summary>
        public async Task<List<string>> funcGetFolderPathAsync(Session pFtpClient, string pDestination, string pFilePath, string pFilialId, string pFileType)
        {
            string varFolder = pDestination;
            if (!varFolder.Contains("#"))
            {
                return new List<string> { varFolder };
            }
            // Text from the first "{" onward is cut off before expansion. A "{" at position 0 is
            // left in place because only pos > 0 is handled.
            int pos = varFolder.IndexOf("{");
            if (pos > 0)
            {
                varFolder = clsFunction.funcSubString(varFolder, 0, pos - 1);
            }
            // Backslashes become forward-slash separators, so the split below can walk the
            // segments.
            varFolder = varFolder.Replace(@"\", "//");
            // One placeholder pattern may expand to several folders. Each is handled separately
            // below.
            List<string> varListFolder = await clsSrvGeral.funcDynValueAsync(varclsChannel, varFolder, pFilePath, "", pFilialId, pFileType, null);
            List<string> varFolderList = new List<string>();
            foreach (string strFolder in varListFolder)
            {
                // WinSCP's FileExists also reports existing directories, so a folder that is
                // already there is used as returned by the expansion.
                if (pFtpClient.FileExists(strFolder))
                {
                    varFolderList.Add(strFolder);
                    continue;
                }
                // Walks the path one level at a time and creates each missing level. For example
                // "out/a/b" checks "/out/", "/out/a/" and "/out/a/b/" in turn. Empty segments from
                // repeated slashes are skipped.
                string[] varFolderItem = strFolder.Split('/');
                string varDestination = string.Empty;
                foreach (string varFolderName in varFolderItem)
                {
                    if (string.IsNullOrEmpty(varFolderName))
                    {
                        continue;
                    }
                    // The built path always starts with "/", so a relative expansion is created
                    // from the server root.
                    if (string.IsNullOrEmpty(varDestination))
                    {
                        varDestination = "/" + varFolderName + "/";
                    }
                    else
                    {
                        varDestination = varDestination + varFolderName + "/";
                    }
                    if (pFtpClient.FileExists(varDestination))
                    {
                        continue;
                    }
                    pFtpClient.CreateDirectory(varDestination);
                }
                // Only created folders are normalized here. Existing ones were added unchanged
                // above.
                varDestination = clsFunction.funcFixFtpFolder(varDestination);
                varFolderList.Add(varDestination);
            }
            return varFolderList;
        }

        /// <summary>
        /// Removes the file from each folder resolved for the directory. Filial ID and file type
        /// are empty, so placeholder expansion gets no filial or type data.
        /// </summary>
        private async Task<clsReturn> funcDeleteFileAsync(Session pFtpClient, string pFtpDirectory, string pFileName)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcDeleteFile", "funcDeleteFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Definindo o Diretório do Arquivo", "funcDeleteFileAsync");
                string varDestinationFolder = clsFunction.funcFixFilePath(pFtpDirectory + "//");
                // Resolving a "#" pattern can create folders before anything is deleted.
                List<string> varFolderList = await funcGetFolderPathAsync(pFtpClient, varDestinationFolder, pFileName, "", "");
                foreach (string varFolder in varFolderList)
                {
                    string varDestination = clsFunction.funcFixFtpFolder(varFolder);
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Diretório " + varDestination, "funcDeleteFileAsync");
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo o nome do arquivo remoto", "funcDeleteFileAsync");
                    string varDestinationFileName = clsFunction.funcFixFtpFolder(varDestination + "//" + pFileName);
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Excluindo arquivo : " + varDestinationFileName, "funcDeleteFileAsync");
                    // A failure on one folder stops the loop, and the exception is recorded in the
                    // result.
                    pFtpClient.RemoveFile(varDestinationFileName);
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao excluir o arquivo " + ex.Message, "funcDeleteFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcDeleteFileAsync", "funcDeleteFileAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Moves a file into pFtpDestination under pFtpDirectory, creating that one folder level if
        /// it is missing. A failure to create the folder returns immediately with the exception.
        /// The existence check runs outside any try, so an exception there reaches the retry
        /// wrapper's catch.
        /// </summary>
        private async Task<clsReturn> funcMoveFileAsync(Session pFtpClient, string pFtpDirectory, string pFileName, string pFtpDestination)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Procurando pasta [" + pFtpDestination + "]", "funcMoveFileAsync");
            // The destination is relative to the source directory. For example directory "/in" and
            // destination "done" give "/in/done".
            string varFolder = clsFunction.funcFixFtpFolder(pFtpDirectory + "//" + pFtpDestination);

            if (!pFtpClient.FileExists(varFolder))
            {
                try
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Criando pasta " + varFolder, "funcMoveFileAsync");
                    pFtpClient.CreateDirectory(varFolder);
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Pasta criada com sucesso", "funcMoveFileAsync");
                }
                catch (Exception ex)
                {
                    varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao criar a pasta. " + ex.Message, "funcMoveFileAsync");
                    varclsReturnFunc.AddException(ex);
                    return varclsReturnFunc;
                }
            }
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Movendo arquivo para pasta " + varFolder, "funcMoveFileAsync");

                // Only the name part of pFileName is used, so a full local path still refers to
                // the file inside pFtpDirectory.
                FileInfo varFileInfo = new FileInfo(pFileName);
                string varSoruceFileName = clsFunction.funcFixFtpFolder(pFtpDirectory + "//" + varFileInfo.Name);
                string varTargetFileName = clsFunction.funcFixFtpFolder(varFolder + "//" + varFileInfo.Name);
                // The target keeps the source file's name inside the new folder.
                pFtpClient.MoveFile(varSoruceFileName, varTargetFileName);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo movido com sucesso !!!", "funcMoveFileAsync");
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao mover o arquivo " + ex.Message, "funcMoveFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcMoveFileAsync", "funcMoveFileAsync");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the cache key by joining server, port and user ID with no separator. For example
        /// "host", "22", "user" give "host22user".
        /// </summary>
        private string funcGetConString()
        {
            string varReturnFunc = string.Empty;
            varReturnFunc = varReturnFunc + clsFunction.funcGetValue(varclsChannel.Ftp_Server, "");
            varReturnFunc = varReturnFunc + clsFunction.funcGetValue(varclsChannel.Ftp_Port, "");
            varReturnFunc = varReturnFunc + clsFunction.funcGetValue(varclsChannel.Ftp_UserId, "");
            return varReturnFunc;
        }

        /// <summary>
        /// Returns a session to use. With pUseBuffer true and a matching key, the cached session is
        /// returned without checking whether it is still open. Otherwise any cached session is
        /// closed and dropped, and a new one is configured from the channel, opened and stored as
        /// the shared cache. If Open throws, the cache stays empty.
        /// </summary>
        private async Task<Session> funcGetConnectionAsync(bool pUseBuffer)
        {
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcGetConnection", "funcGetConnectionAsync");

            if (pUseBuffer)
            {
                string varConnString = funcGetConString();
                if (_ConnString.Equals(varConnString) && _FtpClient != null)
                {
                    return _FtpClient;
                }
            }
            {
                // Runs whenever no cached session was returned. Errors from Close are ignored,
                // because the old session is discarded anyway.
                if (_FtpClient != null)
                {
                    try
                    {
                        _FtpClient.Close();
                        _FtpClient = null;
                    }
                    catch
                    {
                        _FtpClient = null;
                    }
                }
            }
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Criando instância do FtpClient", "funcGetConnectionAsync");
            Session varresponse = new Session();
            SessionOptions varSessionOptions = new SessionOptions();
            varSessionOptions.Protocol = funcGetProtocol();
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", $"-> Protocolo : {varSessionOptions.Protocol}", "funcGetConnectionAsync");

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Servidor : " + varclsChannel.Ftp_Server + ":" + varclsChannel.Ftp_Port, "funcGetConnectionAsync");
            varSessionOptions.HostName = varclsChannel.Ftp_Server;
            // int.Parse throws on an empty or non-numeric port. The exception reaches the caller's
            // retry catch.
            varSessionOptions.PortNumber = int.Parse(varclsChannel.Ftp_Port);

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Ftp User ID : " + varclsChannel.Ftp_UserId, "funcGetConnectionAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Ftp Password : " + "************", "funcGetConnectionAsync");
            varSessionOptions.UserName = varclsChannel.Ftp_UserId;
            varSessionOptions.Password = varclsChannel.Ftp_Password;

            // Any non-empty Ftp_Ssl value chooses implicit FTPS, and it takes priority over
            // Ftp_Tls. Any non-empty Ftp_Tls value then chooses explicit FTPS.
            if (!string.IsNullOrEmpty(varclsChannel.Ftp_Ssl))
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Iniciando comunicação utilizando SSL", "funcGetConnectionAsync");
                varSessionOptions.FtpSecure = FtpSecure.Implicit;
            }
            else if (!string.IsNullOrEmpty(varclsChannel.Ftp_Tls))
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Iniciando comunicação utilizando TLS", "funcGetConnectionAsync");
                varSessionOptions.FtpSecure = FtpSecure.Explicit;
            }
            else
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Iniciando comunicação Normal : Sem SSL ou TLS", "funcGetConnectionAsync");
                varSessionOptions.FtpSecure = FtpSecure.None;
            }

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Tentando obter Fingerprint do servidor", "funcGetConnectionAsync");
            try
            {
                // The host key fingerprint is scanned and accepted automatically so that Open does
                // not fail for an unknown host key. It is applied only for SFTP and SCP. A failed
                // scan is traced at Info level and the connection is still attempted.
                string fingerprint = varresponse.ScanFingerprint(varSessionOptions, "SHA-256");
                if (!string.IsNullOrEmpty(fingerprint) && (varSessionOptions.Protocol == Protocol.Sftp || varSessionOptions.Protocol == Protocol.Scp))
                {
                    varSessionOptions.SshHostKeyFingerprint = fingerprint;
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fingerprint obtido com sucesso", "funcGetConnectionAsync");
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Não foi possível obter Fingerprint: " + ex.Message, "funcGetConnectionAsync");
            }

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Abrindo conexão com o servidor remoto", "funcGetConnectionAsync");
            // Open throws on failure before the cache fields are set, so a failed connection never
            // becomes the cached session.
            varresponse.Open(varSessionOptions);
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcGetConnection", "funcGetConnectionAsync");

            // The key is computed again from the current channel values, so the next buffered call
            // by the same settings reuses this session.
            _ConnString = funcGetConString();
            _FtpClient = varresponse;
            return varresponse;
        }

        /// <summary>
        /// Maps the channel's Ftp_Protocol setting to a WinSCP protocol. The value is uppercased
        /// first. An empty or unknown value falls back to SFTP.
        /// </summary>
        private Protocol funcGetProtocol()
        {
            string varFtpPotocol = clsFunction.funcGetValue(varclsChannel.Ftp_Protocol, "").ToUpper();
            Protocol varReturn = Protocol.Sftp;
            if (clsFunction.IsEqual(varFtpPotocol, "WCP-SFTP"))
            {
                varReturn = Protocol.Sftp;
            }
            else if (clsFunction.IsEqual(varFtpPotocol, "WCP-FTP"))
            {
                varReturn = Protocol.Ftp;
            }
            else if (clsFunction.IsEqual(varFtpPotocol, "WCP-SCP"))
            {
                varReturn = Protocol.Scp;
            }
            else if (clsFunction.IsEqual(varFtpPotocol, "WCP-WDAV"))
            {
                varReturn = Protocol.Webdav;
            }
            else if (clsFunction.IsEqual(varFtpPotocol, "WCP-AS3"))
            {
                varReturn = Protocol.S3;
            }
            else
            {
                varReturn = Protocol.Sftp;
            }
            return varReturn;
        }
    }
}
