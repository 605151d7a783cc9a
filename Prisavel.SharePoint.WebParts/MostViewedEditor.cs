/*
 * Edits a MostViewedWebPart's settings in the tool pane: the user-only flag, scope, return count,
 * day span and file extensions. OnInit creates the five controls and fills the fixed choices and
 * defaults. CreateChildControls places the controls inside a collapsible "Query" category made of
 * literal markup. SyncChanges copies the part's values into the controls, and ApplyChanges parses
 * them back onto the part. Both call EnsureChildControls first; if the edited part is not a
 * MostViewedWebPart, ApplyChanges returns false and SyncChanges returns without doing anything.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Security.Permissions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prisavel.SharePoint.WebParts
{
    public class MostViewedEditor : EditorPart
    {
        /// <summary>
        /// These controls are created in OnInit, added to the tree in CreateChildControls, and read
        /// and written by the two sync methods.
        /// </summary>
        CheckBox _cboxIsUserQuery = null;
        DropDownList _ddlSpan = null;
        DropDownList _ddlReturnCount = null;
        DropDownList _ddlScope = null;
        TextBox _tboxExtensions = null;

        public MostViewedEditor(string webPartId)
        {
            // The suffix keeps the editor's ID distinct from the part's ID it is based on.
            this.ID = webPartId + "_MostViewedEditor";
        }

        protected override void OnInit(EventArgs e)
        {
            _cboxIsUserQuery = new CheckBox();
            _ddlSpan = new DropDownList();
            _ddlReturnCount = new DropDownList();
            _ddlScope = new DropDownList();
            _tboxExtensions = new TextBox();

            _cboxIsUserQuery.ID = "cboxUserQuery";
            _ddlReturnCount.ID = "ddlReturnCount";
            _ddlSpan.ID = "ddlSpan";
            _ddlScope.ID = "ddlScope";
            _tboxExtensions.ID = "tboxExtensions";
            

            // The choices are fixed numeric strings, so int.Parse in ApplyChanges always gets a
            // number; SyncChanges selects the part's current value, which must be one of these
            // strings. For example, ReturnCount 10 selects "10".
            _ddlReturnCount.Items.Add("5");
            _ddlReturnCount.Items.Add("10");
            _ddlReturnCount.Items.Add("15");
            _ddlReturnCount.Items.Add("20");

            _ddlReturnCount.SelectedValue = "10";

            _ddlSpan.Items.Add("1");
            _ddlSpan.Items.Add("7");
            _ddlSpan.Items.Add("14");
            _ddlSpan.Items.Add("30");

            _ddlSpan.SelectedValue = "7";

            // The values must be MostViewedScope member names, because ApplyChanges passes
            // SelectedValue to Enum.Parse and SyncChanges selects by Scope.ToString().
            var topLevelSite = new ListItem("Top Level Site", "TopLevelSite");
            var currentSite = new ListItem("This Site", "CurrentSite");
            _ddlScope.Items.Add(topLevelSite);
            _ddlScope.Items.Add(currentSite);
            _ddlScope.SelectedValue = "CurrentSite";

            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            var categoryStart = new Literal();
            // {0} is this editor's ClientID, so the category ids are unique for each editor; both
            // anchors pass the ids of the category div, its image and its anchors to
            // MSOTlPn_ToggleDisplay.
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

            var categoryEnd = new Literal();
            categoryEnd.Text = @"
    </table>
</div>";

            // Order matters: the opening literal, one row per control, then the closing literal,
            // so every row lands inside the category's table.
            this.Controls.Add(categoryStart);
            AppendEditControl("User Only", "If set to true, the query will only display the most viewed items by the current user.",_cboxIsUserQuery, this.Controls);
            AppendEditControl("Scope", "", _ddlScope, this.Controls);
            AppendEditControl("Return Count", "The amount of items returned.",_ddlReturnCount, this.Controls);
            AppendEditControl("Span (Days)", "The amount of days back the query should go to determine the hit count for each item.",_ddlSpan, this.Controls);
            AppendEditControl("Extensions", "A collection of document extensions that determine what types of content should be returned. (Seperate with a comma for multiples).",_tboxExtensions, this.Controls);

            this.Controls.Add(categoryEnd);

            base.CreateChildControls();
        }

        /// <summary>
        /// Adds a label row around control. The control is added to the collection before
        /// rowStart's text is built, so control.ClientID already reflects its naming container and
        /// the label's FOR attribute matches the rendered id.
        /// </summary>
        private void AppendEditControl(string displayName, string description, WebControl control, ControlCollection controlCollection)
        {
            var rowStart = new Literal();
            var rowEnd = new Literal();
            
            controlCollection.Add(rowStart);
            controlCollection.Add(control);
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
			            <nobr>", control.ClientID, displayName, description);


            rowEnd.Text = @"
                        </nobr>
			        </div>
			    </div>
			    <div style='width:100%' class='UserDottedLine'>
			    </div>
		    </td>
	    </tr>";

            // Every edit control gets the same CSS class and a fixed width of 176px.
            control.CssClass = "UserInput";
            control.Style[HtmlTextWriterStyle.Width] = "176px";

        }

        public override bool ApplyChanges()
        {
            this.EnsureChildControls();
            var mostViewedWebPart = WebPartToEdit as MostViewedWebPart;

            if (mostViewedWebPart == null)
                return false;

            // Enum.Parse throws if the selected value is not a MostViewedScope name.
            mostViewedWebPart.Scope = (MostViewedWebPart.MostViewedScope)Enum.Parse(typeof(MostViewedWebPart.MostViewedScope), _ddlScope.SelectedValue);
            mostViewedWebPart.ReturnCount = int.Parse(_ddlReturnCount.SelectedValue);
            mostViewedWebPart.SpanDays = int.Parse(_ddlSpan.SelectedValue);
            mostViewedWebPart.IsUserQuery = _cboxIsUserQuery.Checked;

            // Example: " pdf, ,docx " splits into " pdf", " " and "docx "; trimming empties the
            // middle entry, which is removed with i stepped back so the next entry is not skipped,
            // leaving "pdf" and "docx". Blank text, or text that holds only separators and spaces,
            // stores null.
            if (_tboxExtensions.Text.Trim() != string.Empty)
            {
                var extensions = new List<string>(_tboxExtensions.Text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                for (int i = 0; i < extensions.Count;i++ )
                {
                    extensions[i] = extensions[i].Trim();
                    if(string.IsNullOrEmpty(extensions[i]))
                    {
                        extensions.RemoveAt(i);
                        i--;
                    }
                }

                if (extensions.Count > 0)
                    mostViewedWebPart.Extensions = extensions.ToArray();
                else
                    mostViewedWebPart.Extensions = null;
            }
            else
                mostViewedWebPart.Extensions = null;

            return true;
        }

        public override void SyncChanges()
        {
            this.EnsureChildControls();
            var mostViewedWebPart = WebPartToEdit as MostViewedWebPart;

            if (mostViewedWebPart == null)
                return;

            //reset
            _tboxExtensions.Text = "";
    
            _ddlScope.SelectedValue = mostViewedWebPart.Scope.ToString();
            _ddlReturnCount.SelectedValue = mostViewedWebPart.ReturnCount.ToString();
            _ddlSpan.SelectedValue = mostViewedWebPart.SpanDays.ToString();
            _cboxIsUserQuery.Checked = mostViewedWebPart.IsUserQuery;

            // Extensions are joined with ", ", so ["pdf","docx"] shows "pdf, docx", which
            // ApplyChanges splits back into the same array.
            if (mostViewedWebPart.Extensions != null)
            {
                for (int i = 0; i < mostViewedWebPart.Extensions.Length; i++)
                {
                    if (i != 0)
                        _tboxExtensions.Text += ", ";

                    _tboxExtensions.Text += mostViewedWebPart.Extensions[i];
                }
            }
        }
    }
}
