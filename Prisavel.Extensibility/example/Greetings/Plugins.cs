using System;
using System.IO;
using Prisavel.Extensibility;
using Prisavel.Extensibility.Activation;
using Prisavel.Extensibility.Configuration;
using Prisavel.Extensibility.DependencyVerification;

namespace Prisavel.Examples.Greetings
{
    /// <summary>
    /// The configuration of <see cref="Greeter"/>.
    /// </summary>
    public class GreeterConfig : ConfigObjectBase
    {
        /// <summary>
        /// This default applies when the plugin is invoked without configuration text, through
        /// CreateConfigObject.
        /// </summary>
        private string _greeting = "Hello";

        public string Greeting
        {
            get { return _greeting; }
            set { _greeting = value; }
        }
    }

    /// <summary>
    /// A ready, configurable plugin whose name and description come from Strings.resx.
    /// </summary>
    [LocalPluginDisplayName("GreeterName", typeof(Strings))]
    [LocalPluginDescription("GreeterDescription", typeof(Strings))]
    [LocalPluginIcon("GreeterIcon", typeof(Strings))]
    public class Greeter : IGreetingPlugin, IConfigurable
    {
        private ConfigObjectBase _config;

        public ConfigObjectBase ConfigObject
        {
            get { return _config; }
            set { _config = value; }
        }

        public Type ConfigObjectType
        {
            get { return typeof(GreeterConfig); }
        }

        public ConfigObjectBase CreateConfigObject()
        {
            return new GreeterConfig();
        }

        public string Greet(string name)
        {
            // The cast throws when ConfigObject is unset or is not a GreeterConfig. That happens
            // when it is called outside InvokePlugin or when the configuration text held another
            // type.
            return string.Format("{0}, {1}!", ((GreeterConfig)_config).Greeting, name);
        }
    }

    /// <summary>
    /// A plugin that needs a word list beside its assembly: unverified while there is none.
    /// </summary>
    [PluginDisplayName("Poet")]
    [PluginDescription("Greets in rhyme.")]
    [RequiresFile("rhymes.txt")]
    public class Poet : IGreetingPlugin
    {
        public string Greet(string name)
        {
            // Reads the same file beside this assembly that RequiresFile checks for.
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Poet).Assembly.Location), "rhymes.txt")) + name;
        }
    }

    /// <summary>
    /// A plugin that is switched off.
    /// </summary>
    [PluginDisplayName("Shouter")]
    [PluginDescription("Greets loudly.")]
    [SwitchedOff]
    public class Shouter : IGreetingPlugin
    {
        public string Greet(string name)
        {
            return "HELLO " + name.ToUpperInvariant();
        }
    }

    /// <summary>
    /// Verifies that a file stands beside the plugin's assembly.
    /// </summary>
    public class RequiresFileAttribute : PluginDependencyVerifierAttribute
    {
        private string _fileName;

        public RequiresFileAttribute(string fileName)
        {
            _fileName = fileName;
        }

        public override bool IsVerified
        {
            // GetType().Assembly is the assembly defining this attribute, not the plugin's. The
            // check matches the plugin's folder only because both are in one assembly here.
            get { return File.Exists(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), _fileName)); }
        }

        public override string GetUnVerifiedReason()
        {
            return string.Format("The file {0} is missing.", _fileName);
        }
    }

    /// <summary>
    /// Marks a plugin as not activated.
    /// </summary>
    public class SwitchedOffAttribute : PluginActivationAttribute
    {
        public override bool IsActivated
        {
            // False for every application type.
            get { return false; }
        }

        public override ApplicationType SupportedApplications
        {
            get { return ApplicationType.WinForms; }
        }

        public override IActivationContainer GetActivationContainer(ApplicationType type)
        {
            return null;
        }
    }
}
