namespace Prisavel.Extensibility
{
    using System;

    /// <summary>
    /// Context for the invocation of a PluginMethod.
    /// </summary>
    [Serializable]
    public class PluginInvokeContext<T, R>
    {
        /// <summary>
        /// The class is marked Serializable, so every field here, including the delegate's target
        /// and the Plugin, must be serializable for the context to be serialized.
        /// </summary>
        private PluginInvokeDelegate<T, R> _invokeMethod;
        private string _configuration;
        private Plugin _plugin;
        private object[] _parameters;

        /// <summary>Constructor</summary>
        /// <param name="method">The method to invoke.</param>
        /// <param name="plugin">The plugin to use.</param>
        public PluginInvokeContext(PluginInvokeDelegate<T, R> method, Plugin plugin)
        {
            // Configuration and Params stay null until the caller sets them.
            this.Method = method;
            this.Plugin = plugin;
        }

        #region Properties
        /// <summary>
        /// Gets or sets the invocation method.
        /// </summary>
        public PluginInvokeDelegate<T, R> Method
        {
            get { return _invokeMethod; }
            set { _invokeMethod = value; }
        }

        /// <summary>
        /// Gets or sets the configuration to use.
        /// </summary>
        public string Configuration
        {
            get { return _configuration; }
            set { _configuration = value; }
        }

        /// <summary>
        /// Gets or sets the plugin to use.
        /// </summary>
        public Plugin Plugin
        {
            get { return _plugin; }
            set { _plugin = value; }
        }

        /// <summary>
        /// Gets or sets the parameters of the backing <see cref="PluginInvokeDelegate{T, R}"/>.
        /// </summary>
        public object[] Params
        {
            // Returns the stored array itself, so changing its elements changes this context's
            // parameters.
            get { return _parameters; }
            set { _parameters = value; }
        }
        #endregion
    }
}
