using System;
using System.Configuration;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prisavel.Tests
{
    /// <summary>A fresh copy of the sample site data for each test (the tests' config names site.xml).</summary>
    internal static class SampleSite
    {
        // Mono's System.Web puts its own configuration system in place of the test domain's the first time its URL
        // encoder runs (the remote client uses it), after which the tests' config file is no longer read: each test
        // starts with the test domain's own configuration system again.
        private static readonly FieldInfo _configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
        /// <summary>
        /// Captured when SampleSite is first used, which must happen before System.Web's URL
        /// encoder runs.
        /// </summary>
        private static readonly object _testConfigSystem = _configSystem == null ? null : _configSystem.GetValue(null);

        internal static void RestoreConfiguration()
        {
            // Swapped back only if it was replaced, so a test that never replaced it is left
            // alone.
            if (_configSystem != null && _configSystem.GetValue(null) != _testConfigSystem)
                _configSystem.SetValue(null, _testConfigSystem);
        }

        internal static string DataFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"); }
        }

        internal static string MailFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mail"); }
        }

        internal static SPWeb Reset()
        {
            RestoreConfiguration();
            // Overwrites the previous test's data file, so every test sees the sample as shipped.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-site.xml"), DataFile, true);
            // Removed so that a test sees only the mail it sent itself.
            if (Directory.Exists(MailFolder))
                Directory.Delete(MailFolder, true);
            return WebApplication().Sites.Cast<SPSite>().First().RootWeb;
        }

        /// <summary>Changes the data file.</summary>
        internal static void Store(Action<XDocument> change)
        {
            XDocument data = XDocument.Load(DataFile);
            change(data);
            // Writes the whole document back; the running site serves this same file.
            data.Save(DataFile);
        }

        internal static SPWebApplication WebApplication()
        {
            return SPWebApplication.Lookup(null);
        }

        internal static SPFeatureReceiverProperties OnWebApplication()
        {
            SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties();
            properties.Feature = new SPFeature(WebApplication());
            return properties;
        }

        internal static XElement JobsIn(string name)
        {
            return new XElement("Jobs", XDocument.Load(DataFile).Descendants("JobDefinition").Where(j => (string)j.Attribute("Name") == name));
        }
    }
}
