/*
 * Shows the results of a query received over a web part connection. SetQueryData stores the
 * incoming ListQueryData in ViewState and calls ExecuteQuery. ExecuteQuery builds a list view web
 * part for the stored web and list and adds it as a child. GetListViewXml fills a view template
 * from the assembly's resources with details of the list's default view and with the query's view
 * fields, CAML query and page size.
 */
using System;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prisavel.SharePoint.WebParts.Properties;
using System.Web.UI.WebControls;

namespace Prisavel.SharePoint.WebParts
{
    [Guid("90f70852-4944-4979-8bad-35f177b7bbbb")]
    [XmlRoot(Namespace = "ListQueryResultsWebPart")]
    public class ListQueryResultsWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {

        #region Members

        private const string DEFAULT_XSLT = "";

        ListViewWebPart _listView = null;

        #endregion

        #region Constructor

        public ListQueryResultsWebPart()
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Kept in ViewState, which needs ListQueryData to be serializable; null until a provider
        /// sends data.
        /// </summary>
        public ListQueryData CurrentQuery
        {
            get { return (ListQueryData)ViewState["CurrentQuery"]; }
            set { ViewState["CurrentQuery"] = value; }
        }

        #endregion

        #region Connections

        [ConnectionConsumer("List Query Consumer", "listQueryProvider")]
        public void SetQueryData(ListQueryData data)
        {
            // Each call adds a new list view; null data is stored as null and adds nothing.
            CurrentQuery = data;

            ExecuteQuery();
        }

        #endregion

        private void ExecuteQuery()
        {
            EnsureChildControls();
            ListQueryData query = CurrentQuery;
            if (query != null)
            {
                _listView = new Microsoft.SharePoint.WebPartPages.ListViewWebPart();
                _listView.ID = "listView";
                _listView.ChromeType = PartChromeType.Default;
                _listView.ChromeState = PartChromeState.Normal;
                _listView.ViewType = (ViewType)2;
                _listView.WebId = query.WebId;
                // The list id is passed as an upper-case GUID wrapped in braces.
                _listView.ListName = query.ListId.ToString("B").ToUpper();                

                _listView.ListViewXml = GetListViewXml(query, query.Query, query.ViewFields);

                _listView.GetDesignTimeHeader();
                _listView.GetDesignTimeHtml();
                _listView.GetDesignTimeFooter();

                Controls.Add(_listView);
            }
        }

        private string GetListViewXml(ListQueryData data, string query, string viewFields)
        {
            SPSite site = Microsoft.SharePoint.WebControls.SPControl.GetContextSite(Context);

            // The web is opened by id from the current site and disposed when the block ends; the
            // list is then found in it by its id.
            using (SPWeb web = site.OpenWeb(data.WebId))
            {
                SPList list = web.Lists[data.ListId];

                string viewXml = Resources.ListView;

                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(viewXml);

                xDoc.DocumentElement.SetAttribute("Name", list.DefaultView.ID.ToString() );
                xDoc.DocumentElement.SetAttribute("DisplayName", "Search View");
                xDoc.DocumentElement.SetAttribute("Url", list.DefaultView.Url);
                xDoc.DocumentElement.SetAttribute("ImageUrl", list.ImageUrl);


                // The template must hold ViewFields, Query and RowLimit elements under its root.
                // The strings are set as inner XML, so they must be well-formed CAML fragments.
                XmlElement viewFieldsElement = (XmlElement)xDoc.DocumentElement.SelectSingleNode("ViewFields");
                viewFieldsElement.InnerXml = viewFields;

                XmlElement queryElement = (XmlElement)xDoc.DocumentElement.SelectSingleNode("Query");
                queryElement.InnerXml = query;

                XmlElement rowLimitElement = (XmlElement)xDoc.DocumentElement.SelectSingleNode("RowLimit");
                // A page size of 20 makes the row limit "20".
                rowLimitElement.InnerText = data.PageSize.ToString();

                return xDoc.InnerXml;
            }
        }
    }
}
