// Stand-in for SharePoint: SPQuery, and the evaluation of the CAML the project writes over a list's items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        private string _query = string.Empty;
        private string _viewFields = string.Empty;
        private string _viewAttributes = string.Empty;
        private uint _rowLimit;
        private bool _includeAttachmentUrls;
        private SPFolder _folder;

        public SPQuery()
        {
        }

        public string Query
        {
            get { return _query; }
            set { _query = value; }
        }

        public string ViewFields
        {
            get { return _viewFields; }
            set { _viewFields = value; }
        }

        public string ViewAttributes
        {
            get { return _viewAttributes; }
            set { _viewAttributes = value; }
        }

        public uint RowLimit
        {
            get { return _rowLimit; }
            set { _rowLimit = value; }
        }

        /// <summary>
        /// Run never reads IncludeAttachmentUrls, so no attachment URLs come back here, unlike
        /// SharePoint, which adds them to the items when it is true.
        /// </summary>
        public bool IncludeAttachmentUrls
        {
            get { return _includeAttachmentUrls; }
            set { _includeAttachmentUrls = value; }
        }

        public SPFolder Folder
        {
            get { return _folder; }
            set { _folder = value; }
        }
    }

    /// <summary>
    /// Evaluates a query's Where (And, Or, Eq, Neq, Gt, Geq, Lt, Leq, IsNull, IsNotNull, BeginsWith, Contains),
    /// OrderBy, RowLimit and Scope over the list's items.
    /// </summary>
    internal static class CamlQuery
    {
        internal static IEnumerable<SPListItem> Run(SPList list, SPQuery query)
        {
            XElement caml = XElement.Parse("<Query>" + (query.Query ?? string.Empty) + "</Query>");
            if (caml.Element("Query") != null)
                caml = caml.Element("Query");
            string attributes = query.ViewAttributes ?? string.Empty;
            bool recursive = attributes.Contains("Recursive");
            // A Scope of FilesOnly counts as neither Recursive nor RecursiveAll here, so folders
            // stay in the result, unlike SharePoint, which returns only the folder's files.
            bool withFolders = !recursive || attributes.Contains("RecursiveAll");
            string folder = (query.Folder == null ? list.RootFolder.ServerRelativeUrl : query.Folder.ServerRelativeUrl).TrimEnd('/');

            XElement viewFields = XElement.Parse("<ViewFields>" + (query.ViewFields ?? string.Empty) + "</ViewFields>");
            if (viewFields.Element("ViewFields") != null)
                viewFields = viewFields.Element("ViewFields");
            string[] names = viewFields.Elements("FieldRef").Select(f => SiteData.Attr(f, "Name")).ToArray();
            IEnumerable<SPListItem> items = list.ItemElements.Select(e => new SPListItem(list, e));
            items = items.Where(i => (withFolders || !i.IsFolder)
                && (recursive ? (i.FileDirRef + "/").StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)
                              : string.Equals(i.FileDirRef.TrimEnd('/'), folder, StringComparison.OrdinalIgnoreCase)));

            XElement where = caml.Element("Where");
            if (where != null && where.HasElements)
                items = items.Where(i => Matches(i, where.Elements().First()));

            XElement orderBy = caml.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPListItem> ordered = null;
                foreach (XElement fieldRef in orderBy.Elements("FieldRef"))
                {
                    string name = SiteData.Attr(fieldRef, "Name");
                    bool descending = string.Equals(SiteData.Attr(fieldRef, "Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<SPListItem, object> key = i => SortKey(i[name]);
                    if (ordered == null)
                        ordered = descending ? items.OrderByDescending(key, Comparer.Instance) : items.OrderBy(key, Comparer.Instance);
                    else
                        ordered = descending ? ordered.ThenByDescending(key, Comparer.Instance) : ordered.ThenBy(key, Comparer.Instance);
                }
                if (ordered != null)
                    items = ordered;
            }

            uint limit = query.RowLimit;
            XElement rowLimit = caml.Element("RowLimit");
            if (rowLimit != null)
                limit = uint.Parse(rowLimit.Value);
            if (limit > 0)
                items = items.Take((int)limit);
            return items.Select(i => new SPListItem(list, i.Element, names)).ToList();
        }

        private static bool Matches(SPListItem item, XElement op)
        {
            switch (op.Name.LocalName)
            {
                case "And":
                    return op.Elements().All(e => Matches(item, e));
                case "Or":
                    return op.Elements().Any(e => Matches(item, e));
            }

            XElement fieldRef = op.Element("FieldRef");
            string name = SiteData.Attr(fieldRef, "Name");
            if (name == null)
                name = item.ParentList.Fields[new Guid(SiteData.Attr(fieldRef, "ID"))].InternalName;
            object actual = item[name];
            string text = actual == null ? null : Convert.ToString(actual is DateTime ? ((DateTime)actual).ToString("s") : actual, CultureInfo.InvariantCulture);
            bool lookupId = string.Equals(SiteData.Attr(fieldRef, "LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            if (text != null && text.Contains(";#"))
                text = lookupId ? text.Substring(0, text.IndexOf(";#")) : text.Substring(text.IndexOf(";#") + 2);
            if (text == string.Empty)
                text = null;
            XElement valueElement = op.Element("Value");
            // Today ignores any OffsetDays attribute in this stub, unlike SharePoint, which shifts
            // the date by that many days.
            string expected = valueElement == null ? null : valueElement.Element("Today") != null ? DateTime.Today.ToString("s") : valueElement.Value;
            if ((name == "FileRef" || name == "FileDirRef") && text != null)
            {
                // a path matches with or without its leading slash
                text = text.TrimStart('/');
                expected = expected == null ? null : expected.TrimStart('/');
            }

            switch (op.Name.LocalName)
            {
                case "IsNull":
                    return text == null;
                case "IsNotNull":
                    return text != null;
            }
            if (text == null)
                return false;

            string type = SiteData.Attr(valueElement, "Type") ?? "Text";
            switch (op.Name.LocalName)
            {
                case "BeginsWith":
                    return text.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
                case "Contains":
                    return text.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            int c = Compare(text, expected, type, string.Equals(SiteData.Attr(valueElement, "IncludeTimeValue"), "TRUE", StringComparison.OrdinalIgnoreCase));
            switch (op.Name.LocalName)
            {
                case "Eq": return c == 0;
                case "Neq": return c != 0;
                case "Gt": return c > 0;
                case "Geq": return c >= 0;
                case "Lt": return c < 0;
                case "Leq": return c <= 0;
            }
            // Operators such as In, Membership or DateRangesOverlap end here with an SPException
            // in this stub, while SharePoint evaluates them.
            throw new SPException("The CAML operator " + op.Name.LocalName + " is not supported.");
        }

        private static int Compare(string actual, string expected, string type, bool includeTime)
        {
            switch (type)
            {
                case "Integer":
                case "Counter":
                case "Number":
                case "Currency":
                    double a, b;
                    if (double.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out a) && double.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out b))
                        return a.CompareTo(b);
                    break;
                case "DateTime":
                    DateTime da, db;
                    if (DateTime.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.None, out da) && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out db))
                        return includeTime ? da.CompareTo(db) : da.Date.CompareTo(db.Date);
                    break;
                case "Boolean":
                    return (actual == "1" || actual == "True").CompareTo(expected == "1" || string.Equals(expected, "TRUE", StringComparison.OrdinalIgnoreCase));
            }
            return string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static object SortKey(object value)
        {
            return value is string ? ((string)value).ToLowerInvariant() : value;
        }

        private class Comparer : IComparer<object>
        {
            internal static readonly Comparer Instance = new Comparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                    return (x == null ? 0 : 1) - (y == null ? 0 : 1);
                if (x.GetType() == y.GetType() && x is IComparable)
                    return ((IComparable)x).CompareTo(y);
                return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
