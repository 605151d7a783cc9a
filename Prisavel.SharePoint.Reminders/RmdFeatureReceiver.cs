using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prisavel.SharePoint.Reminders {
	public class RmdFeatureReceiver : SPFeatureReceiver {
		public override void FeatureActivated(SPFeatureReceiverProperties properties) {
			SPWebApplication w = properties.Feature.Parent as SPWebApplication;

			foreach (SPJobDefinition j in w.JobDefinitions) {
				if (j.Name == "Scheduled Reminder Job")
					j.Delete();
			}

			RmdJobDefinition job = new RmdJobDefinition(w);
			SPMinuteSchedule sch = new SPMinuteSchedule();

			sch.BeginSecond = 0;
			sch.EndSecond = 59;
			
			job.Schedule = sch;

			job.Update();
		}

		public override void FeatureDeactivating(SPFeatureReceiverProperties properties) {
			SPWebApplication w = properties.Feature.Parent as SPWebApplication;

			foreach (SPJobDefinition j in w.JobDefinitions) {
				if (j.Name == "Scheduled Reminder Job")
					j.Delete();
			}
		}

		public override void FeatureInstalled(SPFeatureReceiverProperties properties) {}
		public override void FeatureUninstalling(SPFeatureReceiverProperties properties) {}
	}
}
