/*
 * Builds a horizontal navigation bar from the site's "Pages" list, with one drop-down menu per
 * distinct value of a content-source column. OnLoad calls GetNavLinks to group the list items into
 * a dictionary of NavLink groups, and it stores any exception text in place of the links.
 * OnPreRender registers the embedded script and stylesheet. Render then writes the bar from the
 * dictionary, with hover handlers that call the script's LPNW_ functions. The menu markup is
 * collected in a separate buffer and written after the bar's table, so the absolutely positioned
 * menus sit outside it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Text;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.SharePoint;

namespace Prisavel.SharePoint.WebParts
{
    [XmlRoot(Namespace = "PagesNavigationWebPart")]
    [Guid("89f69852-4044-4979-8ccd-35f177b7b0b2")]
    public class PagesNavigationWebPart : WebPart
    {
        /// <summary>
        /// Group title (content-source value) mapped to a group NavLink whose SubLinks are the
        /// pages; set in OnLoad and read in Render, and left unset when loading fails.
        /// </summary>
        private Dictionary<string, NavLink> _mainLinks;
        /// <summary>
        /// Set only by OnLoad's catch; Render checks it before touching _mainLinks.
        /// </summary>
        private string _errorMessage;
        public PagesNavigationWebPart()
        {
            // GetNavLinks also restores this default if the property is later set to null or
            // empty.
            DisplayField = "Title";
        }

        public string DisplayField { get; set; }
        /// <summary>
        /// Internal name of the grouping column; when empty, GetNavLinks searches the field titles
        /// instead.
        /// </summary>
        public string ContentSourceField { get; set; }

        protected override void OnLoad(EventArgs e)
        {
            // Cleared on every request so an earlier failure does not keep hiding the bar.
            _errorMessage = null;

            try
            {
                _mainLinks = GetNavLinks();
            }
            catch (Exception ex)
            {
                // The full exception text, stack included, is shown to the user by Render.
                _errorMessage = ex.ToString() + Environment.NewLine + Environment.NewLine;
                _errorMessage += "Link Configuration" + Environment.NewLine;
            }
            base.OnLoad(e);
        }



        protected override void OnPreRender(EventArgs e)
        {
            ClientScriptManager scriptManager = Page.ClientScript;
            Type type = GetType();
           
            //Register refrence if not already present
            if (!scriptManager.IsClientScriptIncludeRegistered("Prisavel.SharePoint.WebParts.JS.LibraryNavigation.js"))
            {
                // The include is keyed by resource name, so several instances of this web part on
                // one page emit a single script tag.
                string scriptLocation = scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.JS.LibraryNavigation.js");
                scriptManager.RegisterClientScriptInclude(type, "Prisavel.SharePoint.WebParts.JS.LibraryNavigation.js", ResolveClientUrl(scriptLocation));
            }


            // Appends a link tag to the master page head on each PreRender; RegisterStyleSheet
            // does not check for an existing one.
            RegisterStyleSheet(ResolveUrl(scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.CSS.LibraryNavigation.css")));
            
            

            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // On a load failure the bar is skipped entirely; HTML-encoding then turning newlines
            // into breaks keeps the message readable and inert.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                writer.Write(HttpUtility.HtmlEncode(_errorMessage).Replace("\n", "<br/>"));
                return;
            }


            ClientScriptManager scriptManager = Page.ClientScript;
            Type type = GetType();

            StringBuilder menus = new StringBuilder();

            // Web resource URLs are resolved for the embedded bar images: left and right caps, the
            // mid tile, and hover variants for the top items and the menu items.
            string libNavLeftUrl = ResolveUrl(scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Left.jpg"));
            string libNavMidUrl = ResolveUrl(scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Mid.jpg"));
            string libNavRightUrl = ResolveUrl(scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Right.jpg"));
            string libNavOverUrl = ResolveUrl(scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_Over.jpg"));
            string libNavSubItemMidUrl = ResolveUrl(scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_SubItem_Mid.jpg"));
            string libNavSubItemOverUrl = ResolveUrl(scriptManager.GetWebResourceUrl(type, "Prisavel.SharePoint.WebParts.Images.LibNav_SubItem_Over.jpg"));

            //Preload Images
            RegisterPreloadImage("preload_libNavOver", libNavOverUrl);
            // Startup scripts are keyed by name, so each hover image is preloaded once per page
            // even with several instances.
            RegisterPreloadImage("preload_libNavSubItemOver", libNavSubItemOverUrl);

            writer.WriteLine("<div class=\"lnwp_Container\">");
            writer.WriteLine("<table border=\"0\" cellpadding=\"0\" cellspacing=\"0\">");
            writer.WriteLine(string.Format("<tr style=\"background-image:url('{0}')\">", libNavMidUrl));
            writer.WriteLine("<td>");
            writer.WriteLine(string.Format("<div class=\"lnwp_LeftImage\" style=\"background-image:url('{0}')\" />", libNavLeftUrl));
            writer.WriteLine("</td>");
            // Each group produces a bar cell followed by a separator cell, plus a hidden menu div
            // appended to the menus buffer.
            foreach (string key in _mainLinks.Keys)
            {
                NavLink navItem = _mainLinks[key];
                // New GUID-based IDs are made on every render, so the cell's handlers and the menu
                // div are tied together only within one response.
                string containerID = "LPNW_Container_" + Guid.NewGuid().ToString().Replace("-", "");
                string menuId = "LPNW_Menu_" + Guid.NewGuid().ToString().Replace("-", "");
                // Hover swaps in the over image and opens the menu container by ID with offsets 0
                // and -8; leaving starts the script's close timeout. The title goes through
                // EncodeScriptString because it sits in a JS string inside an attribute.
                writer.WriteLine(string.Format("<td style=\"cursor:pointer\"  onmouseover=\"LPNW_SwapImage(this, '{0}');LPNW_MenuShowMenu(this, '{2}', '{3}',0,-8,'{4}');\" onmouseout=\"LPNW_SwapImage(this, '{1}');LPNW_MenuStartTimeout(10);\">", libNavOverUrl, libNavMidUrl, containerID, menuId, EncodeScriptString(navItem.Title), navItem.Url));
                AppendCenteredText(writer, "&nbsp;" + HttpUtility.HtmlEncode(navItem.Title) + "&nbsp;");
                writer.WriteLine("</td>");
                writer.WriteLine("<td>");
                AppendCenteredText(writer, "<span class=\"lnwp_Spacer\">|</span>");
                writer.WriteLine("</td>");

                // Hidden by default and absolutely positioned; the script shows it on hover.
                menus.AppendLine(string.Format("<div style=\"position:absolute;z-index:2;width:200px;display:none\" id=\"{0}\">", containerID));
                menus.AppendLine(string.Format("<table id=\"{0}\" class=\"lnwp_MenuTable\" onmouseout=\"LPNW_MenuStartTimeout(10);\" onmouseover=\"LPNW_MenuResetTimeout();\" cellpadding=\"0\" cellspacing=\"0\">", menuId));

                // A group that carries an ErrorMessage shows that message in red in place of its
                // links.
                if (string.IsNullOrEmpty(navItem.ErrorMessage))
                {
                    foreach (NavLink subNavItem in navItem.SubLinks)
                    {
                        menus.AppendLine(string.Format("<tr style=\"background-image:url('{0}')\" onmouseover=\"LPNW_SwapImage(this, '{1}');LPNW_MenuOverMenuItem('{2}');\" onmouseout=\"LPNW_SwapImage(this,'{0}');\" >", libNavSubItemMidUrl, libNavSubItemOverUrl, menuId));
                        // Clicking anywhere in the cell navigates, while the anchor below also
                        // gives a plain link.
                        menus.AppendLine(string.Format("<td nowrap=\"nowrap\" style=\"padding-left:4px;text-align:left;vertical-align:middle;height:20px;cursor:pointer;\" onclick=\"LPNW_NavigateTo('{0}');\">", EncodeScriptString(subNavItem.Url)));
                        menus.AppendLine(string.Format("<a href=\"{0}\">", HttpUtility.HtmlAttributeEncode(subNavItem.Url)));
                        menus.AppendLine(HttpUtility.HtmlEncode(subNavItem.Title));
                        menus.AppendLine("</a>");
                        menus.AppendLine("</td>");
                        menus.AppendLine("</tr>");
                    }
                }
                else
                {
                    menus.AppendLine(string.Format("<tr style=\"background-color:white\" >"));
                    menus.AppendLine(string.Format("<td style=\"color:red;padding-left:4px;text-align:left;vertical-align:top;\">"));
                    menus.AppendLine(HttpUtility.HtmlEncode(navItem.ErrorMessage).Replace("\n", "<br/>"));
                    menus.AppendLine("</td>");
                    menus.AppendLine("</tr>");
                }

                menus.AppendLine("</table>");
                menus.AppendLine("</div>");
            }

            // The 99% width cell absorbs the remaining space, so the group cells stay at their
            // natural width on the left.
            writer.WriteLine("<td width=\"99%\" class=\"lnwp_td_Title\">");
            AppendCenteredText(writer, HttpUtility.HtmlEncode(Title));
            writer.WriteLine("</td>");
            writer.WriteLine("<td>");
            writer.WriteLine(string.Format("<div class=\"lnwp_RightImage\" style=\"background-image:url('{0}')\" />", libNavRightUrl));
            writer.WriteLine("</td>");

            writer.WriteLine("</tr>");
            writer.WriteLine("</table>");
            // Menus are written after the bar table but inside the container div.
            writer.Write(menus.ToString());
            writer.WriteLine("</div>");

            base.Render(writer);
        }

        /// <summary>
        /// Emits a startup script that loads the URL into an Image so the browser caches it; the
        /// parameter takes any image URL.
        /// </summary>
        private void RegisterPreloadImage(string name, string libNavOverUrl)
        {
            ClientScriptManager scriptManager = Page.ClientScript;
            Type type = GetType();

            string script = @"
<script type=""text/javascript"">
    var image = new Image();
    image.src = '{0}';
</script>
";

            // The script text has single braces only around the placeholder, so string.Format
            // replaces just {0}.
            script = string.Format(script, libNavOverUrl);
            scriptManager.RegisterStartupScript(type, name, script);


        }

        /// <summary>
        /// Makes a value fit inside a single-quoted JavaScript string that sits in a double-quoted
        /// HTML attribute; null yields an empty string.
        /// </summary>
        private static string EncodeScriptString(string value)
        {
            if (value == null)
                return string.Empty;
            // Backslashes are doubled first so the backslashes added by the later replacements are
            // not doubled again. Example: O'Neil becomes O\'Neil.
            string escaped = value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n");
            // The browser HTML-decodes the attribute before the script parses it, so O\'Neil is
            // encoded to O\&#39;Neil and decodes back to O\'Neil.
            return HttpUtility.HtmlAttributeEncode(escaped);
        }

        /// <summary>
        /// Wraps the given HTML, written as-is, in a one-cell table 32px high so it sits vertically
        /// centred in the bar.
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
        /// Runs one recursive query over the Pages list and groups the returned items by their
        /// content-source value. Any failure throws, and OnLoad reports the exception.
        /// </summary>
        private Dictionary<string, NavLink> GetNavLinks()
        {
            Dictionary<string, NavLink> links = new Dictionary<string, NavLink>();
            
            
            SPWeb web = SPContext.Current.Web;
            

            
            string listName = "Pages";
            // TryGetList returns null rather than throwing when the list is absent.
            SPList pageList = web.Lists.TryGetList(listName);
            if (pageList == null)
                throw new Exception(string.Format("List {0} could not be found.", listName));


            if (string.IsNullOrEmpty(DisplayField))
                DisplayField = "Title";

            SPField contentSourceField = null;
            // When set, the property must be an internal name.
            if (!string.IsNullOrEmpty(ContentSourceField))
                contentSourceField = pageList.Fields.GetFieldByInternalName(ContentSourceField);
            else
            {
                // Otherwise the first field whose title contains "content source", ignoring case,
                // is used.
                foreach (SPField field in pageList.Fields)
                {
                    if (field.Title.ToLower().Contains("content source"))
                    {
                        contentSourceField = field;
                        break;
                    }
                }
            }

            if (contentSourceField == null)
                throw new Exception("Content Source field could not be found.");

            SPQuery query = new SPQuery();
            // Recursive scope includes items inside folders of the list.
            query.ViewAttributes = "Scope=\"Recursive\"";
            // EncodedAbsUrl gives each page's link.
            query.ViewFields = string.Format("<FieldRef Name=\"EncodedAbsUrl\" /><FieldRef Name=\"{0}\" /><FieldRef Name=\"{1}\" />", contentSourceField.InternalName, DisplayField);
            // Only items with a content source are returned, sorted by group then display value,
            // so groups and their links come out in that order.
            query.Query = string.Format(@"<Where><IsNotNull><FieldRef Name='{0}' /></IsNotNull></Where>
<OrderBy><FieldRef Name='{0}' /><FieldRef Name='{1}' /></OrderBy>", contentSourceField.InternalName, DisplayField);

            // The display field is looked up first with GetField, then by internal name if that
            // returns null; if both fail every link is titled "Column not found".
            SPField displayField = pageList.Fields.GetField(DisplayField);
            if (displayField == null)
                displayField = pageList.Fields.GetFieldByInternalName(DisplayField);

            SPListItemCollection items = pageList.GetItems(query);

            foreach (SPListItem item in items)
            {
                NavLink navItem = new NavLink();

                if (displayField != null)
                {
                    object value = item[displayField.Id];
                    if (value != null)
                        navItem.Title = value.ToString();
                    else
                        navItem.Title = "[not set]";
                }
                else
                {
                    navItem.Title = "Column not found";
                }

                // The encoded absolute URL from the query's view fields becomes the link target.
                navItem.Url = item["EncodedAbsUrl"].ToString();
                // Items sharing this exact string fall into one group; the first item seen creates
                // the group.
                string groupName = item[contentSourceField.InternalName].ToString();
                if (links.ContainsKey(groupName))
                {
                    links[groupName].SubLinks.Add(navItem);
                }
                else
                {
                    NavLink newGroup = new NavLink();
                    newGroup.Title = groupName;
                    newGroup.SubLinks.Add(navItem);
                    links.Add(groupName, newGroup);

                }
            }
            return links;
        }

        private void RegisterStyleSheet(string cssUrl)
        {
            // Searches the master page's control tree, so the tag lands in the master's head
            // control.
            HtmlHead head = FindControl<HtmlHead>(Page.Master.Controls);
            if (head != null)
            {
                Literal literal = new Literal();
                literal.Text = string.Format(@"<link href=""{0}"" type=""text/css"" rel=""stylesheet""/>", cssUrl);
                head.Controls.Add(literal);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first control whose runtime type is exactly T;
        /// subclasses of T do not match, and null is returned when none is found.
        /// </summary>
        private T FindControl<T>(ControlCollection controlCollection) where T : Control
        {
            foreach (Control control in controlCollection)
            {
                if (control.GetType() == typeof(T))
                    return (T)control;

                T retVal = FindControl<T>(control.Controls);
                if (retVal != null)
                    return retVal;
            }
            return default(T);
        }
    }

    /// <summary>
    /// Two-level model: a group has a title and SubLinks, and each sub-link has a title and Url.
    /// </summary>
    class NavLink
    {
        public NavLink()
        {
            // The list is created here so callers can Add without a null check.
            SubLinks = new List<NavLink>();
        }

        public NavLink(string title, string url)
            : this()
        {
            Title = title;
            Url = url;
        }
        public string Title { get; set; }
        public string Url { get; set; }
        public List<NavLink> SubLinks { get; set; }

        public string ErrorMessage { get; set; }
    }
}
