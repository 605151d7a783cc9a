using System;

namespace Prisavel.Extensibility
{
    /// <summary>
    /// Defines a plugin icon.
    /// </summary>
    public class PluginIconAttribute : Attribute
    {
        public PluginIconAttribute()
        {

        }
        public PluginIconAttribute(byte[] icon)
        {
            _icon = icon;
        }
        /// <summary>
        /// Returns the binary data of the icon.
        /// </summary>
        /// <returns>The icon binary.</returns>
        public virtual byte[] GetIconBinary()
        {
            // Returns the stored array itself, so changes to it show in every later read.
            return _icon;
        }

        private byte[] _icon = null;

        /// <summary>
        /// Gets the icon binary from a specific type using reflection.
        /// </summary>
        /// <returns>The icon binary.</returns>
        public static byte[] GetIconBinary(Type type)
        {
            // Only attributes declared on the type itself count. The first icon attribute found is
            // used, a subclass's override included; null means there is none.
            object[] attribs = type.GetCustomAttributes(false);
            foreach (object o in attribs)
            {
                if (o is PluginIconAttribute)
                    return (o as PluginIconAttribute).GetIconBinary();
            }

            return null;
        }
    }
}
