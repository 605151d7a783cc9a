/*
 * Loads plugin assemblies into its own application domain and answers questions about them;
 * because it derives from MarshalByRefObject, callers in another domain can reach it through a
 * proxy. Initialize must run first, since it creates the assembly provider that every type lookup
 * uses. GetPluginsFromAssembly scans one assembly, builds a Plugin record for each matching class
 * and reports problems through QueryError instead of throwing. The other methods reload a plugin's
 * type from its stored class and assembly to create, verify, activate, configure or invoke it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Prisavel.Extensibility.DependencyVerification;
using System.Runtime.InteropServices;
using Prisavel.Extensibility.Configuration;
using Prisavel.Serialization;
using System.IO;
using Prisavel.Extensibility.Activation;
using System.Runtime.Serialization;

namespace Prisavel.Extensibility.Proxy
{
    [Serializable]
    public class ProxyPluginManager : MarshalByRefObject
    {
        #region Members
        /// <summary>
        /// Null until Initialize runs, so GetPluginType and GetPluginsFromAssembly throw
        /// NullReferenceException if called before it.
        /// </summary>
        private Prisavel.Extensibility.AssemblyProviderBase _asmProvider = null;
        #endregion

        #region Proxy factory creation method
        /// <summary>
        /// Finds the class by full name and creates it through its parameterless constructor; when
        /// the class is missing, GetType returns null and Activator.CreateInstance rejects it with
        /// ArgumentNullException.
        /// </summary>
        public void Initialize(ProxyAssemblyProviderInfo api)
        {
            Assembly asmCreate = Assembly.Load(api.AssemblyFullName);
            Type tCreate = asmCreate.GetType(api.ClassFullName);

            _asmProvider = (AssemblyProviderBase)Activator.CreateInstance(tCreate);
        }
        #endregion

        #region Event handling

        /// <summary>
        /// Raised for each exception caught during a scan; handlers in another domain receive the
        /// arguments as a serialized QueryErrorEventArgs.
        /// </summary>
        public event System.IO.ErrorEventHandler QueryError;

        #endregion

        #region Class methods
        /// <summary>
        /// Creates a plugin instance.
        /// </summary>
        /// <param name="p">The plugin to create an instance of.</param>
        /// <returns>
        /// A plugin instance.
        /// </returns>
        public T CreateInstance<T>(Plugin p)
        {
            // Each call builds a new instance. When the plugin's constructor throws, the
            // reflection exception wraps it, so only the inner message is rethrown in a new
            // Exception; other failures, such as a null type from GetPluginType, are rethrown
            // unchanged.
            try
            {
                Type tBase = GetPluginType(p);
                object o = Activator.CreateInstance(tBase);
                // A plugin type that is not a T fails this cast with InvalidCastException, which
                // also passes through the catch below.
                return (T)o;
            }
            catch (System.Exception ex)
            {
                if (ex.InnerException != null)
                    throw new Exception(ex.InnerException.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Applies the same rule as the scan, returning false with the first failing verifier's
        /// reason; errors while loading the type propagate.
        /// </summary>
        public bool IsPluginVerified(Prisavel.Extensibility.Plugin p, out string reason)
        {
            reason = null;
            Type tPluginType = GetPluginType(p);
            return Prisavel.Extensibility.DependencyVerification.PluginDependencyVerifierAttribute.IsTypeVerified(tPluginType, out reason);
        }

        public List<PluginDependencyVerifierAttribute>
        GetDependencyVerifierAttributes(Prisavel.Extensibility.Plugin p)
        {
            Type tPluginType = GetPluginType(p);
            return Prisavel.Extensibility.DependencyVerification.PluginDependencyVerifierAttribute.GetDependencyVerifierAttributes(tPluginType);
        }

        /// <summary>
        /// Unlike the scan, any failure, including a failed type load, gives false here instead of
        /// throwing.
        /// </summary>
        public bool IsPluginActivated(Prisavel.Extensibility.Plugin p)
        {
            try
            {
                Type tPluginType = GetPluginType(p);
                return Prisavel.Extensibility.Activation.PluginActivationAttribute.IsTypeActivated(tPluginType);
            }
            catch
            {
                return false;
            }
        }

        public Prisavel.Extensibility.Activation.PluginActivationAttribute GetActivationAttribute(Plugin p)
        {
            Type tPluginType = GetPluginType(p);
            return Prisavel.Extensibility.Activation.PluginActivationAttribute
                .GetActivationAttribute(tPluginType);
        }

        /// <summary>
        /// Falls back to the type's full name when the display-name attribute is missing or empty.
        /// </summary>
        public string GetDisplayName(Type pType)
        {
            string name = PluginDisplayNameAttribute.GetDisplayName(pType);
            if (!string.IsNullOrEmpty(name))
                return name;
            else
                return pType.FullName;
        }

        public string GetDisplayName(Plugin p)
        {
            Type t = GetPluginType(p);
            return GetDisplayName(t);
        }

        public T GetClassAttribute<T>(Prisavel.Extensibility.Plugin p)
        {
            Type tClass = GetPluginType(p);
            return GetClassAttribute<T>(tClass);
        }

        /// <summary>
        /// Returns the first attribute declared on the type that is a T, or default(T), which is
        /// null for reference types; because T may be a base class or interface, subclasses match
        /// too.
        /// </summary>
        public T GetClassAttribute<T>(Type pType)
        {
            object[] attribs = pType.GetCustomAttributes(false);
            foreach (object o in attribs)
            {
                if (o is T)
                    return (T)o;
            }

            return default(T);
        }

        public ConfigUIProviderAttribute GetConfigUIProviderAttribute(System.Type type)
        {
            return GetClassAttribute<
                Prisavel.Extensibility.Configuration.ConfigUIProviderAttribute>(type);
        }

        public ConfigUIProviderAttribute GetConfigUIProviderAttribute(Plugin plugin)
        {
            return GetClassAttribute<
                Prisavel.Extensibility.Configuration.ConfigUIProviderAttribute>(plugin);
        }

        public PluginThreadingAttribute GetPluginThreadingAttribute(System.Type type)
        {
            PluginThreadingAttribute attrib = GetClassAttribute<
                PluginThreadingAttribute>(type);
            //if not specify a threading model, plugin will run in 
            //MTA mode
            if (attrib == null)
                attrib = new PluginThreadingAttribute();

            return attrib;
        }

        /// <summary>
        /// Looks for the standard STAThreadAttribute on the class, which is separate from
        /// PluginThreadingAttribute.
        /// </summary>
        public STAThreadAttribute GetSTAThreadAttribute(Plugin p)
        {
            Type tClass = GetPluginType(p);
            return GetClassAttribute<System.STAThreadAttribute>(tClass);
        }

        public byte[] GetIconBinary(System.Type pType)
        {
            return PluginIconAttribute.GetIconBinary(pType);
        }

        public byte[] GetIconBinary(Plugin p)
        {
            Type t = GetPluginType(p);
            return GetIconBinary(t);
        }

        /// <summary>
        /// Loads the plugin's assembly through the provider into this domain and then resolves
        /// Class by full name. Returns null for a null plugin and also when the assembly has no
        /// such class, and throws only when the provider returns no assembly, with Strings.e10000
        /// formatted with the assembly name.
        /// </summary>
        public Type GetPluginType(Prisavel.Extensibility.Plugin p)
        {
            if (p == null)
                return null;

            Assembly asm;
            asm = _asmProvider.LoadAssembly(p.Assembly,
                        AppDomain.CurrentDomain);
            if (asm != null)
                return asm.GetType(p.Class);

            throw new Exception(string.Format(Strings.e10000, p.Assembly.Name));
        }

        public List<Prisavel.Extensibility.Plugin> GetPluginsFromAssembly(
            AssemblyDescription asmDescription,
            Prisavel.Extensibility.PluginQueryContext context)
        {
            Assembly assembly = null;
            object[] attributes = null;
            List<Prisavel.Extensibility.Plugin> list =
                new List<Prisavel.Extensibility.Plugin>();

            // The load sits outside the try, so a failed load reaches the caller instead of being
            // reported through QueryError.
            assembly = _asmProvider.LoadAssembly(
                    asmDescription,
                    AppDomain.CurrentDomain);

            try
            {
                Type[] types = null;
                // GetTypes includes non-public types but throws ReflectionTypeLoadException when
                // any type cannot load; the outer catch then reports it and the method returns an
                // empty list.
                if (context.AllowNonPublic)
                    types = assembly.GetTypes();
                else
#pragma warning disable 612, 618
                    types = assembly.GetExportedTypes();
#pragma warning restore 612, 618

                foreach (Type t in types)
                {
                    try
                    {
                        // Only concrete classes assignable to context.PluginType qualify.
                        // PluginType must be set: when it is null, each concrete class throws here
                        // and each failure is reported separately.
                        if (t.IsClass &&
                            !t.IsAbstract &&
                            !t.IsInterface &&
                            context.PluginType.IsAssignableFrom(t))
                        {
                            // Exclusion also uses IsAssignableFrom, so excluding a base class B
                            // skips B and every class derived from it.
                            if (context.ExcludeTypes != null
                                && context.ExcludeTypes.Count > 0)
                            {
                                bool isExcluded = false;
                                foreach (Type excludeType in
                                    context.ExcludeTypes)
                                {
                                    if (excludeType.IsAssignableFrom(t))
                                    {
                                        isExcluded = true;
                                        break;
                                    }
                                }

                                if (isExcluded)
                                    continue;
                            }

                            Plugin p = new Plugin();
                            p.Assembly = new AssemblyDescription();
                            // Assembly-level attributes are read again for each matching type, and
                            // each Plugin gets its own AssemblyDescription.
                            attributes = assembly.GetCustomAttributes(false);
                            if (attributes != null)
                            {
                                foreach (object attribute in attributes)
                                {
                                    if (attribute is AssemblyCompanyAttribute)
                                        p.Assembly.Company =
                                            (attribute as
                                            AssemblyCompanyAttribute).Company;
                                    else if (attribute is
                                             AssemblyTitleAttribute)
                                        p.Assembly.Name =
                                            (attribute as
                                            AssemblyTitleAttribute).Title;
                                    else if (attribute is
                                             AssemblyDescriptionAttribute)
                                        p.Assembly.Description =
                                            (attribute as
                                            AssemblyDescriptionAttribute).
                                            Description;
                                }
                            }

                            //if no name is set, use class name by default
                            if (string.IsNullOrEmpty(p.Name))
                                p.Name = t.Name;

                            p.Guid = t.GUID;
                            p.IsPublic = t.IsPublic;
                            string reason;
                            p.IsVerified = PluginDependencyVerifierAttribute.
                                IsTypeVerified(t, out reason);
                            if (!p.IsVerified)
                                p.UnVerifiedReason = reason;
                            p.IsActivated = PluginActivationAttribute.
                                IsTypeActivated(t);
                            p.IsConfigurable = typeof(Prisavel.Extensibility.Configuration.
                                IConfigurable).
                                IsAssignableFrom(t);
                            p.DisplayName = PluginDisplayNameAttribute.
                                GetDisplayName(t);
                            p.IsSTAApartment = (
                                GetPluginThreadingAttribute(t).ThreadType == PluginThreadType.STA);
                            // Order matters here, because Class is still empty: with no
                            // display-name attribute, _displayName is null, ToString returns the
                            // empty Class, IsNullOrEmpty is true and DisplayName becomes
                            // t.FullName.
                            if (string.IsNullOrEmpty(p.DisplayName))
                                p.DisplayName = t.FullName;

                            // Only a non-empty description replaces the Plugin's default empty
                            // one.
                            string desc = PluginDescriptionAttribute.
                                GetDescription(t);
                            if (!string.IsNullOrEmpty(desc))
                                p.Description = desc;

                            // CodeBase gives the location in URI form rather than as a plain file
                            // path.
                            p.Assembly.Path = assembly.CodeBase;
                            // Replaces any title stored from AssemblyTitleAttribute above, so
                            // Assembly.Name ends up as the simple name.
                            p.Assembly.Name = assembly.GetName().Name;
#pragma warning disable 612, 618
                            p.Assembly.FullName = assembly.FullName;
#pragma warning restore 612, 618
                            p.Class = t.FullName;
                            p.BaseType = context.PluginType.ToString();
                            p.Assembly.Version = assembly.GetName().Version.
                                ToString();

                            // Without PullIcons, IconBinary stays null.
                            if (context.PullIcons)
                                p.IconBinary = GetIconBinary(t);

                            list.Add(p);
                        }
                    }
                    catch (Exception typeException)
                    {
                        // A failure on one type is reported, the scan moves on to the next type,
                        // and plugins already added stay in the list.
                        OnQueryError(new QueryErrorEventArgs(typeException));
                    }
                }
            }
            catch (Exception e)
            {
                OnQueryError(new QueryErrorEventArgs(e));
            }

            return list;
        }

        /// <summary>
        /// Creates a fresh plugin instance per call and gives it a configuration if it is
        /// IConfigurable, then passes the instance and context.Params to context.Method and returns
        /// its result.
        /// </summary>
        public R InvokePlugin<T, R>(PluginInvokeContext<T, R> context)
        {
            Type tConfigObjType = null;
            ConfigObjectBase cfg = null;
            T plugin = CreateInstance<T>(context.Plugin);
            if (plugin is IConfigurable)
            {
                IConfigurable configPlugin = (IConfigurable)plugin;
                tConfigObjType = configPlugin.ConfigObjectType;
                //if config is specified
                if (!string.IsNullOrEmpty(context.Configuration))
                {
                    // The plugin's declared configuration type is passed as a known type; a result
                    // that is not a ConfigObjectBase becomes null through the as-cast.
                    cfg = GenericSerializer.Deserialize<object>(
                        context.Configuration, new Type[] { tConfigObjType }) as
                        ConfigObjectBase;
                }
                //otherwise just do the default configuration
                else
                {
                    // With no stored configuration, the plugin supplies its own default object.
                    cfg = configPlugin.CreateConfigObject();
                }
                configPlugin.ConfigObject = cfg;
            }

            return context.Method.Invoke(plugin, context.Params);
        }

        /// <summary>
        /// Invokes the delegate's MethodInfo with a null target, so methodToInvoke must refer to a
        /// static method; the delegate's own target is not used.
        /// </summary>
        public object InvokeMethod(Delegate methodToInvoke, params object[] objects)
        {
            return methodToInvoke.Method.Invoke(null, objects);
        }

        /// <summary>
        /// Raises QueryError only when a handler is attached; with none, the error is dropped.
        /// </summary>
        protected void OnQueryError(ErrorEventArgs e)
        {
            if (QueryError != null)
                QueryError(this, e);
        }
        #endregion
    }

    /// <summary>
    /// Error event data that crosses from the proxy's application domain to the <see cref="PluginManager"/>'s.
    /// </summary>
    [Serializable]
    public class QueryErrorEventArgs : ErrorEventArgs, ISerializable
    {
        public QueryErrorEventArgs(Exception exception)
            : base(exception)
        { }

        /// <summary>
        /// Deserialization constructor that rebuilds the base from the exception stored under
        /// "Exception", which must match the key that GetObjectData writes.
        /// </summary>
        protected QueryErrorEventArgs(SerializationInfo info, StreamingContext context)
            : base((Exception)info.GetValue("Exception", typeof(Exception)))
        { }

        /// <summary>
        /// Stores only the exception, which GetException returns from the base.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Exception", GetException(), typeof(Exception));
        }
    }
}
