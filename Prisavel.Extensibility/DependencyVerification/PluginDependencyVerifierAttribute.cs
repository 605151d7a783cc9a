/*
 * Lets a plugin type carry any number of dependency checks as attributes. The static helpers
 * gather them from a type and reduce them to one verdict plus the reason from the first failing
 * check, which ProxyPluginManager stores on each discovered Plugin.
 */
using System;
using System.Collections.Generic;

namespace Prisavel.Extensibility.DependencyVerification
{
    public abstract class PluginDependencyVerifierAttribute : Attribute
    {
        public abstract bool IsVerified
        {
            get;
        }

        public abstract string GetUnVerifiedReason();

        /// <summary>
        /// Collects every attribute declared on the type that derives from this class, in the order
        /// reflection returns them, and returns an empty list when there are none.
        /// </summary>
        public static
           List<PluginDependencyVerifierAttribute>
        GetDependencyVerifierAttributes(Type type)
        {
            List<PluginDependencyVerifierAttribute> attribs =
                new List<PluginDependencyVerifierAttribute>();

            object[] orig = type.GetCustomAttributes(false);
            foreach (object o in orig)
            {
                if (o is PluginDependencyVerifierAttribute)
                    attribs.Add((PluginDependencyVerifierAttribute)o);
            }

            return attribs;
        }

        /// <summary>
        /// Stops at the first attribute whose IsVerified is false and returns its reason; a type
        /// with no verifiers passes with reason left null, and exceptions from the checks are not
        /// caught here.
        /// </summary>
        public static bool IsTypeVerified(Type type, out string reason)
        {
            reason = null;
            List<PluginDependencyVerifierAttribute> attribs =
                GetDependencyVerifierAttributes(type);
            foreach (PluginDependencyVerifierAttribute attrib in attribs)
            {
                if (!attrib.IsVerified)
                {
                    reason = attrib.GetUnVerifiedReason();
                    return false;
                }
            }

            return true;
        }
    }
}
