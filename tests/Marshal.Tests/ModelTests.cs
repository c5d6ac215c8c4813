/*
 * Tests the engine model on its own: a Query tree built in code is written to XML and loaded back,
 * conditions are evaluated on QryData rows, and file and folder names are derived from row values.
 * Xml captures a WriteXml call as text, WithoutPasswords blanks the password elements so that two
 * writes can be compared, and Row builds a row from name/value pairs. Rows are keyed by lowercase
 * column names, and conditions and naming still find columns declared as "Customer" or "OrderId".
 * ModelLicenceTests reuses OrderTree to build a Structure document and shows that loading it stops
 * at the licence check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Marshal.Model;
using Marshal.Repository.Database;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// The engine model (002 Model): Query trees in and out of XML, conditions on QryData, and the
	/// file and folder naming. No Structure can be built here (licence), so trees start at a Query.
	/// </summary>
	public class ModelTests
	{
		private static string Xml(Action<XmlTextWriter> write)
		{
			StringWriter sw = new StringWriter();
			// An XmlTextWriter with default settings adds no indentation, so two outputs can be
			// compared as exact strings.
			XmlTextWriter writer = new XmlTextWriter(sw);
			write(writer);
			writer.Flush();
			return sw.ToString();
		}

		/// <summary>
		/// A harvester encrypts its password with a fresh GUID each time it writes.
		/// </summary>
		private static string WithoutPasswords(string xml)
		{
			// The pattern assumes the Marshal prefix and plain text content; each password becomes
			// an empty element, so two writes of the same tree can compare equal.
			return System.Text.RegularExpressions.Regex.Replace(xml, "<Marshal:Password>[^<]*</Marshal:Password>", "<Marshal:Password/>");
		}

		private static Dictionary<string, QryData> Row(params object[] pairs)
		{
			Dictionary<string, QryData> row = new Dictionary<string, QryData>();
			// Arguments alternate name, value, name, value; the names used by callers are
			// lowercase, matching the row keys the model looks up.
			for (int i = 0; i < pairs.Length; i += 2)
				row.Add((string)pairs[i], new QryData(pairs[i + 1]));
			return row;
		}

		/// <summary>
		/// Order (two leaves) holds Line (a leaf, two relation nodes, two condition nodes) and a
		/// placeholder Notes holding Note (one condition node).
		/// </summary>
		internal static Query OrderTree()
		{
			Query order = new Query { XmlElement = "Order", Namespace = new Namespace("urn:orders", "o"), ExecutionMode = EExecutionMode.Flush, ExportAsCData = true };
			order.NamespaceManager.Add("urn:orders", "o");
			// The second prefix l is only registered here; it is used later, when a leaf asks for
			// l with another URI.
			order.NamespaceManager.Add("urn:lines", "l");
			order.Add(new Leaf { XmlElement = "Id", ColumnName = "OrderId", DataType = LeafDataType.Int, PrimaryKey = true, XmlType = LeafXmlType.Attribute, Nullable = false });
			// Customer is also the parent column that Line's relation and both conditions refer
			// to, which the rename test relies on.
			order.Add(new Leaf { XmlElement = "Customer", ColumnName = "Customer", DefaultValue = "n/a", Description = "who ordered", XmlExport = false, BlobNameNode = "Id" });

			Query line = new Query { XmlElement = "Line", MinOccurrences = EMinOccurrences.One, MaxOccurrences = EMaxOccurrences.One, HarvestErrorHandling = EHarvestErrorHandling.Continue, SleepTimeMs = 5, Creation = eCreation.Manual };
			line.Add(new Leaf { XmlElement = "Qty", ColumnName = "Qty", DataType = LeafDataType.Decimal, ColumnSize = "10,2", ExcludeIfEmpty = true });
			line.Relation.Nodes.Add(new RelationNode("OrderRef", "OrderId"));
			line.Relation.Nodes.Add(new RelationNode("Buyer", "Customer"));
			// The regex holds &, <, > and a quote, so the round trip also checks that the constant
			// is escaped and read back intact.
			line.Condition.Nodes.Add(new ConditionNode("Customer", ConditionOperator.MatchRegexCaseInsensitive, "^a[^&<>\"]*$"));
			line.Condition.Nodes.Add(new ConditionNode("OrderId", ConditionOperator.GreaterThan, "9"));
			order.Add(line);

			PlaceHolder notes = new PlaceHolder { XmlElement = "Notes", Description = "grouping" };
			order.Add(notes);
			Query note = new Query { XmlElement = "Note" };
			// The constant is null here and comes back from XML as an empty string.
			note.Condition.Nodes.Add(new ConditionNode("Customer", ConditionOperator.IsNotNullOrWhiteSpace, null));
			notes.Add(note);
			return order;
		}

		[Fact]
		public void QueryTreeSurvivesWriteXmlAndReload()
		{
			Query order = OrderTree();
			string written = Xml(order.WriteXml);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(written);

			// Loaded with no parent, so loaded becomes the top of a new tree.
			Query loaded = new Query(null, doc.DocumentElement);

			// Equal output from the original and the reloaded tree shows that everything WriteXml
			// writes is also read back.
			Assert.Equal(WithoutPasswords(written), WithoutPasswords(Xml(loaded.WriteXml)));
			Assert.Equal(EExecutionMode.Flush, loaded.ExecutionMode);
			Assert.True(loaded.ExportAsCData);
			Assert.Equal(new[] { "o", "l" }, loaded.NamespaceManager.Namespaces.ConvertAll(n => n.Prefix));
			Assert.True(loaded.Namespace.IsMatch("urn:orders", "o"));

			// The lookup is by lowercase name and still finds OrderId.
			Leaf id = loaded.FindLeafByColumnName("orderid");
			Assert.Equal(LeafDataType.Int, id.DataType);
			Assert.Equal(LeafXmlType.Attribute, id.XmlType);
			// IsUnique was never set; it is true here together with PrimaryKey.
			Assert.True(id.PrimaryKey && id.IsUnique && !id.Nullable);
			Leaf customer = loaded.FindLeafByName("Customer");
			Assert.False(customer.XmlExport);
			Assert.Equal("n/a", customer.DefaultValue);
			Assert.Equal("who ordered", customer.Description);
			Assert.Equal("Id", customer.BlobNameNode);

			Query line = (Query)loaded.FindChildQueryElementByName("Line");
			Assert.Same(loaded, line.Parent);
			Assert.Equal(eCreation.Manual, line.Creation);
			Assert.Equal(EMinOccurrences.One, line.MinOccurrences);
			// With MaxOccurrences One, CardinalityMany is false.
			Assert.False(line.CardinalityMany());
			Assert.Equal(EHarvestErrorHandling.Continue, line.HarvestErrorHandling);
			Assert.Equal(5, line.SleepTimeMs);
			Assert.Equal("10,2", line.Leaves[0].ColumnSize);
			Assert.True(line.Leaves[0].ExcludeIfEmpty);
			// Qty was added without a namespace and matches Order's namespace after loading.
			Assert.True(line.Leaves[0].Namespace.IsMatch("urn:orders", "o"));
			Assert.Equal(new[] { "OrderRef=OrderId", "Buyer=Customer" }, line.Relation.Nodes.ConvertAll(n => n.ColumnName + "=" + n.ParentColumnName));
			// Nodes are joined with AND; comparison operators print as symbols and the others by
			// name.
			Assert.Equal("Customer MatchRegexCaseInsensitive ^a[^&<>\"]*$ AND OrderId > 9", line.Condition.ToString());

			// The search is by lowercase name and reaches Note below the Notes placeholder.
			Query note = (Query)loaded.FindQueryElementByName("note");
			Assert.IsType<PlaceHolder>(note.Parent);
			// ModelPath includes the placeholder, while FindParentQueryElement skips it to reach
			// Order.
			Assert.Equal("Order/Notes/Note", note.ModelPath("/"));
			Assert.Same(loaded, note.FindParentQueryElement());
			Assert.Equal(ConditionOperator.IsNotNullOrWhiteSpace, note.Condition.Nodes[0].Operator);
			Assert.Equal("", note.Condition.Nodes[0].Constant);

			// A leaf whose prefix is bound higher up to another uri keeps its uri, under a free prefix.
			Leaf reference = new Leaf { XmlElement = "Ref", Namespace = new Namespace("urn:refs", "l") };
			note.Add(reference);
			// Here the free prefix is p, since o and l are already bound above the leaf.
			Assert.Equal(new[] { "urn:refs", "p" }, new[] { reference.Namespace.Uri, reference.Namespace.Prefix });
		}

		[Fact]
		public void RenamingAParentColumnFollowsIntoRelationsAndConditionsBelow()
		{
			Query order = OrderTree();
			// Setting ColumnName on Order's leaf updates the references to it in the queries
			// below.
			order.FindLeafByColumnName("Customer").ColumnName = "Client";

			Query line = (Query)order.FindChildQueryElementByName("Line");
			Assert.Equal("Client", line.Relation.Nodes[1].ParentColumnName);
			Assert.Equal("Client", line.Condition.Nodes[0].ColumnName);
			// Note's condition is also updated, though Note sits below the Notes placeholder.
			Assert.Equal("Client", ((Query)order.FindChildQueryElementByName("Note")).Condition.Nodes[0].ColumnName);
		}

		[Fact]
		public void ConditionNodeOperatorsOnQryData()
		{
			var cases = new (object value, ConditionOperator op, string constant, bool expected)[]
			{
				// Typed comparison: 10 > 9 as numbers (as text "10" < "9").
				(10, ConditionOperator.GreaterThan, "9", true),
				(10, ConditionOperator.LessThan, "9", false),
				(10, ConditionOperator.Equals, "10", true),
				(10, ConditionOperator.NotEqualTo, "10", false),
				(10, ConditionOperator.GreaterThanOrEqualTo, "10", true),
				(10, ConditionOperator.NotLessThan, "11", false),
				(10, ConditionOperator.LessThanOrEqualTo, "10", true),
				(10, ConditionOperator.NotGreaterThan, "9", false),
				(10, ConditionOperator.Equals, "ten", false),
				(1.5m, ConditionOperator.Equals, "1.5", true),
				(new DateTime(2020, 5, 1, 10, 0, 0), ConditionOperator.LessThan, "2020-05-02T00:00:00", true),
				("abc", ConditionOperator.GreaterThan, "abb", true),
				// Null sorts before any constant.
				(null, ConditionOperator.LessThan, "a", true),
				(null, ConditionOperator.Equals, "", false),
				(DBNull.Value, ConditionOperator.IsNull, "", true),
				(DBNull.Value, ConditionOperator.IsNotNull, "", false),
				("", ConditionOperator.IsNotNull, "", true),
				(null, ConditionOperator.IsNullOrEmpty, "", true),
				("  ", ConditionOperator.IsNullOrEmpty, "", false),
				("  ", ConditionOperator.IsNullOrWhiteSpace, "", true),
				("  ", ConditionOperator.IsNotNullOrEmpty, "", true),
				("  ", ConditionOperator.IsNotNullOrWhiteSpace, "", false),
				("Order-42", ConditionOperator.BeginsWith, "Order", true),
				("Order-42", ConditionOperator.EndsWith, "Order", false),
				("Order-42", ConditionOperator.Contains, "-4", true),
				("", ConditionOperator.BeginsWith, "", false),
				(42, ConditionOperator.EndsWith, "2", true),
				("Order", ConditionOperator.MatchRegexCaseSensitive, "^order$", false),
				("Order", ConditionOperator.MatchRegexCaseInsensitive, "^order$", true),
				("Order", ConditionOperator.NotMatchRegexCaseSensitive, "^order$", true),
				("Order", ConditionOperator.NotMatchRegexCaseInsensitive, "^order$", false),
			};
			foreach (var c in cases)
			{
				// Every case uses the same column name "c", so only the value, the operator and
				// the constant vary. Examples: 10 > "9" is true because the comparison is typed;
				// ("", BeginsWith, "") is false; 42 EndsWith "2" is true because a non-string
				// value is matched as text.
				bool actual = new ConditionNode("c", c.op, c.constant).Evaluate(new QryData(c.value));
				// The message names the failing case, since every case runs inside this one test.
				Assert.True(c.expected == actual, string.Format("{0} {1} \"{2}\" gave {3}", c.value ?? "null", c.op, c.constant, actual));
			}
		}

		[Fact]
		public void QueryConditionNeedsEveryNodeAndEveryColumn()
		{
			Query order = OrderTree();
			Condition condition = ((Query)order.FindChildQueryElementByName("Line")).Condition;

			// Line's condition needs Customer to match ^a… case-insensitively and OrderId > 9:
			// Alice/10 passes, Alice/9 fails on the number, and Bob/10 fails on the regex.
			Assert.True(condition.Evaluate(Row("customer", "Alice", "orderid", 10)));
			Assert.False(condition.Evaluate(Row("customer", "Alice", "orderid", 9)));
			Assert.False(condition.Evaluate(Row("customer", "Bob", "orderid", 10)));
			// A column missing from the row is an error, not false; the message names the query
			// path and the column.
			Exception e = Assert.Throws<Exception>(() => condition.Evaluate(Row("customer", "Alice")));
			Assert.Contains("<Order/Line>", e.Message);
			Assert.Contains("<OrderId>", e.Message);
			// A condition with no nodes is true even on an empty row.
			Assert.True(new Condition(order).Evaluate(Row()));
		}

		[Fact]
		public void SafeNameCleansFileAndFolderNames()
		{
			// File mode keeps the extension apart, takes the name after the last separator and
			// decodes HTML and URL escapes.
			Assert.Equal("Q2 report.txt", NamingBase.SafeName("Q1/Q2 report.txt"));
			Assert.Equal("Tom & Jerry!.txt", NamingBase.SafeName("Tom &amp; Jerry%21.txt"));
			// With these arguments the escapes are left as they are, so &amp; stays.
			Assert.Equal("Tom &amp; Jerry.txt", NamingBase.SafeName("Tom &amp; Jerry.txt", null, NamingMode.File, true));
			// Reserved device names, in any case.
			Assert.Equal("CON_.txt", NamingBase.SafeName("CON.txt"));
			Assert.Equal("nul_", NamingBase.SafeName("nul", null, NamingMode.Directory, true));
			// Directory mode removes separators rather than splitting, and trims dots and spaces.
			Assert.Equal("202005", NamingBase.SafeName("2020/05", null, NamingMode.Directory, true));
			Assert.Equal("v1.2", NamingBase.SafeName(" v1.2. ", null, NamingMode.Directory, true));
			// Names of dots only fall back, then to a GUID.
			Assert.Equal("fallback", NamingBase.SafeName("..", "fallback", NamingMode.Directory, true));
			Guid guid;
			// With no fallback given, a name of only dots becomes a new GUID.
			Assert.True(Guid.TryParse(NamingBase.SafeName("...", null, NamingMode.Directory, true), out guid));
		}

		[Fact]
		public void FileNamingBuildsSafeCountedNames()
		{
			// NameFormat puts the cleaned column value in {0} and a running count in {1}.
			FileNaming naming = new FileNaming((Structure)null) { Enabled = true, ColumnName = "Title", NameFormat = "{0}_{1}" };
			Dictionary<string, QryData> row = Row("title", "Q1/Q2: <Sales> & \"Costs\"?");

			// Each of / : space < > & " ? becomes "-", so "Q1/Q2: <Sales> & \"Costs\"?" gives
			// "Q1-Q2---Sales-----Costs--".
			Assert.Equal("Q1-Q2---Sales-----Costs--_1.xml", naming.FileName("out", row));
			// The count is kept per first argument regardless of case: "out" then "OUT" gives 2,
			// while "other" starts again at 1.
			Assert.Equal("Q1-Q2---Sales-----Costs--_2.xml", naming.FileName("OUT", row));
			Assert.Equal("Q1-Q2---Sales-----Costs--_1.xml", naming.FileName("other", row));

			naming.MaxNameLength = 6;
			// With the limit of 6, only "Q1-Q2" remains before the extension, with no count.
			Assert.Equal("Q1-Q2.xml", naming.FileName("cut", Row("title", "Q1-Q2.x")));

			// Without the regex cleaner the character mappings do the work.
			naming = new FileNaming((Structure)null) { Enabled = true, ColumnName = "Title", MapColon = "_", MapAMP = "+", RegexFilenameCleaner = new RegexFilenameCleaner(false) };
			// The colon and & use their mappings, and * becomes "-".
			Assert.Equal("a_b-c+d.xml", naming.FileName("out", Row("title", "a:b*c&d")));
			Assert.Equal("Unknown.xml", naming.FileName("out", Row("title", "")));
			Assert.Equal("Unknown.xml", naming.FileName("out", Row("title", "...")));
			// An empty value, dots only or a missing column all give "Unknown".
			Assert.Equal("Unknown.xml", naming.FileName("out", Row()));

			naming.Enabled = false;
			// When disabled, the name comes from the last part of the first argument's path.
			Assert.Equal("Order.xml", naming.FileName(@"Tops\Order", row));
		}

		[Fact]
		public void FolderNamingCreatesSafeUniqueFolders()
		{
			string root = Path.Combine(Path.GetTempPath(), "model-folders-" + Guid.NewGuid().ToString("N"));
			try
			{
				// MapFolders makes each separator in the value a folder level.
				FolderNaming split = new FolderNaming((Structure)null) { Enabled = true, ColumnName = "Path", MapFolders = true };
				Dictionary<string, QryData> row = Row("path", "../2020/05: Sales");

				string first = split.CreateFolder(root, row);
				// The ".." level becomes Unknown, and in "05: Sales" both the colon and the space
				// become "-".
				Assert.Equal(Path.Combine(root, "Unknown", "2020", "05--Sales"), first);
				Assert.True(Directory.Exists(first));
				// An existing last level gets a six-digit suffix, and that folder is also created.
				Assert.Equal(first + "_000001", split.CreateFolder(root, row));
				Assert.True(Directory.Exists(first + "_000001"));

				// With an enabled child the parent level is reused and the last level is made unique.
				FolderNaming region = new FolderNaming((Structure)null) { Enabled = true, ColumnName = "Region" };
				region.Add(new FolderNaming((Structure)null) { Enabled = true, ColumnName = "Customer" });
				row = Row("region", "North|South", "customer", "A*B");
				// Region gives the first level and its enabled child Customer the next:
				// "North|South" becomes North-South and "A*B" becomes A-B.
				string chained = region.CreateFolder(root, row);
				Assert.Equal(Path.Combine(root, "North-South", "A-B"), chained);
				Assert.Equal(chained + "_000001", region.CreateFolder(root, row));

				region.Enabled = false;
				// When disabled, no folder is made and the root itself is returned.
				Assert.Equal(root, region.CreateFolder(root, row));
			}
			finally
			{
				if (Directory.Exists(root))
					Directory.Delete(root, true);
			}
		}
	}

	/// <summary>
	/// The licence check every model is built behind: nothing here may pass it.
	/// </summary>
	[Collection("LocalRepository")]
	public class ModelLicenceTests
	{
		[Fact]
		public void VerifyLicenseRefusesAnEmptyRepository()
		{
			// An XMLRepository with no models, so no licence can be found.
			LocalRepository.Write(new XMLRepository());
			Exception e = Assert.Throws<Exception>(() => Marshal.Exporting.Engine.VerifyLicense());
			Assert.Contains("not licensed", e.Message);
		}

		[Fact]
		public void VerifyLicenseRefusesALicenceWhoseKeyDoesNotValidate()
		{
			// The expiry is a year ahead, so the refusal comes from the key and not from the date.
			LocalRepository.Write(LocalRepository.OneModel("Marshal.Archiver", "seat-1", DateTime.Now.AddYears(1)), "Orders.xml");
			Exception e = Assert.Throws<Exception>(() => Marshal.Exporting.Engine.VerifyLicense());
			Assert.Contains("not licensed", e.Message);
		}

		[Fact]
		public void LoadStructureOfAModelStopsAtTheLicenceCheck()
		{
			LocalRepository.Write(LocalRepository.OneModel("Marshal.Archiver", "seat-1", DateTime.Now.AddYears(1)), "Orders.xml");
			MemoryStream model = new MemoryStream();
			// Writes UTF-8 without a byte order mark; the stream is rewound below before loading.
			XmlTextWriter writer = new XmlTextWriter(model, new UTF8Encoding(false));
			writer.WriteStartElement("Marshal", "Structure", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "XmlElement", "http://www.sylebex.com/Marshal", "Tops");
			// OrderTree is written inside the Structure element, so loading would build a full
			// model if the licence check let it through.
			ModelTests.OrderTree().WriteXml(writer);
			writer.WriteEndElement();
			writer.Flush();
			model.Position = 0;

			Exception e = Assert.Throws<Exception>(() => Marshal.Exporting.Engine.LoadStructure(model));
			Assert.Contains("not licensed", e.Message);
		}
	}
}
