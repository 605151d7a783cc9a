/*
 * Abstract base for attributes that gate a plugin type on activation. Subclasses supply
 * IsActivated and per-application containers, while the static helpers find the attribute on a
 * type and turn it into a yes or no answer.
 */
using System;

namespace Prisavel.Extensibility.Activation
{
    public abstract class PluginActivationAttribute : System.Attribute
    {
        public abstract Boolean IsActivated
        {
            get;
        }

        public abstract ApplicationType SupportedApplications
        {
            get;
        }

        public abstract IActivationContainer
            GetActivationContainer(ApplicationType type);

        /// <summary>
        /// Returns the first attribute deriving from this class that is declared on the type
        /// itself, since inherited attributes are not searched, or null when there is none.
        /// </summary>
        public static PluginActivationAttribute
            GetActivationAttribute(System.Type type)
        {
            object[] attribs = type.GetCustomAttributes(false);
            foreach (object o in attribs)
            {
                if (o is PluginActivationAttribute)
                    return (PluginActivationAttribute)o;
            }

            return null;
        }

        /// <summary>
        /// A type with no activation attribute counts as activated, and an IsActivated getter that
        /// throws counts as not activated.
        /// </summary>
        public static bool IsTypeActivated(System.Type type)
        {
            PluginActivationAttribute activation = PluginActivationAttribute.
                GetActivationAttribute(type);

            if (activation == null)
                return true;

            try
            {
                return activation.IsActivated;
            }
            catch
            {
                return false;
            }
        }
    }
}
