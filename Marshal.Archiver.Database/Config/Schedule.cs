/*
 * Pairs a start date with a Repeater and a string-to-string map of job parameters, and saves them
 * to and reads them from XML. NextDate passes StartDate to the Repeater. With moveStart set, it
 * writes the result back as the new StartDate, so repeated NextDateInterval calls walk the
 * schedule forward. The StartDate and Repeater setters, AddJobParameter and ClearJobParameters
 * mark the schedule Dirty; loading and WriteXml clear it. Changing the Repeater's own parts or the
 * exposed dictionary does not touch this flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Marshal.Archiver.Database.Config
{
    public class Schedule
    {
        private bool _dirty = true;
        /// <summary>
        /// A default schedule starts at the moment it is built, with the default yearly Repeater.
        /// </summary>
        private DateTime _startDate = DateTime.Now;
        private Repeater _repeater = new Repeater();
        private Dictionary<string, string> _jobParameters = new Dictionary<string,string>();

        public DateTime StartDate
        {
            get { return _startDate; }
            set 
            {
                _startDate = value;
                this.Dirty = true;
            }
        }
        public Repeater Repeater
        {
            get { return _repeater; }
            set 
            {
                _repeater = value;
                this.Dirty = true;
            }
        }
        public bool Dirty
        {
            get { return _dirty; }
            set { _dirty = value; }
        }
        public Dictionary<string, string> JobParameters { get { return _jobParameters; } }

        public Schedule(){}

        public Schedule(DateTime startDate)
        {
            this.StartDate = startDate;
        }

        public Schedule(DateTime startDate, int years, int months, int weeks, int days, int hours, int minutes)
            : this(startDate)
        {
            // Sets the parts on the Repeater built by the field initializer; the schedule's flag
            // is already set by the StartDate setter.
            this.Repeater.Years = years;
            this.Repeater.Months = months;
            this.Repeater.Weeks = weeks;
            this.Repeater.Days = days;
            this.Repeater.Hours = hours;
            this.Repeater.Minutes = minutes;
        }

        /// <summary>
        /// Only the six values are copied, so later changes to the passed repeater do not reach
        /// this schedule. Passing null throws.
        /// </summary>
        public Schedule(DateTime startDate, Repeater repeater)
            : this(startDate,
                repeater.Years,
                repeater.Months,
                repeater.Weeks,
                repeater.Days,
                repeater.Hours,
                repeater.Minutes)
        { }

        public Schedule(Schedule schedule)
            : this (schedule.StartDate, schedule.Repeater)
        {
            // Keys from the source are already unique, so Add cannot meet a duplicate here.
            foreach (KeyValuePair<string, string> param in schedule.JobParameters)
            {
                this.JobParameters.Add(param.Key, param.Value);
            }
        }

        public Schedule(XmlNode xmlNode)
        {
            this.LoadXml(xmlNode);
            // Cleared after LoadXml, whose setters and AddJobParameter calls mark the schedule
            // Dirty.
            this.Dirty = false;
        }

        public void AddJobParameter(string key, string value)
        {
            // Null or empty keys are dropped without notice, and an existing key keeps its first
            // value instead of being overwritten. The value itself may be null.
            if (!(string.IsNullOrEmpty(key) || this.JobParameters.ContainsKey(key)))
            {
                this.JobParameters.Add(key, value);
                this.Dirty = true;
            }
        }

        public void ClearJobParameters()
        {
            // Marks Dirty only when there was something to remove.
            if (this.JobParameters.Count > 0)
                this.Dirty = true;

            this.JobParameters.Clear();
        }

        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                // The "s" sortable pattern wants text like 2020-03-29T14:05:00; other text makes
                // ParseExact throw. If no StartDate element is present, the construction time
                // stays.
                if (string.Compare("StartDate", node.LocalName, true) == 0)
                    this.StartDate = DateTime.ParseExact(node.InnerText, "s", CultureInfo.InvariantCulture);
                else if (string.Compare("Repeater", node.LocalName, true) == 0)
                    this.Repeater = new Repeater(node);
                else if (string.Compare("JobParameters", node.LocalName, true) == 0)
                {
                    foreach (XmlNode paramNode in node.ChildNodes)
                    {
                        if (string.Compare("JobParameter", paramNode.LocalName, true) == 0)
                        {
                            // A JobParameter with no Key element keeps a null key, which
                            // AddJobParameter then drops; with no Value element, the value is
                            // null.
                            string key = null;
                            string value = null;

                            foreach (XmlNode param in paramNode.ChildNodes)
                            {
                                if (string.Compare("Key", param.LocalName, true) == 0)
                                    key = param.InnerText;
                                else if (string.Compare("Value", param.LocalName, true) == 0)
                                    value = param.InnerText;

                            }

                            this.AddJobParameter(key, value);
                        }
                    }
                }
            }
        }

        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Arc", "Schedule", "http://www.archiver.example/Marshal/Archiver");

            // The "s" pattern keeps only whole seconds, so a reloaded StartDate can differ from
            // the saved one by a fraction of a second.
            writer.WriteElementString("Arc", "StartDate", "http://www.archiver.example/Marshal/Archiver", 
                this.StartDate.ToString("s", CultureInfo.InvariantCulture));

            if (this.Repeater != null)
                this.Repeater.WriteXml(writer);

            // The JobParameters element is always written, even when it is empty.
            writer.WriteStartElement("Arc", "JobParameters", "http://www.archiver.example/Marshal/Archiver");

            foreach (KeyValuePair<string, string> pair in this.JobParameters)
            {
                writer.WriteStartElement("Arc", "JobParameter", "http://www.archiver.example/Marshal/Archiver");
                writer.WriteElementString("Arc", "Key", "http://www.archiver.example/Marshal/Archiver", pair.Key);
                writer.WriteElementString("Arc", "Value", "http://www.archiver.example/Marshal/Archiver", pair.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();

            // Clears only the schedule's flag; Repeater.WriteXml has already cleared the
            // repeater's own flag.
            this.Dirty = false;

        }

        /// <summary>
        /// Calculates the next DateTime that this schedule should execute.
        /// </summary>
        /// <returns>The next occurrence DateTime or a null value if there are no more 
        /// occurrences (i.e. the StartDate or the Repeater are not applicable)</returns>
        public DateTime? NextDate(bool moveStart)
        {
            if (this.Repeater != null)
            {
                DateTime? dt = this.Repeater.NextDate(this.StartDate);

                // Moving the start goes through the setter, so it marks the schedule Dirty. A
                // later call returns this same date while it is still more than a second ahead.
                if (dt.HasValue && moveStart)
                    this.StartDate = dt.Value;

                return dt;
            }

            return null;
        }

        public double? NextDateInterval()
        {
            // Passing true means each call advances StartDate.
            DateTime? date = this.NextDate(true);
            if (!date.HasValue)
                return null;

            // A date that comes back is more than one second past the time it was computed. So the
            // result is normally about 1000 ms or more, for example about 120000 when the next run
            // is two minutes away.
            return date.Value.Subtract(DateTime.Now).TotalMilliseconds;
        }

        public override string ToString()
        {
            // False keeps ToString from moving StartDate. A null Repeater also leads to the
            // fallback message.
            DateTime? dt = this.NextDate(false);

            if (dt.HasValue)
                return "Next date = " + dt.Value.ToString() + ". " + this.Repeater.ToString();
            else
                return "This Schedule will not execute. The start date has expired and no repeater has been specified.";
        }
    }
}
