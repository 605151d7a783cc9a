/*
 * Supplies the tool-pane editor for the list query web part: text boxes for the list URL, view
 * fields, CAML query and page size, with a range check on the page size. OnInit creates the
 * controls, and CreateChildControls lays them out inside a collapsible Query section. It also
 * wires the Browse and Build buttons to client-side picker and builder functions, and OnPreRender
 * registers the scripts those functions need. SyncChanges fills the boxes from the web part and
 * ApplyChanges writes them back; both call EnsureChildControls first so the boxes sit in the
 * control tree.
 */
using System;
using System.Collections.Generic;

using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Prisavel.SharePoint.WebParts
{
    public class ListQueryEditor : EditorPart
    {

        #region Members

        TextBox _tboxList = null;
        TextBox _tboxViewFields = null;
        TextBox _tboxQuery = null;
        TextBox _tboxPageSize = null;
        System.Web.UI.WebControls.RangeValidator _rvPageSize = null;

        #endregion


        #region Constructor

        /// <summary>
        /// The editor ID is derived from the web part's ID, so "wp1" gives "wp1_ListQueryEditor"
        /// and each web part's editor gets its own ID.
        /// </summary>
        public ListQueryEditor(string webPartId)
        {
            this.ID = webPartId + "_ListQueryEditor";
        }

        #endregion

        #region Initialization

        protected override void OnInit(EventArgs e)
        {
            _tboxList = new TextBox();
            _tboxViewFields = new TextBox();
            _tboxQuery = new TextBox();
            _tboxPageSize = new TextBox();
            
            _rvPageSize = new RangeValidator();

            _tboxList.ID = "tboxList";
            _tboxViewFields.ID = "tboxViewFields";
            _tboxQuery.ID = "tboxQuery";
            _tboxPageSize.ID = "tboxPageSize";

            _rvPageSize.ID = "rvPageSize";

            // Points at the page-size box by its server ID; the validator and the box are added to
            // the same Controls collection, which keeps this lookup working.
            _rvPageSize.ControlToValidate = "tboxPageSize";
            _rvPageSize.ErrorMessage = "Page size must be an integer between 1 and 1000.";
            _rvPageSize.MaximumValue = "1000";
            _rvPageSize.MinimumValue = "1";
            // An integer compare: "1", "20" or "1000" pass, while "0", "1001" or "abc" fail.
            _rvPageSize.Type = System.Web.UI.WebControls.ValidationDataType.Integer;

            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            Literal categoryStart = new Literal();
            // The header ids carry this editor's ClientID as a prefix, so several editors on one
            // page don't clash; both anchors pass MSOTlPn_ToggleDisplay the id of the div that
            // wraps the rows.
            categoryStart.Text = string.Format(@"
<br />
<div>
<table cellspacing=""0"" cellpadding=""0"" border=""0"" style=""width:0px; width:100%;border-collapse:collapse;"">
	<tr>
		<td>
            <div class=""UserSectionTitle"">
                <a id=""{0}_MVQueryCategory_IMAGEANCHOR"" TabIndex=""0"" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
                style='cursor:hand' 
                onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_MVQueryCategory', '{0}_MVQueryCategory_IMAGE', '{0}_MVQueryCategory_ANCHOR', 'Expand category: Query', 'Collapse category: Query','{0}_MVQueryCategory_IMAGEANCHOR');"" 
                title=""Collapse category: Query"" >
                    &nbsp;<img id=""{0}_MVQueryCategory_IMAGE"" alt=""Collapse category: Query"" border=""0"" src=""/_layouts/images/TPMin2.gif"" />&nbsp;
                </a>
                <a TabIndex=""-1"" 
                    onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' 
                    id=""{0}_MVQueryCategory_ANCHOR"" 
                    style='cursor:hand' 
                    onclick=""javascript:MSOTlPn_ToggleDisplay('{0}_MVQueryCategory', '{0}_MVQueryCategory_IMAGE', '{0}_MVQueryCategory_ANCHOR', 'Expand category: Query', 'Collapse category: Query','{0}_MVQueryCategory_IMAGEANCHOR');"" 
                    title=""Collapse category: Query"" >&nbsp;Query
                </a>
            </div>
        </td>
    </tr>
</table>
<div id=""{0}_MVQueryCategory"">
    <table cellspacing=""0"" border=""0"" style=""border-width:0px;width:100%;border-collapse:collapse;"">", this.ClientID);

            Literal categoryEnd = new Literal();
            categoryEnd.Text = @"
    </table>
</div>";
            // categoryStart goes in before the rows and categoryEnd after them, so the div and
            // table opened by the first literal enclose every row.
            this.Controls.Add(categoryStart);

            // These ids are built to match the client-side ids of the text boxes, which the client
            // functions read and fill.
            string listPickerID = this.ClientID + "_tboxList";
            string viewFieldID = this.ClientID + "_tboxViewFields";
            string queryID = this.ClientID + "_tboxQuery";
            string webUrl = Microsoft.SharePoint.SPContext.Current.Web.ServerRelativeUrl.Replace("/", @"\u002f");

            string listPickerJS = string.Format("LQWP_LaunchListPicker('{0}','{1}')", listPickerID, webUrl);
            string viewFieldJS = string.Format("LQWP_LaunchViewBuilder('{0}','{1}','{2}')", listPickerID, viewFieldID, webUrl);
            string queryJS = string.Format("LQWP_LaunchQueryBuilder('{0}','{1}','{2}')", listPickerID, queryID, webUrl);

            AppendEditControl("List", "Value that represents the list that is set to be queried.",
                _tboxList, this.Controls, "Browse...", listPickerJS, null);

            AppendEditControl("View", "The fields that you would like to display in the results.",
                _tboxViewFields, this.Controls, "Build...", viewFieldJS, null);

            AppendEditControl("Query", "The CAML query that will be used to search the list.",
                _tboxQuery, this.Controls, "Build...", queryJS, null);

            // No button text is passed, so AppendEditControl hides this row's button; the
            // validator is placed right after the box instead.
            AppendEditControl("Page Size", "The amount of items that should be displayed per page.",
                _tboxPageSize, this.Controls, null, null, _rvPageSize);

            this.Controls.Add(categoryEnd);
        }

        #endregion

        #region Clientside interop

        protected override void OnPreRender(EventArgs e)
        {            
            ClientScriptManager cs = this.Page.ClientScript;
            Type t = this.GetType();
            string url;

            // Each include is registered once per page under its key, so several editors on one
            // page share the same script tags; the first two come from resources embedded in this
            // assembly.
            if (!cs.IsClientScriptIncludeRegistered("Prisavel.SharePoint.WebParts.JS.Utility.js"))
            {
                url = cs.GetWebResourceUrl(t, "Prisavel.SharePoint.WebParts.JS.Utility.js");
                cs.RegisterClientScriptInclude(t, "Prisavel.SharePoint.WebParts.JS.Utility.js", ResolveClientUrl(url));
            }
            
            if (!cs.IsClientScriptIncludeRegistered("Prisavel.SharePoint.WebParts.JS.ListQuery.js"))
            {
                url = cs.GetWebResourceUrl(t, "Prisavel.SharePoint.WebParts.JS.ListQuery.js");
                cs.RegisterClientScriptInclude(t, "Prisavel.SharePoint.WebParts.JS.ListQuery.js", ResolveClientUrl(url));
            }

            if (!cs.IsClientScriptIncludeRegistered("PickerTreeDialog"))
            {
                url = "/_layouts/1033/PickerTreeDialog.js";
                cs.RegisterClientScriptInclude(t, "PickerTreeDialog", url);
            }

            if (!cs.IsClientScriptIncludeRegistered("QueryBuilderDialog"))
            {
                url = "/_layouts/1033/QueryBuilder.js";
                cs.RegisterClientScriptInclude(t, "QueryBuilderDialog", url);
            }

            base.OnPreRender(e);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Wraps a control in a labelled table row, with an optional button under it. editText and
        /// editJS feed that button, and when editText is null or empty the whole button row is
        /// hidden.
        /// </summary>
        private void AppendEditControl(string displayName, string description, WebControl control,
            ControlCollection controlCollection, string editText, string editJS, System.Web.UI.Control validationControl)
        {
            Literal rowStart = new Literal();
            Literal rowEnd = new Literal();

            // The control is added before rowStart's text is built, because its ClientID (used in
            // the label's FOR attribute) gets its container prefix only once it sits in the tree.
            controlCollection.Add(rowStart);
            controlCollection.Add(control);
            if (validationControl != null)
                controlCollection.Add(validationControl);
            controlCollection.Add(rowEnd);


            rowStart.Text = string.Format(@"
		<tr>
			<td>
			    <div class=""UserSectionHead"">
			        <LABEL FOR=""{0}"" 
			               TITLE=""{2}"">{1}
			        </LABEL>
			    </div>
			    <div class=""UserSectionBody"">
			        <div class=""UserControlGroup"">
			            <table cellpadding=""0"" cellspacing=""0"" border=""0"">
			                    <tr style=""text-align:left"">
			                        <td>", control.ClientID, displayName, description);

            // A format template: {0} takes the button row's style, {1} the button text and {2} the
            // onclick script. It holds no other braces, so string.Format below can fill it.
            rowEnd.Text = @"
                                    </td>
			                    </tr>
			                    <tr style=""text-align:right;{0}"">
			                        <td><input type=""button""  
			                                value=""{1}"" 
			                                title=""Click to edit."" 
			                                tabindex=""0"" 
			                                class=""ms-PropGridBuilderButton"" 
			                                style=""display:inline;cursor:pointer;width:55px;text-align:center""
			                                onclick=""javascript:{2}"" />
			                        </td>
			                    </tr>
			                </table>
			        </div>
			    </div>
			    <div style='width:100%' class='UserDottedLine'>
			    </div>
		    </td>
	    </tr>";

            string tdStyle = "";
            if (string.IsNullOrEmpty(editText))
            {
                editText = string.Empty;
                editJS = string.Empty;
                tdStyle = "display:none";
            }

            // For Page Size, {0} becomes "display:none" and the text and script are empty; for the
            // other rows the style is empty and the button shows.
            rowEnd.Text = string.Format(rowEnd.Text, tdStyle, editText, editJS);

            control.CssClass = "UserInput";
            control.Style[HtmlTextWriterStyle.Width] = "176px";
        }

        #endregion

        #region EditorPart overrides

        /// <summary>
        /// Copies the boxes into the web part and returns true, or returns false when the part
        /// being edited is not a ListQueryWebPart.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();
            ListQueryWebPart wp = WebPartToEdit as ListQueryWebPart;

            if (wp == null)
                return false;

            wp.Query = _tboxQuery.Text;
            wp.ListUrl = _tboxList.Text;
            wp.ViewFields = _tboxViewFields.Text;
            uint pageSize;
            // Text that is not an unsigned integer, such as "abc" or "-5", leaves the stored page
            // size as it was; the 1 to 1000 bounds come only from the validator.
            if (uint.TryParse(_tboxPageSize.Text, out pageSize))
                wp.PageSize = pageSize;

            return true;
        }

        /// <summary>
        /// Loads the web part's current settings into the boxes, the reverse of ApplyChanges; a
        /// page size of 20 shows as "20".
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();

            ListQueryWebPart wp = WebPartToEdit as ListQueryWebPart;

            if (wp == null)
                return;
            
            _tboxQuery.Text = wp.Query;
            _tboxList.Text = wp.ListUrl;
            _tboxViewFields.Text = wp.ViewFields;
            _tboxPageSize.Text = wp.PageSize.ToString();
        }

        #endregion
    }
}
