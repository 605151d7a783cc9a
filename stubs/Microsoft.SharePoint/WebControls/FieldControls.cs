// Stand-in for SharePoint: the field controls that edit a field's value (a text box, a choice list or a date box).
using System;
using System.Globalization;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid = 0,
        Display = 1,
        Edit = 2,
        New = 3
    }

    public abstract class FieldMetadata : CompositeControl
    {
        /// <summary>
        /// In this stub, Field returns only this private value and never looks FieldName up in the
        /// list of the context, as SharePoint's FieldMetadata does.
        /// </summary>
        private SPField m_fld;
        private string _fieldName;
        /// <summary>
        /// ControlMode here stays Display until it is set, whereas SharePoint's falls back to the
        /// form context's mode.
        /// </summary>
        private SPControlMode _controlMode = SPControlMode.Display;
        private SPContext _renderContext;
        private SPContext _itemContext;

        public SPField Field { get { return m_fld; } }

        public string FieldName
        {
            get { return _fieldName; }
            set { _fieldName = value; }
        }

        public SPControlMode ControlMode
        {
            get { return _controlMode; }
            set { _controlMode = value; }
        }

        public SPContext RenderContext
        {
            get { return _renderContext; }
            set { _renderContext = value; }
        }

        public SPContext ItemContext
        {
            get { return _itemContext; }
            set { _itemContext = value; }
        }
    }

    /// <summary>Edits a field's value: a drop-down for choices, a text box for the rest (dates as yyyy-MM-dd).</summary>
    public class BaseFieldControl : FieldMetadata, IValidator
    {
        private ListControl _choice;
        private TextBox _text;
        private bool _isValid = true;
        private string _errorMessage = string.Empty;

        protected override void CreateChildControls()
        {
            SPFieldMultiChoice choice = Field as SPFieldMultiChoice;
            if (choice != null)
            {
                _choice = new DropDownList();
                _choice.ID = "choice";
                _choice.Items.Add(new ListItem(string.Empty));
                foreach (string c in choice.Choices)
                    _choice.Items.Add(c);
                Controls.Add(_choice);
            }
            else
            {
                _text = new TextBox();
                _text.ID = "text";
                if (Field is SPFieldDateTime)
                    _text.Attributes["type"] = "date";
                if (Field != null && Field.Type == SPFieldType.Note)
                    _text.TextMode = TextBoxMode.MultiLine;
                Controls.Add(_text);
            }
        }

        public object Value
        {
            get
            {
                EnsureChildControls();
                string text = _choice != null ? _choice.SelectedValue : _text.Text;
                if (string.IsNullOrEmpty(text))
                    return null;
                if (Field is SPFieldDateTime)
                {
                    DateTime date;
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (object)date : null;
                }
                return Field.GetFieldValue(text);
            }
            set
            {
                EnsureChildControls();
                if (_choice != null)
                {
                    string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (_choice.Items.FindByValue(text) == null)
                        _choice.Items.Add(text);
                    _choice.SelectedValue = text;
                }
                else if (value is DateTime)
                    _text.Text = ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                else
                    _text.Text = Convert.ToString(value, CultureInfo.CurrentCulture);
            }
        }

        public bool IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        /// <summary>A date or number that does not parse is not valid.</summary>
        public void Validate()
        {
            EnsureChildControls();
            // Only the parsing of a text box's value is checked here; a required field left empty
            // passes, whereas SharePoint's BaseFieldControl reports a required field with no
            // value.
            _isValid = true;
            if (_text == null || string.IsNullOrEmpty(_text.Text))
                return;
            try
            {
                if (Value == null)
                    _isValid = false;
            }
            catch (FormatException)
            {
                _isValid = false;
            }
            if (!_isValid)
                _errorMessage = "The value is not valid for " + Field.Title + ".";
        }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            if (!_isValid)
                writer.Write("<span class=\"ms-formvalidation\">{0}</span>", System.Web.HttpUtility.HtmlEncode(_errorMessage));
        }
    }
}
