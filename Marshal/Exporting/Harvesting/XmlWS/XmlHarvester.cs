/*
 * Harvests rows from an XML document that is either fetched over HTTP or taken from parent data,
 * and returns an XmlReader over it. ExecuteReader picks the source in this order: a named parent
 * column; then, when no URI can be built, an XML node passed in parentData under a type-name key;
 * otherwise an HTTP request through HarvestData. DataElement selects the row nodes, and each
 * leaf's column name is an XPath relative to a row. LeafDataSet decides which text of the first
 * matching node becomes the value. Namespace prefixes are resolved through AggregateNamespaces.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Marshal.Utilities;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.XmlWS
{
    /// <summary>
    /// Harvest xml documents over a ReST interface
    /// </summary>
    public class XmlHarvester : HttpHarvester
    {
        /// <summary>
        /// Select wether to use innerText or innerXml as leaf dataset
        /// </summary>
        public enum NodeDataSet { InnerText, InnerXml, OuterXml };
        /// <summary>
        /// Defaults to InnerXml, so unless changed a leaf's value keeps any markup inside the
        /// matched node.
        /// </summary>
        private NodeDataSet _leafDataSet = NodeDataSet.InnerXml;
        private string _xslt;
        /// <summary>
        /// Holds only the namespaces declared on this harvester; AggregateNamespaces combines them
        /// with those of parent harvesters.
        /// </summary>
        private NamespaceManager _namespaceManager = new NamespaceManager();

        /// <summary>
        /// Additional headers to add to the http request
        /// </summary>
        [DisplayName("Custom headers")]
        [Category("Web request")]
        [Description("Optional additional request headers")]
        public override Dictionary<string, string> Commands
        {
            get { return _commands; }
            // Replacing the dictionary notifies the query element's form; adding entries to the
            // existing dictionary, as LoadXml and CopyProperties do, does not.
            set { _commands = value; _queryElement.OnUpdateForm("XmlHarvester.Commands.Set", _queryElement); }
        }

        /// <summary>
        /// XPath expression describing the nodes corresponding to a single harvest iteration. All queryElement.Leaves' ColumnNames are XPath expressions relative to the DataExpression.
        /// </summary>
        [DisplayName("Data Element")]
        [Category("Web request")]
        [Description("XPath expression")]
        public override string DataElement
        {
            get { return _dataElement; }
            // When empty, ExecuteReader passes no XPath on, and XmlReader then treats a loaded
            // document as a single row whose node is its document element.
            set { _dataElement = value; _queryElement.OnUpdateForm("XmlHarvester.DataElement.Set", _queryElement); }
        }

        /// <summary>
        /// Optional parent column containing the xml document to harvest
        /// </summary>
        [DisplayName("Xml Column")]
        [Category("Web request")]
        [Description("You may select a parent column containing the xml document to harvest. If you have selected a parent column, the Url property will be ignored.")]
        public override string DataColumn
        {
            get { return _dataColumn; }
            // When set, ExecuteReader looks this value up in parentData in lower case, so the
            // parent data key must be lower-case for the column to be found.
            set { _dataColumn = value; _queryElement.OnUpdateForm("XmlHarvester.DataColumn.Set", _queryElement); }
        }

        /// <summary>
        /// Select wether to use innerText or innerXml as leaf dataset
        /// </summary>
        [DisplayName("Leaf data")]
        [Category("Web request")]
        [Description("Select wether to use inner text or inner xml as leaf data set.")]
        public NodeDataSet LeafDataSet
        {
            get { return _leafDataSet; }
            set { _leafDataSet = value; _queryElement.OnUpdateForm("XmlHarvester.LeafData.Set", _queryElement); }
        }

        /// <summary>
        /// On-The-Fly-Transform the xml using an XSLT.
        /// </summary>
        [DisplayName("Xslt")]
        [Category("Web request")]
        [Description("On-the-fly-transform the xml response.")]
        public string Xslt
        {
            get { return _xslt; }
            // When non-blank, the string-based XmlReader applies this XSLT to the document before
            // selecting rows; the node-based reader path does not use it.
            set { _xslt = value; _queryElement.OnUpdateForm("XmlHarvester.Xslt.Set", _queryElement); }
        }

        [Browsable(false)]
        public NamespaceManager NamespaceManager
        {
            get { return _namespaceManager; }
            set { _namespaceManager = value; _queryElement.OnUpdateForm("XmlHarvester.NamespaceManager.Set", _queryElement); }
        }

        public XmlHarvester(QueryElement queryElement)
            : base(queryElement)
        {
            Name = "Xml ReST harvester";
            Description = "The Xml ReST harvester connects to a ReST web service using http, and harvests data from the returned XML document using XPath expressions.\r\n\r\nThe Column Name field of the leaves should contain XPath expressions to retrieve data from the nodes returned by the \"Data Element\" XPath expression.";
            // Request settings start from the base class's URL content type and XML accept
            // headers; LoadXml or CopyProperties may override them afterwards.
            ContentType = ContentTypeURL;
            Accept = HeaderAcceptXML;
            AcceptCharset = HeaderAcceptCharset;

            // For a structure the query string starts as the filter tag, which CopyProperties
            // strips again when this harvester serves as a template.
            if (queryElement is Structure) QueryString = FilterTag; // When this harvester is assigned to a structure, it automatically harvests the objects in the structure
        }

        public XmlHarvester(QueryElement queryElement, XmlNode xmlNode)
            : this(queryElement)
        {
            LoadXml(xmlNode);
        }

        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // A named parent column takes precedence over the URI: its value is the XML text, and
            // no HTTP request is made.
            if (!string.IsNullOrWhiteSpace(DataColumn))
            {
                // A missing column raises an exception that shows the name as configured, not
                // lower-cased.
                if (!parentData.ContainsKey(DataColumn.ToLower()))
                    throw new Exception(string.Format("The specified parent column {0} could not be found.", DataColumn));
                if (progressCallback != null)
                    progressCallback(0, string.IsNullOrWhiteSpace(DataElement) ? "XmlHarvester.ExecuteReader.Continue" : string.Format("XmlHarvester.DataElement: {0}", DataElement));
                // Byte arrays are decoded with the encoding SuggestXMLEncoding picks for them; any
                // other value is converted with ValueAsString(true). DataElement is passed as is
                // here, and XmlReader treats null and empty alike.
                return new XmlReader(this, element, parentData[DataColumn.ToLower()].DataType == typeof(byte[]) ? (parentData[DataColumn.ToLower()].Value as byte[]).SuggestXMLEncoding().GetString(parentData[DataColumn.ToLower()].Value as byte[]) : parentData[DataColumn.ToLower()].ValueAsString(true), DataElement);
            }

            string uri = ConstructUri(element, parentData, filter);

            // With no URI, an XML node handed down in parentData is used instead. The keys tried,
            // in order, are this reader type's full name, the same name in lower case, and the
            // XmlNode type's full name in lower case.
            if (string.IsNullOrWhiteSpace(uri))
            {
                if (parentData.ContainsKey(typeof(XmlReader).ToString()) ||
                    parentData.ContainsKey(typeof(XmlReader).ToString().ToLower()) ||
                    parentData.ContainsKey(typeof(XmlNode).ToString().ToLower()))
                {
                    if (progressCallback != null)
                        progressCallback(0, string.IsNullOrWhiteSpace(DataElement) ? "XmlHarvester.ExecuteReader.Continue" : string.Format("XmlHarvester.DataElement: {0}", DataElement));
                    return new XmlReader (this, element,
                        parentData.ContainsKey(typeof(XmlReader).ToString()) ? parentData[typeof(XmlReader).ToString()].Value as XmlNode :
                        parentData.ContainsKey(typeof(XmlReader).ToString().ToLower()) ? parentData[typeof(XmlReader).ToString().ToLower()].Value as XmlNode : 
                        parentData[typeof(XmlNode).ToString().ToLower()].Value as XmlNode,
                        string.IsNullOrEmpty(DataElement) ? null : DataElement);
                }
            }

            // Reached when a URI was built or no parent node was found. The URI, possibly empty,
            // is reported and passed to HarvestData, whose result feeds a new XmlReader.
            if (progressCallback != null)
            {
                progressCallback(0, uri);
            }

            return new XmlReader(this, element, HarvestData(uri,element, parentData, filter), string.IsNullOrEmpty(DataElement) ? null : DataElement);
        }

        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode nd in xmlNode.ChildNodes)
            {
                // Child names are matched case-insensitively and in any order, and unknown
                // children are ignored. Each recognised child assigns through its property setter,
                // so the form is notified once per setting. Method and LeafDataSet go through
                // Enum.Parse, which throws on a name that is not a member.
                if (string.Compare("Uri", nd.LocalName, true) == 0)
                    Uri = nd.InnerText;
                else if (string.Compare("QueryString", nd.LocalName, true) == 0)
                    QueryString = nd.InnerText;
                else if (string.Compare("Method", nd.LocalName, true) == 0)
                    Method = (HttpMethods)Enum.Parse(typeof(HttpMethods), nd.InnerText);
                else if (string.Compare("ContentType", nd.LocalName, true) == 0)
                    ContentType = nd.InnerText;
                else if (string.Compare("Accept", nd.LocalName, true) == 0)
                    Accept = nd.InnerText;
                else if (string.Compare("AcceptCharset", nd.LocalName, true) == 0)
                    AcceptCharset = nd.InnerText;
                else if (string.Compare("DataElement", nd.LocalName, true) == 0)
                    DataElement = nd.InnerText;
                else if (string.Compare("LeafDataSet", nd.LocalName, true) == 0)
                    LeafDataSet = (NodeDataSet)Enum.Parse(typeof(NodeDataSet), nd.InnerText);
                else if (string.Compare("DataColumn", nd.LocalName, true) == 0)
                    DataColumn = nd.InnerText;
                else if (string.Compare("Namespaces", nd.LocalName, true) == 0)
                    NamespaceManager = new NamespaceManager(nd);
                else if (string.Compare("UserID", nd.LocalName, true) == 0)
                    UserID = nd.InnerText;
                else if (string.Compare("Password", nd.LocalName, true) == 0)
                    Password = Decode(nd.InnerText);
                else if (string.Compare("Xslt", nd.LocalName, true) == 0)
                    Xslt = nd.InnerText;
                else if (string.Compare("Commands", nd.LocalName, true) == 0)
                {
                    foreach (XmlNode commandNode in nd.ChildNodes)
                    {
                        string key = "";
                        string value = "";

                        if (string.Compare("Command", commandNode.LocalName, true) == 0)
                        {
                            foreach (XmlNode commandChildNode in commandNode.ChildNodes)
                            {
                                if (string.Compare("Key", commandChildNode.LocalName, true) == 0)
                                {
                                    key = commandChildNode.InnerText;
                                }
                                else if (string.Compare("Value", commandChildNode.LocalName, true) == 0)
                                {
                                    value = commandChildNode.InnerText;
                                }
                            }

                            // A command is kept if its key or value is non-empty, so a value-only
                            // entry lands under the empty key. A repeated key keeps its first
                            // value. Entries are merged into whatever the dictionary already
                            // holds.
                            if (!string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(value))
                            {
                                if (!Commands.ContainsKey(key))
                                    Commands.Add(key, value);
                            }
                        }
                    }
                }
            }
        }

        public override void WriteXml(XmlTextWriter writer)
        {
            // Every setting is written as its own element, including empty ones, followed by the
            // namespaces and the commands; LoadXml reads this layout back.
            writer.WriteStartElement("Marshal", "XmlHarvester", "http://www.sylebex.com/Marshal");

            writer.WriteElementString("Marshal", "Uri", "http://www.sylebex.com/Marshal", Uri);
            writer.WriteElementString("Marshal", "QueryString", "http://www.sylebex.com/Marshal", QueryString);
            writer.WriteElementString("Marshal", "Method", "http://www.sylebex.com/Marshal", Method.ToString());
            writer.WriteElementString("Marshal", "ContentType", "http://www.sylebex.com/Marshal", ContentType);
            writer.WriteElementString("Marshal", "Accept", "http://www.sylebex.com/Marshal", Accept);
            writer.WriteElementString("Marshal", "AcceptCharset", "http://www.sylebex.com/Marshal", AcceptCharset);
            writer.WriteElementString("Marshal", "DataElement", "http://www.sylebex.com/Marshal", DataElement);
            writer.WriteElementString("Marshal", "UserID", "http://www.sylebex.com/Marshal", UserID);
            // The password goes through Encode on the way out and Decode in LoadXml on the way in,
            // so the two must stay inverse.
            writer.WriteElementString("Marshal", "Password", "http://www.sylebex.com/Marshal", Encode(Password));
            writer.WriteElementString("Marshal", "LeafDataSet", "http://www.sylebex.com/Marshal", LeafDataSet.ToString());
            writer.WriteElementString("Marshal", "DataColumn", "http://www.sylebex.com/Marshal", DataColumn);
            writer.WriteElementString("Marshal", "Xslt", "http://www.sylebex.com/Marshal", Xslt);
            NamespaceManager.WriteXml(writer);

            writer.WriteStartElement("Marshal", "Commands", "http://www.sylebex.com/Marshal");
            foreach (KeyValuePair<string, string> kvp in Commands)
            {
                writer.WriteStartElement("Marshal", "Command", "http://www.sylebex.com/Marshal");
                writer.WriteElementString("Marshal", "Key", "http://www.sylebex.com/Marshal", kvp.Key);
                writer.WriteElementString("Marshal", "Value", "http://www.sylebex.com/Marshal", kvp.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        public override string Status()
        {
            return base.Status();
        }

        /// <summary>
        /// Iterate up the XmlHarvester hierarchi aggregating all namespaces from root to leaf
        /// </summary>
        public NamespaceManager AggregateNamespaces()
        {
            // Starts at this harvester and climbs through parent query elements while their
            // harvester is also an XmlHarvester, stopping at the first that is not. A prefix is
            // added only the first time it is seen, so the nearest harvester's URI for a prefix
            // wins over an ancestor's. Example: the child maps p to A, and the parent maps p to B
            // and q to C; the result holds p to A and q to C.
            NamespaceManager NSMngr = new NamespaceManager();
            // Aggregate namespaces
            XmlHarvester Harvester = this;
            while (Harvester != null)
            {
                foreach (Marshal.Model.Namespace ns in Harvester.NamespaceManager.Namespaces)
                    if (NSMngr.GetNamespaceByPrefix(ns.Prefix) == null)
                        NSMngr.Add(ns.Uri, ns.Prefix);
                // The null-conditional operator ends the climb when there is no parent query
                // element.
                Harvester = Harvester.QueryElement.FindParentQueryElement()?.Harvester as XmlHarvester;
            }
            return NSMngr;
        }

        /// <summary>
        /// Copy parameters
        /// </summary>
        /// <param name="template"></param>
        public override void CopyProperties(Harvester template)
        {
            // From another XmlHarvester, the credentials, URI, request settings and LeafDataSet
            // are copied; DataElement, DataColumn, Xslt and namespaces keep their current values.
            // Commands are merged key by key, overwriting matching keys and keeping the rest.
            if (template != null && template is XmlHarvester)
            {
                XmlHarvester htemplate = template as XmlHarvester;

                UserID = htemplate.UserID;
                Password = htemplate.Password;
                Uri = htemplate.Uri;
                // The filter tag is removed from the copied query string, so a structure's
                // automatic filter does not carry into this harvester.
                QueryString = htemplate.QueryString.Replace(FilterTag, "");
                Method = htemplate.Method;
                ContentType = htemplate.ContentType;
                Accept = htemplate.Accept;
                AcceptCharset = htemplate.AcceptCharset;
                LeafDataSet = htemplate.LeafDataSet;

                foreach (KeyValuePair<string, string> kvp in htemplate.Commands)
                {
                    Commands[kvp.Key] = kvp.Value;
                }
            }
            else if (template is Marshal.Exporting.Harvesting.JsonWS.JSONHarvester)
            {
                // A JSON harvester template supplies the same HTTP settings and commands, while
                // LeafDataSet is left unchanged.
                Marshal.Exporting.Harvesting.JsonWS.JSONHarvester htemplate = template as Marshal.Exporting.Harvesting.JsonWS.JSONHarvester;

                UserID = htemplate.UserID;
                Password = htemplate.Password;
                Uri = htemplate.Uri;
                QueryString = htemplate.QueryString.Replace(FilterTag, "");
                Method = htemplate.Method;
                ContentType = htemplate.ContentType;
                Accept = htemplate.Accept;
                AcceptCharset = htemplate.AcceptCharset;

                foreach (KeyValuePair<string, string> kvp in htemplate.Commands)
                {
                    Commands[kvp.Key] = kvp.Value;
                }
            }

        }

        public override string ToString()
        {
            // Method is always listed; the other parts appear only when non-empty, joined by
            // commas.
            List<string> result = new List<string>();
            if (!string.IsNullOrEmpty(Name))
                result.Add("Name: " + Name);
            result.Add("Method: " + Method.ToString());
            if (!string.IsNullOrEmpty(DataElement))
                result.Add("Data element: " + DataElement);
            if (!string.IsNullOrEmpty(Uri))
                result.Add("Uri: " + Uri);
            if (!string.IsNullOrEmpty(ContentType))
                result.Add("Content-type: " + ContentType);
            if (!string.IsNullOrEmpty(Accept))
                result.Add("Accept: " + Accept);
            if (!string.IsNullOrEmpty(AcceptCharset))
                result.Add("Accept-Charset: " + AcceptCharset);
            if (!string.IsNullOrEmpty(base.ToString()))
                result.Add(base.ToString());
            return string.Join(", ", result.ToArray()); ;
        }
    }
}
