/*
 * Lists every plugin that implements IGreetingPlugin, then calls one of them. A PluginManager
 * backed by a StructuredFolderAssemblyProvider fills three lists in a single GetPlugins call, and
 * each list is printed with the fields that apply to it. The first ready plugin is then invoked
 * through a PluginInvokeContext, whose Params array is unpacked by the Greet adapter. Exit code 1
 * means no plugin was ready and 0 means a greeting was printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Prisavel.Extensibility;

namespace Prisavel.Examples
{
    /// <summary>
    /// Finds the plugins in the folders beside this program, lists them and invokes the first ready one.
    /// Usage: PluginHost.exe [name to greet] [configuration.xml]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "World";
            PluginManager manager = new PluginManager(new StructuredFolderAssemblyProvider());
            // Subscribed before GetPlugins, so any QueryError raised during the query is printed
            // rather than lost.
            manager.QueryError += delegate(object sender, ErrorEventArgs e)
            {
                Console.WriteLine("Query error: {0}", e.GetException().Message);
            };

            List<Plugin> ready, unactivated, unverified;
            manager.GetPlugins(new PluginQueryContext(typeof(IGreetingPlugin)), out ready, out unactivated, out unverified);
            foreach (Plugin p in ready)
                Console.WriteLine("ready:       {0} - {1}", p.DisplayName, p.Description);
            foreach (Plugin p in unactivated)
                Console.WriteLine("unactivated: {0} - {1}", p.DisplayName, p.Description);
            foreach (Plugin p in unverified)
                Console.WriteLine("unverified:  {0} - {1} ({2})", p.DisplayName, p.Description, p.UnVerifiedReason);

            // ready[0] is read below, so an empty ready list has to stop here.
            if (ready.Count == 0)
            {
                Console.WriteLine("No plugin is ready.");
                return 1;
            }

            PluginInvokeContext<IGreetingPlugin, string> context =
                new PluginInvokeContext<IGreetingPlugin, string>(Greet, ready[0]);
            // Greet casts parameters[0] to string, so the name must be the first and only entry.
            context.Params = new object[] { name };
            // A second argument names a file whose whole text becomes the plugin's configuration;
            // without it, Configuration is left unset.
            if (args.Length > 1)
                context.Configuration = File.ReadAllText(args[1]);
            Console.WriteLine("{0} says: {1}", ready[0].DisplayName, manager.InvokePlugin(context));
            return 0;
        }

        /// <summary>
        /// Adapter the invoke context is built with: it receives the plugin and the Params array
        /// and turns them into the typed Greet call.
        /// </summary>
        private static string Greet(IGreetingPlugin plugin, object[] parameters)
        {
            return plugin.Greet((string)parameters[0]);
        }
    }
}
