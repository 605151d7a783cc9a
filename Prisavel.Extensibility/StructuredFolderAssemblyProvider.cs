namespace Prisavel.Extensibility
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Gets all structued assemblies.
    /// </summary>
    /// <remarks>
    /// The structure in this provider is as follows. Assume the root is named 'Plugins'.
    /// The sub directions of 'Plugins' are seen as containers of plugins. The backing assembly must be name exactly like the name of the container.
    /// Other files such as manifests or resources - or other assmblies - must be included in the contaianer.
    /// </remarks>
    public class StructuredFolderAssemblyProvider : AssemblyProviderBase
    {
        private DirectoryInfo _dirPlugins;

        /// <summary>
        /// Initializes a new instance of the <see cref="StructuredFolderAssemblyProvider"/> class.
        /// </summary>
        public StructuredFolderAssemblyProvider()
        {
            // The root is the base directory of whichever domain constructs the provider. In a
            // domain prepared by InitializeSetup, that is the same folder.
            _dirPlugins = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Gets a list of all assemblies to query.
        /// </summary>
        /// <returns>
        /// A list of assemblies.
        /// </returns>
        public override List<AssemblyDescription> GetAssembliesToQuery()
        {
            List<AssemblyDescription> asms = new List<AssemblyDescription>();
            string[] dirs = null;

            if (!Directory.Exists(_dirPlugins.FullName))
                return asms;
            
            // Only top-level folders count, and only those holding a DLL named after the folder,
            // e.g. Plugins\Greetings\Greetings.dll.
            dirs = Directory.GetDirectories(_dirPlugins.FullName, "*", SearchOption.TopDirectoryOnly);
            if (dirs == null || dirs.Length < 1)
                return asms;

            foreach (string dir in dirs)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dir);
                string str = Path.Combine(dirInfo.FullName, dirInfo.Name + ".dll");
                FileInfo fi = new FileInfo(str);
                if (fi.Exists)
                {
                    AssemblyDescription desc = new AssemblyDescription();
                    desc.Name = dirInfo.Name;
                    // Stored in file URI form, like Assembly.CodeBase.
                    desc.Path = "file:///" + fi.FullName;
                    asms.Add(desc);
                }
            }

            return asms;
        }

        /// <summary>
        /// Used to implement extra setup in the used App Domain.
        /// </summary>
        /// <param name="setup">The setup of the new AppDomain.</param>
        public override void InitializeSetup(AppDomainSetup setup)
        {
            string[] dirs = null;

            // Leaves the setup unchanged when the root is missing or has no subfolders.
            if (!Directory.Exists(_dirPlugins.FullName))
                return;
            dirs = Directory.GetDirectories(_dirPlugins.FullName, "*", SearchOption.TopDirectoryOnly);
            if (dirs == null || dirs.Length < 1)
                return;

            // Lists every subfolder relative to ApplicationBase, e.g. "Greetings;PluginHost;", so
            // files beside each plugin assembly are found by probing. Folders without a matching
            // DLL are included too.
            StringBuilder sbPrivatePath = new StringBuilder();
            for (int i = 0; i < dirs.Length; i++)
            {
                DirectoryInfo dir = new DirectoryInfo(dirs[i]);
                sbPrivatePath.Append(dir.Name);
                sbPrivatePath.Append(";");
            }

            setup.ApplicationBase = _dirPlugins.FullName;
            setup.PrivateBinPath = sbPrivatePath.ToString();
        }

        /// <summary>
        /// Loads the assembly from its backing provider.
        /// </summary>
        /// <param name="asmDesc">The assembly to load.</param>
        /// <param name="appDomain">The application domain to load the assembly in.</param>
        /// <returns>
        /// The assembly.
        /// </returns>
        public override Assembly LoadAssembly(AssemblyDescription asmDesc, AppDomain appDomain)
        {
            // Only asmDesc.Name is used: the path is rebuilt from the root, and any Path in the
            // description is ignored.
            FileInfo fiAssembly = new FileInfo(
                Path.Combine(_dirPlugins.FullName, asmDesc.Name, asmDesc.Name + ".dll"));

            if (fiAssembly.Exists)
            {
                AssemblyName asmName = new AssemblyName();
                asmName.CodeBase = "file:///" + fiAssembly.FullName;
                asmName.Name = Path.GetFileNameWithoutExtension(fiAssembly.Name);
                // Loads through the given domain rather than the calling one.
                return appDomain.Load(asmName);
            }

            throw new Exception(string.Format("Assembly '{0}' could not be found.", fiAssembly.FullName));
        }
    }
}
