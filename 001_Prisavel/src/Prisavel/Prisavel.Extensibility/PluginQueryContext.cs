using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Reflection;
using System.Security;

namespace Prisavel.Extensibility
{
    [Serializable]
    public class PluginQueryContext : MarshalByRefObject
    {
        private Type _pluginType;
        public Type PluginType
        {
            get { return _pluginType; }
            set { _pluginType = value; }
        }

        private List<Plugin> _pluginsListened;
        public List<Plugin> PluginsListened
        {
            [SecurityPermission(SecurityAction.LinkDemand)]
            get { return _pluginsListened; }
        }

        private AssemblyDescription[] _assembliesToQuery;
        public AssemblyDescription[] AssembliesToQuery
        {
            get { return _assembliesToQuery; }
            set { _assembliesToQuery = value; }
        }

        private List<AssemblyDescription> m_notToQueriesAssemblies;
        public List<AssemblyDescription> NotToQueriesAssemblies
        {
            [SecurityPermission(SecurityAction.LinkDemand)]
            get
            {
                return m_notToQueriesAssemblies;
            }
        }

        private bool pullIcons = true;
        public bool PullIcons
        {
            get { return pullIcons; }
            set { pullIcons = value; }
        }

        private bool allowNonPublic = false;
        public bool AllowNonPublic
        {
            get { return allowNonPublic; }
            set { allowNonPublic = value; }
        }

        private List<Type> excludeTypes = null;
        public List<Type> ExcludeTypes
        {
            get { return excludeTypes; }
            set { excludeTypes = value; }
        }
    }
}
