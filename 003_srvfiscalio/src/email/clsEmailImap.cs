/*
 * Reads an IMAP mailbox for one channel. It lists inbox messages as parsed emails in limited
 * batches and moves, copies or deletes them by UID; sending is rejected as not supported. Every
 * public operation gets its client from funcGetConnectionAsync, which opens, secures and logs in a
 * Limilabs Imap session (directly, through a proxy, over SSL, STARTTLS or OAuth 2.0) and caches it
 * in static fields keyed by the channel's connection settings. The cache and the semaphore that
 * guards move, copy and delete are static, so all instances in the process share one session, and
 * funcCloseConnection clears it for all of them. List, move, copy and delete run inside a retry
 * loop that falls back to a newly opened session after a failure, and they report outcomes and
 * exceptions through clsReturn.
 */
using System;
using NLog;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using util.fiscal.io;
using data.fiscal.io;
using Limilabs.Mail;
using Limilabs.Client.IMAP;
using Limilabs.Mail.Headers;
using Limilabs.Mail.MIME;
using Limilabs.Proxy;

namespace srv.fiscal.io.email
{
    /// <summary>
    /// Implements intEmailType for IMAP on top of clsAbsEmail. Each instance holds one channel's
    /// settings and collaborators, while the session it works with lives in the static fields below
    /// and is shared with every other instance.
    /// </summary>
    public class clsEmailImap : clsAbsEmail, intEmailType
    {

        /// <summary>
        /// Single-permit semaphore shared by every instance. The private move, copy and delete take
        /// it, so only one of them at a time issues commands on the shared Imap session. Listing,
        /// testing and connecting do not take it.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Key of the cached session: the funcGetConnString value for the settings the session was
        /// opened with. funcCloseConnection empties it. A cached session is reused only when this
        /// matches the current channel's key exactly.
        /// </summary>
        private static string _ConnString = string.Empty;
        /// <summary>
        /// Cached, logged-in client reused across calls and instances while the key matches. Null
        /// means the next request must open a new session. It is assigned only after a login
        /// succeeds.
        /// </summary>
        private static Imap _ImapClient = null;

        #region "  [ Construtor ]  "

        /// <summary>
        /// Only stores the collaborators; no connection is opened until an operation asks for one.
        /// A null pclsTaskAction later makes the second argument of funcGetOAuth20UserDataAsync
        /// true.
        /// </summary>
        public clsEmailImap(Configuration pclsConfig, data.fiscal.io.Channel pclsChannel, clsTraceService pclsTraceService, TaskAction pclsTaskAction, List<ChannelScope> pclsScopeList) : base()
        {
            // Atributo
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTraceService;
            varclsTaskAction = pclsTaskAction;
            varclsScopeList = pclsScopeList;
        }

        #endregion

        #region "  [ intEmailType Members ]  "

        /// <summary>
        /// Sending goes through SMTP; this protocol only reads the mailbox.
        /// </summary>
        public Task<clsReturn> funcSendFileAsync(string pFilial, string pFilePath, string pFileType) => funcNotSupportedAsync("funcSendFile");
        /// <summary>
        /// The list overload is rejected the same way, so single and multiple files alike must go
        /// through the sending path.
        /// </summary>
        public Task<clsReturn> funcSendFileAsync(string pFilial, List<string> pFileList, string pFileType) => funcNotSupportedAsync("funcSendFile");


        ///<sumary>
        /// Realiza o teste de conexão com o servidor de e-mail
        ///</sumary>
        public async Task<clsReturn> funcTestConnectionAsync()
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Verifica se o Tipo de Email é OAUTH 2.0
                if (!clsFunction.IsEmpty(varclsChannel.Email_OAuth20) || !clsFunction.IsEmpty(varclsChannel.Email_OAuthPublic))
                {
                    // For OAuth channels the user data is fetched first, with false as the first
                    // argument (the value funcGetConnectionAsync passes when it forces a new
                    // session). A bad credential is therefore reported before any socket is
                    // opened. Its messages are merged into the result, and on error that OAuth
                    // result is returned directly.
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Obtendo UserName e Access Token", "funcTestConnectionAsync");
                    // Trata retorno
                    var varclsReturn = await funcGetOAuth20UserDataAsync(false, varclsTaskAction == null);
                    // Adiciona o retorno
                    varclsReturnFunc.AddRange(varclsReturn);
                    // Verifica se ocorreu erro
                    if (varclsReturn.HasError == true)
                    {
                        return varclsReturn;
                    }
                }

                // Obtém a conexão com o servidor imap
                var varclsEmailClient = await funcGetConnectionAsync(true);

                // Seleciona a caixa de entrada
                var dummy = varclsEmailClient.SelectInbox().MessageCount;

                // Encerra a conexão
                var varclsReturnLocal = funcCloseConnection(varclsEmailClient);
                // The session may come from the cache, so selecting the inbox and reading
                // MessageCount forces a real round trip on it. Closing afterwards also clears the
                // shared cache, and the next operation from any instance reconnects. Close errors
                // are appended without discarding earlier messages.
                if (varclsReturnLocal.HasError == true)
                {
                    varclsReturnFunc.AddRange(varclsReturnLocal);
                }

            }
            catch (Limilabs.Client.ServerException excpt)
            {
                // ServerException is caught on its own but handled like any other exception: it is
                // recorded in the result, not rethrown.
                varclsReturnFunc.AddException(excpt);
            }
            catch (Exception excpt)
            {
                varclsReturnFunc.AddException(excpt);
            }

            return varclsReturnFunc;
        }

        ///<sumary>
        /// Encerra a conexão com o servidor de e-mail
        ///</sumary>
        public async Task<clsReturn> funcCloseConnectionAsync()
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            // funcGetConnectionAsync(true) returns the cached session when the key matches.
            // Otherwise it opens and logs in a new session only so that it can be closed here. If
            // connecting throws, the catch records it and the cache is left as it was.
            try
            {
                // Obtém a conexão com o servidor imap
                varclsReturnFunc = funcCloseConnection(await funcGetConnectionAsync(true));

                // Verifica retorno
                if (varclsReturnFunc.HasError == true)
                {
                    return varclsReturnFunc;
                }

            }
            catch (Limilabs.Client.ServerException excpt)
            {
                varclsReturnFunc.AddException(excpt);
            }
            catch (Exception excpt)
            {
                varclsReturnFunc.AddException(excpt);
            }

            return varclsReturnFunc;
        }

        ///<sumary>
        /// Obtém a lista de e-mails da conta do destinatário
        ///</sumary>
        public async Task<clsReturn> funcGetMailListAsync()
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Retry counter, incremented before each attempt while it is at most 2. Returned
                // errors get up to three attempts. Exceptions get two, because the catch gives up
                // once the counter reaches 2. Example: attempt 1 returns HasError, attempt 2 on a
                // new session returns HasError, and the result of attempt 3 is returned whatever
                // it holds.
                int varRetries = 0;
                // The first attempt reuses the cached session. Any failure turns this off, so
                // later attempts close the cached client and reconnect.
                bool varUseBuffer = true;

                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        // Obtém a lista de e-mails do servidor imap
                        varclsReturnFunc = funcGetMailList(await funcGetConnectionAsync(varUseBuffer));

                        // Verifica retorno
                        if (varclsReturnFunc.HasError == true)
                        {
                            // A returned error may come from a stale or broken session, so the
                            // next attempt discards the cache.
                            varUseBuffer = false;
                        }
                        else
                        {
                            // Success: the result carries the batch under the key Object.
                            break;
                        }
                    }
                    catch (Exception excpt)
                    {
                        // Verifica se deve realizar uma nova tentativa
                        if (varRetries < 2)
                        {
                            // Only an exception on the first attempt is retried. After this
                            // continue the counter becomes 2, so a second exception is recorded
                            // and ends the loop.
                            varUseBuffer = false;
                            // Tenta novamente
                            continue;
                        }
                        else
                        {
                            // The result kept here is whatever the last attempt that returned
                            // produced, or the initial empty one, with this exception appended.
                            varclsReturnFunc.AddException(excpt);
                            break;
                        }
                    }
                }

            }
            catch (Exception excpt)
            {
                varclsReturnFunc.AddException(excpt);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds one batch from the inbox, downloading messages in the order GetAll returns their
        /// UIDs. It stops after 50 messages or once the summed sizes reach 10 MB, so callers move
        /// or delete what they processed and call again for the rest. The list is stored under
        /// Object even when it is empty.
        /// </summary>
        private clsReturn funcGetMailList(Imap pEmailClient)
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            // Objeto
            List<clsMailInfo> varListObject = new List<clsMailInfo>();

            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Inicio de Processamento : funcGetMailList", "funcGetMailList");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Listando e-mails da caixa :" + varclsChannel.Email_MailBox, "funcGetMailList");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Definindo Inbox como a pasta inicial", "funcGetMailList");

                // Define como a pasta inicial
                varclsReturnFunc = funcSelectInbox(pEmailClient);
                // If the inbox cannot be selected, the select result is returned without a list;
                // UIDs only identify messages within the selected folder.
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Obtendo a Lista de E-mails", "funcGetMailList");

                // GetAll yields the UIDs of every message in the selected inbox. Each is then
                // downloaded separately, so a large inbox costs one fetch per message until a
                // limit is hit.
                var varMailList = pEmailClient.GetAll();
                double varTotalSizeMB = 0;

                foreach (var varUidKey in varMailList)
                {
                    var varclsMailInfo = new clsMailInfo();
                    // The UID is kept as text. Move, copy and delete convert it back with
                    // Convert.ToInt64, so it must stay numeric.
                    varclsMailInfo.Uid = varUidKey.ToString();

                    byte[] varMessage = null;
                    // A download failure for one UID is logged and skipped, so one bad message
                    // does not abort the batch. The message stays in the inbox and comes up again
                    // on the next call.
                    try
                    {
                        // Busca o e-mail completo (Header + Body + Attachments)
                        varMessage = pEmailClient.GetMessageByUID(varUidKey);
                    }
                    catch (Exception excpt)
                    {
                        // Registra o erro e segue para o próximo e-mail
                        varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", $"--> Erro ao buscar email UID {varUidKey}: {excpt.Message}", "funcGetMailList");
                        continue;
                    }

                    // A null download is skipped without a trace entry.
                    if (varMessage != null)
                    {
                        // Cria o objeto de Email da biblioteca Limilabs a partir do EML
                        varclsMailInfo.Email = new Limilabs.Mail.MailBuilder().CreateFromEml(varMessage);

                        // Adiciona o item a lista de objetos
                        varListObject.Add(varclsMailInfo);

                        // Adds the MB size that funcGetAttachListSizeInMB reports for this email
                        // to the running total compared against the limit below.
                        varTotalSizeMB = varTotalSizeMB + funcGetAttachListSizeInMB(varclsMailInfo.Email);

                        // Definido limite para ser retornado por interação
                        if (varTotalSizeMB >= 10 || varListObject.Count >= 50)
                        {
                            // The check runs after the message is added, so the message that
                            // crosses a limit is kept. With 4, 4 and 3 MB the batch ends at three
                            // messages totalling 11 MB. With small messages it ends at exactly 50.
                            break;
                        }
                    }
                }

                // Consumers read the List<clsMailInfo> from this key.
                varclsReturnFunc.AddValue(new clsValue("Object", varListObject));
            }
            catch (Exception excpt)
            {
                // A failure outside the per-message fetch, such as in GetAll or CreateFromEml,
                // discards the partial list and returns only the exception. The finally trace
                // still runs.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao obter a lista de e-mails " + excpt.Message, "funcGetMailList");
                varclsReturnFunc.AddException(excpt);
                return varclsReturnFunc;
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcGetMailList", "funcGetMailList");
            }


            return varclsReturnFunc;
        }

        ///<sumary>
        /// Move o e-mail da caixa de entrada INBOX, para outra caixa de e-mails.
        ///</sumary>
        public async Task<clsReturn> funcMoveEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Same retry policy as funcGetMailListAsync: up to three attempts on returned
                // errors and two on exceptions, each retry on a newly opened session.
                int varRetries = 0;
                bool varUseBuffer = true;

                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        // Obtém a conexão com o servidor imap
                        var varclsEmailClient = await funcGetConnectionAsync(varUseBuffer);

                        // Realiza o movimento para a pasta de destino
                        varclsReturnFunc = await funcMoveEmailAsync(varclsEmailClient, pclsMailInfo, pFolderDestination);

                        // Verifica retorno
                        if (varclsReturnFunc.HasError == true)
                        {
                            // A failed move is retried on a new session. The UID is reused
                            // unchanged.
                            varUseBuffer = false;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception excpt)
                    {
                        // Verifica se deve realizar uma nova tentativa
                        if (varRetries < 2)
                        {
                            // Only a first-attempt exception gets another try.
                            varUseBuffer = false;
                            // Tenta novamente
                            continue;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(excpt);
                            break;
                        }
                    }
                }
            }
            catch (Exception excpt)
            {
                varclsReturnFunc.AddException(excpt);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Resolves the destination folder and moves the message by UID while holding the static
        /// semaphore, so move, copy and delete from different instances do not interleave on the
        /// shared session. Unlike delete, it does not call funcSelectInbox before using the UID.
        /// </summary>
        private async Task<clsReturn> funcMoveEmailAsync(Imap pEmailClient, clsMailInfo pclsMailInfo, string pFolderDestination)
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Aguarda até obter o controle da thread
                await _semaphore.WaitAsync();

                // The result of funcGetMailFolder carries the FolderInfo under Object. An error
                // result is returned as is, and the finally still releases the semaphore.
                varclsReturnFunc = funcGetMailFolder(pEmailClient, pFolderDestination);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                FolderInfo varFolderInfo = (FolderInfo)varclsReturnFunc.GetObject("Object");

                // The folder name logged is the one funcGetMailFolder resolved, which may differ
                // in form from pFolderDestination.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Movendo arquivo para pasta " + varFolderInfo.Name, "funcMoveEmailAsync");

                // Move o email para a outrapasta
                pEmailClient.MoveByUID(Convert.ToInt64(pclsMailInfo.Uid), varFolderInfo);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Email movido com sucesso !!!", "funcMoveEmailAsync");
            }
            catch (Exception excpt)
            {
                // Errors are logged and returned, not rethrown, and the public wrapper reacts to
                // HasError by retrying on a new session.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao mover o email. " + excpt.Message, "funcMoveEmailAsync");
                varclsReturnFunc.AddException(excpt);
                return varclsReturnFunc;
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so the permit is
                // not kept after a folder lookup error.
                _semaphore.Release();
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcMoveEmail", "funcMoveEmailAsync");
            }

            return varclsReturnFunc;
        }

        ///<sumary>
        /// Copia o e-mail da caixa de entrada INBOX, para outra caixa de e-mails.
        ///</sumary>
        public async Task<clsReturn> funcCopyEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Same retry pattern as list and move: the counter allows three attempts on
                // returned errors, two on exceptions.
                int varRetries = 0;
                bool varUseBuffer = true;

                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        // Obtém a conexão com o servidor imap
                        var varclsEmailClient = await funcGetConnectionAsync(varUseBuffer);

                        // Realiza a cópia para a pasta de destino
                        varclsReturnFunc = await funcCopyEmailAsync(varclsEmailClient, pclsMailInfo, pFolderDestination);

                        // Verifica retorno
                        if (varclsReturnFunc.HasError == true)
                        {
                            // Retrying a failed copy opens a new session first.
                            varUseBuffer = false;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception excpt)
                    {
                        // Verifica se deve realizar uma nova tentativa
                        if (varRetries < 2)
                        {
                            // A second exception is not retried.
                            varUseBuffer = false;
                            // Tenta novamente
                            continue;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(excpt);
                            break;
                        }
                    }
                }
            }
            catch (Exception excpt)
            {
                varclsReturnFunc.AddException(excpt);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Copy counterpart of the private move: same semaphore, folder lookup and UID conversion,
        /// but CopyByUID leaves the message in its source folder. Whether it is later deleted is up
        /// to the caller.
        /// </summary>
        private async Task<clsReturn> funcCopyEmailAsync(Imap pEmailClient, clsMailInfo pclsMailInfo, string pFolderDestination)
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Aguarda até obter o controle da thread
                await _semaphore.WaitAsync();

                // An error from the folder lookup is returned without copying.
                varclsReturnFunc = funcGetMailFolder(pEmailClient, pFolderDestination);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // The cast assumes funcGetMailFolder stores a FolderInfo under Object when it
                // reports no error.
                FolderInfo varFolderInfo = (FolderInfo)varclsReturnFunc.GetObject("Object");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Copiando arquivo para pasta " + varFolderInfo.Name, "funcCopyEmailAsync");

                // Copia o email para a outra pasta
                pEmailClient.CopyByUID(Convert.ToInt64(pclsMailInfo.Uid), varFolderInfo);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Email movido com sucesso !!!", "funcCopyEmailAsync");
            }
            catch (Exception excpt)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao mover o email. " + excpt.Message, "funcCopyEmailAsync");
                // The error is returned to the wrapper, which may retry on a new session.
                varclsReturnFunc.AddException(excpt);
                return varclsReturnFunc;
            }
            finally
            {
                // Released on every exit from the try, as in move.
                _semaphore.Release();
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcCopyEmail", "funcCopyEmailAsync");
            }

            return varclsReturnFunc;
        }

        ///<sumary>
        /// Exclui o e-mail na caixa de entrada INBOX
        ///</sumary>
        public async Task<clsReturn> funcDeleteEmailAsync(clsMailInfo pclsMailInfo)
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Same retry pattern again: up to three attempts on returned errors, two on
                // exceptions, each retry on a new session.
                int varRetries = 0;
                bool varUseBuffer = true;

                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        // Obtém a conexão com o servidor imap
                        var varclsEmailClient = await funcGetConnectionAsync(varUseBuffer);

                        // Realiza a exclusão do email
                        varclsReturnFunc = await funcDeleteEmailAsync(varclsEmailClient, pclsMailInfo);

                        // Verifica retorno
                        if (varclsReturnFunc.HasError == true)
                        {
                            // A returned delete error forces a reconnect before the next attempt.
                            varUseBuffer = false;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch (Exception excpt)
                    {
                        // Verifica se deve realizar uma nova tentativa
                        if (varRetries < 2)
                        {
                            // Only a first-attempt exception leads to another try.
                            varUseBuffer = false;
                            // Tenta novamente
                            continue;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(excpt);
                            break;
                        }
                    }
                }
            }
            catch (Exception excpt)
            {
                varclsReturnFunc.AddException(excpt);
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Deletes one message by UID under the semaphore, after selecting the inbox again so the
        /// UID refers to the folder it was listed from.
        /// </summary>
        private async Task<clsReturn> funcDeleteEmailAsync(Imap pEmailClient, clsMailInfo pclsMailInfo)
        {
            // Declara o retorno da função
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // Aguarda até obter o controle da thread
                await _semaphore.WaitAsync();

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Início de Processamento : funcDeleteEmail", "funcDeleteEmailAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Definindo Inbox como a pasta inicial", "funcDeleteEmailAsync");

                // Define como a pasta inicial
                varclsReturnFunc = funcSelectInbox(pEmailClient);
                // If the inbox cannot be selected, the method returns without deleting, and the
                // finally still releases the semaphore.
                if (varclsReturnFunc.HasError) return varclsReturnFunc;

                // Logs the subject, so pclsMailInfo.Email must be set, as funcGetMailList does for
                // every message it lists.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Excluindo o e-mail : " + pclsMailInfo.Email.Subject, "funcDeleteEmailAsync");

                // Exclui o e-mail
                pEmailClient.DeleteMessageByUID(Convert.ToInt64(pclsMailInfo.Uid));

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcDeleteEmail", "funcDeleteEmailAsync");
            }
            catch (Exception excpt)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao excluir o email. " + excpt.Message, "funcDeleteEmailAsync");
                // Unlike move and copy, the catch does not return early; both paths reach the
                // single return below after the finally.
                varclsReturnFunc.AddException(excpt);
            }
            finally
            {
                _semaphore.Release();
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcDeleteEmail", "funcDeleteEmailAsync");
            }

            return varclsReturnFunc;
        }

        #endregion

        #region "  [ Métodos Privados ]  "

        /// <summary>
        /// Closes the given client if it is connected and then clears the static cache in every
        /// case, even when Close threw. The next funcGetConnectionAsync therefore builds a new
        /// session whatever pUseBuffer says.
        /// </summary>
        private clsReturn funcCloseConnection(Imap pEmailClient)
        {
            //Declara a variável de controle
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                //Declara a variável de controle
                varclsReturnFunc = new clsReturn();

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Início de Processamento : funcCloseInbound", "funcCloseConnection");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Verificando se a conexão esta aberta", "funcCloseConnection");
                //Verifica se conexão não esta disponível
                if (pEmailClient != null)
                {
                    //Verifica se a conexão esta aberta
                    if (pEmailClient.Connected == true)
                    {
                        // Assigning null to the parameter below only changes this method's local
                        // reference. The cache is cleared by the reset at the end.
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Encerrando conexão", "funcCloseConnection");
                        //Encerra conexão
                        pEmailClient.Close();
                        //Define que a conexão foi encerrada
                        pEmailClient = null;
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Conexão de E-mail (Entrada) encerrada", "funcCloseConnection");
                    }
                    //Se não...
                    else
                    {
                        //Define a variável como nula
                        pEmailClient = null;
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> A conexão já se encontra encerrada", "funcCloseConnection");
                    }
                }
                else
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> A conexão já se encontra encerrada", "funcCloseConnection");
                }
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcCloseInbound", "funcCloseConnection");
            }
            catch (Exception excpt)
            {
                // Close errors are recorded, and the cache reset below still runs.
                varclsReturnFunc.AddException(excpt);
            }

            // Reseta os dados de conexão
            _ConnString = string.Empty;
            // With the client null and the key empty, the reuse check in funcGetConnectionAsync
            // fails, so no caller receives the closed client.
            _ImapClient = null;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the cache key by joining server, port, user id, endpoint, tenant and client id
        /// with no separator, each through clsFunction.funcGetValue with an empty default. Password
        /// and the SSL, TLS and OAuth flags are not in the key, so a change to only those still
        /// reuses a cached session.
        /// </summary>
        private string funcGetConnString()
        {
            string varResult = string.Empty;

            // Realiza a concatenação de todos os campos de conexão
            varResult = varResult + clsFunction.funcGetValue(varclsChannel.Email_ServerIn, "")
                                  + clsFunction.funcGetValue(varclsChannel.Email_PortIn, "")
                                  + clsFunction.funcGetValue(varclsChannel.Email_UserId, "")
                                  + clsFunction.funcGetValue(varclsChannel.UrlEndpoint, "")
                                  + clsFunction.funcGetValue(varclsChannel.TenantId, "")
                                  + clsFunction.funcGetValue(varclsChannel.ClientId, "");

            return varResult;
        }

        /// <summary>
        /// Returns a connected, logged-in Imap client. With pUseBuffer true it returns the cached
        /// client when the key matches. With false it first closes and drops the cached one.
        /// Otherwise it opens a new session, authenticates and stores it as the new cache entry.
        /// Exceptions from port parsing, connect, TLS, OAuth or login propagate to the caller.
        /// </summary>
        private async Task<Imap> funcGetConnectionAsync(bool pUseBuffer)
        {
            // Objeto de Retorno
            Imap varclsEmailClient;

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Início de Processamento : funcGetInbound", "funcGetConnectionAsync");

            if (pUseBuffer == true)
            {
                // Verifica se devemos reutilizar a conexão anterior, caso exista
                string varConnString = funcGetConnString();

                // Both conditions must hold; a matching key with a null client, as after a close,
                // leads to a new connection. No liveness check is made, so a dropped session is
                // replaced only after an operation fails and the retry passes false.
                if (_ConnString.Equals(varConnString) && _ImapClient != null)
                {
                    return _ImapClient;
                }
            }
            else
            {
                // Forced reconnect: the old client is closed if possible. A Close failure is
                // swallowed because the client is only being discarded.
                if (_ImapClient != null)
                {
                    try
                    {
                        // Encerra a conexão anterior
                        _ImapClient.Close();
                        // Reseta os dados de conexão
                        _ImapClient = null;
                    }
                    catch
                    {
                        // Reseta os dados de conexão
                        _ImapClient = null;
                    }
                }
            }

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Criando instância do IMAP", "funcGetConnectionAsync");

            //Instancia o IMAP
            varclsEmailClient = new Imap();

            // A non-null proxy means the TCP connection is made through it and attached to the
            // client. The trace shows the configured proxy address and port.
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Obtendo informações de Proxy", "funcGetConnectionAsync");
            // Obtém o proxy caso exista
            var varLimiProxy = await clsProxyService.funcGetLimiProxyAsync();

            // Verifica se deve ser utilizado Proxy
            if (varLimiProxy != null)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Proxy : " + varclsConfig.ProxyAddress + ":" + varclsConfig.ProxyPort, "funcGetConnectionAsync");

                // int.Parse throws on an empty or non-numeric Email_PortIn, and the exception
                // reaches the caller's retry logic.
                Socket varsocket = varLimiProxy.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn));

                // Through a proxy, any non-empty Email_SslIn means SSL on the attached socket.
                // Otherwise the socket is attached unencrypted and may be upgraded below.
                if (string.IsNullOrEmpty(varclsChannel.Email_SslIn) == false)
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Proxy : Atribuindo conexão SSL", "funcGetConnectionAsync");
                    // Utiliza conexão segura
                    varclsEmailClient.AttachSSL(varsocket, varclsChannel.Email_ServerIn);
                }
                else
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Proxy : Atribuindo conexão normal", "funcGetConnectionAsync");
                    // Utiliza conexão normal
                    varclsEmailClient.Attach(varsocket);
                }
            }

            #region " Conectando servidor de e-mail "

            // A conexão já foi estabelecida pelo proxy
            if (varLimiProxy != null)
            {
                // With a proxy, server and port are used even for OAuth channels. STARTTLS is
                // issued only when TLS is set and SSL is empty, because an SSL socket is already
                // encrypted.
                if (clsFunction.IsEmpty(varclsChannel.Email_TlsIn) == false && string.IsNullOrEmpty(varclsChannel.Email_SslIn))
                {
                    varclsEmailClient.StartTLS();
                }
            }
            //Verifica se é OAUTH 2.0
            else if (clsFunction.IsEmpty(varclsChannel.Email_OAuth20) == false)
            {
                // Without a proxy, OAuth channels connect with SSL to UrlEndpoint and ignore
                // Email_ServerIn, Email_PortIn and the SSL and TLS flags. The branch order puts
                // OAuth 2.0 before OAuth Public and both before SSL and TLS.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão OAuth 2.0 com o servidor de e-mail", "funcGetConnectionAsync");

                varclsEmailClient.ConnectSSL(varclsChannel.UrlEndpoint);
            }
            else if (clsFunction.IsEmpty(varclsChannel.Email_OAuthPublic) == false)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão OAuth Public com o servidor de e-mail", "funcGetConnectionAsync");

                varclsEmailClient.ConnectSSL(varclsChannel.UrlEndpoint);
            }
            //Verifica se servidor IMAP não utiliza conexão segura SSL/TLS
            else if (clsFunction.IsEmpty(varclsChannel.Email_SslIn) && clsFunction.IsEmpty(varclsChannel.Email_TlsIn))
            {
                // Neither SSL nor TLS is set: a plain connection on the configured port.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão [sem TLS e sem SSL] com o servidor de e-mail", "funcGetConnectionAsync");

                varclsEmailClient.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn));
            }
            //Verifica se servidor IMAP utiliza conexão segura TLS
            else if (clsFunction.IsEmpty(varclsChannel.Email_TlsIn) == false)
            {
                // TLS takes this branch even when SSL is also set. The plain connection is
                // upgraded with STARTTLS before login, so credentials are not sent unencrypted.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão [TLS] com o servidor de e-mail", "funcGetConnectionAsync");

                varclsEmailClient.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn));
                varclsEmailClient.StartTLS();
            }
            //Se não, sendo conexão segura SSL
            else
            {
                // Reached only when SSL is set and TLS is empty; the third Connect argument
                // requests SSL from the start.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão [SSL] com o servidor de e-mail", "funcGetConnectionAsync");

                varclsEmailClient.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn), true);
            }

            #endregion

            #region " Login do Servidor de Email "

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Realizando Login no Servidor de e-mail", "funcGetConnectionAsync");

            //Verifica se deve realizar autenticação via OAuth 2.0
            if (!clsFunction.IsEmpty(varclsChannel.Email_OAuth20) || !clsFunction.IsEmpty(varclsChannel.Email_OAuthPublic))
            {
                // The OAuth data is fetched with the same pUseBuffer as the connection, so a
                // forced reconnect passes false here too. An error result becomes an exception
                // carrying all its messages, which aborts the connection attempt before login.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Obtendo UserName e Access Token", "funcGetConnectionAsync");

                // Trata retorno
                var varclsReturn = await funcGetOAuth20UserDataAsync(pUseBuffer, varclsTaskAction == null);
                // Mensagem de erro
                if (varclsReturn.HasError == true)
                {
                    throw new Exception(varclsReturn.funcGetAllMessageResult(true));
                }

                // Conecta no servidor
                String varOAuth20UserName = varclsReturn.GetValue("OAuth20UserName");
                // The user name and token are read from the result by these two keys, and only the
                // user name is traced in clear.
                String varOAuth20UserToken = varclsReturn.GetValue("OAuth20UserToken");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> User Name : " + varOAuth20UserName, "funcGetConnectionAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Access Token : " + "************", "funcGetConnectionAsync");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Realizando LoginOAUTH2 no Servidor de e-mail", "funcGetConnectionAsync");

                //Realiza o login no servidor de e-mail
                varclsEmailClient.LoginOAUTH2(varOAuth20UserName, varOAuth20UserToken);
            }
            else
            {
                // Non-OAuth channels log in with user id and password through UseBestLogin, and
                // the password is only shown masked.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> E-mail User ID : " + varclsChannel.Email_UserId, "funcGetConnectionAsync");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> E-mail Password : " + "************", "funcGetConnectionAsync");

                //Realiza o login no servidor de e-mail
                varclsEmailClient.UseBestLogin(varclsChannel.Email_UserId, varclsChannel.Email_Password);
            }

            #endregion

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcGetInbound", "funcGetConnectionAsync");

            // Salva os dados de conexão
            _ConnString = funcGetConnString();
            // The cache is written only after login succeeds, so a client that failed to connect
            // or log in is never cached. The key is recomputed from the current channel.
            _ImapClient = varclsEmailClient;

            return varclsEmailClient;
        }

        #endregion

    }
}
