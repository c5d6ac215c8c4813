/*
 * Reads Windows event log entries through an EvtLogReader and saves and loads its own connection
 * settings as XML. Connection settings and a query sit in protected string fields behind designer
 * properties. Each property setter reports the change through QueryElement.OnUpdateForm.
 * ExecuteReader chooses between the filter it is given and the saved Query, reports that choice,
 * and passes it with the current settings to a new reader. WriteXml and LoadXml round-trip the
 * same six elements, with the password encoded on disk and decoded in memory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Xml;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.EvtLog
{
    /// <summary>
    /// Harvester that reads Windows event log entries through a query, locally or on a remote
    /// server with credentials. It exposes a fixed set of columns.
    /// </summary>
    public class EvtLogHarvester : HarvesterWithColumns
    {
        /// <summary>
        /// Namespace for every element WriteXml writes. LoadXml matches on local names only, so
        /// this URI plays no part when settings are read back.
        /// </summary>
        private const string MarshalNamespaceUri = "http://www.vendor.example/Marshal";
        /// <summary>
        /// Backing fields are written directly only where a setter's form update is not wanted;
        /// everywhere else the properties are used.
        /// </summary>
        protected string _server;
        protected string _domain;
        protected string _user;
        /// <summary>
        /// Kept decoded in memory. Only WriteXml encodes it, so anything reading this field or the
        /// Password property gets the plain value.
        /// </summary>
        protected string _password;
        /// <summary>
        /// Held as the name of a SessionAuthentication value: Mono has no such type, and a field or
        /// method naming it would keep the class, or the model loading it, from loading there.
        /// </summary>
        protected string _logOnType = "Default";
        /// <summary>
        /// Used as the query unless a Structure element supplies a non-blank filter.
        /// </summary>
        protected string _query;


        [DisplayName("Server")]
        [Category("Event Log")]
        [Description("The name of the computer on which to connect to the Event Log service.")]
        public String Server
        {
            // Passed as-is to the reader. ToString leaves it out when it is null or empty.
            get { return this._server; }
            set
            {
                this._server = value;
                // The key names the property that changed, in the form
                // "EvtLogHarvester.<Property>.Set", and each setter uses its own key.
                this.QueryElement.OnUpdateForm("EvtLogHarvester.Server.Set", this.QueryElement);
            }
        }

        [DisplayName("Domain")]
        [Category("Event Log")]
        [Description("The domain of the specified user.")]
        public String Domain
        {
            get { return this._domain; }
            set
            {
                this._domain = value;
                this.QueryElement.OnUpdateForm("EvtLogHarvester.Domain.Set", this.QueryElement);
            }
        }

        [DisplayName("User")]
        [Category("Event Log")]
        [Description("The user name used to connect to the remote computer.")]
        public String User
        {
            get { return this._user; }
            set
            {
                this._user = value;
                this.QueryElement.OnUpdateForm("EvtLogHarvester.User.Set", this.QueryElement);
            }
        }

        [DisplayName("Password")]
        [Category("Event Log")]
        [Description("The password used to connect to the remote computer.")]
        public String Password
        {
            get { return this._password; }
            set
            {
                this._password = value;
                this.QueryElement.OnUpdateForm("EvtLogHarvester.Password.Set", this.QueryElement);
            }
        }

        [DisplayName("Log on type")]
        [Category("Event Log")]
        [Description("The type of connection to use for the connection to the remote computer.")]
        public SessionAuthentication LogOnType
        {
            // Parsed on every read, so a bad name stored by LoadXml or CopyProperties does not
            // fail when stored. It throws here, the first time the property is read, for example
            // from ExecuteReader or the designer.
            get { return (SessionAuthentication)Enum.Parse(typeof(SessionAuthentication), this._logOnType); }
            set
            {
                // Stored as the enum's name, which is exactly the text WriteXml saves and the
                // getter parses back.
                this._logOnType = value.ToString();
                this.QueryElement.OnUpdateForm("EvtLogHarvester.LogOnType.Set", this.QueryElement);
            }
        }

        [DisplayName("Query")]
        [Category("Event Log")]
        [Description("The password used to connect to the remote computer.")]
        public String Query
        {
            // The saved query is used for every element except a Structure that is given a
            // non-blank filter.
            get { return this._query; }
            set
            {
                this._query = value;
                this.QueryElement.OnUpdateForm("EvtLogHarvester.Query.Set", this.QueryElement);
            }
        }

        /// <summary>
        /// The base constructor receives the QueryElement that the setters notify. The column list
        /// is built once here and does not depend on any setting.
        /// </summary>
        public EvtLogHarvester(QueryElement queryElement) : base(queryElement)
        {
            this.Name = "Event log harvester";
            this.Description = "Establishes a connection, using the specified credentials, with the Event Log service on the specified computer and harvests the log entries.";

            // Fixed column set, one per event record property. Int and GUID columns have no
            // length; the string lengths bound stored values.
            this._columns.Add(new HarvesterColumn("ActivityId", "ActivityId", "36", LeafDataType.UniqueIdentifier, LeafXmlType.Attribute, true, "", true, false, false));
            // Columns are added in alphabetical order of name, so the order of the column list
            // follows the names.
            this._columns.Add(new HarvesterColumn("ContainerLog", "ContainerLog", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            // Description is the only column written as an XML element rather than an attribute,
            // which suits its long text.
            this._columns.Add(new HarvesterColumn("Description", "Description", "", LeafDataType.Text, LeafXmlType.Element, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("Id", "Id", "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("Keywords", "Keywords", "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("KeywordsDisplayNames", "KeywordsDisplayNames", "128", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("Level", "Level", "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("LevelDisplayName", "LevelDisplayName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("LogName", "LogName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("MachineName", "MachineName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("OpCode", "OpCode", "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("OpCodeDisplayName", "OpCodeDisplayName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("ProcessId", "ProcessId", "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("ProviderId", "ProviderId", "36", LeafDataType.UniqueIdentifier, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("ProviderName", "ProviderName", "255", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("RecordId", "RecordId", "36", LeafDataType.UniqueIdentifier, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("RelatedActivityId", "RelatedActivityId", "36", LeafDataType.UniqueIdentifier, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("Task", "Task", "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("TaskDisplayName", "TaskDisplayName", "", LeafDataType.Text, LeafXmlType.Attribute, true, "", true, false, false));
            // TimeCreated is the only DateTime column, and like the other non-string columns it
            // has no length.
            this._columns.Add(new HarvesterColumn("TimeCreated", "TimeCreated", "", LeafDataType.DateTime, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("UserId", "UserId", "128", LeafDataType.String, LeafXmlType.Attribute, true, "", true, false, false));
            this._columns.Add(new HarvesterColumn("Version", "Version", "", LeafDataType.Int, LeafXmlType.Attribute, true, "", true, false, false));
        }

        /// <summary>
        /// Chaining to the plain constructor builds the columns first. Only then does LoadXml
        /// overwrite the defaults, such as the "Default" log-on type.
        /// </summary>
        public EvtLogHarvester(QueryElement queryElement, XmlNode xmlNode) : this(queryElement)
        {
            // Elements missing from the node keep the constructor defaults.
            this.LoadXml(xmlNode);
        }

        /// <summary>
        /// For a Structure element a non-blank filter replaces the saved Query. The same choice is
        /// reported through progress and passed to the reader.
        /// </summary>
        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // Progress reports the chosen query text at zero percent. For example, a Structure
            // with filter "*[System]" reports that filter, while the same filter on any other
            // element, or a filter of only spaces, reports Query. This expression is repeated
            // below, and the two copies must stay identical.
            progressCallback?.Invoke(0, element is Structure && !String.IsNullOrWhiteSpace(filter) ? filter : this.Query);

            // All arguments are read at call time. The LogOnType argument parses the stored name,
            // so an invalid name throws before the reader is created.
            return new EvtLogReader(
                element,
                parentData,
                element is Structure && !String.IsNullOrWhiteSpace(filter) ? filter : this.Query,
                this.Server,
                this.Domain,
                this.User,
                this.Password,
                this.LogOnType);
        }

        /// <summary>
        /// Matches element names ignoring case; unknown elements are ignored.
        /// </summary>
        protected override void LoadXml(XmlNode xmlNode)
        {
            // Only direct children are read. If the same element appears twice, the later one wins
            // because each assignment overwrites the earlier value.
            foreach (System.Xml.XmlNode node in xmlNode.ChildNodes)
            {
                if (String.Compare("Server", node.LocalName, true) == 0)
                {
                    // Going through the setter raises the form update for every loaded value.
                    this.Server = node.InnerText;
                }
                else if (String.Compare("Domain", node.LocalName, true) == 0)
                {
                    this.Domain = node.InnerText;
                }
                else if (String.Compare("User", node.LocalName, true) == 0)
                {
                    this.User = node.InnerText;
                }
                else if (String.Compare("Password", node.LocalName, true) == 0)
                {
                    // Decode must stay the inverse of the Encode used in WriteXml.
                    this.Password = this.Decode(node.InnerText);
                }
                else if (String.Compare("LogOnType", node.LocalName, true) == 0)
                {
                    // The enum name as WriteXml writes it; LogOnType parses it, case-sensitively.
                    this._logOnType = node.InnerText;
                }
                else if (String.Compare("Query", node.LocalName, true) == 0)
                {
                    // An empty Query element loads as an empty string, not null.
                    this.Query = node.InnerText;
                }
            }
        }

        /// <summary>
        /// Query is written here, and LoadXml reads it back.
        /// </summary>
        public override void WriteXml(System.Xml.XmlTextWriter writer)
        {
            // The root element is named after the class and prefixed "Marshal", and every child
            // uses the same prefix and namespace.
            writer.WriteStartElement("Marshal", "EvtLogHarvester", MarshalNamespaceUri);

            // A null property is written as an empty element, and LoadXml reads it back as an
            // empty string.
            writer.WriteElementString("Marshal", "Server", MarshalNamespaceUri, this.Server);
            writer.WriteElementString("Marshal", "Domain", MarshalNamespaceUri, this.Domain);
            writer.WriteElementString("Marshal", "User", MarshalNamespaceUri, this.User);
            writer.WriteElementString("Marshal", "Password", MarshalNamespaceUri, this.Encode(this.Password));
            // Written from the field, so saving never parses the name and cannot throw on a bad
            // value.
            writer.WriteElementString("Marshal", "LogOnType", MarshalNamespaceUri, this._logOnType);
            // Query is the last of the six elements. LoadXml does not depend on element order.
            writer.WriteElementString("Marshal", "Query", MarshalNamespaceUri, this.Query);

            writer.WriteEndElement();
        }

        public override string Status()
        {
            // The harvester adds nothing to the base status.
            return base.Status();
        }

        /// <summary>
        /// Event log rows are not tied to a parent relation.
        /// </summary>
        public override bool NeedsRelation() { return false; }

        /// <summary>
        /// Copies only connection and credential settings. Query is left as it is, and any other
        /// template type is ignored.
        /// </summary>
        public override void CopyProperties(Harvester template)
        {
            // A subclass of EvtLogHarvester also passes this check and has its settings copied.
            if (template != null && template is EvtLogHarvester)
            {
                var t = template as EvtLogHarvester;
                // Each copy goes through a setter, so one form update is raised per property.
                this.Server = t.Server;
                this.Domain = t.Domain;
                this.User = t.User;
                this.Password = t.Password;
                // The log-on type is copied by field, without parsing it and without a form
                // update.
                this._logOnType = t._logOnType;
            }
        }

        /// <summary>
        /// Summary omits the password and log-on type; it can be empty when no server, domain or
        /// user is set.
        /// </summary>
        public override string ToString()
        {
            // An example result is "Server: srv01, User: ops" when Server and User are set and
            // Domain is empty.
            System.Collections.Generic.List<string> labels = new System.Collections.Generic.List<string>();
            if (!String.IsNullOrEmpty(this.Server))
                labels.Add("Server: " + this.Server);
            if (!String.IsNullOrEmpty(this.Domain))
                labels.Add("Domain: " + this.Domain);
            if (!String.IsNullOrEmpty(this.User))
                labels.Add("User: " + this.User);

            // With no labels, the joined result is an empty string.
            return String.Join(", ", labels.ToArray());
        }
    }
}
