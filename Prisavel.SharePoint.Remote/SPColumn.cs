/*
 * Holds one field definition of a content type as plain settable properties, filled by
 * SPRepositoryProvider.ConvertColumns from the attributes and child elements of a Field node. The
 * owning content type is fixed at construction and exposed read-only, so a column can reach back
 * to its list. An attribute absent from the XML leaves its property at the field default of null,
 * false or zero.
 */
using System.Collections.Generic;

namespace Prisavel.SharePoint.Remote
{
	public class SPColumn
	{
		private SPContentType _contentType;
		private string _id;
		private string _name;
		private string _displayName;
		private string _description;
		private bool _allowFillIns;
		private List<string> _choices;
		private SPColumnType _dataType;
		private bool _isReadOnly;
		private int _decimalPlaces;
		private string _defaultValue;
		private string _displayFormat;
		private bool _required;
		private double _maximum;
		private int _maxLength;
		private bool _isPercentage;
		private double _minimum;
		private int _numberOfLines;
		private int _orderId;
		private string _RpcName;
		private SPLookupInfo lookupInfo;

		/// <summary>
		/// Only code in this assembly can create columns, and each stays tied to the content type
		/// passed here.
		/// </summary>
		internal SPColumn(SPContentType contentType)
		{
			_contentType = contentType;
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

		public bool AllowFillIns
		{
			get { return _allowFillIns; }
			set { _allowFillIns = value; }
		}

		/// <summary>
		/// Stays null when the field has no CHOICE elements; otherwise holds the inner XML of each
		/// choice in document order.
		/// </summary>
		public List<string> Choices
		{
			get { return _choices; }
			set { _choices = value; }
		}

		public SPColumnType DataType
		{
			get { return _dataType; }
			set { _dataType = value; }
		}

		public bool IsReadOnly
		{
			get { return _isReadOnly; }
			set { _isReadOnly = value; }
		}

		public int DecimalPlaces
		{
			get { return _decimalPlaces; }
			set { _decimalPlaces = value; }
		}

		public string DefaultValue
		{
			get { return _defaultValue; }
			set { _defaultValue = value; }
		}

		public string DisplayFormat
		{
			get { return _displayFormat; }
			set { _displayFormat = value; }
		}

		public bool IsRequired
		{
			get { return _required; }
			set { _required = value; }
		}

		public double MaximumValue
		{
			get { return _maximum; }
			set { _maximum = value; }
		}

		/// <summary>
		/// ConvertColumns sets 255 for a Text column whose XML has no MaxLength; other types
		/// without the attribute keep zero.
		/// </summary>
		public int MaxLength
		{
			get { return _maxLength; }
			set { _maxLength = value; }
		}

		public bool IsPercentage
		{
			get { return _isPercentage; }
			set { _isPercentage = value; }
		}

		public double MinimumValue
		{
			get { return _minimum; }
			set { _minimum = value; }
		}

		public int NumberOfLines
		{
			get { return _numberOfLines; }
			set { _numberOfLines = value; }
		}

		public int OrderId
		{
			get { return _orderId; }
			set { _orderId = value; }
		}

		public string RpcName
		{
			get { return _RpcName; }
			set { _RpcName = value; }
		}

		public SPContentType ContentType
		{
			get { return _contentType; }
		}

		/// <summary>
		/// Only set for Lookup columns, where a target list of "Self" has already been replaced
		/// with the owning list's id.
		/// </summary>
		public SPLookupInfo LookupInfo
		{
			get { return lookupInfo; }
			set { lookupInfo = value; }
		}
	}
}
