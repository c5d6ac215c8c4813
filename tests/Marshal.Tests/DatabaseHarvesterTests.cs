/*
 * Reads rows through three harvesters against live sources. OdbcDb runs SQL on the test database,
 * JsonTcp reaches the same database through a router process over TCP, and Directory reads a local
 * LDAP server. DatabaseSources is an xUnit class fixture, built once before the class's tests and
 * disposed after them. It starts the LDAP server by script, starts the router and waits until the
 * router accepts connections. Each test builds a query tree with NewQuery, walks the parent rows
 * and reads each child's rows with the parent row as parent data, and SQL tests create tables with
 * a random suffix that they drop in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Marshal.Exporting;
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Harvesting.Directory;
using Marshal.Exporting.Harvesting.JsonTcp;
using Marshal.Exporting.Harvesting.OdbcDb;
using Marshal.Model;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// The sources the database harvesters read here: the private slapd (Data/Ldap/start.sh) and the
	/// JDBC router stand-in on a free port, run against the test database. The router is stopped
	/// on Dispose.
	/// </summary>
	public sealed class DatabaseSources : IDisposable
	{
		/// <summary>
		/// The port is picked before the router starts and is passed to it on its command line.
		/// </summary>
		public readonly int RouterPort = FreePort();
		readonly Process _router;

		public DatabaseSources()
		{
			using (Process slapd = Process.Start("bash", "\"" + WebHost.Root + "/tests/Marshal.Tests/Data/Ldap/start.sh\""))
			{
				slapd.WaitForExit();
				// A failing start script makes the fixture, and so every test in the class, fail
				// at once.
				if (slapd.ExitCode != 0) throw new InvalidOperationException("slapd did not start");
			}
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + WebHost.Root + "/stubs/JdbcRouter/bin/Debug/net48/JdbcRouter.exe\" " + RouterPort + " \"" + TestDatabase.ConnectionString + "\"") { UseShellExecute = false };
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			_router = Process.Start(psi);
			// Tries to connect every 200 ms, and a successful connect leaves the loop through
			// break. The exception filter lets the SocketException through after 100 tries, about
			// 20 seconds, or as soon as the router has exited.
			for (int i = 0; ; i++)
			{
				try { using (new TcpClient("127.0.0.1", RouterPort)) break; }
				catch (SocketException) when (i < 100 && !_router.HasExited) { Thread.Sleep(200); }
			}
		}

		/// <summary>
		/// A port nothing listens on (until someone takes it).
		/// </summary>
		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			// Kills the router only while it still runs; the process handle is freed either way.
			if (!_router.HasExited) _router.Kill();
			_router.Dispose();
		}
	}

	/// <summary>
	/// The OdbcDb, JsonTcp and Directory harvesters on real sources, read the way Export reads them:
	/// through Connector or, for a Flush query, FlushConnector, a child query taking the parent row
	/// as its parent data, and errors handled as the query's HarvestErrorHandling says.
	/// </summary>
	public class DatabaseHarvesterTests : IClassFixture<DatabaseSources>, IDisposable
	{
		/// <summary>
		/// The base DN the test entries live under on the local LDAP server.
		/// </summary>
		const string LdapPath = "LDAP://127.0.0.1:3389/dc=marshal,dc=test";
		readonly DatabaseSources _sources;
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own empty spool folder,
		/// which Dispose deletes.
		/// </summary>
		readonly string _spool = Path.Combine(Path.GetTempPath(), "hv1-spool-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Collects what the row reader reports, such as the statement and the error when a query's
		/// errors are set to Continue; tests clear it before checking.
		/// </summary>
		readonly List<string> _messages = new List<string>();

		public DatabaseHarvesterTests(DatabaseSources sources)
		{
			_sources = sources;
			System.IO.Directory.CreateDirectory(_spool);
		}

		public void Dispose()
		{
			System.IO.Directory.Delete(_spool, true);
		}

		static Query NewQuery(string name, Query parent, params string[] columns)
		{
			// Leaves get the element names c0, c1 and so on and read the given columns. A given
			// parent takes the new query as its child.
			Query query = new Query { XmlElement = name };
			foreach (string column in columns)
			{
				query.Add(new Leaf { XmlElement = "c" + query.Leaves.Count, ColumnName = column });
			}
			parent?.Add(query);
			return query;
		}

		/// <summary>
		/// As Export.ReadRows: the connector the execution mode calls for, its rows in order.
		/// </summary>
		List<Dictionary<string, QryData>> Rows(QueryElement el, Dictionary<string, QryData> parentData, string filter = null)
		{
			// Uses the shared reader from SourceHarvesterTests with this test's message list and
			// spool folder.
			return SourceHarvesterTests.Rows(el, parentData, _messages, filter, _spool);
		}

		static object[] Values(Dictionary<string, QryData> row, params string[] keys)
		{
			// Rows are keyed by the column name in lower case, so "COUNT(*)" is read as "count(*)"
			// and "entryDN" as "entrydn".
			return keys.Select(k => row[k].Value).ToArray();
		}

		/// <summary>
		/// Customers (one without a country, one left out by Where, one by the filter) and their
		/// orders, in tables of this test's own.
		/// </summary>
		static string CreateShop()
		{
			// Eight hex digits of a new Guid make this test's table names unique in the shared
			// database.
			string s = Guid.NewGuid().ToString("N").Substring(0, 8);
			TestDatabase.Execute(
				"CREATE TABLE hv1_country_" + s + " (code varchar(2), country_name varchar(30))",
				"CREATE TABLE hv1_cust_" + s + " (cust_id int, cust_name varchar(30), country varchar(2), vip boolean, logo bytea)",
				"CREATE TABLE hv1_order_" + s + " (order_id int, cust_id int, amount numeric(8,2), placed timestamp)",
				"INSERT INTO hv1_country_" + s + " VALUES ('SE', 'Sweden'), ('NO', 'Norway')",
				"INSERT INTO hv1_cust_" + s + " VALUES (1, 'Alfa', 'SE', true, decode(repeat('00ff', 1500), 'hex')), (2, 'Beta', 'NO', false, NULL), (3, 'Gamma', NULL, false, NULL), (4, 'Delta', 'SE', true, NULL), (5, 'Epsilon', 'NO', false, NULL)",
				"INSERT INTO hv1_order_" + s + " VALUES (10, 1, 5.50, '2024-03-01 10:00:00'), (11, 1, 4.50, '2024-03-02 11:30:00'), (12, 2, 7.25, '2024-04-01 09:15:00'), (13, 4, 1.00, '2024-05-01 12:00:00'), (14, 3, 2.00, '2024-06-01 08:00:00')");
			return s;
		}

		static void DropShop(string s)
		{
			TestDatabase.Execute("DROP TABLE IF EXISTS hv1_country_" + s, "DROP TABLE IF EXISTS hv1_cust_" + s, "DROP TABLE IF EXISTS hv1_order_" + s);
		}

		[Fact]
		public void OdbcDb_RunsComposedSelectAndBindsParentValuesForChild()
		{
			string s = CreateShop();
			try
			{
				Query customers = NewQuery("Customer", null, "cust_id", "cust_name", "country_name", "logo");
				OdbcDbHarvester h = (OdbcDbHarvester)customers.Harvester;
				h.ConnectionString = TestDatabase.ConnectionString;
				h.ComposedStatement = new ComposedStmt("hv1_cust_" + s);
				// A left outer join to the countries keeps the customer without a country, with a
				// null country_name.
				h.ComposedStatement.Joins.Add(new ComposedStmt.Join(h.ComposedStatement, "hv1_country_" + s, "hv1_country_" + s + ".code = hv1_cust_" + s + ".country", EJoinType.LeftOuter));
				h.Where = "cust_name <> 'Delta'";
				h.OrderBy = "cust_name DESC";

				Query totals = NewQuery("Totals", customers, "cust_id", "COUNT(*)", "SUM(amount)");
				totals.ExecutionMode = EExecutionMode.Flush;
				// Each customer row binds its cust_id to the Totals query, which runs in Flush
				// mode grouped by cust_id.
				totals.Relation.Nodes.Add(new RelationNode("cust_id", "cust_id"));
				OdbcDbHarvester th = (OdbcDbHarvester)totals.Harvester;
				th.ConnectionString = TestDatabase.ConnectionString;
				th.ComposedStatement = new ComposedStmt("hv1_order_" + s);
				th.GroupBy = "cust_id";

				List<object[]> seen = new List<object[]>();
				// Where drops Delta, the filter drops cust_id 2, and rows are ordered by name
				// descending: Gamma, Epsilon, Alfa. Gamma has one order of 2.00. Epsilon has none,
				// so it gets no Totals row. Alfa has two orders, 5.50 + 4.50 = 10.00.
				foreach (Dictionary<string, QryData> row in Rows(customers, new Dictionary<string, QryData>(), "cust_id <> 2"))
				{
					seen.Add(Values(row, "cust_id", "cust_name", "country_name", "logo"));
					foreach (Dictionary<string, QryData> total in Rows(totals, row))
					{
						seen.Add(Values(total, "cust_id", "count(*)", "sum(amount)"));
					}
				}

				// COUNT comes back as a long and SUM as a decimal. The logo is 1500 copies of the
				// bytes 0 and 255, 3000 bytes in all, and DBNull where the column is null.
				Assert.Equal(new[]
				{
					new object[] { 3, "Gamma", DBNull.Value, DBNull.Value }, new object[] { 3, 1L, 2.00m },
					new object[] { 5, "Epsilon", "Norway", DBNull.Value },
					new object[] { 1, "Alfa", "Sweden", Enumerable.Repeat(new byte[] { 0, 255 }, 1500).SelectMany(b => b).ToArray() }, new object[] { 1, 2L, 10.00m },
				}, seen);
				// The spool files of the Flush query are gone once its connector is disposed.
				Assert.Empty(System.IO.Directory.GetFiles(_spool));
			}
			finally
			{
				DropShop(s);
			}
		}

		[Theory]
		[InlineData(EExecutionMode.Static)]
		[InlineData(EExecutionMode.Flush)]
		public void OdbcDb_WrongColumnThrowsOrIsReportedAsTheErrorHandlingSays(EExecutionMode mode)
		{
			Query query = NewQuery("Schema", null, "nspname", "no_such_column");
			query.ExecutionMode = mode;
			OdbcDbHarvester h = (OdbcDbHarvester)query.Harvester;
			h.ConnectionString = TestDatabase.ConnectionString;
			h.ComposedStatement = new ComposedStmt("pg_namespace");

			// By default a bad column makes reading throw with the column name in the message, in
			// Static and Flush mode alike.
			Exception ex = Assert.ThrowsAny<Exception>(() => Rows(query, new Dictionary<string, QryData>()));
			Assert.Contains("no_such_column", ex.Message);

			// With Continue the query yields no rows. The first message is the composed SELECT,
			// trailing whitespace aside, and the second is the error.
			query.HarvestErrorHandling = EHarvestErrorHandling.Continue;
			_messages.Clear();
			Assert.Empty(Rows(query, new Dictionary<string, QryData>()));
			Assert.Equal("SELECT nspname, no_such_column FROM pg_namespace", _messages[0].TrimEnd());
			Assert.Contains("no_such_column", _messages[1]);
		}

		JsonTcpHarvester Router(Query query, string table)
		{
			// Replaces the query's own harvester with one that sends the statement to the router
			// on the fixture's port.
			JsonTcpHarvester h = new JsonTcpHarvester(query)
			{
				Host = "127.0.0.1",
				Port = _sources.RouterPort,
				ConnectionString = TestDatabase.ConnectionString,
				ComposedStatement = new ComposedStmt(table),
			};
			query.Harvester = h;
			return h;
		}

		[Fact]
		public void JsonTcp_RouterAnswersRowsWithTheirTypesAndChildTakesParentValues()
		{
			string s = CreateShop();
			try
			{
				Query customers = NewQuery("Customer", null, "cust_id", "cust_name", "vip");
				JsonTcpHarvester h = Router(customers, "hv1_cust_" + s);
				// Where drops the customer without a country (3) and the filter drops 4, so
				// ordering by cust_id leaves 1, 2 and 5.
				h.Where = "country IS NOT NULL";
				h.OrderBy = "cust_id";

				Query orders = NewQuery("Order", customers, "order_id", "amount", "placed");
				orders.ExecutionMode = EExecutionMode.Flush;
				orders.Relation.Nodes.Add(new RelationNode("cust_id", "cust_id"));
				Router(orders, "hv1_order_" + s).OrderBy = "order_id";

				List<object[]> seen = new List<object[]>();
				foreach (Dictionary<string, QryData> row in Rows(customers, new Dictionary<string, QryData>(), "cust_id <> 4"))
				{
					seen.Add(Values(row, "cust_id", "cust_name", "vip"));
					foreach (Dictionary<string, QryData> order in Rows(orders, row))
					{
						seen.Add(Values(order, "order_id", "amount", "placed"));
					}
				}

				// Over the router, amount arrives as a double rather than the decimal OdbcDb
				// gives, placed as a DateTime and vip as a bool. Epsilon has no orders.
				Assert.Equal(new[]
				{
					new object[] { 1, "Alfa", true },
					new object[] { 10, 5.5, new DateTime(2024, 3, 1, 10, 0, 0) },
					new object[] { 11, 4.5, new DateTime(2024, 3, 2, 11, 30, 0) },
					new object[] { 2, "Beta", false },
					new object[] { 12, 7.25, new DateTime(2024, 4, 1, 9, 15, 0) },
					new object[] { 5, "Epsilon", false },
				}, seen);
				Assert.Empty(System.IO.Directory.GetFiles(_spool));
			}
			finally
			{
				DropShop(s);
			}
		}

		[Fact]
		public void JsonTcp_RouterErrorThrowsAndUnreachableRouterIsReported()
		{
			Query query = NewQuery("Schema", null, "nspname", "no_such_column");
			Router(query, "pg_namespace");
			Exception ex = Assert.ThrowsAny<Exception>(() => Rows(query, new Dictionary<string, QryData>()));
			Assert.Contains("no_such_column", ex.Message);

			query = NewQuery("Schema", null, "nspname");
			// Nothing listens on this port. With Continue, the messages are the statement and the
			// text of a refused connection.
			Router(query, "pg_namespace").Port = DatabaseSources.FreePort();
			query.HarvestErrorHandling = EHarvestErrorHandling.Continue;
			_messages.Clear();
			Assert.Empty(Rows(query, new Dictionary<string, QryData>()));
			Assert.Equal(new[] { "SELECT nspname FROM pg_namespace", new SocketException((int)SocketError.ConnectionRefused).Message }, _messages.Select(m => m.TrimEnd()));
		}

		static DirectoryHarvester Ldap(Query query, string path, string filter)
		{
			DirectoryHarvester h = new DirectoryHarvester(query) { Path = path, Filter = filter };
			query.Harvester = h;
			return h;
		}

		[Fact]
		public void Directory_ReadsPeopleAndChildrenTakeParentValuesByRelationAndPattern()
		{
			Query people = NewQuery("Person", null, "uid", "cn", "entryDN", "manager");
			Ldap(people, LdapPath, "&(objectClass=inetOrgPerson)(" + DirectoryHarvester.FilterTag + ")");
			Query reports = NewQuery("Report", people, "cn", "mail");
			// A report is a person whose manager attribute holds the parent person's entryDN.
			// Their several mail values are joined with "; ".
			reports.Relation.Nodes.Add(new RelationNode("manager", "entryDN"));
			Ldap(reports, LdapPath, "objectClass=inetOrgPerson").ArrayDelimiter = "; ";
			Query boss = NewQuery("Boss", people, "cn");
			// "<parent.manager>" takes the parent row's manager value. A person without a manager
			// gets no boss row, hence the empty parentheses.
			Ldap(boss, LdapPath, "entryDN=<parent.manager>");

			Dictionary<string, string> seen = new Dictionary<string, string>();
			foreach (Dictionary<string, QryData> row in Rows(people, new Dictionary<string, QryData>(), "ou=People"))
			{
				// The entry DN, read under its lower-case key, is built from the uid under
				// ou=People.
				Assert.Equal("uid=" + row["uid"].Value + ",ou=People,dc=marshal,dc=test", row["entrydn"].Value);
				seen[(string)row["uid"].Value] = row["cn"].Value + " (" + string.Join("", Rows(boss, row).Select(r => r["cn"].Value)) + "): " +
					string.Join(" | ", Rows(reports, row).Select(r => r["cn"].Value + " <" + r["mail"].Value + ">").OrderBy(x => x));
			}

			// Reports are sorted before joining, so their order does not matter. A name in
			// non-ASCII letters must come back intact.
			Assert.Equal(new Dictionary<string, string>
			{
				{ "ann", "Ann Archer (): Bob Baker <bob@marshal.test; robert.baker@marshal.test> | Cleo Carter <cleo@marshal.test>" },
				{ "bob", "Bob Baker (Ann Archer): " },
				{ "cleo", "Cleo Carter (Ann Archer): " },
				{ "orjan", "\u00d6rjan \u00c5berg (): " },
			}, seen);
		}

		[Fact]
		public void Directory_UnreachableServerThrowsOrIsReportedAsTheErrorHandlingSays()
		{
			Query query = NewQuery("Person", null, "cn");
			// Nothing listens on this port, so the connection fails.
			Ldap(query, "LDAP://127.0.0.1:" + DatabaseSources.FreePort() + "/dc=marshal,dc=test", "objectClass=inetOrgPerson");
			// Mono's System.DirectoryServices speaks LDAP through Novell.Directory.Ldap.
			Exception ex = Assert.ThrowsAny<Exception>(() => Rows(query, new Dictionary<string, QryData>()));
			Assert.Equal("Connect Error", ex.Message);

			// With Continue no rows come back, and the connect error is the last message reported.
			query.HarvestErrorHandling = EHarvestErrorHandling.Continue;
			_messages.Clear();
			Assert.Empty(Rows(query, new Dictionary<string, QryData>()));
			Assert.Equal("Connect Error", _messages.Last());
		}
	}
}
