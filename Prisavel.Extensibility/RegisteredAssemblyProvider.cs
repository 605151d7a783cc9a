namespace Prisavel.Extensibility
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Configuration;

    /// <summary>
    /// Provides plugins based on a configuration file with registered assemblies.
    /// </summary>
    public class RegisteredAssemblyProvider : AssemblyProviderBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RegisteredAssemblyProvider"/> class.
        /// </summary>
        public RegisteredAssemblyProvider()
        {

        }

        /// <summary>
        /// Gets a list of all assemblies to query.
        /// </summary>
        /// <returns>
        /// A list of assemblies.
        /// </returns>
        public override List<AssemblyDescription> GetAssembliesToQuery()
        {
            // A missing "pluginProvider" section yields an empty list rather than an error. Only
            // FullName is filled, and LoadAssembly relies on it alone.
            List<AssemblyDescription> list = new List<AssemblyDescription>();

            RegisteredAssemblyProviderConfigSection section = ConfigurationManager.GetSection("pluginProvider") as RegisteredAssemblyProviderConfigSection;
            if (section == null)
                return list;
            foreach (AssemblyReference asmRef in section.Assemblies)
            {
                AssemblyDescription desc = new AssemblyDescription();
                desc.FullName = asmRef.Name;
                list.Add(desc);
            }

            return list;
        }

        /// <summary>
        /// Loads the assembly from its backing provider.
        /// </summary>
        /// <param name="asmDesc">The assembly to load.</param>
        /// <param name="appDomain">The application domain to load the assembly in.</param>
        /// <returns>
        /// The assembly.
        /// </returns>
        public override Assembly LoadAssembly(AssemblyDescription asmDesc, AppDomain appDomain)
        {
            // The appDomain argument is ignored: the assembly loads by full name into the calling
            // domain through normal probing.
            return Assembly.Load(asmDesc.FullName);
        }
    }
}
