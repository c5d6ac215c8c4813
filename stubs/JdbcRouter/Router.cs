// Stand-in for the Marshal JDBC Router, which can't be had: it answers JsonTcpHarvester's line
// protocol on 127.0.0.1 by running each request's statements through ODBC instead of JDBC.
// Request (one line): {"connectionstring", "user", "password", "forname", "statements": [{"statement",
// "parameters": [{"type": SqlType name, "value"}], "result": {"mode": "ordinal"}, "metadata"}]}.
// Answer per statement: {"columns": [{"columnname", "columntype": SqlType value}]}, one
// {"result": {"1": .., "2": ..}} line per row, then an empty line; a failure is sent as {"err": ..},
// server notices ride on the next row as "info". The connection string is an ODBC one (it takes the
// place of the JDBC URL; "forname", the JDBC driver class, has no use here).
// Usage: mono JdbcRouter.exe <port> [<ODBC connection string used when a request carries none>]
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JdbcRouter
{
	// The column types by their java.sql.Types values, as Marshal's SqlType names them.
	enum SqlType
	{
		Undefined = 0, Bit = -7, Boolean = 16, SmallInt = 5, Integer = 4, BigInt = -5, Float = 6, Real = 7,
		Double = 8, Numeric = 2, Decimal = 3, VarChar = 12, Date = 91, Time = 92, Timestamp = 93,
		Binary = -2, VarBinary = -3, LongVarBinary = -4
	}

	static class Router
	{
		static string _defaultConnectionString;

		static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: JdbcRouter.exe <port> [<ODBC connection string>]");
				Environment.Exit(2);
			}
			if (args.Length > 1) _defaultConnectionString = args[1];
			TcpListener listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[0]));
			listener.Start();
			Console.WriteLine("JdbcRouter listening on 127.0.0.1:" + args[0]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		// Answers each request line of a connection; empty lines (the harvester's end-of-rows) are skipped.
		static void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
			using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
			{
				writer.NewLine = "\n";
				try
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						if (line.Trim().Length == 0) continue;
						Answer(line, writer);
						writer.Flush();
					}
				}
				catch (IOException) { }
			}
		}

		static void Answer(string line, StreamWriter writer)
		{
			JObject request;
			try
			{
				request = JsonConvert.DeserializeObject<JObject>(line, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
			}
			catch (Exception ex)
			{
				Send(writer, new JObject(new JProperty("err", ex.Message)));
				return;
			}
			string cs = (string)request["connectionstring"] ?? _defaultConnectionString;
			if (request["user"] != null) cs = cs.TrimEnd(';') + ";Uid=" + (string)request["user"];
			if (request["password"] != null) cs = cs.TrimEnd(';') + ";Pwd=" + (string)request["password"];
			List<string> notices = new List<string>();
			try
			{
				using (OdbcConnection connection = new OdbcConnection(cs))
				{
					connection.InfoMessage += (s, e) => notices.Add(e.Message);
					connection.Open();
					foreach (JObject statement in (JArray)request["statements"] ?? new JArray())
					{
						Run(connection, statement, writer, notices);
					}
				}
			}
			catch (Exception ex)
			{
				Send(writer, new JObject(new JProperty("err", ex.Message)));
			}
		}

		static void Run(OdbcConnection connection, JObject statement, StreamWriter writer, List<string> notices)
		{
			using (OdbcCommand command = new OdbcCommand((string)statement["statement"], connection))
			{
				foreach (JObject p in (JArray)statement["parameters"] ?? new JArray())
				{
					command.Parameters.Add(new OdbcParameter { Value = ParameterValue((string)p["type"], (string)p["value"]) });
				}
				using (OdbcDataReader reader = command.ExecuteReader())
				{
					SqlType[] types = new SqlType[reader.FieldCount];
					JArray columns = new JArray();
					for (int i = 0; i < reader.FieldCount; i++)
					{
						types[i] = ColumnType(reader.GetFieldType(i), reader.GetDataTypeName(i));
						columns.Add(new JObject(new JProperty("columnname", reader.GetName(i)), new JProperty("columntype", (int)types[i])));
					}
					Send(writer, new JObject(new JProperty("columns", columns)));
					while (reader.Read())
					{
						JObject result = new JObject();
						for (int i = 0; i < types.Length; i++)
						{
							result.Add((i + 1).ToString(), reader.IsDBNull(i) ? JValue.CreateNull() : ColumnValue(types[i], reader.GetValue(i)));
						}
						JObject row = new JObject(new JProperty("result", result));
						if (notices.Count > 0) row.Add("info", String.Join("\n", notices));
						notices.Clear();
						Send(writer, row);
					}
				}
				writer.WriteLine();
			}
		}

		static SqlType ColumnType(Type type, string typeName)
		{
			// psqlodbc hands booleans over as "1"/"0" text unless BoolsAsChar=0.
			if (type == typeof(bool) || typeName == "bool") return SqlType.Boolean;
			if (type == typeof(short) || type == typeof(byte) || type == typeof(sbyte)) return SqlType.SmallInt;
			if (type == typeof(int)) return SqlType.Integer;
			if (type == typeof(long)) return SqlType.BigInt;
			if (type == typeof(decimal)) return SqlType.Numeric;
			if (type == typeof(float)) return SqlType.Real;
			if (type == typeof(double)) return SqlType.Double;
			if (type == typeof(DateTime)) return typeName == "date" ? SqlType.Date : SqlType.Timestamp;
			if (type == typeof(TimeSpan)) return SqlType.Time;
			if (type == typeof(byte[])) return SqlType.Binary;
			return SqlType.VarChar;
		}

		// Values in the form JsonTcpReader.GetValue parses: numbers with '.', dates as text, binaries as base64.
		static JToken ColumnValue(SqlType type, object value)
		{
			switch (type)
			{
				case SqlType.Boolean:
					return value is string ? (string)value == "1" || String.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(value);
				case SqlType.SmallInt:
				case SqlType.Integer:
				case SqlType.BigInt:
					return Convert.ToInt64(value);
				case SqlType.Real:
				case SqlType.Double:
					return Convert.ToDouble(value);
				case SqlType.Numeric:
					return ((decimal)value).ToString(CultureInfo.InvariantCulture);
				case SqlType.Date:
					return ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				case SqlType.Timestamp:
					return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
				case SqlType.Time:
					return new DateTime(((TimeSpan)value).Ticks).ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
				case SqlType.Binary:
					return Convert.ToBase64String((byte[])value);
				default:
					return Convert.ToString(value, CultureInfo.InvariantCulture);
			}
		}

		// Parameters arrive as text with the SqlType name of the parent value.
		static object ParameterValue(string type, string value)
		{
			if (value == null) return DBNull.Value;
			SqlType t;
			if (!Enum.TryParse(type, true, out t)) return value;
			switch (t)
			{
				case SqlType.Bit:
				case SqlType.Boolean:
					return value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
				case SqlType.SmallInt:
				case SqlType.Integer:
				case SqlType.BigInt:
					return Int64.Parse(value, CultureInfo.InvariantCulture);
				case SqlType.Numeric:
				case SqlType.Decimal:
					return Decimal.Parse(value, CultureInfo.InvariantCulture);
				case SqlType.Float:
				case SqlType.Real:
				case SqlType.Double:
					return Double.Parse(value, CultureInfo.InvariantCulture);
				case SqlType.Date:
				case SqlType.Timestamp:
					return DateTime.Parse(value, CultureInfo.InvariantCulture);
				case SqlType.Time:
					return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
				case SqlType.Binary:
				case SqlType.VarBinary:
				case SqlType.LongVarBinary:
					return Convert.FromBase64String(value);
				default:
					return value;
			}
		}

		static void Send(StreamWriter writer, JObject line)
		{
			writer.WriteLine(line.ToString(Formatting.None));
		}
	}
}
