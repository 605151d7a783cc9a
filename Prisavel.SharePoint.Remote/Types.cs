using System;
using System.Collections.Generic;

namespace Prisavel.SharePoint.Remote
{
	/// <summary>
	/// A content type of a remote list, with its columns.
	/// </summary>
	public class SPContentType
	{
		private SPList _list;
		private string _id;
		private string _name;
		private string _displayName;
		private string _description;
		private string _version;
		private string _scope;
		private string _group;
		private IDictionary<string, SPColumn> _columns;

		/// <summary>
		/// Only code in this assembly creates a content type. It is bound to one list for its
		/// lifetime, and Columns starts empty rather than null.
		/// </summary>
		internal SPContentType(SPList list)
		{
			_list = list;
			_columns = new Dictionary<string, SPColumn>();
		}

		public SPList List
		{
			get { return _list; }
		}

		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}

		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		public string Version
		{
			get { return _version; }
			set { _version = value; }
		}

		public string Scope
		{
			get { return _scope; }
			set { _scope = value; }
		}

		public string Group
		{
			get { return _group; }
			set { _group = value; }
		}

		/// <summary>
		/// The setter replaces the whole dictionary, so callers can leave Columns null. Code
		/// reading it should not assume the empty dictionary set by the constructor.
		/// </summary>
		public IDictionary<string, SPColumn> Columns
		{
			get { return _columns; }
			set { _columns = value; }
		}
	}

	/// <summary>
	/// The list and field a lookup column shows.
	/// </summary>
	public class SPLookupInfo
	{
		private SPColumn _column;
		private string _list;
		private string _displayField;

		/// <summary>
		/// Only code in this assembly creates lookup info, always tied to the column it belongs to.
		/// </summary>
		internal SPLookupInfo(SPColumn column)
		{
			_column = column;
		}

		public SPColumn Column
		{
			get { return _column; }
		}

		/// <summary>The ID of the list the column looks up.</summary>
		public string List
		{
			get { return _list; }
			set { _list = value; }
		}

		public string DisplayField
		{
			get { return _displayField; }
			set { _displayField = value; }
		}
	}

	/// <summary>
	/// SharePoint's field types, by their names; Custom for any other.
	/// </summary>
	public enum SPColumnType
	{
		/// <summary>
		/// Invalid is the first member, so it is the value of an SPColumnType that was never
		/// assigned.
		/// </summary>
		Invalid,
		Integer,
		Text,
		Note,
		DateTime,
		Counter,
		Choice,
		Lookup,
		Boolean,
		Number,
		Currency,
		URL,
		Computed,
		Threading,
		Guid,
		MultiChoice,
		GridChoice,
		Calculated,
		File,
		Attachments,
		User,
		Recurrence,
		CrossProjectLink,
		ModStat,
		Error,
		ContentTypeId,
		PageSeparator,
		ThreadIndex,
		WorkflowStatus,
		AllDayEvent,
		WorkflowEventType,
		Custom
	}

	/// <summary>
	/// SharePoint's list base types.
	/// </summary>
	public enum SPListBaseType
	{
		/// <summary>
		/// The numbers are explicit so a base type read from the server as an integer casts to the
		/// matching member. Renumbering would mismatch them.
		/// </summary>
		GenericList = 0,
		DocumentLibrary = 1,
		Unused = 2,
		DiscussionBoard = 3,
		Survey = 4,
		Issue = 5
	}

	/// <summary>
	/// SharePoint's list templates.
	/// </summary>
	public enum SPListServerTemplate
	{
		/// <summary>
		/// These values are SharePoint template numbers, not a sequence. There are gaps, for
		/// example between 116 and 119, and 850 and 1100 stand apart.
		/// </summary>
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
		DataSources = 110,
		WebTemplateCatalog = 111,
		UserInformation = 112,
		WebPartCatalog = 113,
		ListTemplateCatalog = 114,
		XMLForm = 115,
		MasterPageCatalog = 116,
		WebPageLibrary = 119,
		Pages = 850,
		IssueTracking = 1100
	}

	public class SPRepositoryRequest : SPRequest
	{
		private string _uri;

		/// <summary>The URL of the remote site.</summary>
		public string Uri
		{
			get { return _uri; }
			set { _uri = value; }
		}
	}

	public class SPGetListRequest : SPRequest
	{
		private string _webUri;
		private string _listIdOrName;

		public string WebUri
		{
			get { return _webUri; }
			set { _webUri = value; }
		}

		public string ListIdOrName
		{
			get { return _listIdOrName; }
			set { _listIdOrName = value; }
		}
	}

	public class SPGetListResponse
	{
		private SPList _list;

		public SPList List
		{
			get { return _list; }
			set { _list = value; }
		}
	}

	public class SPUpdateItemRequest : SPRequest
	{
		private SPItem _item;
		/// <summary>
		/// Both flags default to true, so a new request creates missing folders and checks the
		/// document in unless the caller turns them off.
		/// </summary>
		private bool _autoGenerateFolders = true;
		private bool _checkIn = true;

		public SPItem Item
		{
			get { return _item; }
			set { _item = value; }
		}

		/// <summary>Whether the item's folder is made when it does not exist.</summary>
		public bool AutoGenerateFolders
		{
			get { return _autoGenerateFolders; }
			set { _autoGenerateFolders = value; }
		}

		/// <summary>Whether an uploaded document is checked in, where the library requires check-out.</summary>
		public bool CheckIn
		{
			get { return _checkIn; }
			set { _checkIn = value; }
		}
	}

	public class SPUpdateItemResponse
	{
		private SPItem _updatedItem;

		public SPItem UpdatedItem
		{
			get { return _updatedItem; }
			set { _updatedItem = value; }
		}
	}

	public class SPGetItemRequest : SPRequest
	{
		/// <summary>
		/// Defaults to false, so only the item's properties are read unless a caller asks for the
		/// file.
		/// </summary>
		private bool _pullBinary;

		/// <summary>Whether a document's file is downloaded with its item.</summary>
		public bool PullBinary
		{
			get { return _pullBinary; }
			set { _pullBinary = value; }
		}
	}

	public class SPGetItemByIdRequest : SPGetItemRequest
	{
		/// <summary>
		/// Defaults to 0 when not set.
		/// </summary>
		private int _id;

		public int Id
		{
			get { return _id; }
			set { _id = value; }
		}
	}

	public class SPGetItemByUriRequest : SPGetItemRequest
	{
		private string _uri;

		public string Uri
		{
			get { return _uri; }
			set { _uri = value; }
		}
	}

	public class SPGetItemByNameRequest : SPGetItemRequest
	{
		/// <summary>
		/// The name includes the extension, for example "Remote report.txt" for Name "Remote
		/// report" and Extension "txt".
		/// </summary>
		private string _name;
		private string _folderName;

		/// <summary>The file name, with its extension.</summary>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>The folder of the list the file is in; none for its root folder.</summary>
		public string FolderName
		{
			get { return _folderName; }
			set { _folderName = value; }
		}
	}

	public class SPGetItemResponse
	{
		private SPItem _item;

		public SPItem Item
		{
			get { return _item; }
			set { _item = value; }
		}
	}
}
