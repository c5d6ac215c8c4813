/*
 * Holds the archiver's configuration root, which is a repository location plus a list of jobs, and
 * reads and writes it as XML. LoadXml walks the child elements of the configuration node, matching
 * element names case-insensitively, and builds each Job from its own node. WriteXml emits the same
 * structure and lets each job write itself. Dirty flags on this object and on every job, schedule,
 * step, folder and post-processor let IsDirty report whether anything changed since the last load
 * or write.
 */
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Archiver.Database.Config
{
    public class Configuration
    {
        #region Members
        /// <summary>
        /// Starts true, so a configuration built in code counts as unsaved until LoadXml or
        /// WriteXml clears it.
        /// </summary>
        private bool _dirty = true;

        private string _repositoryLocation = Globals.XML.Config.Elements.StandardElementValues.LocalRepository;
        private List<Job> _jobs = new List<Job>();
        #endregion

        #region Properties
        /// <summary>
        /// Returns the live list, so callers add or remove jobs directly. Removing a job sets no
        /// dirty flag, while a newly built Job starts dirty.
        /// </summary>
        public List<Job> Jobs { get { return _jobs; } }
        public string RepositoryLocation 
        { 
            get 
            { 
                return _repositoryLocation; 
            }
            set
            {
                _repositoryLocation = value;
                _dirty = true;
            }
        }
        /// <summary>
        /// Checks this object first, then each job, its schedules and their repeaters, and its
        /// steps with their folders and post-processors. It stops at the first dirty one. A null
        /// Repeater, Folder or PostProcessor is skipped.
        /// </summary>
        public bool IsDirty()
        {
            if (_dirty)
            {
                return true;
            }
            foreach (Job job in Jobs)
            {
                if (job.Dirty)
                {
                    return true;
                }
                foreach (Schedule schedule in job.Schedules)
                {
                    if (schedule.Dirty || (schedule.Repeater != null && schedule.Repeater.Dirty))
                    {
                        return true;
                    }
                }
                foreach (Step step in job.Steps)
                {
                    if (step.Dirty || (step.Folder != null && step.Folder.Dirty || step.PostProcessor != null && step.PostProcessor.Dirty))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        #endregion

        #region Constructors
        public Configuration()
        {
        }
        /// <summary>
        /// Leaves _dirty at true, so the new configuration reports unsaved changes.
        /// </summary>
        public Configuration(string repositoryLocation)
        {
            _repositoryLocation = repositoryLocation;
        }
        public Configuration(XmlNode xmlNode)
        {
            LoadXml(xmlNode);
        }
        #endregion

        #region xml persistence
        /// <summary>
        /// Elements other than the repository location and the jobs container are ignored. Inside
        /// the container only job elements become Job objects, appended in document order to any
        /// jobs already in the list.
        /// </summary>
        private void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                if (string.Compare(Globals.XML.Config.Elements.RepositoryLocation, node.LocalName, true) == 0)
                {
                    RepositoryLocation = node.InnerText;
                }
                else if (string.Compare(Globals.XML.Config.Jobs.Name, node.LocalName, true) == 0)
                {
                    foreach (XmlNode jobNode in node.ChildNodes)
                    {
                        if (string.Compare(Globals.XML.Config.Jobs.Job.Name, jobNode.LocalName, true) == 0)
                        {
                            Jobs.Add(new Job(jobNode));
                        }
                    }
                }
            }
            // Cleared last because assigning RepositoryLocation above sets the flag again.
            _dirty = false;
        }
        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Name, Globals.XML.Config.NS);
            writer.WriteElementString(Globals.XML.Config.Prefix, Globals.XML.Config.Elements.RepositoryLocation, Globals.XML.Config.NS, RepositoryLocation);
            writer.WriteStartElement(Globals.XML.Config.Prefix, Globals.XML.Config.Jobs.Name, Globals.XML.Config.NS);
            foreach (Job job in Jobs)
            {
                job.WriteXml(writer);
            }
            writer.WriteEndElement(); //Jobs;
            writer.WriteEndElement(); //Configuration
            // Clears only this object's flag; each job's own WriteXml clears the job's flag.
            _dirty = false;
        }
        #endregion
    }
}
