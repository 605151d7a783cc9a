using System;

namespace Prisavel.Extensibility
{
    /// <summary>
    /// Value that displays the name of a <see cref="Plugin"/> in full text.
    /// </summary>
    /// <remarks>
    /// Implementing a <see cref="ResourceManager"/> based <see cref="Plugin"/> might still require a <see cref="PluginDisplayNameAttribute"/> for readible names.
    /// </remarks>
    public class PluginDisplayNameAttribute : Attribute
    {
        /// <summary>
        /// Defaults to an empty string, so an attribute built with the parameterless constructor
        /// yields "" while GetDisplayName gives null only when no attribute is present.
        /// </summary>
        private string _displayName = "";

        /// <summary>Constructor</summary>
        public PluginDisplayNameAttribute()
        {
        }

        /// <summary>Constructor</summary>
        /// <param name="displayName">The display name.</param>
        public PluginDisplayNameAttribute(string displayName)
        {
            _displayName = displayName;
        }

        #region Properties
        /// <summary>
        /// Gets or sets the name in full text.
        /// </summary>
        public virtual string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }
        #endregion

        /// <summary>
        /// Gets the display name using reflection.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <returns>The display name.</returns>
        public static string GetDisplayName(Type type)
        {
            // Passing false skips attributes inherited from base types. The first match wins, and
            // LocalPluginDisplayNameAttribute also matches through the is check.
            foreach (object o in type.GetCustomAttributes(false))
                if (o is PluginDisplayNameAttribute)
                    return ((PluginDisplayNameAttribute)o).DisplayName;

            return null;
        }
    }

    /// <summary>
    /// A Plugin display name that supports localization.
    /// </summary>
    public class LocalPluginDisplayNameAttribute : PluginDisplayNameAttribute
    {
        /// <summary>
        /// This field hides the base field, so the base _displayName stays "" for localized
        /// attributes.
        /// </summary>
        private string _displayName;

        /// <summary>Constructor</summary>
        /// <param name="Key">The key of the resource.</param>
        /// <param name="Resource">The embedded resource the string.</param>
        public LocalPluginDisplayNameAttribute(string Key, Type Resource)
        {
            // Resolved once, using ResourceHelper.CurrentCulture at construction time. Later
            // culture changes do not update it, and if the lookup throws the key itself is shown.
            _displayName = ResourceHelper.GetString(Key, Resource);
        }

        #region Method overrides
        /// <summary>
        /// Gets the localized display name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                return _displayName;
            }
            // Assignments are discarded so the resolved localized name is always returned.
            set
            {
            }
        }
        #endregion
    }
}
