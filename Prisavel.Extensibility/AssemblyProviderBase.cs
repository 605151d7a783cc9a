namespace Prisavel.Extensibility
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Security.Policy;

    /// <summary>
    /// Base class for implementing a assembly provider.
    /// </summary>
    public abstract class AssemblyProviderBase : MarshalByRefObject
    {
        /// <summary>
        /// Gets a list of all assemblies to query.
        /// </summary>
        /// <returns>A list of assemblies.</returns>
        public abstract List<AssemblyDescription> GetAssembliesToQuery();
        
        /// <summary>
        /// Loads the assembly from its backing provider.
        /// </summary>
        /// <param name="asmDesc">The assembly to load.</param>
        /// <param name="appDomain">The application domain to load the assembly in.</param>
        /// <returns>The assembly.</returns>
        public abstract Assembly LoadAssembly(AssemblyDescription asmDesc, AppDomain appDomain);

        /// <summary>
        /// Used to implement extra setup in the used App Domain.
        /// </summary>
        /// <param name="appDomain">The setup of the new AppDomain.</param>
        public virtual void InitializeSetup(AppDomainSetup appDomain)
        {
            
        }

        /// <summary>
        /// Used to implement evidence in the created App Domain.
        /// </summary>
        /// <param name="evidence">The evidence provided currently.</param>
        public virtual void InitializeEvidence(Evidence evidence)
        { }
    }
}
