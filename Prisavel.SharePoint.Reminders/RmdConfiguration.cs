using System;

namespace Prisavel.SharePoint.Reminders {
	/// <summary>
	/// A reminder of a list: when it is due, its query's items are mailed, rendered through its XSL.
	/// </summary>
	[Serializable]
	public class RmdConfiguration {
		/// <summary>
		/// A new reminder gets a fresh id and defaults to one mail holding all items.
		/// </summary>
		public RmdConfiguration() {
			Id = Guid.NewGuid();
			Type = RmdType.Bulk;
		}

		/// <summary>
		/// The key FindReminder matches on.
		/// </summary>
		public Guid Id { get; set; }

		public string DisplayName { get; set; }

		/// <summary>Bulk: one mail with all items; Item: one mail per item.</summary>
		public RmdType Type { get; set; }

		public RmdRecurrence Recurrence { get; set; }

		/// <summary>The CAML query (Where and OrderBy) run on the list.</summary>
		public string Query { get; set; }

		/// <summary>The CAML view fields whose values the XML holds.</summary>
		public string ViewFields { get; set; }

		/// <summary>
		/// Joined with ";" into one recipient string per mail. string.Join throws when this is
		/// null.
		/// </summary>
		public string[] MailTo { get; set; }

		public string Subject { get; set; }

		public string XslTransform { get; set; }

		/// <summary>Mails the reminder even when its query finds no items.</summary>
		public bool SendNoResults { get; set; }

		/// <summary>The start of the last occurrence the reminder job handled.</summary>
		public DateTime LastOccurrence { get; set; }
	}
}
