namespace Prisavel.Extensibility
{
    using System;

    /// <summary>
    /// Describes an assembly to provide.
    /// </summary>
    [Serializable]
    public class AssemblyDescription
    {
        /// <summary>
        /// Every field starts as an empty string, so any value never set reads as empty, not null.
        /// The GAC provider leaves Path, Company and Description that way. The type is serializable
        /// so it can be copied by value when it is handed across an AppDomain boundary.
        /// </summary>
        private string _name = string.Empty;
        private string _path = string.Empty;
        private string _fullName = string.Empty;
        private string _company = string.Empty;
        private string _version = string.Empty;
        private string _description = string.Empty;

        #region Properties
        /// <summary>
        /// Gets or sets the assembly name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Gets or sets the full name.
        /// </summary>
        /// <value>The full name.</value>
        public string FullName
        {
            get { return _fullName; }
            set { _fullName = value; }
        }

        /// <summary>
        /// Gets or sets the company.
        /// </summary>
        /// <value>The company.</value>
        public string Company
        {
            get { return _company; }
            set { _company = value; }
        }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        public string Version
        {
            get { return _version; }
            set { _version = value; }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        #endregion
    }
}
