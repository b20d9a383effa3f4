using data.fiscal.io;
using util.fiscal.io;
using System;
using System.IO;
using System.Collections.Generic;
using NLog;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Renci.SshNet.Common;

namespace srv.fiscal.io.ftp
{
    /// <summary>
    /// Opens SFTP connections for one channel, reusing a single static client across instances and
    /// serializing the public file operations through one static semaphore.
    /// </summary>
    public class clsFtpSsh : clsAbsFtp, intFtpType
    {
        #region SINGLETON

        /// <summary>
        /// Static, so every instance in the process shares this client whatever its channel; reuse
        /// is decided only by comparing _ConnString.
        /// </summary>
        private static SftpClient _FtpClient = null;
        /// <summary>
        /// Server, port and user id joined without separators, as built by funcGetConString; empty
        /// means there is no cached client.
        /// </summary>
        private static string _ConnString = string.Empty;
        /// <summary>
        /// Single slot: only one retried operation at a time, across all instances, can touch the
        /// shared client.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        #endregion

        #region CONSTRUTOR
        public clsFtpSsh(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTraceService)
            : base()
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTraceService;
        }
        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Moves a remote file from pFtpDirectory into its subfolder pFtpDestination, taking up to
        /// three attempts; only the first attempt may reuse the cached client, later ones
        /// reconnect.
        /// </summary>
        public async Task<clsReturn> funcMoveFileAsync(string pFtpDirectory, string pFileName, string pFtpDestination)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varRetries = 0;
                bool varUseBuffer = true; // Primeira tentativa usa buffer
                // varRetries is incremented inside the loop, so the body runs at most three times
                // (values 1, 2, 3).
                while (varRetries <= 2)
                {
                    try
                    {
                        // The wait sits inside the try, so the finally always releases it; if the
                        // wait itself threw, Release would free a slot that was never taken.
                        await _semaphore.WaitAsync();

                        // Counted before connecting, so a failed connection still uses up an
                        // attempt.
                        varRetries++;

                        var varFtpClient = await this.funcGetConnectionAsync(varUseBuffer);

                        // Tenta mover
                        varclsReturnFunc = await this.funcMoveFileAsync(varFtpClient, pFtpDirectory, pFileName, pFtpDestination);

                        // A returned error is retried with a new connection; after the third
                        // attempt the loop ends and that error result is what the caller gets.
                        if (varclsReturnFunc.HasError)
                        {
                            // A failure may come from a stale cached session, so the next attempt
                            // forces a fresh connection.
                            varUseBuffer = false; // Na próxima tentativa, não usa o buffer
                            continue; // Próxima tentativa...
                        }

                        break; // Saiu do loop : Finalizado com sucesso
                    }
                    catch (Exception exLoop)
                    {
                        // Gera um erro na última tentativa de envio
                        if (varRetries > 1)
                        {
                            // An exception on the second attempt already ends the loop, so
                            // exceptions get two tries while error results get three.
                            varclsReturnFunc.AddException(exLoop);
                            break; // Saiu do loop com Erro de Exception
                        }

                        varUseBuffer = false;  // Na próxima tentativa, não usa o buffer
                        continue; // Próxima tentativa se tiver erro de exception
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
        /// Deletes a remote file using the same three-attempt, reconnect-after-failure loop as the
        /// move.
        /// </summary>
        public async Task<clsReturn> funcDeleteFileAsync(string pFtpDirectory, string pFileName)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varRetries = 0;
                bool varUseBuffer = true; // Primeira tentativa usa buffer
                // Attempts are numbered 1 to 3; only the first may use the cached client.
                while (varRetries <= 2)
                {
                    try
                    {
                        await _semaphore.WaitAsync();

                        // Incremented before connecting, so a connection failure counts as an
                        // attempt.
                        varRetries++;

                        var varFtpClient = await this.funcGetConnectionAsync(varUseBuffer);

                        // Tenta excluir
                        varclsReturnFunc = await this.funcDeleteFileAsync(varFtpClient, pFtpDirectory, pFileName);

                        // Error results from the inner delete are retried; the last one is
                        // returned as is.
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; // Na próxima tentativa, não usa o buffer
                            continue; // Próxima tentativa...
                        }

                        break; // Saiu do loop : Finalizado com sucesso
                    }
                    catch (Exception exLoop)
                    {
                        // Gera um erro na última tentativa de envio
                        if (varRetries > 1)
                        {
                            // The second exception stops retrying and is added to the last
                            // returned result.
                            varclsReturnFunc.AddException(exLoop);
                            break; // Saiu do loop com Erro de Exception
                        }

                        varUseBuffer = false;  // Na próxima tentativa, não usa o buffer
                        continue; // Próxima tentativa se tiver erro de exception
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
        /// Downloads pFtpDirectory plus the file name of pFilePath into the local path pFilePath,
        /// with the same retry loop.
        /// </summary>
        public async Task<clsReturn> funcReceiveFileAsync(string pFtpDirectory, string pFilePath)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varRetries = 0;
                bool varUseBuffer = true; // Primeira tentativa usa buffer
                while (varRetries <= 2)
                {
                    try
                    {
                        await _semaphore.WaitAsync();

                        varRetries++;

                        var varFtpClient = await this.funcGetConnectionAsync(varUseBuffer);

                        // Tenta receber
                        varclsReturnFunc = await this.funcReceiveFileAsync(varFtpClient, pFtpDirectory, pFilePath);

                        // Each retry reopens the local file with FileMode.Create, so a partial
                        // download from a failed attempt is overwritten.
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; // Na próxima tentativa, não usa o buffer
                            continue; // Próxima tentativa...
                        }

                        break; // Saiu do loop : Finalizado com sucesso
                    }
                    catch (Exception exLoop)
                    {
                        // Gera um erro na última tentativa de envio
                        if (varRetries > 1)
                        {
                            // Stops at the second exception; only error results reach a third
                            // attempt.
                            varclsReturnFunc.AddException(exLoop);
                            break; // Saiu do loop com Erro de Exception
                        }

                        varUseBuffer = false;  // Na próxima tentativa, não usa o buffer
                        continue; // Próxima tentativa se tiver erro de exception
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
        /// Uploads a local file to every folder and file name resolved from the document data, with
        /// the same retry loop.
        /// </summary>
        public async Task<clsReturn> funcSendFileAsync(string pFtpDirectory, string pXmlPath, string pFilePath, string pFilialId, string pFileType)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                int varRetries = 0;
                bool varUseBuffer = true; // Primeira tentativa usa buffer
                while (varRetries <= 2)
                {
                    try
                    {
                        await _semaphore.WaitAsync();

                        varRetries++;

                        var varFtpClient = await this.funcGetConnectionAsync(varUseBuffer);

                        // Tenta enviar
                        varclsReturnFunc = await this.funcSendFileAsync(varFtpClient, pFtpDirectory, pXmlPath, pFilePath, pFilialId, pFileType);

                        // A retry uploads again to all destinations, including any that succeeded
                        // on the earlier attempt.
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; // Na próxima tentativa, não usa o buffer
                            continue; // Próxima tentativa...
                        }

                        break; // Saiu do loop : Finalizado com sucesso
                    }
                    catch (Exception exLoop)
                    {
                        // Gera um erro na última tentativa de envio
                        if (varRetries > 1)
                        {
                            // The second exception ends the loop and is added to the last result.
                            varclsReturnFunc.AddException(exLoop);
                            break; // Saiu do loop com Erro de Exception
                        }

                        varUseBuffer = false;  // Na próxima tentativa, não usa o buffer
                        continue; // Próxima tentativa se tiver erro de exception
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
        /// Checks a folder is writable by uploading the fiscal test file and deleting it again, on
        /// its own connection and holding the semaphore.
        /// </summary>
        public async Task<clsReturn> funcTestDirectoryAsync(string pFtpDirectory)
        {
            var varclsReturnFunc = new clsReturn();

            await _semaphore.WaitAsync();
            try
            {
                // Obtem uma conexão com o ftp sem buffer (Sempre cria nova conexão)
                var varclsFtpClient = await this.funcGetConnectionAsync(false);

                // Recupera o caminho do arquivo de teste
                var varFilePath = new clsFileManager().funcGetFiscalFile();

                // Envia o arquivo pra raiz da pasta
                varclsReturnFunc = await this.funcSendFileAsync(varclsFtpClient, pFtpDirectory, varFilePath, varFilePath, string.Empty, string.Empty);
                // On failure the method returns before closing, so the connection stays stored in
                // the static cache.
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                // Obtem o nome do arquivo de teste para excluir no ftp
                var varFileInfo = new FileInfo(varFilePath);

                // Apaga o arquivo de teste
                varclsReturnFunc = await this.funcDeleteFileAsync(varclsFtpClient, pFtpDirectory, varFileInfo.Name);
                // An early return here leaves the uploaded test file and the open connection in
                // place.
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                // Fecha a conexão
                varclsReturnFunc = await this.funcCloseConnectionAsync(varclsFtpClient);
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
        /// Opens a fresh connection and closes it; a failure to connect surfaces as an exception
        /// added to the result.
        /// </summary>
        public async Task<clsReturn> funcTestConnectionAsync()
        {
            var varclsReturnFunc = new clsReturn();

            await _semaphore.WaitAsync();
            try
            {
                // Obtem uma conexão com o ftp sem buffer (Sempre cria nova conexão)
                var varclsFtpClient = await this.funcGetConnectionAsync(false);

                // varText and varIsConnected are read but not used by the result.
                var varText = varclsFtpClient.GetType();
                var varIsConnected = varclsFtpClient.IsConnected;

                // Fecha a conexão
                varclsReturnFunc = await this.funcCloseConnectionAsync(varclsFtpClient);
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
        /// Disconnects the given client and always clears the static cache, even when the
        /// disconnect throws.
        /// </summary>
        private async Task<clsReturn> funcCloseConnectionAsync(SftpClient pFtpClient)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcDisconnect", "funcCloseConnectionAsync");

                // Desconectando o cliente
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Ftp", "-> Verificando se a conexão esta aberta", "funcCloseConnectionAsync");
                // Setting pFtpClient to null below only clears the parameter; the cache is cleared
                // after the try.
                if (pFtpClient != null)
                {
                    if (pFtpClient.IsConnected)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Ftp", "-> Encerrando conexão", "funcCloseConnectionAsync");
                        pFtpClient.Disconnect();

                        pFtpClient = null;

                        varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Ftp", "-> Conexão Ftp encerrada", "funcCloseConnectionAsync");
                    }
                    else
                    {
                        pFtpClient = null;
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Ftp", "-> A conexão já se encontra encerrada", "funcCloseConnectionAsync");
                    }
                }
                else
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Ftp", "-> A conexão já se encontra encerrada", "funcCloseConnectionAsync");
                }

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcDisconnect", "funcCloseConnectionAsync");
            }
            catch (Exception ex)
            {
                // Disconnect errors go into the result instead of being thrown, so the cache
                // clearing below still runs.
                varclsReturnFunc.AddException(ex);
            }

            // Limpando os dados em buffer
            _ConnString = string.Empty;
            // After this the next buffered request makes a new connection, because _FtpClient is
            // null.
            _FtpClient = null;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Lists the file names in a remote folder with the same three-attempt loop.
        /// </summary>
        public async Task<clsReturn> funcGetFileListAsync(string pFtpDirectory)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varRetries = 0;
                bool varUseBuffer = true; // Primeira tentativa usa buffer
                while (varRetries <= 2)
                {
                    try
                    {
                        await _semaphore.WaitAsync();

                        varRetries++;

                        var varFtpClient = await this.funcGetConnectionAsync(varUseBuffer);

                        // Tenta listar
                        varclsReturnFunc = await this.funcGetFileListAsync(varFtpClient, pFtpDirectory);

                        // A listing error is retried on a new connection; the last result is
                        // returned.
                        if (varclsReturnFunc.HasError)
                        {
                            varUseBuffer = false; // Na próxima tentativa, não usa o buffer
                            continue; // Próxima tentativa...
                        }

                        break; // Saiu do loop : Finalizado com sucesso
                    }
                    catch (Exception exLoop)
                    {
                        // Gera um erro na última tentativa de envio
                        if (varRetries > 1)
                        {
                            // The second exception ends retrying and is added to the current
                            // result.
                            varclsReturnFunc.AddException(exLoop);
                            break; // Saiu do loop com Erro de Exception
                        }

                        varUseBuffer = false;  // Na próxima tentativa, não usa o buffer
                        continue; // Próxima tentativa se tiver erro de exception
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
        #endregion

        #region PRIVATE METHODS
        /// <summary>
        /// Returns the file names of pFtpDirectory in the value "Object" as a List&lt;string&gt;,
        /// in server order.
        /// </summary>
        private async Task<clsReturn> funcGetFileListAsync(SftpClient pFtpClient, string pFtpDirectory)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcGetFileListAsync", "funcGetFileListAsync");

                // Buscando a lista de arquivos  no FTP
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Listando arquivos do diretório :" + pFtpDirectory, "funcGetFileListAsync");
                // The list is filled only after ListDirectory succeeds, so on error no "Object"
                // value is added.
                var varVetFileList = new List<string>();

                // Posiciona o diretório de origem do FTP
                IEnumerable<SftpFile> varFileList = pFtpClient.ListDirectory(pFtpDirectory);

                // Listando os arquivos
                foreach (SftpFile varftpfile in varFileList)
                {
                    if (varftpfile.IsRegularFile)
                        varVetFileList.Add(varftpfile.Name);
                }

                varclsReturnFunc.AddValue(new clsValue("Object", varVetFileList));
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
        /// Only the file name of pFilePath is used to build the remote source path; its local
        /// folder is ignored.
        /// </summary>
        private async Task<clsReturn> funcReceiveFileAsync(SftpClient pFtpClient, string pFtpDirectory, string pFilePath)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcReceiveFileAsync", "funcReceiveFileAsync");

                // Definindo o destino do arquivo a receber
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo destino do arquivo a receber", "funcReceiveFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo será gravado em " + pFilePath, "funcReceiveFileAsync");

                // Recuperando apenas o nome do arquivo
                var varFileInfo = new FileInfo(pFilePath);

                // Montando o diretório no servidor
                string varSourceDirectory = clsFunction.funcFixFtpFolder(pFtpDirectory + "/" + varFileInfo.Name, false);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo será transferido de " + varSourceDirectory, "funcReceiveFileAsync");

                // Excluindo o arquivo antes de trazer
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Exclui o arquivo no destino ( se ja existir )", "funcReceiveFileAsync");
                // Deleting first means a download failure leaves no old copy behind, only the
                // partial new file.
                if (File.Exists(pFilePath))
                {
                    File.Delete(pFilePath);
                }

                // Criando arquivo do destino
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Criando nome do arquivo destino", "funcReceiveFileAsync");
                using (var varFileStream = new FileStream(pFilePath, FileMode.Create))
                {
                    // Enviando o arquivo para o diretório destino
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Transferindo arquivo do origem para o destino", "funcReceiveFileAsync");

                    // Transferindo o arquivo
                    pFtpClient.BufferSize = 4096;
                    // DownloadFile runs synchronously; the async signature only wraps the result.
                    pFtpClient.DownloadFile(varSourceDirectory, varFileStream);
                }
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
        /// Uploads pFilePath once per resolved folder and once per generated file name in each
        /// folder.
        /// </summary>
        private async Task<clsReturn> funcSendFileAsync(SftpClient pFtpClient, string pFtpDirectory, string pXmlPath, string pFilePath, string pFilialId, string pFileType)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcSendFileAsync", "funcSendFileAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo a enviar : " + pFilePath, "funcSendFileAsync");

                // A missing source file is an error result, not an exception, so the caller's
                // retry loop tries again.
                if (!File.Exists(pFilePath))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Arquivo não encontrado. " + pXmlPath, "funcSendFileAsync");
                    // The message names pXmlPath, not pFilePath, even though pFilePath is the file
                    // checked.
                    varclsReturnFunc.AddError("9999", "Arquivo não encontrado. " + pXmlPath, null);
                    return varclsReturnFunc;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Definindo o Diretório de Gravação", "funcSendFileAsync");

                // Montando o diretorio inicial
                string varFtpDestination = clsFunction.funcFixFilePath(pFtpDirectory + @"//");

                // Muda o diretório já com o destino
                // Verifica se existem diretórios dinamicos
                List<string> varVetFolder = await this.funcGetFolderPathAsync(pFtpClient, varFtpDestination, pXmlPath, pFilialId, pFileType);

                // Enviando o arquivo para o diretório destino
                foreach (string pFtpDestination in varVetFolder)
                {
                    // Montando o diretorio informado pelo usuário
                    string varDestination = clsFunction.funcFixFtpFolder(pFtpDestination, false);

                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Diretório de gravação " + varDestination, "funcSendFileAsync");

                    // Lendo o arquivo de origem
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Lendo conteúdo do arquivo a transmitir", "funcSendFileAsync");
                    // The file is opened once per folder and rewound for each name, so every
                    // upload sends the full content.
                    using (FileStream varSourceStream = new FileStream(pFilePath, FileMode.Open, FileAccess.Read))
                    {
                        // Nome arquivo ja formatado
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo o nome do arquivo remoto", "funcSendFileAsync");
                        // Names come from the document data, so one source file can be stored
                        // under several names.
                        List<string> vetFileName = await clsSrvGeral.funcGetFileNameAsync(null, pFtpDirectory, pFilePath, pFilialId, pFileType, null);

                        // Enviando os arquivos necessarios
                        foreach (var pFileName in vetFileName)
                        {
                            string varDestinationFile = clsFunction.funcFixFtpFolder(varDestination + @"//" + pFileName, false);

                            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Enviando arquivo ao Servidor Ftp", "funcSendFileAsync");

                            // Enviando o arquivo
                            pFtpClient.BufferSize = 4096;
                            // Each upload reads the stream to its end; rewinding is needed before
                            // the next name.
                            varSourceStream.Position = 0;
                            pFtpClient.UploadFile(varSourceStream, varDestinationFile);

                            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Finalizado o envio do arquivo ao Servidor Ftp", "funcSendFileAsync");
                        }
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
        /// Monta uma pasta FTP com base em um destino informado
        /// </summary>
        /// <param name="pDestination">Diretorio que será criado</param>
        /// <param name="pFilePath">Caminho do arquivo a ser enviado, para reconhecer uma tag dinamica</param>
        /// <param name="pFilialId">FilialId do arquivo enviado</param>
        /// <param name="pFileType">Tipo de arquivo a ser transmitido (NFe, CTe, MDFe, NFCe)</param>
        /// <returns>Lista de pastas criadas</returns>
        public async Task<List<string>> funcGetFolderPathAsync(SftpClient pFtpClient, string pDestination, string pFilePath, string pFilialId, string pFileType)
        {
            //Se não tiver # na string de destino ele já devolve sem fazer o tratamento de pastas dinamicas
            if (!pDestination.Contains("#"))
            {
                // Without '#' no dynamic tags exist and the destination is used as is, without
                // checking or creating it.
                return new List<string>() { pDestination };
            }

            string varDestination = pDestination;

            //Remove as funções para poder processar especifico a pasta
            int varInicioFuncao = varDestination.IndexOf("{");
            // The text from the first '{' on is dropped; an index of 0 keeps the whole string, so
            // a leading '{' is not removed.
            if (varInicioFuncao > 0)
            {
                varDestination = clsFunction.funcSubString(varDestination, 0, varInicioFuncao);
            }

            //Corrige a barra
            varDestination = varDestination.Replace(@"\", "//");

            //Converte as TAG dinamicas da string varDestination para processar o diretorio
            List<string> varVetFolder = await clsSrvGeral.funcDynValueAsync(this.varclsChannel, varDestination, pFilePath, "", pFilialId, pFileType, null);

            // Holds one existing or created folder per resolved path, in the order of
            // varVetFolder.
            List<string> path = new List<string>();

            //Verifica e cria a pasta
            foreach (string varDir in varVetFolder)
            {
                // An existing folder is kept with its resolved spelling; a created one is rebuilt
                // as an absolute path.
                if (pFtpClient.Exists(varDir))
                {
                    path.Add(varDir);
                }
                else
                {
                    // Empty segments are skipped, so doubled slashes like "a//b" collapse; e.g.
                    // "x//y" builds "/x/", then "/x/y/".
                    string[] foldersParts = varDir.Split('/');
                    string nextPath = string.Empty;
                    foreach (string fp in foldersParts)
                    {
                        if (!string.IsNullOrEmpty(fp))
                        {
                            if (string.IsNullOrEmpty(nextPath))
                            {
                                nextPath = "/" + fp + "/";
                            }
                            else
                            {
                                nextPath = nextPath + fp + "/";
                            }

                            // Each level is created separately, since CreateDirectory makes one
                            // level only.
                            if (!pFtpClient.Exists(nextPath))
                            {
                                pFtpClient.CreateDirectory(nextPath);
                            }
                        }
                    }
                    nextPath = clsFunction.funcFixFtpFolder(nextPath, false);
                    path.Add(nextPath);
                }
            }

            return path;
        }

        /// <summary>
        /// Deletes pFileName in each folder resolved from the directory; pFileName is passed where
        /// funcGetFolderPathAsync expects a file path.
        /// </summary>
        private async Task<clsReturn> funcDeleteFileAsync(SftpClient pFtpClient, string pFtpDirectory, string pFileName)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcDeleteFile", "funcDeleteFileAsync");

                // Montando a raiz das pastas
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Definindo o Diretório do Arquivo", "funcDeleteFileAsync");

                // Montando o diretorio inicial
                string varFtpDestination = clsFunction.funcFixFilePath(pFtpDirectory + @"//");

                // Muda o diretório já com o destino
                List<string> varVetFolder = await this.funcGetFolderPathAsync(pFtpClient, varFtpDestination, pFileName, string.Empty, string.Empty);

                // Percorrendo todas as pastas
                foreach (string pFolder in varVetFolder)
                {
                    // Ajustando 
                    string varFolder = clsFunction.funcFixFtpFolder(pFolder, false);

                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Diretório " + varFolder, "funcDeleteFileAsync");

                    // Buscando o nome do arquivo
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo o nome do arquivo remoto", "funcDeleteFileAsync");
                    string varDestination = clsFunction.funcFixFtpFolder(varFolder + @"//" + pFileName, false);

                    // Efetuando a exclusão do arquivo
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Excluindo arquivo : " + varDestination, "funcDeleteFileAsync");
                    // A failure in one folder stops the loop, so later folders keep their copy.
                    pFtpClient.DeleteFile(varDestination);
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
        /// Moves by copying then deleting, creating the destination subfolder first if needed.
        /// </summary>
        private async Task<clsReturn> funcMoveFileAsync(SftpClient pFtpClient, string pFtpDirectory, string pFileName, string pFtpDestination)
        {
            var varclsReturnFunc = new clsReturn();

            // Montando o diretorio carregado
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Procurando pasta [" + pFtpDestination + "]", "funcMoveFileAsync");
            // Only one folder level is created; a missing parent makes CreateDirectory fail.
            string varDestination = clsFunction.funcFixFtpFolder(pFtpDirectory + "//" + pFtpDestination, false);

            // Posiciona o diretorio de destino do FTP caso não exista, cria
            if (!pFtpClient.Exists(varDestination))
            {
                try
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Criando pasta " + varDestination, "funcMoveFileAsync");
                    pFtpClient.CreateDirectory(varDestination);
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Pasta criada com sucesso", "funcMoveFileAsync");
                }
                catch (Exception ex)
                {
                    varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao criar a pasta. " + ex.Message, "funcMoveFileAsync");
                    varclsReturnFunc.AddException(ex);
                    // Folder creation failure returns at once, before any copy or delete.
                    return varclsReturnFunc;

                }
            }

            // Movendo o arquivo
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Definindo o caminho dos arquivos", "funcMoveFileAsync");
                var varFileInfo = new FileInfo(pFileName);

                string varSourceDirectory = clsFunction.funcFixFtpFolder(pFtpDirectory + "//" + varFileInfo.Name, false);
                string varDestinationDirectory = clsFunction.funcFixFtpFolder(varDestination + "//" + varFileInfo.Name, false);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Transferindo arquivo para pasta " + varDestination, "funcMoveFileAsync");

                // Lendo o arquivo de origem
                using (Stream varStream = pFtpClient.OpenRead(varSourceDirectory))
                {
                    // Enviando o arquivo para o diretório destino
                    pFtpClient.UploadFile(varStream, varDestinationDirectory);
                }

                // Excluindo o arquivo original
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Excluindo o arquivo na pasta " + pFtpDirectory, "funcMoveFileAsync");
                // The source is deleted only after the upload stream is closed, so a failed copy
                // keeps the original.
                pFtpClient.DeleteFile(varSourceDirectory);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "--> Arquivo movido com sucesso !!!", "funcMoveFileAsync");
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Ftp", "--> Erro ao mover o arquivo. " + ex.Message, "funcMoveFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcMoveFileAsync", "funcMoveFileAsync");
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Separei uma função para obter a string de conexão para poder ser utilizada em diferentes partes em comparação no pooling
        /// </summary>
        /// <returns></returns>
        private string funcGetConString()
        {
            // The cache key; changing server, port or user makes a buffered request reconnect.
            string varConnString = "";

            // Parts are joined with no separator, so different values can form the same key, e.g.
            // server "a1" port "22" and server "a" port "122".
            varConnString = string.Empty
                          + clsFunction.funcGetValue(varclsChannel.Ftp_Server, "")
                          + clsFunction.funcGetValue(varclsChannel.Ftp_Port, "")
                          + clsFunction.funcGetValue(varclsChannel.Ftp_UserId, "");

            return varConnString;

        }

        #endregion

        /// <summary>
        /// Reconstruido o método de obter conexão para trabalhar de forma sincrona
        /// A forma antiga estava gerando várias conexões e quando estourava o numero de retry o problema
        /// sempre estava relacionado a forma de conexão
        /// </summary>
        /// <returns></returns>
        public async Task<SftpClient> funcGetConnectionAsync(bool pUseBuffer)
        {
            // Returns a connected client, either the cached one or a new one that replaces it in
            // the cache.
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Início de Processamento : funcGetConnection", "funcGetConnectionAsync");

            //Usa uma string de conexão para obter a instância e compara periodicamente para ver se mudou a bagaça de alguma forma
            //Senão ele fecha a instância e cria outra...
            if (pUseBuffer)
            {
                string varConnString = funcGetConString();
                // The cached client's IsConnected is not checked, so a dropped session is returned
                // until a failure forces reconnection.
                if (_ConnString.Equals(varConnString) && _FtpClient != null)
                {
                    return _FtpClient;
                }
            }
            {
                //A instância do buffer que não será reutilizada é fechada
                if (_FtpClient != null)
                {
                    // Disconnect errors are ignored; the cache is cleared either way.
                    try
                    {
                        _FtpClient.Disconnect();
                        _FtpClient = null;
                    }
                    catch
                    {
                        _FtpClient = null;
                    }
                }
            }

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo os parâmetros de conexão", "funcGetConnectionAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Ftp User ID : " + varclsChannel.Ftp_UserId, "funcGetConnectionAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Ftp Password : ************", "funcGetConnectionAsync");

            // Cria a chave de conexão
            var varPassword = new PasswordAuthenticationMethod(varclsChannel.Ftp_UserId, varclsChannel.Ftp_Password);

            // Estabelecendo a conexão
            ConnectionInfo varConnectionInfo = null;
            // Caso esteja definido um proxy, faz a conexão através do Proxy
            if (!string.IsNullOrEmpty(varclsConfig.ProxyAddress))
            {
                int varProxyPort = 0;
                try
                {
                    // An unparseable proxy port falls back to 0 instead of failing.
                    varProxyPort = int.Parse(varclsConfig.ProxyPort);
                }
                catch
                {
                    varProxyPort = 0;
                }

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Proxy : " + varclsConfig.ProxyAddress + ":" + varclsConfig.ProxyPort, "funcGetConnectionAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Servidor : " + varclsChannel.Ftp_Server + ":" + varclsChannel.Ftp_Port, "funcGetConnectionAsync");

                // The channel port is parsed with int.Parse, so a non-numeric port throws here and
                // the caller counts it as an attempt.
                varConnectionInfo = new ConnectionInfo(varclsChannel.Ftp_Server, int.Parse(varclsChannel.Ftp_Port),
                                                        varclsChannel.Ftp_UserId, ProxyTypes.Http, varclsConfig.ProxyAddress, varProxyPort,
                                                        varclsConfig.UserID, varclsConfig.Senha, varPassword);
            }
            else
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Servidor : " + varclsChannel.Ftp_Server + ":" + varclsChannel.Ftp_Port, "funcGetConnectionAsync");

                varConnectionInfo = new ConnectionInfo(varclsChannel.Ftp_Server, int.Parse(varclsChannel.Ftp_Port), varclsChannel.Ftp_UserId, varPassword);
            }

            // Seta o retry da conexão
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Definindo parametros de Retry e TimeOut", "funcGetConnectionAsync");
            // Retry count applied inside SSH.NET when connecting, separate from the three attempts
            // made by the callers.
            varConnectionInfo.RetryAttempts = 5;

            // Abre a conexão com o cliente FTP
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Criando instância do SFtp Client", "funcGetConnectionAsync");
            var varFtpClient = new SftpClient(varConnectionInfo);     // Cria instancia do FTPClient 
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Abrindo conexão com o servidor remoto", "funcGetConnectionAsync");
            varFtpClient.Connect();

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Ftp", "-> Fim de Processamento : funcGetConnection", "funcGetConnectionAsync");

            // Guardando os dados em buffer
            _ConnString = funcGetConString();
            _FtpClient = varFtpClient;

            return varFtpClient;

        }

    }
}
