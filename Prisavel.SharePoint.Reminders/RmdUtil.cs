/*
 * Keeps a list's reminders as one serialized List<RmdConfiguration> in a single property of the
 * list's root folder. It also turns list items into the XML and XSL parameters a reminder renders.
 * The job reads the whole list with GetRmdConfigs, updates LastOccurrence in memory, and writes
 * the whole list back with SetRmdConfigs. GetXml gives bulk and single-item mails the same Items
 * root, so one XSL can serve both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.SharePoint;
using Prisavel.Serialization;

namespace Prisavel.SharePoint.Reminders {
	/// <summary>
	/// Stores a list's reminders in its root folder's property bag, and gives their XSL its XML and parameters.
	/// </summary>
	public static class RmdUtil {
		/// <summary>
		/// Property bag key: changing it leaves reminders already stored under the old key unread.
		/// </summary>
		private const string RemindersProperty = "Prisavel.Reminders";

		/// <summary>The list's reminders in their order, or null when it has none.</summary>
		public static List<RmdConfiguration> GetRmdConfigs(SPList list) {
			// A missing value or one that is not a string gives null here, so the list counts as
			// having no reminders.
			string xml = list.RootFolder.Properties[RemindersProperty] as string;
			if (string.IsNullOrEmpty(xml))
				return null;
			return GenericSerializer.Deserialize<List<RmdConfiguration>>(xml);
		}

		public static void SetRmdConfigs(SPList list, List<RmdConfiguration> configs) {
			SPFolder folder = list.RootFolder;
			// Replaces the whole stored list; Update persists the folder's property bag, and
			// without it the new value is not saved.
			folder.Properties[RemindersProperty] = GenericSerializer.Serialize(configs);
			folder.Update();
		}

		public static RmdConfiguration FindReminder(Guid id, List<RmdConfiguration> configs) {
			// Returns null when no reminder has the id, and the first match when ids repeat.
			return configs.Find(delegate(RmdConfiguration c) { return c.Id == id; });
		}

		/// <summary>The list's URLs as the XSL's parameters: defaultViewUrl, imageUrl, listUrl, editFormUrl, siteUrl.</summary>
		public static XsltArgumentList GetXsltArgList(SPList list) {
			string defaultViewUrl, imageUrl, url, editFormUrl, siteUrl;
			PrisavelUtility.GetFullListUrls(list, out defaultViewUrl, out imageUrl, out url, out editFormUrl, out siteUrl);

			XsltArgumentList args = new XsltArgumentList();
			// The empty namespace URI means the XSL reads these as plain top-level xsl:param
			// elements with these exact names.
			args.AddParam("defaultViewUrl", string.Empty, defaultViewUrl);
			args.AddParam("imageUrl", string.Empty, imageUrl);
			args.AddParam("listUrl", string.Empty, url);
			args.AddParam("editFormUrl", string.Empty, editFormUrl);
			args.AddParam("siteUrl", string.Empty, siteUrl);
			return args;
		}

		/// <summary>The items as &lt;Items List=".."&gt;&lt;Item ID=".."&gt;&lt;{field}&gt;value&lt;/{field}&gt;..&lt;/Item&gt;..&lt;/Items&gt;.</summary>
		public static string GetXml(SPListItemCollection items) {
			// Copied into a List so that both public overloads share the one writer below.
			List<SPListItem> list = new List<SPListItem>();
			foreach (SPListItem item in items)
				list.Add(item);
			return GetXml(items.List, list);
		}

		/// <summary>One item, in the same shape as a collection.</summary>
		public static string GetXml(SPListItem item) {
			// A one-element list gives a per-item mail the same Items root as a bulk mail.
			return GetXml(item.ParentList, new List<SPListItem>(new SPListItem[] { item }));
		}

		private static string GetXml(SPList list, List<SPListItem> items) {
			StringBuilder xml = new StringBuilder();
			// No XML declaration, so the result is a bare fragment. Indentation adds the line
			// breaks that the job's fallback renderer turns into <br/>.
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			settings.Indent = true;
			using (XmlWriter writer = XmlWriter.Create(xml, settings)) {
				writer.WriteStartElement("Items");
				writer.WriteAttributeString("List", list.Title);
				foreach (SPListItem item in items) {
					writer.WriteStartElement("Item");
					writer.WriteAttributeString("ID", item.ID.ToString(CultureInfo.InvariantCulture));
					foreach (SPField field in item.Fields) {
						// ID is skipped because it is already written as the Item's ID attribute.
						if (field.InternalName == "ID")
							continue;
						object value = item[field.InternalName];
						// Null values get no element at all, so the XSL has to allow for absent
						// fields.
						if (value == null)
							continue;
						// EncodeLocalName escapes characters not allowed in element names, such as
						// a space, so any internal name yields a valid element name.
						writer.WriteStartElement(XmlConvert.EncodeLocalName(field.InternalName));
						writer.WriteAttributeString("DisplayName", field.Title);
						// Dates use the sortable yyyy-MM-ddTHH:mm:ss pattern. Other values use the
						// invariant culture, so decimals use a dot whatever the server's culture.
						writer.WriteString(value is DateTime ? ((DateTime)value).ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			return xml.ToString();
		}
	}
}
