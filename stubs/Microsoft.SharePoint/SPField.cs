// Stand-in for SharePoint: fields, read from the Field elements (their SchemaXml) of a list in the site data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7,
        Boolean = 8, Number = 9, Currency = 10, URL = 11, Computed = 12, Threading = 13, Guid = 14,
        MultiChoice = 15, GridChoice = 16, Calculated = 17, File = 18, Attachments = 19, User = 20,
        Recurrence = 21, CrossProjectLink = 22, ModStat = 23, Error = 24, ContentTypeId = 25
    }

    public static class SPBuiltInFieldId
    {
        /// <summary>
        /// These IDs are MD5 hashes of the field names, not SharePoint's fixed built-in GUIDs, so
        /// they match only IDs this stub computes the same way, such as a field's Id when its
        /// element has no ID attribute.
        /// </summary>
        public static readonly Guid _CopySource = SPField.BuiltInId("_CopySource");
        public static readonly Guid _ModerationStatus = SPField.BuiltInId("_ModerationStatus");
    }

    public class SPField
    {
        internal XElement Element;
        /// <summary>
        /// The ShowInEditForm property keeps its flag only in this object and never reads or writes
        /// the Field element, unlike SharePoint, where it belongs to the field's schema; each new
        /// SPField starts at true.
        /// </summary>
        private bool _showInEditForm = true;

        internal SPField(SPFieldCollection fields, XElement element)
        {
            Element = element;
        }

        internal static Guid BuiltInId(string name)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
        }

        internal static SPField Create(SPFieldCollection fields, XElement element)
        {
            switch (SiteData.Attr(element, "Type"))
            {
                case "Choice":
                    return new SPFieldChoice(fields, element);
                case "MultiChoice":
                    return new SPFieldMultiChoice(fields, element);
                case "DateTime":
                    return new SPFieldDateTime(fields, element);
                case "Lookup":
                case "User":
                    return new SPFieldLookup(fields, element);
                default:
                    return new SPField(fields, element);
            }
        }

        public Guid Id
        {
            get
            {
                string id = SiteData.Attr(Element, "ID");
                return string.IsNullOrEmpty(id) ? BuiltInId(InternalName) : new Guid(id);
            }
        }

        public string InternalName { get { return SiteData.Attr(Element, "Name"); } }
        public string StaticName { get { return SiteData.Attr(Element, "StaticName") ?? InternalName; } }
        public string Title { get { return SiteData.Attr(Element, "DisplayName") ?? InternalName; } }
        public string TypeAsString { get { return SiteData.Attr(Element, "Type"); } }
        public string SchemaXml { get { return Element.ToString(SaveOptions.DisableFormatting); } }
        /// <summary>
        /// This gives the type's internal name, such as Text or Choice, where SharePoint gives a
        /// display name such as Single line of text.
        /// </summary>
        public string TypeDisplayName { get { return TypeAsString; } }

        /// <summary>The type of the field's values.</summary>
        public Type FieldValueType
        {
            get
            {
                switch (Type)
                {
                    case SPFieldType.Integer:
                    case SPFieldType.Counter:
                        return typeof(int);
                    case SPFieldType.Number:
                    case SPFieldType.Currency:
                        return typeof(double);
                    case SPFieldType.Boolean:
                        return typeof(bool);
                    case SPFieldType.DateTime:
                        return typeof(DateTime);
                    // All other types, lookups, users, choices and URLs among them, give string
                    // here, where SharePoint gives value classes such as SPFieldLookupValue or
                    // SPFieldUrlValue for some of them.
                    default:
                        return typeof(string);
                }
            }
        }

        public SPFieldType Type
        {
            get
            {
                SPFieldType type;
                return Enum.TryParse(TypeAsString, out type) ? type : SPFieldType.Invalid;
            }
        }

        public bool ShowInEditForm
        {
            get { return _showInEditForm; }
            set { _showInEditForm = value; }
        }

        public string DefaultValue
        {
            get
            {
                XElement d = Element.Element("Default");
                return d == null ? null : d.Value;
            }
            set { Element.SetElementValue("Default", value); }
        }

        public object DefaultValueTyped
        {
            get { return string.IsNullOrEmpty(DefaultValue) ? null : GetFieldValue(DefaultValue); }
        }

        /// <summary>The control that edits the field's value.</summary>
        public BaseFieldControl FieldRenderingControl
        {
            get
            {
                // Every field gets a plain BaseFieldControl, where SharePoint gives a control that
                // fits the type, such as a text, date or lookup control.
                BaseFieldControl control = new BaseFieldControl();
                typeof(FieldMetadata).GetField("m_fld", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(control, this);
                control.FieldName = InternalName;
                return control;
            }
        }

        internal void SetFieldBoolValue(string name, bool value)
        {
            Element.SetAttributeValue(name, value ? "TRUE" : "FALSE");
        }

        internal void SetFieldAttributeValue(string name, string value)
        {
            Element.SetAttributeValue(name, value);
        }

        /// <summary>The typed value of the field's stored text.</summary>
        public virtual object GetFieldValue(string value)
        {
            if (value == null)
                return null;
            switch (Type)
            {
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case SPFieldType.Number:
                case SPFieldType.Currency:
                    return double.Parse(value, CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    return value == "1" || string.Equals(value, "TRUE", StringComparison.OrdinalIgnoreCase);
                default:
                    return value;
            }
        }

        /// <summary>The text the value is stored as.</summary>
        public virtual string GetValidatedString(object value)
        {
            if (value == null)
                return null;
            if (Type == SPFieldType.Boolean && value is bool)
                return (bool)value ? "1" : "0";
            if (Type == SPFieldType.Number || Type == SPFieldType.Currency || Type == SPFieldType.Integer)
                return Convert.ToDouble(value, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public virtual string GetFieldValueAsText(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
        }
    }

    public class SPFieldMultiChoice : SPField
    {
        internal SPFieldMultiChoice(SPFieldCollection fields, XElement element)
            : base(fields, element)
        {
        }

        public StringCollection Choices
        {
            get
            {
                StringCollection choices = new StringCollection();
                XElement c = Element.Element("CHOICES");
                if (c != null)
                    choices.AddRange(c.Elements("CHOICE").Select(e => e.Value).ToArray());
                return choices;
            }
        }
    }

    public class SPFieldChoice : SPFieldMultiChoice
    {
        public SPFieldChoice(SPFieldCollection fields, string fieldName)
            : base(fields, new XElement("Field", new XAttribute("Type", "Choice"), new XAttribute("Name", fieldName), new XAttribute("DisplayName", fieldName)))
        {
            SPField existing = fields.TryGet(fieldName);
            if (existing != null && existing.Element.Element("CHOICES") != null)
                Element.Add(new XElement(existing.Element.Element("CHOICES")));
        }

        internal SPFieldChoice(SPFieldCollection fields, XElement element)
            : base(fields, element)
        {
        }
    }

    public class SPFieldDateTime : SPField
    {
        internal SPFieldDateTime(SPFieldCollection fields, XElement element)
            : base(fields, element)
        {
        }

        public override object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            if (value == "[today]")
                return DateTime.Today;
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        public override string GetValidatedString(object value)
        {
            if (value == null)
                return null;
            DateTime date = value is DateTime ? (DateTime)value : (DateTime)GetFieldValue(Convert.ToString(value, CultureInfo.InvariantCulture));
            return date.ToString("s", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// GetFieldValue is not overridden, so lookup and user values come back as their stored text,
    /// where SharePoint gives SPFieldLookupValue or SPFieldLookupValueCollection objects.
    /// </summary>
    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(SPFieldCollection fields, XElement element)
            : base(fields, element)
        {
        }

        public bool AllowMultipleValues
        {
            get { return string.Equals(SiteData.Attr(Element, "Mult"), "TRUE", StringComparison.OrdinalIgnoreCase); }
            set { Element.SetAttributeValue("Mult", value ? "TRUE" : "FALSE"); }
        }
    }

    public class SPFieldCollection : IEnumerable
    {
        private static readonly string[][] _builtIns = new string[][]
        {
            new string[] { "ID", "ID", "Counter" },
            new string[] { "Title", "Title", "Text" },
            new string[] { "ContentType", "Content Type", "Computed" },
            new string[] { "Created", "Created", "DateTime" },
            new string[] { "Modified", "Modified", "DateTime" },
            new string[] { "Author", "Created By", "User" },
            new string[] { "Editor", "Modified By", "User" },
            new string[] { "FileLeafRef", "Name", "File" },
            new string[] { "FileRef", "URL Path", "Lookup" },
            new string[] { "FileDirRef", "Path", "Lookup" },
            new string[] { "FSObjType", "Item Type", "Lookup" },
            new string[] { "_ModerationStatus", "Approval Status", "ModStat" },
            new string[] { "_CopySource", "Copy Source", "Text" }
        };

        private readonly SPList _list;
        private readonly List<SPField> _fields = new List<SPField>();

        internal SPFieldCollection(SPList list)
        {
            _list = list;
            XElement fields = list.Element.Element("Fields");
            if (fields != null)
            {
                foreach (XElement e in fields.Elements("Field"))
                    _fields.Add(SPField.Create(this, new XElement(e)));
            }
            foreach (string[] b in _builtIns)
            {
                if (!_fields.Any(f => f.InternalName == b[0]))
                {
                    XElement e = new XElement("Field", new XAttribute("Name", b[0]), new XAttribute("DisplayName", b[1]), new XAttribute("Type", b[2]));
                    if (b[0] != "Title")
                        e.SetAttributeValue("ReadOnly", "TRUE");
                    _fields.Add(SPField.Create(this, e));
                }
            }
        }

        internal SPField TryGet(string name)
        {
            return _fields.FirstOrDefault(f => f.InternalName == name)
                ?? _fields.FirstOrDefault(f => f.Title == name)
                ?? _fields.FirstOrDefault(f => f.StaticName == name);
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = _fields.FirstOrDefault(f => f.Id == id);
                if (field == null)
                    throw new ArgumentException("Value does not fall within the expected range.");
                return field;
            }
        }

        public SPField GetField(string name)
        {
            SPField field = TryGet(name);
            if (field == null)
                throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        public SPField GetFieldByInternalName(string internalName)
        {
            SPField field = _fields.FirstOrDefault(f => f.InternalName == internalName);
            if (field == null)
                throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        public IEnumerator GetEnumerator()
        {
            return _fields.GetEnumerator();
        }
    }
}
