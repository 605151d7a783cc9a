// Stand-in for SharePoint: the timer job schedules the project uses.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>A schedule, stored as its type and its public whole-number properties.</summary>
    public abstract class SPSchedule
    {
        internal XElement ToElement()
        {
            XElement e = new XElement("Schedule", new XAttribute("Type", GetType().Name));
            foreach (PropertyInfo p in GetType().GetProperties().Where(p => p.PropertyType == typeof(int)))
                e.SetAttributeValue(p.Name, p.GetValue(this, null));
            return e;
        }

        internal static SPSchedule Load(XElement e)
        {
            if (e == null)
                return null;
            SPSchedule schedule = (SPSchedule)Activator.CreateInstance(typeof(SPSchedule).Assembly.GetType("Microsoft.SharePoint." + SiteData.Attr(e, "Type")));
            foreach (XAttribute a in e.Attributes().Where(a => a.Name != "Type"))
                schedule.GetType().GetProperty(a.Name.LocalName).SetValue(schedule, int.Parse(a.Value, CultureInfo.InvariantCulture), null);
            return schedule;
        }
    }

    /// <summary>
    /// Only the hours are kept here, while SharePoint's daily schedule also has begin and end
    /// minutes and seconds.
    /// </summary>
    public class SPDailySchedule : SPSchedule
    {
        private int _beginHour;
        private int _endHour;

        public int BeginHour
        {
            get { return _beginHour; }
            set { _beginHour = value; }
        }

        public int EndHour
        {
            get { return _endHour; }
            set { _endHour = value; }
        }
    }

    /// <summary>
    /// SharePoint's minute schedule also has an Interval, which this stub lacks.
    /// </summary>
    public class SPMinuteSchedule : SPSchedule
    {
        private int _beginSecond;
        private int _endSecond;

        public int BeginSecond
        {
            get { return _beginSecond; }
            set { _beginSecond = value; }
        }

        public int EndSecond
        {
            get { return _endSecond; }
            set { _endSecond = value; }
        }
    }
}
