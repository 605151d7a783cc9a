// Stand-in for SharePoint: the web part page. It shows the web parts the site data file stores for the page
// (type, title, saved properties) in their order; ?edit=<web part id> also shows that part's editor parts, and
// OK applies them and stores the part's [Personalizable] properties. Stored connections hand the provider's
// data to the consumer after the postback events, as SharePoint's web part manager does.
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartPage : Page
    {
        protected PlaceHolder WebPartZone;
        private XElement _pageElement;
        private SPWeb _web;
        private System.Web.UI.WebControls.WebParts.WebPart _editedPart;
        private EditorPartCollection _editors;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            _web = SPContext.Current.Web;
            string pageUrl = Request.Path.TrimStart('/');
            if (pageUrl.Length == 0)
                pageUrl = "default.aspx";
            _pageElement = _web.Element.Elements("WebPartPage").FirstOrDefault(p => string.Equals(SiteData.Attr(p, "Url"), pageUrl, StringComparison.OrdinalIgnoreCase));
            if (_pageElement == null)
                throw new HttpException(404, "The page " + pageUrl + " does not exist.");
            Title = SiteData.Attr(_pageElement, "Title");

            string editId = Request.QueryString["edit"];
            // Each part is built by reflection from its stored type name and properties, in place
            // of SharePoint's web part zones and personalization store.
            foreach (XElement stored in _pageElement.Elements("WebPart"))
            {
                System.Web.UI.WebControls.WebParts.WebPart part = CreatePart(stored);
                string id = SiteData.Attr(stored, "ID");
                // Mono's WebPart is not IWebEditable: only a part that implements it itself has editor parts
                bool editable = typeof(IWebEditable).IsAssignableFrom(part.GetType());
                WebPartZone.Controls.Add(new LiteralControl(string.Format(
                    "<div class=\"ms-WPHeader\"><h3 class=\"ms-WPTitle\">{0}</h3>" + (editable ? "<a class=\"ms-WPEdit\" href=\"?edit={1}\">Edit</a>" : string.Empty) + "</div><div class=\"ms-WPBody\" id=\"WebPart_{1}\">",
                    HttpUtility.HtmlEncode(part.Title), HttpUtility.UrlEncode(id))));
                WebPartZone.Controls.Add(part);
                WebPartZone.Controls.Add(new LiteralControl("</div>"));
                // Edit mode is chosen by the query string here, not by switching the web part
                // manager to its edit display mode as SharePoint does, and a part that is not
                // IWebEditable gets no editor even when its ID is given.
                if (id == editId && editable)
                    _editedPart = part;
            }
            if (_editedPart != null)
                AddEditors();
            LoadComplete += delegate { ConnectParts(); };
        }

        private System.Web.UI.WebControls.WebParts.WebPart CreatePart(XElement stored)
        {
            System.Web.UI.WebControls.WebParts.WebPart part = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(Type.GetType(SiteData.Attr(stored, "Type"), true));
            part.ID = SiteData.Attr(stored, "ID");
            part.Title = SiteData.Attr(stored, "Title") ?? string.Empty;
            foreach (XElement property in stored.Elements("Property"))
            {
                PropertyInfo info = part.GetType().GetProperty(SiteData.Attr(property, "Name"));
                info.SetValue(part, FromText(info.PropertyType, property.Value), null);
            }
            return part;
        }

        // a property is kept as its type converter's text, or as XML where the converter has none (arrays)
        private static object FromText(Type type, string text)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromInvariantString(text);
            using (StringReader reader = new StringReader(text))
                return new XmlSerializer(type).Deserialize(reader);
        }

        private static string ToText(Type type, object value)
        {
            TypeConverter converter = TypeDescriptor.GetConverter(type);
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertToInvariantString(value);
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(type).Serialize(writer, value);
                return writer.ToString();
            }
        }

        private void AddEditors()
        {
            _editors = ((IWebEditable)_editedPart).CreateEditorParts();
            FieldInfo webPartToEdit = typeof(EditorPart).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(f => f.FieldType == typeof(System.Web.UI.WebControls.WebParts.WebPart));
            // an editor part renders only inside an editor zone: this page stands in for it
            FieldInfo zone = typeof(EditorPart).GetField("zone", BindingFlags.NonPublic | BindingFlags.Instance);
            WebPartZone.Controls.Add(new LiteralControl("<div class=\"ms-ToolPaneBody\" id=\"EditorZone\"><h3>" + HttpUtility.HtmlEncode(_editedPart.Title) + "</h3>"));
            foreach (EditorPart editor in _editors)
            {
                webPartToEdit.SetValue(editor, _editedPart);
                if (zone != null)
                    zone.SetValue(editor, WebPartZone);
                WebPartZone.Controls.Add(editor);
            }
            Button ok = new Button();
            ok.ID = "EditorOk";
            ok.Text = "OK";
            ok.Click += delegate { ApplyEditors(); };
            Button cancel = new Button();
            cancel.ID = "EditorCancel";
            cancel.Text = "Cancel";
            cancel.Click += delegate { Response.Redirect(Request.Path); };
            WebPartZone.Controls.Add(ok);
            WebPartZone.Controls.Add(cancel);
            WebPartZone.Controls.Add(new LiteralControl("</div>"));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (_editors != null && !IsPostBack)
            {
                foreach (EditorPart editor in _editors)
                    editor.SyncChanges();
            }
        }

        private void ApplyEditors()
        {
            Validate();
            if (!IsValid)
                return;
            foreach (EditorPart editor in _editors)
            {
                if (!editor.ApplyChanges())
                    return;
            }
            XElement stored = _pageElement.Elements("WebPart").First(p => SiteData.Attr(p, "ID") == _editedPart.ID);
            stored.Elements("Property").Remove();
            // Each writable [Personalizable] property is stored for all users whatever its scope,
            // whereas SharePoint keeps user-scoped values per user; a null value is left out, so
            // the part's default applies on the next load.
            foreach (PropertyInfo info in _editedPart.GetType().GetProperties())
            {
                if (!info.CanWrite || info.GetCustomAttributes(typeof(PersonalizableAttribute), true).Length == 0)
                    continue;
                object value = info.GetValue(_editedPart, null);
                if (value != null)
                    stored.Add(new XElement("Property", new XAttribute("Name", info.Name), ToText(info.PropertyType, value)));
            }
            _web.Data.Save();
            Response.Redirect(Request.Path);
        }

        private void ConnectParts()
        {
            foreach (XElement connection in _pageElement.Elements("Connection"))
            {
                Control provider = WebPartZone.FindControl(SiteData.Attr(connection, "Provider"));
                Control consumer = WebPartZone.FindControl(SiteData.Attr(connection, "Consumer"));
                // Parts are connected by calling the named public parameterless provider method
                // and passing its result to the named consumer method, not through
                // ConnectionProvider and ConnectionConsumer points.
                object data = provider.GetType().GetMethod(SiteData.Attr(connection, "ProviderMethod")).Invoke(provider, null);
                consumer.GetType().GetMethod(SiteData.Attr(connection, "ConsumerMethod")).Invoke(consumer, new object[] { data });
            }
        }
    }
}
