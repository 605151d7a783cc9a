// Stand-in for SharePoint: lists, views, folders and content types over the site data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPBaseType
    {
        UnspecifiedBaseType = -1,
        GenericList = 0,
        DocumentLibrary = 1,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5
    }

    public enum SPListTemplateType
    {
        InvalidType = -1,
        NoListTemplate = 0,
        GenericList = 100,
        DocumentLibrary = 101,
        Survey = 102,
        Links = 103,
        Announcements = 104,
        Contacts = 105,
        Events = 106,
        Tasks = 107,
        DiscussionBoard = 108,
        PictureLibrary = 109,
        UserInformation = 112,
        WebPageLibrary = 119,
        IssueTracking = 1100,
        Pages = 850
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ManageLists = 0x800,
        ManageWeb = 0x40000000,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public class SPList
    {
        private readonly XElement _element;
        private readonly SPWeb _web;
        /// <summary>
        /// The mask starts at FullMask and nothing here changes it, so DoesUserHavePermissions
        /// returns true for any mask in this stub, unlike SharePoint, which checks the current
        /// user's effective permissions on the list.
        /// </summary>
        private SPBasePermissions m_EffectivePermMask = SPBasePermissions.FullMask;

        internal SPList(SPWeb web, XElement element)
        {
            _web = web;
            _element = element;
        }

        internal XElement Element
        {
            get
            {
                _web.EnsureNotDisposed();
                return _element;
            }
        }

        internal SiteData Data { get { return _web.Data; } }

        public Guid ID { get { return SiteData.GuidAttr(Element, "Id"); } }
        public string Title { get { return SiteData.Attr(Element, "Title"); } }
        public string Description { get { return SiteData.Attr(Element, "Description") ?? string.Empty; } }
        public SPWeb ParentWeb { get { return _web; } }

        public SPBaseType BaseType
        {
            get { return (SPBaseType)Enum.Parse(typeof(SPBaseType), SiteData.Attr(Element, "BaseType") ?? "GenericList"); }
        }

        public SPListTemplateType BaseTemplate
        {
            get { return (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), SiteData.Attr(Element, "BaseTemplate") ?? "GenericList"); }
        }

        public string ImageUrl
        {
            get { return BaseType == SPBaseType.DocumentLibrary ? "/_layouts/images/itdl.png" : "/_layouts/images/itgen.png"; }
        }

        /// <summary>The list's folder, relative to its web (Lists/Tasks).</summary>
        internal string WebRelativeUrl { get { return SiteData.Attr(Element, "Url"); } }

        public SPFolder RootFolder { get { return new SPFolder(this, Element, WebRelativeUrl); } }
        public SPFieldCollection Fields { get { return new SPFieldCollection(this); } }
        public SPViewCollection Views { get { return new SPViewCollection(this); } }
        public SPView DefaultView { get { return Views.Cast<SPView>().FirstOrDefault(v => v.DefaultView) ?? Views.Cast<SPView>().FirstOrDefault(); } }
        public string DefaultViewUrl { get { return DefaultView == null ? RootFolder.ServerRelativeUrl : DefaultView.ServerRelativeUrl; } }
        public SPContentTypeCollection ContentTypes { get { return new SPContentTypeCollection(Element); } }

        private string EditFormUrl
        {
            get { return WebRelativeUrl + (BaseType == SPBaseType.DocumentLibrary ? "/Forms/EditForm.aspx" : "/EditForm.aspx"); }
        }

        internal XElement ItemsElement
        {
            get
            {
                XElement items = Element.Element("Items");
                if (items == null)
                    Element.Add(items = new XElement("Items"));
                return items;
            }
        }

        internal IEnumerable<XElement> ItemElements { get { return ItemsElement.Elements("Item"); } }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, ItemElements.Select(e => new SPListItem(this, e))); }
        }

        public SPListItem GetItemById(int id)
        {
            XElement e = ItemElements.FirstOrDefault(i => SiteData.Attr(i, "ID") == id.ToString());
            if (e == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return new SPListItem(this, e);
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(this, CamlQuery.Run(this, query));
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            return (m_EffectivePermMask & permissions) == permissions;
        }

        /// <summary>
        /// This saves the whole site data file, so any other change made in memory through the same
        /// site data is written too, unlike SharePoint, which commits only this list's changes.
        /// </summary>
        public void Update()
        {
            Data.Save();
        }
    }

    public class SPListCollection : IEnumerable
    {
        private readonly SPWeb _web;

        internal SPListCollection(SPWeb web)
        {
            _web = web;
        }

        private IEnumerable<SPList> All
        {
            get { return _web.Element.Elements("List").Select(e => new SPList(_web, e)); }
        }

        public SPList this[string title]
        {
            get
            {
                SPList list = All.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
                if (list == null)
                    throw new ArgumentException("List '" + title + "' does not exist at site with URL '" + _web.Url + "'.");
                return list;
            }
        }

        public SPList this[Guid id]
        {
            get { return GetList(id, true); }
        }

        /// <summary>
        /// In this stub, fetchMetadata is ignored and the list is found the same way whatever is
        /// passed, unlike SharePoint, where it decides whether the list's metadata is loaded.
        /// </summary>
        public SPList GetList(Guid id, bool fetchMetadata)
        {
            SPList list = All.FirstOrDefault(l => l.ID == id);
            if (list == null)
                throw new SPException("List does not exist.");
            return list;
        }

        public SPList TryGetList(string title)
        {
            return All.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator GetEnumerator()
        {
            return All.ToList().GetEnumerator();
        }
    }

    public class SPFolder
    {
        private readonly SPList _list;
        private readonly XElement _element;
        private readonly string _webRelativeUrl;

        internal SPFolder(SPList list, XElement element, string webRelativeUrl)
        {
            _list = list;
            _element = element;
            _webRelativeUrl = webRelativeUrl;
        }

        /// <summary>The folder's URL relative to its web.</summary>
        public string Url { get { return _webRelativeUrl; } }
        public string ServerRelativeUrl { get { return _list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + _webRelativeUrl; } }

        /// <summary>The folder's property bag, kept in its Properties element.</summary>
        public Hashtable Properties
        {
            get { return PropertyBag.Read(_element); }
        }

        public void Update()
        {
            _list.Data.Save();
        }
    }

    /// <summary>Reads and writes a property bag kept as Property elements.</summary>
    internal class PropertyBag : Hashtable
    {
        private readonly XElement _owner;

        private PropertyBag(XElement owner)
            : base(StringComparer.OrdinalIgnoreCase)
        {
            _owner = owner;
        }

        internal static PropertyBag Read(XElement owner)
        {
            PropertyBag bag = new PropertyBag(owner);
            XElement props = owner.Element("Properties");
            if (props != null)
            {
                foreach (XElement p in props.Elements("Property"))
                    bag.BaseSet(SiteData.Attr(p, "Name"), p.Value);
            }
            return bag;
        }

        private void BaseSet(string key, object value)
        {
            base[key] = value;
        }

        public override object this[object key]
        {
            get { return base[key]; }
            set
            {
                base[key] = value;
                Write();
            }
        }

        /// <summary>
        /// Each set rewrites the whole Properties element as invariant-culture strings, so a bag
        /// read again later gives every value as a string, unlike SharePoint's property bag, which
        /// keeps numbers and dates as their own types.
        /// </summary>
        private void Write()
        {
            XElement props = _owner.Element("Properties");
            if (props == null)
                _owner.Add(props = new XElement("Properties"));
            props.RemoveAll();
            foreach (DictionaryEntry entry in this)
                props.Add(new XElement("Property", new XAttribute("Name", entry.Key), Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    public class SPView
    {
        private readonly SPList _list;
        internal readonly XElement Element;

        internal SPView(SPList list, XElement element)
        {
            _list = list;
            Element = element;
        }

        public Guid ID { get { return SiteData.GuidAttr(Element, "ID"); } }
        public string Title { get { return SiteData.Attr(Element, "DisplayName"); } }
        public bool DefaultView { get { return SiteData.Attr(Element, "DefaultView") == "TRUE"; } }

        /// <summary>The view page's URL relative to the web.</summary>
        public string Url { get { return SiteData.Attr(Element, "Url"); } }
        public string ServerRelativeUrl { get { return _list.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }
        public SPViewFieldCollection ViewFields { get { return new SPViewFieldCollection(Element.Element("ViewFields")); } }

        public string Query
        {
            get
            {
                XElement q = Element.Element("Query");
                return q == null ? string.Empty : string.Concat(q.Nodes().Select(n => n.ToString(SaveOptions.DisableFormatting)));
            }
        }

    }

    public class SPViewCollection : IEnumerable
    {
        private readonly SPList _list;

        internal SPViewCollection(SPList list)
        {
            _list = list;
        }

        private IEnumerable<SPView> All
        {
            get
            {
                XElement views = _list.Element.Element("Views");
                return views == null ? Enumerable.Empty<SPView>() : views.Elements("View").Select(e => new SPView(_list, e));
            }
        }

        public SPView this[Guid id]
        {
            get
            {
                SPView view = All.FirstOrDefault(v => v.ID == id);
                if (view == null)
                    throw new ArgumentException("The view does not exist.");
                return view;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return All.ToList().GetEnumerator();
        }
    }

    public class SPViewFieldCollection
    {
        private readonly XElement _element;

        internal SPViewFieldCollection(XElement element)
        {
            _element = element ?? new XElement("ViewFields");
        }

        public string SchemaXml
        {
            get { return string.Concat(_element.Elements("FieldRef").Select(f => f.ToString(SaveOptions.DisableFormatting))); }
        }
    }

    public class SPContentType
    {
        private readonly XElement _element;

        internal SPContentType(XElement element)
        {
            _element = element;
        }

        public string Name { get { return SiteData.Attr(_element, "Name"); } }
        public SPContentTypeId Id { get { return new SPContentTypeId(SiteData.Attr(_element, "ID")); } }
    }

    public struct SPContentTypeId
    {
        private readonly string _id;

        public SPContentTypeId(string id)
        {
            _id = id;
        }

        public override string ToString()
        {
            return _id;
        }
    }

    public class SPContentTypeCollection : IEnumerable
    {
        private readonly XElement _list;

        internal SPContentTypeCollection(XElement list)
        {
            _list = list;
        }

        private IEnumerable<SPContentType> All
        {
            get
            {
                XElement types = _list.Element("ContentTypes");
                return types == null ? Enumerable.Empty<SPContentType>() : types.Elements("ContentType").Select(e => new SPContentType(e));
            }
        }

        public int Count { get { return All.Count(); } }

        public SPContentType this[string name]
        {
            get { return All.FirstOrDefault(c => c.Name == name); }
        }

        public SPContentType this[int index]
        {
            get { return All.ElementAt(index); }
        }

        public IEnumerator GetEnumerator()
        {
            return All.ToList().GetEnumerator();
        }
    }

    public class SPException : Exception
    {
        public SPException()
        {
        }

        public SPException(string message)
            : base(message)
        {
        }

        public SPException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
