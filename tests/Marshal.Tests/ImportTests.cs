/*
 * Tests the import path that turns exported XML back into database rows. A Query tree is built in
 * code, SQL statements with bound elements are attached to its queries, and an ImportStructure
 * loaded from an XML string walks the elements and runs each statement over ODBC against the test
 * database. Load passes the built tree in through the query-creation callback, Statement and Bind
 * attach the SQL, and Rows reads a table back as one string to compare. Each database test creates
 * its tables first and drops them in finally. ImportRunTests writes the local repository, so it
 * sits in the LocalRepository collection and is not run in parallel with the other tests that
 * write it.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using Marshal.Importing;
using Marshal.Model;
using Marshal.Parsing;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// The import below the licence check: an ImportStructure without a Structure, whose NewImportQuery
	/// callback puts a Query tree built here at the top, runs its statements against the test database.
	/// </summary>
	public class ImportTests
	{
		/// <summary>
		/// Namespace URI shared by the built tree and every XML string below; the tree binds the
		/// prefix p to it, and the XML and the XPath bindings use p as well.
		/// </summary>
		const string Ns = "http://imp.test/orders";

		/// <summary>
		/// Orders > Order (attribute No, Customer, Note in a file beside the xml, Logo in Base64) > Lines > Line (Product, Qty).
		/// </summary>
		static Query Orders(out Query order, out Query line)
		{
			Query orders = new Query { XmlElement = "Orders" };
			// The query gets this URI as its own namespace, and the prefix is also registered in
			// its namespace manager so that prefixed names such as p:Customer can be resolved
			// against the tree.
			orders.Namespace = new Namespace(Ns, "p");
			orders.NamespaceManager.Add(Ns, "p");
			order = new Query { XmlElement = "Order" };
			orders.Add(order);
			// An Int attribute: the XML gives No='1' and No='2', and these come back as the
			// integers 1 and 2 in imp_orders.no.
			order.Add(new Leaf { XmlElement = "No", DataType = LeafDataType.Int, XmlType = LeafXmlType.Attribute });
			order.Add(new Leaf { XmlElement = "Customer" });
			// With SaveAsFileParser the XML holds only a file name, and the import stores that
			// file's text in the column. The column name "note" is also the row key that SaveFile
			// reads below.
			Leaf note = new Leaf { XmlElement = "Note", ColumnName = "note" };
			note.Parser = new SaveAsFileParser(note);
			order.Add(note);
			// A Blob read through EmbedBase64Parser: the element's Base64 text is stored as bytes,
			// and the test asserts those bytes as hex in the logo column.
			Leaf logo = new Leaf { XmlElement = "Logo", DataType = LeafDataType.Blob };
			logo.Parser = new EmbedBase64Parser(logo);
			order.Add(logo);
			// Lines is a placeholder between Order and Line. Line's ParentVariable binding still
			// finds Order's result, so the parent lookup passes through the placeholder.
			PlaceHolder lines = new PlaceHolder { XmlElement = "Lines" };
			order.Add(lines);
			line = new Query { XmlElement = "Line" };
			lines.Add(line);
			line.Add(new Leaf { XmlElement = "Product" });
			line.Add(new Leaf { XmlElement = "Qty", DataType = LeafDataType.Int });
			return orders;
		}

		/// <summary>
		/// Bound elements fill the statement's ? marks in the order given. The statement is
		/// returned so that callers can add results or change bindings later; the tree holds the
		/// same object, so such changes reach the next Load.
		/// </summary>
		static ImportStatement Statement(QueryElement query, string sql, params ImportBoundElement[] bound)
		{
			ImportStatement statement = new ImportStatement(TestDatabase.ConnectionString) { Statement = sql };
			statement.BoundElements.AddRange(bound);
			query.ImportRules.Statements.Add(statement);
			return statement;
		}

		static ImportBoundElement Bind(eSource source, string element)
		{
			return new ImportBoundElement(source, element);
		}

		/// <summary>
		/// xmlPath may be null, in which case the import works from the document alone. The FileMD5
		/// variable and the note file beside the XML both need a real path.
		/// </summary>
		static ImportStructure Load(Query top, string xml, string xmlPath)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			// When the callback gets no query for an element, the tree built by the test is used,
			// so a model is available without any Structure.
			return new ImportStructure(null, doc.DocumentElement, xmlPath, (s, n, q, p) => new ImportQuery(s, n, q ?? top, p));
		}

		/// <summary>
		/// The rows of a query as "a|b;c|d", binaries as hex, nulls as "null".
		/// </summary>
		static string Rows(string sql)
		{
			List<string> rows = new List<string>();
			using (OdbcConnection connection = new OdbcConnection(TestDatabase.ConnectionString))
			{
				connection.Open();
				using (OdbcDataReader reader = new OdbcCommand(sql, connection).ExecuteReader())
				{
					while (reader.Read())
					{
						string[] fields = new string[reader.FieldCount];
						for (int i = 0; i < reader.FieldCount; i++)
						{
							object value = reader[i];
							// A DBNull becomes "null", a byte array becomes hyphenated hex (e.g.
							// bytes 0 and 255 give "00-FF"), and any other value uses ToString.
							// Example: the rows (1, ACME) and (2, null) give "1|ACME;2|null".
							fields[i] = value is DBNull ? "null" : value is byte[] ? BitConverter.ToString((byte[])value) : value.ToString();
						}
						rows.Add(string.Join("|", fields));
					}
				}
			}
			// Row order comes only from the SQL, so every caller's query has an ORDER BY to keep
			// the string stable.
			return string.Join(";", rows);
		}

		[Fact]
		public void SavesEachOrderAndFeedsItsNewIdToTheStatementsOfItsLines()
		{
			// Unique temp folder holding the XML and the note file; it is deleted in finally.
			string dir = Path.Combine(Path.GetTempPath(), "imp-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			// imp_lines references imp_orders, so imp_lines is dropped first and imp_orders is
			// created first.
			TestDatabase.Execute("DROP TABLE IF EXISTS imp_lines", "DROP TABLE IF EXISTS imp_orders",
				"CREATE TABLE imp_orders (id serial PRIMARY KEY, no int, customer varchar(50), note text, logo bytea, md5 varchar(32))",
				"CREATE TABLE imp_lines (order_id int REFERENCES imp_orders (id), product varchar(50), qty int)");
			try
			{
				Query order, line;
				Query orders = Orders(out order, out line);
				// RETURNING id, together with the BoundResult "orderid", keeps each new order's id
				// as a variable that its Line statements can read. FileMD5 is a global variable
				// that the import fills from the XML file.
				Statement(order, "INSERT INTO imp_orders (no, customer, note, logo, md5) VALUES (?, ?, ?, ?, ?) RETURNING id",
					Bind(eSource.This, "No"), Bind(eSource.This, "Customer"), Bind(eSource.This, "Note"), Bind(eSource.This, "Logo"),
					Bind(eSource.GlobalVariable, "FileMD5")).BoundResults.Add(new ImportBoundResult("orderid"));
				// The parent variable is the orderid of the enclosing Order, so each line is
				// inserted with its own order's id.
				Statement(line, "INSERT INTO imp_lines (order_id, product, qty) VALUES (?, ?, ?)",
					Bind(eSource.ParentVariable, "orderid"), Bind(eSource.This, "Product"), Bind(eSource.This, "Qty"));

				// The note's file is written beside the xml by the export's own file processor; the xml holds its name.
				string noteFile = (order.FindLeafByName("Note").Parser as FileParser).SaveFile(new Dictionary<string, QryData> { { "note", new QryData("Grüße aus Köln") } }, dir);
				string xmlPath = Path.Combine(dir, "orders.xml");
				// The second order has a nil Customer and no Note or Logo, and all three columns
				// are expected to come back as NULL. The first order has two lines and the second
				// one.
				string xml = "<p:Orders xmlns:p='" + Ns + "' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" +
					"<p:Order No='1'><p:Customer>ACME</p:Customer><p:Note>" + noteFile + "</p:Note><p:Logo>AAEC/w==</p:Logo><p:Lines>" +
					"<p:Line><p:Product>Bolt</p:Product><p:Qty>3</p:Qty></p:Line><p:Line><p:Product>Nut</p:Product><p:Qty>5</p:Qty></p:Line></p:Lines></p:Order>" +
					"<p:Order No='2'><p:Customer xsi:nil='true'/><p:Lines><p:Line><p:Product>Washer</p:Product><p:Qty>7</p:Qty></p:Line></p:Lines></p:Order></p:Orders>";
				// The file must exist on disk: the import hashes it for FileMD5 and finds the note
				// file beside it.
				File.WriteAllText(xmlPath, xml);
				// The hash is taken over the bytes actually written, as uppercase hex without
				// hyphens, matching the form the import stores.
				string md5 = BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(xmlPath))).Replace("-", "");

				Load(orders, xml, xmlPath).Save();

				Assert.Equal("1|ACME|Grüße aus Köln|00-01-02-FF|" + md5 + ";2|null|null|null|" + md5,
					Rows("SELECT no, customer, note, logo, md5 FROM imp_orders ORDER BY no"));
				// Sorting by order number and then product gives Bolt before Nut for order 1,
				// which shows that each line received its own order's generated id.
				Assert.Equal("1|Bolt|3;1|Nut|5;2|Washer|7",
					Rows("SELECT o.no, l.product, l.qty FROM imp_lines l JOIN imp_orders o ON o.id = l.order_id ORDER BY o.no, l.product"));
			}
			finally
			{
				// Cleanup runs even when an assertion fails, in the same child-first order.
				TestDatabase.Execute("DROP TABLE IF EXISTS imp_lines", "DROP TABLE IF EXISTS imp_orders");
				Directory.Delete(dir, true);
			}
		}

		/// <summary>
		/// An XPath binding is evaluated from the query's element with the query's prefixes. No
		/// match gives NULL, one match gives that node's text, and several matches are an error.
		/// </summary>
		[Fact]
		public void XPathBindingsGiveTheTextOfTheOneNodeTheyFindOrNull()
		{
			const string xml = "<p:Order xmlns:p='" + Ns + "'><p:Customer>ACME</p:Customer><p:Line/><p:Line/></p:Order>";
			TestDatabase.Execute("DROP TABLE IF EXISTS imp_xpath", "CREATE TABLE imp_xpath (customer varchar(50), city varchar(50))");
			try
			{
				Query order = new Query { XmlElement = "Order" };
				order.Namespace = new Namespace(Ns, "p");
				order.NamespaceManager.Add(Ns, "p");
				ImportStatement statement = Statement(order, "INSERT INTO imp_xpath (customer, city) VALUES (?, ?)",
					Bind(eSource.XPath, "p:Customer"), Bind(eSource.XPath, "p:City"));

				// With no path given, the import runs from the in-memory document alone.
				Load(order, xml, null).Save();
				Assert.Equal("ACME|null", Rows("SELECT customer, city FROM imp_xpath"));

				// A file named relative to the working folder is imported as well.
				string relative = "imp-" + Guid.NewGuid().ToString("N") + ".xml";
				File.WriteAllText(relative, xml);
				try { Load(order, xml, relative).Save(); }
				finally { File.Delete(relative); }
				// The table is not cleared between the two saves, so the relative-path import adds
				// a second identical row.
				Assert.Equal("ACME|null;ACME|null", Rows("SELECT customer, city FROM imp_xpath"));

				// The binding is changed in place; p:Line matches two elements under Order, which
				// is expected to raise the error.
				statement.BoundElements[1].Element = "p:Line";
				Exception ex = Assert.ThrowsAny<Exception>(() => Load(order, xml, null).Save());
				Assert.Contains("p:Line", ex.Message);
				Assert.Contains("resulted in 2 nodes", ex.Message);
			}
			finally
			{
				TestDatabase.Execute("DROP TABLE IF EXISTS imp_xpath");
			}
		}

		[Fact]
		public void AStatementThatFailsReportsItsError()
		{
			const string xml = "<p:Orders xmlns:p='" + Ns + "'><p:Order No='1'><p:Customer>ACME</p:Customer></p:Order></p:Orders>";
			Query order, line;
			Query orders = Orders(out order, out line);
			ImportStatement statement = Statement(order, "INSERT INTO imp_nosuchtable (customer) VALUES (?)", Bind(eSource.This, "Customer"));

			List<object> progress = new List<object>();
			ImportStructure import = Load(orders, xml, null);
			import.ProgressCallback = (percent, state) => progress.Add(state);
			// The ODBC error for the missing table is expected as the exception itself, and the
			// progress callback has already received the statement text before it.
			OdbcException odbc = Assert.Throws<OdbcException>(() => import.Save());
			Assert.Contains("imp_nosuchtable", odbc.Message);
			Assert.Contains("Executing statement: INSERT INTO imp_nosuchtable (customer) VALUES (?)", progress);

			// A binding to a leaf, a result or a parent the query doesn't have names what is missing.
			statement.Statement = "SELECT ?";
			// Order has no leaf called Nope; the expected message names it as query.leaf.
			statement.BoundElements[0] = Bind(eSource.This, "Nope");
			Assert.Contains("Leaf not found (Order.Nope)", Assert.ThrowsAny<Exception>(() => Load(orders, xml, null).Save()).Message);
			// No result called nope is bound on this query, so the ThisVariable lookup fails.
			statement.BoundElements[0] = Bind(eSource.ThisVariable, "nope");
			Assert.Contains("Variable not found (ThisVariable.nope)", Assert.ThrowsAny<Exception>(() => Load(orders, xml, null).Save()).Message);
			// The same statement is also added to Orders, which is the top of the tree and has no
			// query above it, so a Parent binding cannot resolve there.
			orders.ImportRules.Statements.Add(statement);
			statement.BoundElements[0] = Bind(eSource.Parent, "Customer");
			Assert.Contains("Parent query not found", Assert.ThrowsAny<Exception>(() => Load(orders, xml, null).Save()).Message);
		}
	}

	[Collection("LocalRepository")]
	public class ImportRunTests
	{
		[Fact]
		public void RunOnAnExportStopsAtTheLicenceCheck()
		{
			// Same repository content that ModelLicenceTests shows is refused by VerifyLicense,
			// with an expiry a year ahead so that only the key fails.
			LocalRepository.Write(LocalRepository.OneModel("Marshal.Archiver", "seat-1", DateTime.Now.AddYears(1)), "Orders.xml");
			string dir = Path.Combine(Path.GetTempPath(), "imp-run-" + Guid.NewGuid().ToString("N"));
			string folder = Path.Combine(dir, "Orders");
			Directory.CreateDirectory(folder);
			try
			{
				string export = Path.Combine(folder, "Orders.xml");
				// The export embeds a Structure element; Run loads it to get the statements, and
				// that load is where the licence is checked.
				File.WriteAllText(export, "<p:Orders xmlns:p='http://imp.test/orders'><Marshal:Structure xmlns:Marshal='http://schemas.example/Marshal'>" +
					"<Marshal:MarshalLibrary>1.0.0.0</Marshal:MarshalLibrary><Marshal:XmlElement>Orders</Marshal:XmlElement></Marshal:Structure>" +
					"<p:Order No='1'/></p:Orders>");
				string zip = Path.Combine(dir, "Orders.zip");
				// With the base directory included, the zip holds Orders/Orders.xml. Run is
				// expected to refuse the zip for the same reason as the plain file.
				ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Fastest, true);

				foreach (string file in new[] { export, zip })
				{
					Assert.Contains("not licensed", Assert.ThrowsAny<Exception>(() => new Import().Run(file)).Message);
				}

				// Without the model embedded there are no statements to run.
				File.WriteAllText(export, "<p:Orders xmlns:p='http://imp.test/orders'><p:Order No='1'/></p:Orders>");
				Assert.Contains("no embedded structure", Assert.ThrowsAny<Exception>(() => new Import().Run(export)).Message);
			}
			finally
			{
				// Removes both the export folder and the zip.
				Directory.Delete(dir, true);
			}
		}
	}
}
