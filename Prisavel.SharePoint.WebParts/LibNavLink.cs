using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Prisavel.SharePoint.WebParts
{
    /// <summary>
    /// A library navigation link.
    /// </summary>
    public class LibNavLink
    {
        /// <summary>
        /// XmlSerializer runs this constructor before reading attributes, so a link with no "id"
        /// attribute keeps a freshly generated id.
        /// </summary>
        public LibNavLink()
        {
            Id = Guid.NewGuid();
        }

        private Guid _id;
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>The id.</value>
        [XmlAttribute("id")]
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _title;
        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        [XmlAttribute("title")]
        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        private string _listUrl;
        /// <summary>
        /// Gets or sets the URL of the list.
        /// </summary>
        /// <value>The URL.</value>
        [XmlAttribute("listUrl")]
        public string ListUrl
        {
            get { return _listUrl; }
            set { _listUrl = value; }
        }

        private string _displayField;
        /// <summary>
        /// Gets or sets the display field.
        /// </summary>
        /// <value>The display field.</value>
        [XmlAttribute("displayField")]
        public string DisplayField
        {
            get { return _displayField; }
            set { _displayField = value; }
        }

        private string _query;
        /// <summary>
        /// Gets or sets the query.
        /// </summary>
        /// <value>The query.</value>
        [XmlElement("Query")]
        public string Query
        {
            get { return _query; }
            set { _query = value; }
        }
    }

    /// <summary>
    /// The root name matches the empty "&lt;Links&gt;&lt;/Links&gt;" document the editor writes
    /// when no web part is bound.
    /// </summary>
    [XmlRoot("Links")]
    public class LibNavLinkCollection : List<LibNavLink>
    {
        public LibNavLinkCollection()
        {
        }
    }
}
