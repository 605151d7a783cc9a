// Stand-in for SharePoint: the request's context (site, web, list, item) from the request and the site data file.
using System;
using System.Configuration;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        private readonly SPSite _site;
        private readonly SPWeb _web;
        private SPList _list;
        private SPItem m_item;
        private bool m_isItemIdSet;

        private SPContext(SPWeb web, SPList list)
        {
            _site = web.Site;
            _web = web;
            _list = list;
        }

        /// <summary>The current user's ID or login name: the appSettings key "CurrentUser", else the site data's.</summary>
        internal static string CurrentUserSetting
        {
            get { return ConfigurationManager.AppSettings["CurrentUser"]; }
        }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                    return null;
                SPContext context = http.Items["SPContext"] as SPContext;
                if (context == null)
                {
                    SPSite site = new SPSite(http.Request.Url.ToString());
                    SPWeb web = site.RootWeb;
                    string path = http.Request.Path;
                    foreach (SPWeb sub in web.Webs)
                    {
                        if (path.StartsWith(sub.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
                            web = sub;
                    }
                    SPList list = null;
                    string listId = http.Request.QueryString["List"];
                    Guid id;
                    if (listId != null && Guid.TryParse(listId, out id))
                        list = web.Lists[id];
                    http.Items["SPContext"] = context = new SPContext(web, list);
                }
                return context;
            }
        }

        public static SPContext GetContext(HttpContext context, int itemId, Guid listId, SPWeb web)
        {
            SPContext ctx = new SPContext(web, web.Lists[listId]);
            if (itemId > 0)
            {
                ctx.m_item = ctx._list.GetItemById(itemId);
                ctx.m_isItemIdSet = true;
            }
            return ctx;
        }

        public SPSite Site { get { return _site; } }
        public SPWeb Web { get { return _web; } }
        public SPList List { get { return _list; } }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public static class SPControl
    {
        public static SPSite GetContextSite(HttpContext context)
        {
            // The context argument is ignored and SPContext.Current is used instead, where
            // SharePoint reads the site from the context it is given; the same holds for
            // GetContextWeb.
            return SPContext.Current.Site;
        }

        public static SPWeb GetContextWeb(HttpContext context)
        {
            return SPContext.Current.Web;
        }
    }
}
