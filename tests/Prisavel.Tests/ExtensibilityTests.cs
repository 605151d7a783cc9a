/*
 * Tests the plugin manager with its two assembly providers. A folder provider query sorts greeting
 * plugins into ready, unactivated and unverified lists. The tests check display metadata, icons,
 * clones, query error events, invocation with and without a configuration, and failure to load a
 * plugin's assembly. The registered provider test restores the sample configuration first, because
 * it expects exactly the RegisteredGreeter class from this assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Prisavel.Examples;
using Prisavel.Extensibility;
using Xunit;

namespace Prisavel.Tests
{
    /// <summary>A plugin the tests' config file registers.</summary>
    [PluginDisplayName("Registered greeter")]
    public class RegisteredGreeter : IGreetingPlugin
    {
        public string Greet(string name)
        {
            return "Hi " + name;
        }
    }

    public class ExtensibilityTests
    {
        /// <summary>
        /// The call the manager makes on the loaded plugin instance; it takes the first parameter
        /// as the name, so Params must hold a string at index 0 before InvokePlugin runs.
        /// </summary>
        private static string Greet(IGreetingPlugin plugin, object[] parameters)
        {
            return plugin.Greet((string)parameters[0]);
        }

        /// <summary>
        /// Finds a plugin by its full class name; the result is null when no plugin has that name.
        /// </summary>
        private static Plugin Find(List<Plugin> plugins, string className)
        {
            return plugins.Find(p => p.Class == className);
        }

        [Fact]
        public void FolderProviderSortsPluginsWithReasonsAndLocalizedTextAndClones()
        {
            PluginManager manager = new PluginManager(new StructuredFolderAssemblyProvider());
            List<Plugin> ready, unactivated, unverified;
            // One query fills all three lists; the expected split is one ready, one unactivated
            // and one unverified plugin, which matches the three plugins the icon test counts.
            manager.GetPlugins(new PluginQueryContext(typeof(IGreetingPlugin)), out ready, out unactivated, out unverified);

            Plugin greeter = Assert.Single(ready);
            Assert.Equal("Prisavel.Examples.Greetings.Greeter", greeter.Class);
            Assert.Equal("Greetings", greeter.Assembly.Name);
            Assert.True(greeter.IsConfigurable);
            Assert.Equal("Greeter", greeter.DisplayName);
            Assert.Equal("Greets with the configured greeting.", greeter.Description);
            // The icon is disposed after the width check; a width of 16 is expected when icons are
            // pulled, as they are unless PullIcons is turned off.
            using (System.Drawing.Image icon = greeter.GetIcon())
                Assert.Equal(16, icon.Width);
            // The clone is compared on display name, icon bytes and assembly full name, the values
            // a copy must carry over.
            Plugin clone = (Plugin)greeter.Clone();
            Assert.Equal(greeter.DisplayName, clone.DisplayName);
            Assert.Equal(greeter.IconBinary, clone.IconBinary);
            Assert.Equal(greeter.Assembly.FullName, clone.Assembly.FullName);

            Assert.Equal("Shouter", Assert.Single(unactivated).DisplayName);
            // The unverified plugin carries a reason text that names the file it needs but cannot
            // find.
            Plugin poet = Assert.Single(unverified);
            Assert.False(poet.IsVerified);
            Assert.Equal("The file rhymes.txt is missing.", poet.UnVerifiedReason);
            // GetReadyPlugins must agree with the ready list that GetPlugins gives for the same
            // query.
            Assert.Equal(greeter.Class, Assert.Single(manager.GetReadyPlugins(new PluginQueryContext(typeof(IGreetingPlugin)))).Class);
        }

        [Fact]
        public void PluginWithoutIconsWhenNotPulled()
        {
            PluginQueryContext context = new PluginQueryContext(typeof(IGreetingPlugin));
            // With icons not pulled, GetIcon is expected to give null rather than fail, and the
            // plugin count stays at three.
            context.PullIcons = false;
            List<Plugin> all = new PluginManager(new StructuredFolderAssemblyProvider()).GetAllPlugins(context);
            Assert.Equal(3, all.Count);
            Assert.Null(Find(all, "Prisavel.Examples.Greetings.Greeter").GetIcon());
        }

        [Fact]
        public void RegisteredProviderFindsConfiguredAssemblies()
        {
            // The registered provider reads plugin assemblies from the configuration, so that
            // configuration is restored first; the single result comes from this test assembly, so
            // the folder's Greetings assembly is not registered there.
            SampleSite.RestoreConfiguration();
            PluginManager manager = new PluginManager(new RegisteredAssemblyProvider());
            List<Plugin> plugins = manager.GetAllPlugins(new PluginQueryContext(typeof(IGreetingPlugin)));
            Plugin registered = Assert.Single(plugins);
            Assert.Equal("Registered greeter", registered.DisplayName);
            Assert.Equal("Prisavel.Tests", registered.Assembly.Name);
        }

        [Fact]
        public void QueryErrorsAreReported()
        {
            PluginManager manager = new PluginManager(new StructuredFolderAssemblyProvider());
            List<Exception> errors = new List<Exception>();
            // Query errors go to the QueryError event rather than out of GetAllPlugins: a context
            // with no plugin type gives an empty list and at least one reported exception.
            manager.QueryError += delegate(object sender, ErrorEventArgs e) { errors.Add(e.GetException()); };
            Assert.Empty(manager.GetAllPlugins(new PluginQueryContext(null)));
            Assert.NotEmpty(errors);
        }

        [Fact]
        public void InvokeUsesGivenOrDefaultConfiguration()
        {
            PluginManager manager = new PluginManager(new StructuredFolderAssemblyProvider());
            Plugin greeter = Assert.Single(manager.GetReadyPlugins(new PluginQueryContext(typeof(IGreetingPlugin))));
            PluginInvokeContext<IGreetingPlugin, string> context = new PluginInvokeContext<IGreetingPlugin, string>(Greet, greeter);
            context.Params = new object[] { "Ann" };
            // Without a Configuration the greeter uses its default greeting, which this assertion
            // expects to be Hello.
            Assert.Equal("Hello, Ann!", manager.InvokePlugin(context));

            // The configuration is XML-serialized text whose xsi:type names GreeterConfig; its
            // Greeting element replaces the default greeting, and the name and exclamation mark
            // follow as before.
            context.Configuration = "<anyType xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"GreeterConfig\"><Greeting>Good morning</Greeting></anyType>";
            Assert.Equal("Good morning, Ann!", manager.InvokePlugin(context));
        }

        [Fact]
        public void UnloadablePluginAssemblyIsReported()
        {
            // A bare plugin whose assembly name cannot be resolved; invoking it must throw an
            // exception of any type whose message names the assembly.
            Plugin missing = new Plugin();
            missing.Assembly = new AssemblyDescription();
            missing.Assembly.Name = "NoSuchPlugin";
            PluginManager manager = new PluginManager(new StructuredFolderAssemblyProvider());
            Exception error = Assert.ThrowsAny<Exception>(() => manager.InvokePlugin(new PluginInvokeContext<IGreetingPlugin, string>(Greet, missing)));
            Assert.Contains("NoSuchPlugin", error.Message);
        }
    }
}
