/*
 * Registers the AD user info update timer job on the web application a feature is activated on,
 * and deletes it again on deactivation. Activation first removes any job with the same name, so
 * reactivating replaces the job instead of adding a second one. The install and uninstall hooks do
 * nothing.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace Prisavel.SharePoint.Jobs
{
    [System.Runtime.InteropServices.Guid("2f07ff43-ccdf-4666-82bb-4d7a1c30156f")]
    public class AdUserInfoUpdateFeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The feature is expected to be scoped to a web application; the job is attached to
            // that parent.
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Name == AdUserInfoUpdateJobDefinition._JOBNAME)
                    job.Delete();
            }
            AdUserInfoUpdateJobDefinition myJob = new AdUserInfoUpdateJobDefinition(webApp);
            // The daily schedule lets SharePoint start the job at some point between 1:00 and
            // 3:00.
            SPDailySchedule schedule = new SPDailySchedule();
            schedule.BeginHour = 1;
            schedule.EndHour = 3;
            myJob.Schedule = schedule;
            // Update persists the new definition, which is what registers the job with the farm.
            myJob.Update();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Name == AdUserInfoUpdateJobDefinition._JOBNAME)
                    job.Delete();
            }
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }
}
