/*
 * Exercises the harvesters by building small Query trees in code and reading their rows through
 * Connector or FlushConnector, the same way an export does. A top-level query is read with an
 * empty parent row. Each child is then read with one of its parent's result rows passed as the
 * parent, so the child harvester sees the parent's data through that dictionary. HTTP cases are
 * answered by a local TestHttpServer using the Serve handler, and file cases use a fresh temporary
 * folder. Error cases read a query once under Error and once under Continue, and save-and-load
 * cases write a harvester's XML and load it back inside a Query element.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Marshal.Exporting;
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Harvesting.Archive;
using Marshal.Exporting.Harvesting.Container;
using Marshal.Exporting.Harvesting.EvtLog;
using Marshal.Exporting.Harvesting.HttpFile;
using Marshal.Exporting.Harvesting.JsonWS;
using Marshal.Exporting.Harvesting.LanFile;
using Marshal.Exporting.Harvesting.MarshalModel;
using Marshal.Exporting.Harvesting.Parent;
using Marshal.Exporting.Harvesting.RegEx;
using Marshal.Exporting.Harvesting.Text;
using Marshal.Exporting.Harvesting.Void;
using Marshal.Exporting.Harvesting.XmlWS;
using Marshal.Exporting.Statistics;
using Marshal.Model;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// The harvesters of HTTP, files, text, parent rows, containers and the event log settings: rows
	/// read through Connector / FlushConnector on Query trees built here, as Export.ReadRows reads
	/// them, each child query getting its parent's row.
	/// </summary>
	public class SourceHarvesterTests
	{
		#region Tree and reading helpers
		/// <summary>
		/// XmlElement is the output name, and ColumnName is what the harvester reads. The
		/// assertions look rows up by the column name in lower case, e.g. "orderId" is read back as
		/// "orderid" and "Http.Content" as "http.content".
		/// </summary>
		static Leaf L(string name, string column, LeafDataType type = LeafDataType.String)
		{
			return new Leaf { XmlElement = name, ColumnName = column, DataType = type };
		}

		/// <summary>
		/// The harvester factory receives the query it will serve, and children are added after it
		/// is set. The children are the nested queries that are read later with one of this query's
		/// rows as their parent.
		/// </summary>
		static Query Q(string name, Func<Query, Harvester> harvester, params StructureElement[] children)
		{
			Query q = new Query { XmlElement = name };
			q.Harvester = harvester(q);
			foreach (StructureElement child in children)
				q.Add(child);
			return q;
		}

		/// <summary>
		/// The rows of a query for one parent row, through the connector its execution mode calls
		/// for (as Export.ReadRows); progress messages, not the per-row statistics, go to messages.
		/// </summary>
		internal static List<Dictionary<string, QryData>> Rows(QueryElement q, Dictionary<string, QryData> parent, List<string> messages = null, string filter = null, string spool = null)
		{
			// Only messages whose state is not a Progress object are kept, so the list collects
			// reported errors and notices such as the void harvester's text. When messages is
			// null, everything is dropped.
			ReportProgress progress = (p, state) => { if (messages != null && !(state is Progress)) messages.Add(Convert.ToString(state)); };
			List<Dictionary<string, QryData>> rows = new List<Dictionary<string, QryData>>();
			// Static mode reads through a plain Connector, and any other mode reads through a
			// FlushConnector that spools to the given folder or to the system temp folder. Both
			// receive the parent row and the optional filter, and each gets its own fresh Stats.
			using (Connector c = q.ExecutionMode == EExecutionMode.Static
				? new Connector(progress, q, parent, filter, new Stats())
				: new FlushConnector(progress, q, parent, filter, new Stats(), spool ?? Path.GetTempPath()))
			{
				// ExecuteReader must run before Read. Each GetValues call returns the current row
				// as a dictionary, which is added as read, so rows keep the harvester's order.
				c.ExecuteReader();
				while (c.Read())
					rows.Add(c.GetValues());
			}
			return rows;
		}

		/// <summary>
		/// Reads a top-level query, whose parent row is empty.
		/// </summary>
		static List<Dictionary<string, QryData>> Rows(QueryElement q)
		{
			return Rows(q, new Dictionary<string, QryData>());
		}

		/// <summary>
		/// Projects one column's values in row order. A row lacking that key makes the dictionary
		/// indexer throw, so a missing column fails the test rather than yielding null.
		/// </summary>
		static object[] Col(IEnumerable<Dictionary<string, QryData>> rows, string dataId)
		{
			return rows.Select(r => r[dataId].Value).ToArray();
		}

		/// <summary>
		/// The error the query's harvester reports: thrown under Error, and under Continue passed to
		/// the progress callback with no rows read.
		/// </summary>
		static string ErrorReported(Query q, Dictionary<string, QryData> parent)
		{
			// The same query is read twice, with the setting switched in between. The Error read
			// must throw. The Continue read must give no rows and must pass that same exception
			// message to the progress callback, so both modes report identical text.
			q.HarvestErrorHandling = EHarvestErrorHandling.Error;
			Exception thrown = Assert.ThrowsAny<Exception>(() => Rows(q, parent));
			q.HarvestErrorHandling = EHarvestErrorHandling.Continue;
			List<string> messages = new List<string>();
			Assert.Empty(Rows(q, parent, messages));
			Assert.Contains(thrown.Message, messages);
			return thrown.Message;
		}

		/// <summary>
		/// A unique folder under the temp path for each call, so repeated or parallel runs never
		/// share files. Callers delete it themselves.
		/// </summary>
		static string TempFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), "harv_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
		#endregion

		#region The HTTP source
		/// <summary>
		/// Pairs a content type with the UTF-8 encoded body, which is the shape TestHttpServer
		/// writes back.
		/// </summary>
		static Tuple<string, byte[]> Answer(string contentType, string body)
		{
			return Tuple.Create(contentType, Encoding.UTF8.GetBytes(body));
		}

		/// <summary>
		/// JSON pages with "next" and "detail" links, XML orders and lines, CSV lines by posted
		/// order, and an echo of the request.
		/// </summary>
		static Tuple<string, byte[]> Serve(HttpListenerRequest request)
		{
			// The body is read up front for every path because the echo routes and the CSV route
			// answer from it. A request without a body gives an empty string.
			string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
			string order = request.QueryString["order"];
			switch (request.Url.AbsolutePath)
			{
				case "/orders.json":
					// Page 1 links to page 2 through "next". Page 2 has no "next" and its only
					// order has no "detail" link, so it ends the paging and its price stays empty.
					return request.QueryString["page"] == "2"
						? Answer("application/json", "{\"data\":{\"items\":[{\"id\":3,\"name\":\"Cid\",\"lines\":[]}]}}")
						: Answer("application/json", "{\"data\":{\"items\":["
							+ "{\"id\":1,\"name\":\"Ann\",\"detail\":\"detail/1\",\"lines\":[{\"sku\":\"A1\"},{\"sku\":\"A2\"}]},"
							+ "{\"id\":2,\"name\":\"Bob\",\"detail\":\"detail/2\",\"lines\":[{\"sku\":\"B1\"}]}]},"
							+ "\"next\":\"orders.json?page=2\"}");
				case "/detail/1":
					// This detail also carries a "name"; the test expects the order row to keep
					// "Ann" rather than take this value.
					return Answer("application/json", "{\"price\":10,\"name\":\"not taken\"}");
				case "/detail/2":
					return Answer("application/json", "{\"price\":20}");
				case "/echo.json":
					return Answer("application/json", body);
				case "/orders.xml":
					return Answer("application/xml", "<orders xmlns=\"urn:orders\"><order id=\"1\"><name>Ann</name><line sku=\"A1\"/><line sku=\"A2\"/></order>"
						+ "<order id=\"2\"><name>Bob</name><line sku=\"B1\"/></order></orders>");
				case "/lines.xml":
					// Each order gets two lines whose sku embeds the order query-string value,
					// e.g. order=2 gives 2-a and 2-b.
					return Answer("application/xml", string.Format("<lines><line no=\"1\"><sku>{0}-a</sku></line><line no=\"2\"><sku>{0}-b</sku></line></lines>", order));
				case "/lines.csv":
					// Only a POST whose body is exactly order=1 gets data lines. Anything else
					// gets just the header line, which the harvester's skipped first match
					// consumes, leaving no rows.
					return request.HttpMethod == "POST" && body == "order=1" ? Answer("text/plain", "sku;qty\nA1;3\nA2;5\n") : Answer("text/plain", "sku;qty\n");
				case "/echo":
					return Answer("text/plain", request.HttpMethod + " " + request.Url.PathAndQuery + " " + body);
			}
			// Unknown paths return null, which TestHttpServer answers with a 404.
			return null;
		}
		#endregion

		/// <summary>
		/// Orders 1 and 2 come from page 1 and order 3 from the page reached through "next". Prices
		/// come from each order's "detail" link, so order 3, which has none, reads DBNull.
		/// </summary>
		[Fact]
		public void JsonPagesFollowNextAndExtendLinksAndFeedTheChildQueries()
		{
			using (TestHttpServer server = new TestHttpServer(Serve))
			{
				Query lines = Q("line", q => new JSONHarvester(q) { DataElement = "lines" }, L("sku", "sku"));
				// The <rawparent.name> placeholder is filled from the parent row's name, and the
				// relation sends the parent's id as orderId. The echo returns the posted JSON, so
				// both values come back as columns.
				Query posted = Q("posted", q => new JSONHarvester(q) { Uri = server.Url + "echo.json", Method = HttpMethods.POST, QueryString = "\"who\": \"<rawparent.name>\"" },
					L("who", "who"), L("orderId", "orderId", LeafDataType.Int));
				posted.Relation.Nodes.Add(new RelationNode("orderId", "id"));
				Query orders = Q("order", q => new JSONHarvester(q) { Uri = server.Url + "orders.json", DataElement = "data/items", Next = "next", ExtendDataElement = "detail" },
					L("id", "id", LeafDataType.Int), L("name", "name"), L("price", "price", LeafDataType.Int), lines, posted);

				List<Dictionary<string, QryData>> rows = Rows(orders);

				Assert.Equal(new object[] { 1L, 2L, 3L }, Col(rows, "id"));
				Assert.Equal(new object[] { "Ann", "Bob", "Cid" }, Col(rows, "name"));
				Assert.Equal(new object[] { 10L, 20L, DBNull.Value }, Col(rows, "price"));
				// The child without a url reads the parent's JSON row; the posting one sends the
				// parent's values as a JSON body.
				Assert.Equal(new object[] { "A1", "A2" }, Col(Rows(lines, rows[0]), "sku"));
				// Cid's "lines" array is empty, so the child yields no rows.
				Assert.Empty(Rows(lines, rows[2]));
				Dictionary<string, QryData> echo = Assert.Single(Rows(posted, rows[1]));
				Assert.Equal(new object[] { "Bob", 2L }, new object[] { echo["who"].Value, echo["orderid"].Value });
				// A next page that fails is thrown under Error, not taken for the end.
				Query broken = Q("broken", q => new JSONHarvester(q) { Uri = server.Url + "echo.json", Method = HttpMethods.POST, QueryString = "\"next\": \"nowhere.json\"", Next = "next" },
					L("next", "next"));
				// The echo answers with "next": "nowhere.json", a path Serve does not know. The
				// follow-up request therefore gets a 404, and the read throws WebException.
				Assert.ThrowsAny<WebException>(() => Rows(broken));
			}
		}

		/// <summary>
		/// The parent selects orders by a namespaced XPath. Its children either select nodes below
		/// the parent node, reuse the parent node whole, or fetch and transform another document
		/// for each order.
		/// </summary>
		[Fact]
		public void XmlRowsByNamespacedXPathFeedAChildReadingTheParentNodeAndAChildTransformedByXslt()
		{
			using (TestHttpServer server = new TestHttpServer(Serve))
			{
				Query line = Q("line", q => new XmlHarvester(q) { DataElement = "o:line" }, L("sku", "@sku"));
				Query same = Q("same", q => new XmlHarvester(q), L("name", "o:name"));
				Query transformed = Q("pos", q => new XmlHarvester(q)
				{
					Uri = server.Url + "lines.xml",
					DataElement = "/rows/row",
					Xslt = "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"><xsl:template match=\"/\"><rows>"
						+ "<xsl:for-each select=\"lines/line\"><row n=\"{@no}\" sku=\"{sku}\"/></xsl:for-each></rows></xsl:template></xsl:stylesheet>"
				}, L("n", "@n"), L("sku", "@sku"));
				// The relation passes the parent's @id as the order value, so for order 2 the
				// server answers with the skus 2-a and 2-b.
				transformed.Relation.Nodes.Add(new RelationNode("order", "@id"));
				// Flush mode makes Rows read this child through a FlushConnector.
				transformed.ExecutionMode = EExecutionMode.Flush;
				Query orders = Q("order", q => new XmlHarvester(q)
				{
					Uri = server.Url + "orders.xml",
					DataElement = "/o:orders/o:order",
					LeafDataSet = XmlHarvester.NodeDataSet.InnerText,
					NamespaceManager = new NamespaceManager("urn:orders", "o")
				}, L("id", "@id"), L("name", "o:name"), line, transformed, same);

				List<Dictionary<string, QryData>> rows = Rows(orders);

				Assert.Equal(new object[] { "1", "2" }, Col(rows, "@id"));
				Assert.Equal(new object[] { "Ann", "Bob" }, Col(rows, "o:name"));
				// The child's XPath uses the prefix its parent's harvester declares.
				Assert.Equal(new object[] { "A1", "A2" }, Col(Rows(line, rows[0]), "@sku"));
				Assert.Equal(new object[] { "B1" }, Col(Rows(line, rows[1]), "@sku"));
				// Without a data element the parent's node is the one row.
				Assert.Equal(new object[] { "Bob" }, Col(Rows(same, rows[1]), "o:name"));
				// The XSLT turns each line element into a row element, so @n comes from the line's
				// no attribute and @sku from its sku child.
				List<Dictionary<string, QryData>> pos = Rows(transformed, rows[1]);
				Assert.Equal(new object[] { "1", "2" }, Col(pos, "@n"));
				Assert.Equal(new object[] { "2-a", "2-b" }, Col(pos, "@sku"));
			}
		}

		/// <summary>
		/// The orders come from a file: URI and their lines from a POST. In both, the first regex
		/// match is the header and is skipped, and the leaf column names "1" and "2" select capture
		/// groups.
		/// </summary>
		[Fact]
		public void TextFromAFileUriAndFromAPostSplitsIntoMatchesAfterTheSkippedOnes()
		{
			string dir = TempFolder();
			File.WriteAllText(Path.Combine(dir, "orders.txt"), "id;name\n1;Ann\n2;Bob\n");
			using (TestHttpServer server = new TestHttpServer(Serve))
			{
				Query lines = Q("line", q => new TextRestHarvester(q) { Uri = server.Url + "lines.csv", Method = HttpMethods.POST, DataElement = @"^(\w+);(\w+)$", SkipFirstNMatches = 1 },
					L("sku", "1"), L("qty", "2"));
				// The relation sends the parent's group 1 as order. Order 1 therefore posts
				// order=1 and gets two lines, while order 2 gets only the header and so no rows.
				lines.Relation.Nodes.Add(new RelationNode("order", "1"));
				lines.ExecutionMode = EExecutionMode.Flush;
				Query orders = Q("order", q => new TextRestHarvester(q) { Uri = new Uri(Path.Combine(dir, "orders.txt")).AbsoluteUri, DataElement = @"^(\w+);(\w+)$", SkipFirstNMatches = 1 },
					L("id", "1"), L("name", "2"), lines);

				List<Dictionary<string, QryData>> rows = Rows(orders);

				Assert.Equal(new object[] { "1", "2" }, Col(rows, "1"));
				Assert.Equal(new object[] { "Ann", "Bob" }, Col(rows, "2"));
				List<Dictionary<string, QryData>> posted = Rows(lines, rows[0]);
				Assert.Equal(new object[] { "A1", "A2" }, Col(posted, "1"));
				Assert.Equal(new object[] { "3", "5" }, Col(posted, "2"));
				Assert.Empty(Rows(lines, rows[1]));
			}
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// A raw page is fetched first. Its content column feeds a JSON child through DataColumn
		/// instead of a URL, and each item row then drives an echo child.
		/// </summary>
		[Fact]
		public void HttpFileContentAndHeadersFeedAJsonColumnWhoseRowsArePostedAgain()
		{
			using (TestHttpServer server = new TestHttpServer(Serve))
			{
				Query echo = Q("echo", q => new HttpFileHarvester(q) { Uri = server.Url + "echo" },
					L("content", "Http.Content", LeafDataType.Blob), L("type", "Http.Header.Content-Type"));
				echo.Relation.Nodes.Add(new RelationNode("order", "id"));
				Query items = Q("item", q => new JSONHarvester(q) { DataColumn = "Http.Content", DataElement = "data/items" },
					L("id", "id", LeafDataType.Int), echo);
				Query page = Q("page", q => new HttpFileHarvester(q) { Uri = server.Url + "orders.json", Method = HttpMethods.GET },
					L("content", "Http.Content"), L("headers", "Http.Headers"), items);

				Dictionary<string, QryData> pageRow = Assert.Single(Rows(page));
				List<Dictionary<string, QryData>> itemRows = Rows(items, pageRow);
				Dictionary<string, QryData> echoRow = Assert.Single(Rows(echo, itemRows[1]));

				Assert.StartsWith("{\"data\"", (string)pageRow["http.content"].Value);
				Assert.Contains("Content-Type: application/json", (string)pageRow["http.headers"].Value);
				Assert.Equal(new object[] { 1L, 2L }, Col(itemRows, "id"));
				// The echo child sets no method, yet the test expects a POST whose body is
				// order=2, taken from the second item's id through the relation.
				Assert.Equal("POST /echo order=2", Encoding.UTF8.GetString((byte[])echoRow["http.content"].Value));
				Assert.Equal("text/plain", echoRow["http.header.content-type"].Value);
				// Reads through the harvester's own reader with a null callback. Reading the same
				// column twice must give equal values.
				using (HarvesterReader reader = page.Harvester.ExecuteReader(null, page, new Dictionary<string, QryData>(), null))
				{
					Assert.True(reader.Read());
					Assert.Equal(reader.GetValue(0), reader.GetValue(0));
				}

				// Copied over a harvester that already holds its headers, the template's replace them.
				HttpFileHarvester template = new HttpFileHarvester(new Query()) { Commands = { { "X-Token", "t2" } } };
				// Instantiate makes a harvester of the template's kind, and CopyProperties then
				// copies the template onto it a second time. The X-Token value must still come out
				// as t2.
				Harvester copy = Harvester.Instantiate(new Query(), template);
				copy.CopyProperties(template);
				Assert.Equal("t2", copy.Commands["X-Token"]);
			}
		}

		[Fact]
		public void FilesListedFromATextIndexAreReadPerParentRowThroughRegExAndParent()
		{
			string dir = TempFolder();
			File.WriteAllText(Path.Combine(dir, "index.txt"), "a;2\nb;1\n");
			Directory.CreateDirectory(Path.Combine(dir, "a"));
			Directory.CreateDirectory(Path.Combine(dir, "b"));
			File.WriteAllText(Path.Combine(dir, "a", "a-1.txt"), "first");
			File.WriteAllText(Path.Combine(dir, "a", "a-2.txt"), "second");
			File.WriteAllText(Path.Combine(dir, "a", "other.txt"), "other");
			File.WriteAllText(Path.Combine(dir, "b", "b-1.txt"), "third");

			// The {0} in the pattern is filled from the parent column named in SourceColumn1, so
			// entry a searches a-*.txt and leaves out other.txt.
			Query files = Q("file", q => new LanFileHarvester(q) { Root = dir, SearchPattern = "{0}-*.txt", SourceColumn1 = "1" },
				L("name", LanFileHarvester.ColumnName), L("content", LanFileHarvester.ColumnContent, LeafDataType.Blob), L("folder", LanFileHarvester.ColumnFileDirectoryName));
			files.Relation.Nodes.Add(new RelationNode("", "1"));
			files.ExecutionMode = EExecutionMode.Flush;
			// Takes its columns straight from the parent row and gives exactly one row.
			Query copy = Q("copy", q => new ParentHarvester(q), L("folder", "1"), L("count", "2"));
			// The pattern runs over the file content held in the parent row, and each match
			// becomes one entry: here a;2 and b;1.
			Query entries = Q("entry", q => new RegExHarvester(q) { SourceColumn = LanFileHarvester.ColumnContent, Pattern = @"^(\w+);(\d+)$" },
				L("folder", "1"), L("count", "2"), files, copy);
			Query index = Q("index", q => new LanFileHarvester(q) { Root = dir, SearchPattern = "index.txt" },
				L("name", LanFileHarvester.ColumnName), L("size", LanFileHarvester.ColumnSize, LeafDataType.Int), L("text", LanFileHarvester.ColumnContent, LeafDataType.Text), entries);

			Dictionary<string, QryData> indexRow = Assert.Single(Rows(index));
			List<Dictionary<string, QryData>> entryRows = Rows(entries, indexRow);
			// The file listing's order is not relied on, so the rows are sorted by name before the
			// assertions.
			List<Dictionary<string, QryData>> fileRows = Rows(files, entryRows[0]).OrderBy(r => r["file.name"].Value).ToList();

			// The index is 8 bytes: two lines of three characters, each followed by a newline.
			Assert.Equal(new object[] { "index.txt", 8L }, new object[] { indexRow["file.name"].Value, indexRow["file.size"].Value });
			Assert.Equal(new object[] { "a", "b" }, Col(entryRows, "1"));
			Assert.Equal(new object[] { "2", "1" }, Col(entryRows, "2"));
			Assert.Equal(new object[] { "a-1.txt", "a-2.txt" }, Col(fileRows, "file.name"));
			Assert.Equal("second", Encoding.UTF8.GetString((byte[])fileRows[1]["file.content"].Value));
			Assert.Equal(new object[] { "a", "a" }, Col(fileRows, "file.directory.name"));
			Assert.Equal(new object[] { "b-1.txt" }, Col(Rows(files, entryRows[1]), "file.name"));
			Dictionary<string, QryData> copied = Assert.Single(Rows(copy, entryRows[1]));
			Assert.Equal(new object[] { "b", "1" }, new object[] { copied["1"].Value, copied["2"].Value });
			Directory.Delete(dir, true);
		}

		[Fact]
		public void TheFilesOfAZipInTheParentRowAreRowsAndTheArchiveLeafSurvivesSaveAndLoad()
		{
			// leaveOpen keeps the memory stream usable after disposing the archive, which writes
			// out its directory. The "docs/" entry is a folder and is expected to give no row.
			MemoryStream zip = new MemoryStream();
			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
			{
				archive.CreateEntry("docs/");
				using (StreamWriter w = new StreamWriter(archive.CreateEntry("readme.txt").Open())) w.Write("hello");
				using (StreamWriter w = new StreamWriter(archive.CreateEntry("docs/data.csv").Open())) w.Write("a;b;c");
			}
			Query q = Q("entry", h => new ArchiveHarvester(h) { ArchiveLeaf = "File.Content" }, L("name", ArchiveHarvester.ColumnName),
				L("path", ArchiveHarvester.ColumnPath), L("data", ArchiveHarvester.ColumnBlob, LeafDataType.Blob), L("size", ArchiveHarvester.ColumnSize, LeafDataType.Int), L("ext", ArchiveHarvester.ColumnExt));

			// The parent row holds the zip bytes under the lower-case form of ArchiveLeaf.
			List<Dictionary<string, QryData>> rows = Rows(q, new Dictionary<string, QryData> { { "file.content", new QryData(zip.ToArray()) } });

			Assert.Equal(new object[] { "readme.txt", "data.csv" }, Col(rows, "name"));
			Assert.Equal(new object[] { "readme.txt", "docs/data.csv" }, Col(rows, "relativepath"));
			// Both files are five bytes long: "hello" and "a;b;c".
			Assert.Equal(new object[] { 5L, 5L }, Col(rows, "size"));
			Assert.Equal(new object[] { ".txt", ".csv" }, Col(rows, "extension"));
			Assert.Equal("a;b;c", Encoding.UTF8.GetString((byte[])rows[1]["blob"].Value));
			// The harvester's saved XML is wrapped in a Query element so that the Query
			// constructor can load it back.
			XmlDocument doc = new XmlDocument();
			XmlElement query = doc.CreateElement("Marshal", "Query", "http://www.sylebex.com/Marshal");
			query.AppendChild(doc.ImportNode(Saved(q.Harvester).DocumentElement, true));
			Assert.Equal("File.Content", Assert.IsType<ArchiveHarvester>(new Query(null, query).Harvester).ArchiveLeaf);
		}

		[Theory]
		[InlineData(EHarvestErrorHandling.Error)]
		[InlineData(EHarvestErrorHandling.Continue)]
		public void AFileGoneBeforeItIsReadFailsOnlyUnderError(EHarvestErrorHandling handling)
		{
			string dir = TempFolder();
			string path = Path.Combine(dir, "gone.txt");
			File.WriteAllText(path, "soon gone");
			Query q = Q("file", h => new LanFileHarvester(h) { Root = path }, L("name", LanFileHarvester.ColumnName), L("content", LanFileHarvester.ColumnContent));
			q.HarvestErrorHandling = handling;

			// The connector is built directly, with no progress callback or stats, so the failure
			// surfaces only through GetValues.
			using (Connector c = new Connector(null, q, new Dictionary<string, QryData>(), null, null))
			{
				c.ExecuteReader();
				// The folder is deleted after ExecuteReader but before the values are fetched. The
				// file has already been listed, but its content can no longer be read.
				Directory.Delete(dir, true);
				// Read still succeeds. Under Error, GetValues throws an IOException; under
				// Continue, the name is kept and the content becomes DBNull.
				Assert.True(c.Read());
				if (handling == EHarvestErrorHandling.Error)
				{
					Assert.ThrowsAny<IOException>(() => c.GetValues());
				}
				else
				{
					Dictionary<string, QryData> row = c.GetValues();
					Assert.Equal(new object[] { "gone.txt", DBNull.Value }, new object[] { row["file.name"].Value, row["file.content"].Value });
				}
			}
		}

		[Theory]
		[InlineData("HttpFile", EExecutionMode.Static, "Connection refused")]
		[InlineData("JsonWS", EExecutionMode.Flush, "The specified parent column Body could not be found.")]
		[InlineData("XmlWS", EExecutionMode.Static, "missing.xml")]
		[InlineData("TextReST", EExecutionMode.Flush, "Connection refused")]
		[InlineData("RegEx", EExecutionMode.Static, "The parent query element of entry does not contain a leaf with the column name Body.")]
		[InlineData("Archive", EExecutionMode.Flush, "The parent query element of entry does not contain a leaf with the column name Body.")]
		[InlineData("MarshalModel", EExecutionMode.Flush, "MarshalHarvester.ExecuteReader -> Cannot resolve export path.")]
		public void AMistakeInTheSourceIsThrownUnderErrorAndReportedUnderContinue(string kind, EExecutionMode mode, string message)
		{
			// A file URI inside a random folder that is never created, so the XML read fails with
			// the file name in its message.
			string missingFile = new Uri(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing.xml")).AbsoluteUri;
			// Port 1 on loopback is expected to refuse the connection.
			string unreachable = "http://127.0.0.1:1/orders";
			Query q;
			switch (kind)
			{
				case "HttpFile": q = Q("page", h => new HttpFileHarvester(h) { Uri = unreachable }, L("content", "Http.Content")); break;
				case "JsonWS": q = Q("entry", h => new JSONHarvester(h) { DataColumn = "Body" }, L("id", "id")); break;
				case "XmlWS": q = Q("entry", h => new XmlHarvester(h) { Uri = missingFile, DataElement = "/a" }, L("id", "@id")); break;
				case "TextReST": q = Q("entry", h => new TextRestHarvester(h) { Uri = unreachable, DataElement = "(.*)" }, L("id", "1")); break;
				case "RegEx": q = Q("entry", h => new RegExHarvester(h) { SourceColumn = "Body", Pattern = "(.*)" }, L("id", "1")); break;
				case "Archive": q = Q("entry", h => new ArchiveHarvester(h) { ArchiveLeaf = "Body" }, L("name", ArchiveHarvester.ColumnName)); break;
				// The remaining kind, MarshalModel, is a Marshal harvester given no model, which
				// is expected to fail while resolving the export path.
				default: q = Q("nested", h => new MarshalHarvester(h), L("id", "@id")); break;
			}
			q.ExecutionMode = mode;

			// The parent row is empty, so the harvesters that read a Body column from it find
			// none.
			string reported = ErrorReported(q, new Dictionary<string, QryData>());

			Assert.Contains(message, reported);
		}

		[Fact]
		public void ContainerGivesOneRowPerChildElementWhichTheChildReadsBackAndVoidGivesNone()
		{
			// alpha reads the node name back out of the container row it receives as its parent.
			Query alpha = Q("alpha", q => new ParentHarvester(q), L("node", ContainerHarvester.ColumnNodeName));
			alpha.Description = "first";
			Query none = Q("none", q => new VoidHarvester(q), L("x", "x"));
			// One row per child element, including the placeholder and the void query, in the
			// order they were added.
			Query catalog = Q("catalog", q => new ContainerHarvester(q),
				L("name", ContainerHarvester.ColumnNodeName), L("path", ContainerHarvester.ColumnModelPath), L("about", ContainerHarvester.ColumnDescription),
				alpha, new PlaceHolder { XmlElement = "beta" }, none);

			List<Dictionary<string, QryData>> rows = Rows(catalog);

			Assert.Equal(new object[] { "alpha", "beta", "none" }, Col(rows, "nodename"));
			Assert.Equal(new object[] { "catalog/alpha", "catalog/beta", "catalog/none" }, Col(rows, "nodemodelpath"));
			// Only alpha has a description. The other children give null, not DBNull.
			Assert.Equal(new object[] { "first", null, null }, Col(rows, "nodedescription"));
			Assert.Equal("alpha", Assert.Single(Rows(alpha, rows[0]))["nodename"].Value);
			List<string> messages = new List<string>();
			Assert.Empty(Rows(none, rows[2], messages));
			// The void harvester yields no rows in either mode and reports one message per read,
			// which is why two messages are expected.
			none.ExecutionMode = EExecutionMode.Flush;
			Assert.Empty(Rows(none, rows[2], messages));
			Assert.Equal(new[] { "Void harvester", "Void harvester" }, messages);
		}

		[Fact]
		public void EventLogSettingsSurviveWriteAndLoadThroughTheQueryAndAreCopiedToANewHarvester()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<Marshal:Query xmlns:Marshal=\"http://www.sylebex.com/Marshal\"><Marshal:XmlElement>event</Marshal:XmlElement>"
				+ "<Marshal:EvtLogHarvester><Marshal:Server>logs.example</Marshal:Server><Marshal:Domain>CORP</Marshal:Domain><Marshal:User>reader</Marshal:User>"
				+ "<Marshal:LogOnType>Kerberos</Marshal:LogOnType><Marshal:Query>*[System[Level=2]]</Marshal:Query></Marshal:EvtLogHarvester></Marshal:Query>");
			// Loading goes through the Query constructor, and the test expects an EvtLogHarvester
			// from the EvtLogHarvester element.
			Query loaded = new Query(null, doc.DocumentElement);
			EvtLogHarvester harvester = Assert.IsType<EvtLogHarvester>(loaded.Harvester);
			// The password is set after loading. Saving must not write it as plain text, yet
			// reloading must restore it.
			harvester.Password = "s3cret";

			XmlDocument saved = Saved(harvester);
			Assert.NotEqual("s3cret", Text(saved, "Password"));
			XmlElement query = doc.CreateElement("Marshal", "Query", "http://www.sylebex.com/Marshal");
			query.AppendChild(doc.ImportNode(saved.DocumentElement, true));
			EvtLogHarvester reloaded = Assert.IsType<EvtLogHarvester>(new Query(null, query).Harvester);

			Assert.Equal(new[] { "logs.example", "CORP", "reader", "s3cret", "*[System[Level=2]]" },
				new[] { reloaded.Server, reloaded.Domain, reloaded.User, reloaded.Password, reloaded.Query });
			// LogOnType is saved by its name.
			Assert.Equal("Kerberos", Text(Saved(reloaded), "LogOnType"));
			// A new harvester made from it as template takes the connection, not the query.
			Query child = new Query { XmlElement = "child" };
			// Instantiate for a different query keeps the server and log-on type but leaves the
			// event query empty.
			XmlDocument copied = Saved(Harvester.Instantiate(child, reloaded));
			Assert.Equal(new[] { "logs.example", "Kerberos", "" }, new[] { Text(copied, "Server"), Text(copied, "LogOnType"), Text(copied, "Query") });
		}

		/// <summary>
		/// Writes the harvester's XML to a string and parses it, so tests can look up its child
		/// elements by local name.
		/// </summary>
		static XmlDocument Saved(Harvester harvester)
		{
			StringWriter sw = new StringWriter();
			using (XmlTextWriter writer = new XmlTextWriter(sw))
				harvester.WriteXml(writer);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(sw.ToString());
			return doc;
		}

		/// <summary>
		/// Searches only the direct children of the root element and returns null when the element
		/// is absent.
		/// </summary>
		static string Text(XmlDocument doc, string localName)
		{
			foreach (XmlNode node in doc.DocumentElement.ChildNodes)
				if (node.LocalName == localName)
					return node.InnerText;
			return null;
		}
	}

	/// <summary>
	/// The Marshal harvester runs a nested model, which is built behind the licence check.
	/// </summary>
	[Collection("LocalRepository")]
	public class SourceHarvesterModelTests
	{
		[Fact]
		public void ANestedModelIsRefusedAtTheLicenceCheckWhenTheQueryLoads()
		{
			// The repository is given a licence for another product name only, so loading a
			// Marshal model harvester is expected to be refused.
			LocalRepository.Write(LocalRepository.OneModel("Marshal.Archiver", "seat-1", DateTime.Now.AddYears(1)), "Orders.xml");
			string model = "<Marshal:Structure xmlns:Marshal=\"http://www.sylebex.com/Marshal\"><Marshal:XmlElement>Inner</Marshal:XmlElement></Marshal:Structure>";
			XmlDocument doc = new XmlDocument();
			XmlElement query = doc.CreateElement("Query");
			XmlElement harvester = doc.CreateElement("MarshalHarvester");
			harvester.AppendChild(doc.CreateElement("ExportFilter")).InnerText = "x";
			harvester.AppendChild(doc.CreateElement("Model")).InnerText = model;
			query.AppendChild(harvester);

			// The refusal happens while the Query constructor loads the harvester, before anything
			// is read.
			Exception refused = Assert.ThrowsAny<Exception>(() => new Query(null, query));

			Assert.StartsWith("Marshal is not licensed", refused.Message);
		}
	}
}
