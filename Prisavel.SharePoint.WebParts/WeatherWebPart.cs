/*
 * Shows a weather forecast fetched over HTTP from a remote service and formatted by an XSLT held
 * in the project resources. The location code is kept in Locale in view state. On the first
 * request it is derived from the user's WorkZip profile property when AutoLocate is on, or from
 * the Zip default otherwise. After that, the Search button replaces it with the result of a
 * location search. Render requests the forecast for the current Locale on every request and
 * transforms the XML response straight into the page output.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Net;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.XPath;
using System.Security.Principal;
using System.IO;
using System.DirectoryServices;
using System.Xml.Xsl;
using System.Linq;
using System.Web;
namespace Prisavel.SharePoint.WebParts
{
    [Guid("78d71219-4044-4979-8aad-35f177b7b0b2")]
    public class WeatherWebPart : WebPart
    {


        /// <summary>
        /// Fallbacks used when view state holds no value; AutoLocate defaults to on.
        /// </summary>
        const string DEFAULT_LOCALE = "USMO0787";
        const string DEFAULT_ZIP = "63131";
        const bool DEFAULT_AUTOLOCATE = true;

        /// <summary>
        /// Created in CreateChildControls; _trError shows the "Location could not be found." row.
        /// </summary>
        Table _tbl = null;
        TableRow _trError = null;
        TextBox _tboxSearch = null;
        Button _btnSearch = null;

        public WeatherWebPart()
        {

        }



        /// <summary>
        /// The getter falls back to the defaults when view state has no entry, and values persist
        /// across postbacks.
        /// </summary>
        public bool AutoLocate
        {
            get
            {
                if (ViewState["AutoLocate"] != null)
                    return (bool)ViewState["AutoLocate"];
                else
                    return DEFAULT_AUTOLOCATE;
            }
            set
            {
                ViewState["AutoLocate"] = value;
            }
        }

        public string Locale
        {
            get
            {
                // Stored under the view state key "Local".
                if (ViewState["Local"] != null)
                    return (string)ViewState["Local"];
                else
                    return DEFAULT_LOCALE;
            }
            set
            {
                ViewState["Local"] = value;
            }
        }

        public string Zip
        {
            get
            {
                if (ViewState["Zip"] != null)
                    return (string)ViewState["Zip"];
                else
                    return DEFAULT_ZIP;
            }
            set
            {
                ViewState["Zip"] = value;
            }
        }

        protected override void CreateChildControls()
        {
            _tbl = new Table();
            _tbl.Style[HtmlTextWriterStyle.MarginTop] = "10px";
            _tbl.Style[HtmlTextWriterStyle.Width] = "100%";

            TableRow tr = new TableRow();
            _tbl.Rows.Add(tr);

            TableCell tcLabel = new TableCell();
            tcLabel.Text = "Enter Location ";
            tr.Cells.Add(tcLabel);

            TableCell tcTextRow = new TableCell();
            tr.Cells.Add(tcTextRow);

            TableCell tcBtnRow = new TableCell();
            tr.Cells.Add(tcBtnRow);

            _trError = new TableRow();
            // Hidden until a failed search makes it visible.
            _trError.Visible = false;
            _tbl.Rows.Add(_trError);

            TableCell tcErrorCell = new TableCell();
            tcErrorCell.ColumnSpan = 3;
            tcErrorCell.Style[HtmlTextWriterStyle.Color] = "red";
            tcErrorCell.Style[HtmlTextWriterStyle.TextAlign] = "left";
            tcErrorCell.Text = "Location could not be found.";
            _trError.Cells.Add(tcErrorCell);


            _tboxSearch = new TextBox();
            _tboxSearch.ID = "tboxZip";
            _tboxSearch.Width = 150;
            tcTextRow.Controls.Add(_tboxSearch);

            _btnSearch = new Button();
            _btnSearch.ID = "btnSearch";
            _btnSearch.Text = "Search";
            _btnSearch.Click += new EventHandler(_btnSearch_Click);
            tcBtnRow.Controls.Add(_btnSearch);

            Controls.Add(_tbl);
            
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Ensures _trError exists before it is used below and in the click handler.
            EnsureChildControls();

            // On the first request, Zip takes the user's WorkZip if one is found; on postbacks the
            // stored values stay.
            if (!Page.IsPostBack && AutoLocate)
                SetUserLocation();

            // Runs after SetUserLocation so that the lookup uses the updated Zip.
            if (!Page.IsPostBack)
                Locale = GetLocaleByUserInfo();

            base.OnLoad(e);
            // The reset runs in Load, which comes before postback events such as the button click,
            // so the error row shows only when this request's search fails.
            _trError.Visible = false;
        }

        private void _btnSearch_Click(object sender, EventArgs e)
        {
            try
            {
                // Blank input leaves Locale unchanged; on a failed lookup Locale is also kept and
                // the error row is shown.
                if (!string.IsNullOrEmpty(_tboxSearch.Text.Trim()))
                    Locale = GetLocale(_tboxSearch.Text.Trim());
            }
            catch
            {
                _trError.Visible = true;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            try
            {
                // The forecast is requested for the current Locale with current conditions and
                // seven forecast days.
                string url = string.Format("http://xoap.weather.com/weather/local/{0}?link=xoap&cc=*&dayf=7", Locale);
                HttpWebRequest weatherServiceRequest = (HttpWebRequest)WebRequest.Create(url);
                // Timeout is in milliseconds, five seconds here.
                weatherServiceRequest.Timeout = 5000;


                WebResponse result = weatherServiceRequest.GetResponse();
                using (Stream responseStream = result.GetResponseStream())
                using (StringReader sr = new StringReader(Prisavel.SharePoint.WebParts.Properties.Resources.RSSWeather))
                using (XmlTextReader resultReader = new XmlTextReader(sr))
                {
                    //Load the XSL transform
                    XslCompiledTransform transform = new XslCompiledTransform();
                    // The stylesheet comes from the RSSWeather resource string, not from the
                    // response.
                    transform.Load(resultReader);

                    //Load the resulting XML into the textwriter
                    using (XmlTextReader reader = new XmlTextReader(responseStream))
                    {
                        // A null resolver stops the reader from fetching external entities or DTDs
                        // named in the response.
                        reader.XmlResolver = null;
                        XmlWriterSettings writerSettings = new XmlWriterSettings();
                        writerSettings.CheckCharacters = false;
                        // Fragment conformance lets the transform output several top-level nodes
                        // into the middle of the page.
                        writerSettings.ConformanceLevel = ConformanceLevel.Fragment;

                        using (XmlWriter w = XmlWriter.Create(writer, writerSettings))
                        {
                            transform.Transform(reader, w);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a timeout, bad XML or a transform error, shows only the
                // message text in place of the forecast.
                writer.Write(ex.Message);
            }
            base.Render(writer);
        }

        /// <summary>
        /// Reads the WorkZip property of the current user's item in the site user info list and
        /// returns true when that item exists, even if WorkZip is empty. Errors reset Zip to the
        /// default and return false.
        /// </summary>
        private bool SetUserLocation()
        {
            try
            {
                SPWeb web = SPContext.Current.Web;
                SPUser user = web.SiteUsers[web.CurrentUser.LoginName];
                SPList oList = web.SiteUserInfoList;
                SPListItem oListItem = oList.Items.GetItemById(user.ID);
                if (oListItem != null)
                {
                    string temp = oListItem.Properties["WorkZip"] as string;
                    if (!string.IsNullOrEmpty(temp))
                        Zip = temp;
                    return true;
                }
            }
            catch
            {
                Zip = DEFAULT_ZIP;
            }

            return false;
        }

        /// <summary>
        /// Returns the first value of a directory search result property as a string, or empty when
        /// the property is absent.
        /// </summary>
        private string GetProperty(SearchResult searchResult, string propertyName)
        {
            if (searchResult.Properties.Contains(propertyName))
            {
                return searchResult.Properties[propertyName][0].ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Falls back to the current Locale when the search for Zip fails.
        /// </summary>
        private string GetLocaleByUserInfo()
        {
            try
            {
                return GetLocale(Zip);

            }
            catch { return Locale; }


        }

        /// <summary>
        /// Queries the service's location search and returns a location code; network, parse or
        /// shape errors propagate to the caller.
        /// </summary>
        private string GetLocale(string where)
        {
            string url = @"http://xoap.weather.com/search/search?where=" + HttpUtility.UrlEncode(where);
            HttpWebRequest weatherServiceRequest = (HttpWebRequest)WebRequest.Create(url);
            weatherServiceRequest.Timeout = 5000;

            WebResponse result = weatherServiceRequest.GetResponse();
            using (Stream responseStream = result.GetResponseStream())
            {
                XmlTextReader xmlReader = new XmlTextReader(responseStream);
                xmlReader.XmlResolver = null;
                XmlDocument tempDoc = new XmlDocument();
                tempDoc.Load(xmlReader);

                // The document's last child is taken as the root element; the value is the first
                // attribute of its first child, so only the first match is used.
                return tempDoc.DocumentElement.ParentNode.LastChild.FirstChild.Attributes[0].Value;
            }
        }

    }
}
