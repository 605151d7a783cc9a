namespace Prisavel.Extensibility
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Security.Policy;
    using System.Security.Permissions;
    using System.Security;
    using System.IO;

    using Proxy;

    /// <summary>
    /// Main plugin manager class.
    /// </summary>
    [Serializable]
    public sealed class PluginManager : MarshalByRefObject
    {
        /// <summary>
        /// Deriving from MarshalByRefObject, the manager is passed to other AppDomains by reference
        /// rather than copied, despite [Serializable]. The provider set here serves every query and
        /// every new domain.
        /// </summary>
        private AssemblyProviderBase _asmProvider;

        /// <summary>
        /// Event raised in a specified query context.
        /// </summary>
        public event ErrorEventHandler QueryError;
        private bool _useAppDomainProxy;

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginManager"/> class.
        /// </summary>
        /// <param name="asmProvider">The assembly provider to use.</param>
        public PluginManager(AssemblyProviderBase asmProvider)
        {
            _asmProvider = asmProvider;
            // Defaults to true, so InvokePlugin and OpenProxySession() ask for a new AppDomain
            // unless this is turned off.
            UseAppDomainProxy = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginManager"/> class.
        /// </summary>
        public PluginManager()
            : this(new StructuredFolderAssemblyProvider())
        { }

        #region Properties
        /// <summary>
        /// Gets the assembly provider used by this instance.
        /// </summary>
        public AssemblyProviderBase AssemblyProvider
        {
            get { return _asmProvider; }
        }

        /// <summary>
        /// Gets or sets whether to use the AppDomainProxy.
        /// </summary>
        public bool UseAppDomainProxy
        {
            get { return _useAppDomainProxy; }
            set { _useAppDomainProxy = value; }
        }
        #endregion

        /// <summary>
        /// Gets all plugins that are ready to use.
        /// </summary>
        /// <param name="context">The context of the query.</param>
        /// <returns>A list of Plugins.</returns>
        public List<Plugin> GetReadyPlugins(PluginQueryContext context)
        {
            List<Plugin> allPlugins = GetAllPlugins(context);
            for (int i = 0; i < allPlugins.Count; i++)
            {
                if (!allPlugins[i].IsVerified || !allPlugins[i].IsActivated)
                {
                    // i-- keeps the index on the plugin that slides into the freed slot. For
                    // example, removing at 2 moves the old 3 to 2, and without the decrement that
                    // plugin would be skipped.
                    allPlugins.RemoveAt(i--);
                }
            }

            return allPlugins;
        }

        /// <summary>
        /// Invokes a <see cref="Plugin"/> method.
        /// </summary>
        /// <typeparam name="T">The parameters to use on the method.</typeparam>
        /// <typeparam name="R">The return type of the method.</typeparam>
        /// <param name="context">The invocation context.</param>
        /// <returns>The return value of the method.</returns>
        public R InvokePlugin<T, R>(PluginInvokeContext<T, R> context)
        {
            // The session lives only for this call, so each invocation opens and disposes its own.
            using (ProxySession session = OpenProxySession(this.UseAppDomainProxy))
            {
                return session.Proxy.InvokePlugin<T, R>(context);
            }
        }

        /// <summary>
        /// Gets all plugins.
        /// </summary>
        /// <param name="context">The query context.</param>
        /// <returns>A list of plugins.</returns>
        public List<Plugin> GetAllPlugins(PluginQueryContext context)
        {
            List<Plugin> plugins = new List<Plugin>();

            foreach (AssemblyDescription asmDesc in _asmProvider.GetAssembliesToQuery())
            {
                // Always asks for a new AppDomain, whatever UseAppDomainProxy says. There is one
                // session per assembly, and each is disposed before the next opens.
                using (ProxySession session = OpenProxySession(true))
                {
                    // Subscribed before the query so errors raised while reading the assembly
                    // reach QueryError.
                    session.Proxy.QueryError += new ErrorEventHandler(proxy_QueryError);
                    List<Plugin> pluginsAsm = session.Proxy.GetPluginsFromAssembly(asmDesc, context);
                    // A null or empty result adds nothing.
                    if (pluginsAsm != null && pluginsAsm.Count > 0)
                    {
                        foreach (Plugin plugin in pluginsAsm)
                        {
                            plugins.Add(plugin);
                        }
                    }
                }
            }

            return plugins;
        }

        /// <summary>
        /// Gets all plugins.
        /// </summary>
        /// <param name="contexts">The query contexts.</param>
        /// <returns>A list of plugins.</returns>
        public List<Plugin> GetAllPlugins(List<PluginQueryContext> contexts)
        {
            List<Plugin> plugins = new List<Plugin>();
            // Results are concatenated in context order, so a plugin matched by two contexts is
            // listed twice.
            foreach (PluginQueryContext context in contexts)
            {
                plugins.AddRange(GetAllPlugins(context));
            }

            return plugins;
        }

        /// <summary>
        /// Gets all plugins.
        /// </summary>
        /// <param name="context">The query context.</param>
        /// <param name="readyPlugins">The plugins ready to use.</param>
        /// <param name="unactivatedPlugins">Unactivated plugins.</param>
        /// <param name="unverifiedPlugins">Unverified plugins.</param>
        public void GetPlugins(PluginQueryContext context, out List<Plugin> readyPlugins, out List<Plugin> unactivatedPlugins, out List<Plugin> unverifiedPlugins)
        {
            List<Plugin> plugins = GetAllPlugins(context);
            readyPlugins = new List<Plugin>();
            unactivatedPlugins = new List<Plugin>();
            unverifiedPlugins = new List<Plugin>();

            foreach (Plugin plugin in plugins)
            {
                // Verification is checked first, so a plugin both unverified and unactivated lands
                // only in unverifiedPlugins. Each plugin goes to exactly one list.
                if (!plugin.IsVerified)
                    unverifiedPlugins.Add(plugin);
                else
                    if (!plugin.IsActivated)
                        unactivatedPlugins.Add(plugin);
                    else
                        readyPlugins.Add(plugin);
            }
        }

        /// <summary>
        /// Gets all plugins.
        /// </summary>
        /// <param name="contexts">The query contexts.</param>
        /// <param name="readyPlugins">The plugins ready to use.</param>
        /// <param name="unactivatedPlugins">Unactivated plugins.</param>
        /// <param name="unverifiedPlugins">Unverified plugins.</param>
        public void GetPlugins(List<PluginQueryContext> contexts, out List<Plugin> readyPlugins, out List<Plugin> unactivatedPlugins, out List<Plugin> unverifiedPlugins)
        {
            List<Plugin> plugins = GetAllPlugins(contexts);
            readyPlugins = new List<Plugin>();
            unactivatedPlugins = new List<Plugin>();
            unverifiedPlugins = new List<Plugin>();

            foreach (Plugin plugin in plugins)
            {
                // Same split as the single-context overload, applied to all contexts' results,
                // duplicates included.
                if (!plugin.IsVerified)
                    unverifiedPlugins.Add(plugin);
                else
                    if (!plugin.IsActivated)
                        unactivatedPlugins.Add(plugin);
                    else
                        readyPlugins.Add(plugin);
            }
        }

        /// <summary>
        /// Opens a ProxySession.
        /// </summary>
        /// <param name="useNewAppDomain">if set to <c>true</c> [use new app domain].</param>
        /// <returns>The opened ProxySession.</returns>
        public ProxySession OpenProxySession(bool useNewAppDomain)
        {
            // The caller owns the session and must dispose it.
            return new ProxySession(useNewAppDomain, this);
        }

        /// <summary>
        /// Opens a ProxySession.
        /// </summary>
        /// <returns>The opened ProxySession.</returns>
        public ProxySession OpenProxySession()
        {
            return new ProxySession(this.UseAppDomainProxy, this);
        }

        internal ProxyAssemblyProviderInfo GetAssemblyProviderInfo()
        {
            // Only the provider's assembly and class names are recorded, not the instance.
            Type type = _asmProvider.GetType();
            ProxyAssemblyProviderInfo info = new ProxyAssemblyProviderInfo();
            info.AssemblyFullName = type.Assembly.FullName;
            info.ClassFullName = type.FullName;

            return info;
        }


        internal AppDomain CreateNewAppDomain(string name)
        {
            Evidence ev = AppDomain.CurrentDomain.Evidence;
            AppDomainSetup appSetup = AppDomain.CurrentDomain.SetupInformation;
            // The current evidence is merged into a fresh Evidence, so InitializeEvidence changes
            // reach only the new domain.
            Evidence newEv = new Evidence();
            newEv.Merge(ev);
            // The setup is copied field by field from the current domain, with ApplicationName
            // replaced by name.
            AppDomainSetup adSetup = new AppDomainSetup();
            adSetup.ActivationArguments = appSetup.ActivationArguments;
            adSetup.AppDomainInitializer = appSetup.AppDomainInitializer;
            adSetup.AppDomainInitializerArguments = appSetup.AppDomainInitializerArguments;
            adSetup.ApplicationBase = appSetup.ApplicationBase;
            adSetup.ApplicationName = name;
            adSetup.CachePath = appSetup.CachePath;
            adSetup.ConfigurationFile = appSetup.ConfigurationFile;
            adSetup.DisallowApplicationBaseProbing = appSetup.DisallowApplicationBaseProbing;
            adSetup.DisallowBindingRedirects = appSetup.DisallowBindingRedirects;
            adSetup.DisallowCodeDownload = appSetup.DisallowCodeDownload;
            adSetup.DisallowPublisherPolicy = appSetup.DisallowPublisherPolicy;
            // DynamicBase is copied only when it is set.
            if (appSetup.DynamicBase != null)
                adSetup.DynamicBase = appSetup.DynamicBase;
            adSetup.LicenseFile = appSetup.LicenseFile;
            adSetup.LoaderOptimization = appSetup.LoaderOptimization;
            adSetup.PrivateBinPath = appSetup.PrivateBinPath;
            adSetup.PrivateBinPathProbe = appSetup.PrivateBinPathProbe;
            adSetup.ShadowCopyDirectories = appSetup.ShadowCopyDirectories;
            adSetup.ShadowCopyFiles = appSetup.ShadowCopyFiles;
            // The provider hooks run after the copy, so their changes win, and before
            // CreateDomain, so they take effect.
            _asmProvider.InitializeSetup(adSetup);
            _asmProvider.InitializeEvidence(newEv);

            return AppDomain.CreateDomain(name, newEv, adSetup);
        }

        private void OnQueryError(ErrorEventArgs e)
        {
            // With no subscribers the error is dropped.
            if (QueryError != null)
                QueryError(this, e);
        }

        private void proxy_QueryError(object sender, ErrorEventArgs e)
        {
            // Re-raised so subscribers see the manager, not the proxy, as sender.
            OnQueryError(e);
        }
    }
}
