/*
 * Hosts a dialog that edits one field value of a SharePoint list and hands the edited value back
 * to the opening page's script. On the first request ProcessQueryString copies the list URL, the
 * field's internal name and the starting value into view state. Every request, postbacks included,
 * then resolves the list through GetList, which splits the URL with GetWebUrl and GetListName and
 * opens the web kept in _web until OnUnload disposes it. OnLoad rebuilds an SPFieldRenderer for
 * the field on every request and gives it InitialValue only on the first. OkButton_Click validates
 * that renderer and registers a startup script that passes its escaped value to HandleOkClicked.
 */
using System;
using System.Text;

using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web.UI;


namespace Prisavel.SharePoint.Pages
{
    public class _FieldValueDialog : System.Web.UI.Page
    {
        protected Literal dialogTitle;
        protected ScriptLink ScriptLink1;
        protected ScriptLink ScriptLink2;
        protected FormDigest FormDigest1;
        protected System.Web.UI.WebControls.Image queryBuilderIcon;
        protected Literal dialogDescription;
        protected System.Web.UI.WebControls.Label lblColumnName;
        protected System.Web.UI.WebControls.Label lblColumnType;
        protected Panel pnlEditContainer;

        /// <summary>
        /// _csm and _type are set in the constructor and shared by two methods: OnInit uses them
        /// for the icon's web resource URL, and OkButton_Click uses them as the script manager and
        /// key type of the startup script.
        /// </summary>
        private ClientScriptManager _csm = null;
        private Type _type = null;
        private SPList _list = null;
        private SPWeb _web = null;
        private SPField _spField = null;

        /// <summary>
        /// Rebuilt in every OnLoad and read by OkButton_Click later in the same request, so the
        /// handler sees a renderer for the current field whenever that field was found.
        /// </summary>
        private Prisavel.SharePoint.WebControls.SPFieldRenderer _control = null;

        #region Properties
        /// <summary>
        /// Kept in view state rather than re-read from the query string, so postbacks keep the list
        /// URL, field name and starting value of the first request; each getter returns an empty
        /// string when nothing was stored.
        /// </summary>
        public string ListUrl
        {
            get
            {
                if (this.ViewState["ListUrl"] != null)
                    return (string)this.ViewState["ListUrl"];
                else
                    return string.Empty;
            }
            set
            {
                this.ViewState["ListUrl"] = value;
            }
        }
        public string EditField
        {
            get
            {
                if (this.ViewState["EditField"] != null)
                    return (string)this.ViewState["EditField"];
                else
                    return string.Empty;
            }
            set
            {
                this.ViewState["EditField"] = value;
            }
        }
        public string InitialValue
        {
            get
            {
                if (this.ViewState["InitialValue"] != null)
                    return (string)this.ViewState["InitialValue"];
                else
                    return string.Empty;
            }
            set
            {
                this.ViewState["InitialValue"] = value;
            }
        }
        #endregion

        public _FieldValueDialog()
        {

            _csm = this.Page.ClientScript;
            _type = typeof(_FieldValueDialog);
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            queryBuilderIcon.ImageUrl =  this.ResolveUrl(_csm.GetWebResourceUrl(_type,"Prisavel.SharePoint.Pages.Images.edit32.png"));

            dialogDescription.Text = "Use this page to edit a value for a List Field.";
            // The {0} placeholder is filled with the field title in OnLoad through string.Format.
            dialogTitle.Text = "Field Editor - {0}";
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            ((DialogMaster)Master).OkButton.Click += new EventHandler(OkButton_Click);

            if (IsPostBack)
            {
                // A postback must carry a valid form digest before the list is opened.
                if (!SPUtility.ValidateFormDigest())
                {
                    throw new SPException("Security Validation Failed");
                }

                _list = GetList(ListUrl);
                if (_list == null)
                    throw new SPException("List not found.");
            }
            else
            {
                ProcessQueryString();

                _list = GetList(ListUrl);
                if (_list == null)
                    throw new SPException("List not found.");
            }

            // The field is looked up by internal name, which comes from the field query string
            // parameter.
            _spField = _list.Fields.GetFieldByInternalName(EditField);

            if (_spField != null)
            {
                lblColumnName.Text = _spField.Title;
                lblColumnType.Text = _spField.TypeDisplayName;

                dialogTitle.Text = string.Format(dialogTitle.Text,_spField.Title);

                // The renderer is created and added to the panel on postbacks too, so
                // OkButton_Click has a control holding the user's input; InitialValue is assigned
                // only on the first request so it doesn't overwrite that input.
                _control = new Prisavel.SharePoint.WebControls.SPFieldRenderer();
                _control.Field = _spField;
                _control.List = _list;

                pnlEditContainer.Controls.Add(_control);

                if (!Page.IsPostBack)
                    _control.Value = InitialValue;
            }
            else
            {
                throw new Exception(string.Format("Field {0} could not be found.",EditField));
            }

        }

        // closes the web that GetList opened for the list
        protected override void OnUnload(EventArgs e)
        {
            if (_web != null)
                _web.Dispose();
            base.OnUnload(e);
        }

        private void ProcessQueryString()
        {
            string list = string.Empty;
            string edit = string.Empty;
            string value = string.Empty;
	
		    // The list parameter is required and throws when missing or empty; field and value
		    // fall back to an empty string.
		    if (string.IsNullOrEmpty( list = Request.QueryString["list"]))
                throw new SPException("List not found.");
            if (string.IsNullOrEmpty(edit = Request.QueryString["field"]))
                edit = string.Empty;
            if (string.IsNullOrEmpty(value = Request.QueryString["value"]))
                value = string.Empty;

            InitialValue = value;
            ListUrl = list;
		    EditField = edit;
        }

        private SPList GetList(string listUrl)
        {
            // Opens the web at the URL's parent path within the current site collection; the SPWeb
            // is kept in _web so OnUnload can dispose it.
            SPSite site = SPControl.GetContextSite(this.Context);
            string webUrl = GetWebUrl(listUrl);
            string listName = GetListName(listUrl);

            _web = site.OpenWeb(webUrl);
            return _web.Lists[listName];
        }

        /// <summary>
        /// Drops a trailing slash and then the last segment: "/sites/a/Tasks/" gives "/sites/a",
        /// and a URL with no slash gives an empty string.
        /// </summary>
        private string GetWebUrl(string listUrl)
        {
            string webUrl = string.Empty;
            int pos;


            listUrl = listUrl.TrimEnd('/');
            pos = listUrl.LastIndexOf("/");
            if (pos > -1)
                webUrl = listUrl.Substring(0, pos);

            return webUrl.TrimEnd('/');
        }
        /// <summary>
        /// Trims slashes at both ends and returns the last segment: "/sites/a/Tasks/" gives
        /// "Tasks", while "Tasks" is returned as it is.
        /// </summary>
        private string GetListName(string listUrl)
        {
            string listName = string.Empty;
            int pos;

            listUrl = listUrl.Trim('/');
            pos = listUrl.LastIndexOf("/");
            if (pos > -1)
                listName = listUrl.Substring(pos + 1, listUrl.Length - pos - 1);
            else
                listName = listUrl;


            return listName;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            _control.Validate();
            if (!_control.IsValid)
                return;
   
            string val = _control.Value;

            // Escapes backslash, single quote, CR, LF and "</" so the value fits inside the
            // single-quoted JavaScript string below and can't end the script block early; for
            // example a'b becomes a\'b. Backslashes are replaced first so the backslashes added by
            // the later replacements aren't doubled again.
            if (!string.IsNullOrEmpty(val))
                val = val.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n").Replace("</", "<\\/");
            else
                val = string.Empty;

            StringBuilder html = new StringBuilder();

            html.AppendLine("<script type=\"text/javascript\" Language=\"javascript\">");

            html.AppendLine("HandleOkClicked('" + val + "');");

            html.AppendLine("</script>");

            // The type and key pair registers this script once; it runs when the response loads
            // and calls HandleOkClicked with the value.
            _csm.RegisterStartupScript(_type, "FieldEditSetOk", html.ToString());

        }
    }
}
