/*
 * Builds a SQL statement from a query element's columns, its relation to a parent and the
 * configured clauses, sends it as one JSON line over TCP to a router, and reads the JSON lines
 * that come back as rows. JsonTcpHarvester holds the settings and saves them to and loads them
 * from XML. In ExecuteReader it builds the request through Statement and Parameters and hands it,
 * with host and port, to JsonTcpReader. The reader connects and sends in its constructor, then
 * takes the first reply line as column metadata. Each later non-empty line is one row whose
 * "result" values are keyed by 1-based column position, so Read must come before GetValue.
 */
using Marshal.Exporting.Harvesting.OdbcDb;
using Marshal.Model;
using R2B.JSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;


namespace Marshal.Exporting.Harvesting.JsonTcp
{
    /// <summary>
    /// Represents a harvester
    /// </summary>
    public class JsonTcpHarvester : Harvester
    {
        /// <summary>
        /// Connection string of provider
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Like the other string settings, the setter stores and notifies the form through
        /// QueryElement.OnUpdateForm only when the value really changes. The ordinal comparison
        /// treats null and null as equal, so setting null twice raises one notification.
        /// </summary>
        [System.ComponentModel.DisplayName("Connection String")]
        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("Connection string for the source database")]
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                // Ordinal comparison is case-sensitive, so changing only the case of a letter
                // counts as a change and triggers a form update.
                if (String.CompareOrdinal(_connectionString, value) != 0)
                {
                    _connectionString = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.ConnectionString.Set", QueryElement);
                }
            }
        }

        private string _forName;
        /// <summary>
        /// Sent to the router as "forname" in Request, and only when non-empty.
        /// </summary>
        [System.ComponentModel.DisplayName("For name")]
        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("ForName")]
        public string ForName
        {
            get { return _forName; }
            set
            {
                if (string.CompareOrdinal(_forName, value) != 0)
                {
                    _forName = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.ForName.Set", QueryElement);
                }
            }
        }
        /// <summary>
        /// Name of user to log in as
        /// </summary>
        private string _userID;
        /// <summary>
        /// Sent as "user" in the request when non-empty.
        /// </summary>
        [System.ComponentModel.DisplayName("User ID")]
        [System.ComponentModel.Category("Credentials")]
        [System.ComponentModel.Description("The user id to use for authentication")]
        public string UserID
        {
            get { return _userID; }
            set
            {
                if (String.CompareOrdinal(_userID, value) != 0)
                {
                    _userID = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.UserID.Set", QueryElement);
                }
            }
        }


        /// <summary>
        /// Password for user to log in as
        /// </summary>
        private string _password;
        /// <summary>
        /// Held in plain text in memory; WriteXml stores it through Encode, and LoadXml reverses
        /// that with Decode.
        /// </summary>
        [System.ComponentModel.DisplayName("Password")]
        [System.ComponentModel.Category("Credentials")]
        [System.ComponentModel.Description("The password to use for authentication")]
        public string Password
        {
            get { return _password; }
            set
            {
                if (String.CompareOrdinal(_password, value) != 0)
                {
                    _password = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.Password.Set", QueryElement);
                }
            }
        }

        private string _groupBy;
        /// <summary>
        /// Appended after the WHERE clause as "GROUP BY " plus this text, with no checking of its
        /// content.
        /// </summary>
        [System.ComponentModel.DisplayName("Group by")]
        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("Optional group by clause for the sql query")]
        public string GroupBy
        {
            get { return _groupBy; }
            set
            {
                if (String.CompareOrdinal(_groupBy, value) != 0)
                {
                    _groupBy = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.GroupBy.Set", QueryElement);
                }
            }
        }

        private string _orderBy;
        /// <summary>
        /// Appended last in Statement as "ORDER BY " plus this text.
        /// </summary>
        [System.ComponentModel.DisplayName("Order by")]
        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("Optional order by clause for the sql query")]
        public string OrderBy
        {
            get { return _orderBy; }
            set
            {
                if (String.CompareOrdinal(_orderBy, value) != 0)
                {
                    _orderBy = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.OrderBy.Set", QueryElement);
                }
            }
        }

        private string _where;
        /// <summary>
        /// Wrapped in parentheses and joined with AND to the relation conditions and the runtime
        /// filter by GetWhereClause.
        /// </summary>
        [System.ComponentModel.DisplayName("Where")]
        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("Optional where clause for the sql query.")]
        public string Where
        {
            get { return _where; }
            set
            {
                if (String.CompareOrdinal(_where, value) != 0)
                {
                    _where = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.Where.Set", QueryElement);
                }
            }
        }

        private ComposedStmt _statement = new ComposedStmt("");
        /// <summary>
        /// Starts as an empty statement, so Status reports it missing until it is set or loaded.
        /// </summary>
        [System.ComponentModel.DisplayName("Table or view")]
        [System.ComponentModel.Category("Database")]
        [System.ComponentModel.Description("Name of Table, View or a composed statement")]
        public ComposedStmt ComposedStatement
        {
            get { return _statement; }
            // Unlike the string settings, this setter notifies the form even when the same object
            // is assigned again.
            set
            {
                _statement = value;
                QueryElement.OnUpdateForm("JsonTcpHarvester.ComposedStatement.Set",QueryElement);
            }
        }
    
        /// <summary>
        /// Defaults to 8080; LoadXml also falls back to 8080 when the stored text is not an
        /// integer.
        /// </summary>
        private int _port = 8080;
        [System.ComponentModel.DisplayName("Port")]
        [System.ComponentModel.Category("Router")]
        [System.ComponentModel.Description("Port")]
        public int Port
        {
            get { return _port; }
            set
            {
                if (_port != value)
                {
                    _port = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.Port.Set", QueryElement);
                }
            }
        }

        /// <summary>
        /// Defaults to the loopback address, so a new harvester targets a router on the local
        /// machine.
        /// </summary>
        private string _host = "127.0.0.1";
        [System.ComponentModel.DisplayName("Host")]
        [System.ComponentModel.Category("Router")]
        [System.ComponentModel.Description("TCP/IP-address")]
        public string Host
        {
            get { return _host; }
            set
            {
                if (String.CompareOrdinal(_host, value) != 0)
                {
                    _host = value;
                    QueryElement.OnUpdateForm("JsonTcpHarvester.Host.Set", QueryElement);
                }
            }
        }

        /// <summary>
        /// Session properties
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public override Dictionary<string, string> Commands
        {
            get { return _commands; }
            set
            {
                _commands = value;
                QueryElement.OnUpdateForm("JsonTcpHarvester.Commands.Set", QueryElement);
            }
        }



        /// <summary>
        /// Sets only Name and Description; the other settings keep their field defaults until
        /// assigned or loaded.
        /// </summary>
        public JsonTcpHarvester(QueryElement queryElement)
            : base(queryElement)
        {
            Name = "Router harvester";
            Description = "The Router harvester connects to a Router, e.g. the Marshal JDBC Router, via TCP, and harvests data accoring to your harvester configuration. ";
            Description += "By implementing the documented JSON communication protocol, you can create your own custom JSON Router, allowing you to harvest information from any system ";
            Description += "using any API.";
        }


        /// <summary>
        /// Chains to the single-argument constructor first, so the defaults are in place before
        /// LoadXml overwrites whatever elements the node contains.
        /// </summary>
        public JsonTcpHarvester(QueryElement queryElement, XmlNode xmlNode)
            : this(queryElement)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Builds the request now and returns a reader whose constructor opens the TCP connection
        /// and sends it at once, so connection or router errors surface from this call.
        /// </summary>
        public override HarvesterReader ExecuteReader(
            ReportProgress progressCallback,
            QueryElement element,
            Dictionary<string, QryData> parentData,
            string filter,
            params object[] filterParams)
        {
            return new JsonTcpReader(
                progressCallback,
                this.Host,
                this.Port,
                this.Request(element, parentData, filter));
        }

        protected override void LoadXml(XmlNode xmlNode)
        {
            // Element names match case-insensitively, and unknown children are skipped. A setting
            // whose element is absent keeps its current value.
            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                if (String.Compare("ConnectionString", childNode.LocalName, true) == 0) ConnectionString = childNode.InnerText;
                else if (String.Compare("GroupBy", childNode.LocalName, true) == 0) GroupBy = childNode.InnerText;
                else if (String.Compare("OrderBy", childNode.LocalName, true) == 0) OrderBy = childNode.InnerText;
                else if (String.Compare("Where", childNode.LocalName, true) == 0) Where = childNode.InnerText;
                else if (String.Compare("Host", childNode.LocalName, true) == 0) Host = childNode.InnerText;
                else if (String.Compare("ForName", childNode.LocalName, true) == 0) ForName= childNode.InnerText;
                else if (String.Compare("UserID", childNode.LocalName, true) == 0) UserID = childNode.InnerText;
                else if (String.Compare("Password", childNode.LocalName, true) == 0) Password = Decode(childNode.InnerText);
                else if (String.Compare("Port", childNode.LocalName, true) == 0) try { Port = Int32.Parse(childNode.InnerText); } catch (Exception) { Port = 8080; }
                else if (String.Compare("ComposedStatement", childNode.LocalName, true) == 0)
                    ComposedStatement = new ComposedStmt(childNode);
                else if (String.Compare("Commands", childNode.LocalName, true) == 0)
                {
                    foreach (XmlNode commandNode in childNode.ChildNodes)
                    {
                        // Reset for every child so that a Command missing Key or Value does not
                        // inherit the previous command's text.
                        string key = "";
                        string val = "";
                        if (String.Compare("Command", commandNode.LocalName, true) == 0)
                        {
                            foreach (XmlNode commandChildNode in commandNode.ChildNodes)
                            {
                                if (String.Compare("Key", commandChildNode.LocalName, true) == 0)
                                {
                                    key = commandChildNode.InnerText;
                                }
                                else if (String.Compare("Value", commandChildNode.LocalName, true) == 0)
                                {
                                    val = commandChildNode.InnerText;
                                }
                            }
                            // A command is kept when either part is non-empty, so an empty key
                            // with a value is stored under "". When keys repeat, the first one
                            // loaded wins, because existing keys are not replaced.
                            if (!String.IsNullOrEmpty(key) || !String.IsNullOrEmpty(val))
                            {
                                if (!Commands.ContainsKey(key)) Commands.Add(key, val);
                            }
                        }
                    }
                }
            }
        }

        public override void WriteXml(XmlTextWriter writer)
        {
            // The element names written below match the names LoadXml looks for, so a saved
            // harvester reloads into the same settings.
            writer.WriteStartElement("Marshal", "JsonTcpHarvester", "http://www.sylebex.com/Marshal");

            writer.WriteElementString("Marshal", "ConnectionString", "http://www.sylebex.com/Marshal", ConnectionString);
            writer.WriteElementString("Marshal", "GroupBy", "http://www.sylebex.com/Marshal", GroupBy);
            writer.WriteElementString("Marshal", "OrderBy", "http://www.sylebex.com/Marshal", OrderBy);
            writer.WriteElementString("Marshal", "Where", "http://www.sylebex.com/Marshal", Where);
            writer.WriteElementString("Marshal", "Port", "http://www.sylebex.com/Marshal", Port.ToString());
            writer.WriteElementString("Marshal", "Host", "http://www.sylebex.com/Marshal", Host);
            writer.WriteElementString("Marshal", "ForName", "http://www.sylebex.com/Marshal", ForName);
            writer.WriteElementString("Marshal", "UserID", "http://www.sylebex.com/Marshal", UserID);
            // The password is passed through Encode here and through Decode on load.
            writer.WriteElementString("Marshal", "Password", "http://www.sylebex.com/Marshal",Encode(Password));


            // The statement writes its own element, which LoadXml turns back into a ComposedStmt.
            if (ComposedStatement != null)
            {
                ComposedStatement.WriteXml(writer);
            }

            // Session
            writer.WriteStartElement("Marshal", "Commands", "http://www.sylebex.com/Marshal");
            // Each command is written as a Command element holding Key and Value, the shape
            // LoadXml reads back.
            foreach (KeyValuePair<string, string> entry in Commands)
            {
                writer.WriteStartElement("Marshal", "Command", "http://www.sylebex.com/Marshal");
                writer.WriteElementString("Marshal", "Key", "http://www.sylebex.com/Marshal", entry.Key);
                writer.WriteElementString("Marshal", "Value", "http://www.sylebex.com/Marshal", entry.Value);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the status of the harvester
        /// </summary>
        /// <returns>string</returns>
        public override string Status()
        {
            // Checks run in order and the first failing one's message is returned; the base status
            // is consulted only when connection string, host and statement are all present.
            if (String.IsNullOrEmpty(this.ConnectionString)) return "You must specify a connection string for you JDBC Harvester";
            if (String.IsNullOrEmpty(this.Host)) return "You must specify a host address for you JDBC Harvester";
            if (this.ComposedStatement == null || String.IsNullOrEmpty(this.ComposedStatement.Statement())) return "You must specify a table, view or composed statement to retrieve data from";

            return base.Status();
        }
        /// <summary>
        /// Lists the column name of every auto leaf, in the order AutoLeaves returns them. For
        /// columns id and name it yields "SELECT id, name".
        /// </summary>
        private string GetSelectClause(QueryElement element)
        {
            var l = new List<string>();
            foreach (var n in element.AutoLeaves())
            {
                l.Add(n.ColumnName);
            }
            return "SELECT " + String.Join(", ", l.ToArray());
        }
        private string GetFromClause()
        {
            // With no statement the FROM part is an empty string, and Statement still joins it in.
            if (this.ComposedStatement == null) return "";
            return "FROM " + this.ComposedStatement.Statement();
        }
        private string GetWhereClause(QueryElement element, string filter)
        {
            // For a Query, each relation node becomes a "column = ?" placeholder. Parameters fills
            // these from the parent row in the same node order, so the two loops must stay
            // aligned.
            if (element is Query)
            {
                Query query = element as Query;
                var l = new List<string>();
                foreach (var rel in query.Relation.Nodes)
                {
                    l.Add(rel.ColumnName + " = ?");
                }
                if (!string.IsNullOrEmpty(this.Where)) l.Add("(" + this.Where + ")");

                // Example: relation nodes a and b, Where "x > 1" and filter "y < 2" give "WHERE a
                // = ? AND b = ? AND (x > 1) AND (y < 2)". Parentheses keep an OR inside one part
                // from loosening the AND.
                if (!string.IsNullOrEmpty(filter)) l.Add("("+filter+")");

                return l.Count > 0 ? "WHERE " + String.Join(" AND ", l.ToArray()) : "";
            }
            else if (element is Structure)
            {
                // A Structure has no parent relation, so only the configured Where and the filter
                // apply. Any other element type gets no WHERE clause.
                var l = new List<string>();
                if (!string.IsNullOrEmpty(this.Where)) l.Add("(" + this.Where + ")");

                if (!string.IsNullOrEmpty(filter)) l.Add("(" + filter + ")");

                return l.Count > 0 ? "WHERE " + String.Join(" AND ", l.ToArray()) : "";

            }
            return "";
        }
        /// <summary>
        /// Produces one typed entry per relation node, in the order the "?" placeholders appear in
        /// GetWhereClause.
        /// </summary>
        private JSONArray Parameters(QueryElement element, Dictionary<string, QryData> parentData)
        {
            JSONArray parameters = new JSONArray();
            if (element is Query)
            {
                Query query = element as Query;
                foreach (RelationNode n in query.Relation.Nodes)
                {
                    // Parent values are looked up by the lowercased parent column name. If the
                    // parent data has no such key, the dictionary indexer throws
                    // KeyNotFoundException.
                    QryData d = parentData[n.ParentColumnName.ToLower()];
                    // Each parameter carries its SQL type name and its value as a string, or JSON
                    // null when the parent value is null.
                    parameters.Put(new JSONObject().Put("type", d.GetSqlType().ToString()).Put("value", d.Value!=null ? d.ValueAsString(false) : null));
                }
            }
            return parameters;
        }
        /// <summary>
        /// Clauses are joined with single spaces in SQL order: SELECT, FROM, WHERE, GROUP BY, ORDER
        /// BY. GROUP BY and ORDER BY are added only when set.
        /// </summary>
        private string Statement(QueryElement element, string filter)
        {
            var l = new List<string>();
            l.Add(this.GetSelectClause(element));
            l.Add(this.GetFromClause());
            l.Add(this.GetWhereClause(element, filter));
            if (!string.IsNullOrEmpty(this.GroupBy)) l.Add("GROUP BY " + this.GroupBy);
            if (!string.IsNullOrEmpty(this.OrderBy)) l.Add("ORDER BY " + this.OrderBy);
            return String.Join(" ", l.ToArray());
        }
        /// <summary>
        /// Builds one request holding a single-element "statements" array. Connection string, user,
        /// password and forname are added only when non-empty, so the router sees those keys absent
        /// rather than empty.
        /// </summary>
        private JSONObject Request(QueryElement element, Dictionary<string, QryData> parentData, string filter)
        {
            var r = new JSONObject();
            var s = new JSONObject();
            s.Put("statement", this.Statement(element, filter));
            s.Put("parameters", this.Parameters(element, parentData));
            // Ordinal mode matches how JsonTcpReader.GetValue reads rows: the value of column i is
            // looked up under the key i+1.
            s.Put("result", new JSONObject().Put("mode", "ordinal"));
            s.Put("metadata", new JSONObject());
            if (!string.IsNullOrEmpty(this.ConnectionString)) r.Put("connectionstring", this.ConnectionString);
            if (!string.IsNullOrEmpty(this.UserID)) r.Put("user", this.UserID);
            if (!string.IsNullOrEmpty(this.Password)) r.Put("password", this.Password);
            if (!string.IsNullOrEmpty(this.ForName)) r.Put("forname", this.ForName);
            return r.Put("statements", new JSONArray().Put(s));
        }
        /// <summary>
        /// Copies base properties
        /// </summary>
        /// <param name="template">Harvester instance we want to copy information from</param>
        public override void CopyProperties(Harvester template)
        {
            // A null template, or one of any other harvester type, leaves this instance unchanged.
            if (template != null)
            {
                if (template is JsonTcpHarvester)
                {
                    JsonTcpHarvester jsonTcp = template as JsonTcpHarvester;
                    // From another router harvester, only the connection settings are copied.
                    // Where, GroupBy, OrderBy, the statement and the commands are kept.
                    this.Port = jsonTcp.Port;
                    this.Host = jsonTcp.Host;
                    this.ForName = jsonTcp.ForName;
                    this.ConnectionString = jsonTcp.ConnectionString;
                    this.Password = jsonTcp.Password;
                    this.UserID = jsonTcp.UserID;
                }
                else if (template is OdbcDbHarvester)
                {
                    // From an ODBC harvester, the connection string and the query parts are taken,
                    // and the statement is cloned so the two harvesters do not share one object.
                    OdbcDbHarvester odbc = template as OdbcDbHarvester;
                    this.ConnectionString = odbc.ConnectionString;
                    this.Where = odbc.Where;
                    this.OrderBy = odbc.OrderBy;
                    this.GroupBy = odbc.GroupBy;
                    this.ComposedStatement = odbc.ComposedStatement.Clone();
                }
            }
        }

        /// <summary>
        /// Determines whether some other harvester connects to the same database as this one
        /// </summary>
        /// <param name="compare">Other harvester to compare against</param>
        /// <returns>True if the two harvesters connect to the same database</returns>
        public override bool IsEquivalent(Harvester compare)
        {
            // Harvesters of any other type are never equivalent.
            if (!(compare is JsonTcpHarvester)) return false;
            // Equivalence needs the same connection string, host and port. The string comparisons
            // are case-sensitive, and two null values compare as equal.
            return
                String.Compare(this.ConnectionString, (compare as JsonTcpHarvester).ConnectionString) == 0 &&
                String.Compare(this.Host, (compare as JsonTcpHarvester).Host) == 0 &&
                this.Port == (compare as JsonTcpHarvester).Port;
        }
        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            var l = new List<string>();
            // Only non-empty parts are listed, joined with ", ". The statement text appears
            // without a label.
            if (!String.IsNullOrEmpty(this.Name)) l.Add("Name: " + this.Name);
            if (!String.IsNullOrEmpty(this.ConnectionString)) l.Add("Connection string: " + this.ConnectionString);
            if (this.ComposedStatement != null && !String.IsNullOrEmpty(this.ComposedStatement.Statement())) l.Add(this.ComposedStatement.Statement());
            if (!String.IsNullOrEmpty(this.Where)) l.Add("Where: " + this.Where);
            if (!String.IsNullOrEmpty(this.GroupBy)) l.Add("Group by: " + this.GroupBy);
            if (!String.IsNullOrEmpty(this.OrderBy)) l.Add("Order by: " + this.OrderBy);

            // The base description is appended last, and only when it is non-empty.
            if (!String.IsNullOrEmpty(base.ToString())) l.Add(base.ToString());
            return String.Join(", ", l.ToArray());
        }
    }
    /// <summary>
    /// Represents a reader of JSON rows received from a router over TCP
    /// </summary>
    public class JsonTcpReader : HarvesterReader
    {
        /// <summary>
        /// All state is per reader: one connection carries one request and its reply lines.
        /// </summary>
        private ReportProgress _progressCallback;
        private TcpClient _client = null;
        private StreamReader _reader = null;
        private StreamWriter _writer = null;
        private NetworkStream _stream;
        /// <summary>
        /// Holds the most recently read row; GetValue reads from it.
        /// </summary>
        private JSONObject _curJson;
        /// <summary>
        /// Holds the first reply line. FieldCount and GetColumnType read column descriptions from
        /// its "columns" array.
        /// </summary>
        private JSONObject _metadataJson;
        /// <summary>
        /// The Encoding.GetPreamble override returns an empty byte array, so the writer adds no
        /// UTF-8 byte order mark ahead of the request line.
        /// </summary>
        protected class UTF8EncodingWithoutPreamble : UTF8Encoding
        {
            public override byte[] GetPreamble()
            {
                return _preamble;
            }
            public static UTF8EncodingWithoutPreamble Instance =
                new UTF8EncodingWithoutPreamble();
            public UTF8EncodingWithoutPreamble() { }
        }

        /// <summary>
        /// A shared empty array returned by every GetPreamble call.
        /// </summary>
        static byte[] _preamble = new byte[0];


        /// <summary>
        /// The order below matters. Report the statement, connect, send the request as one line,
        /// then block on ReadLine for the metadata line.
        /// </summary>
        public JsonTcpReader(
            ReportProgress progressCallback,
            string host,
            int port,
            JSONObject request)
        {
            try
            {
                _progressCallback = progressCallback;
                if (_progressCallback != null)
                {
                    // The progress callback first receives the SQL text taken back out of the
                    // request.
                    _progressCallback(0, request.GetJSONArray("statements").GetJSONObject(0).GetString("statement"));
                }
                _client = new TcpClient(host, port);
                _stream = _client.GetStream();
                _reader = new System.IO.StreamReader(_stream, Encoding.UTF8);
                _writer = new StreamWriter(_stream, new UTF8EncodingWithoutPreamble());
                // AutoFlush sends the request as soon as WriteLine returns. Otherwise the
                // following ReadLine could wait on a reply to bytes still in the buffer.
                _writer.AutoFlush = true;
                _writer.WriteLine(request.ToString());
                // A reply that does not decode to a JSON object leaves the metadata null. Read
                // then returns false at once, and FieldCount is 0.
                _metadataJson = JSONParser.JsonDecode(JSONParser.CleanJs(_reader.ReadLine())) as JSONObject;
                // An "err" member in the metadata becomes an exception carrying the router's
                // message.
                if (_metadataJson != null && _metadataJson.Contains("err"))
                {
                    throw new Exception(_metadataJson["err"].ToString());
                }
            } catch (Exception ex)
            {
                // Any failure, from connecting to the router's "err", closes the socket before the
                // exception is rethrown, so a failed constructor does not leave a connection open.
                Dispose();
                throw ex;
            }
            
        }

        public override int FieldCount
        {
            get
            {
                // Returns 0 when there is no metadata or it has no "columns" entry; otherwise
                // returns the number of column descriptions.
                if (_metadataJson == null || !_metadataJson.Contains("columns")) return 0;
                return (_metadataJson["columns"] as ArrayList).Count;
            }
        }

        public override bool Read()
        {
            if (_metadataJson != null)
            {
                // Each row arrives as one line. A null or empty line, meaning the stream has ended
                // or the router sent a blank line, ends the result.
                string line = _reader.ReadLine();
                if (!String.IsNullOrEmpty(line))
                {
                    _curJson = JSONParser.JsonDecode(JSONParser.CleanJs(line)) as JSONObject;
                    // An "err" line from the router stops reading by throwing, with its text as
                    // the message.
                    if (_curJson.Contains("err"))
                    {
                        throw new Exception(_curJson["err"].ToString());
                    }
                    // An "info" message is passed to the progress callback. The line still counts
                    // as a row, and if it has no "result" every GetValue on it returns DBNull.
                    if (_progressCallback != null && _curJson.Contains("info"))
                    {
                        _progressCallback(0, _curJson["info"].ToString());
                    }
                    return true;
                }
            }
            try
            {
                // At the end, an empty line is sent back to the router; a write failure here is
                // swallowed so that ending the read still returns false.
                _writer.WriteLine("");
            } catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads columns[i].columntype from the metadata. Any problem, such as a missing entry, an
        /// index beyond the array or a value that is not a number, yields SqlType.Undefined, which
        /// GetValue returns unconverted.
        /// </summary>
        private int GetColumnType(int i)
        {
            try
            {
                return Convert.ToInt32(((JSONObject)(_metadataJson["columns"] as JSONArray)[i])["columntype"]);
            } catch (Exception)
            {
                return (int)SqlType.Undefined;
            }
        }

        public override object GetValue(int i)
        {
            // Without a current row or its "result" object, every column reads as DBNull.
            JSONObject resultJson = _curJson != null && _curJson.Contains("result") ? _curJson["result"] as JSONObject : null;
            // The zero-based column index maps to a one-based key: column 0 is read from
            // result["1"].
            if (resultJson == null || resultJson[(i+1).ToString()] == null)
            {
                return DBNull.Value;
            }
            // The value is converted according to the column type from the metadata. Numeric and
            // date parsing uses the invariant culture, so "3.5" reads as three and a half under
            // every locale.
            switch (GetColumnType(i))
            {
                case (int)SqlType.Bit:
                case (int)SqlType.Boolean:
                    return Convert.ToBoolean(resultJson[(i + 1).ToString()]);

                case (int)SqlType.BigInt:
                    return Convert.ToInt64(resultJson[(i + 1).ToString()]);

                case (int)SqlType.Integer:
                case (int)SqlType.SmallInt:
                    return Convert.ToInt32(resultJson[(i + 1).ToString()]);

                case (int)SqlType.Numeric:
                case (int)SqlType.Float:
                case (int)SqlType.Real:
                case (int)SqlType.Double:
                    return Convert.ToDouble(resultJson[(i + 1).ToString()], System.Globalization.CultureInfo.InvariantCulture);

                case (int)SqlType.Decimal:
                    return Convert.ToDecimal(resultJson[(i+1).ToString()], System.Globalization.CultureInfo.InvariantCulture);

                case (int)SqlType.LongVarBinary:
                case (int)SqlType.Binary:
                case (int)SqlType.VarBinary:
                    if (resultJson[(i + 1).ToString()] == null) return null;
                    // Binary columns come as base64 text and are decoded into a byte array.
                    return Convert.FromBase64String(resultJson[(i + 1).ToString()] as string);

                case (int)SqlType.Date:
                    return DateTime.Parse(resultJson[(i + 1).ToString()].ToString(), System.Globalization.CultureInfo.InvariantCulture);

                case (int)SqlType.Time:
                    // A time arrives without a date and is pinned to 1970-01-01; for example
                    // "13:45:00" becomes 1970-01-01 13:45:00.
                    return DateTime.Parse("1970-01-01 "+resultJson[(i + 1).ToString()].ToString(), System.Globalization.CultureInfo.InvariantCulture);

                case (int)SqlType.Timestamp:
                    return DateTime.Parse(resultJson[(i + 1).ToString()].ToString(), System.Globalization.CultureInfo.InvariantCulture);

                default:
                    // Undefined and unlisted types return the value exactly as the JSON parser
                    // produced it.
                    return resultJson[(i + 1).ToString()];
            }
        }

        public override int GetValues(object[] values)
        {
            // Fills as many entries as the caller's array holds, not FieldCount. Entries past the
            // row's columns come back as DBNull.
            for (int i = 0; i < values.Length; i++)
                values[i] = GetValue(i);
            return values.Length;
        }

        /// <summary>
        /// Closes the reader and frees the resources
        /// </summary>
        public override void Dispose()
        {
            // Fields are set to null after closing, so a second call, such as after the
            // constructor's own cleanup, does nothing.
            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }
            if (_client != null)
            {
                _client.Close();
                _client = null;
            }
        }
    }
}
