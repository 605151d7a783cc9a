/*
 * Marks a plugin type's threading model. Omitting the value means MTA, ProxyPluginManager treats a
 * missing attribute as MTA as well, and only STA sets Plugin.IsSTAApartment.
 */
using System;

namespace Prisavel.Extensibility
{
    public enum PluginThreadType
    {
        STA = 0,
        MTA = 1
    }

    public class PluginThreadingAttribute : System.Attribute
    {
        public PluginThreadingAttribute()
            : this(PluginThreadType.MTA)
        {

        }
        public PluginThreadingAttribute(PluginThreadType type)
        {
            ThreadType = type;
        }

        private PluginThreadType threadType;
        public PluginThreadType ThreadType
        {
            get { return threadType; }
            set { threadType = value; }
        }
    }
}
