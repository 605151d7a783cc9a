/*
 * Runs a SharePoint layouts page that edits one reminder configuration stored on a list, reading
 * the list and reminder ids from the query string. OnLoad loads every configuration of the list
 * through RmdUtil and picks the one with the matching id, or appends a new one when none matches.
 * On the first request the form is filled from that configuration. On OK, SaveSettings checks the
 * inputs in a fixed order, writes the form back into the same object and stores the whole list of
 * configurations again. The Test button runs the entered query and shows the result, transformed
 * by the entered XSL when one is given, without saving anything.
 */
using System;
using Microsoft.SharePoint;
using System.Web;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Text;
using System.Xml.Xsl;
using System.Xml.XPath;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using Prisavel.SharePoint.Reminders;

namespace Prisavel.SharePoint.Pages
{
   public class _EditReminderSettings : LayoutsPageBase
   {
      protected EncodedLiteral EncodedLiteral1;
      protected ScriptLink ScriptLink1;
      protected ScriptLink ScriptLink4;
      protected FormattedString FormattedString1;
      protected HyperLink onetidListEditTitleLink;
      protected Button btnOK2;
      protected Button btnCancel2;
      protected TextBox tboxName;
      protected RequiredFieldValidator rfvName;
      protected DropDownList ddlType;
      protected DropDownList ddlRecurrence;
      protected Label lblStartMinute;
      protected TextBox tboxMinute;
      protected RangeValidator rvMinute;
      protected Label lblStartHour;
      protected TextBox tboxHour;
      protected RangeValidator rvHour;
      protected Label lblStartDay;
      protected TextBox tboxDay;
      protected RangeValidator rvDay;
      protected Label lblDayOfWeek;
      protected DropDownList ddlDayOfWeek;
      protected TextBox tboxViewFields;
      protected Button btnBuildView;
      protected DropDownList ddlFillViewFields;
      protected Button btnFillViewFields;
      protected TextBox tboxQuery;
      protected Button btnBuildQuery;
      protected DropDownList ddlFillQuery;
      protected Button btnFillQuery;
      protected TextBox tboxMailTo;
      protected RequiredFieldValidator rfvMailTo;
      protected TextBox tboxSubject;
      protected RequiredFieldValidator rfvSubject;
      protected TextBox tboxXslTransform;
      protected RequiredFieldValidator rfvXslTransform;
      protected CheckBox cboxSendNoResult;
      protected Button btnTest;
      protected Button btnOK;
      protected Button btnCancel;
      protected Literal litTest;

      /// <summary>
      /// The current web and list are resolved in OnLoad on every request, and every handler below
      /// relies on them.
      /// </summary>
      private SPWeb _spWeb = null;
      private SPList _spList = null;
      /// <summary>
      /// Server-relative path made from the parent web's URL and the list title, passed to the
      /// client-side query and view builders.
      /// </summary>
      private string _listUrl = string.Empty;
      private string _serverUrl = string.Empty;
      /// <summary>
      /// All configurations of the list. SaveSettings writes back this whole collection, so edits
      /// made to _rmdCurrent are saved because it is an element of it.
      /// </summary>
      private List<RmdConfiguration> _rmdConfigs = null;
      private SPBaseType _baseType;
      private SPListTemplateType _templateType;
      private string _strDefaultViewUrl;
      /// <summary>
      /// The configuration being edited, and always an element of _rmdConfigs after OnLoad. It is
      /// rebuilt from storage on each request, so values not yet saved live only in the form
      /// controls.
      /// </summary>
      private RmdConfiguration _rmdCurrent = null;

      /// <summary>
      /// Only users with the ManageLists permission on the page target can open this page.
      /// </summary>
      protected override SPBasePermissions RightsRequired
      {
         get
         {
            return SPBasePermissions.ManageLists;
         }
      }

      /// <summary>
      /// Fills the drop-downs on every request, before view state is applied. ListItem(text) also
      /// uses the text as the value, so later code matches these exact strings, such as "Hourly" or
      /// "Bulk". Every validator starts hidden and is shown only when SaveSettings finds it
      /// invalid.
      /// </summary>
      protected override void OnInit(EventArgs e)
      {
         base.OnInit(e);
         ddlType.Items.Add(new ListItem(RmdType.Bulk.ToString()));
         ddlType.Items.Add(new ListItem(RmdType.Item.ToString()));
         ddlRecurrence.Items.Add(new ListItem("Hourly"));
         ddlRecurrence.Items.Add(new ListItem("Daily"));
         ddlRecurrence.Items.Add(new ListItem("Weekly"));
         ddlRecurrence.Items.Add(new ListItem("Monthly"));
         ddlDayOfWeek.Items.Add(new ListItem(DayOfWeek.Sunday.ToString()));
         ddlDayOfWeek.Items.Add(new ListItem(DayOfWeek.Monday.ToString()));
         ddlDayOfWeek.Items.Add(new ListItem(DayOfWeek.Tuesday.ToString()));
         ddlDayOfWeek.Items.Add(new ListItem(DayOfWeek.Wednesday.ToString()));
         ddlDayOfWeek.Items.Add(new ListItem(DayOfWeek.Thursday.ToString()));
         ddlDayOfWeek.Items.Add(new ListItem(DayOfWeek.Friday.ToString()));
         ddlDayOfWeek.Items.Add(new ListItem(DayOfWeek.Saturday.ToString()));
         SetControlVisibility(rvDay, false);
         SetControlVisibility(rvHour, false);
         SetControlVisibility(rvMinute, false);
         SetControlVisibility(rfvName, false);
         SetControlVisibility(rfvMailTo, false);
         SetControlVisibility(rfvSubject, false);
         SetControlVisibility(rfvXslTransform, false);
         // Attached in code, so a change of recurrence kind runs the handler on the postback it
         // causes.
         ddlRecurrence.SelectedIndexChanged += new EventHandler(ddlRecurrence_SelectedIndexChanged);
      }

      protected override void OnLoad(EventArgs e)
      {
         base.OnLoad(e);
         // Both checks run before the query string is read, so GetValues("List")[0] below always
         // has an entry.
         ThrowIfNoListQueryString();
         ThrowIfNoReminderQueryString();
         _spWeb = SPControl.GetContextWeb(HttpContext.Current);
         _spList = _spWeb.Lists.GetList(new Guid(Request.QueryString.GetValues("List")[0]), true);
         _rmdConfigs = RmdUtil.GetRmdConfigs(_spList);
         if (_rmdConfigs == null)
            _rmdConfigs = new List<RmdConfiguration>();
         SPWeb web = _spList.ParentWeb;
         // This replaced form goes into the script strings of the builder buttons built at the end
         // of OnLoad.
         _serverUrl = web.ServerRelativeUrl.Replace("/", "\\u002f");
         // Trailing slashes are trimmed first to avoid a double slash. For example, "/sites/a/"
         // with title "Tasks" gives "/sites/a/Tasks".
         _listUrl = web.ServerRelativeUrl.TrimEnd(new char[] { '/', '\\' }) + "/" + _spList.Title;
         _baseType = _spList.BaseType;
         _templateType = _spList.BaseTemplate;
         _strDefaultViewUrl = _spList.DefaultViewUrl;
         // The user information list links to people.aspx instead of its default view. The branch
         // avoids a double slash on the root web, so "/" gives "/_layouts/people.aspx" and
         // "/sites/a" gives "/sites/a/_layouts/people.aspx".
         if (_templateType == SPListTemplateType.UserInformation)
         {
            if (Web.ServerRelativeUrl != "/")
               _strDefaultViewUrl = Web.ServerRelativeUrl + "/_layouts/people.aspx";
            else
               _strDefaultViewUrl = Web.ServerRelativeUrl + "_layouts/people.aspx";
         }
         string reminderIdString = Request.QueryString["Reminder"];
         // An id that does not parse as a Guid leaves _rmdCurrent null, which falls through to
         // creating a new configuration. The loop does not stop at the first match, so when ids
         // repeat the last match wins.
         try
         {
            Guid reminderId = new Guid(reminderIdString);
            foreach (RmdConfiguration rmd in _rmdConfigs)
            {
               if (reminderId == rmd.Id)
                  _rmdCurrent = rmd;
            }
         }
         catch { }
         // A new configuration is appended at once, so saving it adds a reminder to the list
         // instead of replacing one.
         if (_rmdCurrent == null)
         {
            _rmdCurrent = new RmdConfiguration();
            _rmdConfigs.Add(_rmdCurrent);
         }
         // The form is filled only on the first request, so posted values are not overwritten on
         // postbacks.
         if (!Page.IsPostBack)
         {
            LoadViews();
            LoadSettings();
         }
         btnBuildQuery.OnClientClick = string.Format("ReminderSettings_LaunchQueryBuilder('{0}', '{1}', '{2}');", tboxQuery.ClientID, HttpUtility.JavaScriptStringEncode(_listUrl), _serverUrl);
         btnBuildView.OnClientClick = string.Format("ReminderSettings_LaunchViewBuilder('{0}', '{1}', '{2}');", tboxViewFields.ClientID, HttpUtility.JavaScriptStringEncode(_listUrl), _serverUrl);
         PageTarget = _spList;
         onetidListEditTitleLink.NavigateUrl = SPHttpUtility.UrlPathEncode(_strDefaultViewUrl, true);
         onetidListEditTitleLink.Text = SPHttpUtility.HtmlEncode(_spList.Title);
      }

      /// <summary>
      /// Both "fill from view" drop-downs list the same views, using the view id as the value that
      /// the fill handlers parse back into a Guid.
      /// </summary>
      private void LoadViews()
      {
         ddlFillViewFields.Items.Clear();
         ddlFillQuery.Items.Clear();
         foreach (SPView view in _spList.Views)
         {
            ddlFillViewFields.Items.Add(new ListItem(view.Title, view.ID.ToString()));
            ddlFillQuery.Items.Add(new ListItem(view.Title, view.ID.ToString()));
         }
         // With no views the selection is left alone, and the fill handlers return early on an
         // empty value.
         if (ddlFillViewFields.Items.Count > 0)
         {
            ddlFillViewFields.SelectedIndex = 0;
            ddlFillQuery.SelectedIndex = 0;
         }
      }

      /// <summary>
      /// Copies the configuration into the form. Recipients are joined with "; ", so ["a@x", "b@y"]
      /// shows as "a@x; b@y; ", which SaveSettings splits back into two addresses.
      /// </summary>
      private void LoadSettings()
      {
         tboxName.Text = _rmdCurrent.DisplayName;
         tboxMailTo.Text = string.Empty;
         if (_rmdCurrent.MailTo != null)
         {
            foreach (string email in _rmdCurrent.MailTo)
            {
               tboxMailTo.Text += email + "; ";
            }
         }
         tboxQuery.Text = _rmdCurrent.Query;
         tboxSubject.Text = _rmdCurrent.Subject;
         tboxXslTransform.Text = _rmdCurrent.XslTransform;
         cboxSendNoResult.Checked = _rmdCurrent.SendNoResults;
         ddlType.SelectedValue = _rmdCurrent.Type.ToString();
         tboxViewFields.Text = _rmdCurrent.ViewFields;
         // The drop-down is set from the recurrence's Name, so that name has to be one of the four
         // items added in OnInit. SetRecurrenceControls then casts the recurrence to the type that
         // matches the selection.
         if (_rmdCurrent.Recurrence != null)
            ddlRecurrence.SelectedValue = _rmdCurrent.Recurrence.Name;
         else
            ddlRecurrence.SelectedIndex = 0;
         SetRecurrenceControls();
      }

      /// <summary>
      /// Clearing the recurrence makes SetRecurrenceControls create a fresh one of the newly
      /// selected kind. Otherwise the stored object could be cast to the wrong recurrence type.
      /// </summary>
      private void ddlRecurrence_SelectedIndexChanged(object sender, EventArgs e)
      {
         _rmdCurrent.Recurrence = null;
         SetRecurrenceControls();
      }

      /// <summary>
      /// Makes sure _rmdCurrent.Recurrence exists for the selected kind, then shows only the inputs
      /// that kind uses and fills them from its values.
      /// </summary>
      private void SetRecurrenceControls()
      {
         // When the recurrence is null it is created here, so the casts in the second switch get
         // an object of the type matching the selected value.
         if (_rmdCurrent.Recurrence == null)
         {
            switch (ddlRecurrence.SelectedValue)
            {
               case "Hourly":
                  _rmdCurrent.Recurrence = new RmdHourlyRecurrence();
                  break;
               case "Daily":
                  _rmdCurrent.Recurrence = new RmdDailyRecurrence();
                  break;
               case "Weekly":
                  _rmdCurrent.Recurrence = new RmdWeeklyRecurrence();
                  break;
               case "Monthly":
                  _rmdCurrent.Recurrence = new RmdMonthlyRecurrence();
                  break;
            }
         }
         // Hourly shows only the minute input. Daily shows the hour. Weekly shows the hour and day
         // of week. Monthly shows the hour and day of month.
         switch (ddlRecurrence.SelectedValue)
         {
            case "Hourly":
               SetControlVisibility(tboxMinute, true);
               SetControlVisibility(lblStartMinute, true);
               SetControlVisibility(tboxDay, false);
               SetControlVisibility(lblStartDay, false);
               SetControlVisibility(tboxHour, false);
               SetControlVisibility(lblStartHour, false);
               SetControlVisibility(ddlDayOfWeek, false);
               SetControlVisibility(lblDayOfWeek, false);
               tboxMinute.Text = ((RmdHourlyRecurrence)_rmdCurrent.Recurrence).StartMinute.ToString();
               break;
            case "Daily":
               SetControlVisibility(tboxMinute, false);
               SetControlVisibility(lblStartMinute, false);
               SetControlVisibility(tboxHour, true);
               SetControlVisibility(lblStartHour, true);
               SetControlVisibility(tboxDay, false);
               SetControlVisibility(lblStartDay, false);
               SetControlVisibility(ddlDayOfWeek, false);
               SetControlVisibility(lblDayOfWeek, false);
               tboxHour.Text = ((RmdDailyRecurrence)_rmdCurrent.Recurrence).StartHour.ToString();
               break;
            case "Weekly":
               SetControlVisibility(tboxMinute, false);
               SetControlVisibility(lblStartMinute, false);
               SetControlVisibility(tboxHour, true);
               SetControlVisibility(lblStartHour, true);
               SetControlVisibility(tboxDay, false);
               SetControlVisibility(lblStartDay, false);
               SetControlVisibility(ddlDayOfWeek, true);
               SetControlVisibility(lblDayOfWeek, true);
               tboxHour.Text = ((RmdWeeklyRecurrence)_rmdCurrent.Recurrence).StartHour.ToString();
               ddlDayOfWeek.SelectedValue = ((RmdWeeklyRecurrence)_rmdCurrent.Recurrence).DayOfWeek.ToString();
               break;
            case "Monthly":
               SetControlVisibility(tboxMinute, false);
               SetControlVisibility(lblStartMinute, false);
               SetControlVisibility(tboxHour, true);
               SetControlVisibility(lblStartHour, true);
               SetControlVisibility(tboxDay, true);
               SetControlVisibility(lblStartDay, true);
               SetControlVisibility(ddlDayOfWeek, false);
               SetControlVisibility(lblDayOfWeek, false);
               tboxHour.Text = ((RmdMonthlyRecurrence)_rmdCurrent.Recurrence).StartHour.ToString();
               tboxDay.Text = ((RmdMonthlyRecurrence)_rmdCurrent.Recurrence).StartDay.ToString();
               break;
         }
      }

      /// <summary>
      /// Hiding uses CSS display:none instead of Visible = false, so the control still renders and
      /// keeps its value. Showing also sets Visible, in case it had been turned off elsewhere.
      /// </summary>
      private void SetControlVisibility(WebControl ctrl, bool visible)
      {
         if (!visible)
         {
            ctrl.Style[HtmlTextWriterStyle.Display] = "none";
         }
         else
         {
            ctrl.Visible = true;
            ctrl.Style[HtmlTextWriterStyle.Display] = "inline";
         }
      }

      /// <summary>
      /// Returns false at the first failing validator and shows only that one. Nothing is stored
      /// until every check has passed. Only the validators matching the selected recurrence run.
      /// </summary>
      private bool SaveSettings()
      {
         rfvName.Validate();
         if (!rfvName.IsValid)
         {
            SetControlVisibility(rfvName, true);
            return false;
         }
         rfvSubject.Validate();
         if (!rfvSubject.IsValid)
         {
            SetControlVisibility(rfvSubject, true);
            return false;
         }
         rfvXslTransform.Validate();
         if (!rfvXslTransform.IsValid)
         {
            SetControlVisibility(rfvXslTransform, true);
            return false;
         }
         // Each case replaces the recurrence with a new object of the selected kind built from the
         // text boxes, so values from the previous kind do not carry over.
         switch (ddlRecurrence.SelectedValue)
         {
            case "Hourly":
               rvMinute.Validate();
               if (!rvMinute.IsValid)
               {
                  SetControlVisibility(rvMinute, true);
                  return false;
               }
               RmdHourlyRecurrence rmdHourlyRecurrence = new RmdHourlyRecurrence();
               _rmdCurrent.Recurrence = rmdHourlyRecurrence;
               // An empty minute defaults to 1. The range validator has already checked any
               // entered text before int.Parse runs.
               if (!string.IsNullOrEmpty(tboxMinute.Text))
                  rmdHourlyRecurrence.StartMinute = int.Parse(tboxMinute.Text);
               else
                  rmdHourlyRecurrence.StartMinute = 1;
               break;
            case "Daily":
               rvHour.Validate();
               if (!rvHour.IsValid)
               {
                  SetControlVisibility(rvHour, true);
                  return false;
               }
               RmdDailyRecurrence rmdDailyRecurrence = new RmdDailyRecurrence();
               _rmdCurrent.Recurrence = rmdDailyRecurrence;
               // An empty start hour defaults to 0 here and in the weekly and monthly cases.
               if (!string.IsNullOrEmpty(tboxHour.Text))
                  rmdDailyRecurrence.StartHour = int.Parse(tboxHour.Text);
               else
                  rmdDailyRecurrence.StartHour = 0;
               break;
            case "Weekly":
               rvHour.Validate();
               if (!rvHour.IsValid)
               {
                  SetControlVisibility(rvHour, true);
                  return false;
               }
               RmdWeeklyRecurrence rmdWeeklyRecurrence = new RmdWeeklyRecurrence();
               _rmdCurrent.Recurrence = rmdWeeklyRecurrence;
               if (!string.IsNullOrEmpty(tboxHour.Text))
                  rmdWeeklyRecurrence.StartHour = int.Parse(tboxHour.Text);
               else
                  rmdWeeklyRecurrence.StartHour = 0;
               // The day-of-week items are DayOfWeek names added in OnInit, so Enum.Parse gets a
               // valid name.
               rmdWeeklyRecurrence.DayOfWeek = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), ddlDayOfWeek.SelectedValue);
               break;
            case "Monthly":
               rvHour.Validate();
               if (!rvHour.IsValid)
               {
                  SetControlVisibility(rvHour, true);
                  return false;
               }
               rvDay.Validate();
               if (!rvDay.IsValid)
               {
                  SetControlVisibility(rvDay, true);
                  return false;
               }
               RmdMonthlyRecurrence rmdMonthlyRecurrence = new RmdMonthlyRecurrence();
               _rmdCurrent.Recurrence = rmdMonthlyRecurrence;
               if (!string.IsNullOrEmpty(tboxHour.Text))
                  rmdMonthlyRecurrence.StartHour = int.Parse(tboxHour.Text);
               else
                  rmdMonthlyRecurrence.StartHour = 0;
               // An empty day of month defaults to 1.
               if (!string.IsNullOrEmpty(tboxDay.Text))
                  rmdMonthlyRecurrence.StartDay = int.Parse(tboxDay.Text);
               else
                  rmdMonthlyRecurrence.StartDay = 1;
               break;
         }
         // These fields are copied into _rmdCurrent before the recipients are checked. If that
         // check fails, they are not stored, because SetRmdConfigs is skipped.
         _rmdCurrent.DisplayName = tboxName.Text;
         _rmdCurrent.Query = tboxQuery.Text;
         _rmdCurrent.Subject = tboxSubject.Text;
         _rmdCurrent.XslTransform = tboxXslTransform.Text;
         _rmdCurrent.SendNoResults = cboxSendNoResult.Checked;
         _rmdCurrent.ViewFields = tboxViewFields.Text;
         _rmdCurrent.Type = (RmdType)Enum.Parse(typeof(RmdType), ddlType.SelectedValue);
         if (tboxMailTo.Text.Trim() != string.Empty)
         {
            // Splits on ";" and then trims each part, dropping parts that are blank after
            // trimming. For example, "a@x; ; b@y" splits to "a@x", " ", " b@y" and ends as ["a@x",
            // "b@y"].
            List<string> mailTos = new List<string>(tboxMailTo.Text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            for (int i = 0; i < mailTos.Count; i++)
            {
               mailTos[i] = mailTos[i].Trim();
               if (string.IsNullOrEmpty(mailTos[i]))
               {
                  mailTos.RemoveAt(i);
                  // Stepping the index back rechecks the element that moved into the removed slot.
                  i--;
               }
            }
            if (mailTos.Count > 0)
               _rmdCurrent.MailTo = mailTos.ToArray();
            else
               _rmdCurrent.MailTo = null;
         }
         else
            _rmdCurrent.MailTo = null;
         // With no usable address the text box is cleared, so the required validator fails even if
         // the box held only separators or spaces.
         if (_rmdCurrent.MailTo == null || _rmdCurrent.MailTo.Length < 1)
         {
            tboxMailTo.Text = string.Empty;
            rfvMailTo.Validate();
            if (!rfvMailTo.IsValid)
            {
               SetControlVisibility(rfvMailTo, true);
               return false;
            }
         }
         // Stores the whole collection, including any configuration appended in OnLoad.
         RmdUtil.SetRmdConfigs(_spList, _rmdConfigs);
         return true;
      }

      /// <summary>
      /// Replaces the view fields text with the chosen view's ViewFields schema XML. A bad id or a
      /// failed lookup leaves the text unchanged.
      /// </summary>
      protected void btnFillViewFields_Click(object sender, EventArgs e)
      {
         try
         {
            if (string.IsNullOrEmpty(ddlFillViewFields.SelectedValue)) return;
            Guid viewId = new Guid(ddlFillViewFields.SelectedValue);
            SPView view = _spList.Views[viewId];
            if (view == null) return;
            tboxViewFields.Text = view.ViewFields.SchemaXml;
         }
         catch { }
      }

      /// <summary>
      /// Replaces the query text with the chosen view's CAML Query, in the same way as the
      /// view-fields fill above.
      /// </summary>
      protected void btnFillQuery_Click(object sender, EventArgs e)
      {
         try
         {
            if (string.IsNullOrEmpty(ddlFillQuery.SelectedValue)) return;
            Guid viewId = new Guid(ddlFillQuery.SelectedValue);
            SPView view = _spList.Views[viewId];
            if (view == null) return;
            tboxQuery.Text = view.Query;
         }
         catch { }
      }

      /// <summary>
      /// Returns to the reminder list page of the same list without saving.
      /// </summary>
      protected void btnCancel_Click(object sender, EventArgs e)
      {
         string location = string.Format("~{0}/_layouts/ReminderSettings.aspx?List={1}", Web.ServerRelativeUrl, _spList.ID);
         Response.Redirect(location);
      }

      /// <summary>
      /// Redirects only after a successful save. On failure the page re-renders with the failing
      /// validator shown.
      /// </summary>
      protected void btnOK_Click(object sender, EventArgs e)
      {
         if (!SaveSettings()) return;
         string location = string.Format("~{0}/_layouts/ReminderSettings.aspx?List={1}", Web.ServerRelativeUrl, _spList.ID);
         Response.Redirect(location);
      }

      /// <summary>
      /// Runs the unsaved query and view fields from the form, passing 2000 as the last argument,
      /// and renders a preview into litTest. When no items come back, the preview is empty. Any
      /// exception is shown as HTML-encoded text instead.
      /// </summary>
      protected void btnTest_Click(object sender, EventArgs e)
      {
         try
         {
            string content = string.Empty,
                   xml = string.Empty;
            XsltArgumentList xsltArgList = null;
            SPListItemCollection collListItems = PrisavelUtility.ExecuteQuery(_spList, tboxQuery.Text, tboxViewFields.Text, 2000);
            if (collListItems.Count > 0)
            {
               // Load the list's xsl arguments.
               xsltArgList = RmdUtil.GetXsltArgList(_spList);

               // Concatenate results together for bulk messages, otherwise just pull the first one.
               if (ddlType.SelectedValue.Equals(RmdType.Bulk.ToString()))
               {
                  // Bulk reminders render all returned items as one XML document.
                  xml = RmdUtil.GetXml(collListItems);
               }
               else
               {
                  // Item reminders preview only the first returned item.
                  if (collListItems.Count > 0)
                     xml = RmdUtil.GetXml(collListItems[0]);
               }
               // Transform the xml with the xsl, if one is given.
               if (!string.IsNullOrEmpty(tboxXslTransform.Text.Trim()))
                  content = PrisavelUtility.RenderHtml(xml, xsltArgList, tboxXslTransform.Text);
               else
                  content = HttpUtility.HtmlEncode(xml).Replace("\n", "<br/>");
            }
            // Without an XSL, the raw XML is HTML-encoded and its line breaks become <br/>, so it
            // shows as readable text.
            litTest.Text = content;
         }
         catch (Exception error)
         {
            // The full exception text, stack trace included, is encoded and shown in the preview
            // area.
            litTest.Text = HttpUtility.HtmlEncode(error.ToString()).Replace("\n", "<br/>");
         }
      }

      /// <summary>
      /// Static so it can read the current request through HttpContext. It throws when the List
      /// parameter is missing entirely, not when it is present but empty.
      /// </summary>
      public static void ThrowIfNoListQueryString()
      {
         string[] values = HttpContext.Current.Request.QueryString.GetValues("List");
         if (values == null || values.Length == 0)
         {
            throw new SPException(SPResource.GetString("InvalidQueryString", new object[] { "List" }));
         }
      }

      /// <summary>
      /// Same check as above for the Reminder parameter, with a fixed message. An unparsable value
      /// still passes here, and OnLoad then creates a new configuration.
      /// </summary>
      public static void ThrowIfNoReminderQueryString()
      {
         string[] values = HttpContext.Current.Request.QueryString.GetValues("Reminder");
         if (values == null || values.Length == 0)
         {
            throw new SPException("Invalid query string. Reminder value is missing.");
         }
      }
   }

}
