/*
 * Holds the data passed between the query web parts, and the pieces of a query's user-input
 * placeholders. ListQueryData carries the web and list ids, the CAML view fields and query, the
 * page size and a freshness flag, and it is serializable so it can be kept in ViewState.
 * InputField ties one UserInput element to its comparison element, its FieldRef and the list field
 * that FieldRef names, all inside one shared XmlDocument. It can also show that comparison as a
 * short operator symbol.
 */
using System;
using System.Web;
using System.Xml;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

namespace Prisavel.SharePoint.WebParts
{
    [Serializable]
    public class ListQueryData
    {
        private Guid _webID;
        private Guid _listID;
        private string _viewFields;
        private string _query;
        /// <summary>
        /// Set to true when a Search click builds this object, and cleared on the next page load,
        /// so it marks a query made by the current postback.
        /// </summary>
        private bool _isNew;
        /// <summary>
        /// Copied from the search web part's page size and written as the row limit of the results
        /// view.
        /// </summary>
        private uint _pageSize;

        public Guid WebId
        {
            get { return _webID; }
            set { _webID = value; }
        }

        public Guid ListId
        {
            get { return _listID; }
            set { _listID = value; }
        }
        
        public string ViewFields
        {
            get { return _viewFields; }
            set { _viewFields = value; }
        }
        
        public string Query
        {
            get { return _query; }
            set { _query = value; }
        }

        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        }

        public uint PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }
    }

    public class InputField
    {
        /// <summary>
        /// The query document that owns all three nodes below; new elements must be created from it
        /// before they can replace those nodes.
        /// </summary>
        private XmlDocument _xDoc;
        private SPField _spField;
        private XmlElement _xeUserInput;
        private XmlElement _xeFieldRef;
        private XmlElement _xeComparer;


        public XmlDocument Document
        {
            get { return _xDoc; }
            set { _xDoc = value; }
        }

        public SPField SPField
        {
            get { return _spField; }
            set { _spField = value; }
        }

        public XmlElement UserInputNode
        {
            get { return _xeUserInput; }
            set { _xeUserInput = value; }
        }

        public XmlElement FieldRefNode
        {
            get { return _xeFieldRef; }
            set { _xeFieldRef = value; }
        }

        public XmlElement ComparerNode
        {
            get { return _xeComparer; }
            set { _xeComparer = value; }
        }

        public string GetComparerText()
        {
            // Returns "?" when there is no placeholder or it has no named parent; a parent name
            // outside the cases below gives an empty string.
            if (UserInputNode == null || UserInputNode.ParentNode == null || string.IsNullOrEmpty(UserInputNode.ParentNode.Name))
                return "?";

            string text = string.Empty;
            // The parent of UserInput is the comparison element, so its name picks the symbol;
            // IsNotNull and IsNull reuse != and ==.
            switch (UserInputNode.ParentNode.Name)
            {
                case "BeginsWith":
                    text = "BeginsWith";
                    break;
                case "Contains":
                    text = "Contains";
                    break;
                case "Eq":
                    text = "==";
                    break;
                case "Geq":
                    text = ">=";
                    break;
                case "Gt":
                    text = ">";
                    break;
                case "Leq":
                    text = "<=";
                    break;
                case "Lt":
                    text = "<";
                    break;
                case "Neq":
                    text = "!=";
                    break;
                case "IsNotNull":
                    text = "!=";
                    break;
                case "IsNull":
                    text = "==";
                    break;
            }
            // Encoded for HTML output, so ">=" comes back as "&gt;=" and "<" as "&lt;".
            return HttpUtility.HtmlEncode(text);
        }
    }
}
