// Stand-in for SharePoint: the content and configuration databases, as one plain XML site data file.
using System;
using System.Configuration;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// The site data file: its path is the appSettings key "SiteDataFile" of the running program
    /// (relative to the program's folder), else site.xml beside the program.
    /// </summary>
    internal class SiteData
    {
        private readonly string _path;
        private readonly XDocument _doc;

        private SiteData(string path)
        {
            _path = path;
            _doc = XDocument.Load(path);
        }

        internal static string FilePath
        {
            get
            {
                string path = ConfigurationManager.AppSettings["SiteDataFile"];
                if (string.IsNullOrEmpty(path))
                    path = "site.xml";
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
            }
        }

        internal static SiteData Open()
        {
            return new SiteData(FilePath);
        }

        internal XElement Root
        {
            get { return _doc.Root; }
        }

        internal void Save()
        {
            lock (typeof(SiteData))
            {
                _doc.Save(_path);
            }
        }

        internal static string Attr(XElement e, string name)
        {
            XAttribute a = e.Attribute(name);
            return a == null ? null : a.Value;
        }

        internal static Guid GuidAttr(XElement e, string name)
        {
            string v = Attr(e, name);
            return string.IsNullOrEmpty(v) ? Guid.Empty : new Guid(v);
        }
    }
}
