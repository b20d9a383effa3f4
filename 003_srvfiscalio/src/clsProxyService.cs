/*
 * All three public getters go through funcGetProxyConfigAsync, which reads the configuration again
 * on every call, so each client is built from the values stored at that moment and a blank address
 * reaches callers as no proxy. Each getter turns ProxyPort into an integer with funcConvStrToInt
 * and attaches the login only when UserID has text.
 */
using data.fiscal.io;
using FluentFTP.Proxy;
using Limilabs.Proxy;
using System.Net;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// The installation's proxy (Configuration.ProxyAddress/ProxyPort) in the form each client takes:
    /// WebProxy for HTTP, ProxyInfo for FluentFTP, IProxyClient for the mail clients. Null when no
    /// proxy address is set. As in the SSH client, the proxy login is the configuration's UserID/Senha.
    /// </summary>
    public static class clsProxyService
    {
        /// <summary>
        /// One data-access instance serves every call of this static class.
        /// </summary>
        private static clsDataConfig _clsDataConfig = new clsDataConfig();

        private static async Task<Configuration> funcGetProxyConfigAsync()
        {
            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);
            if (varclsConfig == null || clsFunction.IsEmpty(varclsConfig.ProxyAddress))
            {
                return null;
            }
            return varclsConfig;
        }

        public static async Task<IWebProxy> funcGetWebProxyAsync()
        {
            Configuration varclsConfig = await funcGetProxyConfigAsync();
            if (varclsConfig == null)
            {
                return null;
            }
            WebProxy varProxy = new WebProxy(varclsConfig.ProxyAddress, clsFunction.funcConvStrToInt(varclsConfig.ProxyPort));
            // With an empty UserID the proxy is used without credentials and Senha is ignored,
            // even when it is filled.
            if (!clsFunction.IsEmpty(varclsConfig.UserID))
            {
                varProxy.Credentials = new NetworkCredential(varclsConfig.UserID, varclsConfig.Senha);
            }
            return varProxy;
        }

        public static async Task<ProxyInfo> funcGetFluentProxyAsync()
        {
            Configuration varclsConfig = await funcGetProxyConfigAsync();
            if (varclsConfig == null)
            {
                return null;
            }
            return new ProxyInfo
            {
                Host = varclsConfig.ProxyAddress,
                Port = clsFunction.funcConvStrToInt(varclsConfig.ProxyPort),
                Credentials = clsFunction.IsEmpty(varclsConfig.UserID) ? null : new NetworkCredential(varclsConfig.UserID, varclsConfig.Senha)
            };
        }

        public static async Task<IProxyClient> funcGetLimiProxyAsync()
        {
            Configuration varclsConfig = await funcGetProxyConfigAsync();
            if (varclsConfig == null)
            {
                return null;
            }
            // Mail traffic goes through an HTTP proxy; an empty UserID is passed as null while
            // Senha is passed as it is.
            return new ProxyFactory().CreateProxy(ProxyType.Http, varclsConfig.ProxyAddress, clsFunction.funcConvStrToInt(varclsConfig.ProxyPort),
                                                  clsFunction.IsEmpty(varclsConfig.UserID) ? null : varclsConfig.UserID, varclsConfig.Senha);
        }
    }
}
