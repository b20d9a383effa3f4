/*
 * Connects to a Windows network share with the given credentials through WNetAddConnection2 when
 * constructed, and cancels that connection through WNetCancelConnection2 when disposed. The
 * constructor records in _ownsConnection whether this instance made the connection, so disposal
 * only cancels one that it created. Dispose() and the finalizer both go through Dispose(bool),
 * which also drops the share name from the instance's resource cache.
 */
namespace util.fiscal.io
{
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.Runtime.InteropServices;


    public class clsNetworkService : IDisposable
    {
        private string _networkName;

        /// <summary>
        /// True only when WNetAddConnection2 returned 0 in this instance's constructor.
        /// </summary>
        private bool _ownsConnection;

        /// <summary>
        /// Returns 0 on success, otherwise a Win32 error code.
        /// </summary>
        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(
            NetResource netResource,
            string password,
            string username,
            int flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(
            string name,
            int flags,
            bool force);

        /// <summary>
        /// An instance field, keyed by share name.
        /// </summary>
        private readonly ConcurrentDictionary<string, NetResource> _serverCache
            = new ConcurrentDictionary<string, NetResource>();

        public clsNetworkService(string pNetworkName, string pUserId, string pPassword)
        {

            NetResource netResource = new NetResource();

            //! 检查存储服务器配置信息是否已经存在
            if (_serverCache.TryGetValue(pNetworkName, out netResource))
            {
                _networkName = pNetworkName;
                return;
            }


            //! 挂载存储服务器配置信息

            _networkName = pNetworkName;

            netResource = new NetResource
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = pNetworkName
            };

            var ret = WNetAddConnection2(netResource, pPassword, pUserId, 0);

            // Code 1219 and any value of zero or less end construction without an exception.
            if (ret == 1219 || ret <= 0)
            {
                // Only a return of exactly 0 marks the connection as owned; 1219 leaves it false,
                // so disposal never cancels that connection.
                _ownsConnection = ret == 0;
                _serverCache.TryGetValue(pNetworkName, out netResource);

                return;
            }

            //! 失败处理
            if (ret != 0)
                throw new Win32Exception(ret,
                   string.Format("Error connecting to remote share {0}. Error {1}", pNetworkName, ret));

            _serverCache.TryAdd(_networkName, netResource);
        }


        ~clsNetworkService()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Removes the cache entry, runs the shared cleanup with disposing true, then stops the
        /// finalizer from running it again.
        /// </summary>
        public void Dispose()
        {
            //! 同步移除
            if (!clsFunction.IsEmpty(_networkName))
            {
                _serverCache.TryRemove(_networkName, out var removedResource);
            }

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Runs for both disposing values; only a connection made by this instance is
            // cancelled, and not while files are open.
            if (_ownsConnection)
            {
                // Cleared before cancelling so that a repeated Dispose doesn't cancel the
                // connection twice.
                _ownsConnection = false;
                WNetCancelConnection2(_networkName, 0, false);
            }

            if (!clsFunction.IsEmpty(_networkName))
            {
                _serverCache.TryRemove(_networkName, out var removedResource);
            }
        }
    }
}
