using System;

namespace Prisavel.Extensibility
{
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
        /// Gets the plugin icon.
        /// </summary>
        public virtual byte[] GetIconBinary()
        {
            return _icon;
        }

        private byte[] _icon = null;

        public static byte[] GetIconBinary(Type type)
        {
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
