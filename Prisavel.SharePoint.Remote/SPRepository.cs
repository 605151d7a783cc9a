/*
 * Data holders passed between SPRepositoryProvider and its callers: a response wrapping an
 * SPRepository, which holds the site URI, its credential and its lists, plus request bases that
 * carry credentials. SPItem describes one item or document and builds its own URL from its content
 * type's list, its folder, and either its name and extension or its numeric id.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Prisavel.SharePoint.Remote
{
	public class SPRepositoryResponse
	{
		private SPRepository _repository;

		public SPRepository Repository
		{
			get { return _repository; }
			set { _repository = value; }
		}

	}

	public class SPItem
	{
		private SPContentType _contentType;
		private bool _isNew;
		private Dictionary<string, string> properties;
		private byte[] _binary;

		private int _id;
		private string _name;
		private string _extension;
		private string _folder;

		private string _version;
		private bool _checkedOut;
		private string _checkedOutUser;
		private string[] _attachmentUrls;

		/// <summary>
		/// Properties starts as an empty dictionary, so values can be added without a null check.
		/// </summary>
		internal SPItem(SPContentType contentType, bool isNew)
		{
			_contentType = contentType;
			Properties = new Dictionary<string, string>();
			IsNew = isNew;
		}

		internal bool IsNew
		{
			get { return _isNew; }
			set { _isNew = value; }
		}

		public SPContentType ContentType
		{
			get { return _contentType; }
		}

		public Dictionary<string,string> Properties
		{
			get { return properties; }
			set { properties = value; }
		}

		public byte[] Binary
		{
			get { return _binary; }
			set { _binary = value; }
		}

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string Extension
		{
			get { return _extension; }
			set { _extension = value; }
		}

		public string Folder
		{
			get { return _folder; }
			set { _folder = value; }
		}

		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		public bool CheckedOut
		{
			get { return _checkedOut; }
			set { _checkedOut = value; }
		}

		public string CheckedoutUser
		{
			get { return _checkedOutUser; }
			set { _checkedOutUser = value; }
		}

		public string[] AttachmentUrls
		{
			get { return _attachmentUrls; }
			set { _attachmentUrls = value; }
		}

		/// <summary>
		/// Joins the list's FullUri without trailing slashes, the folder with its slashes trimmed,
		/// then a document name or an item id. Example: a list URI ending "Docs/", Folder "/a/b/",
		/// Name "report" and Extension "pdf" end in "Docs/a/b/report.pdf"; in a non-library list,
		/// Id 7 ends in "7_.000" instead.
		/// </summary>
		public string GetUrl()
		{
			string url = string.Empty;
			url = ContentType.List.FullUri.TrimEnd('/');
			url += "/";
			if(!string.IsNullOrEmpty(Folder))
				url += Folder.Trim('/') + "/";
			
			if (ContentType.List.BaseType == SPListBaseType.DocumentLibrary)
			{
				if (string.IsNullOrEmpty(Name))
				{
					// A library item without a name gets a new GUID, and it is stored on the item,
					// so later calls reuse that name and give the same URL.
					Name = System.Guid.NewGuid().ToString().Trim('{','}');
				}

				url += Name;
				url += ".";
				// By this point a missing Name has already been generated and stored, so a throw
				// here still leaves the item named.
				if (string.IsNullOrEmpty(Extension))
					throw new Exception("Error generating the item's Url. The Extension property must be set when the item belongs to a Document Library.");

				url += Extension;
			}
			else
			{
				if(Id < 1)
					throw new Exception("Error generating the item's Url. The ID property must be set when the item belongs to a List.");

				url += Id.ToString() + "_.000";
			}

			// The whole path goes through UrlPathEncode, so a space in a folder or name comes back
			// as %20.
			return System.Web.HttpUtility.UrlPathEncode(url);
		}
	}

	public class SPRepository
	{
		private IDictionary<string, SPList> _lists;
		private NetworkCredential _credential;
		private string _uri;

		/// <summary>
		/// GetRepository fills this with a dictionary keyed by each list's Id.
		/// </summary>
		public IDictionary<string, SPList> Lists
		{
			get { return _lists; }
			set { _lists = value; }
		}

		public NetworkCredential Credential
		{
			get { return _credential; }
			set { _credential = value; }
		}

		public string Uri
		{
			get { return _uri; }
			set { _uri = value; }
		}
	}

	public class SPRequest
	{
		private NetworkCredential _credentials;

		public NetworkCredential Credentials
		{
			get { return _credentials; }
			set { _credentials = value; }
		}
	}

	public class SPUpdateFolderRequest : SPRequest
	{
		private string _folderPath;

		public string FolderPath
		{
			get { return _folderPath; }
			set { _folderPath = value; }
		}
	}
}
