/*
 * Event data for PluginEventHandler carrying one Plugin; the parameterless constructor leaves
 * Plugin null.
 */
using System;

namespace Prisavel.Extensibility
{
    public class PluginEventArgs : System.EventArgs
    {
        public PluginEventArgs() : this(null)
        { }

        public PluginEventArgs(Plugin plugin)
        {
            Plugin = plugin;
        }

        private Plugin _plugin;
        public Plugin Plugin
        {
            get { return _plugin; }
            set { _plugin = value; }
        }
    }
}
