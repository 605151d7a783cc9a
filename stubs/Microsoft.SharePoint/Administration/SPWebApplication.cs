// Stand-in for SharePoint: the web application, its job definitions and their schedules, kept in the site data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public class SPWebApplication
    {
        internal readonly SiteData Data;

        internal SPWebApplication(SiteData data)
        {
            Data = data;
        }

        /// <summary>The web application of the site data file.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            // The request URI is ignored: each call opens the site data file and returns its one
            // web application, where SharePoint returns the web application that serves that URI.
            return new SPWebApplication(SiteData.Open());
        }

        internal XElement Element { get { return Data.Root.Element("WebApplication"); } }

        internal string Url { get { return SiteData.Attr(Element, "Url").TrimEnd('/'); } }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(Data.Root.Elements("Site").Select(e => new SPSite(Data, e))); }
        }

        internal XElement JobsElement
        {
            get
            {
                XElement jobs = Element.Element("JobDefinitions");
                if (jobs == null)
                    Element.Add(jobs = new XElement("JobDefinitions"));
                return jobs;
            }
        }

        /// <summary>The registered jobs, each made as the timer makes it: its default constructor, then its stored values.</summary>
        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(JobsElement.Elements("JobDefinition").Select(e => SPJobDefinition.Load(this, e))); }
        }
    }

    public class SPSiteCollection : SPBaseCollection
    {
        internal SPSiteCollection(IEnumerable<SPSite> items)
            : base(items)
        {
        }
    }

    public class SPJobDefinitionCollection : SPBaseCollection
    {
        internal SPJobDefinitionCollection(IEnumerable<SPJobDefinition> items)
            : base(items)
        {
        }
    }

    public class SPServer
    {
    }

    public enum SPJobLockType
    {
        None = 0,
        ContentDatabase = 1,
        Job = 2
    }

    public class SPJobDefinition
    {
        private Guid _id = Guid.Empty;
        private string _name;
        private string _title;
        private SPSchedule _schedule;
        private SPWebApplication _webApplication;

        public SPJobDefinition()
        {
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
        {
            // The server and lock type are dropped, where SharePoint keeps them as the job's
            // Server and LockType.
            _name = name;
            _webApplication = webApplication;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public SPSchedule Schedule
        {
            get { return _schedule; }
            set { _schedule = value; }
        }

        public SPWebApplication WebApplication
        {
            get { return _webApplication; }
        }

        public virtual void Execute(Guid targetInstanceId)
        {
        }

        /// <summary>The timer stand-in shows no progress.</summary>
        protected void UpdateProgress(int percentage)
        {
        }

        internal static SPJobDefinition Load(SPWebApplication webApplication, XElement e)
        {
            Type type = Type.GetType(SiteData.Attr(e, "Type"), false) ?? typeof(SPJobDefinition);
            SPJobDefinition job = (SPJobDefinition)Activator.CreateInstance(type);
            job._id = SiteData.GuidAttr(e, "Id");
            job._name = SiteData.Attr(e, "Name");
            job._title = SiteData.Attr(e, "Title");
            job._webApplication = webApplication;
            job._schedule = SPSchedule.Load(e.Element("Schedule"));
            return job;
        }

        /// <summary>Stores the job with its web application.</summary>
        public virtual void Update()
        {
            if (_id == Guid.Empty)
                _id = Guid.NewGuid();
            Remove();
            XElement e = new XElement("JobDefinition",
                new XAttribute("Id", _id),
                new XAttribute("Name", _name ?? string.Empty),
                new XAttribute("Title", _title ?? string.Empty),
                new XAttribute("Type", GetType().FullName + ", " + GetType().Assembly.GetName().Name));
            if (_schedule != null)
                e.Add(_schedule.ToElement());
            _webApplication.JobsElement.Add(e);
            _webApplication.Data.Save();
        }

        public virtual void Delete()
        {
            Remove();
            _webApplication.Data.Save();
        }

        private void Remove()
        {
            foreach (XElement e in _webApplication.JobsElement.Elements("JobDefinition").Where(j => SiteData.GuidAttr(j, "Id") == _id).ToList())
                e.Remove();
        }
    }
}
