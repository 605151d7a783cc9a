// Stand-in for SharePoint's timer service and feature activation: activates or deactivates a web application
// feature (its receiver type) on the web application of the site data file, or runs its job definitions once.
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Timer
{
    /// <summary>
    /// Calls the named feature receiver's activate or deactivate handler on the web application, or
    /// runs each job definition once; run ignores job schedules, which SharePoint's timer service
    /// honours.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || (args[0] != "run" && args.Length < 2))
            {
                Console.Error.WriteLine("usage: timer activate|deactivate \"<receiver type>, <assembly>\" | timer run");
                return 2;
            }

            SPWebApplication webApplication = SPWebApplication.Lookup(null);
            switch (args[0])
            {
                case "activate":
                case "deactivate":
                    SPFeatureReceiver receiver = (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(args[1], true));
                    SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties();
                    properties.Feature = new SPFeature(webApplication);
                    if (args[0] == "activate")
                        receiver.FeatureActivated(properties);
                    else
                        receiver.FeatureDeactivating(properties);
                    Console.WriteLine("{0}d {1}", args[0], args[1]);
                    break;
                case "run":
                    foreach (SPJobDefinition job in webApplication.JobDefinitions)
                    {
                        Console.WriteLine("running {0}", job.Title);
                        job.Execute(Guid.NewGuid());
                    }
                    break;
                default:
                    Console.Error.WriteLine("unknown command {0}", args[0]);
                    return 2;
            }
            return 0;
        }
    }
}
