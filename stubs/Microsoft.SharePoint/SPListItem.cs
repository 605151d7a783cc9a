// Stand-in for SharePoint: list items, users and the values kept for them in the site data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public abstract class SPItem
    {
        public abstract int ID { get; }
        public abstract object this[string fieldName] { get; set; }
        public abstract void Update();
    }

    public class SPListItem : SPItem
    {
        private static readonly string[] _alwaysReturned = { "ID", "FileLeafRef", "FileDirRef", "FileRef", "ContentType", "FSObjType", "EncodedAbsUrl" };
        internal readonly XElement Element;
        private readonly SPList _list;
        private HashSet<string> _viewFields;

        internal SPListItem(SPList list, XElement element)
        {
            _list = list;
            Element = element;
        }

        /// <summary>An item a query returned: only its view fields (when it names some) hold values.</summary>
        internal SPListItem(SPList list, XElement element, IEnumerable<string> viewFields)
            : this(list, element)
        {
            if (viewFields.Any())
                _viewFields = new HashSet<string>(viewFields.Concat(_alwaysReturned));
        }

        public SPList ParentList { get { return _list; } }
        public SPFieldCollection Fields { get { return _list.Fields; } }

        public override int ID
        {
            get
            {
                string id = SiteData.Attr(Element, "ID");
                return id == null ? 0 : int.Parse(id);
            }
        }

        public string Title { get { return Convert.ToString(this["Title"]); } }

        public string Name
        {
            get { return _list.BaseType == SPBaseType.DocumentLibrary || IsFolder ? FileLeafRef : Title; }
        }

        internal bool IsFolder { get { return Raw("FSObjType") == "1"; } }
        internal string FileLeafRef { get { return Raw("FileLeafRef") ?? ID + "_.000"; } }
        internal string FileDirRef { get { return Raw("FileDirRef") ?? _list.RootFolder.ServerRelativeUrl; } }
        internal string FileRef { get { return FileDirRef + "/" + FileLeafRef; } }

        public SPContentType ContentType
        {
            get
            {
                string name = Raw("ContentType");
                SPContentType type = name == null ? null : _list.ContentTypes[name];
                if (type == null && name == null && _list.ContentTypes.Count > 0)
                    type = _list.ContentTypes[0];
                return type ?? new SPContentType(new XElement("ContentType", new XAttribute("Name", name ?? "Item")));
            }
        }

        /// <summary>The item's property bag.</summary>
        public Hashtable Properties
        {
            get { return PropertyBag.Read(Element); }
        }

        public SPFile File
        {
            get { return _list.BaseType == SPBaseType.DocumentLibrary && !IsFolder ? new SPFile(this) : null; }
        }

        public override object this[string fieldName]
        {
            get
            {
                SPField field = _list.Fields.TryGet(fieldName);
                // A name that matches no field is read from the element under that name as raw
                // text, where SharePoint throws an ArgumentException for a field the list does not
                // have.
                string name = field == null ? fieldName : field.InternalName;
                if (_viewFields != null && !_viewFields.Contains(name))
                    return null;
                switch (name)
                {
                    case "ID":
                        return ID;
                    case "FileLeafRef":
                        return FileLeafRef;
                    case "FileDirRef":
                        return FileDirRef;
                    case "FileRef":
                        return FileRef;
                    case "ContentType":
                        return ContentType.Name;
                    case "FSObjType":
                        return IsFolder ? "1" : "0";
                    case "EncodedAbsUrl":
                        // the URL of the zone the request came in on, as SharePoint's alternate access mappings give it
                        System.Web.HttpContext http = System.Web.HttpContext.Current;
                        string server = http == null ? _list.ParentWeb.Site.WebApplication.Url : http.Request.Url.GetLeftPart(UriPartial.Authority);
                        return server + Uri.EscapeUriString(FileRef);
                }
                string raw = Raw(name);
                return raw == null || field == null ? raw : field.GetFieldValue(raw);
            }
            set
            {
                SPField field = _list.Fields.TryGet(fieldName);
                // Setting a name that matches no field stores the value's invariant text under
                // that name, where SharePoint throws an ArgumentException.
                string name = field == null ? fieldName : field.InternalName;
                XElement e = Element.Element(XmlConvert.EncodeLocalName(name));
                if (value == null)
                {
                    if (e != null)
                        e.Remove();
                    return;
                }
                string text = field == null ? Convert.ToString(value, CultureInfo.InvariantCulture) : field.GetValidatedString(value);
                if (e == null)
                    Element.Add(new XElement(XmlConvert.EncodeLocalName(name), text));
                else
                    e.Value = text;
            }
        }

        public object this[Guid fieldId]
        {
            get { return this[_list.Fields[fieldId].InternalName]; }
            set { this[_list.Fields[fieldId].InternalName] = value; }
        }

        internal string Raw(string internalName)
        {
            XElement e = Element.Element(XmlConvert.EncodeLocalName(internalName));
            return e == null ? null : e.Value;
        }

        public override void Update()
        {
            string now = DateTime.Now.ToString("s", CultureInfo.InvariantCulture);
            if (Element.Parent == null)
            {
                int next = _list.ItemElements.Select(i => int.Parse(SiteData.Attr(i, "ID"))).DefaultIfEmpty(0).Max() + 1;
                Element.SetAttributeValue("ID", next);
                if (Raw("Created") == null)
                    this["Created"] = now;
                _list.ItemsElement.Add(Element);
            }
            // Only Created and Modified are stamped; SharePoint also sets Author and Editor to the
            // current user on update, which this stub leaves as they are.
            this["Modified"] = now;
            _list.Data.Save();
        }
    }

    public class SPFile
    {
        private readonly SPListItem _item;

        internal SPFile(SPListItem item)
        {
            _item = item;
        }

        public byte[] OpenBinary()
        {
            XElement content = _item.Element.Element("Content");
            return content == null ? new byte[0] : Convert.FromBase64String(content.Value);
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList _list;
        private readonly List<SPListItem> _items;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items)
        {
            _list = list;
            _items = items.ToList();
        }

        public SPList List { get { return _list; } }
        public int Count { get { return _items.Count; } }

        public SPListItem this[int index]
        {
            get { return _items[index]; }
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = _items.FirstOrDefault(i => i.ID == id);
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>A new item of the list; Update adds it.</summary>
        public SPListItem Add()
        {
            return new SPListItem(_list, new XElement("Item"));
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class SPUser
    {
        private readonly SPWeb _web;
        private readonly XElement _element;

        internal SPUser(SPWeb web, XElement element)
        {
            _web = web;
            _element = element;
        }

        public int ID { get { return int.Parse(SiteData.Attr(_element, "ID")); } }
        public string LoginName { get { return SiteData.Attr(_element, "LoginName"); } }
        public string Name { get { return SiteData.Attr(_element, "Name"); } }
        public string Sid { get { return SiteData.Attr(_element, "Sid"); } }

        public string Email
        {
            get { return SiteData.Attr(_element, "Email") ?? string.Empty; }
            set { _element.SetAttributeValue("Email", value); }
        }

        public void Update()
        {
            _web.Data.Save();
        }
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly SPWeb _web;

        internal SPUserCollection(SPWeb web)
        {
            _web = web;
        }

        private IEnumerable<SPUser> All
        {
            get { return _web.Users.Elements("User").Select(e => new SPUser(_web, e)); }
        }

        public SPUser this[string loginName]
        {
            get
            {
                SPUser user = All.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
                if (user == null)
                    throw new SPException("User cannot be found.");
                return user;
            }
        }

        public SPUser GetByID(int id)
        {
            SPUser user = All.FirstOrDefault(u => u.ID == id);
            if (user == null)
                throw new SPException("User cannot be found.");
            return user;
        }

        public IEnumerator GetEnumerator()
        {
            return All.ToList().GetEnumerator();
        }
    }
}
