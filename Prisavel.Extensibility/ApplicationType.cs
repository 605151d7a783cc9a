namespace Prisavel.Extensibility
{
    /// <summary>
    /// Indicates what kind of application type
    /// services are currently hosted into.
    /// </summary>
    public enum ApplicationType
    {
        /// <summary>
        /// Each value is a separate bit, so several can be combined with bitwise OR.
        /// </summary>
        Web = 0x01,
        WinForms = 0x02,
        Wpf = 0x04
    }
}
