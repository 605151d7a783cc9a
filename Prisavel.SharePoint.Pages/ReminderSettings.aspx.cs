/*
 * Serves a list-settings page, open only to users with the ManageLists permission, that shows a
 * list's reminder configurations and lets them be added, edited, deleted or reordered. OnLoad
 * finds the list by the GUID in the List query string and loads its configurations into
 * _rmdConfigs through RmdUtil on every request. It fills the list box only on the first request,
 * so later postbacks keep the box's own items and selection. Delete and the move buttons change
 * _rmdConfigs, save the whole list back with RmdUtil.SetRmdConfigs, and refill the box; Add and
 * Edit redirect to EditReminderSettings.aspx.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

using Prisavel.SharePoint.Reminders;

namespace Prisavel.SharePoint.Pages
{
    public class _ReminderSettings : LayoutsPageBase
    {
        protected EncodedLiteral EncodedLiteral1;
        protected System.Web.UI.WebControls.Image Image1;
        protected FormattedString FormattedString1;
        protected HyperLink onetidListEditTitleLink;
        protected ListBox lboxReminders;
        protected ImageButton ibtnEdit;
        protected ImageButton ibtnAdd;
        protected ImageButton ibtnDelete;
        protected ImageButton ibtnMoveUp;
        protected ImageButton ibtnMoveDown;

        private SPWeb _spWeb    = null;
        private SPList _spList  = null;

        /// <summary>
        /// Reloaded from the list on each request, so every button handler works on the stored
        /// configurations rather than on a copy kept across postbacks.
        /// </summary>
        private List<RmdConfiguration> _rmdConfigs = null;
        private SPBaseType _baseType = SPBaseType.GenericList;
        private SPListTemplateType _templateType = SPListTemplateType.GenericList;
        private string _strDefaultViewUrl = null;


        protected override SPBasePermissions RightsRequired
        {
            get
            {
                return SPBasePermissions.ManageLists;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ClientScriptManager csm = Page.ClientScript;
            Type t = typeof(_ReminderSettings);

            ibtnEdit.ImageUrl = "~" + ResolveUrl(csm.GetWebResourceUrl(t,"Prisavel.SharePoint.Pages.Images.Edit.png"));
            ibtnAdd.ImageUrl = "~" + ResolveUrl(csm.GetWebResourceUrl(t,"Prisavel.SharePoint.Pages.Images.Add.png"));
            ibtnDelete.ImageUrl = "~" + ResolveUrl(csm.GetWebResourceUrl(t,"Prisavel.SharePoint.Pages.Images.Remove.png"));
            ibtnMoveUp.ImageUrl = "~" + ResolveUrl(csm.GetWebResourceUrl(t,"Prisavel.SharePoint.Pages.Images.ArrowUp.png"));
            ibtnMoveDown.ImageUrl = "~" + ResolveUrl(csm.GetWebResourceUrl(t,"Prisavel.SharePoint.Pages.Images.ArrowDown.png"));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Checked before the GUID is parsed; a value that isn't a GUID makes the Guid
            // constructor throw FormatException.
            ThrowIfNoListQueryString();

            _spWeb = SPControl.GetContextWeb(HttpContext.Current);
            _spList = _spWeb.Lists.GetList(new Guid(Request.QueryString.GetValues("List")[0]), true);

            _rmdConfigs = RmdUtil.GetRmdConfigs(_spList);

            if (_rmdConfigs == null)
                    _rmdConfigs = new List<RmdConfiguration>();

            _baseType = _spList.BaseType;
            _templateType = _spList.BaseTemplate;
            _strDefaultViewUrl = _spList.DefaultViewUrl;

            // For the user information list the title link points to people.aspx, and the root
            // check avoids a double slash: a root web "/" gives "/_layouts/people.aspx", and
            // "/sites/a" gives "/sites/a/_layouts/people.aspx".
            if (_templateType == SPListTemplateType.UserInformation)
            {
                if (Web.ServerRelativeUrl != "/")
                        _strDefaultViewUrl = Web.ServerRelativeUrl + "/_layouts/people.aspx";
                else
                    _strDefaultViewUrl = Web.ServerRelativeUrl + "_layouts/people.aspx";
            }

            // Only the first request fills the box; on postbacks it keeps its items and selection,
            // so the click handlers can read SelectedValue.
            if (!Page.IsPostBack)
            {
                LoadRemindersListBox();
            }

            this.PageTarget = _spList;

            onetidListEditTitleLink.NavigateUrl = SPHttpUtility.UrlPathEncode(_strDefaultViewUrl, true);
            onetidListEditTitleLink.Text = SPHttpUtility.HtmlEncode(_spList.Title);
        }

        private void LoadRemindersListBox()
        {
            lboxReminders.Items.Clear();

            // Item text is the display name and the item value is the configuration id, which the
            // handlers parse back into a Guid.
            foreach (RmdConfiguration rmdConfig in _rmdConfigs)
            {
                lboxReminders.Items.Add(new ListItem(rmdConfig.DisplayName, rmdConfig.Id.ToString()));
            }
        }

        protected void ibtnEdit_Click(object sender, ImageClickEventArgs e)
        {
            Guid id = Guid.Empty;

            // With nothing selected the click does nothing.
            if (string.IsNullOrEmpty(lboxReminders.SelectedValue)) return;
            id = new Guid(lboxReminders.SelectedValue);

            string url = string.Format("~{0}/_layouts/EditReminderSettings.aspx?List={1}&Reminder={2}", Web.ServerRelativeUrl.TrimEnd('/'),_spList.ID,id);

            Response.Redirect(url);
        }

        protected void ibtnAdd_Click(object sender, ImageClickEventArgs e)
        {
            // Add needs no selection and passes Guid.Empty as Reminder where Edit passes the
            // selected id.
            string url = string.Format("~{0}/_layouts/EditReminderSettings.aspx?List={1}&Reminder={2}", Web.ServerRelativeUrl.TrimEnd('/'),_spList.ID,Guid.Empty);

            Response.Redirect(url);
        }

        protected void ibtnDelete_Click(object sender, ImageClickEventArgs e)
        {
            Guid id = Guid.Empty;
            if (string.IsNullOrEmpty(lboxReminders.SelectedValue)) return;
            id = new Guid(lboxReminders.SelectedValue);

            // If the id isn't among the stored configurations, nothing is saved or reloaded.
            RmdConfiguration rmdConfig = RmdUtil.FindReminder(id,_rmdConfigs);
            if (rmdConfig != null)
            {
                _rmdConfigs.Remove(rmdConfig);
                RmdUtil.SetRmdConfigs(_spList,_rmdConfigs);
                LoadRemindersListBox();
            }
        }

        protected void ibtnMoveUp_Click(object sender, ImageClickEventArgs e)
        {
            Guid id = Guid.Empty;
            if (string.IsNullOrEmpty(lboxReminders.SelectedValue)) return;
            id = new Guid(lboxReminders.SelectedValue);

            RmdConfiguration rmdConfig = RmdUtil.FindReminder(id,_rmdConfigs);
            // Example: with [A, B, C] and C selected, index 2 gives [A, C, B], while the first
            // item, at index 0, stays put. IndexOf returns -1 when FindReminder returns null, and
            // the null check rules that case out.
            int index = _rmdConfigs.IndexOf(rmdConfig);

            if (rmdConfig != null && index > 0)
            {
                _rmdConfigs.Remove(rmdConfig);
                _rmdConfigs.Insert(index-1,rmdConfig);
                RmdUtil.SetRmdConfigs(_spList,_rmdConfigs);

                // Refilling the box clears the selection, so the moved item is selected again and
                // can be moved repeatedly.
                LoadRemindersListBox();
                lboxReminders.SelectedValue = id.ToString();
            }
        }

        protected void ibtnMoveDown_Click(object sender, ImageClickEventArgs e)
        {
            Guid id = Guid.Empty;
            if (string.IsNullOrEmpty(lboxReminders.SelectedValue)) return;
            id = new Guid(lboxReminders.SelectedValue);

            RmdConfiguration rmdConfig = RmdUtil.FindReminder(id,_rmdConfigs);
            int index = _rmdConfigs.IndexOf(rmdConfig);

            // Example: with [A, B, C] and A selected, removing gives [B, C] and inserting at index
            // 1 gives [B, A, C]; the last item can't move down.
            if (rmdConfig != null && index < _rmdConfigs.Count - 1)
            {
                _rmdConfigs.Remove(rmdConfig);
                _rmdConfigs.Insert(index+1,rmdConfig);
                RmdUtil.SetRmdConfigs(_spList,_rmdConfigs);

                LoadRemindersListBox();
                lboxReminders.SelectedValue = id.ToString();
            }
        }


        /// <summary>
        /// Static and read through HttpContext.Current, so it depends only on the current request;
        /// a missing or empty List value array throws an SPException with the localized
        /// InvalidQueryString message.
        /// </summary>
        public static void ThrowIfNoListQueryString()
        {
            string[] vList = HttpContext.Current.Request.QueryString.GetValues("List");
            if (vList == null || vList.Length == 0)
            {
                throw new SPException(SPResource.GetString("InvalidQueryString", new object[] { "List" }));
            }
        }
    }
}
