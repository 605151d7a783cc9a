/*
 * Tests the reminder feature against the sample site: activation registers the scheduled job, the
 * job sends mail for due reminders, and reminder settings are stored on a list and read back. Job
 * tests reset the site, store the reminders on the Tasks list, activate the feature and execute
 * every job definition once, then read the .eml files the run left in the mail folder. Due
 * reminders use a daily recurrence at the current hour, while the recurrence test checks the due
 * rules at fixed times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prisavel.SharePoint.Reminders;
using Xunit;

namespace Prisavel.Tests
{
    public class ReminderTests
    {
        /// <summary>
        /// Writes the list address from the listUrl parameter in a paragraph, then one li per
        /// Items/Item title; the page tests use it too, so its output shape is asserted in both
        /// files.
        /// </summary>
        internal const string TitlesXsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:param name='listUrl' />"
            + "<xsl:template match='/'><p><xsl:value-of select='$listUrl' /></p><xsl:for-each select='Items/Item'><li><xsl:value-of select='Title' /></li></xsl:for-each></xsl:template></xsl:stylesheet>";

        /// <summary>
        /// Every reminder built here shares the name, view fields, two recipients, subject and
        /// stylesheet; only type, recurrence and query vary, and null is passed as the query where
        /// matching items do not matter.
        /// </summary>
        private static RmdConfiguration Reminder(RmdType type, RmdRecurrence recurrence, string query)
        {
            RmdConfiguration config = new RmdConfiguration();
            config.DisplayName = "Open tasks";
            config.Type = type;
            config.Recurrence = recurrence;
            config.Query = query;
            config.ViewFields = "<FieldRef Name='Title' /><FieldRef Name='DueDate' />";
            config.MailTo = new string[] { "ann@example.com", "bob@example.com" };
            config.Subject = "Tasks to do";
            config.XslTransform = TitlesXsl;
            return config;
        }

        private static RmdRecurrence DueNow()
        {
            // keep clear of the end of the hour, so that the reminder is still due when the job runs
            while (DateTime.Now.Minute == 59 && DateTime.Now.Second > 55)
                Thread.Sleep(1000);
            // A daily recurrence at the current hour is due for the whole hour: at hour 9 it is
            // due from 9:00:00 through 9:59:59.
            RmdDailyRecurrence daily = new RmdDailyRecurrence();
            daily.StartHour = DateTime.Now.Hour;
            return daily;
        }

        internal static string[] Mails()
        {
            // A run that sent nothing may leave no mail folder, which counts as no mails.
            if (!Directory.Exists(SampleSite.MailFolder))
                return new string[0];
            return Directory.GetFiles(SampleSite.MailFolder, "*.eml").Select(f => File.ReadAllText(f)).ToArray();
        }

        private static void RunJobWith(params RmdConfiguration[] reminders)
        {
            // Starts from a reset site so that no earlier test's reminders run too; executing each
            // job once after activation stands in for the timer service.
            SPList tasks = SampleSite.Reset().Lists["Tasks"];
            RmdUtil.SetRmdConfigs(tasks, reminders.ToList());
            new RmdFeatureReceiver().FeatureActivated(SampleSite.OnWebApplication());
            foreach (SPJobDefinition job in SampleSite.WebApplication().JobDefinitions)
                job.Execute(Guid.NewGuid());
        }

        [Fact]
        public void FeatureRegistersOneMinuteJobAndDeactivationRemovesIt()
        {
            SampleSite.Reset();
            RmdFeatureReceiver receiver = new RmdFeatureReceiver();
            receiver.FeatureActivated(SampleSite.OnWebApplication());
            // A repeated activation must add no second job; deactivating removes the one job.
            receiver.FeatureActivated(SampleSite.OnWebApplication());
            XElement job = Assert.Single(SampleSite.JobsIn("Scheduled Reminder Job").Elements());
            // SPMinuteSchedule means the job is scheduled every minute.
            Assert.Equal("SPMinuteSchedule", (string)job.Element("Schedule").Attribute("Type"));
            Assert.IsType<RmdJobDefinition>(Assert.Single(SampleSite.WebApplication().JobDefinitions.Cast<SPJobDefinition>()));

            receiver.FeatureDeactivating(SampleSite.OnWebApplication());
            Assert.Empty(SampleSite.JobsIn("Scheduled Reminder Job").Elements());
        }

        [Fact]
        public void DueBulkReminderSendsOneMailWithTheRenderedItemsOncePerOccurrence()
        {
            RunJobWith(Reminder(RmdType.Bulk, DueNow(), "<Where><Neq><FieldRef Name='Status' /><Value Type='Choice'>Completed</Value></Neq></Where>"));
            string mail = Assert.Single(Mails());
            Assert.Contains("Subject: Tasks to do", mail);
            Assert.Contains("ann@example.com", mail);
            Assert.Contains("<p>http://127.0.0.1:8080/Lists/Tasks</p>", mail);
            Assert.Contains("<li>Write the report</li>", mail);
            Assert.Contains("<li>Review the budget</li>", mail);
            Assert.DoesNotContain("Plan the meeting", mail);

            // A second run within the same occurrence sends nothing more, so the mail count stays
            // at one.
            foreach (SPJobDefinition job in SampleSite.WebApplication().JobDefinitions)
                job.Execute(Guid.NewGuid());
            Assert.Single(Mails());
        }

        [Fact]
        public void DueItemReminderSendsOneMailPerItemAndNotDueOnesNone()
        {
            RmdHourlyRecurrence notDue = new RmdHourlyRecurrence();
            // The start minute is half an hour from now, so this hourly reminder is not due during
            // the run; at minute 45, for example, (45 + 30) % 60 gives 15.
            notDue.StartMinute = (DateTime.Now.Minute + 30) % 60;
            RunJobWith(
                Reminder(RmdType.Item, DueNow(), "<Where><Eq><FieldRef Name='Status' /><Value Type='Choice'>Not Started</Value></Eq></Where>"),
                Reminder(RmdType.Bulk, notDue, null));
            string[] mails = Mails();
            // The item reminder's query matches two items and sends one mail for each, with each
            // mail holding only its own item; the reminder that is not due adds none.
            Assert.Equal(2, mails.Length);
            Assert.Single(mails, m => m.Contains("<li>Order supplies</li>") && !m.Contains("Review"));
            Assert.Single(mails, m => m.Contains("<li>Review the budget</li>") && !m.Contains("Order"));
        }

        [Fact]
        public void ReminderWithoutItemsIsSentOnlyWithSendNoResults()
        {
            RmdConfiguration silent = Reminder(RmdType.Bulk, DueNow(), "<Where><Eq><FieldRef Name='Title' /><Value Type='Text'>nothing</Value></Eq></Where>");
            // Both reminders match no items, and only the one with SendNoResults sends, so the
            // single mail carries its subject.
            RmdConfiguration empty = Reminder(RmdType.Item, DueNow(), silent.Query);
            empty.SendNoResults = true;
            empty.Subject = "Nothing to do";
            RunJobWith(silent, empty);
            Assert.Contains("Subject: Nothing to do", Assert.Single(Mails()));
        }

        [Fact]
        public void RemindersAreStoredInTheirOrderAndFoundById()
        {
            SPList documents = SampleSite.Reset().Lists["Shared Documents"];
            // A list with no stored reminders gives null, not an empty list.
            Assert.Null(RmdUtil.GetRmdConfigs(documents));
            RmdWeeklyRecurrence weekly = new RmdWeeklyRecurrence();
            weekly.DayOfWeek = DayOfWeek.Friday;
            weekly.StartHour = 8;
            RmdConfiguration first = Reminder(RmdType.Item, weekly, null), second = Reminder(RmdType.Bulk, new RmdMonthlyRecurrence(), null);
            RmdUtil.SetRmdConfigs(documents, new List<RmdConfiguration> { first, second });

            // Reads the list again through the web application's first site, so the check covers
            // what was stored and not only the objects in hand; ids and order must both be kept.
            List<RmdConfiguration> stored = RmdUtil.GetRmdConfigs(SampleSite.WebApplication().Sites.Cast<SPSite>().First().RootWeb.Lists["Shared Documents"]);
            Assert.Equal(new[] { first.Id, second.Id }, stored.Select(r => r.Id));
            RmdWeeklyRecurrence read = Assert.IsType<RmdWeeklyRecurrence>(RmdUtil.FindReminder(first.Id, stored).Recurrence);
            Assert.Equal(DayOfWeek.Friday, read.DayOfWeek);
            // The monthly recurrence reports its Name, and an unknown id gives null from
            // FindReminder.
            Assert.Equal("Monthly", RmdUtil.FindReminder(second.Id, stored).Recurrence.Name);
            Assert.Null(RmdUtil.FindReminder(Guid.NewGuid(), stored));
        }

        [Fact]
        public void RecurrencesAreDueOnlyInTheirStartMinuteOrHour()
        {
            RmdHourlyRecurrence hourly = new RmdHourlyRecurrence();
            hourly.StartMinute = 15;
            // Hourly at minute 15 is due only during minute 15, and the occurrence drops the
            // seconds: 9:15:59 gives 9:15:00, while 9:14:59 and 9:16:00 give null.
            Assert.Null(hourly.GetDueOccurrence(new DateTime(2026, 12, 10, 9, 14, 59)));
            Assert.Equal(new DateTime(2026, 12, 10, 9, 15, 0), hourly.GetDueOccurrence(new DateTime(2026, 12, 10, 9, 15, 59)));
            Assert.Null(hourly.GetDueOccurrence(new DateTime(2026, 12, 10, 9, 16, 0)));

            RmdDailyRecurrence daily = new RmdDailyRecurrence();
            daily.StartHour = 9;
            Assert.Null(daily.GetDueOccurrence(new DateTime(2026, 12, 10, 8, 59, 59)));
            // Daily at hour 9 is due from 9:00:00 through 9:59:59 and gives the start of that
            // hour; 10:00:00 is past it.
            Assert.Equal(new DateTime(2026, 12, 10, 9, 0, 0), daily.GetDueOccurrence(new DateTime(2026, 12, 10, 9, 59, 59)));
            Assert.Null(daily.GetDueOccurrence(new DateTime(2026, 12, 10, 10, 0, 0)));

            RmdWeeklyRecurrence weekly = new RmdWeeklyRecurrence();
            weekly.DayOfWeek = DayOfWeek.Thursday;
            weekly.StartHour = 0;
            // Weekly is due only on its day of week within the start hour; the next day at the
            // same time gives null.
            Assert.Equal(new DateTime(2026, 12, 10), weekly.GetDueOccurrence(new DateTime(2026, 12, 10, 0, 30, 0)));
            Assert.Null(weekly.GetDueOccurrence(new DateTime(2026, 12, 11, 0, 30, 0)));

            RmdMonthlyRecurrence monthly = new RmdMonthlyRecurrence();
            monthly.StartDay = 31;
            monthly.StartHour = 23;
            // Monthly on day 31 at hour 23 is due on a 31st within that hour, giving its start;
            // the 30th gives null.
            Assert.Equal(new DateTime(2026, 12, 31, 23, 0, 0), monthly.GetDueOccurrence(new DateTime(2026, 12, 31, 23, 59, 0)));
            Assert.Null(monthly.GetDueOccurrence(new DateTime(2026, 12, 30, 23, 0, 0)));
        }
    }
}
