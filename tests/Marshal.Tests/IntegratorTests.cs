/*
 * Exercises the Integrator's SOAP services over HTTP against an app hosted once per class by
 * IntegratorHost, and tests ExportManager directly; ExportManager hands out a session's export
 * files as fixed-size chunks. Call posts a SOAP envelope in the service's namespace and returns
 * the single element of the answer's Body, including a Fault, which Fault then reduces to its
 * faultstring. A session is a folder under the hosted app's Exports folder, and tests create or
 * remove those folders directly to set up each case. A buffer length given to one ExportManager is
 * used by later managers on the same session, which is how the service and the parameterless
 * constructor read chunks of the right size.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Marshal.Integrator;
using Xunit;

namespace Marshal.Tests
{
	/// <summary>
	/// The Integrator served as the README starts it (fastcgi-mono-server4 behind nginx on 127.0.0.1:8092).
	/// </summary>
	public sealed class IntegratorHost : IDisposable
	{
		/// <summary>
		/// The host ports must agree with the app's nginx.conf, which the export-root test rewrites
		/// for the second host it starts.
		/// </summary>
		readonly WebHost _host = new WebHost("Marshal.Integrator", "/", 9092, 8092);
		public void Dispose() { _host.Dispose(); }
	}

	[Collection("LocalRepository")]
	public class IntegratorTests : IClassFixture<IntegratorHost>
	{
		static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		static readonly string ExportsRoot = Path.Combine(WebHost.Root, "Marshal.Integrator", "Exports");

		/// <summary>Posts a SOAP envelope to service.asmx and returns the element in the answer's Body.</summary>
		static XElement Call(string service, string method, int httpPort, params (string Name, object Value)[] args)
		{
			// Each service has its own namespace; the method element, its arguments and the quoted
			// SOAPAction all use it.
			XNamespace ns = "http://sylebex.com/Marshal.Integrator." + service + "/";
			XElement envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
				new XElement(ns + method, args.Select(a => new XElement(ns + a.Name, a.Value)))));
			string answer;
			using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
			{
				client.Headers["Content-Type"] = "text/xml; charset=utf-8";
				client.Headers["SOAPAction"] = "\"" + ns + method + "\"";
				try
				{
					// The element names and their order must match the service method's
					// parameters.
					answer = client.UploadString("http://127.0.0.1:" + httpPort + "/" + service + ".asmx", envelope.ToString());
				}
				catch (WebException e) when (e.Response != null)
				{
					answer = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
				}
			}
			// Single() requires exactly one element in the Body, whether it is a result or a
			// fault.
			return XDocument.Parse(answer).Root.Element(Soap + "Body").Elements().Single();
		}

		static XElement Call(string service, string method, params (string Name, object Value)[] args)
		{
			return Call(service, method, 8092, args);
		}

		static string Fault(XElement body)
		{
			Assert.Equal(Soap + "Fault", body.Name);
			return (string)body.Element("faultstring");
		}

		/// <summary>
		/// Read and Begin take the same arguments, except that Begin also takes bufferLength; the
		/// tuple names become the element names.
		/// </summary>
		static (string, object)[] ReadArgs(string model) => new (string, object)[] { ("marshalStructureName", model), ("exportFilter", ""), ("customExportHeader", ""), ("executeImport", false) };
		static (string, object)[] BeginArgs(string model) => new (string, object)[] { ("marshalStructureName", model), ("exportFilter", ""), ("customExportHeader", ""), ("bufferLength", 1024), ("executeImport", false) };

		[Fact]
		public void ReadAndBeginAnswerNotFoundForAModelTheRepositoryRefuses()
		{
			LocalRepository.Write(LocalRepository.OneModel("Marshal.Integrator", "seat-1", DateTime.Now.AddYears(1)), "Orders.xml");
			// Removing the Exports folder first lets the asserts below show that the services
			// recreate it and leave nothing in it.
			if (Directory.Exists(ExportsRoot)) Directory.Delete(ExportsRoot, true);

			// The repository holds a model whose key does not validate, and both services answer
			// as if the model did not exist.
			Assert.Contains("Marshal structure \"Orders.xml\" not found", Fault(Call("IIntegrate", "Read", ReadArgs("Orders.xml"))));
			Assert.Contains("Marshal structure \"Orders.xml\" not found", Fault(Call("IExport", "Begin", BeginArgs("Orders.xml"))));
			Assert.True(Directory.Exists(ExportsRoot));
			Assert.Empty(Directory.GetFileSystemEntries(ExportsRoot));
		}

		[Fact]
		public void ServicesRefuseToExportWithoutExportRootDirectory()
		{
			// A copy of the hosted app in a temp folder, so that its Web.config can be changed
			// without touching the shared host.
			string app = Path.Combine(Path.GetTempPath(), "marshal-integrator-" + Guid.NewGuid().ToString("N"));
			string source = Path.Combine(WebHost.Root, "Marshal.Integrator");
			Directory.CreateDirectory(Path.Combine(app, "bin"));
			foreach (string file in Directory.GetFiles(source, "*.as?x").Concat(Directory.GetFiles(Path.Combine(source, "bin"))))
			{
				File.Copy(file, file.Replace(source, app));
			}
			XDocument config = XDocument.Load(Path.Combine(source, "Web.config"));
			// Single() requires the setting to be present exactly once before it is removed.
			config.Descendants("add").Single(e => (string)e.Attribute("key") == "ExportRootDirectory").Remove();
			config.Save(Path.Combine(app, "Web.config"));
			// Both ports are moved so that this second host does not collide with the class
			// fixture's host.
			File.WriteAllText(Path.Combine(app, "nginx.conf"), File.ReadAllText(Path.Combine(source, "nginx.conf")).Replace(":8092", ":8192").Replace(":9092", ":9192"));
			try
			{
				using (new WebHost(app, "/", 9192, 8192))
				{
					Assert.Contains("Invalid export root directory", Fault(Call("IExport", "Begin", 8192, BeginArgs("Orders.xml"))));
					Assert.Contains("Invalid export root directory", Fault(Call("IIntegrate", "Read", 8192, ReadArgs("Orders.xml"))));
				}
			}
			finally
			{
				Directory.Delete(app, true);
			}
		}

		[Fact]
		public void ReadOfAnUnknownSessionAndEndOfAnEmptySessionFail()
		{
			// The Exports folder is created so that the failure comes from the session and not
			// from a missing root.
			Directory.CreateDirectory(ExportsRoot);
			Assert.Contains("Invalid session", Fault(Call("IExport", "Read", ("session", Guid.NewGuid().ToString()))));
			Assert.Contains("Invalid session", Fault(Call("IExport", "End", ("session", ""))));
		}

		[Fact]
		public void ServiceReadsAChunkOfASessionAndEndRemovesIt()
		{
			string session = Guid.NewGuid().ToString();
			Directory.CreateDirectory(Path.Combine(ExportsRoot, session));
			File.WriteAllText(Path.Combine(ExportsRoot, session, "Orders.xml"), "<Orders/>");
			// Constructing with length 5 records that length for the session. The 9-byte file then
			// takes 2 chunks: 5 bytes and 4 bytes.
			Assert.Equal(2, new ExportManager(ExportsRoot, session, 5).ChunksRemaining);

			// Result of the service's Read call, which uses the session's stored length of 5.
			XElement result = Call("IExport", "Read", ("session", session)).Elements().Single();
			XNamespace ns = result.Name.Namespace;
			Assert.Equal("Orders.xml", (string)result.Element(ns + "FileName"));
			Assert.Equal("<Orde", Encoding.UTF8.GetString(Convert.FromBase64String((string)result.Element(ns + "Buf"))));
			Assert.Equal(1, (int)result.Element(ns + "ChunksRemaining"));
			Assert.False((bool)result.Element(ns + "EndOfFile"));
			Assert.False((bool)result.Element(ns + "EndOfExport"));

			// End answers with an empty response element and removes the session folder.
			Assert.Empty(Call("IExport", "End", ("session", session)).Elements());
			Assert.False(Directory.Exists(Path.Combine(ExportsRoot, session)));
		}

		[Fact]
		public void ExportManagerReadsAnExportToTheEndInChunks()
		{
			string root = Path.Combine(Path.GetTempPath(), "marshal-exports-" + Guid.NewGuid().ToString("N"));
			string session = Guid.NewGuid().ToString();
			// The session holds a 10-byte index file at its top and an 8-byte file in a subfolder.
			Directory.CreateDirectory(Path.Combine(root, session, "0001"));
			File.WriteAllText(Path.Combine(root, session, "Orders_index.xml"), "0123456789");
			File.WriteAllText(Path.Combine(root, session, "0001", "Orders_1.xml"), "abcdefgh");
			try
			{
				// A zero buffer length is rejected with exactly this message.
				Assert.Equal("Invalid buffer length", Assert.Throws<Exception>(() => new ExportManager(root, session, 0)).Message);
				// With 4 bytes per chunk: ceil(10/4)=3 chunks plus ceil(8/4)=2 chunks, giving 5.
				Assert.Equal(5, new ExportManager(root, session, 4).ChunksRemaining);
				var expected = new[]
				{
					("Orders_index.xml", "0123", false, 4), ("Orders_index.xml", "4567", false, 3), ("Orders_index.xml", "89", true, 2),
					("0001/Orders_1.xml", "abcd", false, 1), ("0001/Orders_1.xml", "efgh", true, 0),
				};
				// Each step uses a fresh ExportManager, so the read position and buffer length
				// must persist in the session between instances. FileName is relative to the
				// session, with separators normalised before comparing. The last chunk of each
				// file sets EndOfFile, and EndOfExport comes exactly when no chunks remain.
				foreach (var (file, text, endOfFile, remaining) in expected)
				{
					exportRead chunk = new ExportManager(root, session).Read();
					Assert.Equal(file, chunk.FileName.Replace('\\', '/'));
					Assert.Equal(text, Encoding.ASCII.GetString(chunk.Buf));
					Assert.Equal(endOfFile, chunk.EndOfFile);
					Assert.Equal(remaining, chunk.ChunksRemaining);
					Assert.Equal(remaining == 0, chunk.EndOfExport);
				}
				// The final read of an export deletes its session folder.
				Assert.False(Directory.Exists(Path.Combine(root, session)));

				string empty = Guid.NewGuid().ToString();
				Directory.CreateDirectory(Path.Combine(root, empty));
				File.WriteAllText(Path.Combine(root, empty, "Orders.xml"), "");
				// An empty file still counts as one chunk, and that chunk's read ends the export.
				Assert.Equal(1, new ExportManager(root, empty, 4).ChunksRemaining);
				Assert.True(new ExportManager(root, empty).Read().EndOfExport);
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}
	}
}
