/*
 * Delegate types for plugin notifications and for calling a plugin with arguments.
 */
namespace Prisavel.Extensibility
{
    public delegate void PluginEventHandler(object sender, PluginEventArgs e);

    public delegate R PluginInvokeDelegate<T, R>(T pluginInstance, object[] parameters);
}
