/*
 * Provides a harvester that fetches nothing. ExecuteReader only reports progress and returns a
 * VoidReader, leaving the actual behaviour to code that uses the model. Its single setting,
 * Configuration, is a free-form string that LoadXml reads, WriteXml writes, CopyProperties copies
 * and ToString shows.
 */
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Void
{
    /// <summary>
    /// The void harvester can be used when external code needs to implement the harvester, e.g. for returning a constant value.
    /// </summary>
    public class VoidHarvester : Harvester
    {
        #region Variables
        protected string _configuration;
        #endregion

        #region Public properties
        /// <summary>
        /// Every assignment, including those made while loading XML, notifies the query element's
        /// form through OnUpdateForm.
        /// </summary>
        [DisplayName("Configuration")]
        [Category("Settings")]
        [Description("Configuration for the harvester")]
        public string Configuration { get { return _configuration; } set { _configuration = value; _queryElement.OnUpdateForm("VoidHarvester.Configuration.Set", _queryElement); } }
        #endregion

        #region Construction
        public VoidHarvester(QueryElement queryElement) : base(queryElement)
        {
            Name = "Void harvester";
            Description = "The Void harvester does nothing when executed by Marshal. The parser is primarily used by extrnal applications, that need to add special behaviour, when executing the model.";
        }

        public VoidHarvester(QueryElement queryElement, XmlNode xmlNode) : this(queryElement)
        {
            LoadXml(xmlNode);
        }
        #endregion

        #region Harvesting
        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // The progress value is 0 and the message is fixed; Configuration is not consulted.
            if (progressCallback != null) progressCallback(0, "Void harvester");
            return new VoidReader();
        }
        #endregion

        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode nd in xmlNode.ChildNodes)
            {
                // Matches the child name case-insensitively; if several Configuration children
                // exist, the last one wins.
                if (string.Compare("Configuration", nd.LocalName, true) == 0)
                    Configuration = nd.InnerText;
            }
        }

        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "VoidHarvester", "http://www.sylebex.com/Marshal");
            // Configuration is written even when empty, so the element is present for LoadXml to
            // find.
            writer.WriteElementString("Marshal", "Configuration", "http://www.sylebex.com/Marshal", Configuration);
            writer.WriteEndElement();
        }

        public override string Status()
        {
            return base.Status();
        }

        /// <summary>
        /// Copy parameters
        /// </summary>
        /// <param name="template"></param>
        public override void CopyProperties(Harvester template)
        {
            // Only another VoidHarvester supplies a value; a null or different template leaves
            // Configuration unchanged.
            if (template != null && template is VoidHarvester)
            {
                VoidHarvester htemplate = template as VoidHarvester;

                Configuration = htemplate.Configuration;
            }
        }

        public override bool NeedsRelation()
        {
            // Nothing is read from a parent, so no relation is needed.
            return false;
        }
        public override string ToString()
        {
            List<string> result = new List<string>();
            if (!string.IsNullOrEmpty(Name))
                result.Add("Name: " + Name);
            if (!string.IsNullOrEmpty(Configuration))
                result.Add("Configuration: " + Configuration);
            if (!string.IsNullOrEmpty(base.ToString()))
                result.Add(base.ToString());
            return string.Join(", ", result.ToArray()); ;
        }

    }
}
