using System;

namespace Prisavel.Extensibility.Configuration
{
    /// <summary>
    /// Interface to support configurable settings in a plugin.
    /// </summary>
    public interface IConfigurable
    {
        /// <summary>
        /// Gets the configuration object.
        /// </summary>
        ConfigObjectBase ConfigObject { get; set; }

        /// <summary>
        /// Gets the configuration type for the plugin's configuration object.
        /// </summary>
        Type ConfigObjectType { get; }

        #region Methods

        /// <summary>
        /// Creates a new instance of the plugin's configuration object.
        /// </summary>
        /// <returns>The configuration object.</returns>
        ConfigObjectBase CreateConfigObject();

        #endregion
    }
}
