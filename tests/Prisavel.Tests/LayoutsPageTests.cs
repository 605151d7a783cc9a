/*
 * Drives the reminder settings pages and other layouts pages through WebForm. WebForm gets a page,
 * sets its fields by control id, and posts them with Click, which returns the next page. The class
 * is in the site collection, and its constructor resets the sample site before each test, so every
 * test starts from the Tasks list's two stored reminders, Open tasks and Not started. Helpers read
 * the reminder names from the list box, select one reminder by its shown name, and tell whether a
 * control is hidden by a display:none style.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Prisavel.Tests
{
    [Collection("site")]
    public class LayoutsPageTests
    {
        /// <summary>
        /// Id of the Tasks list in the sample site data; it is passed as the List query parameter
        /// and matched against the List element's Id attribute.
        /// </summary>
        private const string TasksId = "5b3c1a2d-9e8f-4d6c-a7b5-c4d3e2f1a0b9";

        public LayoutsPageTests()
        {
            SampleSite.Reset();
        }

        private static string[] Listed(WebForm settings)
        {
            // Takes the select element whose tag mentions lboxReminders, up to its closing tag;
            // Singleline lets the lazy match cross line breaks. The text of each option is one
            // reminder name, in list order.
            string list = Regex.Match(settings.Html, "<select[^>]*lboxReminders.*?</select>", RegexOptions.Singleline).Value;
            return Regex.Matches(list, "<option[^>]*>([^<]*)</option>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private static WebForm Select(WebForm settings, string reminder)
        {
            // Sets the list box to the value of the option whose text is exactly the reminder
            // name; the name is escaped so that regex characters in it match literally, and a name
            // that matches nothing sets an empty value.
            settings["lboxReminders"] = Regex.Match(settings.Html, "<option[^>]*value=\"([^\"]*)\"[^>]*>" + Regex.Escape(reminder) + "<").Groups[1].Value;
            return settings;
        }

        private static bool Shown(WebForm page, string control)
        {
            // Rendered ids end in an underscore plus the server id, so prefixed client ids match
            // too. The assertion fails with the control's name when no such tag is rendered, and a
            // tag counts as shown unless its markup holds display:none.
            Match tag = Regex.Match(page.Html, "<[^>]*id=\"[^\"]*_" + control + "\"[^>]*>");
            Assert.True(tag.Success, control);
            return !tag.Value.Contains("display:none");
        }

        private static WebForm NewReminder()
        {
            // Opening the Tasks list's settings and clicking the add button leads to the edit page
            // for a new reminder.
            return WebForm.Get("/_layouts/ReminderSettings.aspx?List=" + TasksId).Click("ibtnAdd");
        }

        [Fact]
        public void RemindersAreAddedEditedMovedAndDeleted()
        {
            WebForm edit = NewReminder();
            Assert.EndsWith("/_layouts/EditReminderSettings.aspx", edit.Address.AbsolutePath);
            // The recurrence change is posted on its own, by clicking the drop-down, before the
            // hour is set, because a new reminder starts with the minute box shown and the hour
            // box hidden.
            edit["ddlRecurrence"] = "Daily";
            edit = edit.Click("ddlRecurrence");
            edit["tboxName"] = "Due soon";
            edit["ddlType"] = "Bulk";
            // The current hour is always within the 0 to 23 range that OK checks.
            edit["tboxHour"] = DateTime.Now.Hour.ToString();
            edit["tboxQuery"] = "<Where><IsNotNull><FieldRef Name='DueDate' /></IsNotNull></Where>";
            edit["tboxViewFields"] = "<FieldRef Name='Title' />";
            edit["tboxMailTo"] = "ann@example.com; bob@example.com";
            edit["tboxSubject"] = "Due soon";
            edit["tboxXslTransform"] = ReminderTests.TitlesXsl;
            WebForm settings = edit.Click("btnOK");
            Assert.EndsWith("/_layouts/ReminderSettings.aspx", settings.Address.AbsolutePath);
            // The new reminder is appended after the two stored ones.
            Assert.Equal(new[] { "Open tasks", "Not started", "Due soon" }, Listed(settings));

            edit = Select(settings, "Due soon").Click("ibtnEdit");
            Assert.Equal("Due soon", edit["tboxName"]);
            Assert.Equal(DateTime.Now.Hour.ToString(), edit["tboxHour"]);
            // The addresses come back with a semicolon and a space after each one, so two
            // addresses end in a trailing separator.
            Assert.Equal("ann@example.com; bob@example.com; ", edit["tboxMailTo"]);
            edit["tboxName"] = "Due this month";
            settings = edit.Click("btnOK");
            Assert.Equal(new[] { "Open tasks", "Not started", "Due this month" }, Listed(settings));

            // Move up swaps the selected reminder with the one above it, so the third entry
            // becomes second; moving Open tasks down then puts it second.
            settings = Select(settings, "Due this month").Click("ibtnMoveUp");
            Assert.Equal(new[] { "Open tasks", "Due this month", "Not started" }, Listed(settings));
            settings = Select(settings, "Open tasks").Click("ibtnMoveDown");
            Assert.Equal(new[] { "Due this month", "Open tasks", "Not started" }, Listed(settings));
            // The delete result is checked on a fresh GET, so it proves the removal was stored
            // rather than only shown in the posted page.
            settings = Select(settings, "Open tasks").Click("ibtnDelete");
            Assert.Equal(new[] { "Due this month", "Not started" }, Listed(WebForm.Get("/_layouts/ReminderSettings.aspx?List=" + TasksId)));
        }

        [Fact]
        public void RecurrenceSwitchShowsItsInputs()
        {
            WebForm edit = NewReminder();
            // A new reminder starts hourly, so only the minute box is shown. Weekly shows the hour
            // and day of week; monthly swaps the day of week for the day box, which starts at 1.
            Assert.True(Shown(edit, "tboxMinute"));
            Assert.False(Shown(edit, "tboxHour"));
            edit["ddlRecurrence"] = "Weekly";
            edit = edit.Click("ddlRecurrence");
            Assert.False(Shown(edit, "tboxMinute"));
            Assert.True(Shown(edit, "tboxHour"));
            Assert.True(Shown(edit, "ddlDayOfWeek"));
            Assert.False(Shown(edit, "tboxDay"));
            edit["ddlRecurrence"] = "Monthly";
            edit = edit.Click("ddlRecurrence");
            Assert.True(Shown(edit, "tboxDay"));
            Assert.Equal("1", edit["tboxDay"]);
            Assert.False(Shown(edit, "ddlDayOfWeek"));
        }

        [Fact]
        public void BuildButtonsHandTheListAddressToTheirScriptAsAString()
        {
            SampleSite.Store(data => data.Descendants("List").First(l => (string)l.Attribute("Id") == TasksId).SetAttributeValue("Title", "Ann's tasks"));
            string html = NewReminder().Html;
            Assert.Contains("ReminderSettings_LaunchQueryBuilder(&#39;ctl00_PlaceHolderMain_tboxQuery&#39;, &#39;/Ann\\u0027s tasks&#39;", html);
        }

        [Fact]
        public void FillFromViewAndTestShowTheRenderedItems()
        {
            WebForm edit = NewReminder();
            // Picks one of the list's views by id. Filling the view fields copies that view's
            // field references in order, and filling the query copies its Where clause, which
            // starts with a Neq on Status.
            edit["ddlFillViewFields"] = "8d9e0f1a-2b3c-4d4e-8f5a-6b7c8d9e0f1a";
            edit = edit.Click("btnFillViewFields");
            Assert.Equal("<FieldRef Name=\"Title\" /><FieldRef Name=\"DueDate\" />", edit["tboxViewFields"]);
            edit["ddlFillQuery"] = "8d9e0f1a-2b3c-4d4e-8f5a-6b7c8d9e0f1a";
            edit = edit.Click("btnFillQuery");
            Assert.StartsWith("<Where><Neq><FieldRef Name=\"Status\" />", edit["tboxQuery"]);

            edit["tboxXslTransform"] = ReminderTests.TitlesXsl;
            edit["ddlType"] = "Bulk";
            // Test renders the reminder without saving it. The bulk type renders every matching
            // item in one document, led by the list address paragraph from the stylesheet's
            // listUrl parameter. The item type's output ends with a single item element directly
            // followed by the closing html tag.
            string bulk = edit.Click("btnTest").Html;
            Assert.Contains("<p>http://127.0.0.1:8080/Lists/Tasks</p><li>Review the budget</li><li>Write the report</li><li>Order supplies</li>", bulk);

            edit["ddlType"] = "Item";
            string item = edit.Click("btnTest").Html;
            Assert.Contains("<li>Review the budget</li></html>", item);
        }

        [Fact]
        public void OkRefusesMissingValuesAndHoursOutOfRange()
        {
            WebForm edit = NewReminder();
            // Each OK click trips the next check in order: name, subject, addresses, then the hour
            // range. Every refusal stays on the edit page, and the fields already entered survive
            // the post.
            WebForm refused = edit.Click("btnOK");
            Assert.EndsWith("/_layouts/EditReminderSettings.aspx", refused.Address.AbsolutePath);
            Assert.Contains("Enter a name.", refused.Text);

            refused["tboxName"] = "Incomplete";
            refused = refused.Click("btnOK");
            Assert.Contains("Enter a subject.", refused.Text);

            refused["tboxSubject"] = "Subject";
            refused["tboxXslTransform"] = ReminderTests.TitlesXsl;
            refused = refused.Click("btnOK");
            Assert.Contains("Enter at least one address.", refused.Text);

            refused["tboxMailTo"] = "ann@example.com";
            refused["ddlRecurrence"] = "Daily";
            refused = refused.Click("ddlRecurrence");
            // 24 is the first hour past the range; the final fresh GET shows that none of the
            // refused attempts stored a reminder.
            refused["tboxHour"] = "24";
            refused = refused.Click("btnOK");
            Assert.Contains("The hour must be between 0 and 23.", refused.Text);
            Assert.Equal(new[] { "Open tasks", "Not started" }, Listed(WebForm.Get("/_layouts/ReminderSettings.aspx?List=" + TasksId)));
        }

        [Fact]
        public void FieldValueDialogHandsBackTheEnteredValue()
        {
            // The dialog is filled from the query string's field and value: the Status field gets
            // a choice control, while the date and title fields get a text box.
            WebForm choice = WebForm.Get("/_layouts/FieldValueDialog.aspx?list=/Tasks&field=Status&value=In%20Progress");
            Assert.Equal("In Progress", choice["choice"]);
            Assert.Contains("Field Editor - Status", choice.Text);
            choice["choice"] = "Completed";
            // OK writes a script call that hands the value back as a single-quoted JavaScript
            // string.
            Assert.Contains("HandleOkClicked('Completed');", choice.Click("OkButtonControl").Html);

            WebForm date = WebForm.Get("/_layouts/FieldValueDialog.aspx?list=/Tasks&field=DueDate&value=2026-12-14");
            Assert.Equal("2026-12-14", date["text"]);
            date["text"] = "2026-12-20";
            // A date value is handed back with a T00:00:00 time appended.
            Assert.Contains("HandleOkClicked('2026-12-20T00:00:00');", date.Click("OkButtonControl").Html);

            WebForm text = WebForm.Get("/_layouts/FieldValueDialog.aspx?list=/Tasks&field=Title");
            text["text"] = "Bob's task";
            // An apostrophe in text is backslash-escaped inside the quoted script argument.
            Assert.Contains("HandleOkClicked('Bob\\'s task');", text.Click("OkButtonControl").Html);
        }

        [Fact]
        public void QueryTreeReadsThePredicatesAndWritesTheCamlBack()
        {
            WebForm page = WebForm.Get("/_layouts/QueryTreeViewExample.aspx?list=Tasks");
            // The page text lists the predicate tree: a Where over an Or of an And of two
            // comparisons and a Contains with user input, and the pattern requires them in that
            // order.
            Assert.Matches("Where .*Or.* And .*\\(Status != 'Completed' \\) \\(Due Date < '2026-12-31T00:00:00Z' \\) \\(Title Contains INPUT \\)", page.Text);
            // Whitespace is stripped from the written CAML before comparing, so formatting does
            // not matter; this is why FieldRef and Name run together in the expected strings.
            string written = Regex.Replace(Regex.Match(page.Text, "Written back (.*)").Groups[1].Value, "\\s+", string.Empty);
            Assert.StartsWith("<Where><Or><And><Neq><FieldRefName='Status'/><ValueType='Choice'>Completed</Value></Neq><Lt>", written);
            Assert.Contains("<Contains><FieldRefName='Title'/><UserInput/></Contains></Or></Where>", written);
        }
    }
}
