/*
 * Registers a per-minute reminder timer job on the feature's parent web application, replacing any
 * same-named job, and deletes that job on deactivation.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prisavel.SharePoint.Reminders {
	public class RmdFeatureReceiver : SPFeatureReceiver {
		public override void FeatureActivated(SPFeatureReceiverProperties properties) {
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

			// Removing same-named jobs first keeps reactivation from leaving duplicates.
			foreach (SPJobDefinition oldJob in webApp.JobDefinitions) {
				if (oldJob.Name == RmdJobDefinition.JobName)
					oldJob.Delete();
			}

			RmdJobDefinition job = new RmdJobDefinition(webApp);
			SPMinuteSchedule schedule = new SPMinuteSchedule();

			// A window covering the whole minute lets the job start at any second.
			schedule.BeginSecond = 0;
			schedule.EndSecond = 59;
			
			job.Schedule = schedule;

			// Update saves the job and its schedule; without it nothing is registered.
			job.Update();
		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
			SPWebApplication webApp = properties.Feature.Parent as SPWebApplication;

			foreach (SPJobDefinition oldJob in webApp.JobDefinitions) {
				if (oldJob.Name == RmdJobDefinition.JobName)
					oldJob.Delete();
			}
		}

		public override void FeatureInstalled(SPFeatureReceiverProperties properties) {}
		public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {}
	}
}
