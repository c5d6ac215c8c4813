using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Marshal.Exporting;
using Marshal.Exporting.Harvesting;
using Marshal.Exporting.Harvesting.HttpFile;
using Marshal.Exporting.Harvesting.MarshalModel;
using Marshal.Exporting.Harvesting.Parent;
using Marshal.Exporting.Harvesting.RegEx;
using Marshal.Exporting.Statistics;
using Marshal.Model;
using Marshal.Parsing;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// The export behind the licence check: Export's own row walk (connectors, harvester readers,
	/// parsers, statistics) on Query trees built without a Structure, the writer, stored passwords,
	/// and the refusal where a real model is loaded.
	/// </summary>
	[Collection("LocalRepository")]
	public class ExportTests
	{
		/// <summary>
		/// Export.ReadRows on a Query tree. Begin needs a Structure, which the licence refuses here,
		/// so the run state Begin sets (export folder, global data, statistics) is set directly.
		/// </summary>
		private class TreeExport : Export
		{
			public TreeExport(string exportPath, ReportProgress progress) : base(progress)
			{
				_exportPath = _currentPath = exportPath;
				_globalData = new Dictionary<string, object> { { CurrentPathKey, exportPath }, { ExportPathKey, exportPath } };
				Stats = new Stats();
			}

			public void Read(QueryElement el, Dictionary<string, QryData> parentData, Action<Dictionary<string, QryData>> each)
			{
				ReadRows(el, parentData, null, null, each);
			}
		}

		private static Leaf AddLeaf(QueryElement el, string name, string column, eCreation creation = eCreation.Auto)
		{
			Leaf leaf = new Leaf { XmlElement = name, Creation = creation, ColumnName = column };
			el.Add(leaf);
			return leaf;
		}

		private static string NewFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "exp_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		/// <summary>
		/// Pair (RegEx harvester on the parent text: one row per match) holding Item (Parent harvester).
		/// Key's parser runs before Label's, which formats Key's parsed value; the child reads the
		/// parsed parent row as its parent data.
		/// </summary>
		[Theory]
		[InlineData(EExecutionMode.Static)]
		[InlineData(EExecutionMode.Flush)]
		public void ConnectorCarriesRowsDownTheTreeThroughTheParsersInOrder(EExecutionMode mode)
		{
			Query pair = new Query { XmlElement = "Pair", ExecutionMode = mode };
			pair.Harvester = new RegExHarvester(pair) { SourceColumn = "Text", Pattern = @"(\w+)=(\d+)" };
			Leaf key = AddLeaf(pair, "Key", "1");
			key.Parser = new RegExReplaceParser(key, null, "^", "k-", false);
			AddLeaf(pair, "Value", "2");
			Leaf label = AddLeaf(pair, "Label", "Label", eCreation.Manual);
			label.Parser = new FormatParser(label) { SourceColumn1 = "1", SourceColumn2 = "2", Format = "{0}/{1}" };

			Query item = new Query { XmlElement = "Item", ExecutionMode = mode };
			pair.Add(item);
			item.Harvester = new ParentHarvester(item);
			AddLeaf(item, "Label", "Label");
			Leaf parentKey = AddLeaf(item, "ParentKey", "ParentKey", eCreation.Manual);
			parentKey.Parser = new ParentParser(parentKey, "1");

			string folder = NewFolder();
			TreeExport export = new TreeExport(folder, null);
			List<string> rows = new List<string>();
			export.Read(pair, new Dictionary<string, QryData> { { "text", new QryData("a=1, bb=22") } }, (row) =>
				export.Read(item, row, (childRow) => rows.Add(childRow["label"].Value + " " + childRow["parentkey"].Value + " " + childRow[Export.ExportPathKey].Value)));

			Assert.Equal(new[] { "k-a/1 k-a " + folder, "k-bb/22 k-bb " + folder }, rows);
			Assert.Equal(1, export.Stats.Counters[pair].QueryCount);
			Assert.Equal(2, export.Stats.Counters[item].QueryCount);
			// The flush connector reads its rows back from the spool file and counts only queries.
			Assert.Equal(mode == EExecutionMode.Static ? 2 : 0, export.Stats.Counters[pair].RowCount);
			Assert.Contains("Pair/Item: 2 queries", export.Stats.ToString());
			Assert.Empty(Directory.GetFiles(folder));
		}

		/// <summary>
		/// The flush connector spools every row to a file in the export folder before handing any
		/// on; values keep their types (null too, and text holding the separators) and the file goes
		/// at Dispose.
		/// </summary>
		[Fact]
		public void FlushConnectorSpoolsRowsToTheExportFolderAndKeepsTheirValues()
		{
			Query q = new Query { XmlElement = "Values", ExecutionMode = EExecutionMode.Flush };
			q.Harvester = new ParentHarvester(q);
			foreach (string column in new[] { "n", "when", "none", "text" })
			{
				AddLeaf(q, column, column);
			}
			DateTime when = new DateTime(2024, 2, 29, 13, 14, 15);
			Dictionary<string, QryData> parentData = new Dictionary<string, QryData>
			{
				{ "n", new QryData(42) }, { "when", new QryData(when) }, { "none", new QryData(null) }, { "text", new QryData("a,b\n\tc") }
			};

			string folder = NewFolder();
			Stats stats = new Stats();
			Dictionary<string, QryData> row;
			using (FlushConnector connector = new FlushConnector(null, q, parentData, null, stats, folder))
			{
				connector.ExecuteReader();
				Assert.Single(Directory.GetFiles(folder, "Values_*.csv"));
				Assert.True(connector.Read());
				row = connector.GetValues();
				Assert.False(connector.Read());
			}

			Assert.Equal(42, row["n"].Value);
			Assert.Equal(when, row["when"].Value);
			Assert.Null(row["none"].Value);
			Assert.Equal("a,b\n\tc", row["text"].Value);
			Assert.Equal(1, stats.Counters[q].QueryCount);
			Assert.Empty(Directory.GetFiles(folder));
		}

		/// <summary>
		/// A harvester that fails stops the export, unless the query says Continue: then the error
		/// goes to the progress callback and the query yields no rows.
		/// </summary>
		[Theory]
		[InlineData(EExecutionMode.Static)]
		[InlineData(EExecutionMode.Flush)]
		public void HarvestErrorStopsTheExportUnlessTheQueryContinues(EExecutionMode mode)
		{
			Query q = new Query { XmlElement = "Broken", ExecutionMode = mode };
			q.Harvester = new RegExHarvester(q) { Pattern = "x" };
			AddLeaf(q, "Match", "0");
			List<object> reported = new List<object>();
			TreeExport export = new TreeExport(NewFolder(), (percent, state) => reported.Add(state));
			List<Dictionary<string, QryData>> rows = new List<Dictionary<string, QryData>>();

			Exception ex = Assert.Throws<Exception>(() => export.Read(q, new Dictionary<string, QryData>(), rows.Add));
			Assert.Contains("source column", ex.Message);

			q.HarvestErrorHandling = EHarvestErrorHandling.Continue;
			export.Read(q, new Dictionary<string, QryData>(), rows.Add);
			Assert.Empty(rows);
			Assert.Contains(ex.Message, reported);
		}

		/// <summary>
		/// Attributes as Export writes them: with a prefix in its namespace (the index's xlink:href),
		/// without one in none, whatever namespace is passed (a leaf's Isnull).
		/// </summary>
		[Fact]
		public void ExportWriterWritesUnprefixedAttributesWithoutANamespace()
		{
			MemoryStream ms = new MemoryStream();
			ExportWriter writer = new ExportWriter(ms, Encoding.UTF8);
			writer.WriteStartDocument();
			writer.WriteStartElement("exp", "OrdersIndex", "urn:orders");
			writer.WriteStartElement("exp", "Orders", "urn:orders");
			writer.WriteAttributeString("xlink", "href", "http://www.w3.org/1999/xlink", "./Orders/1.xml");
			writer.WriteAttributeString("", "Isnull", "urn:orders", "true");
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(Encoding.UTF8.GetString(ms.ToArray()).TrimStart('\uFEFF'));
			XmlElement orders = (XmlElement)doc.DocumentElement.FirstChild;
			Assert.Equal("urn:orders", orders.NamespaceURI);
			Assert.Equal("./Orders/1.xml", orders.GetAttribute("href", "http://www.w3.org/1999/xlink"));
			Assert.Equal("true", orders.GetAttribute("Isnull", ""));
			Assert.Equal("", orders.GetAttributeNode("Isnull").NamespaceURI);
		}

		/// <summary>
		/// A password is stored in the model encrypted (differently each time) and read back.
		/// </summary>
		[Fact]
		public void PasswordStoredByEncodeIsReadBackByDecode()
		{
			Query q = new Query { XmlElement = "Remote" };
			HttpFileHarvester harvester = new HttpFileHarvester(q) { UserID = "marshal", Password = "s3cret, ünï" };

			Func<XmlElement> write = () =>
			{
				StringWriter text = new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(text);
				harvester.WriteXml(writer);
				writer.Flush();
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(text.ToString());
				return doc.DocumentElement;
			};
			XmlElement first = write(), second = write();
			string stored = first.ChildNodes.Cast<XmlNode>().Single(n => n.LocalName == "Password").InnerText;

			Assert.DoesNotContain("s3cret", stored);
			Assert.NotEqual(stored, second.ChildNodes.Cast<XmlNode>().Single(n => n.LocalName == "Password").InnerText);
			Assert.Equal("s3cret, ünï", new HttpFileHarvester(new Query(), first).Password);
		}

		/// <summary>
		/// A new query's harvester is made after its template's kind, also for a subclass
		/// (MarshalHarvester derives from XmlHarvester).
		/// </summary>
		[Fact]
		public void InstantiateMakesTheTemplatesOwnKind()
		{
			Query q = new Query();
			Assert.IsType<MarshalHarvester>(Harvester.Instantiate(new Query(), new MarshalHarvester(q)));
			Assert.IsType<ParentHarvester>(Harvester.Instantiate(new Query(), new ParentHarvester(q)));
		}

		/// <summary>
		/// Loading a real model builds a Structure, which checks the licence first: with none valid
		/// the export never starts and writes nothing.
		/// </summary>
		[Fact]
		public void ExportOfARealModelStopsAtTheLicenceCheck()
		{
			LocalRepository.Write(LocalRepository.OneModel("Marshal.Archiver", "seat-1", DateTime.Now.AddYears(1)), "Orders.xml");
			string folder = NewFolder();
			MemoryStream model = new MemoryStream(Encoding.UTF8.GetBytes(
				"<Marshal:Structure xmlns:Marshal=\"http://www.sylebex.com/Marshal\"><Marshal:XmlElement>Orders</Marshal:XmlElement></Marshal:Structure>"));

			Exception ex = Assert.Throws<Exception>(() => new Export().Run(Marshal.Exporting.Engine.LoadStructure(model), folder, "Orders"));

			Assert.Contains("not licensed", ex.Message);
			Assert.Empty(Directory.GetFileSystemEntries(folder));
		}
	}
}
