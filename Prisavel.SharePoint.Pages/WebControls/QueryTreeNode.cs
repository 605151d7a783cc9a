/*
 * Models one node of a CAML query tree shown in an ASP.NET TreeView. A node is either a Where, And
 * or Or grouping node, or a predicate that compares a SharePoint list field with a fixed value or
 * with user input. Predicate nodes hold the web and list ids, the field's internal name, the
 * comparer and the value, and SetText turns them into HTML node text. WriteXml walks a node and
 * its children recursively and appends CAML to one shared StringBuilder. The properties survive
 * postbacks as extra view state entries, and SaveViewState and LoadViewState must keep the same
 * slot order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.UI.WebControls;
using System.Xml;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web;
using System.Security;
using Microsoft.SharePoint.WebControls;
using System.Runtime.InteropServices;
namespace Prisavel.SharePoint.Pages.WebControls
{
    public class QueryTreeNode : TreeNode
    {
        public enum QueryNodeType
        {
            Where,
            And,
            Or,
            Predicate
        }
        public QueryTreeNode()
            : base()
        {
            // Each node gets a fresh GUID as its Value, so nodes with identical text still have
            // distinct values in the tree.
            base.Value = Guid.NewGuid().ToString();
        }
        public QueryTreeNode(QueryNodeType nodeType)
            : this()
        {
            NodeType = nodeType;
            SetText();
        }
        /// <summary>
        /// The chained constructor already calls SetText while ListId is still empty, so no field
        /// is looked up then. The second SetText runs after the ids and the element are read, and
        /// it can show the field title.
        /// </summary>
        public QueryTreeNode(System.Xml.XmlElement xe, Guid listId, Guid webId)
            : this(QueryNodeType.Predicate)
        {
            _webId = webId;
            _listId = listId;
            ReadPredicateXmlElement(xe);
            SetText();
        }
        /// <summary>
        /// _nodeType keeps its default here, which is Where, the first enum member.
        /// </summary>
        public QueryTreeNode(TreeView owner, bool isRoot)
            : base(owner, isRoot)
        {
        }
        public void SetText()
        {
            if (NodeType == QueryNodeType.Predicate)
                SetPredicateText();
            else if (NodeType == QueryNodeType.Where)
                this.Text = "Where";
            else
                SetAndOrText();
        }
        void SetAndOrText()
        {
            // The Text is raw HTML, so an And node renders as the word And in green.
            this.Text = string.Format("<span style=\"color:green;\">{0}</span>", this.NodeType.ToString());
        }
        /// <summary>
        /// Builds text such as (Status == 'Open'), using the field title when the field resolves
        /// and the internal name when it does not.
        /// </summary>
        private void SetPredicateText()
        {
            SPList list = null;
            SPField fld = null;
            try
            {
                // With an empty ListId no SharePoint lookup is made and fld stays null.
                if (ListId != Guid.Empty)
                {
                    list = GetList();
                    fld = list.Fields.GetFieldByInternalName(this.InternalName);
                }
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and swallowed, so display falls back to the internal
                // name instead of breaking the page.
                Prisavel.Logging.ProductLog.WriteEntry("Query Builder", Prisavel.Logging.ProductLogCategory.Configuration, ex);
            }

            string valueString = string.Empty;
            // Contains("Null") matches both IsNull and IsNotNull, which show null instead of a
            // value.
            if (this.Comparer != null && this.Comparer.Contains("Null"))
                valueString = "<span style=\"color:blue;\">null</span>";
            else if (this.IsUserInput)
                valueString = "<span style=\"color:blue;\">INPUT</span>";
            else
            {
                valueString = "<span style=\"color:red;\">'{0}'</span>";
                // Values of string-typed fields are passed through the field's own text
                // formatting; all other values are shown as stored. Both are HTML-encoded.
                if (fld != null && fld.FieldValueType == typeof(string))
                    valueString = string.Format(valueString, HttpUtility.HtmlEncode(fld.GetFieldValueAsText(this.FieldValue)));
                else
                    valueString = string.Format(valueString, HttpUtility.HtmlEncode(this.FieldValue));
            }

            string text = string.Format("({0} {1} {2})",
                (fld == null ? this.InternalName : fld.Title),
                GetDisplayComparerAsHtml(),
                valueString);
            this.Text = text;
        }
        #region Properties
        public QueryNodeType NodeType
        {
            set
            {
                _nodeType = value;
            }
            get
            {
                return _nodeType;
            }
        }

        public Guid ListId
        {
            get
            {
                return _listId;
            }
            set
            {
                _listId = value;
            }
        }
        public Guid WebId
        {
            get
            {
                return _webId;
            }
            set
            {
                _webId = value;
            }
        }
        public string InternalName
        {
            get
            {
                return _internalName;
            }
            set
            {
                _internalName = value;
            }
        }
        public string Comparer
        {
            get
            {
                return _comparer;
            }
            set
            {
                _comparer = value;
            }
        }
        public bool IsUserInput
        {
            get
            {
                return _isUserInput;
            }
            set
            {
                _isUserInput = value;
            }
        }
        public string FieldValue
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }
        #endregion
        #region Methods
        public void WriteXml(StringBuilder sb)
        {
            // Grouping nodes emit their tag around the CAML of all their children, in child order.
            if (this.NodeType == QueryNodeType.Where)
            {
                sb.AppendLine("<Where>");
                WriteChildren(sb);
                sb.AppendLine("</Where>");
            }
            else if (this.NodeType == QueryNodeType.And)
            {
                sb.AppendLine("<And>");
                WriteChildren(sb);
                sb.AppendLine("</And>");
            }
            else if (this.NodeType == QueryNodeType.Or)
            {
                sb.AppendLine("<Or>");
                WriteChildren(sb);
                sb.AppendLine("</Or>");
            }
            else
            {
                // A predicate whose field cannot be found writes nothing, leaving that branch
                // empty.
                SPField fld = GetField();

                string valueType = "Text";
                bool isLookup = false;
                if (fld != null)
                    valueType = fld.TypeAsString;
                else
                    return;
                // Lookup and User fields are compared by item id, which adds LookupId='True' to
                // the FieldRef.
                switch (fld.Type)
                {
                    case SPFieldType.Lookup:
                    case SPFieldType.User:
                        isLookup = true;
                        break;
                    default:
                        isLookup = false;
                        break;
                }
                string compare = this.Comparer;
                // An empty comparer is written as Eq.
                if (string.IsNullOrEmpty(compare))
                    compare = "Eq";

                sb.AppendLine(string.Format("<{0}>", compare));
                sb.AppendLine(string.Format("<FieldRef Name='{0}' {1} {2} />", this.InternalName,
                    (isLookup ? "LookupId='True'" : ""),
                    (fld.Type == SPFieldType.DateTime ? "IncludeTimeValue='TRUE'" : string.Empty)
                    ));

                // IsNull and IsNotNull take no value element.
                if (!compare.Contains("Null"))
                {
                    if (this.IsUserInput)
                        sb.AppendLine("<UserInput />");
                    else
                    {
                        // DateTime values are written unescaped. Other values are escaped, so a<b
                        // becomes a&lt;b.
                        sb.AppendLine(
                            string.Format("<Value Type='{0}' {2}>{1}</Value>", valueType,
                            (fld.Type == SPFieldType.DateTime ? FieldValue : SecurityElement.Escape(this.FieldValue)),
                            (fld.Type == SPFieldType.DateTime ? "IncludeTimeValue='TRUE'" : string.Empty)));
                    }
                }
                sb.AppendLine(string.Format("</{0}>", compare));
            }
        }

        /// <summary>
        /// Each call opens the web and resolves the list again; nothing is cached on the node.
        /// </summary>
        private SPField GetField()
        {
            SPList list = GetList();
            SPField fld = list.Fields.GetFieldByInternalName(this.InternalName);
            return fld;
        }

        void WriteChildren(StringBuilder sb)
        {
            // Every child is cast to QueryTreeNode, so the tree must contain only this node type;
            // QueryTreeView ensures that for nodes it creates.
            foreach (QueryTreeNode node in ChildNodes)
            {
                node.WriteXml(sb);
            }
        }
        /// <summary>
        /// Opens the web by _webId inside the current request's site collection, then indexes its
        /// lists by _listId.
        /// </summary>
        SPList GetList()
        {
            // a node has no end of its own at which to close the web: it stays open with the list
            SPWeb web = SPContext.Current.Site.OpenWeb(this._webId);
            return web.Lists[this._listId];
        }

        string GetDisplayComparerAsHtml()
        {

            // A predicate with no comparer yet shows ? in place of an operator.
            if (string.IsNullOrEmpty(Comparer))
                return "?";
            else
            {
                string html = string.Empty;
                // Comparers not listed here map to an empty string. IsNull and IsNotNull reuse ==
                // and !=, paired with the null text from SetPredicateText.
                switch (Comparer)
                {
                    case "BeginsWith":
                        html = "BeginsWith";
                        break;
                    case "Contains":
                        html = "Contains";
                        break;
                    case "Eq":
                        html = "==";
                        break;
                    case "Geq":
                        html = ">=";
                        break;
                    case "Gt":
                        html = ">";
                        break;
                    case "Leq":
                        html = "<=";
                        break;
                    case "Lt":
                        html = "<";
                        break;
                    case "Neq":
                        html = "!=";
                        break;
                    case "IsNotNull":
                        html = "!=";
                        break;
                    case "IsNull":
                        html = "==";
                        break;
                }
                // Encoding is needed because Text is rendered as HTML, so <= becomes &lt;= and
                // still displays correctly.
                return HttpUtility.HtmlEncode(html);
            }
        }

        private void ReadPredicateXmlElement(XmlElement xe)
        {
            try
            {
                // The CAML element name is the comparer itself; for example, a <Geq> element gives
                // Comparer "Geq".
                Comparer = xe.Name;
                XmlElement fieldRef = (XmlElement)xe.SelectSingleNode("FieldRef");
                if (fieldRef != null)
                {
                    string name;
                    if (!string.IsNullOrEmpty(name = fieldRef.GetAttribute("Name")))
                        InternalName = name;
                }
                XmlElement userInput = (XmlElement)xe.SelectSingleNode("UserInput");
                IsUserInput = (userInput != null);
                // Value is read only when there is no UserInput element. A missing Value element
                // leaves FieldValue unchanged.
                if (!IsUserInput)
                {
                    XmlElement valueElement = (XmlElement)xe.SelectSingleNode("Value");
                    if (valueElement != null)
                    {
                        FieldValue = valueElement.InnerText;
                    }
                }
            }
            catch (Exception ex)
            {
                // A malformed element is logged and the properties read so far are kept.
                Prisavel.Logging.ProductLog.WriteEntry("Query Builder", Prisavel.Logging.ProductLogCategory.Configuration, ex);
            }
        }
        #endregion
        Guid _listId;
        Guid _webId;
        string _internalName;
        string _comparer;
        bool _isUserInput;
        string _value;
        QueryNodeType _nodeType;

        /// <summary>
        /// Slots 0 and 1 belong to the base TreeNode state. Each extra slot is read only if
        /// present, so a shorter array leaves the later fields at their current values.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            if (savedState != null)
            {
                base.LoadViewState(savedState);
                object[] o = (object[])savedState;

                if (o.Length > 2)
                    _listId = (Guid)o[2];
                if (o.Length > 3)
                    _internalName = (string)o[3];
                if (o.Length > 4)
                    _comparer = (string)o[4];
                if (o.Length > 5)
                    _isUserInput = (bool)o[5];
                if (o.Length > 6)
                    _value = (string)o[6];
                if (o.Length > 7)
                    _nodeType = (QueryNodeType)o[7];
                if (o.Length > 8)
                    _webId = (Guid)o[8];
            }
            // SetText runs even when there was no saved state, and for predicate nodes it may
            // query SharePoint.
            SetText();
        }

        protected override object SaveViewState()
        {
            // Our values are appended after the base entries, at indices 2 through 8. Adding or
            // reordering entries requires the same change in LoadViewState.
            List<object> list =new List<object>( (object[])base.SaveViewState());

            list.Add(ListId);
            list.Add(InternalName);
            list.Add(Comparer);
            list.Add(IsUserInput);
            list.Add(FieldValue);
            list.Add(NodeType);
            list.Add(WebId);
            return list.ToArray();
        }

        protected override void RenderPreText(HtmlTextWriter writer)
        {
            // Text is rebuilt right before rendering, so changes made to the properties after load
            // are reflected.
            SetText();
            base.RenderPreText(writer);
        }
    }
}
