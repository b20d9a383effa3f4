/*
 * Reads and deletes messages in a POP3 mailbox through the Limilabs client, using the server,
 * port, user, password and SSL/TLS settings of the channel. A single logged-in client is kept in
 * static fields with a key built from server, port and user, so every instance in the process
 * shares it. funcGetConnectionAsync hands that client back when the key matches; otherwise it
 * closes it and builds, connects and logs in a new one, directly or through a proxy. The public
 * list and delete methods wrap a private worker in a retry loop that drops the cache after a
 * failure, so later attempts start a new session. Listing downloads whole messages up to a size or
 * count limit, move and copy both end in deletion, and closing empties the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using data.fiscal.io;
using NLog;
using util.fiscal.io;

namespace srv.fiscal.io.email
{
    /// <summary>
    /// Implements the intEmailType mailbox operations for POP3. The channel, config, tracer and
    /// task state it reads live in clsAbsEmail fields that the constructor fills.
    /// </summary>
    public class clsEmailPop3 : clsAbsEmail, intEmailType
    {
        /// <summary>
        /// Cache key of the client held in _Pop3Client, as produced by funcGetConnString. It is
        /// static, so one value is shared by every instance and channel in the process.
        /// </summary>
        private static string _ConnString = string.Empty;
        /// <summary>
        /// Logged-in client that is reused while the key matches. It is assigned only after Login
        /// succeeds, and cleared by funcCloseConnection or just before a replacement is built.
        /// </summary>
        private static Limilabs.Client.POP3.Pop3 _Pop3Client = null;

        /// <summary>
        /// Single-slot gate shared by all instances. It serializes the delete command in the
        /// private funcDeleteEmailAsync, so two deletions do not issue commands on the shared
        /// client at the same moment.
        /// </summary>
        private static System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Only stores its arguments; no connection is opened until a method calls
        /// funcGetConnectionAsync.
        /// </summary>
        public clsEmailPop3(Configuration pclsConfig,
                            Channel pclsChannel,
                            clsTraceService pclsTraceService,
                            TaskAction pclsTaskAction,
                            List<ChannelScope> pclsScopeList)
        {
            varclsConfig = pclsConfig;
            varclsChannel = pclsChannel;
            varclsTracer = pclsTraceService;
            varclsTaskAction = pclsTaskAction;
            varclsScopeList = pclsScopeList;
        }

        /// <summary>
        /// Sending goes through SMTP; this protocol only reads the mailbox.
        /// </summary>
        public Task<clsReturn> funcSendFileAsync(string pFilial, string pFilePath, string pFileType) => funcNotSupportedAsync("funcSendFile");
        /// <summary>
        /// The list overload answers the same way and never touches the mailbox.
        /// </summary>
        public Task<clsReturn> funcSendFileAsync(string pFilial, List<string> pFileList, string pFileType) => funcNotSupportedAsync("funcSendFile");


        /// <summary>
        /// Checks the settings end to end. Passing false forces a fresh connect and login instead
        /// of reusing the cache, and GetAll proves the mailbox can be listed. The connection is
        /// then closed and the cache cleared, and the result is the one from funcCloseConnection or
        /// the caught exception.
        /// </summary>
        public async Task<clsReturn> funcTestConnectionAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varEmailClient = await funcGetConnectionAsync(false);
                var varMessages = varEmailClient.GetAll();

                var envelopes = varMessages.Count();

                varclsReturnFunc = funcCloseConnection(varEmailClient);
            }
            catch (ServerException e)
            {
                varclsReturnFunc.AddException(e);
            }
            catch (Exception err)
            {
                varclsReturnFunc.AddException(err);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Closes whatever funcGetConnectionAsync(true) yields: the cached client when its key
        /// matches the current channel, otherwise a newly opened and logged-in one. A mismatch
        /// therefore costs a login just to close it, and either way the static cache ends empty.
        /// </summary>
        public async Task<clsReturn> funcCloseConnectionAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                var varEmailClient = await funcGetConnectionAsync(true);

                varclsReturnFunc = funcCloseConnection(varEmailClient);

                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;
            }
            catch (ServerException e)
            {
                varclsReturnFunc.AddException(e);
            }
            catch (Exception err)
            {
                varclsReturnFunc.AddException(err);
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Allows up to three attempts. Trace: attempt 1 uses the cache; if it returns HasError,
        /// attempt 2 reconnects, and so does attempt 3, whose result is returned whatever it holds.
        /// If an attempt throws, a throw on attempt 1 only drops the cache, but a throw on attempt
        /// 2 or 3 is added to the result and ends the loop. Throws alone therefore allow at most
        /// two attempts.
        /// </summary>
        public async Task<clsReturn> funcGetMailListAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseCache = true;

                while (varRetries <= 2)
                {
                    varRetries++;

                    try
                    {
                        // Connection and login failures throw here, while any failure inside
                        // funcGetMailList comes back as HasError, because that method catches
                        // everything.
                        varclsReturnFunc = funcGetMailList(await funcGetConnectionAsync(varUseCache));

                        if (varclsReturnFunc.HasError)
                        {
                            varUseCache = false;
                        }
                        else
                            break;
                    }
                    catch (Exception err)
                    {
                        if (varRetries <= 1)
                        {
                            varUseCache = false;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(err);
                            break;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                varclsReturnFunc.AddException(err);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Downloads messages in listing order and wraps each one in a clsMailInfo keyed by its
        /// UID; the list is returned as the value named "Object". The batch stops once the running
        /// attachment total reaches 10 or 50 messages are held, and the message that crosses the
        /// limit is kept. Example: totals of 4, 4 and 3 give running sums of 4, 8 and 11, so the
        /// loop breaks after the third message with three held. Nothing is removed from the mailbox
        /// here.
        /// </summary>
        private clsReturn funcGetMailList(Limilabs.Client.POP3.Pop3 pEmailClient)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            List<clsMailInfo> varMailList = new List<clsMailInfo>();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Inicio de Processamento : funcGetMailList", "funcGetMailList");
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Listando e-mails da caixa :" + varclsChannel.Email_MailBox, "funcGetMailList");

                var varEmailList = pEmailClient.GetAll();

                double varAttachTotalSize = 0;

                foreach (var varEmail in varEmailList)
                {
                    clsMailInfo varclsMailInfo = new clsMailInfo();

                    // GetAll yields UIDs, so this string is exactly what DeleteMessageByUID needs
                    // later.
                    varclsMailInfo.Uid = varEmail.ToString();

                    // Fetches and parses the full raw message, so each pass of the loop downloads
                    // one whole message.
                    varclsMailInfo.Email = new Limilabs.Mail.MailBuilder().CreateFromEml(pEmailClient.GetMessageByUID(varEmail));

                    varMailList.Add(varclsMailInfo);

                    // Adds this message's value from the base-class helper to the total; only the
                    // sum is compared with the limit.
                    varAttachTotalSize += funcGetAttachListSizeInMB(varclsMailInfo.Email);

                    if (varAttachTotalSize >= 10 || varMailList.Count >= 50)
                        break;
                }
                varclsReturnFunc.AddValue(new clsValue("Object", varMailList));
            }
            catch (Exception err)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao obter a lista de e-mails " + err.Message, "funcGetMailList");
                varclsReturnFunc.AddException(err);
                // Returns without the list value, so a partly read batch is discarded. The caller
                // sees HasError, which in funcGetMailListAsync triggers a reconnect and a full
                // retry.
                return varclsReturnFunc;
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcGetMailList", "funcGetMailList");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// POP3 has no folders, so moving and copying both reduce to deleting the message from the
        /// mailbox by its UID.
        /// </summary>
        public async Task<clsReturn> funcMoveEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination)
        {
            return await funcDeleteEmailAsync(pclsMailInfo);
        }

        public async Task<clsReturn> funcCopyEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination)
        {
            return await funcDeleteEmailAsync(pclsMailInfo);
        }

        /// <summary>
        /// Uses the same three-attempt pattern as funcGetMailListAsync: an error result drops the
        /// cache and retries, and a second throw ends the loop with the exception recorded.
        /// </summary>
        public async Task<clsReturn> funcDeleteEmailAsync(clsMailInfo pclsMailInfo)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                int varRetries = 0;
                bool varUseCache = true;

                while (varRetries <= 2)
                {
                    varRetries++;

                    try
                    {
                        var varEmailClient = await funcGetConnectionAsync(varUseCache);

                        varclsReturnFunc = await funcDeleteEmailAsync(varEmailClient, pclsMailInfo);

                        if (varclsReturnFunc.HasError)
                        {
                            varUseCache = false;
                        }
                        else
                            break;
                    }
                    catch (Exception err)
                    {
                        if (varRetries <= 1)
                        {
                            varUseCache = false;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(err);
                            break;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                varclsReturnFunc.AddException(err);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Sends the delete for one UID on the given client while holding _semaphore. Errors are
        /// traced and returned rather than thrown, so the public method sees HasError and retries
        /// on a fresh connection. Under POP3 this only marks the message; the server applies
        /// deletions when the session ends with QUIT.
        /// </summary>
        private async Task<clsReturn> funcDeleteEmailAsync(Limilabs.Client.POP3.Pop3 pEmailClient, clsMailInfo pclsMailInfo)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                await _semaphore.WaitAsync();

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Início de Processamento : funcDeleteEmail", "funcDeleteEmailAsync");

                // Reads Email.Subject, so pclsMailInfo must carry the parsed message from
                // funcGetMailList. A null Email throws here and is reported as a failed delete.
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Excluindo o e-mail : " + pclsMailInfo.Email.Subject, "funcDeleteEmailAsync");

                pEmailClient.DeleteMessageByUID(pclsMailInfo.Uid);

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcDeleteEmail", "funcDeleteEmailAsync");
            }
            catch (Exception err)
            {
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao excluir o email. " + err.Message, "funcDeleteEmailAsync");
                varclsReturnFunc.AddException(err);
            }
            finally
            {
                // Released in finally so an error cannot leave the gate held and block later
                // deletions.
                _semaphore.Release();

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcDeleteEmail", "funcDeleteEmailAsync");
            }
            return varclsReturnFunc;
        }
        /// <summary>
        /// Closes the given client if it is still connected, traces each branch and reports errors
        /// in the result. The static key and client are cleared after the try, so the cache is
        /// empty even when Close throws and the next funcGetConnectionAsync builds a new session.
        /// </summary>
        private clsReturn funcCloseConnection(Limilabs.Client.POP3.Pop3 pEmailClient)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Início de Processamento : funcCloseInbound", "funcCloseConnection");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Verificando se a conexão esta aberta", "funcCloseConnection");

                if (pEmailClient != null)
                {
                    if (pEmailClient.Connected)
                    {
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Encerrando conexão", "funcCloseConnection");

                        pEmailClient.Close();

                        pEmailClient = null;

                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Conexão de E-mail (Entrada) encerrada", "funcCloseConnection");

                    }
                    else
                    {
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
            catch (Exception err)
            {
                varclsReturnFunc.AddException(err);
            }

            _ConnString = string.Empty;
            _Pop3Client = null;

            return varclsReturnFunc;
        }

        /// <summary>
        /// Builds the cache key from server, port and user, appended with no separators; each value
        /// passes through clsFunction.funcGetValue with an empty default. For server "srv", port
        /// "995" and user "u" the key is "srv995u". Password and SSL/TLS settings are not part of
        /// the key, so changing only those still matches the cached client.
        /// </summary>
        private string funcGetConnString()
        {

            string varConnString = string.Empty;

            varConnString += clsFunction.funcGetValue(varclsChannel.Email_ServerIn, "");
            varConnString += clsFunction.funcGetValue(varclsChannel.Email_PortIn, "");
            varConnString += clsFunction.funcGetValue(varclsChannel.Email_UserId, "");

            return varConnString;
        }
        /// <summary>
        /// Returns the cached client only when pUseBuffer is true, the key matches and a client
        /// exists. Otherwise any cached client is closed, with close errors swallowed, and a new
        /// one is built, connected, logged in and cached.
        /// </summary>
        private async Task<Limilabs.Client.POP3.Pop3> funcGetConnectionAsync(bool pUseBuffer)
        {

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Início de Processamento : funcGetInbound", "funcGetConnectionAsync");
            if (pUseBuffer == true)
            {
                string varConnString = funcGetConnString();

                if (_ConnString.Equals(varConnString) && _Pop3Client != null)
                    return _Pop3Client;
            }
            {
                // Runs whenever reuse did not happen, including when pUseBuffer is false, so the
                // old session is closed before it is replaced.
                if (_Pop3Client != null)
                {
                    try
                    {
                        _Pop3Client.Close();
                        _Pop3Client = null;
                    }
                    catch
                    {
                        _Pop3Client = null;
                    }
                }
            }

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Criando instância do POP3", "funcGetConnectionAsync");

            var varEmailClient = new Limilabs.Client.POP3.Pop3();

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> IgnoreInvalidCertificate : true", "funcGetConnectionAsync");
            varEmailClient.ServerCertificateValidate += funcCertificateValidator;

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Obtendo informações de Proxy", "funcGetConnectionAsync");
            // A null result means no proxy, and the direct-connection branches below are used.
            var varProxyClient = await clsProxyService.funcGetLimiProxyAsync();

            if (varProxyClient != null)
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Proxy : " + varclsConfig.ProxyAddress + ":" + varclsConfig.ProxyPort, "funcGetConnectionAsync");

                // The port must parse as an integer; a bad value throws FormatException out to the
                // caller's retry loop.
                var varProxySocket = varProxyClient.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn));

                if (!string.IsNullOrEmpty(varclsChannel.Email_SslIn))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Proxy : Atribuindo conexão SSL", "funcGetConnectionAsync");

                    varEmailClient.AttachSSL(varProxySocket, varclsChannel.Email_ServerIn);
                }
                else
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Proxy : Atribuindo conexão normal", "funcGetConnectionAsync");

                    varEmailClient.Attach(varProxySocket);
                }
            }

            if (varProxyClient != null)
            {
                // After attaching through the proxy, STARTTLS runs only when TLS is set and SSL is
                // empty, because an SSL-wrapped socket is already encrypted.
                if (!clsFunction.IsEmpty(varclsChannel.Email_TlsIn) && string.IsNullOrEmpty(varclsChannel.Email_SslIn))
                    varEmailClient.StartTLS();
            }
            else if (clsFunction.IsEmpty(varclsChannel.Email_SslIn) && clsFunction.IsEmpty(varclsChannel.Email_TlsIn))
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão [sem TLS e sem SSL] com o servidor de e-mail", "funcGetConnectionAsync");
                varEmailClient.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn));
            }
            else if (!clsFunction.IsEmpty(varclsChannel.Email_TlsIn))
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão [TLS] com o servidor de e-mail", "funcGetConnectionAsync");
                varEmailClient.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn));
                varEmailClient.StartTLS();
            }
            else
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Abrindo conexão [SSL] com o servidor de e-mail", "funcGetConnectionAsync");
                varEmailClient.Connect(varclsChannel.Email_ServerIn, int.Parse(varclsChannel.Email_PortIn), true);
            }



            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Realizando Login no Servidor de e-mail", "funcGetConnectionAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> E-mail User ID : " + varclsChannel.Email_UserId, "funcGetConnectionAsync");
            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> E-mail Password : ************", "funcGetConnectionAsync");

            // A failed login throws before the cache fields are set, so no client is cached
            // afterwards and the next call starts over.
            varEmailClient.Login(varclsChannel.Email_UserId, varclsChannel.Email_Password);

            varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcGetInbound", "funcGetConnectionAsync");

            // The key is recomputed from the current channel, so the next cached call for the same
            // server, port and user reuses this client.
            _ConnString = funcGetConnString();
            _Pop3Client = varEmailClient;

            return varEmailClient;
        }
    }
}
