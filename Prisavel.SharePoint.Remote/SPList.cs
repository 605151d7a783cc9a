/*
 * Holds the metadata of one SharePoint list and reads or writes its items and folders through the
 * Lists web service (lists.asmx) and plain HTTP. Public calls build CAML query or Batch XML with
 * the private builders. They send it through a Lists proxy made by CreateListService and copy the
 * reply into SPItem objects with WriteResponseIntoItem. The service endpoint and every derived URL
 * come from the request URI given to the constructor. Id, Version, WebId and RootFolder are set
 * through properties and are read during the remote calls, so they need values first. Document
 * libraries take a separate path: file bytes move by HTTP PUT and GET, and only metadata goes
 * through UpdateListItems.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Web;
using System.Net;
using System.IO;

namespace Prisavel.SharePoint.Remote
{
    /// <summary>
    /// Equals isn't overridden in this class, so the list membership checks in CreateNewItem and
    /// UpdateItem compare by reference and need this very instance.
    /// </summary>
    public class SPList
    {
        /// <summary>
        /// The Lists service endpoint and ServerFullUri are both derived from this URI; it is
        /// stored exactly as passed in.
        /// </summary>
        private string _requestUri;
        /// <summary>
        /// Keyed by content type id: CreateItemFromQueryResponse looks up each row's
        /// ows_ContentTypeId here.
        /// </summary>
        private IDictionary<string, SPContentType> contentTypes;
        private string displayName;
        private string id;
        /// <summary>
        /// Callers prepend "/" to this path and cut its length off FileDirRef values, so it is read
        /// as a list root path without leading slash. Batch RootFolder, the Folder query option,
        /// FullUri and folder parsing all build on it.
        /// </summary>
        private string rootFolder;
        private bool requireCheckout;
        private bool showUser;
        private bool allowDeletion;
        private int itemCount;
        private string description;
        private SPListBaseType baseType;
        private SPListServerTemplate serverTemplate;
        /// <summary>
        /// Sent as the ListVersion attribute of every Batch element.
        /// </summary>
        private string version;
        /// <summary>
        /// Joined to ServerFullUri by FullWebUri; an empty value means the server part alone.
        /// </summary>
        private string webUri;
        private string defaultViewUri;
        /// <summary>
        /// Passed as the web id argument of every GetListItems call.
        /// </summary>
        private string webId;
        private bool enableAttachments;
        private bool enableModeration;
        private bool enableVersioning;
        private bool hidden;
        private DateTime modified;
        private DateTime created;

        /// <summary>
        /// Only the request URI is set here; all other metadata arrives afterwards through the
        /// property setters.
        /// </summary>
        internal SPList(string requestUri)
        {
            this._requestUri = requestUri;
        }

        public IDictionary<string, SPContentType> ContentTypes
        {
            get { return this.contentTypes; }
            set { this.contentTypes = value; }
        }

        public string DisplayName
        {
            get { return this.displayName; }
            set { this.displayName = value; }
        }

        public string Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string RootFolder
        {
            get { return this.rootFolder; }
            set { this.rootFolder = value; }
        }

        public bool RequireCheckout
        {
            get { return this.requireCheckout; }
            set { this.requireCheckout = value; }
        }

        public bool ShowUser
        {
            get { return this.showUser; }
            set { this.showUser = value; }
        }

        public bool AllowDeletion
        {
            get { return this.allowDeletion; }
            set { this.allowDeletion = value; }
        }

        public int ItemCount
        {
            get { return this.itemCount; }
            set { this.itemCount = value; }
        }

        public string Description
        {
            get { return this.description; }
            set { this.description = value; }
        }

        public SPListBaseType BaseType
        {
            get { return this.baseType; }
            set { this.baseType = value; }
        }

        public SPListServerTemplate ServerTemplate
        {
            get { return this.serverTemplate; }
            set { this.serverTemplate = value; }
        }

        public string Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        public string WebUri
        {
            get { return this.webUri; }
            set { this.webUri = value; }
        }

        public string DefaultViewUri
        {
            get { return this.defaultViewUri; }
            set { this.defaultViewUri = value; }
        }

        public string FullUri
        {
            get { 
                // UrlPathEncode escapes spaces, so a RootFolder of "Shared Documents" appears as
                // "Shared%20Documents" after the scheme and authority.
                return ServerFullUri + "/" 
                    + HttpUtility.UrlPathEncode(this.RootFolder); 
            }
        }

        public string FullWebUri
        {
            get
            {
                // With a null or empty WebUri the result is just the server part, with no trailing
                // slash.
                if (!string.IsNullOrEmpty(this.WebUri))
                    return ServerFullUri + "/" 
                        + HttpUtility.UrlPathEncode(this.WebUri);
                else
                    return ServerFullUri;
            }
        }

        public string RequestFullUri
        {
            get { return this._requestUri; }
        }

        public string ServerFullUri
        {
            get
            {
                // Only scheme and authority (host plus any non-default port) are kept and the path
                // is dropped, so the result never ends in a slash. A request URI that isn't
                // absolute makes the Uri constructor throw UriFormatException.
                Uri requestUri = new Uri(this.RequestFullUri);
                return requestUri.Scheme + "://" + requestUri.Authority;
            }
        }

        public string DefaultViewFullUri
        {
            get
            {
                // DefaultViewUri is treated as server-relative and joined to the server part the
                // same way as FullUri.
                return ServerFullUri + "/"
                    + HttpUtility.UrlPathEncode(this.DefaultViewUri);
            }
        }

        public string WebId
        {
            get { return this.webId; }
            set { this.webId = value; }
        }

        public bool EnableAttachments
        {
            get { return this.enableAttachments; }
            set { this.enableAttachments = value; }
        }

        public bool EnableModeration
        {
            get { return this.enableModeration; }
            set { this.enableModeration = value; }
        }

        public bool EnableVersioning
        {
            get { return this.enableVersioning; }
            set { this.enableVersioning = value; }
        }

        public bool Hidden
        {
            get { return this.hidden; }
            set { this.hidden = value; }
        }

        public DateTime Modified
        {
            get { return this.modified; }
            set { this.modified = value; }
        }

        public DateTime Created
        {
            get { return this.created; }
            set { this.created = value; }
        }

        public SPItem CreateNewItem(SPContentType contentType)
        {
            // The content type must point back at this same list instance, or no item is made.
            if (!contentType.List.Equals(this))
                throw new Exception("ContentType doesn't belong to this list.");

            // Created with true here, while items read from the server are created with false in
            // CreateItemFromQueryResponse.
            SPItem item = new SPItem(contentType, true);

            // Each column of the content type becomes a property, holding its DefaultValue or an
            // empty string when none is set. CreateListItemNode later skips empty values, so such
            // columns are not sent on save.
            foreach(SPColumn column in contentType.Columns.Values)
            {
                item.Properties.Add(column.Name, 
                    column.DefaultValue != null ? 
                    column.DefaultValue : string.Empty);
            }

            // The key is added only when no column supplied it, so the assignment below works
            // either way and stores the content type's name.
            if (!item.Properties.ContainsKey("ContentType"))
                item.Properties.Add("ContentType", string.Empty);

            item.Properties["ContentType"] = contentType.Name;
            item.Properties.Add("ContentTypeId", contentType.Id);

            return item;
        }

        /// <summary>
        /// Saves one item. The steps run in this order: optional folder creation, then for
        /// libraries the file upload, then the metadata batch, then an optional check-in. After a
        /// success the server's reply is copied back into the same item, which is returned in the
        /// response.
        /// </summary>
        public SPUpdateItemResponse UpdateItem(SPUpdateItemRequest request)
        {
            XmlNode xnResponse = null;
            XmlNode xnRequest = null;

            string docUrl = string.Empty;
            byte[] binary = null;

            SPUpdateItemResponse response = new SPUpdateItemResponse();

            if (!request.Item.ContentType.List.Equals(this))
                throw new Exception("The Item doesn't belong to this List.");

            // Create folder if need be
            if(!string.IsNullOrEmpty(request.Item.Folder) && request.AutoGenerateFolders)
            {
                // Each level of Item.Folder is created before any upload or batch, since the PUT
                // URL and the batch RootFolder point inside it. A folder "a/b" creates "a", then
                // "b" inside it, and skips levels that exist.
                SPUpdateFolderRequest r = new SPUpdateFolderRequest();
                r.FolderPath = request.Item.Folder;
                r.Credentials = request.Credentials;
                
                CreateFolder(r);
            }

            // One proxy serves every service call here and is disposed in the finally block, on
            // failure too.
            SharePointLists.Lists lists = CreateListService(RequestFullUri, request.Credentials);
            try
            {

                if (this.BaseType == SPListBaseType.DocumentLibrary)
                {
                    // The same URL is used for the PUT upload and for CheckInFile below.
                    docUrl = request.Item.GetUrl();
                    binary = request.Item.Binary;

                    if (binary == null || binary.Length < 1)
                        throw new Exception("Error importing item. No binary was " +
                            "supplied for uploading to a Document Library.");

                    // The file is PUT first, so the metadata batch below updates an item that
                    // already exists. That is why Cmd is always "Update" on this path, for new
                    // items as well.
                    UploadDocument(docUrl, binary, request.Credentials);

                    xnRequest = CreateListItemNode(
                            request.Item, "Update", request.Item.Folder);
                    xnResponse = lists.UpdateListItems(this.Id, xnRequest);

                    // The first child of the result holds the error code; any value other than
                    // "0x00000000" counts as failure, and the text of the second child becomes the
                    // exception message.
                    if (!xnResponse.FirstChild.FirstChild.InnerText.Equals("0x00000000"))
                        throw new Exception(xnResponse.FirstChild.ChildNodes[1].InnerText);

                    // A third child is the row the server stored. It is read back so the item gets
                    // its ID, version, name and folder.
                    if (xnResponse.FirstChild.ChildNodes.Count > 2)
                    {
                        WriteResponseIntoItem(request.Item,
                            xnResponse.FirstChild.ChildNodes[2]);
                    }

                    // Check-in runs only when the list requires checkout and the caller asked for
                    // it. CheckedOut is cleared only when the service reports success, and the
                    // check-in comment differs for new and existing items.
                    if (this.RequireCheckout
                        && request.CheckIn)
                    {
                        if (lists.CheckInFile(docUrl, 
                            request.Item.IsNew ? "Uploaded." : "Updated.", "1"))
                            request.Item.CheckedOut = false;
                    }
                }
                else
                {
                    // Other lists send New or Update depending on IsNew; Update needs a positive
                    // item Id, which CreateListItemNode enforces.
                    xnRequest = CreateListItemNode(
                        request.Item, request.Item.IsNew ? "New" : "Update",
                        request.Item.Folder
                        );
                    xnResponse = lists.UpdateListItems(this.Id, xnRequest);

                    if (!xnResponse.FirstChild.FirstChild.InnerText.Equals("0x00000000"))
                        throw new Exception(xnResponse.FirstChild.ChildNodes[1].InnerText);

                    if (xnResponse.FirstChild.ChildNodes.Count > 2)
                    {
                        WriteResponseIntoItem(request.Item,
                            xnResponse.FirstChild.ChildNodes[2]);
                    }
                }

                // The item is marked not new only after a successful save, so a later call updates
                // it instead of adding another. The response carries the same instance that was
                // passed in.
                request.Item.IsNew = false;
                response.UpdatedItem = request.Item;
                return response;
            }
            finally
            {
                if (lists != null)
                    lists.Dispose();
            }
        }

        /// <summary>
        /// Looks up one item by its ID with recursive scope, so items in subfolders are found. Only
        /// the first z:row of the first rs:data node is used, and Item stays unset when nothing
        /// matches. Binaries are downloaded only for document libraries and only when PullBinary is
        /// set.
        /// </summary>
        public SPGetItemResponse GetItem(SPGetItemByIdRequest request)
        {
            SPGetItemResponse response = new SPGetItemResponse();

            XmlNode xnResults = null;
            XmlNode xnQuery = CreateItemQueryById(request.Id);
            XmlNode xnQueryOptions = CreateQueryOptions(null, true);
            XmlNode xnViewFields = CreateQueryView();

            using (SharePointLists.Lists lists =
                        CreateListService(RequestFullUri, request.Credentials))
            {
                xnResults =
                    lists.GetListItems(Id, string.Empty,
                        xnQuery, xnViewFields, string.Empty,
                        xnQueryOptions, WebId);

                // Rows sit under the rs:data child of the reply, one z:row element per item.
                foreach (XmlNode xn in xnResults.ChildNodes)
                {
                    if (xn.Name.Equals("rs:data"))
                    {
                        foreach (XmlNode xnnn in xn.ChildNodes)
                        {
                            if (xnnn.Name.Equals("z:row"))
                            {
                                response.Item = CreateItemFromQueryResponse(
                                    xnnn,
                                    this.BaseType == SPListBaseType.DocumentLibrary
                                        && request.PullBinary,
                                    request.Credentials);
                                break;
                            }
                        }

                        // The outer loop stops after the first rs:data node even when that node
                        // held no row.
                        break;
                    }
                }
            }

            return response;
        }

            /// <summary>
            /// Same flow as the lookup by ID, but it matches FileRef against the server-relative
            /// path built by CreateItemQueryByUri, again with recursive scope.
            /// </summary>
            public SPGetItemResponse GetItem(SPGetItemByUriRequest request)
        {
            SPGetItemResponse response = new SPGetItemResponse();

            XmlNode xnResults = null;
            XmlNode xnQuery = CreateItemQueryByUri(request.Uri);
            XmlNode xnQueryOptions = CreateQueryOptions(null, true);
            XmlNode xnViewFields = CreateQueryView();

            using (SharePointLists.Lists lists =
                        CreateListService(RequestFullUri, request.Credentials))
            {
                xnResults =
                    lists.GetListItems(Id, string.Empty,
                        xnQuery, xnViewFields, string.Empty,
                        xnQueryOptions, WebId);

                foreach (XmlNode xn in xnResults.ChildNodes)
                {
                    if (xn.Name.Equals("rs:data"))
                    {
                        foreach (XmlNode xnnn in xn.ChildNodes)
                        {
                            if (xnnn.Name.Equals("z:row"))
                            {
                                response.Item = CreateItemFromQueryResponse(
                                    xnnn,
                                    this.BaseType == SPListBaseType.DocumentLibrary
                                        && request.PullBinary,
                                    request.Credentials);
                                break;
                            }
                        }

                        break;
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Matches FileLeafRef, the file name, with a non-recursive query. It is limited by a
        /// Folder option only when request.FolderName is non-empty, so equal names in other folders
        /// are not searched.
        /// </summary>
        public SPGetItemResponse GetItem(SPGetItemByNameRequest request)
        {
            SPGetItemResponse response = new SPGetItemResponse();

            XmlNode xnResults = null;
            XmlNode xnQuery = CreateItemQueryByName(request.Name);
            XmlNode xnQueryOptions = CreateQueryOptions(request.FolderName, false);
            XmlNode xnViewFields = CreateQueryView();

            using (SharePointLists.Lists lists =
                        CreateListService(RequestFullUri, request.Credentials))
            {
                xnResults =
                    lists.GetListItems(Id, string.Empty,
                        xnQuery, xnViewFields, string.Empty,
                        xnQueryOptions, WebId);

                foreach (XmlNode xn in xnResults.ChildNodes)
                {
                    if (xn.Name.Equals("rs:data"))
                    {
                        foreach (XmlNode xnnn in xn.ChildNodes)
                        {
                            if (xnnn.Name.Equals("z:row"))
                            {
                                response.Item = CreateItemFromQueryResponse(
                                    xnnn,
                                    this.BaseType == SPListBaseType.DocumentLibrary
                                        && request.PullBinary,
                                    request.Credentials);
                                break;
                            }
                        }

                        break;
                    }
                }
            }

            return response;
        }

        public void CreateFolder(SPUpdateFolderRequest request)
        {
            // Empty entries are dropped, so doubled slashes are harmless: "/a/b//c/" gives [a, b,
            // c].
            string[] folders =
                request.FolderPath
                    .Trim(
                        new char[] { 
                            '/' })
                                .Split(new char[] { 
                                    '/' }, 
                                    StringSplitOptions.RemoveEmptyEntries);
            
            // A null root means the list root, and CreateBatchElement then adds no RootFolder
            // attribute. In the example the calls are (a, null), (b, "a"), (c, "a/b").
            string root = null;

            for (int i = 0; i < folders.Length; i++)
            {
                CreateFolder(folders[i], root, request.Credentials);
                
                if (root == null)
                    root = folders[i];
                else
                    root = root + "/" + folders[i];
            }
        }

        /// <summary>
        /// Splits the path into the parent path and the last name, looks the folder up by name
        /// inside that parent and deletes it by ID. When no folder is found it returns without a
        /// service call, so deleting a missing folder is a no-op.
        /// </summary>
        public void DeleteFolder(SPUpdateFolderRequest request)
        {
            string folderName = string.Empty;
            string rootFolder = null;

            string folderPath = request.FolderPath;
            string[] paths =
               folderPath
                   .Trim(
                       new char[] {
                            '/' })
                          .Split(new char[] { 
                                '/' }, 
                                StringSplitOptions.RemoveEmptyEntries);

            // For "/a/b/c", rootFolder becomes "a/b" and folderName becomes "c". A one-level path
            // "x" leaves rootFolder null, so the lookup runs at the list root.
            if (paths.Length > 1)
            {
                rootFolder = paths[0];

                for (int i = 1; i < paths.Length - 1; i++)
                    rootFolder = rootFolder + "/" + paths[i];

                folderName = paths[paths.Length - 1];
            }
            else
                folderName = paths[0];

            int folderId = GetFolderId(folderName, rootFolder, request.Credentials);
            // GetFolderId returns -1 when no folder matches.
            if (folderId < 1)
                return;

            XmlNode response = null;

            StringBuilder sbRequest = new StringBuilder();

            sbRequest.Append("<Method ID=\"1\" Cmd=\"Delete\">");
            sbRequest.Append(string.Format("<Field Name=\"ID\">{0}</Field>", folderId));
            // Same FSObjType field and value that the private CreateFolder sends when it makes a
            // folder.
            sbRequest.Append("<Field Name=\"FSObjType\">1</Field>");
            sbRequest.Append("</Method>");
            
            // The batch is scoped to the parent folder, the same place the lookup searched.
            XmlNode xnRequest = CreateBatchElement(rootFolder);
            xnRequest.InnerXml = sbRequest.ToString();

            SharePointLists.Lists lists =
                CreateListService(RequestFullUri, request.Credentials);

            try
            {
                response = lists.UpdateListItems(Id, xnRequest);
                if (!response.FirstChild.FirstChild.InnerText.Equals("0x00000000"))
                    throw new Exception(response.FirstChild.ChildNodes[1].InnerText);
            }
            finally
            {
                if (lists != null)
                    lists.Dispose();
            }
        }

        #region Private Member

        /// <summary>
        /// Creates one folder named folderName inside rootFolder, which is relative to the list
        /// root or is the root itself when null. It first checks whether a folder of that name
        /// already exists there, costing one extra GetListItems call per level.
        /// </summary>
        private void CreateFolder(string folderName, string rootFolder, NetworkCredential creds)
        {
            if (FolderExists(folderName, rootFolder, creds))
                return;

            XmlNode xnResponse = null;

            StringBuilder sbRequest = new StringBuilder();

            sbRequest.Append("<Method ID=\"1\" Cmd=\"New\">");
            sbRequest.Append("<Field Name=\"ID\">New</Field>");
            sbRequest.Append("<Field Name=\"FSObjType\">1</Field>");
            // Escape turns XML special characters such as & and < into entities, since the name is
            // put into markup that InnerXml parses below.
            sbRequest.Append(string.Format("<Field Name=\"BaseName\">{0}</Field>",
                System.Security.SecurityElement.Escape(folderName)));
            sbRequest.Append("</Method>");

            XmlNode xnRequest = CreateBatchElement(rootFolder);
            xnRequest.InnerXml = sbRequest.ToString();

            using (SharePointLists.Lists lists = CreateListService(RequestFullUri, creds))
            {
                xnResponse = lists.UpdateListItems(Id, xnRequest);
                if (!xnResponse.FirstChild.FirstChild.InnerText.Equals("0x00000000"))
                    throw new Exception(xnResponse.FirstChild.ChildNodes[1].InnerText);
            }
        }

        private bool FolderExists(string folderName, string rootFolder, NetworkCredential creds)
        {
            return GetFolderId(folderName, rootFolder, creds) > 0;
        }

        /// <summary>
        /// Lists the folders directly inside rootFolder, non-recursively, and returns the ID of the
        /// first one whose BaseName equals folderName, ignoring case. It returns -1 when none
        /// matches. The query selects only folder rows; the name comparison happens here in code.
        /// </summary>
        private int GetFolderId(string folderName, string rootFolder, NetworkCredential creds)
        {
            XmlNode xnResults = null;
            XmlNode xnQuery = CreateFolderQuery();
            XmlNode xnQueryOptions = CreateQueryOptions(rootFolder, false);
            XmlNode xnViewFields = CreateQueryView();

            using (SharePointLists.Lists lists = CreateListService(RequestFullUri, creds))
            {
                xnResults =
                    lists.GetListItems(Id, string.Empty,
                        xnQuery, xnViewFields, string.Empty,
                        xnQueryOptions, WebId);

                foreach (XmlNode xn in xnResults.ChildNodes)
                {
                    if (xn.Name.Equals("rs:data"))
                    {
                        foreach (XmlNode xnnn in xn.ChildNodes)
                        {
                            if (xnnn.Name.Equals("z:row"))
                            {
                                XmlAttribute attrName = xnnn.Attributes["ows_BaseName"];

                                if (attrName != null
                                    && attrName.Value.Equals(
                                            folderName,
                                            StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // ows_ID holds the numeric list item ID, which DeleteFolder
                                    // then puts into its Delete batch.
                                    return int.Parse(xnnn.Attributes["ows_ID"].Value);
                                }
                            }
                        }

                        break;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Copies every attribute of a row into the item. The "ows_" prefix is removed, known names
        /// go to typed properties, and any other name is stored in Properties, replacing an earlier
        /// value. Used for rows from both UpdateListItems and GetListItems.
        /// </summary>
        private void WriteResponseIntoItem(SPItem item, XmlNode xmlNode)
        {
            string[] values = null;

            foreach (XmlAttribute attr in xmlNode.Attributes)
            {
                string name = attr.Name;
                // "ows_Title" becomes "Title"; attribute names without the prefix are kept as they
                // are.
                if (name.StartsWith("ows_"))
                    name = name.Substring(4, name.Length - 4);

                switch (name)
                {
                    case "ID":
                        item.Id = int.Parse(attr.Value);
                        break;

                    case "_UIVersionString":
                        item.Version = attr.Value;
                        break;
                    
                    case "BaseName":
                        item.Name = attr.Value;
                        break;
                   
                    case "File_x0020_Type":
                        item.Extension = attr.Value;
                        break;

                    case "CheckedoutUser":
                        item.CheckedoutUser = attr.Value;
                        break;

                    case "CheckedOutUserId":
                        // The value has the form "id;#text", and two parts mean a user holds the
                        // checkout. This branch only ever sets the flag to true, never back to
                        // false.
                        values = attr.Value.Split(new string[] { ";#" },
                            StringSplitOptions.RemoveEmptyEntries);

                        if (values.Length == 2)
                            item.CheckedOut = true;
                        break;
                 
                    case "Attachments":
                        // Because IncludeAttachmentUrls is requested in every query, the value
                        // lists attachment URLs separated by ";#"; empty pieces are dropped.
                        item.AttachmentUrls =
                            attr.Value.Split(new string[] { ";#" },
                                StringSplitOptions.RemoveEmptyEntries);
                        break;

                    case "FileDirRef":
                        // Example: "7;#Shared Documents/a/b" with RootFolder "Shared Documents"
                        // (16 characters) keeps "/a/b" after the first 16 characters are dropped,
                        // then "a/b" after the trim. A path no longer than RootFolder, such as an
                        // item at the list root, leaves Folder unchanged.
                        values = attr.Value.Split(new string[] { ";#" },
                            StringSplitOptions.RemoveEmptyEntries);

                        if (values.Length == 2)
                        {
                            values[1] = values[1].Trim(new char[] { '/' });

                            if (values[1].Length > this.RootFolder.Length)
                            {
                                item.Folder = values[1].Substring(
                                        this.RootFolder.Length, values[1].Length - this.RootFolder.Length
                                        ).Trim(new char[] { '/' });
                            }
                        }
                        break;
                    
                    default:
                        item.Properties[name] = attr.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the Batch root for UpdateListItems in a fresh XmlDocument, and callers fill it
        /// through InnerXml. OnError, ListVersion and PreCalc are set on every batch.
        /// </summary>
        private XmlElement CreateBatchElement(string rootFolder)
        {
            XmlDocument xd = new XmlDocument();
            XmlElement xElement = xd.CreateElement("Batch");
            xElement.SetAttribute("OnError", "Continue");
            xElement.SetAttribute("ListVersion", this.Version);
            xElement.SetAttribute("PreCalc", "TRUE");
            
            // A rootFolder "a/b" becomes "/Shared Documents/a/b" for a list whose RootFolder is
            // "Shared Documents". A null or empty value leaves the attribute off.
            if (!string.IsNullOrEmpty(rootFolder))
            {
                rootFolder = rootFolder.Trim(new char[] { '/' });
                rootFolder = "/" + this.RootFolder + "/" + rootFolder;
                xElement.SetAttribute("RootFolder", rootFolder);
            }

            return xElement;
        }

        /// <summary>
        /// Every query asks for attachment URLs. Recursive scope extends it to items in subfolders,
        /// and a Folder element limits it to one folder, whose path is built as in
        /// CreateBatchElement.
        /// </summary>
        private XmlNode CreateQueryOptions(string rootFolder, bool isRecursiveQuery)
        {
            XmlDocument xd = new XmlDocument();
            XmlNode xNode = xd.CreateNode(XmlNodeType.Element, "QueryOptions", string.Empty);

            XmlElement xElement = xd.CreateElement("IncludeAttachmentUrls");
            xElement.InnerText = "TRUE";

            xNode.AppendChild(xElement);

            if (isRecursiveQuery)
            {
                xElement = xd.CreateElement("ViewAttributes");
                xElement.SetAttribute("Scope", "Recursive");

                xNode.AppendChild(xElement);
            }

            if (!string.IsNullOrEmpty(rootFolder))
            {
                XmlElement folderElement = xd.CreateElement("Folder");
                
                rootFolder = rootFolder.Trim(new char[] { '/' });
                rootFolder = "/" + this.RootFolder + "/" + rootFolder;
                
                folderElement.InnerText = System.Security.SecurityElement.Escape(rootFolder);

                xNode.AppendChild(folderElement);
            }

            return xNode;
        }

        /// <summary>
        /// CAML filter that keeps only rows whose ContentType equals the text "Folder"; GetFolderId
        /// picks the name among them.
        /// </summary>
        private XmlNode CreateFolderQuery()
        {
            XmlDocument xd = new XmlDocument();
            XmlNode xNode = xd.CreateNode(
                XmlNodeType.Element, 
                "Query", 
                string.Empty);

            StringBuilder query = new StringBuilder();

            query.Append("<Where>");
            query.Append("<Eq>");
            query.Append("<FieldRef Name='ContentType' />");
            query.Append("<Value Type='Text'>Folder</Value>");
            query.Append("</Eq>");
            query.Append("</Where>");

            xNode.InnerXml = query.ToString();

            return xNode;
        }

        private XmlNode CreateItemQueryById(int itemId)
        {
            XmlDocument xd = new XmlDocument();
            XmlNode xNode = xd.CreateNode(
                XmlNodeType.Element,
                "Query",
                string.Empty);

            StringBuilder query = new StringBuilder();

            query.Append("<Where>");
            query.Append("<Eq>");
            query.Append("<FieldRef Name='ID' />");
            // The integer is formatted straight into a Counter value, matching the ID column.
            query.Append(string.Format("<Value Type='Counter'>{0}</Value>", itemId));
            query.Append("</Eq>");
            query.Append("</Where>");

            xNode.InnerXml = query.ToString();

            return xNode;
        }

        /// <summary>
        /// Turns an absolute or server-relative item URI into the relative path that FileRef is
        /// compared with. Example: the server part followed by "/Shared%20Documents/a.doc" becomes
        /// "Shared Documents/a.doc". The server-prefix test ignores case, and only "%20" sequences
        /// are turned back into spaces.
        /// </summary>
        private XmlNode CreateItemQueryByUri(string itemUri)
        {
            XmlDocument xd = new XmlDocument();
            XmlNode xNode = xd.CreateNode(
                XmlNodeType.Element,
                "Query",
                string.Empty);

            StringBuilder query = new StringBuilder();
            string serverFullUri = this.ServerFullUri.Trim(new char[] { '/' });
            
            if (itemUri.StartsWith(serverFullUri, StringComparison.InvariantCultureIgnoreCase))
                itemUri = itemUri.Substring(serverFullUri.Length, itemUri.Length - serverFullUri.Length);

            itemUri = itemUri.Trim(new char[] { '/' }).Replace("%20", " ");

            query.Append("<Where>");
            query.Append("<Eq>");
            query.Append("<FieldRef Name='FileRef' />");
            query.Append(string.Format("<Value Type='Text'>{0}</Value>",
                System.Security.SecurityElement.Escape(itemUri)));
            query.Append("</Eq>");
            query.Append("</Where>");

            xNode.InnerXml = query.ToString();

            return xNode;
        }

        private XmlNode CreateItemQueryByName(string fileName)
        {
            XmlDocument xd = new XmlDocument();
            XmlNode xNode = xd.CreateNode(
                XmlNodeType.Element,
                "Query",
                string.Empty);

            StringBuilder query = new StringBuilder();

            query.Append("<Where>");
            query.Append("<Eq>");
            // FileLeafRef is the file name with extension; the name is escaped before it goes into
            // the query markup.
            query.Append("<FieldRef Name='FileLeafRef' />");
            query.Append(string.Format("<Value Type='Text'>{0}</Value>",
                System.Security.SecurityElement.Escape(fileName)));
            query.Append("</Eq>");
            query.Append("</Where>");

            xNode.InnerXml = query.ToString();

            return xNode;
        }

        /// <summary>
        /// An empty ViewFields element, passed unchanged to every GetListItems call.
        /// </summary>
        private XmlNode CreateQueryView()
        {
            XmlDocument xd = new XmlDocument();
            XmlNode xNode = xd.CreateNode(XmlNodeType.Element, "ViewFields", string.Empty);

            return xNode;
        }

        /// <summary>
        /// The row's content type id must be a key of ContentTypes, or this throws. The item is
        /// then filled by WriteResponseIntoItem. When downloadDocument is set, its bytes are
        /// fetched from the EncodedAbsUrl property, which the row filled through the default
        /// branch.
        /// </summary>
        private SPItem CreateItemFromQueryResponse(
            XmlNode xnItem, 
            bool downloadDocument,
            NetworkCredential creds)
        {
            SPItem item = null;

            XmlAttribute attrContentTypeId = null;

            attrContentTypeId = xnItem.Attributes["ows_ContentTypeId"];
            if (attrContentTypeId == null ||
                !this.ContentTypes.Keys.Contains(attrContentTypeId.Value))
                throw new Exception("The items content type could not be found.");

            item = new SPItem(this.ContentTypes[attrContentTypeId.Value], false);

            WriteResponseIntoItem(item, xnItem);

            if (downloadDocument)
            {
                string url = item.Properties["EncodedAbsUrl"];

                item.Binary = DownloadDocument(url, creds);
            }

            return item;
        }

        private byte[] DownloadDocument(string docUrl, NetworkCredential creds)
        {
            WebClient req = new WebClient();
            req.Credentials = creds;
            // Null credentials switch to the process's default credentials; the whole document is
            // read into memory.
            req.UseDefaultCredentials = (creds == null);

            return req.DownloadData(docUrl);
        }

        /// <summary>
        /// PUTs the bytes to docUrl through a 1024-byte buffer, so a 2500-byte file is written as
        /// 1024, 1024 and 452 bytes. The response is fetched and closed, which completes the
        /// request and raises HTTP failures as WebException.
        /// </summary>
        private void UploadDocument(string docUrl, byte[] binary, NetworkCredential creds)
        {
            Stream stream;
            WebRequest req = WebRequest.Create(docUrl);
            req.Credentials = creds;
            req.UseDefaultCredentials = (creds == null);
            req.Method = "PUT";

            byte[] buf = new byte[1024];
            using (stream = req.GetRequestStream())
            {
                using (MemoryStream mem = new MemoryStream(binary))
                {
                    for (int j = mem.Read(buf, 0, buf.Length);
                        j > 0;
                        j = mem.Read(buf, 0, buf.Length))
                        stream.Write(buf, 0, j);
                }
            }

            req.GetResponse().Close();
        }

        /// <summary>
        /// Builds a one-method Batch for UpdateListItems with the given command and the item's
        /// fields, scoped to rootFolder.
        /// </summary>
        private XmlNode CreateListItemNode(SPItem item, string command, string rootFolder)
        {
            StringBuilder sbStart = new StringBuilder();
            sbStart.Append("<Method ID=\"1\" Cmd=\"");
            sbStart.Append(command);
            sbStart.Append("\">");

            // Library items are addressed by FileRef, the escaped item URL, with an empty ID
            // field. Other lists send ID only for Update and no ID for New.
            if (item.ContentType.List.BaseType == SPListBaseType.DocumentLibrary)
                sbStart.Append(string.Format(
                    "<Field Name=\"ID\" /><Field Name=\"FileRef\">{0}</Field>",
                    System.Security.SecurityElement.Escape(item.GetUrl())));
            else
            {
                if (command.Equals("Update"))
                {
                    if (item.Id < 1)
                        throw new Exception("Invalid ID for updating item. Item ID must be greater that zero.");

                    sbStart.Append(string.Format("<Field Name=\"ID\">{0}</Field>", item.Id));
                }
            }

            // A property is sent only when all four tests pass. A content type column must match
            // its key, ignoring case. Its value must not be empty. The column must not be
            // SelectFilename, FileLeafRef or Parallel. The field then uses the column's own
            // spelling of the name and its DataType.
            foreach (string key in item.Properties.Keys)
            {
                SPColumn col = GetColumnByName(key, item.ContentType.Columns);

                if (col == null
                    || item.Properties[key] == string.Empty
                    || col.Name.Equals("SelectFilename")
                    || col.Name.Equals("FileLeafRef")
                    || col.Name.Equals("Parallel"))
                    continue;

                sbStart.Append("<Field Name=\"");
                sbStart.Append(col.Name);
                sbStart.Append("\" Type=\"");
                sbStart.Append(col.DataType.ToString());
                sbStart.Append("\">");
                sbStart.Append(System.Security.SecurityElement.Escape(item.Properties[key]));
                sbStart.Append("</Field>");
            }

            sbStart.Append("</Method>");

            XmlElement xmlElementNodes = CreateBatchElement(rootFolder);
            xmlElementNodes.InnerXml = sbStart.ToString();

            return xmlElementNodes;
        }

        /// <summary>
        /// Searches linearly on each column's Name, ignoring case, not on the dictionary key, and
        /// returns the first match or null.
        /// </summary>
        private SPColumn GetColumnByName(string key, IDictionary<string, SPColumn> columns)
        {
            foreach (string col in columns.Keys)
            {
                if (key.Equals(columns[col].Name, StringComparison.InvariantCultureIgnoreCase))
                    return columns[col];
            }

            return null;
        }

        private SharePointLists.Lists CreateListService(string baseUri, NetworkCredential creds)
        {
            SharePointLists.Lists listservice = new SharePointLists.Lists();
            // Trailing slashes are trimmed first, so a base URI ending in "/sites/a/" gives
            // ".../sites/a/_vti_bin/lists.asmx" without a doubled slash. Every caller disposes the
            // returned proxy.
            listservice.Url = baseUri.TrimEnd(new char[] { '/' }) + "/"
                + "_vti_bin/lists.asmx";
            listservice.Credentials = creds;
            // Null credentials make the proxy use the process's default credentials.
            listservice.UseDefaultCredentials = (creds == null);

            return listservice;
        }

        #endregion
    }
}
