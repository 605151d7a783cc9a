using System.Configuration;

namespace Prisavel.Extensibility
{
    /// <summary>
    /// Configuration section for RegisteredAssemblies.
    /// </summary>
    public class RegisteredAssemblyProviderConfigSection : ConfigurationSection
    {
        private static ConfigurationPropertyCollection _properties;
        private static readonly ConfigurationProperty _assemblies;

        /// <summary>
        /// Runs once per type. All instances share _properties, which the Properties override
        /// returns instead of discovering properties from attributes.
        /// </summary>
        static RegisteredAssemblyProviderConfigSection()
        {
            // IsDefaultCollection lets add elements sit directly inside the section without an
            // "assemblies" wrapper. The empty default collection means a section with no entries
            // still gives a non-null Assemblies.
            _assemblies = new ConfigurationProperty("assemblies", typeof(AssemblyReferenceCollection), new AssemblyReferenceCollection(), ConfigurationPropertyOptions.IsDefaultCollection);

            _properties = new ConfigurationPropertyCollection();
            _properties.Add(_assemblies);
        }

        /// <summary>Constructor</summary>
        public RegisteredAssemblyProviderConfigSection()
        {

        }

        #region Properties
        /// <summary>
        /// Gets the property collection of the configuration section.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _properties;
            }
        }

        /// <summary>
        /// Gets or sets the assemblies using this configuration section.
        /// </summary>
        public AssemblyReferenceCollection Assemblies
        {
            // The key must match the name given to _assemblies in the static constructor.
            get { return (AssemblyReferenceCollection)base["assemblies"]; }
            set { base["assemblies"] = value; }
        }
        #endregion
    }

    /// <summary>
    /// De collectie verwijzingen naar plugins.
    /// </summary>
    [ConfigurationCollection(typeof(AssemblyReference))]
    public class AssemblyReferenceCollection : ConfigurationElementCollection
    {
        /// <summary>
        /// Creates a new element.
        /// </summary>
        /// <returns>The element.</returns>
        protected override ConfigurationElement CreateNewElement()
        {
            // Called by the configuration system for each add element it reads.
            return new AssemblyReference();
        }

        /// <summary>
        /// Gets the elements key.
        /// </summary>
        /// <param name="element">The element to get the key from.</param>
        /// <returns>The key.</returns>
        protected override object GetElementKey(ConfigurationElement element)
        {
            // Entries are keyed by assembly name, so a name identifies one entry and names should
            // be unique within the collection.
            return ((AssemblyReference)element).Name;
        }

        /// <summary>
        /// Adds the specified element.
        /// </summary>
        /// <param name="element">The element.</param>
        public void Add(AssemblyReference element)
        {
            this.BaseAdd(element);
        }
        
        /// <summary>
        /// Removes the element with the specifed key.
        /// </summary>
        /// <param name="key">The key to remove.</param>
        public void Remove(string key)
        {
            // The key is the assembly name, matching GetElementKey.
            this.BaseRemove(key);
        }

        /// <summary>
        /// Clears all elements.
        /// </summary>
        public void Clear()
        {
            this.BaseClear();
        }

        /// <summary>
        /// Gets the element at the specified index.
        /// </summary>
        /// <param name="idx">The index to select on.</param>
        /// <returns>THe found <see cref="AssemblyReference"/>.</returns>
        public AssemblyReference this[int idx]
        {
            // Indexes by position in the collection, not by name.
            get { return (AssemblyReference)BaseGet(idx); }
        }
    }

    /// <summary>
    /// Defines a reference to a plugin assemlby.
    /// </summary>
    public class AssemblyReference : ConfigurationElement
    {
        private static ConfigurationPropertyCollection _properties;
        private static ConfigurationProperty _name;

        static AssemblyReference()
        {
            // IsRequired makes loading fail for a reference without a name attribute, so the ""
            // default is never taken from a loaded file.
            _name = new ConfigurationProperty("name", typeof(string), "", ConfigurationPropertyOptions.IsRequired);
            _properties = new ConfigurationPropertyCollection();
            _properties.Add(_name);
        }

        /// <summary>Constructor</summary>
        public AssemblyReference()
        {
            
        }

        #region Properties
        /// <summary>
        /// Gets the property collection.
        /// </summary>
        protected override ConfigurationPropertyCollection Properties
        {
            get
            {
                return _properties;
            }
        }

        /// <summary>
        /// Gets or sets the name of the assembly.
        /// </summary>
        public string Name
        {
            get { return (string)base["name"]; }
            set { base["name"] = value; }
        }
        #endregion
    }
}
