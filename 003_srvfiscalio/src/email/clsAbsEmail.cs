/*
 * Base class for the channel's email clients, shared by the protocol implementations. It obtains
 * an OAuth 2.0 access token through MSAL and keeps the user name and token in static fields shared
 * by every instance. Two callbacks load MSAL's token cache from the parameter store and save it
 * back as a compressed string, and a static semaphore keeps those calls from running at the same
 * time. The IMAP helpers return the client to the inbox, then find or create a named folder and
 * cache it per channel and folder name in a static dictionary. Attachment size and certificate
 * checks are small helpers for the subclasses.
 */
using data.fiscal.io;
using Limilabs.Client;
using Limilabs.Client.IMAP;
using Limilabs.Client.POP3;
using Limilabs.Client.SMTP;
using Limilabs.Mail;
using Limilabs.Mail.MIME;
using Microsoft.Identity.Client;
using NLog;
using LogLevel = NLog.LogLevel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.email
{

    public abstract class clsAbsEmail
    {
        /// <summary>
        /// Message returned whenever authentication fails or no account can be chosen offline. It
        /// tells the user to authenticate again from the integration channel.
        /// </summary>
        private const String _AuthFailed = "Email não autenticado. Acesse o canal de integração e realize uma nova autenticação.";

        protected Configuration varclsConfig;
        protected Channel varclsChannel;
        /// <summary>
        /// Loaded on demand by funcGetOAuth20UserDataAsync while it is still null, then reused by
        /// later calls on the same instance.
        /// </summary>
        protected List<ChannelScope> varclsScopeList;
        protected clsTraceService varclsTracer;

        protected TaskAction varclsTaskAction;

        /// <summary>
        /// Holds the token cache under the key formed by the channel ID plus -OAuth20TokenCache.
        /// </summary>
        private clsDataParameter _clsDataParam = new clsDataParameter();

        /// <summary>
        /// Answers the intEmailType members the channel's protocol does not carry (sending on IMAP/POP3,
        /// the mailbox on SMTP) with an error.
        /// </summary>
        protected Task<clsReturn> funcNotSupportedAsync(string pFunction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            // The ?. keeps a missing channel from throwing; the protocol part of the message is
            // then blank.
            varclsReturnFunc.AddError($"Protocolo {varclsChannel?.Email_Protocol} não suporta {pFunction}");
            return Task.FromResult(varclsReturnFunc);
        }

        /// <summary>
        /// pOnline decides whether an interactive sign-in may be opened; without it only cached
        /// tokens are used, and a failure to get one ends as the _AuthFailed error. On success,
        /// OAuth20UserName and OAuth20UserToken are added to the return values.
        /// </summary>
        protected async Task<clsReturn> funcGetOAuth20UserDataAsync(Boolean pUseBuffer, Boolean pOnline)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // These ServicePointManager settings are process-wide. From here on, every
                // ServicePointManager-based connection in the process uses TLS 1.2 and accepts
                // only certificates with no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                IPublicClientApplication varAppBuilder;

                // A tenant ID targets that directory. Without one the consumers authority is used,
                // which serves personal Microsoft accounts.
                if (!clsFunction.IsEmpty(varclsChannel.TenantId))
                {
                    varAppBuilder = PublicClientApplicationBuilder
                        .Create(varclsChannel.ClientId)
                        .WithTenantId(varclsChannel.TenantId)
                        .WithDefaultRedirectUri()
                        .Build();
                }
                else
                {
                    varAppBuilder = PublicClientApplicationBuilder
                        .Create(varclsChannel.ClientId)
                        .WithAuthority(AzureCloudInstance.AzurePublic, "consumers")
                        .WithDefaultRedirectUri()
                        .Build();
                }

                // ----
                // Configure Cache
                varAppBuilder.UserTokenCache.SetBeforeAccessAsync(BeforeAccessNotificationAsync);
                // With the hook above, MSAL reads the cache from the parameter store before each
                // cache access and writes it back after a change. Both hooks must be in place
                // before GetAccountsAsync.
                varAppBuilder.UserTokenCache.SetAfterAccessAsync(AfterAccessNotificationAsync);

                // ----
                // Configure Scope
                if (varclsScopeList == null)
                {
                    // Scopes are only looked up for a channel that has an ID. Otherwise the list
                    // stays empty and tokens are requested with no scopes.
                    if (!clsFunction.IsEmpty(varclsChannel.ID))
                    {
                        clsDataChannelScope vclsDataChannelScope = new clsDataChannelScope();
                        varclsScopeList = await vclsDataChannelScope.funcGetListByChannelAsync(varclsChannel.ID);
                    }
                }
                if (varclsScopeList == null)
                {
                    varclsScopeList = new List<ChannelScope>();
                }

                List<String> varScopeList = new List<string>();
                foreach (ChannelScope varclsChannelScope in varclsScopeList)
                {
                    if (!clsFunction.IsEmpty(varclsChannelScope.ScValue))
                    {
                        varScopeList.Add(varclsChannelScope.ScValue);
                    }
                }

                // ----
                // Configure Token
                AuthenticationResult varAuthRefresh = null;

                // Lists the accounts from the cache that BeforeAccessNotificationAsync just
                // loaded.
                IEnumerable<IAccount> varAccounts = await varAppBuilder.GetAccountsAsync();

                if (!clsFunction.IsEmpty(varclsChannel.Email_From))
                {
                    IAccount varCurrentAccount = varAccounts.FirstOrDefault(a => clsFunction.IsEqual(a.Username, varclsChannel.Email_From, true));
                    if (varCurrentAccount != null)
                    {
                        // When the silent call needs user interaction and pOnline is false, the
                        // exception filter lets MsalUiRequiredException reach the outer catch,
                        // which reports _AuthFailed.
                        try
                        {
                            // Tenta recuperar o token do cache
                            varAuthRefresh = await varAppBuilder.AcquireTokenSilent(varScopeList, varCurrentAccount).ExecuteAsync();
                        }
                        catch (MsalUiRequiredException) when (pOnline)
                        {
                            varAuthRefresh = await varAppBuilder.AcquireTokenInteractive(varScopeList)
                                .WithAccount(varCurrentAccount)
                                .WithPrompt(Prompt.SelectAccount)
                                .ExecuteAsync();
                        }
                    }
                    else
                    {
                        // No cached account matches the sender. Online, the user picks an account;
                        // offline, a silent attempt is made with the first cached account,
                        // whatever its user name.
                        if (pOnline)
                        {
                            varAuthRefresh = await varAppBuilder.AcquireTokenInteractive(varScopeList)
                                .WithPrompt(Prompt.SelectAccount)
                                .ExecuteAsync();
                        }
                        else
                        {
                            // Tenta recuperar o token do cache
                            varAuthRefresh = await varAppBuilder.AcquireTokenSilent(varScopeList, varAccounts.FirstOrDefault()).ExecuteAsync();
                        }
                    }
                }
                else
                {
                    // Without a sender address, offline use has no account to select and fails at
                    // once.
                    if (pOnline)
                    {
                        varAuthRefresh = await varAppBuilder.AcquireTokenInteractive(varScopeList)
                            .WithPrompt(Prompt.SelectAccount)
                            .ExecuteAsync();
                    }
                    else
                    {
                        varclsReturnFunc.AddError(_AuthFailed);
                    }
                }

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // Only reached with a token, because each branch without one either threw or added
                // an error above. These static fields are overwritten by every successful call
                // from any instance.
                _OAuth20UserName = varAuthRefresh.Account.Username;
                _OAuth20UserToken = varAuthRefresh.AccessToken;

                varclsReturnFunc.AddValue("OAuth20UserName", _OAuth20UserName);
                varclsReturnFunc.AddValue("OAuth20UserToken", _OAuth20UserToken);

            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
                varclsReturnFunc.AddError(_AuthFailed);
            }
            return varclsReturnFunc;
        }

        private async Task BeforeAccessNotificationAsync(TokenCacheNotificationArgs args)
        {
            try
            {
                await _semaphore.WaitAsync();
                // The channel-specific key is read first. The client ID key is a fallback, used
                // only when the account for this access has the channel's sender as its user name.
                String varToken = await _clsDataParam.funcGetAsync(varclsChannel.ID + "-OAuth20TokenCache");
                if (clsFunction.IsEmpty(varToken))
                {
                    if (clsFunction.IsEqual(args.Account?.Username, varclsChannel.Email_From, true))
                    {
                        varToken = await _clsDataParam.funcGetAsync(args.ClientId + "-OAuth20TokenCache");
                    }
                }
                if (!clsFunction.IsEmpty(varToken))
                {
                    Byte[] varCacheBytes = clsCompress.funcUnzipStringToBytes(varToken);
                    args.TokenCache.DeserializeMsalV3(varCacheBytes);
                }
                else
                {
                    // Deserializing null leaves MSAL with an empty cache, so it starts with no
                    // accounts.
                    args.TokenCache.DeserializeMsalV3(null);
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Writes only after MSAL reports a change. It always writes under the channel ID key,
        /// never under the client ID key that is read as a fallback above.
        /// </summary>
        private async Task AfterAccessNotificationAsync(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                try
                {
                    await _semaphore.WaitAsync();
                    String varZipString = clsCompress.funcZipBytesToString(args.TokenCache.SerializeMsalV3());
                    await _clsDataParam.funcSetAsync(varclsChannel.ID + "-OAuth20TokenCache", varZipString);
                }
                finally
                {
                    _semaphore.Release();
                }
            }
        }

        protected static void funcCertificateValidator(object sender, Limilabs.Client.ServerCertificateValidateEventArgs e)
        {
            if (e.SslPolicyErrors == SslPolicyErrors.None)
                // the server certificate is valid for this host and chains to a trusted root,
                // so we return true here; otherwise the handshake is aborted :
                e.IsValid = true;
            else
                e.IsValid = false;
        }

        /// <summary>
        /// Sums the sizes of attachments with a positive Size, converting bytes to MB by dividing
        /// twice by 1024.0. For example, attachments of 524288 and 1048576 bytes give 0.5 + 1 =
        /// 1.5. A null message or attachment list gives 0.
        /// </summary>
        protected double funcGetAttachListSizeInMB(IMail pclsEmail)
        {
            double varMBytes = 0;
            if (pclsEmail == null) { return varMBytes; }
            if (pclsEmail.Attachments == null) { return varMBytes; }
            foreach (MimeData varclsMimeData in pclsEmail.Attachments)
            {
                if (varclsMimeData.Size > 0)
                {
                    varMBytes = varMBytes + (varclsMimeData.Size / 1024.0 / 1024.0);
                }
            }
            return varMBytes;
        }

        /// <summary>
        /// Puts the IMAP client on the inbox: it selects it when no folder is selected, and again
        /// when the current folder's upper-cased name is not INBOX. ActionDone is set only when no
        /// exception occurred.
        /// </summary>
        protected clsReturn funcSelectInbox(Imap pEmailClient)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                FolderStatus varFolderStatus = pEmailClient.CurrentFolder;
                if (varFolderStatus == null)
                {
                    varFolderStatus = pEmailClient.SelectInbox();
                }
                if (!varFolderStatus.Name.ToUpper().Equals("INBOX"))
                {
                    pEmailClient.SelectInbox();
                }
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Callers must check for the Object value. A result with neither that value nor an
        /// exception is possible, for example when a folder is created but not found in the
        /// refreshed list.
        /// </summary>
        protected clsReturn funcGetMailFolder(Imap pEmailClient, String pFolder)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            String varFolderName = String.Empty;
            try
            {
                String varKey = varclsChannel.ID + "-" + pFolder;
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Procurando pasta [" + pFolder + "]", "funcGetMailFolder");

                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Definindo Inbox como a pasta inicial", "funcGetMailFolder");
                // Selecting the inbox first gives every lookup the same starting point. Its return
                // value is not checked, so a failure there does not stop the search.
                this.funcSelectInbox(pEmailClient);

                FolderInfo varFolderInfo = null;

                // A cache hit skips the server folder list entirely. The key includes the channel
                // ID, so equal folder names on different channels do not collide.
                varFolderCache.TryGetValue(varKey, out varFolderInfo);
                if (varFolderInfo != null)
                {
                    varclsReturnFunc.AddValue(new clsValue("Object", varFolderInfo));
                    return varclsReturnFunc;
                }
                else
                {
                    varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Obtendo lista de diretórios", "funcGetMailFolder");
                }

                List<FolderInfo> varList = pEmailClient.GetFolders();
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Procurando a pasta", "funcGetMailFolder");
                varFolderInfo = varList.FirstOrDefault(r => r.Name.Equals(pFolder, StringComparison.OrdinalIgnoreCase));
                if (varFolderInfo == null)
                {
                    // The second lookup covers servers that list folders under the inbox with a
                    // dot separator, as Inbox.<name>.
                    varFolderName = "Inbox." + pFolder;
                    varFolderInfo = varList.FirstOrDefault(r => r.Name.Equals(varFolderName, StringComparison.OrdinalIgnoreCase));
                }
                if (varFolderInfo == null)
                {
                    try
                    {
                        // Creation is tried first at top level. An error here is only logged, so
                        // the Inbox.<name> attempt below still runs.
                        varFolderName = pFolder;
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Criando pasta [" + varFolderName + "]. ", "funcGetMailFolder");
                        pEmailClient.CreateFolder(varFolderName);
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Pasta criada com sucesso", "funcGetMailFolder");
                        varList = pEmailClient.GetFolders();
                        varFolderInfo = varList.FirstOrDefault(r => r.Name.Equals(pFolder, StringComparison.OrdinalIgnoreCase));
                    }
                    catch (Exception ex)
                    {
                        varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao criar a pasta. " + ex.Message, "funcGetMailFolder");
                    }
                }
                if (varFolderInfo == null)
                {
                    try
                    {
                        // Last attempt; unlike the first, its exception is kept in the result.
                        varFolderName = "Inbox." + pFolder;
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Criando pasta [" + varFolderName + "]. ", "funcGetMailFolder");
                        pEmailClient.CreateFolder(varFolderName);
                        varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "--> Pasta criada com sucesso", "funcGetMailFolder");
                        varList = pEmailClient.GetFolders();
                        varFolderInfo = varList.FirstOrDefault(r => r.Name.Equals(varFolderName, StringComparison.OrdinalIgnoreCase));
                    }
                    catch (Exception ex)
                    {
                        varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao criar a pasta. " + ex.Message, "funcGetMailFolder");
                        varclsReturnFunc.AddException(ex);
                    }
                }
                if (varFolderInfo != null)
                {
                    // Only found folders are cached, so a missing folder is searched for and
                    // created again on the next call.
                    varFolderCache.Add(varKey, varFolderInfo);
                    varclsReturnFunc.AddValue(new clsValue("Object", varFolderInfo));
                }
            }
            catch (Exception ex)
            {
                // varFolderName holds the last name tried for creation. It is still empty if the
                // error came before any creation.
                varclsTracer.funcTrace(LogLevel.Error, varclsChannel, "Integração via Email", "--> Erro ao criar a Pasta " + varFolderName + ". " + ex.Message, "funcGetMailFolder");
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }
            finally
            {
                varclsTracer.funcTrace(LogLevel.Info, varclsChannel, "Integração via Email", "-> Fim de Processamento : funcGetMailFolder", "funcGetMailFolder");
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Static, so it outlives instances. Entries are added only after a folder is found and are
        /// never removed here.
        /// </summary>
        private static Dictionary<String, FolderInfo> varFolderCache = new Dictionary<string, FolderInfo>();

        /// <summary>
        /// Shared by all instances. They hold whatever the latest successful
        /// funcGetOAuth20UserDataAsync call stored, whichever channel it was for.
        /// </summary>
        private static String _OAuth20UserName = String.Empty;
        private static String _OAuth20UserToken = String.Empty;

        /// <summary>
        /// Serializes the token-cache read and write callbacks across all instances, so a save
        /// cannot interleave with a load from the parameter store.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

    }
}
