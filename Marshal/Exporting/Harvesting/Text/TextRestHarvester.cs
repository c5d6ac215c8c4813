/*
 * Configures a harvester that reads a text document, either from a parent column or over HTTP
 * through the base harvester, and splits it into rows with a regular expression. Its properties
 * hold the pattern, the skip count, the optional source column and extra headers, and each setter
 * notifies the form. ExecuteReader picks the source and passes the text, the pattern and the
 * harvester itself to a TextReSTReader, which reads the skip count on its first Read. LoadXml and
 * WriteXml persist the settings, and CopyProperties takes connection settings from another
 * harvester of this type.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.ComponentModel;
using Marshal.Model;

namespace Marshal.Exporting.Harvesting.Text
{
    public class TextRestHarvester : HttpHarvester
    {
        /// <summary>
        /// Number of leading matches the reader passes over; 0 means none are skipped.
        /// </summary>
        protected int _skipFirstNMatches;

        [DisplayName("Custom headers")]
        [Category("Web request")]
        [Description("Optional additional request headers")]
        public override Dictionary<string, string> Commands
        {
            get { return _commands; }
            // Assigning a new dictionary drops all earlier headers, whereas LoadXml and
            // CopyProperties add to the existing one.
            set { _commands = value; QueryElement.OnUpdateForm("TextReSTHarvester.Commands.Set", QueryElement); }
        }

        [DisplayName("Regular expression")]
        [Category("Web request")]
        [Description("The regular expresson used to harvest data from the response text. Each match represents a row and each expression group represents a column.")]
        public override string DataElement
        {
            get { return _dataElement; }
            set { _dataElement = value; QueryElement.OnUpdateForm("TextReSTHarvester.DataElement.Set", QueryElement); }
        }

        [DisplayName("Skip")]
        [Category("Web request")]
        [Description("Skip the first N matches. If you parse a CSV containing column headers in the first row, you may wish to skip the first match.")]
        public virtual int SkipFirstNMatches
        {
            get { return _skipFirstNMatches; }
            set { _skipFirstNMatches = value; QueryElement.OnUpdateForm("TextReSTHarvester.DataElement.Set", QueryElement); }
        }

        [DisplayName("Text Column")]
        [Category("Web request")]
        [Description("You may select a parent column containing the text document to harvest. If you have selected a parent column, the Url property will be ignored.")]
        public override string DataColumn
        {
            get { return _dataColumn; }
            // When this is set, ExecuteReader reads the text from this parent column and never
            // builds a uri.
            set { _dataColumn = value; QueryElement.OnUpdateForm("TextReSTHarvester.DataColumn.Set", QueryElement); }
        }

        public TextRestHarvester(QueryElement queryElement)
            : base(queryElement)
        {
            Name = "Text ReST harvester";
            Description = "The Text ReST harvester extracts data using regular expressions. Each match represents a row and each expression group represents a column. The harvester can load the text using a url, a path or from previously loaded text content.";
            // Request defaults come from base constants; LoadXml may override them afterwards.
            ContentType = ContentTypeURL;
            Accept = HeaderAcceptText;
            AcceptCharset = HeaderAcceptCharset;
            // Only for a Structure query element does the query string start as the filter tag,
            // which CopyProperties strips again.
            if (queryElement is Marshal.Model.Structure)
                QueryString = FilterTag;
        }

        public TextRestHarvester(QueryElement queryElement, XmlNode xmlNode)
            : this(queryElement)
        {
            // Settings load after the defaults above, so any element present in the XML replaces
            // them.
            LoadXml(xmlNode);
        }

        public override HarvesterReader ExecuteReader(ReportProgress progressCallback, Marshal.Model.QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
        {
            // Checked first, so a missing pattern fails before any parent lookup or request.
            if (string.IsNullOrWhiteSpace(DataElement))
                throw new Exception(string.Format("You must supply a regular expression."));

            if (!string.IsNullOrWhiteSpace(DataColumn))
            {
                // Parent data keys are looked up in lowercase, so the column name is lowercased
                // here and below.
                if (!parentData.ContainsKey(DataColumn.ToLower()))
                    throw new Exception(string.Format("The specified parent column {0} could not be found.", DataColumn));

                if (progressCallback != null)
                    progressCallback(0, string.IsNullOrWhiteSpace(DataElement) ? "TextReSTHarvester.ExecuteReader.Continue" : string.Format("TextReSTHarvester.DataElement: {0}", DataElement));

                // A byte-array value is decoded as UTF-8; a value of any other type goes through
                // ValueAsString(true).
                return new TextReSTReader(this, element, parentData[DataColumn.ToLower()].DataType == typeof(byte[]) ? UTF8Encoding.UTF8.GetString(parentData[DataColumn.ToLower()].Value as byte[]) : parentData[DataColumn.ToLower()].ValueAsString(true), DataElement);
            }

            // Reached only when no text column is set; the base harvester builds the uri from the
            // element, the parent data and the filter.
            string uri = ConstructUri(element, parentData, filter);

            if (string.IsNullOrWhiteSpace(uri))
                throw new Exception(string.Format("Neither text column nor uri specified."));

            if (progressCallback != null)
                progressCallback(0, uri);

            // The request runs here, before the reader exists, so the reader receives the full
            // response text.
            return new TextReSTReader(this, element, HarvestData(uri, element, parentData, filter), string.IsNullOrEmpty(DataElement) ? null : DataElement);
        }

        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode xmlNodeSub in xmlNode.ChildNodes)
            {
                // Element names match without regard to case and unknown elements are skipped, so
                // the order in the XML does not matter.
                if (string.Compare("Uri", xmlNodeSub.LocalName, true) == 0)
                {
                    Uri = xmlNodeSub.InnerText;
                }
                else if (string.Compare("QueryString", xmlNodeSub.LocalName, true) == 0)
                {
                    QueryString = xmlNodeSub.InnerText;
                }
                else if (string.Compare("Method", xmlNodeSub.LocalName, true) == 0)
                {
                    // This Enum.Parse overload is case-sensitive and throws on text it cannot map
                    // to HttpMethods.
                    Method = (HttpMethods)Enum.Parse(typeof(HttpMethods), xmlNodeSub.InnerText);
                }
                else if (string.Compare("ContentType", xmlNodeSub.LocalName, true) == 0)
                {
                    ContentType = xmlNodeSub.InnerText;
                }
                else if (string.Compare("Accept", xmlNodeSub.LocalName, true) == 0)
                {
                    Accept = xmlNodeSub.InnerText;
                }
                else if (string.Compare("AcceptCharset", xmlNodeSub.LocalName, true) == 0)
                {
                    AcceptCharset = xmlNodeSub.InnerText;
                }
                else if (string.Compare("DataElement", xmlNodeSub.LocalName, true) == 0)
                {
                    DataElement = xmlNodeSub.InnerText;
                }
                else if (string.Compare("DataColumn", xmlNodeSub.LocalName, true) == 0)
                {
                    DataColumn = xmlNodeSub.InnerText;
                }
                else if (string.Compare("UserID", xmlNodeSub.LocalName, true) == 0)
                {
                    UserID = xmlNodeSub.InnerText;
                }
                else if (string.Compare("Password", xmlNodeSub.LocalName, true) == 0)
                {
                    // WriteXml stores the password through Encode, so Decode must stay its inverse
                    // or saved passwords will not load.
                    Password = Decode(xmlNodeSub.InnerText);
                }
                else if (string.Compare("SkipFirstNMatches", xmlNodeSub.LocalName, true) == 0)
                {
                    // A value that is not a whole number resets the skip count to 0 instead of
                    // failing the load.
                    try { SkipFirstNMatches = Convert.ToInt32(xmlNodeSub.InnerText); }
                    catch (Exception) { SkipFirstNMatches = 0; }
                }
                else if (string.Compare("Commands", xmlNodeSub.LocalName, true) == 0)
                {
                    // Headers are added to the current dictionary rather than replacing it, and
                    // only Command children count.
                    foreach (XmlNode command in xmlNodeSub.ChildNodes)
                    {
                        string k = "";
                        string v = "";
                        if (string.Compare("Command", command.LocalName, true) == 0)
                        {
                            foreach (XmlNode part in command.ChildNodes)
                            {
                                if (string.Compare("Key", part.LocalName, true) == 0)
                                {
                                    k = part.InnerText;
                                }
                                else if (string.Compare("Value", part.LocalName, true) == 0)
                                {
                                    v = part.InnerText;
                                }
                            }
                            // A command is kept when either its key or its value is non-empty, so
                            // an empty key with a value is stored under "".
                            if (!string.IsNullOrEmpty(k) || !string.IsNullOrEmpty(v))
                            {
                                // When a key repeats, the first occurrence wins.
                                if (!Commands.ContainsKey(k))
                                {
                                    Commands.Add(k, v);
                                }
                            }
                        }
                    }
                }
            }
        }

        public override void WriteXml(System.Xml.XmlTextWriter writer)
        {
            // Writes every setting as a child of a TextReSTHarvester element, with headers nested
            // as Commands, Command, Key and Value, the shape LoadXml reads.
            writer.WriteStartElement("Marshal", "TextReSTHarvester", "http://schemas.vendor.example/Marshal");
            writer.WriteElementString("Marshal","Uri","http://schemas.vendor.example/Marshal",Uri);
            writer.WriteElementString("Marshal","QueryString","http://schemas.vendor.example/Marshal",QueryString);
            writer.WriteElementString("Marshal","Method","http://schemas.vendor.example/Marshal",Method.ToString());
            writer.WriteElementString("Marshal","ContentType","http://schemas.vendor.example/Marshal",ContentType);
            writer.WriteElementString("Marshal","Accept","http://schemas.vendor.example/Marshal",Accept);
            writer.WriteElementString("Marshal","AcceptCharset","http://schemas.vendor.example/Marshal",AcceptCharset);
            writer.WriteElementString("Marshal","DataElement","http://schemas.vendor.example/Marshal",DataElement);
            writer.WriteElementString("Marshal","UserID","http://schemas.vendor.example/Marshal",UserID);
            writer.WriteElementString("Marshal","Password","http://schemas.vendor.example/Marshal",Encode(Password));
            writer.WriteElementString("Marshal","DataColumn","http://schemas.vendor.example/Marshal",DataColumn);
            // Written as a plain integer so that LoadXml's Convert.ToInt32 reads it back.
            writer.WriteElementString("Marshal","SkipFirstNMatches","http://schemas.vendor.example/Marshal",SkipFirstNMatches.ToString());
            writer.WriteStartElement("Marshal","Commands","http://schemas.vendor.example/Marshal");
            foreach (KeyValuePair<string, string> command in Commands)
            {
                writer.WriteStartElement("Marshal","Command","http://schemas.vendor.example/Marshal");
                writer.WriteElementString("Marshal","Key","http://schemas.vendor.example/Marshal",command.Key);
                writer.WriteElementString("Marshal","Value","http://schemas.vendor.example/Marshal",command.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override string Status()
        {
            return base.Status();
        }

        public override void CopyProperties(Harvester template)
        {
            // A null template or one of another type leaves this harvester unchanged.
            if (template != null && template is TextRestHarvester)
            {
                TextRestHarvester t = template as TextRestHarvester;
                // Copies only connection and request settings; the pattern, text column and skip
                // count stay as they are.
                UserID = t.UserID;
                Password = t.Password;
                Uri = t.Uri;
                // Removes every occurrence of the filter tag from the copied query string.
                QueryString = t.QueryString.Replace(FilterTag, "");
                Method = t.Method;
                ContentType = t.ContentType;
                Accept = t.Accept;
                AcceptCharset = t.AcceptCharset;
                // A header key from the template replaces the same key here.
                foreach (KeyValuePair<string, string> h in t.Commands)
                {
                    Commands[h.Key] = h.Value;
                }
            }
        }

        public override string ToString()
        {
            // Joins the parts with ", "; Method is always included, and the other parts only when
            // they are non-empty.
            List<string> strings = new List<string>();
            if (!string.IsNullOrEmpty(Name))
                strings.Add("Name: " + Name);
            strings.Add("Method: " + Method.ToString());
            if (!string.IsNullOrEmpty(DataElement))
                strings.Add("Data element: " + DataElement);
            if (!string.IsNullOrEmpty(Uri))
                strings.Add("Uri: " + Uri);
            if (!string.IsNullOrEmpty(ContentType))
                strings.Add("Content-type: " + ContentType);
            if (!string.IsNullOrEmpty(Accept))
                strings.Add("Accept: " + Accept);
            if (!string.IsNullOrEmpty(AcceptCharset))
                strings.Add("Accept-Charset: " + AcceptCharset);
            if (!string.IsNullOrEmpty(base.ToString()))
                strings.Add(base.ToString());
            return string.Join(", ", strings.ToArray());
        }
    }
}
