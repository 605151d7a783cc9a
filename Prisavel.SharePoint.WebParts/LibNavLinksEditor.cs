/*
 * Provides the edit-mode panel for the links of a LibraryNavigationWebPart. The link list lives as
 * a string in a hidden text box that client script edits, shown next to HTML taken from a
 * resource. SyncChanges copies the web part's LinksConfiguration into the box, and ApplyChanges
 * copies the box back, so the server stores whatever string the script left there. OnInit builds
 * both controls and CreateChildControls adds them. OnLoad fills the HTML template with client IDs
 * and image URLs, and OnPreRender registers the scripts plus a startup call that hands the box and
 * editor IDs to LPNW_InitConfiguration.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.Drawing.Design;
using System.Web;

namespace Prisavel.SharePoint.WebParts
{
    /// <summary>
    /// web part editor class.
    /// </summary>
    public class LibNavLinksEditor : EditorPart
    {
        /// <summary>
        /// Holds the links configuration string; it posts back with the form so ApplyChanges can
        /// read what the client script wrote into it.
        /// </summary>
        private TextBox _tboxViewState;
        private Literal _litHtml;
        private string _startUpScriptName;

        /// <summary>
        /// Initializes a new instance of the <see cref="LibNavLinksEditor"/> class.
        /// </summary>
        /// <param name="webPartId">The web part id.</param>
        public LibNavLinksEditor(string webPartId)
        {
            // Suffixing the web part ID gives each web part's editor a distinct ID, and so a
            // distinct startup script key derived from it.
            this.ID = webPartId + "_LibNavLinksEditor";
            _startUpScriptName = this.ID + "_Init";
        }

        protected override void OnInit(EventArgs e)
        {
            // Create the text box and controls.
            _tboxViewState = new TextBox();
            _tboxViewState.ID = "lnwpEditorViewState";
            // Setting both visibility and display hides the box and takes no layout space, while
            // its value still posts back.
            _tboxViewState.Style[HtmlTextWriterStyle.Visibility] = "hidden";
            _tboxViewState.Style[HtmlTextWriterStyle.Display] = "none";

            _litHtml = new Literal();
            // The resource text is a composite format string filled in OnLoad; it must use
            // placeholders {0} to {7} and double any literal braces, or string.Format throws.
            _litHtml.Text = Properties.Resources.LibraryNavigation;

            this.Style[HtmlTextWriterStyle.TextAlign] = "left";

            base.OnInit(e);
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            this.Controls.Add(_tboxViewState);
            this.Controls.Add(_litHtml);
        }

        protected override void OnLoad(EventArgs e)
        {
            ClientScriptManager cs = Page.ClientScript;
            Type type = GetType();
            string addUrl = cs.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.Add.png");
            string removeUrl = cs.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.Remove.png");
            string upUrl = cs.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.ArrowUp.png");
            string downUrl = cs.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.ArrowDown.png");
            string editUrl = cs.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.Edit.png");
            string webUrl = Microsoft.SharePoint.SPContext.Current.Web.ServerRelativeUrl.Replace("/", @"\u002f");
            EnsureChildControls();
            // Argument order fixes what each placeholder means: {0} editor client ID, {1} hidden
            // box client ID, {2} to {6} the add, remove, up, down and edit image URLs, {7} the
            // escaped web URL.
            _litHtml.Text = string.Format(_litHtml.Text, this.ClientID,
                _tboxViewState.ClientID, addUrl, removeUrl, upUrl, downUrl, editUrl, 
                webUrl);

            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            ClientScriptManager cs = Page.ClientScript;
            Type type = GetType();

            if (!cs.IsClientScriptIncludeRegistered("Prisavel.SharePoint.WebParts.JS.Utility.js"))
            {
                string scriptUrl = cs.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.JS.Utility.js");
                cs.RegisterClientScriptInclude(type, "Prisavel.SharePoint.WebParts.JS.Utility.js", this.ResolveClientUrl(scriptUrl));
            }

            // The picker and query builder scripts are loaded from the SharePoint layouts folder
            // for locale 1033, not from embedded resources.
            if (!cs.IsClientScriptIncludeRegistered("PickerTreeDialog"))
            {
                string scriptUrl = "/_layouts/1033/PickerTreeDialog.js";
                cs.RegisterClientScriptInclude(type, "PickerTreeDialog", scriptUrl);
            }

            if (!cs.IsClientScriptIncludeRegistered("QueryBuilderDialog"))
            {
                string scriptUrl = "/_layouts/1033/QueryBuilder.js";
                cs.RegisterClientScriptInclude(type, "QueryBuilderDialog", scriptUrl);
            }

            if (!cs.IsStartupScriptRegistered(_startUpScriptName))
            {
                cs.RegisterStartupScript(type, _startUpScriptName, GenerateStartScript());
            }

            base.OnPreRender(e);
        }

        /// <summary>
        /// Generates the start script.
        /// </summary>
        private string GenerateStartScript()
        {
            string script = @"
<script type=""text/javascript"">
LPNW_InitConfiguration('{0}', '{1}');
</script>";
            // {0} is the hidden box's client ID and {1} the editor's, so the init script can
            // locate both elements.
            return string.Format(script, this._tboxViewState.ClientID, this.ClientID);
        }

        /// <summary>
        /// Save changes to the web part.
        /// </summary>
        public override bool ApplyChanges()
        {
            EnsureChildControls();

            // If the edited part is not a LibraryNavigationWebPart, nothing is saved, but true is
            // still returned.
            LibraryNavigationWebPart webPart = WebPartToEdit as LibraryNavigationWebPart;
            if (webPart != null)
                webPart.LinksConfiguration = _tboxViewState.Text;
            return true;
        }

        /// <summary>
        /// Reflect the changes in the custom editor.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();

            LibraryNavigationWebPart webPart = WebPartToEdit as LibraryNavigationWebPart;
            // Without a LibraryNavigationWebPart the box starts with an empty Links element, the
            // root name that LibNavLinkCollection serializes to.
            if (webPart == null)
                _tboxViewState.Text = "<Links></Links>";
            else
                _tboxViewState.Text = webPart.LinksConfiguration;
        }
    }
}
