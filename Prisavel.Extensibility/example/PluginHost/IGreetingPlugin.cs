namespace Prisavel.Examples
{
    /// <summary>
    /// The contract the example host's plugins implement.
    /// </summary>
    public interface IGreetingPlugin
    {
        /// <summary>
        /// Greets someone.
        /// </summary>
        /// <param name="name">Who to greet.</param>
        /// <returns>The greeting.</returns>
        string Greet(string name);
    }
}
