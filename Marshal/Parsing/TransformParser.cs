/*
 * Posts the value of one data column to a configured web service and stores the service's response
 * under this leaf's own data ID, where later steps can read it. The settings are public
 * properties. Each setter notifies the leaf's form update event, and LoadXml and WriteXml read and
 * write the settings as XML child elements. Execute finds the source value, builds the request url
 * by filling up to nine placeholders from other columns, then sends a POST with the configured
 * headers and credentials. A failure either rethrows or stores DBNull, depending on ErrorHandling.
 * Execute works on the shared data dictionary, so any column it reads must already have been
 * written by an earlier step.
 */
using Marshal.Model;
using Marshal.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Net;
using System.Net.Cache;
using System.Text;
using System.Xml;

namespace Marshal.Parsing
{
    /// <summary>
    /// The _leaf, _name and _description members used throughout come from the Parser base class,
    /// and every property setter here reports to that leaf.
    /// </summary>
    public class TransformParser : Parser
    {
        #region private variables

        /// <summary>
        /// Every element WriteXml emits uses this namespace. LoadXml compares only local names, so
        /// the namespace is not checked when reading.
        /// </summary>
        private const string MarshalNamespace = "http://www.marshal-schemas.example/Marshal";

        /// <summary>
        /// The password is held in memory as entered. Only its XML form goes through Encode and
        /// Decode.
        /// </summary>
        protected string _userID;
        protected string _password;
        /// <summary>
        /// Measured in milliseconds, so the default of 60000 is one minute. Execute copies it onto
        /// the client for each request.
        /// </summary>
        private int _timeout = 60000;
        /// <summary>
        /// When this is null or empty, Execute posts the leaf's own data ID value instead of
        /// another column's.
        /// </summary>
        private string _sourceColumn;
        /// <summary>
        /// Defaults to Continue, so a failed request yields DBNull unless the setting is changed.
        /// </summary>
        protected EParserErrorHandling _errorHandling = EParserErrorHandling.Continue;
        /// <summary>
        /// A composite format string: {0} to {8} are replaced by the values of SourceColumn0 to
        /// SourceColumn8.
        /// </summary>
        private string _serviceUrl;
        /// <summary>
        /// The digit in each field name matches the placeholder index it fills in ServiceUrl:
        /// _sourceColumn0 fills {0}, and so on up to {8}.
        /// </summary>
        protected string _sourceColumn0;
        protected string _sourceColumn1;
        protected string _sourceColumn2;
        protected string _sourceColumn3;
        protected string _sourceColumn4;
        protected string _sourceColumn5;
        protected string _sourceColumn6;
        protected string _sourceColumn7;
        protected string _sourceColumn8;
        /// <summary>
        /// Each instance starts with its own empty dictionary. The copy constructor fills it entry
        /// by entry instead of sharing the original's.
        /// </summary>
        protected Dictionary<string, string> _requestHeaders = new Dictionary<string, string>();

        #endregion private variables

        #region constructors

        /// <summary>
        /// Only the name and description are set here. All other settings keep their field
        /// initializer defaults until a property or LoadXml changes them.
        /// </summary>
        public TransformParser(Leaf leaf) : base(leaf)
        {
            _name = "Transform";
            _description = "Posts the contents of source column to an external service, e.g. Marshal.Extension, and consumes the returned content.";
        }

        /// <summary>
        /// The value goes through the property setter, so the form update event fires during
        /// construction.
        /// </summary>
        public TransformParser(Leaf leaf, string sourceColumn) : this(leaf)
        {
            SourceColumn = sourceColumn;
        }

        /// <summary>
        /// Settings absent from the XML keep their defaults, so a node without a Timeout element
        /// leaves the timeout at 60000 ms.
        /// </summary>
        public TransformParser(Leaf leaf, XmlNode xmlNode) : this(leaf)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Headers are copied entry by entry into this instance's own dictionary, so editing the
        /// copy's headers does not change the original.
        /// </summary>
        public TransformParser(TransformParser copy) : this(copy._leaf, copy.SourceColumn)
        {
            // Every assignment goes through a setter, and the copy shares the original's leaf, so
            // that leaf receives one form update event per copied property.
            UserID = copy.UserID;
            Password = copy.Password;
            ServiceUrl = copy.ServiceUrl;
            Timeout = copy.Timeout;
            ErrorHandling = copy.ErrorHandling;
            SourceColumn0 = copy.SourceColumn0;
            SourceColumn1 = copy.SourceColumn1;
            SourceColumn2 = copy.SourceColumn2;
            SourceColumn3 = copy.SourceColumn3;
            SourceColumn4 = copy.SourceColumn4;
            SourceColumn5 = copy.SourceColumn5;
            SourceColumn6 = copy.SourceColumn6;
            SourceColumn7 = copy.SourceColumn7;
            SourceColumn8 = copy.SourceColumn8;
            // The new dictionary is empty and the source keys are unique, so Add cannot meet a
            // duplicate here.
            foreach (KeyValuePair<string, string> kvp in copy.RequestHeaders)
            {
                RequestHeaders.Add(kvp.Key, kvp.Value);
            }
        }

        #endregion constructors

        #region public properties

        [DisplayName("Request headers")]
        [Category("Web request")]
        [Description("Optional additional request headers. You may e.g. supply a bearer token when downloading documents using ReST.")]
        public Dictionary<string, string> RequestHeaders
        {
            // Replacing the whole dictionary raises the form update event, but adding or removing
            // entries in the returned dictionary does not.
            get { return _requestHeaders; }
            set { _requestHeaders = value; _leaf.OnUpdateForm("TransformParser" + ".RequestHeaders" + ".Set", _leaf); }
        }

        [DisplayName("Source column")]
        [Category("Settings")]
        [Description("The contents of source column is posted to the specified service.")]
        public string SourceColumn
        {
            get { return _sourceColumn; }
            // The event key joins class name, property name and ".Set". Every setter in this class
            // follows that pattern with the same leaf as sender.
            set { _sourceColumn = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn" + ".Set", _leaf); }
        }

        [DisplayName("User ID")]
        [Category("Credentials")]
        [Description("The user id to use for authentication")]
        public string UserID
        {
            get { return _userID; }
            set { _userID = value; _leaf.OnUpdateForm("TransformParser" + ".UserID" + ".Set", _leaf); }
        }

        [DisplayName("Password")]
        [PasswordPropertyText(true)]
        [Category("Credentials")]
        [Description("The password to use for authentication")]
        public string Password
        {
            get { return _password; }
            set { _password = value; _leaf.OnUpdateForm("TransformParser" + ".Password" + ".Set", _leaf); }
        }

        [DisplayName("Error handling")]
        [Category("Execution")]
        [Description("Error handling")]
        public EParserErrorHandling ErrorHandling
        {
            get { return _errorHandling; }
            set { _errorHandling = value; _leaf.OnUpdateForm("TransformParser" + ".ErrorHandling" + ".Set", _leaf); }
        }

        [DisplayName("Timeout")]
        [Category("Settings")]
        [Description("The number of milliseconds before the request times out.")]
        public int Timeout
        {
            get { return _timeout; }
            // There is no range check, so whatever is set here is handed to the client unchanged.
            set { _timeout = value; _leaf.OnUpdateForm("TransformParser" + ".Timeout" + ".Set", _leaf); }
        }

        [DisplayName("Format")]
        [Category("Service url")]
        [Description("The contents of source column is posted to the specified service.")]
        public string ServiceUrl
        {
            get { return _serviceUrl; }
            // This value is a string.Format format, so a literal brace in the url must be doubled
            // as {{ or }}. Without that, formatting throws at Execute time.
            set { _serviceUrl = value; _leaf.OnUpdateForm("TransformParser" + ".ServiceUrl" + ".Set", _leaf); }
        }

        [DisplayName("Source column 0")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {0} to use data from this column.")]
        public string SourceColumn0
        {
            get { return _sourceColumn0; }
            set { _sourceColumn0 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn0" + ".Set", _leaf); }
        }

        [DisplayName("Source column 1")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {1} to use data from this column.")]
        public string SourceColumn1
        {
            get { return _sourceColumn1; }
            set { _sourceColumn1 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn1" + ".Set", _leaf); }
        }

        [DisplayName("Source column 2")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {2} to use data from this column.")]
        public string SourceColumn2
        {
            get { return _sourceColumn2; }
            set { _sourceColumn2 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn2" + ".Set", _leaf); }
        }

        [DisplayName("Source column 3")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {3} to use data from this column.")]
        public string SourceColumn3
        {
            get { return _sourceColumn3; }
            set { _sourceColumn3 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn3" + ".Set", _leaf); }
        }

        [DisplayName("Source column 4")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {4} to use data from this column.")]
        public string SourceColumn4
        {
            get { return _sourceColumn4; }
            set { _sourceColumn4 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn4" + ".Set", _leaf); }
        }

        [DisplayName("Source column 5")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {5} to use data from this column.")]
        public string SourceColumn5
        {
            get { return _sourceColumn5; }
            set { _sourceColumn5 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn5" + ".Set", _leaf); }
        }

        [DisplayName("Source column 6")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {6} to use data from this column.")]
        public string SourceColumn6
        {
            get { return _sourceColumn6; }
            set { _sourceColumn6 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn6" + ".Set", _leaf); }
        }

        [DisplayName("Source column 7")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {7} to use data from this column.")]
        public string SourceColumn7
        {
            get { return _sourceColumn7; }
            set { _sourceColumn7 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn7" + ".Set", _leaf); }
        }

        [DisplayName("Source column 8")]
        [Category("Service url")]
        [Description("You may use column data in your service url format string. Enter {8} to use data from this column.")]
        public string SourceColumn8
        {
            get { return _sourceColumn8; }
            set { _sourceColumn8 = value; _leaf.OnUpdateForm("TransformParser" + ".SourceColumn8" + ".Set", _leaf); }
        }

        /// <summary>
        /// Resolves SourceColumn through the parent query element; null when there is none.
        /// </summary>
        [Browsable(false)]
        public Leaf SourceLeaf
        {
            get
            {
                // The null-conditional operator makes the property return null when the leaf has
                // no parent query element, instead of throwing.
                return _leaf.FindParentQueryElement()?.FindLeafByColumnName(SourceColumn);
            }
        }

        [Browsable(false)]
        public string SourceLeafName
        {
            get
            {
                // The getter runs the parent lookup twice, once for this check and once to read
                // the element name.
                if (SourceLeaf == null)
                {
                    return null;
                }
                return SourceLeaf.XmlElement;
            }
        }

        #endregion public properties

        #region public methods

        /// <summary>
        /// Returns null when there is no parent query element or no leaf with that column name.
        /// </summary>
        public string ColumnNameToLeafName(string columnName)
        {
            // Uses the same resolution path as SourceLeaf, but for any column name passed in.
            Marshal.Model.QueryElement qe = _leaf.FindParentQueryElement();
            if (qe != null)
            {
                Marshal.Model.Leaf l = qe.FindLeafByColumnName(columnName);
                if (l == null)
                {
                    return null;
                }
                return l.XmlElement;
            }
            return null;
        }

        #endregion public methods

        #region protected methods

        protected override void LoadXml(XmlNode xmlNode)
        {
            // Children are matched on local name, ignoring case, and unknown elements are skipped.
            // A repeated setting element overwrites the earlier one, except headers, where the
            // first key wins.
            foreach (XmlNode child in xmlNode.ChildNodes)
            {
                if (string.Compare("SourceColumn", child.LocalName, true) == 0)
                {
                    // InnerText of an empty element is an empty string, not null. Execute tests
                    // columns with IsNullOrEmpty, so it treats both the same.
                    SourceColumn = child.InnerText;
                }
                else if (string.Compare("UserID", child.LocalName, true) == 0)
                {
                    UserID = child.InnerText;
                }
                else if (string.Compare("Password", child.LocalName, true) == 0)
                {
                    // The password is stored encoded in the XML and decoded here; WriteXml encodes
                    // it again, so the two must stay matched.
                    Password = Decode(child.InnerText);
                }
                else if (string.Compare("ServiceUrl", child.LocalName, true) == 0)
                {
                    ServiceUrl = child.InnerText;
                }
                else if (string.Compare("SourceColumn0", child.LocalName, true) == 0)
                {
                    SourceColumn0 = child.InnerText;
                }
                else if (string.Compare("SourceColumn1", child.LocalName, true) == 0)
                {
                    SourceColumn1 = child.InnerText;
                }
                else if (string.Compare("SourceColumn2", child.LocalName, true) == 0)
                {
                    SourceColumn2 = child.InnerText;
                }
                else if (string.Compare("SourceColumn3", child.LocalName, true) == 0)
                {
                    SourceColumn3 = child.InnerText;
                }
                else if (string.Compare("SourceColumn4", child.LocalName, true) == 0)
                {
                    SourceColumn4 = child.InnerText;
                }
                else if (string.Compare("SourceColumn5", child.LocalName, true) == 0)
                {
                    SourceColumn5 = child.InnerText;
                }
                else if (string.Compare("SourceColumn6", child.LocalName, true) == 0)
                {
                    SourceColumn6 = child.InnerText;
                }
                else if (string.Compare("SourceColumn7", child.LocalName, true) == 0)
                {
                    SourceColumn7 = child.InnerText;
                }
                else if (string.Compare("SourceColumn8", child.LocalName, true) == 0)
                {
                    SourceColumn8 = child.InnerText;
                }
                else if (string.Compare("Timeout", child.LocalName, true) == 0)
                {
                    // A Timeout element that is not a whole number makes int.Parse throw, and
                    // loading fails.
                    Timeout = int.Parse(child.InnerText);
                }
                else if (string.Compare("ErrorHandling", child.LocalName, true) == 0)
                {
                    // An unknown or misspelled ErrorHandling value falls back to Continue instead
                    // of failing the load.
                    try
                    {
                        // This Enum.Parse overload compares names case-sensitively, so the stored
                        // name must match the enum member's case exactly.
                        ErrorHandling = (EParserErrorHandling)Enum.Parse(typeof(EParserErrorHandling), child.InnerText);
                    }
                    catch (Exception)
                    {
                        ErrorHandling = EParserErrorHandling.Continue;
                    }
                }
                else if (string.Compare("RequestHeaders", child.LocalName, true) == 0)
                {
                    // Only RequestHeader children are read; a header with both key and value empty
                    // is skipped. A header with an empty key but a value is still added under the
                    // empty key.
                    foreach (XmlNode header in child.ChildNodes)
                    {
                        // Key and value are reset for each header element, so a header missing its
                        // Key or Value field does not inherit the previous header's text.
                        string key = "";
                        string value = "";
                        // Children of RequestHeaders with any other local name are ignored.
                        if (string.Compare("RequestHeader", header.LocalName, true) == 0)
                        {
                            foreach (XmlNode headerField in header.ChildNodes)
                            {
                                if (string.Compare("Key", headerField.LocalName, true) == 0)
                                {
                                    key = headerField.InnerText;
                                }
                                else if (string.Compare("Value", headerField.LocalName, true) == 0)
                                {
                                    value = headerField.InnerText;
                                }
                            }
                            // For example, Key "Authorization" with an empty Value is still added,
                            // with an empty value.
                            if (!string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(value))
                            {
                                // When a key repeats, the first occurrence wins and later ones are
                                // dropped.
                                if (!RequestHeaders.ContainsKey(key))
                                {
                                    RequestHeaders.Add(key, value);
                                }
                            }
                        }
                    }
                }
            }
        }

        #endregion protected methods

        #region public methods

        /// <summary>
        /// Element names written here must match the names LoadXml compares against, or the
        /// settings are lost on reload.
        /// </summary>
        public override void WriteXml(XmlTextWriter writer)
        {
            // The "Marshal" prefix is bound to MarshalNamespace on this outer element. The child
            // elements below reuse the same prefix and namespace.
            writer.WriteStartElement("Marshal", "TransformParser", MarshalNamespace);
            // A null property value is written as an empty element, which LoadXml reads back as an
            // empty string.
            writer.WriteElementString("Marshal", "SourceColumn", MarshalNamespace, SourceColumn);
            writer.WriteElementString("Marshal", "UserID", MarshalNamespace, UserID);
            // Encode's output must be something Decode in LoadXml turns back into the same
            // password, or the credential changes on every save and reload.
            writer.WriteElementString("Marshal", "Password", MarshalNamespace, Encode(Password));
            writer.WriteElementString("Marshal", "ServiceUrl", MarshalNamespace, ServiceUrl);
            // Written as a plain decimal integer, the form int.Parse in LoadXml expects.
            writer.WriteElementString("Marshal", "Timeout", MarshalNamespace, Timeout.ToString());
            // The enum member name is written, which Enum.Parse in LoadXml turns back into the
            // same value.
            writer.WriteElementString("Marshal", "ErrorHandling", MarshalNamespace, ErrorHandling.ToString());
            writer.WriteElementString("Marshal", "SourceColumn0", MarshalNamespace, SourceColumn0);
            writer.WriteElementString("Marshal", "SourceColumn1", MarshalNamespace, SourceColumn1);
            writer.WriteElementString("Marshal", "SourceColumn2", MarshalNamespace, SourceColumn2);
            writer.WriteElementString("Marshal", "SourceColumn3", MarshalNamespace, SourceColumn3);
            writer.WriteElementString("Marshal", "SourceColumn4", MarshalNamespace, SourceColumn4);
            writer.WriteElementString("Marshal", "SourceColumn5", MarshalNamespace, SourceColumn5);
            writer.WriteElementString("Marshal", "SourceColumn6", MarshalNamespace, SourceColumn6);
            writer.WriteElementString("Marshal", "SourceColumn7", MarshalNamespace, SourceColumn7);
            writer.WriteElementString("Marshal", "SourceColumn8", MarshalNamespace, SourceColumn8);
            // The RequestHeaders wrapper is always written, even with no headers. LoadXml reads an
            // empty wrapper as no headers.
            writer.WriteStartElement("Marshal", "RequestHeaders", MarshalNamespace);
            // Headers are written in dictionary enumeration order. LoadXml adds them by key, so
            // the order has no effect after reload.
            foreach (KeyValuePair<string, string> kvp in RequestHeaders)
            {
                writer.WriteStartElement("Marshal", "RequestHeader", MarshalNamespace);
                writer.WriteElementString("Marshal", "Key", MarshalNamespace, kvp.Key);
                writer.WriteElementString("Marshal", "Value", MarshalNamespace, kvp.Value);
                writer.WriteEndElement(); // RequestHeader
            }
            writer.WriteEndElement(); // RequestHeaders
            writer.WriteEndElement(); // TransformParser
        }

        /// <summary>
        /// The source column check runs before BeforeExecute and before the try block, so a missing
        /// source column always throws, whatever ErrorHandling is set to.
        /// </summary>
        public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
        {
            // With no SourceColumn set, the leaf's own data ID is used as the source, so the post
            // sends this leaf's current value. Column names are lowercased before lookup, so the
            // data keys are expected in lower case.
            string sourceColumn = string.IsNullOrEmpty(SourceColumn) ? _leaf.DataID() : SourceColumn.ToLower();
            // With no SourceColumn, this checks for the leaf's own data ID. An earlier step must
            // already have stored a value for this leaf, or the run stops here.
            if (!data.ContainsKey(sourceColumn))
            {
                throw new Exception("TransformParser: Source data missing for source column \"" + sourceColumn + "\"");
            }
            // BeforeExecute runs only after the source check passes, so a missing source never
            // triggers it.
            BeforeExecute(data, parentData);
            // Assigned on the success path and on the Continue path. Every other path throws
            // before the store step below.
            QryData result = null;
            try
            {
                // Each placeholder column is lowercased for lookup. An unset or absent column
                // yields null, which string.Format turns into an empty string at that placeholder.
                // Text values are escaped for the url, so their separators stay data.
                object sc0 = !string.IsNullOrEmpty(SourceColumn0) && data.ContainsKey(SourceColumn0.ToLower()) ? data[SourceColumn0.ToLower()].Value : null;
                // Values are read as stored, without conversion. Only string values are escaped
                // later, when the url is formatted; other types are formatted with their own
                // ToString.
                object sc1 = !string.IsNullOrEmpty(SourceColumn1) && data.ContainsKey(SourceColumn1.ToLower()) ? data[SourceColumn1.ToLower()].Value : null;
                object sc2 = !string.IsNullOrEmpty(SourceColumn2) && data.ContainsKey(SourceColumn2.ToLower()) ? data[SourceColumn2.ToLower()].Value : null;
                object sc3 = !string.IsNullOrEmpty(SourceColumn3) && data.ContainsKey(SourceColumn3.ToLower()) ? data[SourceColumn3.ToLower()].Value : null;
                object sc4 = !string.IsNullOrEmpty(SourceColumn4) && data.ContainsKey(SourceColumn4.ToLower()) ? data[SourceColumn4.ToLower()].Value : null;
                object sc5 = !string.IsNullOrEmpty(SourceColumn5) && data.ContainsKey(SourceColumn5.ToLower()) ? data[SourceColumn5.ToLower()].Value : null;
                object sc6 = !string.IsNullOrEmpty(SourceColumn6) && data.ContainsKey(SourceColumn6.ToLower()) ? data[SourceColumn6.ToLower()].Value : null;
                object sc7 = !string.IsNullOrEmpty(SourceColumn7) && data.ContainsKey(SourceColumn7.ToLower()) ? data[SourceColumn7.ToLower()].Value : null;
                object sc8 = !string.IsNullOrEmpty(SourceColumn8) && data.ContainsKey(SourceColumn8.ToLower()) ? data[SourceColumn8.ToLower()].Value : null;
                // A new client is created and disposed on every Execute, so headers and
                // credentials never carry over between rows.
                using (ReSTClient client = new ReSTClient())
                {
                    // Timeout is in milliseconds, so the default of 60000 lets the request run for
                    // one minute before it fails.
                    client.Timeout = Timeout;
                    // A null proxy makes the request go directly, without any proxy configured on
                    // the system.
                    client.Proxy = null;
                    // NoCacheNoStore keeps the client from answering from a cache or storing the
                    // response, so every call reaches the service.
                    client.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                    foreach (KeyValuePair<string, string> kvp in RequestHeaders)
                    {
                        // Each header is added as a single "Key:Value" string. A key the header
                        // collection rejects throws here and falls into the ErrorHandling branch
                        // below.
                        client.Headers.Add(kvp.Key + ":" + kvp.Value);
                    }
                    // Without a user ID the request uses the process's default Windows
                    // credentials; with one, the password is sent with it, even when the password
                    // is empty.
                    if (string.IsNullOrEmpty(UserID))
                    {
                        client.UseDefaultCredentials = true;
                    }
                    else
                    {
                        client.Credentials = new NetworkCredential(UserID, Password);
                    }
                    // The url comes from ServiceUrl with escaped placeholder values. For example,
                    // a format ending in "name={0}" with SourceColumn0 holding "a b&c" gives
                    // "name=a%20b%26c". A byte array source is posted as is; any other value is
                    // sent as UTF-8 text of ValueAsString(false), or an empty body when that is
                    // null. A null ServiceUrl, or a placeholder above {8}, makes string.Format
                    // throw inside the try, so ErrorHandling decides the outcome. The bytes
                    // returned by UploadData are wrapped in a new QryData.
                    result = new QryData(client.UploadData(string.Format(ServiceUrl, new object[] { sc0, sc1, sc2, sc3, sc4, sc5, sc6, sc7, sc8 }.Select(sc => sc is string ? Uri.EscapeDataString((string)sc) : sc).ToArray()), "POST", data[sourceColumn].Value is byte[] ? data[sourceColumn].Value as byte[] : Encoding.UTF8.GetBytes(data[sourceColumn].ValueAsString(false) ?? "")));
                }
            }
            catch (Exception e)
            {
                // With Continue, any failure in building or sending the request stores DBNull as
                // the result instead of stopping the run.
                if (ErrorHandling == EParserErrorHandling.Continue)
                {
                    // DBNull.Value is stored, not null, so later steps receive a QryData that
                    // holds a database null value.
                    result = new QryData(System.DBNull.Value);
                }
                else
                {
                    // Any ErrorHandling value other than Continue rethrows. The result is then
                    // never stored, and AfterExecute does not run.
                    throw e;
                }
            }
            // The result always replaces any earlier value under this leaf's data ID, so later
            // steps and the export see the response or DBNull.
            if (!data.ContainsKey(_leaf.DataID()))
            {
                data.Add(_leaf.DataID(), result);
            }
            else
            {
                data[_leaf.DataID()] = result;
            }
            // AfterExecute sees the data dictionary with the new result already stored.
            AfterExecute(data, parentData);
        }

        /// <summary>
        /// For example, a parser named "Transform" with source column "Body" gives "Transform,
        /// Body"; with no source column it gives "Transform".
        /// </summary>
        public override string ToString()
        {
            // Name comes from the base class and is set to "Transform" by the constructor unless
            // changed elsewhere.
            List<string> values = new List<string>();
            values.Add(Name);
            if (!string.IsNullOrEmpty(SourceColumn)) { values.Add(SourceColumn); }
            return string.Join(", ", values.ToArray());
        }

        /// <summary>
        /// The rename matches the old column name ignoring case; an unset SourceColumn is never
        /// changed. The placeholder columns SourceColumn0 to SourceColumn8 are not updated.
        /// </summary>
        public override void UpdateSourceColumn(string oldVal, string newVal)
        {
            // The IsNullOrEmpty guard keeps an unset source column from matching an empty oldVal.
            if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0)
            {
                SourceColumn = newVal;
            }
        }

        #endregion public methods
    }
}
