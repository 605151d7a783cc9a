namespace Prisavel.Extensibility.Configuration
{
    /// <summary>
    /// Interface to a configuration container, returned by plugins.
    /// </summary>
    public interface IConfigContainer
    {
        /// <summary>
        /// Gets or sets the configuration object.
        /// </summary>
        ConfigObjectBase ConfigObject { get; set; }

        #region Methods

        /// <summary>
        /// Gets the control containing the configuration object's data.
        /// </summary>
        /// <returns>The configuration Control.</returns>
        object GetConfigControl();

        /// <summary>
        /// Update the internal configuration object.
        /// </summary>
        void FlushConfigObject();

        /// <summary>
        /// Validates the control's values.
        /// </summary>
        /// <returns>True if the values are valid; otherwise, false.</returns>
        bool ValidateControlValues();

        #endregion
    }
}
