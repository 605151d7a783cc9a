namespace Prisavel.Extensibility
{
    using System;
    using System.Collections.Generic;
    using System.Security.Permissions;

    /// <summary>
    /// Context used in enummerating Plugins.
    /// </summary>
    [Serializable]
    public class PluginQueryContext : MarshalByRefObject
    {
        /// <summary>
        /// As a MarshalByRefObject, the context is passed to other AppDomains by reference, so
        /// reads made from there go back to this instance.
        /// </summary>
        private bool _allowNonPublic;
        private Type _pluginType;
        private List<Type> _excludeTypes;
        /// <summary>
        /// Icons are pulled unless this is turned off.
        /// </summary>
        private bool _pullIcons = true;
        private List<Plugin> _pluginsListened;
        private AssemblyDescription[] _assembliesToQuery;
        private List<AssemblyDescription> _notToQueriesAssemblies;

        /// <summary>Constructor</summary>
        public PluginQueryContext()
            : this(null)
        { }

        /// <summary>Constructor</summary>
        /// <param name="pluginType">Type of the plugin.</param>
        public PluginQueryContext(Type pluginType)
            : this(pluginType, null)
        { }

        /// <summary>Constructor</summary>
        /// <param name="pluginType">Type of the plugin.</param>
        /// <param name="excludeTypes">Types to exclude from query.</param>
        public PluginQueryContext(Type pluginType, List<Type> excludeTypes)
            : this(pluginType, excludeTypes, false)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginQueryContext"/> class.
        /// </summary>
        /// <param name="pluginType">Type of the plugin.</param>
        /// <param name="excludeTypes">Types to exclude from query.</param>
        /// <param name="allowNonPublic">if set to <c>true</c> [allow non public].</param>
        public PluginQueryContext(Type pluginType, List<Type> excludeTypes, bool allowNonPublic)
        {
            // The shorter constructors end here with a null type, null exclusions and false.
            AllowNonPublic = allowNonPublic;
            PluginType = pluginType;
            // A null list becomes an empty one, so ExcludeTypes is non-null after construction. A
            // list that is given is kept, not copied, so later changes to it still apply.
            if (excludeTypes == null)
                ExcludeTypes = new List<Type>();
            else
                ExcludeTypes = excludeTypes;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow non public].
        /// </summary>
        /// <value><c>true</c> if [allow non public]; otherwise, <c>false</c>.</value>
        public bool AllowNonPublic
        {
            get { return _allowNonPublic; }
            set { _allowNonPublic = value; }
        }

        /// <summary>
        /// Gets or sets the type of the plugin.
        /// </summary>
        /// <value>The type of the plugin.</value>
        public Type PluginType
        {
            get { return _pluginType; }
            set { _pluginType = value; }
        }

        /// <summary>
        /// Gets or sets the exclude types.
        /// </summary>
        /// <value>The exclude types.</value>
        public List<Type> ExcludeTypes
        {
            get { return _excludeTypes; }
            set { _excludeTypes = value; }
        }

        /// <summary>
        /// If set to true, the icons of <see cref="Plugin"/>s will be included.
        /// </summary>
        public bool PullIcons
        {
            get { return _pullIcons; }
            set { _pullIcons = value; }
        }

        /// <summary>
        /// Gets the plugins listened.
        /// </summary>
        public List<Plugin> PluginsListened
        {
            // LinkDemand checks only the immediate caller, when the call is linked.
            [SecurityPermission(SecurityAction.LinkDemand)]
            get { return _pluginsListened; }
        }

        /// <summary>
        /// Gets or sets the assemblies to query.
        /// </summary>
        public AssemblyDescription[] AssembliesToQuery
        {
            // null until set.
            get { return _assembliesToQuery; }
            set { _assembliesToQuery = value; }
        }

        /// <summary>
        /// Gets the assemblies not to query.
        /// </summary>
        public List<AssemblyDescription> NotToQueriesAssemblies
        {
            [SecurityPermission(SecurityAction.LinkDemand)]
            get
            {
                return _notToQueriesAssemblies;
            }
        }
    }
}
