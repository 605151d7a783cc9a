/*
 * Renders an editable input for one SharePoint list field, bound to an unsaved new item of that
 * list, and returns the entered value as the field's string form. Callers set List, Field and
 * optionally Value and IsSearch before OnInit runs. OnInit reaches private members through
 * reflection handles cached by the constructor. It builds the item context and loosens the field's
 * flags. It then adds either the field's own rendering control or a multiline TextBox fallback.
 * SetValue pushes the initial value into the rendering control on the first request, from both
 * OnInit and Render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;


namespace Prisavel.SharePoint.WebControls
{
    public class SPFieldRenderer : Panel
    {
        #region Private variables

        /// <summary>
        /// Set in OnInit only for supported field types; it stays null when the TextBox fallback is
        /// used instead.
        /// </summary>
        BaseFieldControl _bfc = null;
        SPField _spField = null;

        SPList _list = null;
        TextBox _tbox = null;
        /// <summary>
        /// Initial value supplied before OnInit. The Value getter returns it only when no child
        /// control exists.
        /// </summary>
        string _value = null;
        /// <summary>
        /// Defaults to true, so GetField reshapes choice and lookup fields unless a caller turns
        /// this off.
        /// </summary>
        bool _isSearch = true;


        Type _tFieldMetaData = null;
        Type _tSPField = null;
        Type _tList = null;
        Type _tSPContext = null;

        MethodInfo _miSetBoolValue = null;
        MethodInfo _miSetFieldAttributeValue = null;

        FieldInfo _fiContextItem = null;
        FieldInfo _fiContextItemIdSet = null;
        FieldInfo _fiSpField = null;
        FieldInfo _fiListPermission = null;

        #endregion

        #region Constructors

        public SPFieldRenderer():base()
        {
            // Private members are found by name. If a name is absent, the handle is null and its
            // later use in OnInit throws.
            _tFieldMetaData = typeof(Microsoft.SharePoint.WebControls.FieldMetadata);
            _fiSpField = _tFieldMetaData.GetField("m_fld", BindingFlags.NonPublic | BindingFlags.Instance);

            _tSPField = typeof(Microsoft.SharePoint.SPField);
            _tSPContext = typeof(Microsoft.SharePoint.SPContext);

            _miSetBoolValue = _tSPField.GetMethod("SetFieldBoolValue", BindingFlags.NonPublic | BindingFlags.Instance);
            _miSetFieldAttributeValue = _tSPField.GetMethod("SetFieldAttributeValue", BindingFlags.NonPublic | BindingFlags.Instance);

            _fiContextItem = _tSPContext.GetField("m_item", BindingFlags.NonPublic | BindingFlags.Instance);
            _fiContextItemIdSet = _tSPContext.GetField("m_isItemIdSet", BindingFlags.NonPublic | BindingFlags.Instance);

            _tList = typeof(Microsoft.SharePoint.SPList);
            _fiListPermission = _tList.GetField("m_EffectivePermMask", BindingFlags.NonPublic | BindingFlags.Instance);


        }

        #endregion

        #region Public properties

        /// <summary>
        /// Must be set before OnInit, which reads its ID, ParentWeb, Items and Fields.
        /// </summary>
        public SPList List
        {
            get { return _list; }
            set { _list = value; }
        }

        public SPField Field { 
            get { return _spField; } 
            set { _spField = value; } 
        }

        /// <summary>
        /// The getter prefers the rendering control, then the TextBox, then the stored text.
        /// Setting it after OnInit therefore has no visible effect.
        /// </summary>
        public string Value
        {
            get
            {
                if (_bfc != null)
                {
                    object fieldValue = _bfc.Value;
                    if (fieldValue != null)
                    {
                        // Converts the control's typed value into the field's validated string
                        // form.
                        return _spField.GetValidatedString(fieldValue);
                    }
                    else 
                        return null;
                }
                else if (_tbox != null)
                    return _tbox.Text;
                else
                    return _value;
            }
            set
            {
                _value = value;
            }
        }

        public bool IsSearch
        {
            get { return _isSearch; }
            set { _isSearch = value; }
        }

        /// <summary>
        /// With no rendering control, the TextBox text is accepted without any check.
        /// </summary>
        public bool IsValid
        {
            get 
            {
                if (_bfc != null)
                    return _bfc.IsValid;
                else  
                    return true;
            }
        }
        
        #endregion

        #region Public methods

        public void Validate()
        {
            if (_bfc != null)
                _bfc.Validate();
        }

        #endregion

        #region Control lifecycle and rendering

        /// <summary>
        /// Handles the OnInit event for this WebControl
        /// </summary>
        /// <param name="e"></param>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            SPField fld = null;

            // Builds a context for the list with item id 0. The next steps replace its item.
            SPContext ctx = SPContext.GetContext(this.Context, 0, _list.ID, _list.ParentWeb);
     
            // Items.Add makes a new item that is not saved here. Writing it and the id-set flag
            // into the context's private fields makes the context return this item instead of
            // loading one.
            SPItem item = _list.Items.Add();
            _fiContextItem.SetValue(ctx, item);
            _fiContextItemIdSet.SetValue(ctx, true);
            
            SPList list = ctx.List;

            // When the user lacks AddListItems, the flag is ORed into the private
            // effective-permission mask of this list instance, so New-mode rendering can proceed.
            if (!list.DoesUserHavePermissions(SPBasePermissions.AddListItems))
            {
                SPBasePermissions permission = (SPBasePermissions)_fiListPermission.GetValue(list);
                permission = permission | SPBasePermissions.AddListItems;

                _fiListPermission.SetValue(list, permission);
            }

            fld = GetField();

            // Clears these flags through the private setter so the control renders editable and
            // optional. When GetField returned _spField itself, the caller's field object is
            // changed.
            _miSetBoolValue.Invoke(fld, new object[]{"Sealed", false});
            _miSetBoolValue.Invoke(fld, new object[] { "Hidden", false });
            _miSetBoolValue.Invoke(fld, new object[] { "Required", false });
            _miSetBoolValue.Invoke(fld, new object[] { "ReadOnly", false });

            fld.ShowInEditForm = true;

            // These types and the two built-in fields get the TextBox fallback instead.
            if (fld.Type != SPFieldType.Integer &&
                fld.Type != SPFieldType.File &&
                fld.Type != SPFieldType.Computed &&
                fld.Type != SPFieldType.Calculated &&
                fld.Type != SPFieldType.Attachments &&
                !fld.Id.Equals(SPBuiltInFieldId._CopySource) &&
                !fld.Id.Equals(SPBuiltInFieldId._ModerationStatus))
            {
                _bfc = fld.FieldRenderingControl;
            }

            if (_bfc != null)
            {
                _bfc.ID = this.ID + "spRenderControl";

                _bfc.FieldName = fld.InternalName;
                
                // Points the control's private field reference at fld. This lets a substituted
                // choice field be used rather than one looked up by FieldName.
                _fiSpField.SetValue(_bfc, fld);

                _bfc.ControlMode = SPControlMode.New;
                _bfc.RenderContext = ctx;
                _bfc.ItemContext = ctx;

                this.Controls.Add(_bfc);
                _bfc.Visible = true;

                SetValue();
            }
            else 
            {
                _tbox = new TextBox();
                _tbox.TextMode = TextBoxMode.MultiLine;
                _tbox.ID = this.ID + "_tbox";
                _tbox.Attributes["style"] = "height:50px;width:300px";

                // On postback the TextBox keeps the posted text, so its text is only set on the
                // first request. The fallback order is _value, then the field default, then an
                // empty string.
                if (!this.Page.IsPostBack)
                {
                    if (string.IsNullOrEmpty(_value))
                        _value = fld.DefaultValue;
                    if (string.IsNullOrEmpty(_value))
                        _value = string.Empty;

                    _tbox.Text = _value;
                }

                this.Controls.Add(_tbox);

            }

        }

        /// <summary>
        /// Search mode uses exact type checks, so subclasses of these field types are left
        /// unchanged. A multi-choice field becomes a new single-choice field with the same title
        /// and ID. A lookup is changed in place to single-valued, with no default.
        /// </summary>
        private SPField GetField()
        {
            SPField fld = _spField;
            if (_isSearch)
            {
                Type tFld = fld.GetType();
                if (tFld == typeof(SPFieldMultiChoice))
                {
                    SPFieldMultiChoice fldMc = (SPFieldMultiChoice)fld;

                    SPFieldChoice fldC = new SPFieldChoice(_list.Fields, fld.Title);
                    _miSetFieldAttributeValue.Invoke(fldC, new object[] {"ID", fld.Id.ToString()});

                    fld = fldC;
                }
                else if (tFld == typeof(SPFieldLookup))
                {
                    SPFieldLookup fldL = (SPFieldLookup)fld;

                    fldL.AllowMultipleValues = false;
                    fldL.DefaultValue = string.Empty;
                }

                // Clears choice defaults so a search starts with nothing preselected.
                if (fld is SPFieldChoice)
                    fld.DefaultValue = string.Empty;
                
            }
            return  fld;
        }

        void SetValue()
        {

            // Runs only on the first request. Render calls it again, which simply reapplies the
            // same value.
            if (!(_bfc != null && !this.Page.IsPostBack))
                return;

            SPField fld = GetField();
            
            // A failed conversion is swallowed, and the control keeps its current value.
            try
            {
                object val = null;
                if (!string.IsNullOrEmpty(_value))
                {
                    if (fld is SPFieldDateTime)
                    {
                        DateTime dt = DateTime.MinValue;
                        // RoundtripKind keeps the kind stated in the text, such as UTC for a
                        // trailing Z. Unparseable text falls back to the current time.
                        if (DateTime.TryParse(_value, null, DateTimeStyles.RoundtripKind, out dt))
                            val = dt;
                        else
                            val = DateTime.Now;
                    }
                    else
                    {
                        // Every ";#" separator is removed before conversion, so "5;#" becomes "5".
                        if (_isSearch && fld is SPFieldLookup)
                            val = fld.GetFieldValue(_value.Replace(";#", ""));
                        else
                            val = fld.GetFieldValue(_value);
                    }
                }
                else
                    val = fld.DefaultValueTyped;

                // A null value leaves the control's own default in place.
                if (val != null) _bfc.Value = val;

            }
            catch { }

        }

        protected override void Render(HtmlTextWriter writer)
        {
            SetValue();

            // Forces every child visible before the panel writes its output.
            foreach (Control ctl in this.Controls)
                ctl.Visible = true;
            
            base.Render(writer);
        }

        #endregion
    }
}
