using System;

namespace Prisavel.Extensibility
{
    using System;

    /// <summary>
    /// Defines a plugin icon.
    /// </summary>
    public abstract class PluginIconAttribute : Attribute
    {
        /// <summary>
        /// Returns the binary data of the icon.
        /// </summary>
        /// <returns>The icon binary.</returns>
        public abstract byte[] GetIconBinary();

        /// <summary>
        /// Gets the icon binary from a specific type using reflection.
        /// </summary>
        /// <returns>The icon binary.</returns>
        public static byte[] GetIconBinary(Type type)
        {
            foreach (object o in type.GetCustomAttributes(false))
                if (o is PluginIconAttribute)
                    return ((PluginIconAttribute)o).GetIconBinary();

            return null;
        }
    }
}
