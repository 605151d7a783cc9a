// Stand-in for SharePoint: the web part base classes of Microsoft.SharePoint.WebPartPages.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private ContentDirection _direction = ContentDirection.NotSet;

        /// <summary>Kept here: Mono's WebPart does not implement it.</summary>
        public override ContentDirection Direction
        {
            get { return _direction; }
            set { _direction = value; }
        }
    }

    public enum ViewType
    {
        None = 0,
        Html = 1,
        Grid = 2,
        Calendar = 3,
        Recurrence = 4,
        Chart = 5,
        Gantt = 6
    }

    /// <summary>Shows a list's items as a table: the ViewFields, Query and RowLimit of its ListViewXml.</summary>
    public class ListViewWebPart : WebPart
    {
        private ViewType _viewType;
        private Guid _webId;
        private string _listName;
        private string _listViewXml;

        public ViewType ViewType
        {
            get { return _viewType; }
            set { _viewType = value; }
        }

        public Guid WebId
        {
            get { return _webId; }
            set { _webId = value; }
        }

        /// <summary>The list's ID, as {GUID}.</summary>
        public string ListName
        {
            get { return _listName; }
            set { _listName = value; }
        }

        public string ListViewXml
        {
            get { return _listViewXml; }
            set { _listViewXml = value; }
        }

        public string GetDesignTimeHeader()
        {
            return string.Empty;
        }

        public string GetDesignTimeHtml()
        {
            return RenderItems();
        }

        public string GetDesignTimeFooter()
        {
            return string.Empty;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(RenderItems());
        }

        /// <summary>
        /// The stub writes a bare table of the view fields' titles and values, without the toolbar,
        /// sorting, paging or per-type field rendering of SharePoint's list view.
        /// </summary>
        private string RenderItems()
        {
            SPWeb web = SPContext.Current.Site.OpenWeb(_webId);
            SPList list = web.Lists[new Guid(_listName)];
            XmlDocument view = new XmlDocument();
            view.LoadXml(_listViewXml);
            SPQuery query = new SPQuery();
            XmlNode q = view.DocumentElement.SelectSingleNode("Query");
            XmlNode fields = view.DocumentElement.SelectSingleNode("ViewFields");
            XmlNode rowLimit = view.DocumentElement.SelectSingleNode("RowLimit");
            query.Query = q == null ? string.Empty : q.InnerXml;
            query.ViewFields = fields == null ? string.Empty : fields.InnerXml;
            query.RowLimit = rowLimit == null || rowLimit.InnerText.Length == 0 ? 0u : uint.Parse(rowLimit.InnerText, CultureInfo.InvariantCulture);
            // The scope is fixed to Recursive, so items in folders are listed whatever Scope the
            // view itself names, unlike SharePoint, which follows the view's setting.
            query.ViewAttributes = "Scope=\"Recursive\"";
            string[] names = fields == null ? new string[0] : fields.SelectNodes("FieldRef").Cast<XmlElement>().Select(f => f.GetAttribute("Name")).ToArray();

            StringBuilder html = new StringBuilder("<table class=\"ms-listviewtable\" cellpadding=\"1\" cellspacing=\"0\" border=\"0\"><tr class=\"ms-viewheadertr\">");
            foreach (string name in names)
                html.AppendFormat("<th class=\"ms-vh2\">{0}</th>", HttpUtility.HtmlEncode(list.Fields.GetField(name).Title));
            html.Append("</tr>");
            foreach (SPListItem item in list.GetItems(query))
            {
                html.Append("<tr class=\"ms-itmhover\">");
                foreach (string name in names)
                {
                    object value = item[name];
                    string text = value is DateTime ? ((DateTime)value).ToString("d", CultureInfo.CurrentCulture) : Convert.ToString(value, CultureInfo.CurrentCulture);
                    html.AppendFormat("<td class=\"ms-vb2\">{0}</td>", HttpUtility.HtmlEncode(text));
                }
                html.Append("</tr>");
            }
            html.Append("</table>");
            return html.ToString();
        }
    }
}
