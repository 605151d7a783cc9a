/*
 * Runs the remote repository through a full round trip against one site. It loads the site's lists
 * and prints each list's content types and columns. It writes a task and a document with
 * UpdateItem, keeping the item each write returns so its Id and URL are known. It reads the task
 * back by Id and the document by URL and by name. Finally it deletes the document's top folder and
 * repeats the name lookup to report whether the document is gone. Each step uses the results of
 * the steps before it, so their order matters.
 */
using System;
using System.Linq;
using System.Text;

namespace Prisavel.SharePoint.Remote.Example
{
	/// <summary>
	/// Reads a remote site's lists, writes an item and a document, reads them back and removes the document's folder.
	/// Usage: RemoteExample.exe [site URL, http://127.0.0.1:8080 by default]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args) {
			// The first argument overrides the default site URL.
			string siteUrl = args.Length > 0 ? args[0] : "http://127.0.0.1:8080";

			SPRepositoryRequest repositoryRequest = new SPRepositoryRequest();
			repositoryRequest.Uri = siteUrl;
			// The request only carries the site URL; the returned repository exposes the lists as
			// a keyed collection whose Values are iterated below.
			SPRepository repository = new SPRepositoryProvider().GetRepository(repositoryRequest).Repository;
			foreach (SPList list in repository.Lists.Values.OrderBy(l => l.DisplayName)) {
				Console.WriteLine("{0} ({1}, {2} items)", list.DisplayName, list.BaseType, list.ItemCount);
				foreach (SPContentType contentType in list.ContentTypes.Values) {
					Console.WriteLine("  {0}: {1}", contentType.Name,
						string.Join(", ", contentType.Columns.Values.Select(c => c.DisplayName + " [" + c.DataType + "]").ToArray()));
				}
			}

			// First throws when no list has this display name, so the site needs a Tasks list and
			// a Shared Documents library.
			SPList tasks = repository.Lists.Values.First(l => l.DisplayName == "Tasks");
			SPItem task = tasks.CreateNewItem(tasks.ContentTypes.Values.First());
			task.Properties["Title"] = "Call the remote office";
			task.Properties["Status"] = "In Progress";
			// Values are sent as text, with the date in the sortable pattern.
			task.Properties["DueDate"] = DateTime.Today.AddDays(7).ToString("s");
			SPUpdateItemRequest updateTask = new SPUpdateItemRequest();
			updateTask.Item = task;
			// The returned item replaces the local one; its Id feeds the by-Id lookup below.
			task = tasks.UpdateItem(updateTask).UpdatedItem;
			Console.WriteLine("Created task {0}: {1}", task.Id, task.Properties["Title"]);

			SPList documents = repository.Lists.Values.First(l => l.DisplayName == "Shared Documents");
			// The content type is picked by name here, while the task above simply took the first
			// one.
			SPItem document = documents.CreateNewItem(documents.ContentTypes.Values.First(c => c.Name == "Document"));
			document.Name = "Remote report";
			document.Extension = "txt";
			// A nested path; AutoGenerateFolders defaults to true, so the upload request may
			// create the missing folders.
			document.Folder = "Remote/2026";
			// Name plus Extension give the file name used by the by-name lookup below.
			document.Binary = Encoding.UTF8.GetBytes("Written through the lists web service.");
			document.Properties["Title"] = "Remote report";
			SPUpdateItemRequest upload = new SPUpdateItemRequest();
			upload.Item = document;
			document = documents.UpdateItem(upload).UpdatedItem;
			Console.WriteLine("Uploaded {0} as document {1} in {2}, checked out: {3}", document.GetUrl(), document.Id, document.Folder, document.CheckedOut);

			SPGetItemByIdRequest byId = new SPGetItemByIdRequest();
			byId.Id = task.Id;
			Console.WriteLine("By ID:   task {0}: {1}, {2}", byId.Id, tasks.GetItem(byId).Item.Properties["Title"], tasks.GetItem(byId).Item.Properties["Status"]);

			SPGetItemByUriRequest byUri = new SPGetItemByUriRequest();
			byUri.Uri = document.GetUrl();
			// PullBinary asks for the file's content, which is decoded from read.Binary on the
			// next line.
			byUri.PullBinary = true;
			SPItem read = documents.GetItem(byUri).Item;
			Console.WriteLine("By URL:  {0}.{1}: \"{2}\"", read.Name, read.Extension, Encoding.UTF8.GetString(read.Binary));

			SPGetItemByNameRequest byName = new SPGetItemByNameRequest();
			byName.Name = "Remote report.txt";
			// Name must include the extension, and FolderName must repeat the path used at upload.
			byName.FolderName = "Remote/2026";
			read = documents.GetItem(byName).Item;
			Console.WriteLine("By name: {0}.{1} in {2}, document {3}", read.Name, read.Extension, read.Folder, read.Id);

			SPUpdateFolderRequest folder = new SPUpdateFolderRequest();
			folder.FolderPath = "Remote";
			documents.DeleteFolder(folder);
			// The same name lookup is run again after the delete, and a null Item is reported as
			// the document being gone.
			Console.WriteLine("Deleted the folder Remote: {0}", documents.GetItem(byName).Item == null ? "the document is gone" : "the document is still there");
			return 0;
		}
	}
}
