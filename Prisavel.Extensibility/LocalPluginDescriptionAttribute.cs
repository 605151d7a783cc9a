/*
 * Description attribute that looks up its text once, at construction, through ResourceHelper from
 * the given key and resource type instead of taking a literal.
 */
using System;
using System.Text;
using System.ComponentModel;

namespace Prisavel.Extensibility
{
    public class LocalPluginDescriptionAttribute : PluginDescriptionAttribute
    {
        private string _description;
        public LocalPluginDescriptionAttribute(string Key, Type Resource)
        {
            _description = ResourceHelper.GetString(Key, Resource);
        }

        public override string Description
        {
            get
            {
                return _description;
            }
        }
    }
}
