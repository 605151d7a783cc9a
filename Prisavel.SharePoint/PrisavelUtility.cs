/*
 * Static helpers for SharePoint pages and lists. They build the scheme, host and port base URL of
 * a request or site collection, run a recursive CAML query against a list, render XML through an
 * XSLT stylesheet into an html-wrapped string, and compute absolute URLs for a list's default
 * view, image, root folder and edit form. GetFullListUrls uses GetServerUrl(SPSite) to turn the
 * server-relative default view URL into an absolute one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Reflection;
using System.Web.UI;

namespace Prisavel.SharePoint
{
    public static class PrisavelUtility
    {
        public static string GetServerUrl(HttpRequest request)
        {
            string port = request.ServerVariables["SERVER_PORT"];
            if (port == null || port == "80" || port == "443")
                port = "";
            else
                port = ":" + port;

            string protocol = request.ServerVariables["SERVER_PORT_SECURE"];
            if (protocol == null || protocol == "0")
                protocol = "http://";
            else
                protocol = "https://";

            return (protocol + request.ServerVariables["SERVER_NAME"] + port + request.ApplicationPath).TrimEnd('/');
        }

        /// <summary>
        /// An empty or whitespace query leaves SPQuery's default, which returns all items. The
        /// Recursive scope includes items inside folders, and rowLimit caps how many rows come
        /// back.
        /// </summary>
        public static SPListItemCollection ExecuteQuery(SPList list, string query, string viewFields, uint rowLimit)
        {
            SPQuery oQuery = new SPQuery();
            if (query != null)
                query = query.Trim();
            
            if (viewFields != null)
                viewFields = viewFields.Trim();
    
            if (!string.IsNullOrEmpty(query))
                oQuery.Query = query;

            oQuery.IncludeAttachmentUrls = true;
            oQuery.ViewFields = viewFields;
            oQuery.ViewAttributes = "Scope=\"Recursive\"";
            oQuery.RowLimit = rowLimit;

            return list.GetItems(oQuery);
        }

        /// <summary>
        /// The StringWriter appends into htmlString, so the transform output lands between the
        /// opening and closing html tags. Null resolvers stop both readers from fetching external
        /// resources. Fragment conformance allows output with several top-level nodes, and
        /// CheckCharacters false lets characters that are invalid in XML pass through unchanged.
        /// </summary>
        public static string RenderHtml(string strXml, XsltArgumentList argList, string strXsl)
        {
            StringBuilder htmlString = new StringBuilder();
            htmlString.Append("<html>");

            using (TextWriter htmlTextWriter = new StringWriter(htmlString))
            {
                using (HtmlTextWriter htmlWriter = new HtmlTextWriter(htmlTextWriter))
                using (TextReader stylesheetReader = new StringReader(strXsl))
                using (XmlTextReader stylesheetXmlReader = new XmlTextReader(stylesheetReader))
                using (TextReader xmlReader = new StringReader(strXml))
                using (XmlTextReader theXmlReader = new XmlTextReader(xmlReader))
                {
                    stylesheetXmlReader.XmlResolver = null;
                    theXmlReader.XmlResolver = null;

                    XslCompiledTransform myXslTrans = new XslCompiledTransform();
                    myXslTrans.Load(stylesheetXmlReader);

                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.CheckCharacters = false;
                    settings.ConformanceLevel = ConformanceLevel.Fragment;

                    using (XmlWriter writer = XmlWriter.Create(htmlWriter, settings))
                    {
                        myXslTrans.Transform(theXmlReader, argList, writer);
                    }
                }

                // Flushing before the closing tag is appended makes sure any buffered output comes
                // before it.
                htmlTextWriter.Flush();
            }

            htmlString.Append("</html>");
            return htmlString.ToString();
        }

        public static void GetFullListUrls(SPList list, out string defaultViewUrl, out string imageUrl, out string url, out string editFormUrl, out string siteUrl)
        {
            // This overload takes the site and web from the list's parent web.
            SPWeb web = list.ParentWeb;
            GetFullListUrls(web.Site, web, list, out defaultViewUrl, out imageUrl, out url, out editFormUrl, out siteUrl);
        }

        public static void GetFullListUrls(SPSite site, SPWeb web, SPList list, out string defaultViewUrl, out string imageUrl, out string url, out string editFormUrl, out string siteUrl)
        {
            string serverUrl = string.Empty;

            // get list views
            defaultViewUrl = list.DefaultViewUrl;
            // The server URL has no trailing slash, and defaultViewUrl is server-relative with a
            // leading slash, so the two join cleanly at the end.
            serverUrl = GetServerUrl(site);

            // get site's url
            siteUrl = web.Url;
            // create an image url
            imageUrl = siteUrl + list.ImageUrl;

            // construct list's url
            url = siteUrl + "/" + list.RootFolder.Url.Replace(" ", "%20");

            // create a new item's form url
            editFormUrl = siteUrl + @"/";

            // lets get non public EditFormUrl property and get its value from our list object
            PropertyInfo pi = typeof(SPList).GetProperty("EditFormUrl", BindingFlags.NonPublic | BindingFlags.Instance);
            // EditFormUrl is a non-public SPList property and is read by reflection; spaces are
            // encoded as %20, the only escaping done here.
            editFormUrl = editFormUrl + pi.GetValue(list, null).ToString().Replace(" ", "%20");

            if (list.BaseTemplate == SPListTemplateType.UserInformation) // user list
            {
                // special case for User Information List, link to people.aspx
                if (web.ServerRelativeUrl != "/")
                    defaultViewUrl = web.ServerRelativeUrl + @"/_layouts/people.aspx";
                else
                    defaultViewUrl = web.ServerRelativeUrl + @"_layouts/people.aspx";
            }

            defaultViewUrl = serverUrl + defaultViewUrl.Replace(" ", "%20");
        }

        public static string GetServerUrl(SPSite site)
        {
            // Port is numeric, so ToString never yields null here. Omission depends only on the
            // number, which means http on 443 also drops the port.
            string port = site.Port.ToString();
            if (port == null || port == "80" || port == "443")
                port = "";
            else
                port = ":" + port;

            string protocol = site.Protocol + @"//";

            return (protocol + site.HostName + port).TrimEnd('/');
        }

    }
}
