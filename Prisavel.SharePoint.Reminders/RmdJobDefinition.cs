/*
 * Runs as a timer job over one web application. Execute visits every list of every web of every
 * site. ExecuteReminders loads the list's reminders through RmdUtil and asks each recurrence
 * whether an occurrence is due at the run's start time. It mails the due ones through Send and
 * writes the changed LastOccurrence values back. LastOccurrence stops a reminder being mailed
 * twice when the job runs more than once inside the same due minute or hour.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Xml.Xsl;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prisavel.SharePoint.Logging;

namespace Prisavel.SharePoint.Reminders {
	/// <summary>
	/// Mails each reminder of every list of the web application when its recurrence is due, once per occurrence.
	/// </summary>
	public class RmdJobDefinition : SPJobDefinition {
		/// <summary>
		/// Serves as the job's name and title and as the source name for every ServiceLog entry.
		/// </summary>
		internal const string JobName = "Scheduled Reminder Job";

		/// <summary>
		/// Parameterless constructor needed when the persisted job object is loaded back.
		/// </summary>
		public RmdJobDefinition() {}

		/// <summary>
		/// SPJobLockType.Job has a single server run each scheduled execution.
		/// </summary>
		public RmdJobDefinition(SPWebApplication webApp)
			: base(JobName, webApp, null, SPJobLockType.Job) {
			this.Title = JobName;
		}

		public override void Execute(Guid targetInstanceId) {
			// Taken once, so every list in this run is judged against the same moment even if the
			// walk crosses an hour boundary.
			DateTime now = DateTime.Now;
			foreach (SPSite site in WebApplication.Sites) {
				foreach (SPWeb web in site.AllWebs) {
					foreach (SPList list in web.Lists) {
						// Per-list catch: a failure while reading or saving one list's reminders
						// is logged and the walk goes on.
						try {
							ExecuteReminders(web, list, now);
						}
						catch (Exception ex) {
							ServiceLog.LogException(JobName, ex);
						}
					}
				}
			}
		}

		private void ExecuteReminders(SPWeb web, SPList list, DateTime now) {
			List<RmdConfiguration> configs = RmdUtil.GetRmdConfigs(list);
			if (configs == null)
				return;

			bool handled = false;
			foreach (RmdConfiguration config in configs) {
				try {
					if (config.Recurrence == null)
						continue;
					// Example: a daily reminder with StartHour 8 and a run at 08:15 gives 08:00
					// today. Yesterday's 08:00 in LastOccurrence is earlier, so the reminder is
					// sent. A run at 08:45 finds LastOccurrence equal to 08:00 and skips it.
					DateTime? occurrence = config.Recurrence.GetDueOccurrence(now);
					if (occurrence == null || config.LastOccurrence >= occurrence.Value)
						continue;
					Send(web, list, config);
					// Set only after Send returns; if Send throws, the reminder is tried again on
					// the next run inside its due window.
					config.LastOccurrence = occurrence.Value;
					handled = true;
				}
				catch (Exception ex) {
					ServiceLog.LogException(JobName, ex);
				}
			}

			// The stored XML is rewritten only when at least one LastOccurrence changed.
			if (handled)
				RmdUtil.SetRmdConfigs(list, configs);
		}

		private void Send(SPWeb web, SPList list, RmdConfiguration config) {
			SPListItemCollection items = PrisavelUtility.ExecuteQuery(list, config.Query, config.ViewFields, 2000);
			// With no items, a mail goes out only when SendNoResults is set.
			if (items.Count == 0 && !config.SendNoResults)
				return;

			XsltArgumentList xsltArgList = RmdUtil.GetXsltArgList(list);
			string to = string.Join(";", config.MailTo);
			// An empty result is always one mail, since the per-item branch would send nothing.
			if (config.Type == RmdType.Bulk || items.Count == 0) {
				SPUtility.SendEmail(web, false, false, to, config.Subject, Render(RmdUtil.GetXml(items), xsltArgList, config.XslTransform));
			}
			else {
				foreach (SPListItem item in items)
					SPUtility.SendEmail(web, false, false, to, config.Subject, Render(RmdUtil.GetXml(item), xsltArgList, config.XslTransform));
			}
		}

		// Rendered as the edit page's Test button renders it.
		private static string Render(string xml, XsltArgumentList xsltArgList, string xsl) {
			// XSL that is only whitespace counts as none. The item XML is then HTML-encoded and
			// its line breaks are turned into <br/>.
			if (!string.IsNullOrEmpty(xsl) && xsl.Trim().Length > 0)
				return PrisavelUtility.RenderHtml(xml, xsltArgList, xsl);
			return HttpUtility.HtmlEncode(xml).Replace("\n", "<br/>");
		}
	}
}
