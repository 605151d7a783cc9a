/*
 * Reads a SharePoint site's schema through the Lists web service and turns lists, their content
 * types and each content type's fields into SPList, SPContentType and SPColumn objects.
 * GetRepository fetches the list collection and queues one thread-pool work item per list; each
 * runs GetListThreaded, which calls GetList and adds the result to a dictionary shared under a
 * ReaderWriterLock. The calling thread polls until that dictionary holds as many lists as the
 * collection returned or a worker records a failure in the shared ExceptionInfo, then throws or
 * returns the repository. ConvertColumns and GetRpcName map Field XML to columns.
 */
using System;
using System.Collections.Generic;
using Prisavel.SharePoint.Remote.SharePointLists;
using System.Xml;
using System.Net;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;
using System.Web.Services.Protocols;
using System.Security.Principal;

namespace Prisavel.SharePoint.Remote
{
	public class SPRepositoryProvider
	{
		#region Repository
		/// <summary>
		/// Returns only after every list has loaded or one has failed; with an empty collection,
		/// total is zero and the first poll ends the wait at once, giving a repository with no
		/// lists.
		/// </summary>
		public SPRepositoryResponse GetRepository(SPRepositoryRequest request)
		{
			SPRepositoryResponse response = new SPRepositoryResponse();
			SPRepository repository = new SPRepository();
			Dictionary<string, SPList> lists = new Dictionary<string, SPList>();
			ReaderWriterLock rwl = new ReaderWriterLock();
			ExceptionInfo exceptionInfo = new ExceptionInfo();

			XmlNode listCollectionNode = null;
			// This proxy is disposed as soon as the collection is read; each worker opens its own
			// through GetList.
			using (SharePointLists.Lists data = CreateListService(request.Uri, request.Credentials))
			{
				listCollectionNode = data.GetListCollection();
			}

			int total = listCollectionNode.ChildNodes.Count;

			foreach (XmlNode list in listCollectionNode.ChildNodes)
			{
				WaitCallback callback = new WaitCallback(GetListThreaded);
				ListRequest listRequest = new ListRequest();
				listRequest.RepositoryRequest = request;
				listRequest.ListId = list.Attributes["ID"].Value;
				listRequest.Lists = lists;
				listRequest.ListNode = list;
				listRequest.Lock = rwl;
				listRequest.ExceptionInfo = exceptionInfo;
				ThreadPool.QueueUserWorkItem(callback, listRequest);
			}

			// Loop until all lists are completed.
			while (true)
			{
				try
				{
					// Holding the reader lock keeps the Count check from racing a worker's Add; a
					// 100 ms timeout throws, and the empty catch swallows it so the loop simply
					// tries again.
					rwl.AcquireReaderLock(100);
					if ((lists.Count >= total) || exceptionInfo.Exception != null)
					{
						break;
					}
				}
				catch { }
				finally
				{
					if (rwl.IsReaderLockHeld)
						rwl.ReleaseReaderLock();
				}

				// Give up the processor time and wait for the next pass.
				Thread.Sleep(10);
			}

			// The format uses {1} for line breaks, so the list title comes first and the exception
			// text follows on its own lines.
			if (exceptionInfo.Exception != null)
				throw new Exception(string.Format("An error occured while getting the schema for library {0}. {1} {1} Error: {1}{2}", exceptionInfo.ListName, Environment.NewLine, exceptionInfo.Exception.ToString()));
			
			repository.Uri = request.Uri;
			repository.Credential = request.Credentials;
			repository.Lists = lists;
			response.Repository = repository;
			return response;
		}

		/// <summary>
		/// Runs on a thread-pool thread for one list. On failure it records the exception and the
		/// list's Title from the collection XML under the writer lock and adds nothing; on success
		/// it adds the list keyed by its Id unless another worker has already failed.
		/// </summary>
		private void GetListThreaded(object stateInfo)
		{
			ListRequest request = (ListRequest)stateInfo;
			SPList list = new SPList(request.RepositoryRequest.Uri);
			list.ContentTypes = new Dictionary<string, SPContentType>();
			list.Id = request.ListId;
			try
			{
				SPGetListRequest getListRequest = new SPGetListRequest();
				getListRequest.WebUri = request.RepositoryRequest.Uri;
				getListRequest.ListIdOrName = request.ListId;
				getListRequest.Credentials = request.RepositoryRequest.Credentials;
				SPGetListResponse response = GetList(getListRequest);
				list = response.List;
			}
			catch (Exception ex)
			{
				try
				{
					// A timeout of -1 waits for the writer lock without limit.
					request.Lock.AcquireWriterLock(-1);
					request.ExceptionInfo.Exception = ex;
					request.ExceptionInfo.ListName = request.ListNode.Attributes["Title"].Value;
				}
				finally
				{
					if (request.Lock.IsWriterLockHeld)
						request.Lock.ReleaseWriterLock();
				}
				return;
			}

			try
			{
				request.Lock.AcquireWriterLock(-1);
				// Skipping the add once a failure is recorded leaves the dictionary as it stood
				// when the polling loop saw the exception.
				if(request.ExceptionInfo.Exception == null)
					request.Lists.Add(list.Id, list);
			}
			finally
			{
				if (request.Lock.IsWriterLockHeld)
					request.Lock.ReleaseWriterLock();
			}
		}
		#endregion

		#region List
		/// <summary>
		/// Uses one proxy for one GetList call, one GetListContentTypes call and one
		/// GetListContentType call per content type. Every attribute read from the list node must
		/// be present and parseable, or the access or Parse call throws and the whole request
		/// fails.
		/// </summary>
		public SPGetListResponse GetList(SPGetListRequest request)
		{
			SPGetListResponse response = new SPGetListResponse();
			XmlNode contentTypeCollectionNode = null;
			XmlNode listNode = null;

			SPList list = new SPList(request.WebUri);
			list.ContentTypes = new Dictionary<string, SPContentType>();

			using (SharePointLists.Lists data = CreateListService(request.WebUri, request.Credentials))
			{
				listNode = data.GetList(request.ListIdOrName);
				list.Id = listNode.Attributes["ID"].Value;
				list.DisplayName = listNode.Attributes["Title"].Value;
				list.WebUri = listNode.Attributes["WebFullUrl"].Value.Trim('/');
				list.RootFolder = listNode.Attributes["RootFolder"].Value.Trim('/');
				list.Description = listNode.Attributes["Description"].Value;
				list.Version = listNode.Attributes["Version"].Value;
				list.DefaultViewUri = listNode.Attributes["DefaultViewUrl"].Value.Trim('/');
				// BaseType and ServerTemplate arrive as numbers and are cast straight onto the
				// enums, so a number with no named member still yields an enum value rather than
				// an error.
				list.BaseType = (SPListBaseType)int.Parse(listNode.Attributes["BaseType"].Value);
				list.AllowDeletion = bool.Parse(listNode.Attributes["AllowDeletion"].Value);
				list.WebId = listNode.Attributes["WebId"].Value;
				list.EnableAttachments = bool.Parse(listNode.Attributes["EnableAttachments"].Value);
				list.EnableModeration = bool.Parse(listNode.Attributes["EnableModeration"].Value);
				list.EnableVersioning = bool.Parse(listNode.Attributes["EnableVersioning"].Value);
				list.Hidden = bool.Parse(listNode.Attributes["Hidden"].Value);
				list.AllowDeletion = bool.Parse(listNode.Attributes["AllowDeletion"].Value);
				list.ShowUser = bool.Parse(listNode.Attributes["ShowUser"].Value);
				list.RequireCheckout = bool.Parse(listNode.Attributes["RequireCheckout"].Value);
				list.ItemCount = int.Parse(listNode.Attributes["ItemCount"].Value);
				list.ServerTemplate = (SPListServerTemplate)int.Parse(listNode.Attributes["ServerTemplate"].Value);
				// Dates must match "yyyyMMdd HH:mm:ss" exactly and are parsed with the invariant
				// culture, so the result does not depend on the machine's culture settings.
				list.Modified = DateTime.ParseExact(listNode.Attributes["Modified"].Value, "yyyyMMdd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
				list.Created = DateTime.ParseExact(listNode.Attributes["Created"].Value, "yyyyMMdd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

				contentTypeCollectionNode = data.GetListContentTypes(list.Id, "");

				foreach (XmlNode contentCollection in contentTypeCollectionNode.ChildNodes)
				{
					XmlNamespaceManager xnm = new XmlNamespaceManager(new NameTable());
					xnm.AddNamespace("sp", "http://schemas.microsoft.com/sharepoint/soap/");

					SPContentType contentType = new SPContentType(list);
					XmlNode contentTypeDefinition = null;
					contentType.Id = contentCollection.Attributes["ID"].Value;
					contentType.Name = contentType.DisplayName = contentCollection.Attributes["Name"].Value;
					contentType.Description = contentCollection.Attributes["Description"].Value;
					contentType.Version = contentCollection.Attributes["Version"].Value;
					contentType.Scope = contentCollection.Attributes["Scope"].Value;
					contentTypeDefinition = data.GetListContentType(list.Id, contentType.Id);
					// The full definition is fetched before the group check because the Group
					// attribute is only read from that definition.
					XmlAttribute group = contentTypeDefinition.Attributes["Group"];

					// Content types with no Group, or in the "Folder Content Types" or "_Hidden"
					// groups, are left out of the list entirely.
					if (group == null || group.Value.Equals("Folder Content Types") || group.Value.Equals("_Hidden"))
						continue;

					contentType.Group = group.Value;

					contentType.Columns = ConvertColumns(contentType, contentTypeDefinition.SelectNodes("/sp:Fields/sp:Field", xnm), xnm);

					list.ContentTypes.Add(new KeyValuePair<string, SPContentType>(contentType.Id, contentType));
				}
			}

			response.List = list;
			return response;
		}

		#endregion

		#region Helper Methods
		/// <summary>
		/// Builds one SPColumn per Field node, keyed by the field's ID, so a repeated ID makes
		/// Dictionary.Add throw. ID and Name must be present; every other attribute is read only
		/// when it exists.
		/// </summary>
		private IDictionary<string, SPColumn> ConvertColumns(SPContentType contentType, XmlNodeList xnlColumns, XmlNamespaceManager xnm)
		{
			Dictionary<string, SPColumn> columns = new Dictionary<string, SPColumn>();

			XmlAttribute attribute = null;
			foreach (XmlNode column in xnlColumns)
			{
				SPColumn spColumn = new SPColumn(contentType);
				spColumn.Id = column.Attributes["ID"].Value;
				spColumn.Name = column.Attributes["Name"].Value;
				spColumn.RpcName = GetRpcName(spColumn.Name);
				attribute = column.Attributes["DisplayName"];
				if (attribute != null)
					spColumn.DisplayName = attribute.Value;
				else
					// no display name. It must be the same as the column name.
					spColumn.DisplayName = spColumn.Name;

				try
				{
					// Enum.Parse matches the Type text to an SPColumnType member name; an unknown
					// type, or a missing Type attribute, lands in the catch and becomes Custom,
					// with the error written to the trace.
					spColumn.DataType = (SPColumnType)Enum.Parse(typeof(SPColumnType), column.Attributes["Type"].Value);
				}
				catch (Exception ex)
				{
					spColumn.DataType = SPColumnType.Custom;
					Trace.Write(ex.ToString(), "Prisavel.SharePoint");
				}

				// check all of the other types of attributes. Some aren't required
				attribute = column.Attributes["Required"];
				if (attribute != null)
					spColumn.IsRequired = bool.Parse(attribute.Value);
				attribute = column.Attributes["Description"];
				if (attribute != null)
					spColumn.Description = attribute.Value;
				attribute = column.Attributes["ReadOnly"];
				if (attribute != null)
					spColumn.IsReadOnly = bool.Parse(attribute.Value);
				attribute = column.Attributes["Min"];
				if (attribute != null)
					spColumn.MinimumValue = double.Parse(attribute.Value);
				attribute = column.Attributes["Max"];
				if (attribute != null)
					spColumn.MaximumValue = double.Parse(attribute.Value);
				attribute = column.Attributes["MaxLength"];
				if (attribute != null)
					spColumn.MaxLength = int.Parse(attribute.Value);
				else
				{
					if (spColumn.DataType == SPColumnType.Text)
						spColumn.MaxLength = 255;
				}

				attribute = column.Attributes["NumLines"];
				if (attribute != null)
					spColumn.NumberOfLines = int.Parse(attribute.Value);
				attribute = column.Attributes["Decimals"];
				if (attribute != null)
					spColumn.DecimalPlaces = int.Parse(attribute.Value);
				attribute = column.Attributes["Percentage"];
				if (attribute != null)
					spColumn.IsPercentage = bool.Parse(attribute.Value);
				attribute = column.Attributes["FillInChoice"];
				if (attribute != null)
					spColumn.AllowFillIns = bool.Parse(attribute.Value);
				attribute = column.Attributes["Format"];
				if (attribute != null)
					spColumn.DisplayFormat = attribute.Value;

				if (spColumn.DataType == SPColumnType.Lookup)
				{
					SPLookupInfo lookupInfo = new SPLookupInfo(spColumn);

					attribute = column.Attributes["List"];
					if (attribute != null)
						lookupInfo.List = attribute.Value;
					attribute = column.Attributes["ShowField"];
					if (attribute != null)
						lookupInfo.DisplayField = attribute.Value;

					// A lookup whose List attribute is "Self" is rewritten to the id of the list
					// that owns this content type.
					if (lookupInfo.List.Equals("Self"))
						lookupInfo.List = spColumn.ContentType.List.Id;

					spColumn.LookupInfo = lookupInfo;
				}

				// Default and CHOICE values keep their inner XML, so escaped characters such as
				// &amp; stay escaped.
				XmlNode defaultValue = column.SelectSingleNode("sp:Default", xnm);
				if (defaultValue != null)
					spColumn.DefaultValue = defaultValue.InnerXml;

				XmlNodeList choices = column.SelectNodes("sp:CHOICES/sp:CHOICE", xnm);
				// Choices is only created when at least one CHOICE exists, so fields without
				// choices keep a null list.
				if (choices != null && choices.Count > 0)
				{
					spColumn.Choices = new List<string>();
					foreach (XmlNode choice in choices)
						spColumn.Choices.Add(choice.InnerXml);
				}

				columns.Add(spColumn.Id, spColumn);
			}

			return columns;
		}

		/// <summary>
		/// Returns a fixed vti_ name for five built-in field names; any other name comes back with
		/// each _xHHHH_ escape replaced by the character with that hex code.
		/// </summary>
		private string GetRpcName(string name)
		{
			// check the name against the RPC Name mapping table
			if (name.Equals("Title"))
				return "vti_title";
			else if (name.Equals("Modified"))
				return "vti_modified";
			else if (name.Equals("Modified_x0020_By"))
				return "vti_modifiedby";
			else if (name.Equals("Created"))
				return "vti_timecreated";
			else if (name.Equals("Created_x0020_By"))
				return "vti_author";

				// RPC name is a combination of roman letters and unicode character sequence.
			// example: Employee_x0020_Number is an RPC name. 0020 is the unicode sequence 
			// for a space character. Note: The Name of an item may not always be the correct
			// RPC name because of unknown mappings in the datasource. So it's better to use DisplayName
			// instead
			else
			{
				System.Text.RegularExpressions.Match match = null;
				// Each pass finds the first escape, and Replace swaps every copy of that exact
				// text, looping until none remains. Example: "Employee_x0020_Number" matches
				// "_x0020_", trims to "0020", parses as hex 32, a space, and returns "Employee
				// Number".
				while ((match = System.Text.RegularExpressions.Regex.Match(name, "_x[A-Fa-f0-9]{4}_")).Success)
				{
					string t = match.Value.Trim('_').TrimStart('x');
					int unicode = int.Parse(t, System.Globalization.NumberStyles.AllowHexSpecifier);
					t = ((char)unicode).ToString();
					name = name.Replace(match.Value, t);
				}
				return name;
			}
		}

		// Helper methods for consistently creating web service classes
		private SharePointLists.Lists CreateListService(string uri, NetworkCredential creds)
		{
			// GetRepository and GetList dispose the returned proxy with using.
			SharePointLists.Lists data = new Prisavel.SharePoint.Remote.SharePointLists.Lists();

			// Trailing slashes are stripped before the service path is appended, so "site" and
			// "site/" give the same endpoint.
			data.Url = uri.TrimEnd('/') + "/_vti_bin/lists.asmx";

			// With no credential the proxy uses the default credentials of the running identity;
			// otherwise the given credential is sent.
			data.UseDefaultCredentials = creds == null;
			if (creds != null)
				data.Credentials = creds;

			return data;
		}

		private SharePointSiteData.SiteData CreateSiteDataService(string uri, NetworkCredential creds)
		{
			SharePointSiteData.SiteData data = new Prisavel.SharePoint.Remote.SharePointSiteData.SiteData();

			data.Url = uri.TrimEnd('/') + "/_vti_bin/sitedata.asmx";

			data.UseDefaultCredentials = creds == null;
			if (creds != null)
				data.Credentials = creds;

			return data;
		}
		#endregion
	}

	/// <summary>
	/// State for one list's work item: the per-list id and collection node, plus the dictionary,
	/// lock and ExceptionInfo shared by all workers of one GetRepository call.
	/// </summary>
	internal class ListRequest
	{
		private SPRepositoryRequest _repositoryRequest;
		private string _listId;
		private XmlNode _listNode;
		private Dictionary<string, SPList> _lists;
		private ReaderWriterLock _rwl;
		private ExceptionInfo _exceptionInfo;

		public SPRepositoryRequest RepositoryRequest
		{
			get { return _repositoryRequest; }
			set { _repositoryRequest = value; }
		}

		public string ListId
		{
			get { return _listId; }
			set { _listId = value; }
		}

		public XmlNode ListNode
		{
			get { return _listNode; }
			set { _listNode = value; }
		}

		public Dictionary<string, SPList> Lists
		{
			get { return _lists; }
			set { _lists = value; }
		}

		public ReaderWriterLock Lock
		{
			get { return _rwl; }
			set { _rwl = value; }
		}

		public ExceptionInfo ExceptionInfo
		{
			get { return _exceptionInfo; }
			set { _exceptionInfo = value; }
		}
	}

	/// <summary>
	/// Shared failure record; each failing worker writes both fields under the writer lock, so the
	/// values left are from whichever failure was written last.
	/// </summary>
	internal class ExceptionInfo
	{
		private Exception _ex;
		private string _listName;

		public Exception Exception
		{
			get { return _ex; }
			set { _ex = value; }
		}

		public string ListName
		{
			get { return _listName; }
			set { _listName = value; }
		}
	}
}
