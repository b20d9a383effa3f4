/*
 * Provides cloud-drive integrations with a Microsoft Graph access token from an MSAL public
 * client, and with the DriveItem for a folder path, created when missing. The MSAL token cache is
 * persisted through clsDataParameter: the before-access callback loads it from a parameter keyed
 * by channel ID and the after-access callback writes it back, both serialised by _semaphore.
 * Folder lookups are serialised by _semaphoreFolder and remembered in a static cache for the life
 * of the process. varclsChannel must be set before any call and varclsTracer before
 * funcGetCloudFolderAsync. The user name, token, folder cache and semaphores are static, so all
 * instances share them.
 */
namespace srv.fiscal.io.clouddrive
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using data.fiscal.io;
    using Microsoft.Graph;
    using Microsoft.Identity.Client;
    using util.fiscal.io;
    using System.Net.Security;
    using System.Net;
    using SharpCompress;
    using FluentFTP;
    using Channel = data.fiscal.io.Channel;

    public abstract class clsAbsCloudDrive
    {
        protected Configuration varclsConfig;
        protected Channel varclsChannel;
        /// <summary>
        /// Loaded from the channel on the first token request when still null, then reused by later
        /// calls on the same instance.
        /// </summary>
        protected List<ChannelScope> varclsScopeList;
        protected clsTraceService varclsTracer;
        protected TaskAction varclsTaskAction;

        /// <summary>
        /// Parameter store that holds the zipped token cache between runs.
        /// </summary>
        private clsDataParameter _clsDataParam = new clsDataParameter();

        /// <summary>
        /// Keyed by channel ID, "-" and folder path. Nothing here removes entries, so a folder
        /// found once is not looked up again while the process runs.
        /// </summary>
        private static Dictionary<string, DriveItem> varFolderCache = new Dictionary<string, DriveItem>();

        private const string _AuthFailed = "Email não autenticado. Acesse o canal de integração e realize uma nova autenticação.";


        /// <summary>
        /// Overwritten by each successful token request, so the last account to sign in on any
        /// instance wins.
        /// </summary>
        private static string _OAuth20UserName = string.Empty;
        private static string _OAuth20UserToken = string.Empty;
        /// <summary>
        /// One permit each: _semaphore lets only one cache read or write run at a time, and
        /// _semaphoreFolder does the same for folder lookups.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private static SemaphoreSlim _semaphoreFolder = new SemaphoreSlim(1, 1);


        /// <summary>
        /// pOnline decides whether a sign-in window may open. Without it, only a silent refresh of
        /// an account already in the stored cache can succeed. On success the values
        /// "OAuth20UserName" and "OAuth20UserToken" are returned.
        /// </summary>
        protected async Task<clsReturn> funcGetOAuth20UserDataAsync(bool pUseBuffer, bool pOnline)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                // These are process-wide ServicePointManager settings, so they also apply to other
                // connections the process opens afterwards.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                IPublicClientApplication varAppBuilder;

                // With no tenant, the "consumers" authority admits personal Microsoft accounts
                // only. With a tenant, sign-in is limited to that directory.
                if (clsFunction.IsEmpty(varclsChannel.CloudDriveTenantId))
                {
                    varAppBuilder = PublicClientApplicationBuilder
                                .Create(varclsChannel.CloudDriveClientId)
                                .WithAuthority(AzureCloudInstance.AzurePublic, "consumers")
                                .WithDefaultRedirectUri()
                                .Build();

                }
                else
                {
                    varAppBuilder = PublicClientApplicationBuilder
                                .Create(varclsChannel.CloudDriveClientId)
                                .WithTenantId(varclsChannel.CloudDriveTenantId)
                                .WithDefaultRedirectUri()
                                .Build();
                }

                // A new client application is built on each call, so its cache starts empty. These
                // callbacks must be registered before GetAccountsAsync so the stored cache is
                // loaded and the account can be found.
                varAppBuilder.UserTokenCache.SetBeforeAccessAsync(BeforeAccessNotificationAsync);
                varAppBuilder.UserTokenCache.SetAfterAccessAsync(AfterAccessNotificationAsync);

                if (varclsScopeList == null && !clsFunction.IsEmpty(varclsChannel.ID))
                {
                    varclsScopeList = await new clsDataChannelScope().funcGetListByChannelAsync(varclsChannel.ID);
                }

                if (varclsScopeList == null)
                {
                    varclsScopeList = new List<ChannelScope>();
                }

                List<string> varScopeList = new List<string>();

                // Scope rows with an empty value are skipped.
                foreach (var item in varclsScopeList)
                {
                    if (!clsFunction.IsEmpty(item.ScValue))
                    {
                        varScopeList.Add(item.ScValue);
                    }
                }

                AuthenticationResult varAuthRefresh = null;

                // Known user with a cached account: silent refresh first. No user ident or no
                // cached account: interactive when online, otherwise the _AuthFailed error.
                if (!clsFunction.IsEmpty(varclsChannel.CloudDriveUserIdent))
                {
                    IEnumerable<IAccount> varlstAccounts = await varAppBuilder.GetAccountsAsync();

                    IAccount varAccount = (from a in varlstAccounts where clsFunction.IsEqual(a.Username, varclsChannel.CloudDriveUserIdent, true) select a).FirstOrDefault();

                    if (varAccount != null)
                    {
                        try
                        {
                            varAuthRefresh = await varAppBuilder.AcquireTokenSilent(varScopeList, varAccount).ExecuteAsync();
                        }
                        catch (MsalUiRequiredException) when (pOnline)
                        {
                            varAuthRefresh = await varAppBuilder.AcquireTokenInteractive(varScopeList).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
                        }
                    }
                    else
                    {
                        if (pOnline)
                        {
                            varAuthRefresh = await varAppBuilder.AcquireTokenInteractive(varScopeList).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
                        }
                        else
                        {
                            varclsReturnFunc.AddError(_AuthFailed);
                        }
                    }
                }
                else
                {
                    if (pOnline)
                    {
                        varAuthRefresh = await varAppBuilder.AcquireTokenInteractive(varScopeList).WithPrompt(Prompt.SelectAccount).ExecuteAsync();
                    }
                    else
                    {
                        varclsReturnFunc.AddError(_AuthFailed);
                    }
                }

                // Error paths leave varAuthRefresh null, so returning here keeps the lines below
                // from dereferencing it.
                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                _OAuth20UserName = varAuthRefresh.Account.Username;

                _OAuth20UserToken = varAuthRefresh.AccessToken;

                varclsReturnFunc.AddValue("OAuth20UserName", _OAuth20UserName);
                varclsReturnFunc.AddValue("OAuth20UserToken", _OAuth20UserToken);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }


        /// <summary>
        /// Loads the stored cache into MSAL before each access. With channel ID "12" it reads
        /// "12-OAuth20TokenCache". When that is empty and the notified account matches
        /// CloudDriveUserIdent, it falls back to the entry keyed by the client ID.
        /// </summary>
        private async Task BeforeAccessNotificationAsync(TokenCacheNotificationArgs args)
        {
            try
            {
                await _semaphore.WaitAsync();
                string varValue = await _clsDataParam.funcGetAsync(varclsChannel.ID + "-OAuth20TokenCache", true, true, false);
                if (clsFunction.IsEmpty(varValue))
                {
                    if (clsFunction.IsEqual(args.Account?.Username, varclsChannel.CloudDriveUserIdent, true))
                    {
                        varValue = await _clsDataParam.funcGetAsync(args.ClientId + "-OAuth20TokenCache", true, true, false);
                    }
                }

                if (!clsFunction.IsEmpty(varValue))
                {
                    byte[] varBytes = clsCompress.funcUnzipStringToBytes(varValue);
                    args.TokenCache.DeserializeMsalV3(varBytes);
                }
                else
                {
                    // Passing null leaves MSAL with an empty cache rather than whatever an earlier
                    // access left in this client.
                    args.TokenCache.DeserializeMsalV3(null);
                }

            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Writes back only when MSAL reports a change, and always under the channel key. The
        /// client-ID entry is only ever read, as a fallback.
        /// </summary>
        private async Task AfterAccessNotificationAsync(TokenCacheNotificationArgs args)
        {
            if (!args.HasStateChanged)
            {
                return;
            }

            try
            {
                await _semaphore.WaitAsync();
                string varValue = clsCompress.funcZipBytesToString(args.TokenCache.SerializeMsalV3());
                await _clsDataParam.funcSetAsync(varclsChannel.ID + "-OAuth20TokenCache", varValue, true, false);
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns the folder as the value "DriveItem": from the cache if present, otherwise by
        /// path lookup, otherwise by creating it. The whole method holds _semaphoreFolder, network
        /// calls included, so two callers cannot both miss the cache and create the same folder.
        /// </summary>
        protected async Task<clsReturn> funcGetCloudFolderAsync(GraphServiceClient pCloudClient, string pFolder)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            string varFolderName = string.Empty;

            try
            {
                await _semaphoreFolder.WaitAsync();
                // E.g. channel "12" and folder "NFe/Entrada" give "12-NFe/Entrada".
                string varCacheKey = varclsChannel.ID + "-" + pFolder;
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Procurando pasta [" + pFolder + "]", "funcGetCloudFolderAsync");

                DriveItem varItem = null;
                varFolderCache.TryGetValue(varCacheKey, out varItem);

                if (varItem != null)
                {
                    varclsReturnFunc.AddValue(new clsValue("DriveItem", varItem));
                    return varclsReturnFunc;
                }
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Procurando a pasta", "funcGetCloudFolderAsync");

                try
                {
                    // Only a ServiceException other than 404 is rethrown. Sibling catch clauses do
                    // not catch a rethrow, so it reaches the outer catch. Every other failure
                    // counts as not found.
                    varItem = await pCloudClient.Me.Drive.Root.ItemWithPath(pFolder).Request().GetAsync();
                }
                catch (ServiceException ex)
                {
                    if (ex.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw;
                    }

                    varItem = null;
                }
                catch (System.Runtime.Remoting.ServerException)
                {
                    varItem = null;
                }
                catch (Exception)
                {
                    varItem = null;
                }

                if (varItem == null)
                {
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Criando pasta [" + varFolderName + "]. ", "funcGetCloudFolderAsync");
                    varItem = await funcCreateFolderAsync(pCloudClient, pFolder);
                    varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "--> Pasta criada com sucesso", "funcGetCloudFolderAsync");
                }

                if (varItem != null)
                {
                    // The miss above and this Add happen under the same permit, and only non-null
                    // items are stored, so Dictionary.Add finds no existing key.
                    varFolderCache.Add(varCacheKey, varItem);
                    varclsReturnFunc.AddValue(new clsValue("DriveItem", varItem));
                }
            }
            catch (Exception ex)
            {
                varclsTracer.funcTrace(NLog.LogLevel.Error, varclsChannel, "Integração via CloudDrive", "--> Erro ao criar a Pasta " + varFolderName + ". " + ex.Message, "funcGetCloudFolderAsync");
                varclsReturnFunc.AddException(ex);
                return varclsReturnFunc;
            }
            finally
            {
                // The finally also covers the cache-hit and error returns, so the permit is
                // released on every path.
                _semaphoreFolder.Release();
                varclsTracer.funcTrace(NLog.LogLevel.Info, varclsChannel, "Integração via CloudDrive", "-> Fim de Processamento : funcGetMailFolder", "funcGetCloudFolderAsync");
            }

            return varclsReturnFunc;
        }
        /// <summary>
        /// Walks the path one segment at a time from the drive root. "/NFe//Entrada/" splits into
        /// "NFe" and "Entrada". Each existing segment is entered and each missing one is created
        /// under the current parent. The last folder is returned. An empty path gives no segments
        /// and returns null, so the caller caches nothing.
        /// </summary>
        private async Task<DriveItem> funcCreateFolderAsync(GraphServiceClient pCloudClient, string pFolder)
        {
            string[] varParts = pFolder.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string varParentId = "root";
            DriveItem varActualFolder = null;
            foreach (string varPartItem in varParts)
            {
                bool varNotFound = false;
                try
                {
                    // Reset first so a failed lookup never leaves the previous segment's folder in
                    // place.
                    varActualFolder = null;
                    varActualFolder = await pCloudClient.Me.Drive.Items[varParentId].ItemWithPath(varPartItem).Request().GetAsync();
                    varParentId = varActualFolder.Id;
                    varNotFound = false;
                }
                catch (ServiceException ex)
                {
                    if (ex.StatusCode != HttpStatusCode.NotFound)
                    {
                        throw;
                    }
                    varNotFound = true;
                }
                catch (System.Runtime.Remoting.ServerException )
                {
                    varNotFound = true;
                }
                catch (Exception )
                {
                    varNotFound = true;
                }

                if (varNotFound)
                {
                    // With conflictBehavior "rename", Graph gives the new folder a different name
                    // if one with this name already exists, instead of failing.
                    DriveItem varDriveItem = new DriveItem
                    {
                        Name = varPartItem,
                        Folder = new Folder(),
                        AdditionalData = new Dictionary<string, object>()
                        {
                            { "@microsoft.graph.conflictBehavior", "rename" }
                        }
                    };

                    varActualFolder = await pCloudClient.Me.Drive.Items[varParentId].Children.Request().AddAsync(varDriveItem);
                    varParentId = varActualFolder.Id;
                }

            }
            return varActualFolder;
        }

    }

}
