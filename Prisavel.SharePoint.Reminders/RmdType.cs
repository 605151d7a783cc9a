/*
 * Lists two reminder kinds, Item and Bulk, numbered 0 and 1 by default.
 */
namespace Prisavel.SharePoint.Reminders {
	public enum RmdType {
		Item,

		Bulk
	}
}
