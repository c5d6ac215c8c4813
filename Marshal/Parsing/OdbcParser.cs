/*
 * Looks up one value from an ODBC data source for a model leaf and stores it in the shared data
 * dictionary under the leaf's data id. Up to nine source column slots name entries of that
 * dictionary, and their values are bound in slot order as positional parameters of the configured
 * SQL query. Connection settings default from an ODBC harvester on the parent query element and
 * can be replaced by XML settings. LoadXml and WriteXml round-trip the settings as child elements.
 * Execute opens a connection on each call and reads the first column of the first row, and
 * ErrorHandling decides whether a failure stores DBNull or rethrows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Xml;
using System.ComponentModel;

using Marshal.Exporting.Harvesting.OdbcDb;

namespace Marshal.Parsing
{
    /// <summary>
    /// Derives from Parser, whose Leaf, BeforeExecute, AfterExecute, Encode and Decode are used
    /// here. The DisplayName, Category and Description attributes from System.ComponentModel
    /// control how a property grid labels and groups each setting.
    /// </summary>
    public class OdbcParser : Parser
    {
        /// <summary>
        /// Every setter in this class writes its backing field and then calls Leaf.OnUpdateForm
        /// with a tag naming the property. Assigning through a property therefore notifies the
        /// form, while assigning the field directly does not; the constructors below use both
        /// forms.
        /// </summary>
        [DisplayName("Query")]
        [Category("Settings")]
        [Description("SQL query, e.g. SELECT CustomerName FROM Customer WHERE CustomerId = ?")]
        public string Query { get { return _query; } set { _query = value; Leaf.OnUpdateForm("OdbcParser.Query.Set", Leaf); } }

        /// <summary>
        /// The nine source column slots hold keys into the data dictionary passed to Execute. A
        /// slot that is non-empty and whose lowercased key is present contributes one query
        /// parameter, taken in slot order 0 to 8.
        /// </summary>
        protected string _sourceColumn0;

        [DisplayName("Source column 0")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn0 { get { return _sourceColumn0; } set { _sourceColumn0 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn0.Set", Leaf); } }

        protected string _sourceColumn1;

        [DisplayName("Source column 1")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn1 { get { return _sourceColumn1; } set { _sourceColumn1 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn1.Set", Leaf); } }

        protected string _sourceColumn2;

        [DisplayName("Source column 2")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn2 { get { return _sourceColumn2; } set { _sourceColumn2 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn2.Set", Leaf); } }

        protected string _sourceColumn3;

        [DisplayName("Source column 3")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn3 { get { return _sourceColumn3; } set { _sourceColumn3 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn3.Set", Leaf); } }

        protected string _sourceColumn4;

        [DisplayName("Source column 4")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn4 { get { return _sourceColumn4; } set { _sourceColumn4 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn4.Set", Leaf); } }

        protected string _sourceColumn5;

        [DisplayName("Source column 5")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn5 { get { return _sourceColumn5; } set { _sourceColumn5 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn5.Set", Leaf); } }

        protected string _sourceColumn6;

        [DisplayName("Source column 6")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn6 { get { return _sourceColumn6; } set { _sourceColumn6 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn6.Set", Leaf); } }

        protected string _sourceColumn7;

        [DisplayName("Source column 7")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn7 { get { return _sourceColumn7; } set { _sourceColumn7 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn7.Set", Leaf); } }

        protected string _sourceColumn8;

        [DisplayName("Source column 8")]
        [Category("Settings")]
        [Description("Column data that may be bound to the query.")]
        public string SourceColumn8 { get { return _sourceColumn8; } set { _sourceColumn8 = value; Leaf.OnUpdateForm("OdbcParser.SourceColumn8.Set", Leaf); } }

        /// <summary>
        /// When the first constructor finds an ODBC harvester, it copies these connection settings
        /// from it. Execute folds UserID and Password into the connection string at run time.
        /// </summary>
        protected string _connectionString;

        [DisplayName("Connection string")]
        [Category("ODBC")]
        [Description("The ODBC connection string.")]
        public string ConnectionString { get { return _connectionString; } set { _connectionString = value; Leaf.OnUpdateForm("OdbcParser.Connectionstring.Set", Leaf); } }

        protected string _userID;

        [DisplayName("User ID")]
        [Category("ODBC")]
        [Description("The user id to use for authentication")]
        public string UserID { get { return _userID; } set { _userID = value; Leaf.OnUpdateForm("OdbcParser.UserID.Set", Leaf); } }

        protected string _password;

        /// <summary>
        /// PasswordPropertyText masks the value when shown in a property grid. WriteXml stores the
        /// password through Encode, and LoadXml reads it back through Decode.
        /// </summary>
        [DisplayName("Password")]
        [PasswordPropertyText(true)]
        [Category("ODBC")]
        [Description("The password to use for authentication")]
        public string Password { get { return _password; } set { _password = value; Leaf.OnUpdateForm("OdbcParser.Password.Set", Leaf); } }

        /// <summary>
        /// This is the backing field for Query. It starts empty, so Execute rejects a parser whose
        /// query was never set.
        /// </summary>
        protected string _query = "";

        /// <summary>
        /// With Continue, any failure inside Execute's query block stores DBNull instead of
        /// throwing. Continue is also the fallback when the XML value cannot be parsed.
        /// </summary>
        protected EParserErrorHandling _errorHandling = EParserErrorHandling.Continue;

        [DisplayName("Error handling")]
        [Category("Execution")]
        [Description("Error handling")]
        public EParserErrorHandling ErrorHandling { get { return _errorHandling; } set { _errorHandling = value; Leaf.OnUpdateForm("OdbcParser.ErrorHandling.Set", Leaf); } }

        /// <summary>
        /// Sets the name and description, then looks for an OdbcDbHarvester on the leaf's parent
        /// query element. If one is present, its connection string and credentials are copied, so
        /// the parser targets the same source without further setup.
        /// </summary>
        public OdbcParser(Marshal.Model.Leaf leaf)
            : base(leaf)
        {
            _name = "Odbc";
            _description = "Queries an ODBC database for a single value using a formatted sql query.";

            // A null leaf, or a parent without an ODBC harvester, leaves the connection settings
            // null. When the settings are copied, the assignments go through the setters and so
            // raise form updates.
            if (leaf != null && leaf.FindParentQueryElement() != null && leaf.FindParentQueryElement().Harvester is OdbcDbHarvester)
            {
                var harvester = leaf.FindParentQueryElement().Harvester as OdbcDbHarvester;
                if (harvester != null)
                {
                    ConnectionString = harvester.ConnectionString;
                    UserID = harvester.UserID;
                    Password = harvester.Password;
                }
            }
        }

        /// <summary>
        /// Sets _query directly, so unlike the Query setter this raises no form update.
        /// </summary>
        public OdbcParser(Marshal.Model.Leaf leaf, string query)
            : this(leaf)
        {
            _query = query;
        }

        /// <summary>
        /// The chained constructor applies the harvester defaults first, and any matching XML
        /// element then overwrites them. Elements missing from the XML leave those defaults in
        /// place.
        /// </summary>
        public OdbcParser(Marshal.Model.Leaf leaf, XmlNode xmlNode)
            : this(leaf)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Chaining through the query constructor reruns the harvester lookup for copy's leaf. The
        /// field assignments then replace those defaults with copy's values without raising form
        /// updates.
        /// </summary>
        public OdbcParser(OdbcParser copy)
            : this(copy._leaf, copy.Query)
        {
            _sourceColumn0 = copy.SourceColumn0;
            _sourceColumn1 = copy.SourceColumn1;
            _sourceColumn2 = copy.SourceColumn2;
            _sourceColumn3 = copy.SourceColumn3;
            _sourceColumn4 = copy.SourceColumn4;
            _sourceColumn5 = copy.SourceColumn5;
            _sourceColumn6 = copy.SourceColumn6;
            _sourceColumn7 = copy.SourceColumn7;
            _sourceColumn8 = copy.SourceColumn8;

            _connectionString = copy.ConnectionString;
            _userID = copy.UserID;
            _password = copy.Password;

            _errorHandling = copy.ErrorHandling;
        }

        /// <summary>
        /// Finds the leaf bound to columnName under the parent query element and returns its
        /// XmlElement. Returns null when there is no parent query element or no leaf matches.
        /// </summary>
        public string ColumnNameToLeafName(string columnName)
        {
            Model.QueryElement qe = _leaf.FindParentQueryElement();
            if (qe != null)
            {
                Model.Leaf l = qe.FindLeafByColumnName(columnName);
                if (l == null)
                    return null;
                return l.XmlElement;
            }
            return null;
        }

        /// <summary>
        /// Walks the child elements once, matching local names without regard to case. Unknown
        /// elements are ignored, and a repeated element keeps its last value. Each assignment goes
        /// through a setter, so every loaded value raises a form update.
        /// </summary>
        protected override void LoadXml(XmlNode xmlNode)
        {
            foreach (XmlNode xmlsubNode in xmlNode.ChildNodes)
            {
                // ---------------------------------------------------------

                if (string.Compare("Query", xmlsubNode.LocalName, true) == 0)
                {
                    Query = xmlsubNode.InnerText;
                }


                // ---------------------------------------------------------

                if (string.Compare("SourceColumn0", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn0 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn1", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn1 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn2", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn2 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn3", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn3 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn4", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn4 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn5", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn5 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn6", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn6 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn7", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn7 = xmlsubNode.InnerText;
                }
                if (string.Compare("SourceColumn8", xmlsubNode.LocalName, true) == 0)
                {
                    SourceColumn8 = xmlsubNode.InnerText;
                }

                // ---------------------------------------------------------

                if (string.Compare("Connectionstring", xmlsubNode.LocalName, true) == 0)
                {
                    // The element is spelled Connectionstring, the same as in WriteXml. Changing
                    // the spelling in only one of the two places breaks the round trip, although a
                    // change of case alone does not.
                    ConnectionString = xmlsubNode.InnerText;
                }
                if (string.Compare("UserID", xmlsubNode.LocalName, true) == 0)
                {
                    UserID = xmlsubNode.InnerText;
                }
                if (string.Compare("Password", xmlsubNode.LocalName, true) == 0)
                {
                    // The stored text is the output of Encode in WriteXml, so it is passed back
                    // through Decode before use.
                    Password = Decode(xmlsubNode.InnerText);
                }

                // ---------------------------------------------------------

                if (string.Compare("ErrorHandling", xmlsubNode.LocalName, true) == 0)
                {
                    try
                    {
                        // This Enum.Parse overload is case-sensitive and throws on an empty or
                        // unknown name. Such values fall back to Continue rather than failing the
                        // whole load.
                        ErrorHandling = (EParserErrorHandling)Enum.Parse(typeof(EParserErrorHandling), xmlsubNode.InnerText);
                    }
                    catch (Exception)
                    {
                        ErrorHandling = EParserErrorHandling.Continue;
                    }
                }
            }
        }

        /// <summary>
        /// Writes every setting as a child element of a single OdbcParser element in the Marshal
        /// namespace. The element names are the ones LoadXml looks for, and LoadXml does not depend
        /// on their order.
        /// </summary>
        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "OdbcParser", "http://www.sylebex.com/Marshal");

            writer.WriteElementString("Marshal", "SourceColumn0", "http://www.sylebex.com/Marshal", SourceColumn0);
            writer.WriteElementString("Marshal", "SourceColumn1", "http://www.sylebex.com/Marshal", SourceColumn1);
            writer.WriteElementString("Marshal", "SourceColumn2", "http://www.sylebex.com/Marshal", SourceColumn2);
            writer.WriteElementString("Marshal", "SourceColumn3", "http://www.sylebex.com/Marshal", SourceColumn3);
            writer.WriteElementString("Marshal", "SourceColumn4", "http://www.sylebex.com/Marshal", SourceColumn4);
            writer.WriteElementString("Marshal", "SourceColumn5", "http://www.sylebex.com/Marshal", SourceColumn5);
            writer.WriteElementString("Marshal", "SourceColumn6", "http://www.sylebex.com/Marshal", SourceColumn6);
            writer.WriteElementString("Marshal", "SourceColumn7", "http://www.sylebex.com/Marshal", SourceColumn7);
            writer.WriteElementString("Marshal", "SourceColumn8", "http://www.sylebex.com/Marshal", SourceColumn8);

            writer.WriteElementString("Marshal", "Query", "http://www.sylebex.com/Marshal", Query);
            
            writer.WriteElementString("Marshal", "Connectionstring", "http://www.sylebex.com/Marshal", ConnectionString);
            writer.WriteElementString("Marshal", "UserID", "http://www.sylebex.com/Marshal", UserID);
            writer.WriteElementString("Marshal", "Password", "http://www.sylebex.com/Marshal", Encode(Password));

            // Written as the enum member name, for example Continue, which is the form Enum.Parse
            // accepts in LoadXml.
            writer.WriteElementString("Marshal", "ErrorHandling", "http://www.sylebex.com/Marshal", ErrorHandling.ToString());

            writer.WriteEndElement();
        }

        /// <summary>
        /// Picks the ODBC parameter type from the runtime type of the value: a boxed Int32 maps to
        /// Int and a byte array maps to Image. Null and any type not listed, strings included, map
        /// to NVarChar. Execute sends null values as DBNull under that type.
        /// </summary>
        public static OdbcType GetOdbcType(object o)
        {
            if (o != null)
            {
                Type t = o.GetType();
                if (t == typeof(Int16) || t == typeof(Nullable<Int16>))
                    return OdbcType.SmallInt;
                else if (t == typeof(Int32) || t == typeof(int) || t == typeof(Nullable<Int32>) || t == typeof(Nullable<int>))
                    return OdbcType.Int;
                else if (t == typeof(Int64) || t == typeof(Nullable<Int64>))
                    return OdbcType.BigInt;
                else if (t == typeof(byte[]))
                    return OdbcType.Image;
                else if (t == typeof(DateTime) || t == typeof(Nullable<DateTime>))
                    return OdbcType.DateTime;
                else if (t == typeof(Decimal) || t == typeof(decimal) || t == typeof(Nullable<Decimal>) || t == typeof(Nullable<decimal>))
                    return OdbcType.Decimal;
                else if (t == typeof(Boolean) || t == typeof(bool) || t == typeof(Nullable<Boolean>) || t == typeof(Nullable<bool>))
                    return OdbcType.Bit;
                else if (t == typeof(float) || t == typeof(Nullable<float>))
                    return OdbcType.Real;
                else if (t == typeof(double) || t == typeof(Nullable<double>))
                    return OdbcType.Double;
                else if (t == typeof(Guid) || t == typeof(Nullable<Guid>))
                    return OdbcType.UniqueIdentifier;
            }

            return OdbcType.NVarChar;
        }

        /// <summary>
        /// Reads a binary column in chunks of chunkSize bytes, advancing the read offset by each
        /// returned count until a call returns 0. For example, a 5000-byte value read with the
        /// default 2048 arrives as 2048, 2048 and 904 bytes. The null check runs only after a
        /// failure: a failure on a null column returns DBNull.Value, and any other failure is
        /// rethrown.
        /// </summary>
        protected object GetBytes(OdbcDataReader reader, int columnOrdinal, int chunkSize = 2048)
        {
            try
            {
                byte[] outbyte = new byte[chunkSize];
                long retval;
                long startIndex = 0;

                // Write the GetBytes() output to a memory stream  
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    // Read bytes into outbyte[] and retain the number of bytes returned.  
                    while ((retval = reader.GetBytes(columnOrdinal, startIndex, outbyte, 0, outbyte.Length)) > 0)
                    {
                        // Write the contents from outbyte[] to the memory stream  
                        ms.Write(outbyte, 0, (int)retval);

                        // Increment the starting unit position.  
                        startIndex += retval;
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                if (reader.IsDBNull(columnOrdinal))
                    return DBNull.Value;
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Binds the configured source columns as parameters, runs Query on a new connection and
        /// stores the first value of the result under the leaf's data id. The two setting checks
        /// throw before BeforeExecute and outside the try block, so ErrorHandling does not cover
        /// them.
        /// </summary>
        public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
        {
            if (string.IsNullOrEmpty(Query))
                throw new Exception("OdbcParser: Query not specified");

            if (string.IsNullOrEmpty(ConnectionString))
                throw new Exception("OdbcParser: Connection string not specified");

            BeforeExecute(data, parentData);

            QryData result = null;
            try
            {
                // Values are collected in slot order, and skipped slots leave no gap. For example,
                // if SourceColumn0 is empty and SourceColumn1 is CustomerId, then
                // data["customerid"].Value becomes the first parameter. Keys are looked up
                // lowercased, so they only match dictionary keys stored in lowercase.
                List<object> parms = new List<object>();

                if (!string.IsNullOrEmpty(SourceColumn0) && data.ContainsKey(SourceColumn0.ToLower()))
                    parms.Add(data[SourceColumn0.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn1) && data.ContainsKey(SourceColumn1.ToLower()))
                    parms.Add(data[SourceColumn1.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn2) && data.ContainsKey(SourceColumn2.ToLower()))
                    parms.Add(data[SourceColumn2.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn3) && data.ContainsKey(SourceColumn3.ToLower()))
                    parms.Add(data[SourceColumn3.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn4) && data.ContainsKey(SourceColumn4.ToLower()))
                    parms.Add(data[SourceColumn4.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn5) && data.ContainsKey(SourceColumn5.ToLower()))
                    parms.Add(data[SourceColumn5.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn6) && data.ContainsKey(SourceColumn6.ToLower()))
                    parms.Add(data[SourceColumn6.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn7) && data.ContainsKey(SourceColumn7.ToLower()))
                    parms.Add(data[SourceColumn7.ToLower()].Value);
                if (!string.IsNullOrEmpty(SourceColumn8) && data.ContainsKey(SourceColumn8.ToLower()))
                    parms.Add(data[SourceColumn8.ToLower()].Value);

                object[] p = parms.ToArray();

                // UserID and Password are added only when they are non-empty. Blank values leave
                // any uid or pwd already present in ConnectionString untouched.
                OdbcConnectionStringBuilder sb = new OdbcConnectionStringBuilder(ConnectionString);
                if (!string.IsNullOrEmpty(UserID))
                    sb.Add("uid", UserID);

                if (!string.IsNullOrEmpty(Password))
                    sb.Add("pwd", Password);

                using (OdbcConnection conn = new OdbcConnection(sb.ConnectionString))
                {
                    conn.Open();

                    using (OdbcCommand comm = new OdbcCommand(Query, conn))
                    {
                        // The timeout is in seconds. A query that runs longer throws, and
                        // ErrorHandling then decides the outcome.
                        comm.CommandTimeout = 60;

                        if (p != null)
                        {
                            for (int i = 0; i < p.Length; i++)
                            {
                                // ODBC binds parameters by position to the ? markers in the query,
                                // so the names p0, p1 and so on only keep the collection keys
                                // distinct. A query with three markers needs three source columns
                                // to be found, in matching order.
                                comm.Parameters.Add("p" + i.ToString(), GetOdbcType(p[i]));
                                // A null value is sent as DBNull.Value so that it reaches the
                                // driver as SQL NULL.
                                comm.Parameters["p" + i.ToString()].Value = p[i] == null ? DBNull.Value : p[i];
                            }
                        }

                        using (OdbcDataReader reader = comm.ExecuteReader())
                        {
                            // Only the first column of the first row is read, and any further rows
                            // and columns are ignored. An empty result stores DBNull.
                            if (reader.Read())
                            {
                                // The value is read as bytes when the driver reports a binary
                                // column or the leaf is declared as a Blob, even if the column
                                // itself is not binary.
                                if (reader.GetFieldType(0) == typeof(byte[]) || _leaf.DataType == Model.LeafDataType.Blob)
                                    result = new QryData(this.GetBytes(reader, 0));
                                else
                                    result = new QryData(reader.GetValue(0));
                            }
                            else
                                result = new QryData(DBNull.Value);
                        }
                    }
                }
            }
            catch (Exception qex)
            {
                // With Continue, any failure in the block, including a connection or timeout
                // error, stores DBNull, and execution proceeds to storage and AfterExecute.
                // Otherwise the exception propagates and nothing is stored.
                if (ErrorHandling == EParserErrorHandling.Continue)
                    result = new QryData(DBNull.Value);
                else
                    throw qex;
            }

            // Adds the entry for this leaf or replaces an existing one, so running again
            // overwrites the earlier value. AfterExecute runs after the result is stored and sees
            // it.
            if (!data.ContainsKey(_leaf.DataID()))
                data.Add(_leaf.DataID(), result);
            else
                data[_leaf.DataID()] = result;

            AfterExecute(data, parentData);
        }

        /// <summary>
        /// Joins the name, the query and the first source column, skipping empty parts. For
        /// example, with Name Odbc this gives "Odbc, SELECT Name FROM Customer WHERE Id = ?,
        /// CustomerId".
        /// </summary>
        public override string ToString()
        {
            List<string> s = new List<string>();
            s.Add(Name);
            if (!string.IsNullOrEmpty(Query))
                s.Add(Query);
            if (!string.IsNullOrEmpty(SourceColumn0))
                s.Add(SourceColumn0);
            return string.Join(", ", s.ToArray());
        }

        /// <summary>
        /// Renames a source column reference: every slot equal to oldVal, ignoring case, is set to
        /// newVal through its setter. Several slots can change in one call, and each raises a form
        /// update. Empty slots never match.
        /// </summary>
        public override void UpdateSourceColumn(string oldVal, string newVal)
        {
            if (!string.IsNullOrEmpty(_sourceColumn0) && string.Compare(_sourceColumn0, oldVal, true) == 0)
                SourceColumn0 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn1) && string.Compare(_sourceColumn1, oldVal, true) == 0)
                SourceColumn1 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn2) && string.Compare(_sourceColumn2, oldVal, true) == 0)
                SourceColumn2 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn3) && string.Compare(_sourceColumn3, oldVal, true) == 0)
                SourceColumn3 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn4) && string.Compare(_sourceColumn4, oldVal, true) == 0)
                SourceColumn4 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn5) && string.Compare(_sourceColumn5, oldVal, true) == 0)
                SourceColumn5 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn6) && string.Compare(_sourceColumn6, oldVal, true) == 0)
                SourceColumn6 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn7) && string.Compare(_sourceColumn7, oldVal, true) == 0)
                SourceColumn7 = newVal;
            if (!string.IsNullOrEmpty(_sourceColumn8) && string.Compare(_sourceColumn8, oldVal, true) == 0)
                SourceColumn8 = newVal;
        }
    }
}
