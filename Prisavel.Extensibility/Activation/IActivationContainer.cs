/*
 * Contract returned by PluginActivationAttribute.GetActivationContainer: runs activation and
 * supplies an untyped control object.
 */
namespace Prisavel.Extensibility.Activation
{
    public interface IActivationContainer
    {
       bool ExecuteActivation();

       object GetActivationControl();
    }
}
