/*
 * Decides, from a single moment, whether a reminder is due and returns the start of that
 * occurrence; the job compares it with LastOccurrence. Each subclass first checks its own
 * condition (minute, weekday or day of month) and then the hour through StartHourOf. The
 * XmlInclude attributes let a stored list holding any of the four kinds round-trip through
 * XmlSerializer.
 */
using System;
using System.Xml.Serialization;

namespace Prisavel.SharePoint.Reminders {
	/// <summary>
	/// When a reminder is due: during the first minute (hourly) or hour (the others) of each occurrence.
	/// </summary>
	[Serializable]
	[XmlInclude(typeof(RmdHourlyRecurrence))]
	[XmlInclude(typeof(RmdDailyRecurrence))]
	[XmlInclude(typeof(RmdWeeklyRecurrence))]
	[XmlInclude(typeof(RmdMonthlyRecurrence))]
	public abstract class RmdRecurrence {
		public abstract string Name { get; }

		/// <summary>The start of the occurrence that is due at the given time, or null when none is.</summary>
		public abstract DateTime? GetDueOccurrence(DateTime time);

		/// <summary>
		/// Returns the time's date at startHour:00, or null outside that hour. Example: 14:37 with
		/// startHour 14 gives 14:00 of that day; 15:02 gives null.
		/// </summary>
		protected static DateTime? StartHourOf(DateTime time, int startHour) {
			if (time.Hour != startHour)
				return null;
			return time.Date.AddHours(startHour);
		}
	}

	[Serializable]
	public class RmdHourlyRecurrence : RmdRecurrence {
		public override string Name { get { return "Hourly"; } }

		public int StartMinute { get; set; }

		public override DateTime? GetDueOccurrence(DateTime time) {
			// Due only during the StartMinute minute of each hour. Example: with StartMinute 5, a
			// run at 10:05 gives 10:05:00 and a run at 10:06 gives null.
			if (time.Minute != StartMinute)
				return null;
			return time.Date.AddHours(time.Hour).AddMinutes(StartMinute);
		}
	}

	[Serializable]
	public class RmdDailyRecurrence : RmdRecurrence {
		public override string Name { get { return "Daily"; } }

		public int StartHour { get; set; }

		public override DateTime? GetDueOccurrence(DateTime time) {
			return StartHourOf(time, StartHour);
		}
	}

	[Serializable]
	public class RmdWeeklyRecurrence : RmdRecurrence {
		public override string Name { get { return "Weekly"; } }

		public int StartHour { get; set; }

		public DayOfWeek DayOfWeek { get; set; }

		public override DateTime? GetDueOccurrence(DateTime time) {
			// Both the weekday and the hour must match; the date part comes from the given time.
			if (time.DayOfWeek != DayOfWeek)
				return null;
			return StartHourOf(time, StartHour);
		}
	}

	[Serializable]
	public class RmdMonthlyRecurrence : RmdRecurrence {
		/// <summary>
		/// Day 1 as the default, so a new monthly recurrence can match; months that lack StartDay
		/// have no occurrence.
		/// </summary>
		public RmdMonthlyRecurrence() {
			StartDay = 1;
		}

		public override string Name { get { return "Monthly"; } }

		public int StartHour { get; set; }

		public int StartDay { get; set; }

		public override DateTime? GetDueOccurrence(DateTime time) {
			if (time.Day != StartDay)
				return null;
			return StartHourOf(time, StartHour);
		}
	}
}
