// Stand-in for SharePoint: the layouts page base, the dialog master page and the small page controls the
// project's pages use, rendered plainly.
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>The base of pages under /_layouts/: the context's site and web, and the rights the page asks for.</summary>
    public class LayoutsPageBase : Page
    {
        private object _pageTarget;

        protected virtual SPBasePermissions RightsRequired
        {
            get { return SPBasePermissions.EmptyMask; }
        }

        public SPWeb Web
        {
            get { return SPContext.Current.Web; }
        }

        /// <summary>The object whose rights the page checks.</summary>
        protected object PageTarget
        {
            get { return _pageTarget; }
            set { _pageTarget = value; }
        }

        protected override void OnPreRender(EventArgs e)
        {
            SPList list = _pageTarget as SPList;
            if (list != null && !list.DoesUserHavePermissions(RightsRequired))
                throw new SPException("Access denied.");
            base.OnPreRender(e);
        }
    }

    /// <summary>The code-behind of dialog.master: the dialog's OK and Cancel buttons.</summary>
    public class DialogMaster : MasterPage
    {
        protected Button OkButtonControl;

        public Button OkButton
        {
            get { return OkButtonControl; }
        }
    }

    /// <summary>Writes its text HTML-encoded.</summary>
    public class EncodedLiteral : Literal
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(HttpUtility.HtmlEncode(Text));
        }
    }

    /// <summary>Writes its FormatText with its child controls' output as the format's arguments.</summary>
    [ParseChildren(false)]
    public class FormattedString : Control
    {
        private string _formatText = string.Empty;

        public string FormatText
        {
            get { return _formatText; }
            set { _formatText = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            System.Collections.Generic.List<object> args = new System.Collections.Generic.List<object>();
            foreach (Control child in Controls)
            {
                if (child is LiteralControl && ((LiteralControl)child).Text.Trim().Length == 0)
                    continue;
                using (System.IO.StringWriter text = new System.IO.StringWriter())
                {
                    child.RenderControl(new HtmlTextWriter(text));
                    args.Add(text.ToString());
                }
            }
            writer.Write(_formatText, args.ToArray());
        }
    }

    /// <summary>A script include of a file under /_layouts/.</summary>
    public class ScriptLink : Control
    {
        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(_name))
                writer.Write("<script type=\"text/javascript\" src=\"{0}\"></script>", ResolveUrl(_name.StartsWith("/") || _name.StartsWith("~") ? _name : "~/_layouts/" + _name));
        }
    }

    /// <summary>The form digest: a hidden field with a value tied to the session's form.</summary>
    public class FormDigest : Control
    {
        internal const string FieldName = "__REQUESTDIGEST";

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", FieldName, Digest);
        }

        internal static string Digest
        {
            get { return SPContext.Current.Web.ID.ToString("N"); }
        }
    }
}
