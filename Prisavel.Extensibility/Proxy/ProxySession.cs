namespace Prisavel.Extensibility.Proxy
{
    using System;
    using System.Reflection;
    using System.Security.Policy;
    using System.Security.Permissions;
    using System.Security;
    using System.Threading;

    /// <summary>
    /// Proxy session that manages proxy objects.
    /// </summary>
    public class ProxySession : IDisposable
    {
        private AppDomain _appDomain;
        private ProxyPluginManager _proxy;
        private PluginManager _pluginManager;

        /// <summary>
        /// With useNewAppDomain, the manager is created in a fresh domain whose name is unique per
        /// session through the GUID. Otherwise it runs in the caller's domain, and Dispose has
        /// nothing to unload.
        /// </summary>
        internal ProxySession(bool useNewAppDomain, PluginManager pluginManager)
        {
            Type proxyType = typeof(ProxyPluginManager);
            _pluginManager = pluginManager;
            if (useNewAppDomain)
            {
                _appDomain = _pluginManager.CreateNewAppDomain("temp_" + Guid.NewGuid().ToString());
                _proxy = (ProxyPluginManager)_appDomain.CreateInstanceAndUnwrap(proxyType.Assembly.FullName, proxyType.FullName);
            }
            else
                _proxy = new ProxyPluginManager();

            // Runs after creation so that the provider is instantiated inside the manager's own
            // domain.
            _proxy.Initialize(_pluginManager.GetAssemblyProviderInfo());
        }

        /// <summary>
        /// Gets the proxy object.
        /// </summary>
        public ProxyPluginManager Proxy
        {
            get { return _proxy; }
        }

        #region IDisposable Members

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Unloading ends the remote manager, so Proxy must not be used afterwards. Clearing
            // the field makes a second Dispose and the finalizer skip the unload.
            if (_appDomain != null)
            {
                AppDomain.Unload(_appDomain);
                _appDomain = null;
            }
        }

        /// <summary>
        /// Finalizes the <see cref="T:Prisavel.Extensibility.Proxy.ProxySession"/> class.
        /// </summary>
        /// <remarks>An application domain cannot be unloaded on the finalizer thread: a thread of the pool unloads it.</remarks>
        ~ProxySession()
        {
            if (_appDomain != null)
                ThreadPool.QueueUserWorkItem(delegate(object appDomain) { AppDomain.Unload((AppDomain)appDomain); }, _appDomain);
        }

        #endregion
    }
}
