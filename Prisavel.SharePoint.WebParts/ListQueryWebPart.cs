/*
 * Builds a search form from a stored CAML query and hands the finished query to connected web
 * parts. OnInit parses the query and collects the comparisons under Where that hold a UserInput
 * placeholder and name a list field. It renders one field editor per placeholder plus a Search
 * button. On click, the editors are validated and each placeholder is replaced by a Value holding
 * the entered text. The result goes into ViewState as a ListQueryData, which GetQueryData exposes;
 * ListQueryEditor edits the four shared settings.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prisavel.SharePoint.WebControls;

namespace Prisavel.SharePoint.WebParts
{
    [Guid("90f69852-2345-8786-8aad-35f177b7aaaa")]
    [XmlRoot(Namespace = "ListQueryWebPart")]
    public class ListQueryWebPart : Microsoft.SharePoint.WebPartPages.WebPart, IWebEditable
    {

        #region Members

        private const uint DEFAULT_PAGESIZE = 20;

        private string _query;
        private string _viewFields;
        private string _listUrl;
        private uint _pageSize;

        /// <summary>
        /// Set when OnInit throws; Render then shows the exception text in place of the part.
        /// </summary>
        string _errorMessage = null;

        SPList _list = null;
        /// <summary>
        /// Opened by GetList and disposed in OnUnload; _list is taken from it.
        /// </summary>
        SPWeb _web = null;
        Button _btnSearch = null;
        /// <summary>
        /// The parsed query wrapped in a Query root. BuildQuery edits it in place, and OnInit
        /// parses it again on every request.
        /// </summary>
        XmlDocument _xDocQuery = null;        
        /// <summary>
        /// Kept in document order, which matches the order the field editors are added to Controls;
        /// BuildQuery depends on this.
        /// </summary>
        List<InputField> _inputFields = null;

        #endregion

        #region Constructor

        public ListQueryWebPart()
        {
            PageSize = DEFAULT_PAGESIZE;
        }

        #endregion

        #region Properties

        [Browsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string Query
        {
            get { return _query; }
            set { _query = value; }
        }

        [Browsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string ListUrl
        {
            get { return _listUrl; }
            set { _listUrl = value; }
        }
                
        [Browsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string ViewFields
        {
            get { return _viewFields; }
            set { _viewFields = value; }
        }
        
        [Browsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public uint PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        /// <summary>
        /// Kept in ViewState so a query from a Search click survives later postbacks; null until
        /// the first search.
        /// </summary>
        public ListQueryData CurrentQuery
        {
            get { return (ListQueryData)ViewState["CurrentQuery"]; }
            set { ViewState["CurrentQuery"] = value; }
        }
        
        #endregion

        #region Connections

        [ConnectionProvider("List Query Provider", "listQueryProvider")]
        public ListQueryData GetQueryData()
        {
            return CurrentQuery;
        }

        #endregion

        #region Initialization

        protected override void OnInit(EventArgs e)
        {
            try
            {
                base.OnInit(e);

                // Unless all three settings are present, no form is built.
                if (string.IsNullOrEmpty(ListUrl)
                    || string.IsNullOrEmpty(ViewFields)
                    || string.IsNullOrEmpty(Query))
                    return;
                
                // The controls are built in OnInit, so the button and field editors exist before
                // postback data and events are processed; this lets the Click handler run.
                _btnSearch = new Button();
                _btnSearch.ID = "btnSearch";
                _btnSearch.Text = "Search";

                _btnSearch.Click += new EventHandler(_btnSearch_Click);

                _list = GetList();

                if (_list == null)
                    return;

                _xDocQuery = new XmlDocument();
                // The setting holds only the inner CAML, such as "<Where>...</Where>", so it is
                // wrapped to give a single root that GetInputFields searches from.
                _xDocQuery.LoadXml("<Query>" + Query + "</Query>");
                _inputFields = GetInputFields(_xDocQuery);

                Literal tableStart = new Literal();
                tableStart.Text = "<table cellpadding=\"1\" cellspacing=\"0\">";
                Controls.Add(tableStart);

                // The index goes into each editor's ID ("editControl_0_", "editControl_1_"), so
                // IDs stay the same across requests.
                int i = 0;
                foreach (InputField field in _inputFields)
                {
                    AppendFieldControl(field, i);
                    i++;
                }

                Literal buttonRowStart = new Literal();
                buttonRowStart.Text = @"
<tr>
    <td colspan=""3"" style=""padding-top:5px;padding-bottom:5px;text-align:right;"" />";
                Controls.Add(buttonRowStart);
                Controls.Add(_btnSearch);

                Literal tableEnd = new Literal();
                tableEnd.Text = "</td></tr></table>";
                Controls.Add(tableEnd);
            }
            catch (Exception ex)
            {
                // Any failure while building the form, such as query text that isn't well-formed
                // XML, is kept for Render instead of being thrown.
                _errorMessage = ex.ToString();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // OnLoad runs before postback events, so a query stored by an earlier request is
            // marked old here, and only one made by this request's Search click stays new.
            ListQueryData data = CurrentQuery;
            if (data != null)
            {             
                data.IsNew = false;
                // Writing it back stores the changed flag in ViewState.
                CurrentQuery = data;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (_errorMessage != null)
                writer.Write(HttpUtility.HtmlEncode(_errorMessage).Replace("\n", "<br/>"));
            else
                base.Render(writer);
        }

        // closes the web that GetList opened for the list
        protected override void OnUnload(EventArgs e)
        {
            if (_web != null)
                _web.Dispose();
            base.OnUnload(e);
        }

        #endregion

        #region Event Handlers

        protected void _btnSearch_Click(object sender, EventArgs e)
        {            
            // If any field is invalid, CurrentQuery stays as it was.
            if (!ValidateInputControls())
                return;

            ListQueryData data = new ListQueryData();
            data.ListId = _list.ID;
            data.ViewFields = ViewFields;
            data.IsNew = true;
            data.PageSize = PageSize;
            
            // The web id comes from the list's parent web, so the results part can reopen the same
            // web by id.
            data.WebId = _list.ParentWeb.ID;
            data.Query = BuildQuery();

            CurrentQuery = data;
        }

        #endregion

        #region Private methods

        private string BuildQuery()
        {
            // Starts at -1 so the first renderer found maps to index 0 of _inputFields; the walk
            // depends on Controls holding the renderers in the same order as that list.
            int i = -1;
            foreach(Control control in Controls)
            {
                if (control is SPFieldRenderer)
                {
                    i++;

                    SPFieldRenderer renderer = (SPFieldRenderer)control;
                    string value = renderer.Value;                    

                    InputField field = _inputFields[i];
                    XmlElement xeValue = field.Document.CreateElement("Value");
                    
                    // An empty entry removes its condition. The comparison is replaced by an ID
                    // test: IsNotNull under And, and IsNull otherwise (for example under Or).
                    // Every list item has an ID, so the first test is always true and the second
                    // always false, which leaves the sibling condition to decide. Directly under
                    // Where there is no sibling, so the empty text goes into a Value as usual.
                    if (string.IsNullOrEmpty(value) && !field.ComparerNode.ParentNode.Name.Equals("Where"))
                    {
                        XmlElement xeNull = null;
                        if (field.ComparerNode.ParentNode.Name.Equals("And") )
                            xeNull = field.Document.CreateElement("IsNotNull");
                        else
                            xeNull = field.Document.CreateElement("IsNull");

                        XmlElement xeID = field.Document.CreateElement("FieldRef");
                        xeID.SetAttribute("Name", "ID");
                        xeNull.AppendChild(xeID);

                        field.ComparerNode.ParentNode.ReplaceChild(xeNull, field.ComparerNode);
                        continue;
                    }

                    // The Value carries the field's type name, and date fields also compare the
                    // time part.
                    xeValue.SetAttribute("Type", field.SPField.TypeAsString);
                    if (field.SPField.Type == SPFieldType.DateTime)
                        xeValue.SetAttribute("IncludeTimeValue", "TRUE");

                    xeValue.InnerText = value;

                    // This replaces the UserInput node inside _xDocQuery itself, since every node
                    // belongs to that document.
                    field.UserInputNode.ParentNode.ReplaceChild(xeValue, field.UserInputNode);
                }
            }


            // Returns the inner XML of the Query wrapper, in the same form as the stored setting.
            return _xDocQuery.DocumentElement.InnerXml;
        }

        private bool ValidateInputControls()
        {
            // Validate is called on every editor rather than stopping at the first failure, so
            // each one shows its own error state.
            bool valid = true;

            foreach (Control control in Controls)
            {
                if (control is SPFieldRenderer)
                {
                    SPFieldRenderer renderer = (SPFieldRenderer)control;
                    renderer.Validate();
                    if (!renderer.IsValid)
                        valid = false;
                }
            }

            return valid;
        }

        /// <summary>
        /// Adds one three-cell row: the field title, an empty cell, and the renderer preset to the
        /// field's default value.
        /// </summary>
        private void AppendFieldControl(InputField field, int index)
        {
            SPFieldRenderer renderer = new SPFieldRenderer();
            renderer.ID = "editControl_" + index.ToString() + "_";
            renderer.Field = field.SPField;
            renderer.List = _list;            
            renderer.Value = field.SPField.DefaultValue;

            Literal rowStart = new Literal();
            rowStart.Text = string.Format(@"
    <TR>
		<TD nowrap=""true"" valign=""top"" width=""190px"" class=""ms-formlabel""><H3 class=""ms-standardheader"">
		<nobr>{0}</nobr>
	    </H3>
        </TD>
        <TD nowrap=""true"" valign=""top"" width=""30px"" class=""ms-formlabel"" style=""text-align:right;padding-right:3px"">
		<nobr>{1}</nobr>
        </TD>
		<TD valign=""top"" class=""ms-formbody"" width=""400px"">
", renderer.Field.Title, "&nbsp;");

            Literal rowEnd = new Literal();
            rowEnd.Text = @"
		</TD>
	</TR>";

            Controls.Add(rowStart);
            Controls.Add(renderer);
            Controls.Add(rowEnd);
        }

        private SPList GetList()
        {
            SPSite site = Microsoft.SharePoint.WebControls.SPControl.GetContextSite(Context);
            // "/sites/a/Tasks" opens the web "/sites/a" and looks up a list named "Tasks"; a URL
            // without a slash gives an empty web URL.
            _web = site.OpenWeb(GetWebUrl(ListUrl));
            string listName = GetListName(ListUrl);
            return _web.Lists[listName];
        }

        private string GetWebUrl(string listUrl)
        {
            string result = string.Empty;
            // Trailing slashes are dropped before the last segment is cut off, so
            // "/sites/a/Tasks/" also gives "/sites/a".
            listUrl = listUrl.TrimEnd(new char[] { '/' });
            int index = listUrl.LastIndexOf("/");
            if (index > -1)
                result = listUrl.Substring(0, index);

            return result.TrimEnd(new char[] { '/' });
        }

        private string GetListName(string listUrl)
        {
            string result = string.Empty;
            // Slashes are trimmed at both ends, so "/Tasks/" gives "Tasks" and "/sites/a/Tasks"
            // gives "Tasks".
            listUrl = listUrl.Trim(new char[] { '/' });
            int index = listUrl.LastIndexOf("/");
            if (index > -1)
                result = listUrl.Substring(index + 1, listUrl.Length - index - 1);
            else
                result = listUrl;

            return result;
        }

        private List<InputField> GetInputFields(XmlDocument xDoc)
        {
            List<InputField> inputFields = new List<InputField>();

            // Only conditions inside Query/Where are searched; a query without Where yields an
            // empty list.
            XmlElement where = (XmlElement)xDoc.SelectSingleNode("Query/Where");

            if (where != null)
            {
                GetInputFields(where.ChildNodes, inputFields);
            }

            return inputFields;
        }

        private void GetInputFields(XmlNodeList children, List<InputField> inputFields)
        {
            // And and Or are walked recursively, so placeholders at any depth are collected in
            // document order; other element names are passed over.
            foreach (XmlElement child in children)
            {
                switch (child.Name)
                {
                    case "And":
                    case "Or":
                        GetInputFields(child.ChildNodes, inputFields);
                        break;

                    case "BeginsWith":
                    case "Contains":
                    case "Eq":
                    case "Geq":
                    case "Gt":
                    case "Leq":
                    case "Lt":
                    case "Neq":
                    case "IsNotNull":
                    case "IsNull":
                        CheckForInputField(child, inputFields);
                        break;
                }
            }
        }

        private void CheckForInputField(XmlElement xeComparer, List<InputField> inputFields)
        {
            // A comparison counts only with a UserInput child and a FieldRef with a non-empty
            // Name, which is resolved as an internal field name of the list; otherwise it is
            // skipped and stays in the query unchanged.
            XmlElement xeUserInput = (XmlElement)xeComparer.SelectSingleNode("UserInput");
            if (xeUserInput != null)
            {
                XmlElement xeFieldRef = (XmlElement)xeComparer.SelectSingleNode("FieldRef");
                if (xeFieldRef == null)
                    return;
                
                string fieldName = xeFieldRef.GetAttribute("Name");
                if (string.IsNullOrEmpty(fieldName))
                    return;

                SPField field = _list.Fields.GetFieldByInternalName(fieldName);
                if (field == null)
                    return;

                InputField inputField = new InputField();
                inputField.Document = xeUserInput.OwnerDocument;
                inputField.UserInputNode = xeUserInput;
                inputField.FieldRefNode = xeFieldRef;
                inputField.ComparerNode = xeComparer;
                inputField.SPField = field;

                inputFields.Add(inputField);
            }
        }

        #endregion



        EditorPartCollection IWebEditable.CreateEditorParts()
        {
            List<EditorPart> editors = new List<EditorPart>();
            // The editor's ID is derived from this part's ID.
            editors.Add(new ListQueryEditor(this.ID));

            return new EditorPartCollection(editors);
        }

        object IWebEditable.WebBrowsableObject
        {
            // The editor works on this web part directly.
            get { return this; }
        }
    }
}
