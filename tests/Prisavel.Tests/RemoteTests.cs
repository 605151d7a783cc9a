/*
 * Exercises the remote SharePoint client against the site process that the "site" collection
 * fixture starts, checking results both through the client's own reads and directly in the XML
 * data file the site writes to. The constructor resets that file before every test, so item ids
 * and counts can be asserted against the sample data's starting state. Repository builds a client
 * over the site root, and StoredItems reads a list's items back from the file without going
 * through the client. The tests cover reading list schemas, writing items and documents, fetching
 * them by id, URI and name, deleting folders, and the error messages for items that cannot be
 * addressed.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Prisavel.SharePoint.Remote;
using Xunit;

namespace Prisavel.Tests
{
    /// <summary>
    /// Joining the "site" collection shares the one RunningSite fixture with WebPartTests, so the
    /// site process is already running when these tests start.
    /// </summary>
    [Collection("site")]
    public class RemoteTests
    {
        /// <summary>
        /// Resetting overwrites the data file the running site reads, so no test sees what an
        /// earlier test wrote.
        /// </summary>
        public RemoteTests()
        {
            SampleSite.Reset();
        }

        /// <summary>
        /// Each call builds a new provider and asks it for the repository at the site root.
        /// </summary>
        private static SPRepository Repository()
        {
            SPRepositoryRequest request = new SPRepositoryRequest();
            request.Uri = RunningSite.Url("/");
            return new SPRepositoryProvider().GetRepository(request).Repository;
        }

        /// <summary>
        /// Reads a list's items straight from the data file, so a test sees what the server stored
        /// rather than what the client reports; First throws if no list has that title.
        /// </summary>
        private static XElement[] StoredItems(string list)
        {
            return XDocument.Load(SampleSite.DataFile).Descendants("List").First(l => (string)l.Attribute("Title") == list).Element("Items").Elements("Item").ToArray();
        }

        [Fact]
        public void RepositoryReadsEveryListSchemaAndOneListByName()
        {
            SPRepository repository = Repository();
            // The titles are sorted before the comparison, so the order in which the server
            // returns lists does not matter.
            Assert.Equal(new[] { "Pages", "Shared Documents", "Tasks", "User Information List" }, repository.Lists.Values.Select(l => l.DisplayName).OrderBy(n => n));
            // Lists is keyed by list id in braces, and the lines that follow check that this entry
            // is a tasks list.
            SPList tasks = repository.Lists["{5B3C1A2D-9E8F-4D6C-A7B5-C4D3E2F1A0B9}"];
            Assert.Equal(SPListBaseType.GenericList, tasks.BaseType);
            Assert.Equal(SPListServerTemplate.Tasks, tasks.ServerTemplate);
            Assert.Equal("Lists/Tasks", tasks.RootFolder);
            // Assert.Single also fails if the Tasks list carries more than one content type.
            SPContentType task = Assert.Single(tasks.ContentTypes.Values);
            SPColumn status = task.Columns.Values.Single(c => c.Name == "Status");
            Assert.Equal(SPColumnType.Choice, status.DataType);
            Assert.Equal(new[] { "Not Started", "In Progress", "Completed" }, status.Choices);
            Assert.Equal("Not Started", status.DefaultValue);
            Assert.Equal(SPColumnType.DateTime, task.Columns.Values.Single(c => c.DisplayName == "Due Date").DataType);

            // A single list is read by its display name through GetList, with the web URI and the
            // name set on the request, not through the repository's Lists.
            SPGetListRequest byName = new SPGetListRequest();
            byName.WebUri = RunningSite.Url("/");
            byName.ListIdOrName = "Shared Documents";
            SPList documents = new SPRepositoryProvider().GetList(byName).List;
            Assert.True(documents.RequireCheckout);
            Assert.Equal(SPListBaseType.DocumentLibrary, documents.BaseType);
            Assert.Equal(new[] { "Document" }, documents.ContentTypes.Values.Select(c => c.Name));
        }

        [Fact]
        public void ItemsAndDocumentsAreWrittenReadAndTheirFoldersDeleted()
        {
            SPRepository repository = Repository();
            SPList tasks = repository.Lists.Values.First(l => l.DisplayName == "Tasks");
            SPItem task = tasks.CreateNewItem(tasks.ContentTypes.Values.First());
            task.Properties["Title"] = "Remote task";
            SPUpdateItemRequest create = new SPUpdateItemRequest();
            create.Item = task;
            task = tasks.UpdateItem(create).UpdatedItem;
            // The first item created gets id 5, the next after the sample data's tasks.
            Assert.Equal(5, task.Id);
            task.Properties["Status"] = "Completed";
            tasks.UpdateItem(create);
            // The stored item must hold both the title written at creation and the status written
            // by the second call.
            XElement stored = StoredItems("Tasks").Single(i => (string)i.Attribute("ID") == "5");
            Assert.Equal("Remote task", (string)stored.Element("Title"));
            Assert.Equal("Completed", (string)stored.Element("Status"));

            SPList documents = repository.Lists.Values.First(l => l.DisplayName == "Shared Documents");
            SPItem document = documents.CreateNewItem(documents.ContentTypes.Values.First());
            document.Name = "Notes";
            document.Extension = "txt";
            // The folder path is relative to the library root, and neither folder exists
            // beforehand: the stored data must then hold two folder entries (FSObjType 1).
            document.Folder = "Team/Minutes";
            document.Binary = Encoding.UTF8.GetBytes("remote notes");
            SPUpdateItemRequest upload = new SPUpdateItemRequest();
            upload.Item = document;
            document = documents.UpdateItem(upload).UpdatedItem;
            // Shared Documents requires checkout, yet the uploaded file must come back checked in,
            // with no CheckoutUser stored.
            Assert.False(document.CheckedOut);
            // FileLeafRef stores the name and extension joined by a dot, and FileDirRef stores the
            // library path with the item's folder appended.
            XElement file = StoredItems("Shared Documents").Single(i => (string)i.Element("FileLeafRef") == "Notes.txt");
            Assert.Equal("/Shared Documents/Team/Minutes", (string)file.Element("FileDirRef"));
            Assert.Null(file.Element("CheckoutUser"));
            Assert.Equal(2, StoredItems("Shared Documents").Count(i => (string)i.Element("FSObjType") == "1"));

            SPGetItemByIdRequest byId = new SPGetItemByIdRequest();
            byId.Id = document.Id;
            // PullBinary asks for the file content along with the item's fields.
            byId.PullBinary = true;
            Assert.Equal("remote notes", Encoding.UTF8.GetString(documents.GetItem(byId).Item.Binary));
            // an upload releases its connection: the next one does not wait for it
            upload.Item.Binary = Encoding.UTF8.GetBytes("revised notes");
            // The second upload overwrites the same file, so a read by the same id must return the
            // new text.
            documents.UpdateItem(upload);
            Assert.Equal("revised notes", Encoding.UTF8.GetString(documents.GetItem(byId).Item.Binary));
            SPGetItemByUriRequest byUri = new SPGetItemByUriRequest();
            // The path is percent-encoded as a browser sends it; the item's Name comes back
            // without its extension.
            byUri.Uri = RunningSite.Url("/Shared%20Documents/Handbook.txt");
            Assert.Equal("Handbook", documents.GetItem(byUri).Item.Name);
            SPGetItemByNameRequest byName = new SPGetItemByNameRequest();
            byName.Name = "Notes.txt";
            // FolderName is relative to the library, like the Folder set at upload, and the found
            // item reports folder and extension separately.
            byName.FolderName = "Team/Minutes";
            SPItem found = documents.GetItem(byName).Item;
            Assert.Equal("Team/Minutes", found.Folder);
            Assert.Equal("txt", found.Extension);

            SPUpdateFolderRequest folder = new SPUpdateFolderRequest();
            folder.FolderPath = "Team";
            // Deleting "Team" also takes the nested "Minutes" folder and the document inside it,
            // so the same name lookup then returns null instead of throwing.
            documents.DeleteFolder(folder);
            Assert.Null(documents.GetItem(byName).Item);
            // Three stored entries are left once both folders and the document are gone.
            Assert.Equal(3, StoredItems("Shared Documents").Length);
        }

        [Fact]
        public void ClientRefusesItemsItCannotAddressAndReportsTheServersError()
        {
            SPRepository repository = Repository();
            SPList documents = repository.Lists.Values.First(l => l.DisplayName == "Shared Documents");
            SPItem noExtension = documents.CreateNewItem(documents.ContentTypes.Values.First());
            // A document with content but no Extension cannot be given a file name. ThrowsAny
            // accepts any exception type, so only the message is checked.
            noExtension.Binary = new byte[] { 1 };
            SPUpdateItemRequest upload = new SPUpdateItemRequest();
            upload.Item = noExtension;
            Assert.Contains("Extension property must be set", Assert.ThrowsAny<Exception>(() => documents.UpdateItem(upload)).Message);

            SPList tasks = repository.Lists.Values.First(l => l.DisplayName == "Tasks");
            SPGetItemByIdRequest byId = new SPGetItemByIdRequest();
            byId.Id = 1;
            SPItem task = tasks.GetItem(byId).Item;
            // Id 0 on an existing item is refused as an invalid id; the id 99, which no stored
            // task has, is reported as a missing item.
            task.Id = 0;
            SPUpdateItemRequest update = new SPUpdateItemRequest();
            update.Item = task;
            Assert.Contains("Invalid ID for updating item", Assert.ThrowsAny<Exception>(() => tasks.UpdateItem(update)).Message);

            task.Id = 99;
            Assert.Contains("Item does not exist", Assert.ThrowsAny<Exception>(() => tasks.UpdateItem(update)).Message);
        }
    }
}
