// Stand-in for SharePoint: SPSite and SPWeb over the site data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly SiteData Data;
        internal readonly XElement Element;
        private SPWebApplication _webApplication;

        /// <summary>Opens the site collection of the site data file (it holds one).</summary>
        public SPSite(string requestUrl)
            : this(SiteData.Open(), null)
        {
        }

        /// <summary>
        /// When element is null, as from the public constructor, the file's first Site element is
        /// taken whatever URL was asked for, unlike SharePoint, which finds the site collection by
        /// its URL and throws when none is there.
        /// </summary>
        internal SPSite(SiteData data, XElement element)
        {
            Data = data;
            Element = element ?? data.Root.Element("Site");
        }

        public Guid ID { get { return SiteData.GuidAttr(Element, "Id"); } }
        public string ServerRelativeUrl { get { return SiteData.Attr(Element, "ServerRelativeUrl") ?? "/"; } }
        public string Url { get { return (WebApplication.Url + ServerRelativeUrl).TrimEnd('/'); } }
        public Uri RootUri { get { return new Uri(WebApplication.Url); } }
        public int Port { get { return RootUri.Port; } }
        public string Protocol { get { return RootUri.Scheme + ":"; } }
        public string HostName { get { return RootUri.Host; } }

        public SPWebApplication WebApplication
        {
            get
            {
                if (_webApplication == null)
                    _webApplication = new SPWebApplication(Data);
                return _webApplication;
            }
        }

        public SPWeb RootWeb
        {
            get { return new SPWeb(this, Element.Element("Web")); }
        }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(Element.Descendants("Web").Select(e => new SPWeb(this, e))); }
        }

        public SPWeb OpenWeb(string serverRelativeUrl)
        {
            foreach (XElement e in Element.Descendants("Web"))
            {
                if (string.Equals(SiteData.Attr(e, "ServerRelativeUrl").TrimEnd('/'), serverRelativeUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    return new SPWeb(this, e);
            }
            throw new SPException("The web " + serverRelativeUrl + " does not exist.");
        }

        public SPWeb OpenWeb(Guid id)
        {
            foreach (XElement e in Element.Descendants("Web"))
            {
                if (SiteData.GuidAttr(e, "Id") == id)
                    return new SPWeb(this, e);
            }
            throw new SPException("The web " + id + " does not exist.");
        }

        /// <summary>
        /// The body is empty in this stub, so the site and the webs taken from it stay usable after
        /// disposal, unlike SharePoint, which releases the site's resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly XElement _element;
        private readonly SPSite _site;
        private bool _disposed;

        internal SPWeb(SPSite site, XElement element)
        {
            _site = site;
            _element = element;
        }

        internal XElement Element
        {
            get
            {
                EnsureNotDisposed();
                return _element;
            }
        }

        /// <summary>As in SharePoint, a web cannot be used once it is disposed, nor the lists taken from it.</summary>
        internal void EnsureNotDisposed()
        {
            if (_disposed)
                throw new InvalidOperationException("Trying to use an SPWeb object that has been closed or disposed.");
        }

        internal SiteData Data { get { return _site.Data; } }

        public Guid ID { get { return SiteData.GuidAttr(Element, "Id"); } }
        public string ServerRelativeUrl { get { return SiteData.Attr(Element, "ServerRelativeUrl") ?? "/"; } }
        public string Url { get { return (_site.WebApplication.Url + ServerRelativeUrl).TrimEnd('/'); } }
        public SPSite Site { get { return _site; } }
        public SPListCollection Lists { get { return new SPListCollection(this); } }

        public SPWebCollection Webs
        {
            get { return new SPWebCollection(Element.Elements("Web").Select(e => new SPWeb(_site, e))); }
        }

        public SPList SiteUserInfoList
        {
            get
            {
                foreach (SPList list in _site.RootWeb.Lists)
                {
                    if (list.BaseTemplate == SPListTemplateType.UserInformation)
                        return list;
                }
                throw new SPException("The site has no user information list.");
            }
        }

        public SPUserCollection SiteUsers { get { return new SPUserCollection(this); } }

        /// <summary>
        /// The user comes from SPContext.CurrentUserSetting, or else from the Users element's
        /// CurrentUser attribute, as an ID or a login name, and is null when neither matches,
        /// unlike SharePoint, which takes the user signed in to the request.
        /// </summary>
        public SPUser CurrentUser
        {
            get
            {
                string id = SPContext.CurrentUserSetting;
                if (string.IsNullOrEmpty(id))
                    id = SiteData.Attr(Users, "CurrentUser");
                int userId;
                if (int.TryParse(id, out userId))
                    return SiteUsers.GetByID(userId);
                foreach (SPUser user in SiteUsers)
                {
                    if (string.Equals(user.LoginName, id, StringComparison.OrdinalIgnoreCase))
                        return user;
                }
                return null;
            }
        }

        internal XElement Users
        {
            get { return _site.Element.Element("Users"); }
        }

        /// <summary>The item of a file or list item, by its server-relative URL.</summary>
        public SPListItem GetListItem(string serverRelativeUrl)
        {
            SPListItem item = FindListItem(serverRelativeUrl);
            if (item == null)
                throw new SPException("The file " + serverRelativeUrl + " does not exist.");
            return item;
        }

        /// <summary>The item at a server-relative URL (encoded or not), or null.</summary>
        internal SPListItem FindListItem(string serverRelativeUrl)
        {
            string path = "/" + Uri.UnescapeDataString(serverRelativeUrl).Trim('/');
            foreach (SPList list in Lists)
            {
                if (path.StartsWith(list.RootFolder.ServerRelativeUrl + "/", StringComparison.OrdinalIgnoreCase))
                    return list.Items.Cast<SPListItem>().FirstOrDefault(i => string.Equals(i.FileRef, path, StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    public class SPWebCollection : SPBaseCollection
    {
        internal SPWebCollection(IEnumerable<SPWeb> items)
            : base(items)
        {
        }
    }

    /// <summary>A collection read once from the site data.</summary>
    public class SPBaseCollection : IEnumerable
    {
        private readonly List<object> _items;

        internal SPBaseCollection(IEnumerable items)
        {
            _items = items.Cast<object>().ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
