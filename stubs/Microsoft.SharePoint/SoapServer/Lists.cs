// Stand-in for SharePoint: the lists web service (/_vti_bin/lists.asmx) over the site data file, answering in the
// shapes SharePoint's clients read: the list collection, a list's schema and content types, its items as a rowset
// (CAML query, folder, recursive scope), item updates in batches (New, Update, Delete, folders) and file check-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint.SoapServer
{
    [WebService(Namespace = Ns)]
    [WebServiceBinding(Name = "ListsSoap", Namespace = Ns)]
    public class Lists : WebService
    {
        private const string Ns = "http://schemas.microsoft.com/sharepoint/soap/";
        private const string RowsetNs = "#RowsetSchema";
        private const string NoError = "0x00000000";

        private static SPWeb Web
        {
            get { return SPContext.Current.Web; }
        }

        [WebMethod]
        [SoapDocumentMethod(Ns + "GetListCollection", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListCollection()
        {
            SPWeb web = Web;
            return ToNode(new XElement(XName.Get("Lists", Ns), web.Lists.Cast<SPList>().Select(l => ListElement(l, false))));
        }

        [WebMethod]
        [SoapDocumentMethod(Ns + "GetList", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetList(string listName)
        {
            return ToNode(ListElement(FindList(listName), true));
        }

        [WebMethod]
        [SoapDocumentMethod(Ns + "GetListContentTypes", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListContentTypes(string listName, string contentTypeId)
        {
            SPList list = FindList(listName);
            return ToNode(new XElement(XName.Get("ContentTypes", Ns),
                list.ContentTypes.Cast<SPContentType>().Select(c => new XElement(XName.Get("ContentType", Ns),
                    new XAttribute("Name", c.Name), new XAttribute("ID", c.Id.ToString()), new XAttribute("Description", string.Empty),
                    new XAttribute("Scope", list.RootFolder.ServerRelativeUrl), new XAttribute("Version", "0")))));
        }

        [WebMethod]
        [SoapDocumentMethod(Ns + "GetListContentType", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListContentType(string listName, string contentTypeId)
        {
            SPList list = FindList(listName);
            SPContentType type = list.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => c.Id.ToString() == contentTypeId);
            if (type == null)
                throw new SoapException("The content type " + contentTypeId + " does not exist.", SoapException.ClientFaultCode);
            string group = type.Id.ToString().StartsWith("0x0120") ? "Folder Content Types" : list.BaseType == SPBaseType.DocumentLibrary ? "Document Content Types" : "List Content Types";
            XElement fields = new XElement(XName.Get("Fields", Ns));
            foreach (SPField field in list.Fields)
            {
                bool declared = field.Element.Attribute("ID") != null;
                if (declared || field.InternalName == "Title" || (field.InternalName == "FileLeafRef" && list.BaseType == SPBaseType.DocumentLibrary))
                    fields.Add(InNamespace(XElement.Parse(field.SchemaXml), field.Id));
            }
            return ToNode(new XElement(XName.Get("ContentType", Ns),
                new XAttribute("ID", type.Id.ToString()), new XAttribute("Name", type.Name), new XAttribute("Group", group),
                new XAttribute("Description", string.Empty), new XAttribute("Version", "0"), fields));
        }

        [WebMethod]
        [SoapDocumentMethod(Ns + "GetListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
        {
            // viewName, viewFields and webID are never read here, and Row writes every field that
            // has a value, while SharePoint takes the view's query and fields from viewName and
            // limits the columns to viewFields.
            SPList list = FindList(listName);
            SPQuery spQuery = new SPQuery();
            XmlNode where = Inner(query, "Query");
            spQuery.Query = where == null ? string.Empty : where.InnerXml;
            uint limit;
            if (uint.TryParse(rowLimit, out limit))
                spQuery.RowLimit = limit;
            // Only the Scope of ViewAttributes and the Folder are read from the options, while
            // SharePoint also honours options such as DateInUtc and IncludeMandatoryColumns.
            XmlNode options = Inner(queryOptions, "QueryOptions");
            if (options != null)
            {
                XmlElement scope = options.SelectSingleNode("ViewAttributes") as XmlElement;
                if (scope != null)
                    spQuery.ViewAttributes = string.Format("Scope=\"{0}\"", scope.GetAttribute("Scope"));
                XmlNode folder = options.SelectSingleNode("Folder");
                if (folder != null && folder.InnerText.Length > 0)
                    spQuery.Folder = FolderAt(list, folder.InnerText);
            }
            List<SPListItem> items = list.GetItems(spQuery).Cast<SPListItem>().ToList();
            XNamespace rs = "urn:schemas-microsoft-com:rowset";
            return ToNode(new XElement(XName.Get("listitems", Ns),
                new XAttribute(XNamespace.Xmlns + "rs", rs.NamespaceName), new XAttribute(XNamespace.Xmlns + "z", RowsetNs),
                new XElement(rs + "data", new XAttribute("ItemCount", items.Count), items.Select(Row))));
        }

        [WebMethod]
        [SoapDocumentMethod(Ns + "UpdateListItems", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode UpdateListItems(string listName, XmlNode updates)
        {
            SPList list = FindList(listName);
            XmlElement batch = (XmlElement)Inner(updates, "Batch");
            string rootFolder = batch.GetAttribute("RootFolder");
            XElement results = new XElement(XName.Get("Results", Ns), new XAttribute(XNamespace.Xmlns + "z", RowsetNs));
            // OnError on the Batch is not read, so every Method runs even after a failure, whereas
            // SharePoint stops at the first error when OnError is Return.
            foreach (XmlElement method in batch.SelectNodes("Method"))
            {
                string cmd = method.GetAttribute("Cmd");
                XElement result = new XElement(XName.Get("Result", Ns), new XAttribute("ID", method.GetAttribute("ID") + "," + cmd));
                try
                {
                    Dictionary<string, string> fields = method.SelectNodes("Field").Cast<XmlElement>().ToDictionary(f => f.GetAttribute("Name"), f => f.InnerText);
                    SPListItem item = Apply(list, cmd, fields, rootFolder);
                    result.Add(new XElement(XName.Get("ErrorCode", Ns), NoError), new XElement(XName.Get("ID", Ns)));
                    if (item != null)
                        result.Add(Row(item));
                }
                catch (Exception ex)
                {
                    // Only two fixed codes are given here, chosen by exception type, while
                    // SharePoint reports the code of the error that happened.
                    result.Add(new XElement(XName.Get("ErrorCode", Ns), ex is ArgumentException ? "0x81020016" : "0x80070057"), new XElement(XName.Get("ErrorText", Ns), ex.Message));
                }
                results.Add(result);
            }
            list.Update();
            return ToNode(results);
        }

        [WebMethod]
        [SoapDocumentMethod(Ns + "CheckInFile", RequestNamespace = Ns, ResponseNamespace = Ns, Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool CheckInFile(string pageUrl, string comment, string CheckinType)
        {
            // comment and CheckinType are ignored and only the checkout user is cleared, while
            // SharePoint keeps the comment and makes a minor, major or overwrite check-in
            // according to CheckinType.
            SPListItem item = FindFile(Web, pageUrl);
            if (item == null)
                return false;
            item["CheckoutUser"] = null;
            item.Update();
            return true;
        }

        private static SPListItem Apply(SPList list, string cmd, Dictionary<string, string> fields, string rootFolder)
        {
            string id;
            fields.TryGetValue("ID", out id);
            SPListItem item;
            switch (cmd)
            {
                case "New":
                    item = list.Items.Add();
                    string dir = string.IsNullOrEmpty(rootFolder) ? list.RootFolder.ServerRelativeUrl : "/" + rootFolder.Trim('/');
                    item["FileDirRef"] = dir;
                    if (fields.ContainsKey("FSObjType") && fields["FSObjType"] == "1")
                    {
                        item["FSObjType"] = "1";
                        item["FileLeafRef"] = fields["BaseName"];
                        item["Title"] = fields["BaseName"];
                        item["ContentType"] = "Folder";
                    }
                    break;
                case "Update":
                    string fileRef;
                    if (fields.TryGetValue("FileRef", out fileRef) && string.IsNullOrEmpty(id))
                        item = FindFile(list.ParentWeb, fileRef);
                    else
                        item = list.GetItemById(int.Parse(id, CultureInfo.InvariantCulture));
                    if (item == null)
                        throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
                    break;
                case "Delete":
                    item = list.GetItemById(int.Parse(id, CultureInfo.InvariantCulture));
                    if (item.IsFolder)
                    {
                        string folder = item.FileRef + "/";
                        foreach (SPListItem inside in list.Items.Cast<SPListItem>().Where(i => (i.FileDirRef + "/").StartsWith(folder, StringComparison.OrdinalIgnoreCase)).ToList())
                            inside.Element.Remove();
                    }
                    item.Element.Remove();
                    return null;
                default:
                    // Moderate, which SharePoint accepts as a Cmd, is among the commands that fail
                    // here.
                    throw new InvalidOperationException("The command " + cmd + " is not supported.");
            }
            foreach (KeyValuePair<string, string> field in fields)
            {
                if (field.Key != "ID" && field.Key != "FileRef" && field.Key != "FSObjType" && field.Key != "BaseName")
                    item[field.Key] = field.Value;
            }
            item.Update();
            return item;
        }

        /// <summary>A file's item by its URL (absolute or server-relative, encoded or not).</summary>
        internal static SPListItem FindFile(SPWeb web, string url)
        {
            Uri absolute;
            return web.FindListItem(Uri.TryCreate(url, UriKind.Absolute, out absolute) ? absolute.AbsolutePath : url);
        }

        private static SPFolder FolderAt(SPList list, string serverRelativeUrl)
        {
            string path = "/" + serverRelativeUrl.Trim('/');
            string webPath = list.ParentWeb.ServerRelativeUrl.TrimEnd('/');
            return new SPFolder(list, list.Element, path.Substring(webPath.Length + 1));
        }

        private static SPList FindList(string listName)
        {
            Guid id;
            SPWeb web = Web;
            SPList list = Guid.TryParse(listName, out id) ? web.Lists.GetList(id, true) : web.Lists.TryGetList(listName);
            if (list == null)
                throw new SoapException("List does not exist.", SoapException.ClientFaultCode);
            return list;
        }

        private static XElement ListElement(SPList list, bool withFields)
        {
            List<SPListItem> items = list.Items.Cast<SPListItem>().ToList();
            // Created and Modified are the earliest and latest item dates here, or now for a list
            // without them, while SharePoint reports the list's own times; moderation and
            // versioning are always given as off.
            DateTime created = items.Select(i => i["Created"]).OfType<DateTime>().DefaultIfEmpty(DateTime.Now).Min();
            DateTime modified = items.Select(i => i["Modified"]).OfType<DateTime>().DefaultIfEmpty(DateTime.Now).Max();
            XElement e = new XElement(XName.Get("List", Ns),
                new XAttribute("ID", list.ID.ToString("B").ToUpperInvariant()),
                new XAttribute("Title", list.Title),
                new XAttribute("Description", list.Description),
                new XAttribute("DefaultViewUrl", list.DefaultViewUrl),
                new XAttribute("ImageUrl", list.ImageUrl),
                new XAttribute("BaseType", (int)list.BaseType),
                new XAttribute("ServerTemplate", (int)list.BaseTemplate),
                new XAttribute("Created", created.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture)),
                new XAttribute("Modified", modified.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture)),
                new XAttribute("Version", SiteData.Attr(list.Element, "Version") ?? "1"),
                new XAttribute("WebFullUrl", list.ParentWeb.ServerRelativeUrl),
                new XAttribute("WebId", list.ParentWeb.ID.ToString("B").ToUpperInvariant()),
                new XAttribute("RootFolder", list.RootFolder.ServerRelativeUrl),
                new XAttribute("ItemCount", items.Count),
                new XAttribute("EnableAttachments", list.BaseType != SPBaseType.DocumentLibrary ? "True" : "False"),
                new XAttribute("EnableModeration", "False"),
                new XAttribute("EnableVersioning", "False"),
                new XAttribute("RequireCheckout", RequiresCheckout(list) ? "True" : "False"),
                new XAttribute("Hidden", list.BaseTemplate == SPListTemplateType.UserInformation ? "True" : "False"),
                new XAttribute("ShowUser", "True"),
                new XAttribute("AllowDeletion", "True"));
            if (withFields)
                e.Add(new XElement(XName.Get("Fields", Ns), list.Fields.Cast<SPField>().Select(f => InNamespace(XElement.Parse(f.SchemaXml), f.Id))));
            return e;
        }

        internal static bool RequiresCheckout(SPList list)
        {
            return string.Equals(SiteData.Attr(list.Element, "RequireCheckout"), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private static XElement InNamespace(XElement field, Guid id)
        {
            foreach (XElement e in field.DescendantsAndSelf())
                e.Name = XName.Get(e.Name.LocalName, Ns);
            if (field.Attribute("ID") == null)
                field.SetAttributeValue("ID", id.ToString("B"));
            return field;
        }

        private static XElement Row(SPListItem item)
        {
            XElement row = new XElement(XName.Get("row", RowsetNs));
            string id = item.ID.ToString(CultureInfo.InvariantCulture);
            foreach (SPField field in item.Fields)
            {
                object value = item[field.InternalName];
                if (value == null)
                    continue;
                string text = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                switch (field.InternalName)
                {
                    case "FileRef":
                    case "FileDirRef":
                        text = id + ";#" + text.TrimStart('/');
                        break;
                    case "FileLeafRef":
                    case "FSObjType":
                        text = id + ";#" + text;
                        break;
                }
                row.SetAttributeValue("ows_" + field.InternalName, text);
            }
            string name = item.FileLeafRef;
            row.SetAttributeValue("ows_ContentTypeId", item.ContentType.Id.ToString());
            row.SetAttributeValue("ows_EncodedAbsUrl", item["EncodedAbsUrl"]);
            row.SetAttributeValue("ows_BaseName", item.IsFolder ? name : Path.GetFileNameWithoutExtension(name));
            if (!item.IsFolder && item.ParentList.BaseType == SPBaseType.DocumentLibrary)
                row.SetAttributeValue("ows_File_x0020_Type", Path.GetExtension(name).TrimStart('.'));
            // The version string is fixed at 1.0 here, whatever the item's history, unlike
            // SharePoint, which gives the item's current version.
            row.SetAttributeValue("ows__UIVersionString", "1.0");
            string checkoutUser = item.Raw("CheckoutUser");
            if (!string.IsNullOrEmpty(checkoutUser))
            {
                SPUser user = item.ParentList.ParentWeb.SiteUsers.GetByID(int.Parse(checkoutUser, CultureInfo.InvariantCulture));
                row.SetAttributeValue("ows_CheckoutUser", user.ID + ";#" + user.Name);
                row.SetAttributeValue("ows_CheckedOutUserId", user.ID + ";#" + user.Name);
            }
            return row;
        }

        /// <summary>The node itself, or its child of that name where the node wraps it.</summary>
        private static XmlNode Inner(XmlNode node, string name)
        {
            if (node == null)
                return null;
            if (node.LocalName == name)
                return node;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.LocalName == name)
                    return child;
            }
            return node.LocalName == name.ToLowerInvariant() || node.LocalName == "updates" || node.LocalName == "queryOptions" ? node : null;
        }

        private static XmlNode ToNode(XElement element)
        {
            XmlDocument document = new XmlDocument();
            using (XmlReader reader = element.CreateReader())
                document.Load(reader);
            return document.DocumentElement;
        }
    }
}
