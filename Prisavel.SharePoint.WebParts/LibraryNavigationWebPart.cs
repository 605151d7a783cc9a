/*
 * Builds a navigation bar in which each configured link points to a SharePoint list and opens a
 * dropdown menu of that list's items. OnLoad deserializes LinksConfiguration and turns each entry
 * into a NavLink through GetNavLink, which opens the web, queries the list and builds the
 * sub-links. OnPreRender registers the embedded script and stylesheet. Render writes the bar
 * table, collects the hidden menu markup in a StringBuilder, and writes that markup after the
 * table. A failure for one link becomes an error entry shown in that link's menu, while a failure
 * to deserialize the whole configuration replaces the entire output with the error text.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Security.Permissions;
using System.ComponentModel;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.DirectoryServices;
using Prisavel.Serialization;
using System.Web;

namespace Prisavel.SharePoint.WebParts
{
    [Guid("89f69852-4044-4979-8aad-35f177b7b0b2")]
    [XmlRoot(Namespace = "LibraryNavigationWebPart")]
    public class LibraryNavigationWebPart : Microsoft.SharePoint.WebPartPages.WebPart, IWebEditable
    {
        /// <summary>
        /// One entry per configured link, built in OnLoad and read in Render; an entry with
        /// ErrorMessage set shows that message instead of sub-links.
        /// </summary>
        List<NavLink> _mainLinks;
        /// <summary>
        /// Set only when the configuration as a whole cannot be deserialized; when it is non-empty,
        /// Render writes nothing but this text.
        /// </summary>
        string _errorMessage;
        string _linksConfiguration;

        public LibraryNavigationWebPart()
        {
        }

        /// <summary>
        /// Serialized LibNavLinkCollection text that GenericSerializer reads in OnLoad; it is
        /// stored per part for all users and hidden from the default property grid, so it is edited
        /// through the editor returned by CreateEditorParts.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [System.ComponentModel.Browsable(false)]
        public string LinksConfiguration
        {
            get { return _linksConfiguration; }
            set { _linksConfiguration = value; }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Rebuilt on every load; a null or empty configuration leaves _mainLinks empty, so the
            // bar shows only the part's Title between the caps.
            _mainLinks = new List<NavLink>();
            _errorMessage = null;

            if (!string.IsNullOrEmpty(LinksConfiguration))
            {
                try
                {
                    var links = GenericSerializer.Deserialize<LibNavLinkCollection>(LinksConfiguration);
                    foreach (LibNavLink link in links)
                    {
                        // A failure for one link is caught here so the remaining links still
                        // render; the failed link keeps its title and carries the exception text
                        // as its error.
                        try
                        {
                            NavLink mainLink = GetNavLink(link);
                            if (mainLink != null)
                                _mainLinks.Add(mainLink);
                        }
                        catch (Exception ex)
                        {       
                            NavLink mainLink = new NavLink();
                            mainLink.Title = link.Title;
                            mainLink.ErrorMessage = ex.ToString();

                            _mainLinks.Add(mainLink);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error text joins the exception, a heading and the raw configuration
                    // string, so the stored text can be read on the page.
                    _errorMessage = ex.ToString() + Environment.NewLine + Environment.NewLine;
                    _errorMessage = _errorMessage + "Link Configuration" + Environment.NewLine;
                    _errorMessage += LinksConfiguration;
                }
            }

            base.OnLoad(e);
        }

        protected override void OnPreRender(EventArgs e)
        {
            ClientScriptManager clientScriptManager = Page.ClientScript;
            Type type = this.GetType();

            if (!clientScriptManager.IsClientScriptIncludeRegistered("Prisavel.SharePoint.WebParts.JS.LibraryNavigation.js"))
            {
                // GetWebResourceUrl gives a WebResource.axd URL for a resource embedded in this
                // type's assembly; the same pattern supplies the stylesheet and images below.
                string webResourceUrl = clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.JS.LibraryNavigation.js");
                clientScriptManager.RegisterClientScriptInclude(type, "Prisavel.SharePoint.WebParts.JS.LibraryNavigation.js", ResolveClientUrl(webResourceUrl));
            }

            // The stylesheet reaches the page as a link element in the master page head;
            // RegisterStyleSheet adds a new link on each call.
            RegisterStyleSheet(ResolveUrl(clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.CSS.LibraryNavigation.css")));

            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                // Encoding runs before the newlines are replaced, so the inserted br tags stay
                // markup while the error text is escaped.
                writer.Write(HttpUtility.HtmlEncode(_errorMessage).Replace("\n", "<br/>"));
                return;
            }

            ClientScriptManager clientScriptManager = Page.ClientScript;
            Type type = this.GetType();
            // Menu markup is gathered here and written after the bar table is closed, so the
            // absolutely positioned menu divs end up outside the table.
            var menus = new StringBuilder();

            string libNavLeftUrl = ResolveUrl(clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Left.jpg"));
            string libNavMidUrl = ResolveUrl(clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Mid.jpg"));
            string libNavRightUrl = ResolveUrl(clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Right.jpg"));
            string libNavOverUrl = ResolveUrl(clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Over.jpg"));
            string libNavSubItemMidUrl = ResolveUrl(clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_SubItem_Mid.jpg"));
            string libNavSubItemOverUrl = ResolveUrl(clientScriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_SubItem_Over.jpg"));

            // Only the hover images are preloaded, and the two names keep the two startup scripts
            // apart.
            RegisterPreloadImage("preload_libNavOver", libNavOverUrl);
            RegisterPreloadImage("preload_libNavSubItemOver", libNavSubItemOverUrl);

            // Layout: one row whose background is the middle image, a left cap cell, then a link
            // cell and a separator cell per link, a wide cell holding the part's Title, and a
            // right cap cell.
            writer.WriteLine("<div class=\"lnwp_Container\">");
            writer.WriteLine("<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");
            writer.WriteLine(string.Format("<tr style=\"background-image:url('{0}')\">", libNavMidUrl));
            writer.WriteLine("<td>");
            writer.WriteLine(string.Format("<div class=\"lnwp_LeftImage\" style=\"background-image:url('{0}')\" />", libNavLeftUrl));
            writer.WriteLine("</td>");

            foreach (var mainLink in _mainLinks)
            {
                // The GUIDs, with their dashes removed, make the container and table ids unique on
                // the page even when several instances are present; they change on every render.
                string menuDivId = "LPNW_Container_" + Guid.NewGuid().ToString().Replace("-", "");
                string menuId = "LPNW_Menu_" + Guid.NewGuid().ToString().Replace("-", "");

                // Mouseover swaps the cell background and passes the container id, table id, 0, -8
                // and the title to LPNW_MenuShowMenu. The title is JavaScript-encoded and then
                // attribute-encoded because it sits in a quoted string inside an attribute. A
                // click goes to the list's default view URL.
                writer.WriteLine(string.Format("<td style=\"cursor:pointer\" onclick=\"LPNW_NavigateTo('{5}');\" onmouseover=\"LPNW_SwapImage(this, '{0}');LPNW_MenuShowMenu(this, '{2}', '{3}',0,-8,'{4}');\" onmouseout=\"LPNW_SwapImage(this, '{1}');LPNW_MenuStartTimeout(10);\">",
                                               libNavOverUrl,
                                               libNavMidUrl,
                                               menuDivId,
                                               menuId,
                                               HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(mainLink.Title)),
                                               mainLink.Url));
                AppendCenteredText(writer, "&nbsp;" + HttpUtility.HtmlEncode(mainLink.Title) + "&nbsp;");
                writer.WriteLine("</td>");
                writer.WriteLine("<td>");
                AppendCenteredText(writer, "<span class=\"lnwp_Spacer\">|</span>");
                writer.WriteLine("</td>");

                // Each menu starts hidden at a fixed width of 200px; its table calls the same
                // timeout functions the top cell uses, on mouseover and mouseout.
                menus.AppendLine(string.Format("<div style=\"position:absolute;z-index:2;width:200px;display:none\" id=\"{0}\">", menuDivId));
                menus.AppendLine(string.Format("<table id=\"{0}\" class=\"lnwp_MenuTable\" onmouseout=\"LPNW_MenuStartTimeout(10);\" onmouseover=\"LPNW_MenuResetTimeout();\" cellpadding=\"0\" cellspacing=\"0\">", menuId));

                // An entry that failed in GetNavLink has no sub-links, so its menu holds one red
                // row with the error text instead.
                if (string.IsNullOrEmpty(mainLink.ErrorMessage))
                {
                 
                    foreach (var subLink in mainLink.SubLinks)
                    {
                        // Each sub-link row swaps between the sub-item images on hover and passes
                        // menuId to LPNW_MenuOverMenuItem; both the row click and the anchor lead
                        // to the item URL.
                        menus.AppendLine(string.Format("<tr style=\"background-image:url('{0}')\" onmouseover=\"LPNW_SwapImage(this, '{1}');LPNW_MenuOverMenuItem('{2}');\" onmouseout=\"LPNW_SwapImage(this,'{0}');\" >",
                                                          libNavSubItemMidUrl,
                                                          libNavSubItemOverUrl,
                                                          menuId));
                        menus.AppendLine(string.Format("<td nowrap=\"nowrap\" style=\"padding-left:4px;text-align:left;vertical-align:middle;height:20px;cursor:pointer;\" onclick=\"LPNW_NavigateTo('{0}');\">",
                                                          subLink.Url));
                        menus.AppendLine(string.Format("<a href=\"{0}\">", subLink.Url));
                        menus.AppendLine(HttpUtility.HtmlEncode(subLink.Title));
                        menus.AppendLine("</a>");
                        menus.AppendLine("</td>");
                        menus.AppendLine("</tr>");
                    }
                }
                else
                {
                    menus.AppendLine(string.Format("<tr style=\"background-color:white\" >"));
                    menus.AppendLine(string.Format("<td style=\"color:red;padding-left:4px;text-align:left;vertical-align:top;\">"));
                    menus.AppendLine(HttpUtility.HtmlEncode(mainLink.ErrorMessage).Replace("\n", "<br/>"));
                    menus.AppendLine("</td>");
                    menus.AppendLine("</tr>");
                }

                menus.AppendLine("</table>");
                menus.AppendLine("</div>");
            }

            // The 99% width lets this cell take all remaining space, which pushes the right cap to
            // the far end of the bar.
            writer.WriteLine("<td width=\"99%\" class=\"lnwp_td_Title\">");
            AppendCenteredText(writer, HttpUtility.HtmlEncode(Title));
            writer.WriteLine("</td>");

            writer.WriteLine("<td>");
            writer.WriteLine(string.Format("<div class=\"lnwp_RightImage\" style=\"background-image:url('{0}')\" />", libNavRightUrl));
            writer.WriteLine("</td>");
            writer.WriteLine("</tr>");
            writer.WriteLine("</table>");
            writer.Write(menus.ToString());
            writer.WriteLine("</div>");
            base.Render(writer);
        }

        /// <summary>
        /// Registers a startup script that assigns the URL to a new Image object, which makes the
        /// browser fetch the image early; name is the registration key, so a repeated name for this
        /// type is registered only once.
        /// </summary>
        private void RegisterPreloadImage(string name, string libNavOverUrl)
        {
            var clientScriptManager = this.Page.ClientScript;
            var type = this.GetType();
            var script = @"
<script type=""text/javascript"">
    var image = new Image();
    image.src = '{0}';
</script>
";
            script = string.Format(script, libNavOverUrl);
            clientScriptManager.RegisterStartupScript(type, name, script);
        }

        /// <summary>
        /// Wraps html in a one-cell table 32px high with vertical-align middle, which centres it
        /// within the bar; the html is written as is, so callers encode text before passing it.
        /// </summary>
        private void AppendCenteredText(HtmlTextWriter writer, string html)
        {
            writer.WriteLine("<table  border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");
            writer.WriteLine("<tr>");
            writer.WriteLine("<td nowrap=\"nowrap\" style=\"height:32px;vertical-align:middle;\">");
            writer.WriteLine(html);
            writer.WriteLine("</td>");
            writer.WriteLine("</tr>");
            writer.WriteLine("</table>");
        }

        /// <summary>
        /// Opens the web that holds ListUrl, finds the list named by the last path segment with
        /// TryGetList, and turns every item, including items in folders, into a sub-link titled by
        /// DisplayField. For example, ListUrl "/sites/a/Docs" gives the web "/sites/a" and the list
        /// name "Docs". A missing list throws, and OnLoad turns that into the link's error entry.
        /// </summary>
        private NavLink GetNavLink(LibNavLink link)
        {
            var mainLink = new NavLink();

            SPSite site = SPControl.GetContextSite(this.Context);
            // The using block disposes the opened SPWeb; the SPSite comes from the request context
            // and is left open.
            using (SPWeb targetWeb = site.OpenWeb(GetWebUrl(link.ListUrl)))
            {
                string listName = GetListName(link.ListUrl);

                SPList targetList = targetWeb.Lists.TryGetList(listName);
                if (targetList == null)
                    throw new Exception(string.Format("List {0} could not be found.", link.ListUrl));

                string defaultViewUrl;
                string targetListUrl;
                string imageUrl;
                string editFormUrl;
                string siteUrl;

                // Of these outputs, the code below uses only targetListUrl, which it uses to build
                // display-form links.
                PrisavelUtility.GetFullListUrls(site, targetWeb,
                                                targetList,
                                                out defaultViewUrl, out imageUrl,
                                                out targetListUrl,
                                                out editFormUrl,
                                                out siteUrl);

                // These defaults change the deserialized link object only, not the stored
                // LinksConfiguration string.
                if (string.IsNullOrEmpty(link.DisplayField))
                    link.DisplayField = "Title";

                mainLink.Title = link.Title;
                // The top link opens the list's default view; the server URL of the current
                // request is prefixed to make it absolute.
                mainLink.Url = PrisavelUtility.GetServerUrl(Page.Request) + targetList.DefaultViewUrl;
                
                SPQuery query = new SPQuery();

                // A null or blank query leaves SPQuery.Query unset, so every item is returned;
                // otherwise the trimmed CAML is used as is.
                if (link.Query == null)
                    link.Query = string.Empty;
                
                link.Query = link.Query.Trim();

                if (!string.IsNullOrEmpty(link.Query))
                    query.Query = link.Query;

                // The recursive scope includes items inside folders; ViewFields requests
                // EncodedAbsUrl, which is the document link, and the display field.
                query.ViewAttributes = "Scope=\"Recursive\"";
                query.ViewFields = string.Format("<FieldRef Name=\"EncodedAbsUrl\" /><FieldRef Name=\"{0}\" />", link.DisplayField);

                // The field is looked up by display name first and by internal name second; if
                // neither finds it, every sub-link is titled "Column not found".
                SPField foundField = targetList.Fields.GetField(link.DisplayField);
                if (foundField == null)
                    foundField = targetList.Fields.GetFieldByInternalName(link.DisplayField);

                SPListItemCollection items = targetList.GetItems(query);
                foreach (SPListItem item in items)
                {
                    var subLink = new NavLink();
                    
                    if (foundField != null)
                    {
                        // Values are read by field id, and a null value appears as "[not set]".
                        object fieldValue = item[foundField.Id];

                        if (fieldValue != null)
                            subLink.Title = fieldValue.ToString();
                        else
                            subLink.Title = "[not set]";
                    }
                    else
                        subLink.Title = "Column not found";

                    // Document library items link to their encoded absolute URL; items in other
                    // lists link to the display form, so item 7 gives targetListUrl +
                    // "/DispForm.aspx?ID=7".
                    if (targetList.BaseType == SPBaseType.DocumentLibrary)
                        subLink.Url = item["EncodedAbsUrl"].ToString();
                    else
                        subLink.Url = targetListUrl + "/DispForm.aspx?ID=" + item.ID;

                    mainLink.SubLinks.Add(subLink);
                }
            }

            return mainLink;
        }

        /// <summary>
        /// Drops the last path segment: "/sites/a/Docs/" is trimmed to "/sites/a/Docs" and then cut
        /// to "/sites/a". "/Docs" gives an empty string, and so does an input with no slash.
        /// </summary>
        private string GetWebUrl(string listUrl)
        {
            string webUrl = string.Empty;

            listUrl = listUrl.TrimEnd('/');
            int index = listUrl.LastIndexOf("/");

            if (index > -1)
                webUrl = listUrl.Substring(0, index);

            return webUrl.TrimEnd('/');
        }

        /// <summary>
        /// Trims slashes at both ends and keeps the text after the last slash, so "/sites/a/Docs/"
        /// gives "Docs"; with no slash, the whole trimmed string is the name.
        /// </summary>
        private string GetListName(string listUrl)
        {
            listUrl = listUrl.Trim('/');
            string listName = listUrl;

            int index = listUrl.LastIndexOf("/");
            if (index > -1)
                listName = listUrl.Substring(index + 1, listUrl.Length - index - 1);

            return listName;
        }

        private void RegisterStyleSheet(string cssUrl)
        {
            // Searches the master page's controls for the head element; if none is found, no
            // stylesheet link is added.
            HtmlHead head = this.FindControl<HtmlHead>(Page.Master.Controls);
            if (head != null)
            {
                var literal = new Literal();
                literal.Text = string.Format(@"<link href=""{0}"" type=""text/css"" rel=""stylesheet""/>", cssUrl);
                head.Controls.Add(literal);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first control whose runtime type is exactly T, so
        /// subclasses do not match, or null when nothing matches.
        /// </summary>
        private T FindControl<T>(ControlCollection controlCollection) where T : Control
        {
            foreach (Control control in controlCollection)
            {
                if (control.GetType() == typeof(T))
                    return (T)control;

                var foundControl = FindControl<T>(control.Controls);
                if (foundControl != null)
                    return foundControl;
            }
            return default(T);
        }

        #region IWebEditable Members

        EditorPartCollection IWebEditable.CreateEditorParts()
        {
            var childControls = new List<EditorPart>();
            // The editor's ID is derived from this part's ID; this editor is the way
            // LinksConfiguration is changed.
            childControls.Add(new LibNavLinksEditor(this.ID));

            return new EditorPartCollection(childControls);
        }

        object IWebEditable.WebBrowsableObject
        {
            // The tool pane edits this web part object directly.
            get { return this; }
        }

        #endregion
    }
}
