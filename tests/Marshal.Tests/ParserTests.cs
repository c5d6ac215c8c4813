/*
 * Exercises the data processors one at a time. Each test adds leaves to a shared query and fills a
 * row dictionary with Row. It then calls Run, which executes a processor and reads back what the
 * processor wrote into that same row under its leaf's key. Because results land in the row, a
 * later processor can take an earlier one's output as its source, and the size and sequence tests
 * rely on this. Tests that reach outside the process create a temp directory, a local HTTP server
 * or a database table and remove it afterwards. Where a processor has an error setting, both
 * outcomes are checked: the quiet result, and the exception once throwing is switched on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Marshal.Exporting.Harvesting.OdbcDb;
using Marshal.Model;
using Marshal.Parsing;
using Marshal.Utilities.Exif;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// Data processors run on leaves of a Query built without a Structure (so behind the licence
	/// check), on rows keyed by lower-cased column names as the harvesters deliver them.
	/// </summary>
	public class ParserTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so each test starts with an empty query and
		/// only its own leaves.
		/// </summary>
		private readonly Query _query = new Query { XmlElement = "Order", Namespace = new Namespace("http://example.test/orders", "o") };

		/// <summary>
		/// Element and column share one name, and the row key is that name lower-cased, so
		/// AddLeaf("Body") pairs with Row("body", ...).
		/// </summary>
		private Leaf AddLeaf(string column)
		{
			Leaf leaf = new Leaf { XmlElement = column };
			leaf.ColumnName = column;
			_query.Add(leaf);
			return leaf;
		}

		/// <summary>
		/// Takes alternating keys and values. An odd count fails on keyValues[i + 1], and a
		/// repeated key makes Dictionary.Add throw. With no arguments the row is empty, as the
		/// counter and failing ODBC runs use.
		/// </summary>
		private static Dictionary<string, QryData> Row(params object[] keyValues)
		{
			Dictionary<string, QryData> row = new Dictionary<string, QryData>();
			for (int i = 0; i < keyValues.Length; i += 2)
				row.Add((string)keyValues[i], new QryData(keyValues[i + 1]));
			return row;
		}

		/// <summary>
		/// The processor writes its result into the row it was given, so reading the leaf's DataID
		/// returns that result. The second dictionary is passed empty.
		/// </summary>
		private static object Run(Parser parser, Dictionary<string, QryData> row)
		{
			parser.Execute(row, new Dictionary<string, QryData>());
			return row[parser.Leaf.DataID()].Value;
		}

		[Fact]
		public void HashesAndBinHex_OfAColumn_GiveTheKnownDigests()
		{
			// Registers the source column that the hash processors below name.
			AddLeaf("Body");
			Dictionary<string, QryData> row = Row("body", "abc");
			// The source column is named in another case than the row key.
			Assert.Equal("900150983CD24FB0D6963F7D28E17F72", Run(new MD5SumParser(AddLeaf("Md5"), "BODY"), row));
			Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Run(new SHA1SumParser(AddLeaf("Sha1"), "Body"), row));
			Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Run(new SHA256SumParser(AddLeaf("Sha256"), "Body"), row));
			Assert.Equal("CB00753F45A35E8BB5A03D699AC65007272C32AB0EDED1631A8B605A43FF5BED8086072BA1E7CC2358BAECA134C825A7", Run(new SHA384SumParser(AddLeaf("Sha384"), "Body"), row));
			Assert.Equal("DDAF35A193617ABACC417349AE20413112E6FA4E89A97EA20A9EEEE64B55D39A2192992A274FC1A836BA3C23A3FEEBBD454D4423643CE80E2A9AC94FA54CA49F", Run(new SHA512SumParser(AddLeaf("Sha512"), "Body"), row));
			// BinHex writes each byte as two hex digits: a, b and c are 0x61, 0x62 and 0x63,
			// giving 616263.
			Assert.Equal("616263", Run(new BinHexEncodeParser(AddLeaf("Hex"), "Body"), row));
			// Bytes are hashed as stored, not as their Base64 text.
			Assert.Equal("481E4551EC039AADA760901CF52B1917", Run(new MD5SumParser(AddLeaf("Raw")), Row("raw", new byte[] { 0, 255, 16 })));
			// An unknown source column throws a plain Exception; Assert.Throws demands that exact
			// type, not a subclass.
			Assert.Throws<Exception>(() => new SHA1SumParser(AddLeaf("Sha1b"), "Missing").Execute(row, null));
		}

		[Fact]
		public void Counter_StepsAndRestartsPastTheThreshold()
		{
			// Arguments are start, increment and threshold. Up gives 1, 2, 3; then 3 + 1 is past
			// 3, so it restarts at 1. Down gives 0, -2, -4 and restarts at 0 because -6 is past
			// -4.
			CounterParser up = new CounterParser(AddLeaf("Up"), 1, 1, 3);
			CounterParser down = new CounterParser(AddLeaf("Down"), 0, -2, -4);
			// A null threshold never restarts: 10, 15, 20, 25.
			CounterParser open = new CounterParser(AddLeaf("Open"), 10, 5, null);
			List<object> values = new List<object>();
			for (int i = 0; i < 4; i++)
			{
				// Each round uses a fresh empty row, so the counting state lives in the processors
				// between Execute calls.
				Dictionary<string, QryData> row = Row();
				values.Add(Run(up, row));
				values.Add(Run(down, row));
				values.Add(Run(open, row));
			}
			// Results are boxed longs, so the expected values need the L suffix; boxed ints would
			// not be Equal.
			Assert.Equal(new object[] { 1L, 0L, 10L, 2L, -2L, 15L, 3L, -4L, 20L, 1L, 0L, 25L }, values.ToArray());
		}

		[Fact]
		public void SizeAndTextToBinary_DecodeAndMeasureBytes()
		{
			// Source leaves. Each decoded result is stored in row under its own key, such as
			// "fromhex", for the size check below.
			AddLeaf("B64");
			AddLeaf("Hex");
			Dictionary<string, QryData> row = Row("b64", "AAEC/w==", "hex", "00ff10");
			// Base64 "AAEC/w==" decodes to the four bytes 0, 1, 2, 255.
			Assert.Equal(new byte[] { 0, 1, 2, 255 }, Run(new TextToBinaryParser(AddLeaf("FromB64"), "B64", TextToBinaryParser.BinaryEncoding.Base64), row));
			Assert.Equal(new byte[] { 0, 255, 16 }, Run(new TextToBinaryParser(AddLeaf("FromHex"), "Hex", TextToBinaryParser.BinaryEncoding.BinHex), row));
			// A null source gives an empty array, not null.
			Assert.Equal(new byte[0], Run(new TextToBinaryParser(AddLeaf("Empty"), "Hex", TextToBinaryParser.BinaryEncoding.BinHex), Row("hex", null)));
			// "0f0" has an odd digit count, so it cannot form whole bytes and decoding throws
			// FormatException.
			Assert.Throws<FormatException>(() => Run(new TextToBinaryParser(AddLeaf("Bad"), "Hex", TextToBinaryParser.BinaryEncoding.BinHex), Row("hex", "0f0")));

			// Bytes count as stored; text counts its UTF-8 bytes.
			Assert.Equal("3", Run(new SizeParser(AddLeaf("HexSize"), "FromHex"), row));
			// "é" is one char but two UTF-8 bytes.
			Assert.Equal("2", Run(new SizeParser(AddLeaf("Text")), Row("text", "é")));
		}

		[Fact]
		public void PatternValidation_StoresTheMatchOrThrows()
		{
			Leaf leaf = AddLeaf("Mail");
			// No source column, so the processor reads its own "mail". The last argument turns on
			// IgnoreCase, which lets the upper-case classes match lower-case letters.
			PatternValidationParser parser = new PatternValidationParser(leaf, null, @"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}", false, true);
			// Only the matched part is stored; the angle brackets are dropped.
			Assert.Equal("ada@example.org", Run(parser, Row("mail", "<ada@example.org>")));
			Assert.Throws<Exception>(() => Run(parser, Row("mail", "not an address")));
			// A blank value counts as empty and is refused while AllowEmptyEntries is off.
			Assert.Throws<Exception>(() => Run(parser, Row("mail", " ")));
			parser.AllowEmptyEntries = true;
			// Allowing empty entries stores null for blanks, but it does not relax the pattern for
			// other text.
			Assert.Null(Run(parser, Row("mail", " ")));
			Assert.Throws<Exception>(() => Run(parser, Row("mail", "still not an address")));
			parser.IgnoreCase = false;
			// Now case-sensitive, so the lower-case address no longer fits [A-Z].
			Assert.Throws<Exception>(() => Run(parser, Row("mail", "ada@example.org")));
		}

		[Fact]
		public void DateTimeValidation_ParsesTheExactFormatOrThrows()
		{
			AddLeaf("Text");
			// The text must follow dd/MM/yyyy exactly.
			DateTimeValidationParser parser = new DateTimeValidationParser(AddLeaf("Date"), "Text", "dd/MM/yyyy", false);
			// The result is stored as a DateTime, not as text.
			Assert.Equal(new DateTime(2021, 6, 15), Run(parser, Row("text", "15/06/2021")));
			Assert.Throws<Exception>(() => Run(parser, Row("text", "2021-06-15")));
			Assert.Throws<Exception>(() => Run(parser, Row("text", "")));
			parser.AllowEmptyEntries = true;
			Assert.Null(Run(parser, Row("text", "")));
			// "5/6/2021" fails because dd and MM each require two digits.
			Assert.Throws<Exception>(() => Run(parser, Row("text", "5/6/2021")));
		}

		[Fact]
		public void Sequence_RunsItsChildrenInOrderOnTheSameRow()
		{
			Leaf leaf = AddLeaf("Payload");
			// Every child works on the same leaf, so each one reads what the previous one wrote.
			SequenceParser decodeThenHash = new SequenceParser(leaf, new List<Parser> {
				new TextToBinaryParser(leaf, null, TextToBinaryParser.BinaryEncoding.BinHex), new MD5SumParser(leaf) });
			SequenceParser hashThenDecode = new SequenceParser(leaf, new List<Parser> {
				new MD5SumParser(leaf), new TextToBinaryParser(leaf, null, TextToBinaryParser.BinaryEncoding.BinHex), new SizeParser(leaf) });
			// Decoding "00ff10" first gives the bytes 0, 255, 16, whose MD5 equals the raw-bytes
			// digest in the hash test.
			Assert.Equal("481E4551EC039AADA760901CF52B1917", Run(decodeThenHash, Row("payload", "00ff10")));
			// Hashing first yields 32 hex characters. BinHex turns those into 16 bytes, and the
			// size processor reports "16".
			Assert.Equal("16", Run(hashThenDecode, Row("payload", "00ff10")));
		}

		[Fact]
		public void Sequence_SavedWithItsLeaf_LoadsBackTheSameChildren()
		{
			Leaf leaf = AddLeaf("Payload");
			// These processors would need a network, a photo and counting state; here they are
			// only saved and loaded, never run.
			SequenceParser nested = new SequenceParser(leaf, new List<Parser> {
				new UriToTextParser(leaf, "Url") { UserID = "ada", Password = "s3cret", ErrorHandling = EParserErrorHandling.Throw },
				new ExifParser(leaf, "Photo", ExifTagCollection.GetSupportedExifTag(0x9003), null, null, true),
				new CounterParser(leaf, 5, 2, null) });
			// The list constructor clones the children, so their settings must survive Clone too.
			leaf.Parser = new SequenceParser(leaf, new List<Parser> {
				new PatternValidationParser(leaf, null, "^[0-9a-f]+$", false, true),
				new TextToBinaryParser(leaf, null, TextToBinaryParser.BinaryEncoding.BinHex),
				new MD5SumParser(leaf),
				nested });

			// Writes the leaf, with its processor tree, as XML and reads it into a new Leaf on the
			// same query.
			StringWriter text = new StringWriter();
			using (XmlTextWriter writer = new XmlTextWriter(text))
				leaf.WriteXml(writer);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(text.ToString());
			Leaf loaded = new Leaf(_query, doc.DocumentElement);

			List<Parser> children = Assert.IsType<SequenceParser>(loaded.Parser).Parsers;
			Assert.Equal(new[] { typeof(PatternValidationParser), typeof(TextToBinaryParser), typeof(MD5SumParser), typeof(SequenceParser) }, children.ConvertAll(p => p.GetType()).ToArray());
			Assert.Equal(new object[] { "^[0-9a-f]+$", true }, new object[] { ((PatternValidationParser)children[0]).Pattern, ((PatternValidationParser)children[0]).IgnoreCase });
			Assert.Equal(TextToBinaryParser.BinaryEncoding.BinHex, ((TextToBinaryParser)children[1]).SourceEncoding);
			// Only the first three children run. IgnoreCase lets the pattern accept upper-case
			// hex, and the digest equals the decode-then-hash result.
			Assert.Equal("481E4551EC039AADA760901CF52B1917", Run(new SequenceParser(loaded, children.GetRange(0, 3)), Row("payload", "00FF10")));

			List<Parser> inner = ((SequenceParser)children[3]).Parsers;
			UriToTextParser uri = Assert.IsType<UriToTextParser>(inner[0]);
			Assert.Equal(new object[] { "Url", "ada", "s3cret", EParserErrorHandling.Throw }, new object[] { uri.SourceColumn, uri.UserID, uri.Password, uri.ErrorHandling });
			ExifParser exif = Assert.IsType<ExifParser>(inner[1]);
			Assert.Equal(new object[] { "Photo", 0x9003, true }, new object[] { exif.SourceColumn, exif.ExifTag.Id, exif.ThrowExceptions });
			CounterParser counter = Assert.IsType<CounterParser>(inner[2]);
			// A null threshold stays null after the round trip.
			Assert.Equal(new object[] { 5L, 2L, null }, new object[] { counter.StartValue, counter.Increment, counter.Threshold });
		}

		[Fact]
		public void FindFile_ReadsTheOneMatchingFile()
		{
			// A unique temp directory per run, so runs never see each other's files.
			string root = Path.Combine(Path.GetTempPath(), "prs_find_" + Guid.NewGuid().ToString("N"));
			// Two candidates: 2021/inv_42.pdf and, one level lower, 2021/old/inv_42.txt.
			Directory.CreateDirectory(Path.Combine(root, "2021", "old"));
			try
			{
				File.WriteAllText(Path.Combine(root, "2021", "inv_42.pdf"), "invoice 42");
				File.WriteAllText(Path.Combine(root, "2021", "old", "inv_42.txt"), "older copy");
				AddLeaf("Id");
				AddLeaf("Year");
				// Id fills {0} of the file pattern and Year fills {1} of the root, so the search
				// is inv_42.* in root/2021.
				FindFileParser parser = new FindFileParser(AddLeaf("Invoice"), "inv_{0}.*") { Root = root + "/{1}", SourceColumn1 = "Id", SourceColumn2 = "Year", ErrorHandling = EParserErrorHandling.Throw };

				// Only the top-level .pdf matches, and its contents come back as bytes.
				Assert.Equal(Encoding.UTF8.GetBytes("invoice 42"), Run(parser, Row("id", 42, "year", "2021")));
				Assert.Throws<Exception>(() => Run(parser, Row("id", 43, "year", "2021")));
				// The clone keeps the Throw setting.
				Assert.Throws<Exception>(() => Run(parser.Clone(), Row("id", 43, "year", "2021")));
				parser.IncludeSubdir = true;
				// With subdirectories included, the .txt copy also matches, and two matches are
				// refused.
				Assert.Throws<Exception>(() => Run(parser, Row("id", 42, "year", "2021")));
				parser.ErrorHandling = EParserErrorHandling.Continue;
				// Under Continue, the same two-match case yields null.
				Assert.Null(Run(parser, Row("id", 42, "year", "2021")));
			}
			finally
			{
				// The recursive delete clears the tree even when an assertion failed.
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void LanFile_ReadsThePathAndSavesTheFileUnderItsName()
		{
			string dir = Path.Combine(Path.GetTempPath(), "prs_lan_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				string path = Path.Combine(dir, "report.pdf");
				File.WriteAllBytes(path, new byte[] { 37, 80, 68, 70, 0 });
				AddLeaf("Path");
				LanFileParser parser = new LanFileParser(AddLeaf("Report"), "Path");
				Dictionary<string, QryData> row = Row("path", path);
				Assert.Equal(new byte[] { 37, 80, 68, 70, 0 }, Run(parser, row));

				string export = Path.Combine(dir, "export");
				// SaveFile copies into the export directory and returns the name it used. A second
				// copy of the same name gets a _1 suffix instead of overwriting.
				Assert.Equal("report.pdf", parser.SaveFile(row, export));
				Assert.Equal("report_1.pdf", parser.SaveFile(row, export));
				Assert.Equal(new byte[] { 37, 80, 68, 70, 0 }, File.ReadAllBytes(Path.Combine(export, "report_1.pdf")));

				Dictionary<string, QryData> missing = Row("path", Path.Combine(dir, "gone.pdf"));
				// A missing file gives null by default, and SaveFile also returns null.
				Assert.Null(Run(parser, missing));
				Assert.Null(parser.SaveFile(missing, export));
				parser.ErrorHandling = EParserErrorHandling.Throw;
				// With Throw, the FileNotFoundException comes through.
				Assert.Throws<FileNotFoundException>(() => Run(parser, missing));
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void UriToText_DecodesByTheResponseCharset()
		{
			// The local server answers /page with Latin-1 bytes and names that charset; for any
			// other path the handler returns null.
			using (TestHttpServer server = new TestHttpServer(request => request.Url.AbsolutePath == "/page"
				? Tuple.Create("text/plain; charset=iso-8859-1", Encoding.GetEncoding("iso-8859-1").GetBytes("Grüße"))
				: null))
			{
				AddLeaf("Url");
				UriToTextParser parser = new UriToTextParser(AddLeaf("Page"), "Url");
				// ü and ß come out right only if the declared charset is used; their Latin-1 bytes
				// are not valid UTF-8.
				Assert.Equal("Grüße", Run(parser, Row("url", server.Url + "page")));
				// A failed request gives DBNull.Value, not null, unlike the file processors.
				Assert.Equal(DBNull.Value, Run(parser, Row("url", server.Url + "missing")));
				parser.ErrorHandling = EParserErrorHandling.Throw;
				Assert.ThrowsAny<System.Net.WebException>(() => Run(parser, Row("url", server.Url + "missing")));
			}
		}

		[Fact]
		public void Transform_PostsTheColumnToTheFormattedUrl()
		{
			// The handler echoes the method, raw URL, X-Token header and upper-cased body, so one
			// response shows everything the processor sent.
			using (TestHttpServer server = new TestHttpServer(request =>
			{
				if (!request.Url.AbsolutePath.StartsWith("/orders/"))
					return null;
				string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
				return Tuple.Create("text/plain", Encoding.UTF8.GetBytes(string.Join(" ", request.HttpMethod, request.RawUrl, request.Headers["X-Token"], body.ToUpper())));
			}))
			{
				AddLeaf("Body");
				AddLeaf("OrderId");
				// SourceColumn0 fills {0} in ServiceUrl, and the column named in the constructor
				// becomes the POST body.
				TransformParser parser = new TransformParser(AddLeaf("Result"), "Body") { ServiceUrl = server.Url + "orders/{0}", SourceColumn0 = "OrderId" };
				parser.RequestHeaders.Add("X-Token", "t1");
				Assert.Equal(Encoding.UTF8.GetBytes("POST /orders/42 t1 HELLO"), Run(parser, Row("body", "hello", "orderid", 42)));
				// A text value stays one path segment, whatever separators it holds.
				Assert.Equal(Encoding.UTF8.GetBytes("POST /orders/A%2F7%3Fx t1 HELLO"), Run(parser, Row("body", "hello", "orderid", "A/7?x")));

				// No handler path matches this URL, so the request fails.
				parser.ServiceUrl = server.Url + "nowhere/{0}";
				Assert.Equal(DBNull.Value, Run(parser, Row("body", "hello", "orderid", 42)));
				parser.ErrorHandling = EParserErrorHandling.Throw;
				Assert.ThrowsAny<System.Net.WebException>(() => Run(parser, Row("body", "hello", "orderid", 42)));
			}
		}

		[Fact]
		public void Odbc_BindsTheSourceColumnsAndReturnsTheFirstValue()
		{
			// Recreates the table. The two rows share id 7 and differ only in region and name.
			TestDatabase.Execute("DROP TABLE IF EXISTS prs_customer",
				"CREATE TABLE prs_customer (id bigint, region varchar(20), since timestamp, name varchar(40))",
				"INSERT INTO prs_customer VALUES (7, 'North', '2020-01-01 00:00:00', 'Ada'), (7, 'South', '2020-01-01 00:00:00', 'Bob')");
			try
			{
				// A new processor takes the connection of the query's ODBC harvester.
				((OdbcDbHarvester)_query.Harvester).ConnectionString = TestDatabase.ConnectionString;
				AddLeaf("CustomerId");
				AddLeaf("Region");
				AddLeaf("Day");
				// Slot 1 is empty, so slot 2 binds to the second marker.
				OdbcParser parser = new OdbcParser(AddLeaf("Name"), "SELECT name FROM prs_customer WHERE id = ? AND region = ? AND since < ?")
				{ SourceColumn0 = "CustomerId", SourceColumn2 = "Region", SourceColumn3 = "Day", ErrorHandling = EParserErrorHandling.Throw };
				// Id 7 and North select Ada. Bob's South row is excluded, and the 2020 timestamp
				// is before the 2021 day.
				Assert.Equal("Ada", Run(parser, Row("customerid", 7L, "region", "North", "day", new DateTime(2021, 1, 1))));
				// When no row is found, the result is DBNull.Value.
				Assert.Equal(DBNull.Value, Run(parser, Row("customerid", 8L, "region", "North", "day", new DateTime(2021, 1, 1))));

				parser.Query = "SELECT name FROM prs_no_such_table";
				Assert.ThrowsAny<Exception>(() => Run(parser, Row()));
				parser.ErrorHandling = EParserErrorHandling.Continue;
				Assert.Equal(DBNull.Value, Run(parser, Row()));
			}
			finally
			{
				// Dropping the table in finally leaves nothing behind after a failure.
				TestDatabase.Execute("DROP TABLE IF EXISTS prs_customer");
			}
		}

		[Fact]
		public void Exif_ReadsTagsOfAJpeg()
		{
			byte[] jpeg = File.ReadAllBytes(WebHost.Root + "/tests/Marshal.Tests/Data/Exif.jpg");
			AddLeaf("Photo");
			AddLeaf("FileName");
			// Each call makes a new leaf and processor for one tag id. The filename column must
			// match SuggestRegEx before any tag is read.
			Func<int, ExifParser> tag = id => new ExifParser(AddLeaf("Tag" + id), "Photo", ExifTagCollection.GetSupportedExifTag(id), "FileName", ExifParser.SuggestRegEx, false);
			Dictionary<string, QryData> row = Row("photo", jpeg, "filename", "holiday.JPG");
			Assert.Equal("2021:06:15 10:30:00", Run(tag(0x9003), row));
			Assert.Equal("Marshal", Run(tag(0x010F), row));
			// Tag values come back as text.
			Assert.Equal("0.008", Run(tag(0x829A), row));
			// A tag the photo lacks gives null.
			Assert.Null(Run(tag(0x013B), row));
			// The condition column must match before any tag is read.
			Assert.Null(Run(tag(0x9003), Row("photo", jpeg, "filename", "holiday.png")));

			ExifParser broken = tag(0x9003);
			// Three bytes are not a JPEG; with ThrowExceptions off, the failure becomes null.
			Assert.Null(Run(broken, Row("photo", new byte[] { 1, 2, 3 }, "filename", "x.jpg")));
			broken.ThrowExceptions = true;
			Assert.ThrowsAny<Exception>(() => Run(broken, Row("photo", new byte[] { 1, 2, 3 }, "filename", "x.jpg")));
		}
	}
}
