/*
 * Represents one archive job: name, description, enabled and on-demand switches, log level, and
 * ordered lists of steps and schedules. It loads and writes itself as a job element and hands each
 * step and schedule to its own class. The copy constructor builds new lists, while Copy takes over
 * another job's lists. GetNextSchedule asks every schedule for its next date and picks the
 * earliest. Property setters mark the job dirty. Dirty covers only the job's own fields, and steps
 * and schedules keep their own flags.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Archiver.Database.Config
{
    public class Job
    {
        #region Members
        /// <summary>
        /// Starts true, so a job built in code counts as unsaved.
        /// </summary>
        private bool _dirty = true;

        /// <summary>
        /// Empty rather than null, so WriteXml has text to write for a new job.
        /// </summary>
        private string _name        = "";
        private string _description = "";
        private bool _enabled;
        private bool _onDemand;
        private eJobLogLevel _logLevel;
        private List<Step> _steps = new List<Step>();
        private List<Schedule> _schedules = new List<Schedule>();
        #endregion

        #region Properties
        public string Name { get { return _name; } set { _name = value; Dirty = true; } }
        public string Description { get { return _description; } set { _description = value; Dirty = true; } }
        public bool Enabled { get { return _enabled; } set { _enabled = value; Dirty = true; } }
        public bool OnDemand { get { return _onDemand; } set { _onDemand = value; Dirty = true; } }
        /// <summary>
        /// Live list; adding or removing entries does not set Dirty here.
        /// </summary>
        public List<Step> Steps { get { return _steps; } }
        public List<Schedule> Schedules { get { return _schedules; } }
        public eJobLogLevel LogLevel { get { return _logLevel; } set { _logLevel = value; Dirty = true; } }
        public bool Dirty { get { return _dirty; } set { _dirty = value; } }
        #endregion

        #region Constructors
        public Job()
        {
        }
        /// <summary>
        /// Goes through the setters, so the new job is left dirty. The public copy constructor uses
        /// this one.
        /// </summary>
        protected Job(string name, string description, bool enabled, bool onDemand, eJobLogLevel logLevel)
        {
            Name        = name;
            Description = description;
            Enabled     = enabled;
            OnDemand    = onDemand;
            LogLevel    = logLevel;
        }
        /// <summary>
        /// Each step and schedule is rebuilt through its own copy constructor into this job's new
        /// lists, so adding or removing entries in the copy leaves the source lists unchanged.
        /// </summary>
        public Job(Job job) : this(job.Name, job.Description, job.Enabled, job.OnDemand, job.LogLevel)
        {
            foreach (Step step in job.Steps)
            {
                _steps.Add(new Step(step));
            }
            foreach (Schedule schedule in job.Schedules)
            {
                _schedules.Add(new Schedule(schedule));
            }
        }
        /// <summary>
        /// Cleared after loading because the setters that LoadXml uses set it.
        /// </summary>
        public Job(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
            Dirty = false;
        }
        #endregion

        /// <summary>
        /// Unlike the copy constructor, this shares the source's Steps and Schedules list objects.
        /// Later adds or removes on either job's lists show up in both.
        /// </summary>
        public void Copy(Job job)
        {
            Name        = job.Name;
            Description = job.Description;
            Enabled     = job.Enabled;
            OnDemand    = job.OnDemand;
            LogLevel    = job.LogLevel;
            _steps      = job.Steps;
            _schedules  = job.Schedules;
            Dirty       = true;
        }
        /// <summary>
        /// Returns null when there are no schedules or none yields a date. Undated schedules are
        /// skipped, and on equal dates the first one is kept. Example: dates null, 10:00 and 09:00.
        /// The first leaves nextDate empty, the second sets 10:00, and the third wins with 09:00.
        /// </summary>
        public Schedule GetNextSchedule()
        {
            Schedule nextSchedule = null;
            DateTime? nextDate = null;
            foreach (Schedule schedule in Schedules)
            {
                DateTime? currDate = schedule.NextDate(true);
                if (!nextDate.HasValue)
                {
                    nextDate = currDate;
                    nextSchedule = currDate.HasValue ? schedule : null;
                }
                else if (currDate.HasValue)
                {
                    if (currDate.Value.CompareTo(nextDate.Value) < 0)
                    {
                        nextDate     = currDate;
                        nextSchedule = schedule;
                    }
                }
            }
            return nextSchedule;
        }
        #region XmlPersistence
        /// <summary>
        /// Unknown elements are ignored. Steps and schedules are appended in document order.
        /// bool.Parse and Enum.Parse throw on text they cannot read, which aborts the whole load.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (string.Compare(Globals.XML.Config.Jobs.Job.General.Name, node.LocalName, true) == 0)
                {
                    Name = node.InnerText;
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.General.Description, node.LocalName, true) == 0)
                {
                    Description = node.InnerText;
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.General.Enabled, node.LocalName, true) == 0)
                {
                    Enabled = bool.Parse(node.InnerText);
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.General.OnDemand, node.LocalName, true) == 0)
                {
                    OnDemand = bool.Parse(node.InnerText);
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.General.LogLevel, node.LocalName, true) == 0)
                {
                    LogLevel = (eJobLogLevel)Enum.Parse(typeof(eJobLogLevel), node.InnerText);
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.Steps.Name, node.LocalName, true) == 0)
                {
                    foreach (XmlNode stepNode in node.ChildNodes)
                    {
                        if (string.Compare(Globals.XML.Config.Jobs.Job.Steps.Step.Name, stepNode.LocalName, true) == 0)
                        {
                            Steps.Add(new Step(stepNode));
                        }
                    }
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Job.Schedules.Name, node.LocalName, true) == 0)
                {
                    foreach (XmlNode scheduleNode in node.ChildNodes)
                    {
                        if (string.Compare(Globals.XML.Config.Jobs.Job.Schedules.Schedule.Name, scheduleNode.LocalName, true) == 0)
                        {
                            Schedules.Add(new Schedule(scheduleNode));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes the general fields first, then the steps container, then the schedules container.
        /// Enabled and OnDemand are written through bool.ToString, which bool.Parse in LoadXml
        /// reads back.
        /// </summary>
        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Name, Globals.XML.Config.NS);
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.General.Name, Globals.XML.Config.NS, Name);
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.General.Description, Globals.XML.Config.NS, Description);
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.General.Enabled, Globals.XML.Config.NS, Enabled.ToString());
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.General.OnDemand, Globals.XML.Config.NS, OnDemand.ToString());
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.General.LogLevel, Globals.XML.Config.NS, LogLevel.ToString());
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Steps.Name, Globals.XML.Config.NS);
            foreach (Step step in Steps)
	        {
                step.WriteXml(writer);
	        }
            writer.WriteEndElement(); //Steps
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Job.Schedules.Name, Globals.XML.Config.NS);
            foreach (Schedule schedule in Schedules)
            {
                schedule.WriteXml(writer);
            }
            writer.WriteEndElement(); //Schedules
            writer.WriteEndElement(); //Job
            // Clears only this job's flag; the flags of its steps and schedules are not touched
            // here.
            Dirty = false;
        }
        #endregion
    }
}
