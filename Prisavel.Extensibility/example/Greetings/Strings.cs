namespace Prisavel.Examples.Greetings
{
    /// <summary>
    /// Names the Strings.resx resources of the plugins.
    /// </summary>
    internal class Strings
    {
    }
}
