/*
 * Sends files as e-mail attachments over SMTP for one channel, and tests the channel by sending a
 * fixed message to its mailbox; mailbox operations such as listing or deleting are not supported.
 * Every send and test gets its client from funcGetConnectionAsync. That method either reuses one
 * client cached in two static fields, which all instances share and which are keyed by server,
 * port and user, or builds a new client through an optional proxy with plain, TLS, SSL or OAuth
 * settings and logs in. The send overloads try up to three times and leave the client cached;
 * funcCloseConnection closes it and clears the cache.
 */
using Limilabs.Client;
using Limilabs.Client.SMTP;
using Limilabs.Mail;
using Limilabs.Mail.Headers;
using NLog;
using srv.fiscal.io.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.email
{
    public class clsEmailSmtp : clsAbsEmail, intEmailType
    {
        /// <summary>
        /// Key of the cached client, built by funcGetConnString. It is static, so every instance in
        /// the process shares one value. It is empty until the first successful connection and
        /// again after funcCloseConnection.
        /// </summary>
        private static string _ConnString = string.Empty;
        /// <summary>
        /// Cached SMTP client that funcGetConnectionAsync returns when pUseBuffer is true and the
        /// key matches. It is set only after connect and login succeed, and it is cleared by
        /// funcCloseConnection or replaced by the next new connection.
        /// </summary>
        private static Smtp _SmtpClient = null;

        /// <summary>
        /// Stores the settings in inherited fields that the methods below read. Whether
        /// pclsTaskAction is null is later passed to funcGetOAuth20UserDataAsync as its second
        /// argument.
        /// </summary>
        public clsEmailSmtp(data.fiscal.io.Configuration pclsConfig, data.fiscal.io.Channel pclsChannel, util.fiscal.io.clsTraceService pclsTraceService, data.fiscal.io.TaskAction pclsTaskAction, List<data.fiscal.io.ChannelScope> pclsScopeList)
        {
            this.varclsConfig = pclsConfig;
            this.varclsChannel = pclsChannel;
            this.varclsTracer = pclsTraceService;
            this.varclsTaskAction = pclsTaskAction;
            this.varclsScopeList = pclsScopeList;
        }

        /// <summary>
        /// SMTP only sends; the mailbox is read through IMAP or POP3.
        /// </summary>
        public Task<clsReturn> funcGetMailListAsync() => funcNotSupportedAsync("funcGetMailList");
        /// <summary>
        /// Delete, move and copy likewise delegate to funcNotSupportedAsync, passing the operation
        /// name without its Async suffix.
        /// </summary>
        public Task<clsReturn> funcDeleteEmailAsync(clsMailInfo pclsMailInfo) => funcNotSupportedAsync("funcDeleteEmail");
        public Task<clsReturn> funcMoveEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination) => funcNotSupportedAsync("funcMoveEmail");
        public Task<clsReturn> funcCopyEmailAsync(clsMailInfo pclsMailInfo, string pFolderDestination) => funcNotSupportedAsync("funcCopyEmail");


        /// <summary>
        /// Checks the channel end to end: it connects, logs in, sends one real message and then
        /// closes the connection. Errors, including connection and login failures thrown by
        /// funcGetConnectionAsync, are collected into the returned clsReturn rather than thrown.
        /// </summary>
        public async Task<clsReturn> funcTestConnectionAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // The OAuth data is fetched here with false as the first argument, before any
                // connection exists, so a token problem is reported without opening a socket.
                // funcGetConnectionAsync fetches it again for the login itself.
                if (!clsFunction.IsEmpty(varclsChannel.Email_OAuth20) || !clsFunction.IsEmpty(varclsChannel.Email_OAuthPublic))
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Obtendo UserName e Access Token", "funcTestConnectionAsync");
                    clsReturn OAuth20 = await this.funcGetOAuth20UserDataAsync(false, (varclsTaskAction == null));
                    varclsReturnFunc.AddRange(OAuth20);
                    if (OAuth20.HasError)
                    {
                        // Returns the OAuth result itself; no connection has been opened yet, so
                        // nothing needs closing.
                        return OAuth20;
                    }
                }

                MailBuilder varMailBuilder = new MailBuilder();
                varMailBuilder.Subject = "Fiscal.io - Teste de Conexão";
                varMailBuilder.Text = "Conexão realizada com sucesso";
                // The sender falls back to the login user id when no explicit From address is set.
                // In both branches the recipient is Email_MailBox, so the test message goes to the
                // channel's own mailbox.
                if (!clsFunction.IsEmpty(varclsChannel.Email_From))
                {
                    varMailBuilder.From.Add(new MailBox(varclsChannel.Email_From));
                    varMailBuilder.To.Add(new MailBox(varclsChannel.Email_MailBox));
                }
                else
                {
                    varMailBuilder.From.Add(new MailBox(varclsChannel.Email_UserId));
                    varMailBuilder.To.Add(new MailBox(varclsChannel.Email_MailBox));
                }

                IMail varEmailObj = varMailBuilder.Create();
                // Passing true lets a cached client for the same server, port and user be reused,
                // so the test may run over an existing session instead of a new one.
                Smtp varclsEmailClient = await this.funcGetConnectionAsync(true);

                varclsEmailClient.Configuration.AllowPartialSending = true;
                varclsEmailClient.SendMessage(varEmailObj);

                // Closing here also clears the static cache, so after a test the next send opens a
                // new connection. Only close errors are merged; a successful close adds nothing.
                clsReturn varCloseConnection = this.funcCloseConnection(varclsEmailClient);
                if (varCloseConnection.HasError)
                {
                    varclsReturnFunc.AddRange(varCloseConnection);
                }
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

        /// <summary>
        /// Closes the cached client. Because it asks for the connection with pUseBuffer true, a
        /// missing or non-matching cache makes funcGetConnectionAsync open and log in a new client
        /// first, which is then closed at once. A connection failure ends up as an exception in the
        /// result.
        /// </summary>
        public async Task<clsReturn> funcCloseConnectionAsync()
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                Smtp varclsEmailClient = await this.funcGetConnectionAsync(true);
                varclsReturnFunc = this.funcCloseConnection(varclsEmailClient);
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }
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

        /// <summary>
        /// Wraps a single path in a list and sends it with the retry schedule below.
        /// varResetConnection is passed as pUseBuffer, so true means reuse the cached client and
        /// false forces a new one.
        /// </summary>
        public async Task<clsReturn> funcSendFileAsync(string pFilial, string pFilePath, String pFileType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varRetries = 0;
                bool varResetConnection = true;

                // At most three attempts: varRetries is raised before each one, so the attempts
                // run with 1, 2 and 3. Example: attempt 1 on the cached client returns an error,
                // then attempt 2 on a fresh client succeeds and breaks. Only attempt 2's result is
                // returned, because varclsReturnFunc is reassigned on each attempt.
                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        Smtp varclsEmailClient = await this.funcGetConnectionAsync(varResetConnection);

                        List<string> varFilePathList = new List<string>()
                        {
                            pFilePath
                        };

                        // The private overload catches its own send errors and reports them in the
                        // result, so HasError, not an exception, is the usual retry trigger.
                        // Exceptions that reach the catch below come mostly from connecting or
                        // logging in.
                        varclsReturnFunc = await this.funcSendFileAsync(varclsEmailClient, pFilial, varFilePathList, pFileType);
                        if (varclsReturnFunc.HasError)
                        {
                            varResetConnection = false;
                            continue;
                        }

                        break;
                    }
                    catch (Exception ex)
                    {
                        // A thrown exception is retried only on the first attempt. From the second
                        // attempt on, it is added to the result and the loop stops. The first
                        // attempt's exception is not recorded.
                        if (varRetries <= 1)
                        {
                            varResetConnection = false;
                            continue;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(ex);
                            break;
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

        /// <summary>
        /// Uses the same retry schedule as the single-path overload but passes the caller's list
        /// unchanged. An empty list still builds a message with no attachments and passes a null
        /// first path on to funcDynValueAsync.
        /// </summary>
        public async Task<clsReturn> funcSendFileAsync(string pFilial, List<string> pFileList, String pFileType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                int varRetries = 0;
                bool varResetConnection = true;

                while (varRetries <= 2)
                {
                    try
                    {
                        varRetries++;

                        Smtp varclsEmailClient = await this.funcGetConnectionAsync(varResetConnection);

                        varclsReturnFunc = await this.funcSendFileAsync(varclsEmailClient, pFilial, pFileList, pFileType);
                        if (varclsReturnFunc.HasError)
                        {
                            varResetConnection = false;
                            continue;
                        }

                        break;
                    }
                    catch (Exception ex)
                    {
                        if (varRetries <= 1)
                        {
                            varResetConnection = false;
                            continue;
                        }
                        else
                        {
                            varclsReturnFunc.AddException(ex);
                            break;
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

        /// <summary>
        /// Builds one message from the channel settings and sends it on pConnection once for each
        /// subject returned by clsSrvGeral.funcDynValueAsync. It does not close pConnection, so the
        /// client stays cached for the next call.
        /// </summary>
        private async Task<clsReturn> funcSendFileAsync(Smtp pConnection, string pFilial, List<string> pFileList, String pFileType)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Início de Processamento : funcSendFile", "funcSendFileAsync");

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Preparando e-mail para envio", "funcSendFileAsync");
                MailBuilder varMailBuilder = new MailBuilder();
                // Only a value with exactly one comma is rewritten; for example "XML, PDF" becomes
                // "XML e PDF", while "XML, PDF, TXT" is left as it is.
                if (pFileType.Count(r => r.Equals(',')) == 1)
                {
                    pFileType = pFileType.Replace(",", " e");
                }

                varMailBuilder.Subject = "Fiscal.io";
                // A channel subject replaces the generated file-type text. Without one, two files
                // of type "XML, PDF" give "Fiscal.io - Arquivos XML e PDF", and a single file gets
                // "Arquivo" instead.
                if (!clsFunction.IsEmpty(varclsChannel.Email_Subject))
                {
                    varMailBuilder.Subject += " - " + varclsChannel.Email_Subject;
                }
                else
                {
                    if (pFileList.Count > 1)
                    {
                        varMailBuilder.Subject += " - Arquivos " + pFileType.Trim();
                    }
                    else
                    {
                        varMailBuilder.Subject += " - Arquivo " + pFileType.Trim();
                    }
                }

                varMailBuilder.Text = "Arquivo(s) enviado(s) pelo Fiscal.io Monitor.";
                varMailBuilder.Text += Environment.NewLine + "Plataforma: Fiscal.io(https://plataforma.example )";
                // All attachments are added before any subject is expanded, so every message sent
                // below carries the same files.
                foreach (String varFilePath in pFileList)
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Anexando arquivo ao e-mail : " + varFilePath, "funcSendFileAsync");
                    varMailBuilder.AddAttachment(varFilePath);
                }

                // The sender follows the same rule as the test message: Email_From when it is set,
                // otherwise Email_UserId.
                if (!clsFunction.IsEmpty(varclsChannel.Email_From))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Atribuindo o remetente : " + varclsChannel.Email_From, "funcSendFileAsync");
                    varMailBuilder.From.Add(new MailBox(varclsChannel.Email_From));
                }
                else
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Atribuindo o remetente : " + varclsChannel.Email_UserId, "funcSendFileAsync");
                    varMailBuilder.From.Add(new MailBox(varclsChannel.Email_UserId));
                }

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Atribuindo o destinatário : " + varclsChannel.Email_MailBox, "funcSendFileAsync");
                varMailBuilder.To.Add(new MailBox(varclsChannel.Email_MailBox));

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Criando o objeto de e-mail", "funcSendFileAsync");
                string varFilePath1 = pFileList.FirstOrDefault();
                // The built subject is passed along with the first file path, the filial and the
                // file type, and may come back as several subjects. The builder is reused, so
                // every message shares body, attachments and addresses and differs only in
                // subject. If the list is empty, nothing is sent and the result has no error.
                List<string> varSubjectList = await clsSrvGeral.funcDynValueAsync(varclsChannel, varMailBuilder.Subject, varFilePath1, "", pFilial, pFileType, null);
                foreach (string varSubject in varSubjectList)
                {
                    varMailBuilder.Subject = varSubject;

                    IMail varEmailObj = varMailBuilder.Create();
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Enviando o e-mail " + varMailBuilder.Subject, "funcSendFileAsync");
                    // Messages go out one at a time on the same connection. If one fails, those
                    // already sent stay sent, and a retry from a public overload rebuilds and
                    // sends the whole set again.
                    pConnection.SendMessage(varEmailObj);
                }
            }
            catch (Exception ex)
            {
                // The exception is both logged at Error level and added to the result, so the
                // caller sees HasError instead of an exception.
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsChannel, "Integração via Email", "--> Erro ao enviar o(s) arquivo(s). Erro : " + ex.Message, "funcSendFileAsync");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Fim de Processamento : funcSendFile", "funcSendFileAsync");
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Closes pEmailClient only if it is still connected, and traces which case applied. The
        /// static cache is cleared at the end, so the next funcGetConnectionAsync call builds a new
        /// client.
        /// </summary>
        private clsReturn funcCloseConnection(Smtp pEmailClient)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                clsReturn funcReturn = new clsReturn();
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Início de Processamento : funcCloseOutbound", "funcCloseConnection");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Verificando se a conexão esta aberta", "funcCloseConnection");
                if (pEmailClient != null)
                {
                    if (pEmailClient.Connected)
                    {
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Encerrando conexão", "funcCloseConnection");
                        pEmailClient.Close();
                        // Nulling the parameter does not affect the caller's variable or
                        // _SmtpClient; the static reset below is what drops the shared client.
                        pEmailClient = null;
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Conexão de E-mail (Saída) encerrada", "funcCloseConnection");
                    }
                    else
                    {
                        pEmailClient = null;
                        this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> A conexão já se encontra encerrada", "funcCloseConnection");
                    }
                }
                else
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> A conexão já se encontra encerrada", "funcCloseConnection");
                }
            }
            catch (Exception ex)
            {
                this.varclsTracer.funcTrace(LogLevel.Error, this.varclsChannel, "Integração via Email", "-> Error " + ex.Message, "funcCloseConnection");
                varclsReturnFunc.AddException(ex);
            }
            finally
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Fim de Processamento : funcCloseOutbound", "funcCloseConnection");
            }

            // Reached after a successful close and after a caught Close failure, so the cache is
            // emptied in both cases.
            _ConnString = string.Empty;
            _SmtpClient = null;
            return varclsReturnFunc;
        }


        /// <summary>
        /// Builds the cache key by plain concatenation with no separator; for example, server
        /// "smtp.host", port "587" and user "u1" give "smtp.host587u1". Password, SSL, TLS and
        /// OAuth settings are not part of the key, so two channels that differ only in those share
        /// a cached client.
        /// </summary>
        private string funcGetConnString()
        {
            String varconnString = string.Empty;

            varconnString += clsFunction.funcGetValue(varclsChannel.Email_ServerOut, "") +
                clsFunction.funcGetValue(varclsChannel.Email_PortOut, "") +
                clsFunction.funcGetValue(varclsChannel.Email_UserId, "");

            return varconnString;
        }

        /// <summary>
        /// Returns a logged-in SMTP client for the channel. With pUseBuffer true it returns the
        /// cached client when the key matches. Otherwise, or when pUseBuffer is false, it builds,
        /// connects, logs in and caches a new client. Failures are thrown, not returned, so callers
        /// wrap this method in try blocks.
        /// </summary>
        private async Task<Smtp> funcGetConnectionAsync(Boolean pUseBuffer)
        {
            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Início de Processamento : funcGetOutbound", "funcGetConnectionAsync");

            if (pUseBuffer)
            {
                string varConnString = this.funcGetConnString();
                // On a key mismatch the old cached client is not closed here; it is simply
                // replaced when the new client is stored at the end.
                if (_ConnString.Equals(varConnString))
                {
                    if (_SmtpClient != null)
                    {
                        return _SmtpClient;
                    }
                }
            }
            else
            {
                // Forcing a new connection first closes any cached client and ignores errors from
                // Close, so a broken session does not block the reconnect.
                if (_SmtpClient != null)
                {
                    try
                    {
                        _SmtpClient.Close();
                        _SmtpClient = null;
                    }
                    catch
                    {
                        _SmtpClient = null;
                    }
                }
            }

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Criando instância do SMTP", "funcGetConnectionAsync");
            Smtp varclsEmailClient = new Smtp();

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Obtendo informações de Proxy", "funcGetConnectionAsync");
            // When a proxy client is returned, it opens the socket itself. The Smtp object is then
            // attached to that socket instead of calling Connect, and the direct branches below
            // are skipped.
            Limilabs.Proxy.IProxyClient varclsProxy = await clsProxyService.funcGetLimiProxyAsync();
            if (varclsProxy != null)
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Proxy : " + varclsConfig.ProxyAddress + ":" + varclsConfig.ProxyPort, "funcGetConnectionAsync");
                // int.Parse throws when Email_PortOut is empty or not a number, and the callers
                // receive that as an exception.
                var varclsConn = varclsProxy.Connect(varclsChannel.Email_ServerOut, int.Parse(varclsChannel.Email_PortOut));
                if (!string.IsNullOrEmpty(varclsChannel.Email_SslOut))
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Proxy : Atribuindo conexão SSL", "funcGetConnectionAsync");
                    varclsEmailClient.AttachSSL(varclsConn, varclsChannel.Email_ServerOut);
                }
                else
                {
                    this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Proxy : Atribuindo conexão normal", "funcGetConnectionAsync");
                    varclsEmailClient.Attach(varclsConn);
                }
            }

            // Without a proxy, the else-if chain picks the connection in this order: OAuth, then
            // neither SSL nor TLS, then TLS, and implicit SSL last. Example: with SSL and TLS both
            // set and no OAuth, the TLS branch wins.
            if (varclsProxy != null)
            {
                // The socket is already attached through the proxy; only StartTLS is still needed.
                if (string.IsNullOrEmpty(varclsChannel.Email_SslOut) && (!clsFunction.IsEmpty(varclsChannel.Email_TlsOut) || !clsFunction.IsEmpty(varclsChannel.Email_OAuth20) || !clsFunction.IsEmpty(varclsChannel.Email_OAuthPublic)))
                {
                    varclsEmailClient.StartTLS();
                }
            }
            else if (!clsFunction.IsEmpty(varclsChannel.Email_OAuth20) || !clsFunction.IsEmpty(varclsChannel.Email_OAuthPublic))
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Abrindo conexão OAuth 2.0 com o servidor de e-mail", "funcGetConnectionAsync");
                // With OAuth and no proxy, the host is UrlEndpoint, not Email_ServerOut, and no
                // port is given, so the library's default port is used before StartTLS upgrades
                // the session.
                varclsEmailClient.Connect(varclsChannel.UrlEndpoint);
                varclsEmailClient.StartTLS();
            }
            else if (clsFunction.IsEmpty(varclsChannel.Email_SslOut) && clsFunction.IsEmpty(varclsChannel.Email_TlsOut))
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Abrindo conexão [sem TLS e sem SSL] com o servidor de e-mail", "funcGetConnectionAsync");
                varclsEmailClient.Connect(varclsChannel.Email_ServerOut, int.Parse(varclsChannel.Email_PortOut));
            }
            else if (!clsFunction.IsEmpty(varclsChannel.Email_TlsOut))
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Abrindo conexão [TLS] com o servidor de e-mail", "funcGetConnectionAsync");
                varclsEmailClient.Connect(varclsChannel.Email_ServerOut, int.Parse(varclsChannel.Email_PortOut));
                varclsEmailClient.StartTLS();
            }
            else
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Abrindo conexão [SSL] com o servidor de e-mail", "funcGetConnectionAsync");
                // The third argument opens an implicit SSL connection on the given port instead of
                // upgrading after connect.
                varclsEmailClient.Connect(varclsChannel.Email_ServerOut, int.Parse(varclsChannel.Email_PortOut), true);
            }

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Realizando Login no Servidor de e-mail", "funcGetConnectionAsync");
            // OAuth login needs a user name and a token. Here the OAuth data call receives
            // pUseBuffer, unlike the test method, and an error from it is thrown with all of its
            // messages as the exception text.
            if (!clsFunction.IsEmpty(varclsChannel.Email_OAuth20) || !clsFunction.IsEmpty(varclsChannel.Email_OAuthPublic))
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Obtendo UserName e Access Token", "funcGetConnectionAsync");
                clsReturn OAuth20 = await this.funcGetOAuth20UserDataAsync(pUseBuffer, (varclsTaskAction == null));
                if (OAuth20.HasError)
                {
                    throw new Exception(OAuth20.funcGetAllMessageResult(true));
                }
                String varUserName = OAuth20.GetValue("OAuth20UserName");
                String varAccessToken = OAuth20.GetValue("OAuth20UserToken");

                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> User Name : " + varUserName, "funcGetConnectionAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Access Token : ************", "funcGetConnectionAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Realizando LoginOAUTH2 no Servidor de e-mail", "funcGetConnectionAsync");
                varclsEmailClient.LoginOAUTH2(varUserName, varAccessToken);
            }
            else
            {
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> E-mail User ID : " + varclsChannel.Email_UserId, "funcGetConnectionAsync");
                this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> E-mail Password : ************", "funcGetConnectionAsync");
                // Without OAuth, the login user is Email_UserId, falling back to Email_From, with
                // Email_Password in both cases. If both are empty, no login is attempted and the
                // client is cached unauthenticated.
                if (!clsFunction.IsEmpty(varclsChannel.Email_UserId))
                {
                    varclsEmailClient.UseBestLogin(varclsChannel.Email_UserId, varclsChannel.Email_Password);
                }
                else if (!clsFunction.IsEmpty(varclsChannel.Email_From))
                {
                    varclsEmailClient.UseBestLogin(varclsChannel.Email_From, varclsChannel.Email_Password);
                }
            }

            this.varclsTracer.funcTrace(LogLevel.Info, this.varclsChannel, "Integração via Email", "-> Fim de Processamento : funcGetOutbound", "funcGetConnectionAsync");

            // Set on every new client; the test method sets it again on whatever client it
            // receives.
            varclsEmailClient.Configuration.AllowPartialSending = true;

            // The cache is written only after connection and login succeed, so a failure never
            // stores the new client.
            _ConnString = this.funcGetConnString();
            _SmtpClient = varclsEmailClient;

            return varclsEmailClient;
        }
    }
}
