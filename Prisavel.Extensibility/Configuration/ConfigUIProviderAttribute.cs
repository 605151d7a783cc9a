/*
 * Names a ConfigUIProviderBase type on a plugin class and builds an instance of it on demand.
 */
using System;

namespace Prisavel.Extensibility.Configuration
{
    public class ConfigUIProviderAttribute : Attribute
    {
        Type _tConfigUIProvider;
        public ConfigUIProviderAttribute(System.Type tConfigUIProvider)
        {
            _tConfigUIProvider = tConfigUIProvider;
        }

        public System.Type UIProviderType
        {
            get { return _tConfigUIProvider; }
        }

        /// <summary>
        /// Builds a new instance on every call through the parameterless constructor; a type not
        /// derived from ConfigUIProviderBase fails the cast with InvalidCastException.
        /// </summary>
        public ConfigUIProviderBase GetUIProvider()
        {
            ConfigUIProviderBase provider = (ConfigUIProviderBase)
                Activator.CreateInstance(_tConfigUIProvider);
            return provider;
        }
    }
}
