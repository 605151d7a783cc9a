/*
 * Attribute that carries a literal plugin description, empty by default, with a static lookup used
 * by the plugin scan.
 */
using System;

namespace Prisavel.Extensibility
{
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute()
        {
        }

        public PluginDescriptionAttribute(string description)
        {
            _description = description;
        }

        private string _description = "";
        public virtual string Description
        {
            get
            {
                return _description;
            }

            set
            {
                _description = value;
            }
        }

        /// <summary>
        /// Returns the Description of the first matching attribute declared on the type, including
        /// subclasses such as LocalPluginDescriptionAttribute, or null when there is none.
        /// </summary>
        public static string GetDescription(Type type)
        {
            object[] attribs = type.GetCustomAttributes(false);
            foreach (object o in attribs)
            {
                if (o is PluginDescriptionAttribute)
                    return (o as PluginDescriptionAttribute).Description;
            }

            return null;
        }
    }
}
