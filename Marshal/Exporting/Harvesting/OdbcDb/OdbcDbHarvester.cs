/*
 * Builds an ODBC SELECT statement from a query element's auto leaves, a configured table, view or
 * composed statement, optional where, group by and order by text and a caller filter, then runs it
 * and streams rows back. Settings load from and save to XML, and every property setter reports the
 * change through QueryElement.OnUpdateForm. ExecuteReader composes the SQL with QueryString, shows
 * it to the progress callback and passes it to OdbcDbReader. That reader's constructor opens the
 * connection, binds positional parameters through BindParameters and executes the command. Reader
 * ordinals map back to leaves in AutoLeaves order, so the SELECT list and the reader's leaf map
 * must list leaves the same way.
 */
using Marshal.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Xml;

namespace Marshal.Exporting.Harvesting.OdbcDb
{
	public class OdbcDbHarvester : Harvester
	{
		/// <summary>
		/// Seconds passed to OdbcCommand.CommandTimeout; LoadXml also falls back to 30 when the
		/// stored value does not parse.
		/// </summary>
		private int _queryTimeout = 30;
		/// <summary>
		/// Starts as an empty statement, so Status reports a missing table or view until one is set
		/// or loaded.
		/// </summary>
		private ComposedStmt _statement = new ComposedStmt("");
		#region Properties
		private string _connectionString;
		[DisplayName("Connection String")]
		[Category("Database")]
		[Description("ODBC Connection string for the source database")]
		public string ConnectionString
		{
			get { return _connectionString; }
			set
			{ 
				_connectionString = value;
				// Notifies on every assignment, even when the value is unchanged, unlike UserID
				// and Password below.
				QueryElement.OnUpdateForm("OdbcDbHarvester.ConnectionString.Set", QueryElement);
			}
		}

		private string _userID;
		[DisplayName("User ID")]
		[Category("Credentials")]
		[Description("The user id to use for authentication")]
		public string UserID
		{
			get { return _userID; }
			set
			{
				// CompareOrdinal treats two nulls as equal, so the form is only notified when the
				// text really changes.
				if (string.CompareOrdinal(_userID, value) != 0)
				{
					_userID = value;
					QueryElement.OnUpdateForm("OdbcDbHarvester.UserID.Set", QueryElement);
				}
			}
		}

		private string _password;
		[DisplayName("Password")]
		[Category("Credentials")]
		[Description("The password to use for authentication")]
		public string Password
		{
			get { return _password; }
			set
			{
				if (string.CompareOrdinal(_password, value) != 0)
				{
					_password = value;
					QueryElement.OnUpdateForm("OdbcDbHarvester.Password.Set", QueryElement);
				}
			}
		}


		private string _groupBy;
		[DisplayName("Group by")]
		[Category("Database")]
		[Description("Optional group by clause for the sql query")]
		public string GroupBy
		{
			get { return _groupBy; }
			set
			{
				_groupBy = value;
				QueryElement.OnUpdateForm("OdbcDbHarvester.GroupBy.Set", QueryElement);
			}
		}

		private string _orderBy;
		[DisplayName("Order by")]
		[Category("Database")]
		[Description("Optional order by clause for the sql query")]
		public string OrderBy
		{
			get { return _orderBy; }
			set
			{
				_orderBy = value;
				QueryElement.OnUpdateForm("OdbcDbHarvester.OrderBy.Set", QueryElement);
			}
		}

		private string _where;
		[DisplayName("Where")]
		[Category("Database")]
		[Description("Optional where clause for the sql query.")]
		public string Where
		{
			get { return _where; }
			set
			{
				_where = value;
				QueryElement.OnUpdateForm("OdbcDbHarvester.Where.Set", QueryElement);
			}
		}

		[DisplayName("Table or view")]
		[Category("Database")]
		[Description("Name of Table, View or a composed statement")]
		public ComposedStmt ComposedStatement
		{
			get
			{
				return _statement;
			}
			set
			{
				_statement = value;
				QueryElement.OnUpdateForm("OdbcDbHarvester.ComposedStatement.Set", QueryElement);
			}
		}

		[DisplayName("Query Timeout")]
		[Category("Database")]
		[Description("The time in seconds to wait for a command to execute. The default is 30 seconds. A value of zero (0) specifies no limit to the wait time, instead of no wait time, and therefore should be avoided.")]
		public int QueryTimeout
		{
			get { return _queryTimeout; }
			set
			{
				_queryTimeout = value;
				QueryElement.OnUpdateForm("OdbcDbHarvester.QueryTimeout.Set", QueryElement);
			}
		}

		/// <summary>
		/// Hidden from the property grid; the entries are only edited through LoadXml or code.
		/// </summary>
		[Browsable(false)]
		public override Dictionary<string, string> Commands
		{
			get 
			{ 
				return _commands;
			}
			set
			{
				_commands = value;
				QueryElement.OnUpdateForm("OdbcDbHarvester.Commands.Set", QueryElement);
			}
		}
		#endregion

		public OdbcDbHarvester(QueryElement queryElement)
			: base(queryElement)
		{
			Name = "ODBC harvester";
			Description = "The ODBC harvester connects to a database using ODBC, and harvests data accoring to your configuration.";
		}
		
		/// <summary>
		/// The chained constructor sets Name and Description first; LoadXml then assigns each
		/// stored setting through its setter, so each one raises OnUpdateForm.
		/// </summary>
		public OdbcDbHarvester(QueryElement queryElement, XmlNode xmlNode)
			: this(queryElement)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// filterParams is forwarded untouched; BindParameters only uses it for Structure elements.
		/// </summary>
		public override HarvesterReader ExecuteReader(ReportProgress progressCallback, QueryElement element, Dictionary<string, QryData> parentData, string filter, params object[] filterParams)
		{
			string cmdString = this.QueryString(element, filter);

			//  Callback so that we know what the harvester is sending to the database
			if (progressCallback != null)
			{
				progressCallback(0, cmdString);
			}

			return new OdbcDbReader(this, element, parentData, cmdString, filterParams);
		}

		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				// Element names match case-insensitively and unknown children are skipped, so
				// older or extra elements do not stop loading.
				if (string.Compare("ConnectionString", child.LocalName, true) == 0) { ConnectionString = child.InnerText; }
				else if (string.Compare("UserID", child.LocalName, true) == 0) { UserID = child.InnerText; }
				else if (string.Compare("Password", child.LocalName, true) == 0) { Password = Decode(child.InnerText); }
				else if (string.Compare("GroupBy", child.LocalName, true) == 0) { GroupBy = child.InnerText; }
				else if (string.Compare("OrderBy", child.LocalName, true) == 0) { OrderBy = child.InnerText; }
				else if (string.Compare("Where", child.LocalName, true) == 0) { Where = child.InnerText; }
				else if (string.Compare("QueryTimeout", child.LocalName, true) == 0)
				{
					// Any text int.Parse rejects, such as "abc" or an empty element, leaves the
					// default of 30 seconds.
					try
					{
						QueryTimeout = int.Parse(child.InnerText);
					}
					catch (Exception)
					{
						QueryTimeout = 30;
					}
				}
				else if (string.Compare("ComposedStatement", child.LocalName, true) == 0) 
				{
					ComposedStatement = new ComposedStmt(child);
				}
				else if (string.Compare("Commands", child.LocalName, true) == 0)
				{
					// Entries are added to the existing dictionary rather than replacing it, and
					// for a repeated key the first value read is kept, so two Commands with Key
					// "a" keep the first one.
					foreach (XmlNode commandNode in child.ChildNodes)
					{
						string key = "";
						string value = "";

						if (string.Compare("Command", commandNode.LocalName, true) == 0)
						{
							foreach (XmlNode node in commandNode.ChildNodes)
							{
								if (string.Compare("Key", node.LocalName, true) == 0) { key = node.InnerText; }
								else if (string.Compare("Value", node.LocalName, true) == 0) { value = node.InnerText; }
							}

							// A Command is dropped only when both Key and Value are empty; a value
							// with an empty key is stored under the key "".
							if (!string.IsNullOrEmpty(key) || !string.IsNullOrEmpty(value))
							{
								if (!Commands.ContainsKey(key))
								{
									Commands.Add(key, value);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes one element per setting in a fixed order; the composed statement writes its own
		/// element, and the Commands element is written even when it holds no entries.
		/// </summary>
		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "OdbcDbHarvester", "http://schemas.example/Marshal");
			writer.WriteElementString("Marshal", "ConnectionString", "http://schemas.example/Marshal", ConnectionString);
			writer.WriteElementString("Marshal", "UserID", "http://schemas.example/Marshal", UserID);
			writer.WriteElementString("Marshal", "Password", "http://schemas.example/Marshal", Encode(Password));
			writer.WriteElementString("Marshal", "GroupBy", "http://schemas.example/Marshal", GroupBy);
			writer.WriteElementString("Marshal", "OrderBy", "http://schemas.example/Marshal", OrderBy);
			writer.WriteElementString("Marshal", "Where", "http://schemas.example/Marshal", Where);
			writer.WriteElementString("Marshal", "QueryTimeout", "http://schemas.example/Marshal", QueryTimeout.ToString());
			if (ComposedStatement != null)
			{
				ComposedStatement.WriteXml(writer);
			}

			writer.WriteStartElement("Marshal", "Commands", "http://schemas.example/Marshal");
			foreach (KeyValuePair<string, string> pair in Commands)
			{
				writer.WriteStartElement("Marshal", "Command", "http://schemas.example/Marshal");

				writer.WriteElementString("Marshal", "Key", "http://schemas.example/Marshal", pair.Key);
				writer.WriteElementString("Marshal", "Value", "http://schemas.example/Marshal", pair.Value);

				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
		}

		/// <summary>
		/// Generates a string indicating the status of the Harvester.  If an error condition exists, a text description 
		/// of the error condition should be returned;  otherwise, a text string indicating teh current status shoudl be returned.
		/// </summary>
		/// <returns>Test string indicating the current status of the Harvester.</returns>
		public override string Status()
		{
			// Checks run in order, so a missing connection string is reported before a missing
			// statement, and base checks run only when both are present.
			if (string.IsNullOrEmpty(ConnectionString))
			{
				return "You must specify a connection string for you ODBC Harvester";
			}

			if (ComposedStatement == null || string.IsNullOrEmpty(ComposedStatement.Statement()))
			{
				return "You must specify a table, view or composed statement to retrieve data from";
			}

			return base.Status();
		}

		private string GetSelectClause(QueryElement element)
		{
			// Column names come from AutoLeaves in order; leaves Id and Name give "SELECT Id,
			// Name", and no leaves give "SELECT " alone.
			List<string> colNames = new List<string>();
			foreach (Leaf leaf in element.AutoLeaves())
			{
				colNames.Add(leaf.ColumnName);
			}
			return "SELECT " + string.Join(", ", colNames.ToArray());
		}


		private string GetFromClause()
		{
			// With no statement the FROM clause is left out entirely rather than written with
			// empty text.
			if (ComposedStatement == null)
			{
				return "";
			}

			return "FROM " + ComposedStatement.Statement();
		}

		private string GetWhereClause(QueryElement element, string filter)
		{
			// For a Query, each relation node adds one "column = ?" in node order, the same order
			// BindParameters uses to add p1, p2 and so on, because ODBC binds placeholders by
			// position. Nodes OrderId and LineNo with Where "Qty > 0" give "WHERE OrderId = ? AND
			// LineNo = ? AND (Qty > 0)".
			if (element is Query)
			{
				Query query = element as Query;
				List<string> whereClauses = new List<string>();

				foreach (RelationNode node in query.Relation.Nodes)
				{
					whereClauses.Add(node.ColumnName + " = ?");
				}

				if (!string.IsNullOrEmpty(Where))
				{
					// The parentheses keep an OR inside the configured clause or the filter from
					// escaping the surrounding AND.
					whereClauses.Add("(" + Where + ")");
				}

				if (!string.IsNullOrEmpty(filter))
				{
					whereClauses.Add("(" + filter + ")");
				}

				if (whereClauses.Count > 0)
				{
					return "WHERE " + string.Join(" AND ", whereClauses.ToArray());
				}
				else
				{
					return "";
				}
			}
			else if (element is Structure)
			{
				// A Structure has no parent link, so only the configured clause and the filter
				// apply; any "?" in the filter is matched to filterParams by position.
				List<string> whereClauses = new List<string>();

				if (!string.IsNullOrEmpty(Where))
				{
					whereClauses.Add("(" + Where + ")");
				}

				if (!string.IsNullOrEmpty(filter))
				{
					whereClauses.Add("(" + filter + ")");
				}

				if (whereClauses.Count > 0)
				{
					return "WHERE " + string.Join(" AND ", whereClauses.ToArray());
				}
				else
				{
					return "";
				}
			}
			// Any other element type gets no WHERE clause.
			return "";
		}

		public void BindParameters(QueryElement element, Dictionary<string, QryData> parentData, OdbcCommand cmd, params object[] filterParams)
		{
			//  Bind the parameters
			int paramCtr = 0;

			if (element is Query)
			{
				foreach (RelationNode node in ((Query)element).Relation.Nodes)
				{
					paramCtr++;
					// parentData must be keyed by lower-case column name; a missing key makes the
					// dictionary indexer throw KeyNotFoundException.
					QryData data = parentData[node.ParentColumnName.ToLower()];
					cmd.Parameters.Add("p" + paramCtr.ToString(), data.GetOdbcType());
					if (data.GetOdbcType() == OdbcType.DateTime)
					{
						// Sets three fractional-second digits on date-time parameters.
						cmd.Parameters["p" + paramCtr.ToString()].Scale = 3;
					}
					cmd.Parameters["p" + paramCtr.ToString()].Value = data.DBValue;
				}
			}
			else if (filterParams != null && filterParams.Length > 0 && element is Structure)
			{
				foreach (object value in filterParams)
				{
					paramCtr++;
					// Each raw filter value is wrapped in QryData so its ODBC type and database
					// value come from the same conversion used for parent data.
					QryData data = new QryData(value);
					cmd.Parameters.Add("p" + paramCtr.ToString(), data.GetOdbcType());
					if (data.GetOdbcType() == OdbcType.DateTime)
					{
						cmd.Parameters["p" + paramCtr.ToString()].Scale = 3;
					}
					cmd.Parameters["p" + paramCtr.ToString()].Value = data.DBValue;
				}
			}
		}

		public string QueryString(QueryElement element, string filter)
		{
			// Clauses are joined by single spaces, so an empty FROM or WHERE leaves a double
			// space, for example "SELECT Id FROM T  ORDER BY Id".
			List<string> strings = new List<string>();

			strings.Add(this.GetSelectClause(element));
			strings.Add(this.GetFromClause());
			strings.Add(this.GetWhereClause(element, filter));

			if (!string.IsNullOrEmpty(this.GroupBy))
			{
				strings.Add("GROUP BY " + this.GroupBy);
			}
			if (!string.IsNullOrEmpty(this.OrderBy))
			{
				strings.Add("ORDER BY " + this.OrderBy);
			}

			return string.Join(" ", strings.ToArray());
		}

		public override void CopyProperties(Harvester template)
		{
			// From another ODBC harvester only the connection string, timeout and credentials are
			// copied; from a JSON TCP harvester the connection string, clauses and a clone of the
			// statement are copied.
			if (template != null)
			{
				if (template is Marshal.Exporting.Harvesting.OdbcDb.OdbcDbHarvester)
				{
					Marshal.Exporting.Harvesting.OdbcDb.OdbcDbHarvester source = template as Marshal.Exporting.Harvesting.OdbcDb.OdbcDbHarvester;
					this.ConnectionString = source.ConnectionString;
					this.QueryTimeout = source.QueryTimeout;
					this.UserID = source.UserID;
					this.Password = source.Password;
				}
				else if (template is Marshal.Exporting.Harvesting.JsonTcp.JsonTcpHarvester)
				{
					Marshal.Exporting.Harvesting.JsonTcp.JsonTcpHarvester source = template as Marshal.Exporting.Harvesting.JsonTcp.JsonTcpHarvester;
					this.ConnectionString = source.ConnectionString;
					this.Where = source.Where;
					this.OrderBy = source.OrderBy;
					this.GroupBy = source.GroupBy;
					this.ComposedStatement = source.ComposedStatement.Clone();
				}
			}
		}


		public override bool IsEquivalent(Harvester compare)
		{
			if (!(compare is OdbcDbHarvester))
			{
				return false;
			}

			OdbcDbHarvester other = compare as OdbcDbHarvester;

			// Only the connection string is compared, case-sensitively; clauses, credentials and
			// statement do not affect the result.
			return string.Compare(this.ConnectionString, other.ConnectionString) == 0;
		}

		public override string ToString()
		{
			// Non-empty parts are joined by ", "; the statement text is added without a label.
			List<string> strings = new List<string>();

			if (!string.IsNullOrEmpty(Name))
			{
				strings.Add("Name: " + Name);
			}
			if (!string.IsNullOrEmpty(ConnectionString))
			{
				strings.Add("Connection string: " + ConnectionString);
			}
			if (ComposedStatement != null && !string.IsNullOrEmpty(ComposedStatement.Statement()))
			{
				strings.Add(ComposedStatement.Statement());
			}
			if (!string.IsNullOrEmpty(Where))
			{
				strings.Add("Where: " + Where);
			}
			if (!string.IsNullOrEmpty(GroupBy))
			{
				strings.Add("Group by: " + GroupBy);
			}
			if (!string.IsNullOrEmpty(OrderBy))
			{
				strings.Add("Order by: " + OrderBy);
			}
			if (!string.IsNullOrEmpty(base.ToString()))
			{
				strings.Add(base.ToString());
			}

			return string.Join(", ", strings.ToArray());
		}
	}

	/// <summary>
	/// Reads data from the database indicated by the OdbcDbHarvester instance.
	/// </summary>
	public class OdbcDbReader : HarvesterReader
	{
		private OdbcDbHarvester _harvester;
		private QueryElement _el;

		private OdbcConnection _conn = null;
		private OdbcCommand _cmd = null;
		private OdbcDataReader _reader = null;
		/// <summary>
		/// Maps each column ordinal to its leaf, filled in AutoLeaves order so ordinal 0 is the
		/// first column of the SELECT list.
		/// </summary>
		private Dictionary<int, Leaf> _columnIdentifier = new Dictionary<int, Leaf>();

		public OdbcDbReader(OdbcDbHarvester harvester, QueryElement element, Dictionary<string, QryData> parentData, string command, params object[] filterParams)
		{
			this._harvester = harvester;
			this._el = element;

			foreach (Leaf leaf in this._el.AutoLeaves())
			{
				this._columnIdentifier.Add(this._columnIdentifier.Count, leaf);
			}

			OdbcConnectionStringBuilder csBuilder = new OdbcConnectionStringBuilder(harvester.ConnectionString);
			// Credentials are added to the connection string only when non-empty.
			if (!string.IsNullOrEmpty(harvester.UserID))
			{
				csBuilder.Add("uid", harvester.UserID);
			}
			if (!string.IsNullOrEmpty(harvester.Password))
			{
				csBuilder.Add("pwd", harvester.Password);
			}
			
			_conn = new OdbcConnection(csBuilder.ConnectionString);
			this._conn.Open();
			this._cmd = new OdbcCommand(command, this._conn);
			this._cmd.CommandTimeout = harvester.QueryTimeout;

			// The query runs in the constructor, so SQL errors surface when the reader is created;
			// the connection is released before they do, as no reader reaches the caller.
			try
			{
				harvester.BindParameters(element, parentData, this._cmd, filterParams);
				this._reader = this._cmd.ExecuteReader();
			}
			catch (Exception)
			{
				Dispose();
				throw;
			}
		}

		public override int FieldCount
		{
			get
			{
				return this._reader.FieldCount;
			}
		}

		public override bool Read()
		{
			return this._reader.Read();
		}


		/// <summary>
		/// Copies a binary column in chunkSize pieces, moving fieldOffset forward until GetBytes
		/// returns 0; a 5000-byte value with 2048-byte chunks reads 2048, 2048, 904, then 0.
		/// </summary>
		protected Object GetBytes(OdbcDataReader reader, int columnOrdinal, int chunkSize = 2048)
		{
			try
			{
				// Reset the starting byte for the new BLOB.
				byte[] buffer = new byte[chunkSize];
				long bytesRead;
				long fieldOffset = 0;
				
				//  Create a stream to hold the data
				using (MemoryStream stream = new MemoryStream())
				{

					// Read bytes into the current BLOB and write them to the stream
					while ((bytesRead = reader.GetBytes(columnOrdinal, fieldOffset, buffer, 0, buffer.Length)) > 0)
					{
						stream.Write(buffer, 0, (int)bytesRead);
						fieldOffset += bytesRead;
					}

					//  Return the bytes
					return stream.ToArray();
				}
			}
			catch(Exception ex)
			{
				// A failed read on a NULL column yields DBNull.Value; any other failure is thrown
				// again.
				if (reader.IsDBNull(columnOrdinal))
				{
					return DBNull.Value;
				}
				else
				{
					throw ex;
				}
			}
		}

		public override object GetValue(int i)
		{
			// Takes the chunked binary path when the provider reports byte[] or the matching leaf
			// is declared Blob, which relies on ordinal i matching the leaf at that index.
			if (this._reader.GetFieldType(i) == typeof(byte[]) || this._columnIdentifier[i].DataType == LeafDataType.Blob)
			{
				return this.GetBytes(_reader, i, 2048);
			}
			else
			{
				return _reader.GetValue(i);
			}
		}

		public override int GetValues(object[] values)
		{
			// Fills exactly values.Length slots, so the array must not be longer than the column
			// count; the return value is the reader's column count either way.
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = this.GetValue(i);
			}
			return this._reader.FieldCount;
		}

		public override void Dispose()
		{
			// Releases the reader, then the command, then the connection, nulling each so a second
			// Dispose does nothing; the constructor's catch depends on that.
			if (this._reader != null)
			{
				this._reader.Close();
				this._reader.Dispose();
				this._reader = null;
			}

			if (_cmd != null)
			{
				_cmd.Dispose();
				_cmd = null;
			}

			if (this._conn != null)
			{
				// Close is only called on an open connection, and Dispose runs in either state.
				if (this._conn.State == ConnectionState.Open)
				{
					this._conn.Close();
				}
				this._conn.Dispose();
				this._conn = null;
			}
		}
	}
}
