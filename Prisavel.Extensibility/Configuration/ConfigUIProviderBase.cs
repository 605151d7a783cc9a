using System;

namespace Prisavel.Extensibility.Configuration
{
    /// <summary>
    /// As a MarshalByRefObject, it is used by reference across application domain boundaries.
    /// </summary>
    public abstract class ConfigUIProviderBase : MarshalByRefObject
    {
        public abstract Type ConfigObjectType { get; }

        /// <summary>
        /// Gets a value that indictes the kind of UI
        /// that this provider supports.
        /// </summary>
        public abstract ApplicationType SupportedApplications { get; }

        /// <summary>
        /// Gets an IConfigContainer object that provides specific
        /// configuration UI for the target application
        /// </summary>
        public abstract IConfigContainer GetConfigContainer(ApplicationType applicationType);

        /// <summary>
        /// A new object is made on every call. ConfigObjectType must derive from ConfigObjectBase
        /// and have a public parameterless constructor.
        /// </summary>
        public virtual ConfigObjectBase CreateConfigObject()
        {
            return (ConfigObjectBase)Activator.CreateInstance(this.ConfigObjectType);
        }
    }
}
