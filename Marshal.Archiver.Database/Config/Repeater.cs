/*
 * Holds a repeat interval made of years, months, weeks, days, hours and minutes, and finds the
 * next run time from a start date. Every part setter marks the object Dirty. Loading from XML and
 * WriteXml both clear the flag, so it reports unsaved changes. NextDate steps forward from the
 * given date one whole interval at a time until it passes the current time, applying the parts in
 * a fixed order. Schedule keeps one of these and calls NextDate with its StartDate.
 */
using System;
using System.Xml;

namespace Marshal.Archiver.Database.Config
{
    public class Repeater
    {
        /// <summary>
        /// Starts true so a newly built repeater counts as unsaved; only the XmlNode constructor
        /// and WriteXml clear it.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Defaults to 1, so a default repeater is a valid yearly repeat, and XML with no Years
        /// element also keeps one year.
        /// </summary>
        private int _years = 1;
        private int _months = 0;
        private int _weeks = 0;
        private int _days = 0;
        private int _hours = 0;
        private int _minutes = 0;

        public int Years
        {
            get { return this._years; }
            set
            {
                this._years = value;
                this.Dirty = true;
            }
        }
        public int Months
        {
            get { return this._months; }
            set 
            { 
                this._months = value;
                this.Dirty = true;
            }
        }
        public int Weeks
        {
            get { return this._weeks; }
            set 
            { 
                this._weeks = value;
                this.Dirty = true;
            }
        }
        public int Days
        {
            get { return this._days; }
            set 
            {
                this._days = value;
                this.Dirty = true;
            }
        }
        public int Hours
        {
            get { return this._hours; }
            set 
            {
                this._hours = value;
                this.Dirty = true;
            }
        }
        public int Minutes
        {
            get { return this._minutes; }
            set 
            {
                this._minutes = value;
                this.Dirty = true;
            }
        }
        public bool IsValid
        {
            get 
            {
                // Only positive parts count: a repeater whose parts are all zero or negative is
                // invalid.
                return 
                    this.Years > 0 ||
                    this.Months > 0 ||
                    this.Weeks > 0  ||
                    this.Days > 0 ||
                    this.Hours > 0 ||
                    this.Minutes > 0;
            }
        }
        public bool Dirty
        {
            get { return _dirty; }
            set { _dirty = value; }
        }

        public Repeater(){}

        public Repeater(int years, int months, int weeks, int days, int hours, int minutes)
        {
            this.Years = years;
            this.Months = months;
            this.Weeks = weeks;
            this.Days = days;
            this.Hours = hours;
            this.Minutes = minutes;
        }

        /// <summary>
        /// Copies the six parts through the setters, so the copy starts Dirty whatever the source's
        /// flag is.
        /// </summary>
        public Repeater(Repeater repeater)
            : this(repeater.Years, 
                repeater.Months, 
                repeater.Weeks, 
                repeater.Days, 
                repeater.Hours,
                repeater.Minutes)
        { 
        }

        public Repeater(XmlNode xmlNode)
        {
            this.LoadXml(xmlNode);
            // Needed because each setter called by LoadXml sets Dirty back to true.
            this.Dirty = false;
        }

        private void LoadXml(XmlNode xmlNode)
        {
            // Element names are matched without regard to case or namespace prefix, and unknown
            // elements are skipped. If an element repeats, the last one wins; a missing one keeps
            // its default. Text that is not an integer makes int.Parse throw.
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (string.Compare("Years", node.LocalName, true) == 0)
                    this.Years = int.Parse(node.InnerText);
                else if (string.Compare("Months", node.LocalName, true) == 0)
                    this.Months = int.Parse(node.InnerText);
                else if (string.Compare("Weeks", node.LocalName, true) == 0)
                    this.Weeks = int.Parse(node.InnerText);
                else if (string.Compare("Days", node.LocalName, true) == 0)
                    this.Days = int.Parse(node.InnerText);
                else if (string.Compare("Hours", node.LocalName, true) == 0)
                    this.Hours = int.Parse(node.InnerText);
                else if (string.Compare("Minutes", node.LocalName, true) == 0)
                    this.Minutes = int.Parse(node.InnerText);
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Arc", "Repeater", "http://www.archiver.example/Marshal/Archiver");

            writer.WriteElementString("Arc", "Years", "http://www.archiver.example/Marshal/Archiver", this.Years.ToString());
            writer.WriteElementString("Arc", "Months", "http://www.archiver.example/Marshal/Archiver", this.Months.ToString());
            writer.WriteElementString("Arc", "Weeks", "http://www.archiver.example/Marshal/Archiver", this.Weeks.ToString());
            writer.WriteElementString("Arc", "Days", "http://www.archiver.example/Marshal/Archiver", this.Days.ToString());
            writer.WriteElementString("Arc", "Hours", "http://www.archiver.example/Marshal/Archiver", this.Hours.ToString());
            writer.WriteElementString("Arc", "Minutes", "http://www.archiver.example/Marshal/Archiver", this.Minutes.ToString());

            writer.WriteEndElement();

            // Clears the flag only after the whole element has been written to the writer.
            this.Dirty = false;
        }

        public DateTime? NextDate(DateTime dt)
        {
            // A date more than one second ahead is returned unchanged, even when the repeater is
            // invalid. A date within that second is treated as already due and gets at least one
            // step.
            if (dt.CompareTo(DateTime.Now.AddSeconds(1)) > 0)
                return dt;
            else if (!this.IsValid)
                return null;
            else
            {
                DateTime temp = dt;
                // Years are added before months, and weeks become 7 days each. AddMonths clamps to
                // month end, so a start of Jan 31 with Months = 1 gives Feb 29, 2020, then Mar 29;
                // the day drifts and stays drifted.
                DateTime nextDt = temp.AddYears(this.Years)
                    .AddMonths(this.Months)
                    .AddDays(this.Weeks * 7)
                    .AddDays(this.Days)
                    .AddHours(this.Hours)
                    .AddMinutes(this.Minutes);

                // Negative parts can make a step go backwards or stand still, at once or after
                // month-end clamping. Without this check and the one in the loop below, the loop
                // would never end.
                if (nextDt.CompareTo(dt) <= 0)
                    return null;

                temp = nextDt;

                // Now is read again on each pass. The number of passes grows with the intervals
                // that have passed, so a start ten years back with Minutes = 1 takes about five
                // million steps.
                while (temp.CompareTo(DateTime.Now.AddSeconds(1)) < 0)
                {
                    nextDt = temp.AddYears(this.Years)
                        .AddMonths(this.Months)
                        .AddDays(this.Weeks * 7)
                        .AddDays(this.Days)
                        .AddHours(this.Hours)
                        .AddMinutes(this.Minutes);
                    if (nextDt.CompareTo(temp) <= 0)
                        return null;
                    
                    temp = nextDt;
                }

                return nextDt;
            }
        }

        /// <summary>
        /// Lists only the positive parts, each with a plural "s" when it is not 1. For example,
        /// Weeks = 1 and Hours = 3 with the other parts zero gives "Repeat every 1 week, 3 hours."
        /// </summary>
        public override string ToString()
        {
            if (!this.IsValid)
                return "No repeater has been specified.";

            string result = "";
            if (this.Years > 0)
                result += (string.IsNullOrEmpty(result) ? "" : ", ") + this.Years.ToString() + " year" + (this.Years == 1 ? "" : "s");

            if (this.Months > 0)
                result += (string.IsNullOrEmpty(result) ? "" : ", ") + this.Months.ToString() + " month" + (this.Months == 1 ? "" : "s");

            if (this.Weeks > 0)
                result += (string.IsNullOrEmpty(result) ? "" : ", ") + this.Weeks.ToString() + " week" + (this.Weeks == 1 ? "" : "s");

            if (this.Days > 0)
                result += (string.IsNullOrEmpty(result) ? "" : ", ") + this.Days.ToString() + " day" + (this.Days == 1 ? "" : "s");

            if (this.Hours > 0)
                result += (string.IsNullOrEmpty(result) ? "" : ", ") + this.Hours.ToString() + " hour" + (this.Hours == 1 ? "" : "s");

            if (this.Minutes > 0)
                result += (string.IsNullOrEmpty(result) ? "" : ", ") + this.Minutes.ToString() + " minute" + (this.Minutes == 1 ? "" : "s");

            if (!string.IsNullOrEmpty(result))
                result = "Repeat every " + result + ".";

            return result;
        }
    }
}
