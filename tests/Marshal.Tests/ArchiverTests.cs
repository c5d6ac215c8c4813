/*
 * Runs the built Archiver as a separate process under mono-service and checks it from outside,
 * through the event-log files it writes and through calls on its WCF contracts over HTTP and
 * net.tcp. ArchiverService copies the binaries to a fresh folder and points each endpoint at a
 * free port. It also writes or removes the machine-wide configuration file the service reads and
 * puts an Orders.xml model into the local repository before starting. Dispose stops the process
 * and puts the earlier configuration file back. The service works in its own process, so tests
 * wait for its log entries by text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Marshal.Archiver;
using Marshal.Archiver.Database.Config;
using Xunit;
using ArchiverEngine = Marshal.Archiver.Database.Engine;

namespace Marshal.Tests
{
	/// <summary>
	/// The Archiver service (003) started as the README says, under mono-service, and called over
	/// its WCF contracts. Its model is refused by the repository (no licence validates here).
	/// </summary>
	[Collection("LocalRepository")]
	public class ArchiverTests
	{
		/// <summary>
		/// The built service copied to a temporary folder with its App.config pointed at free ports,
		/// run under mono-service with the event log written to files; Dispose stops it with TERM
		/// and restores the configuration file.
		/// </summary>
		sealed class ArchiverService : IDisposable
		{
			/// <summary>
			/// A new folder for each service instance holds the binaries, the lock file and the
			/// event-log files. Dispose deletes it.
			/// </summary>
			readonly string _dir = Path.Combine(Path.GetTempPath(), "marshal-archiver-" + Guid.NewGuid().ToString("N"));
			readonly string _configPath = ArchiverEngine.ConfigurationFilePath();
			/// <summary>
			/// Holds the bytes of the configuration file that existed before the test, or null when
			/// there was none; in that case Dispose deletes the file instead of restoring it.
			/// </summary>
			readonly byte[] _savedConfig;
			public string HttpAddress, TcpAddress, Lock;

			public ArchiverService(Configuration config)
			{
				_savedConfig = File.Exists(_configPath) ? File.ReadAllBytes(_configPath) : null;
				// If starting fails partway, Dispose still stops any started process and restores
				// the configuration file before the exception goes on.
				try { Start(config); }
				catch { Dispose(); throw; }
			}

			void Start(Configuration config)
			{
				// A null configuration removes the file, so the service starts with none and has
				// to create its own.
				if (config == null) File.Delete(_configPath);
				else ArchiverEngine.SaveConfiguration(_configPath, config);
				// The model is valid on this machine for one more year and is named Orders.xml,
				// the name every job step here uses as its MarshalStructure.
				LocalRepository.Write(LocalRepository.OneModel("Marshal.Archiver", Environment.MachineName, DateTime.Now.AddYears(1)), "Orders.xml");

				string bin = Path.Combine(_dir, "bin");
				Directory.CreateDirectory(bin);
				// CodeBase is a URI, so its LocalPath gives the folder the service assembly was
				// loaded from. Only the Marshal assemblies and Newtonsoft.Json.dll are copied.
				foreach (string file in Directory.GetFiles(Path.GetDirectoryName(new Uri(typeof(MarshalArchiver).Assembly.CodeBase).LocalPath)))
				{
					if (Path.GetFileName(file).StartsWith("Marshal") || Path.GetFileName(file) == "Newtonsoft.Json.dll")
						File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
				}
				XmlDocument appConfig = new XmlDocument();
				appConfig.Load(Path.Combine(bin, "Marshal.Archiver.exe.config"));
				// Each endpoint keeps its scheme and path but gets a port found free just now. The
				// http address is kept for HttpClient and any other one for DualClient.
				foreach (XmlElement endpoint in appConfig.SelectNodes("//services/service/endpoint"))
				{
					UriBuilder address = new UriBuilder(endpoint.GetAttribute("address")) { Port = FreePort() };
					endpoint.SetAttribute("address", address.Uri.ToString());
					if (address.Scheme == "http") HttpAddress = address.Uri.ToString(); else TcpAddress = address.Uri.ToString();
				}
				appConfig.Save(Path.Combine(bin, "Marshal.Archiver.exe.config"));

				Lock = Path.Combine(_dir, "archiver.lock");
				// -l names the lock file that Stop reads the process id from, and -d names the
				// folder the service runs in.
				ProcessStartInfo psi = new ProcessStartInfo("mono-service", "-l:" + Lock + " -d:" + bin + " Marshal.Archiver.exe") { UseShellExecute = false };
				psi.EnvironmentVariables["MONO_IOMAP"] = "all";
				// Event-log entries are written as files under this folder, and Log reads them
				// from its Application subfolder.
				psi.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(_dir, "eventlog");
				// The service may still be starting after the launcher exits, so startup counts as
				// done only once the "Service hosts:" entry appears, within 30 seconds.
				Process.Start(psi).WaitForExit();
				WaitForLog("Service hosts:", 30);
			}

			static int FreePort()
			{
				TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
				listener.Start();
				int port = ((IPEndPoint)listener.LocalEndpoint).Port;
				listener.Stop();
				return port;
			}

			/// <summary>
			/// The messages of the event log entries, oldest first.
			/// </summary>
			public List<string> Log()
			{
				string folder = Path.Combine(_dir, "eventlog", "Application");
				if (!Directory.Exists(folder)) return new List<string>();
				// Entry files are named by number and sorted as integers, so 10 comes after 9.
				// Each entry keeps only the text after the line holding "ReplacementStrings:",
				// with the trailing NUL removed.
				return Directory.GetFiles(folder, "*.log")
					.OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
					.Select(f => File.ReadAllText(f))
					.Where(t => t.EndsWith("\0"))  // an entry still being written is read on the next call
					.Select(t => t.Substring(t.IndexOf('\n', t.IndexOf("ReplacementStrings:")) + 1).TrimEnd('\0'))
					.ToList();
			}

			public string WaitForLog(string text, int seconds)
			{
				// Polls every 200 ms and returns the first entry containing the text. On timeout
				// the exception lists every entry read, to show what was logged instead.
				for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
				{
					string entry = Log().FirstOrDefault(m => m.Contains(text));
					if (entry != null) return entry;
				}
				throw new Exception("No event log entry with \"" + text + "\" in:\n" + string.Join("\n--\n", Log()));
			}

			public void Stop()
			{
				if (Lock == null || !File.Exists(Lock)) return;
				// The lock file holds the process id. After TERM the loop waits up to 150 × 200 ms
				// = 30 seconds for the lock file to go.
				Process.Start("kill", "-TERM " + File.ReadAllText(Lock).Trim()).WaitForExit();
				for (int i = 0; i < 150 && File.Exists(Lock); i++) Thread.Sleep(200);
			}

			public void Dispose()
			{
				// The configuration is restored and the folder removed even when stopping throws.
				try { Stop(); }
				finally
				{
					if (_savedConfig != null) File.WriteAllBytes(_configPath, _savedConfig);
					else File.Delete(_configPath);
					if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
				}
			}
		}

		class Callback : IOnDemandDualCallback
		{
			public readonly List<string> Messages = new List<string>();
			public void Message(long msgIndex, string msg, State state, MessageType type)
			{
				// Each message is stored as index, state, type and text; the tests only check that
				// none arrived.
				lock (Messages) Messages.Add(msgIndex + " " + state + " " + type + " " + msg);
			}
		}

		static Job NewJob(string name, bool enabled, bool onDemand)
		{
			// Each job has one step on the Orders.xml model, with the temporary folder as export
			// root and full logging.
			Job job = new Job { Name = name, Enabled = enabled, OnDemand = onDemand, LogLevel = eJobLogLevel.Full };
			job.Steps.Add(new Step { MarshalStructure = "Orders.xml", ExportRootDirectory = Path.GetTempPath() });
			return job;
		}

		/// <summary>
		/// An on-demand job, a job that is not on demand and a disabled job.
		/// </summary>
		static Configuration ThreeJobs()
		{
			// The order matters: the schedule test reaches Nightly and Retired as Jobs[1] and
			// Jobs[2].
			Configuration config = new Configuration();
			config.Jobs.Add(NewJob("Ondemand", true, true));
			config.Jobs.Add(NewJob("Nightly", true, false));
			config.Jobs.Add(NewJob("Retired", false, true));
			return config;
		}

		static IOnDemand HttpClient(ArchiverService service)
		{
			return new ChannelFactory<IOnDemand>(new BasicHttpBinding(), service.HttpAddress).CreateChannel();
		}

		/// <summary>
		/// Closing a duplex session channel times out under Mono, so the tests abort theirs.
		/// </summary>
		static IOnDemandDual DualClient(ArchiverService service, Callback callback)
		{
			// Opens a duplex channel over net.tcp without security, and messages the service sends
			// back reach the given Callback.
			return new DuplexChannelFactory<IOnDemandDual>(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None), service.TcpAddress).CreateChannel();
		}

		[Fact]
		public void Service_CreatesItsConfiguration_OpensItsHosts_AndStopsOnTerm()
		{
			using (ArchiverService service = new ArchiverService(null))
			{
				// The service wrote a default configuration with the LocalRepository location and
				// no jobs.
				Configuration created = ArchiverEngine.LoadConfiguration(ArchiverEngine.ConfigurationFilePath());
				Assert.Equal("LocalRepository", created.RepositoryLocation);
				Assert.Empty(created.Jobs);
				// One second is enough because the entry is expected to be there once Start has
				// returned. The service's log texts use \r\n line breaks.
				Assert.Contains("Enabled jobs:\r\nNone", service.WaitForLog("Starting up jobs...", 1));
				Assert.Contains("Marshal.Archiver.OnDemandService", service.WaitForLog("Service hosts:", 1));
				// An unknown job is answered with a result that carries the message, not with a
				// fault.
				Assert.Equal("The job \"Nightly\" could not be found/is not enabled", HttpClient(service).Execute("Nightly", null, null).Message);

				service.Stop();

				// After TERM the service has removed its lock file and no longer answers.
				Assert.False(File.Exists(service.Lock));
				Assert.ThrowsAny<CommunicationException>(() => HttpClient(service).Execute("Nightly", null, null));
			}
		}

		[Fact]
		public void Calls_ToAnUnknownJob_AJobNotOnDemand_OrADisabledJob_AreRefusedOverBothContracts()
		{
			using (ArchiverService service = new ArchiverService(ThreeJobs()))
			{
				string startup = service.WaitForLog("Starting up jobs...", 1);
				Assert.Contains("Enabled jobs:\r\nOndemand, on demand\r\nNightly\r\n", startup);
				Assert.Contains("Disabled jobs:\r\nRetired\r\n", startup);

				Callback callback = new Callback();
				IOnDemand http = HttpClient(service);
				IOnDemandDual dual = DualClient(service, callback);
				// The same three calls go through Execute over HTTP and ExecuteInMemory over
				// net.tcp, and both must give the same results.
				foreach (Func<string, JobResult> call in new Func<string, JobResult>[] { j => http.Execute(j, null, null), j => dual.ExecuteInMemory(j, null, null) })
				{
					// "nightly" in lower case is still matched to the Nightly job and then refused
					// as not on demand. A disabled job gets the same message as an unknown one.
					JobResult unknown = call("Missing"), notOnDemand = call("nightly"), disabled = call("Retired");
					Assert.Equal(new object[] { "Missing", false, "The job \"Missing\" could not be found/is not enabled", 0 },
						new object[] { unknown.JobName, unknown.OK, unknown.Message, unknown.StepResults.Count });
					Assert.Equal("Execute ignored; the job \"nightly\" does not allow on demand execution", notOnDemand.Message);
					Assert.False(notOnDemand.OK);
					Assert.Equal("The job \"Retired\" could not be found/is not enabled", disabled.Message);
				}
				((ICommunicationObject)dual).Abort();
				// No progress was sent back, and none of the six calls started a job.
				Assert.Empty(callback.Messages);
				Assert.DoesNotContain(service.Log(), m => m.Contains("Starting job"));
			}
		}

		[Fact]
		public void OnDemandRun_OfAModelTheRepositoryRefuses_IsLoggedAndTheStepGoesOn()
		{
			using (ArchiverService service = new ArchiverService(ThreeJobs()))
			{
				// Parameters and extra arguments go over HTTP; over net.tcp both are null.
				JobResult overHttp = HttpClient(service).Execute("Ondemand", new Dictionary<string, string> { { "Year", "2024" } }, new object[] { 1 });
				Callback callback = new Callback();
				IOnDemandDual dual = DualClient(service, callback);
				JobResult overTcp = dual.Execute("Ondemand", null, null);
				((ICommunicationObject)dual).Abort();

				foreach (JobResult result in new[] { overHttp, overTcp })
				{
					// The run still counts as OK for the job and its single step, with an empty
					// message and no server file.
					Assert.True(result.OK, result.Message);
					Assert.Equal(new object[] { "Ondemand", "" }, new object[] { result.JobName, result.Message });
					StepResult step = Assert.Single(result.StepResults);
					Assert.Equal(new object[] { "Orders.xml", true, "" }, new object[] { step.MarshalStructureName, step.OK, step.ServerFile });
				}
				// The refused step never reaches the export, so no progress message is sent back.
				Assert.Empty(callback.Messages);
				// Each of the two runs logged its start and the model refusal once.
				Assert.Equal(2, service.Log().Count(m => m == "Unable to load <Orders.xml> from repository. The affected step(s) cannot execute in Job <Ondemand>."));
				Assert.Equal(2, service.Log().Count(m => m == "Starting job on demand: Ondemand"));

				// ExecuteOneWay returns no result. Its run is logged as "Starting job:" rather
				// than "Starting job on demand:", and the loop waits up to 30 seconds for the
				// third refusal.
				HttpClient(service).ExecuteOneWay("Ondemand", null, null);
				service.WaitForLog("Starting job: Ondemand", 30);
				for (int i = 0; i < 150 && service.Log().Count(m => m.StartsWith("Unable to load <Orders.xml>")) < 3; i++) Thread.Sleep(200);
				Assert.Equal(3, service.Log().Count(m => m.StartsWith("Unable to load <Orders.xml>")));
			}
		}

		[Fact]
		public void Schedule_ArmsItsTimer_AndRunsAnEnabledJobThatIsNotOnDemand()
		{
			Configuration config = ThreeJobs();
			// Twenty seconds leaves time for the service to start before the schedule falls due.
			DateTime due = DateTime.Now.AddSeconds(20);
			config.Jobs[1].Schedules.Add(new Schedule(due));
			// Retired gets the same schedule, but as a disabled job it must never run.
			config.Jobs[2].Schedules.Add(new Schedule(due));
			using (ArchiverService service = new ArchiverService(config))
			{
				Assert.Contains("Nightly, scheduled", service.WaitForLog("Starting up jobs...", 1));
				// Right after startup nothing has run yet.
				Assert.DoesNotContain(service.Log(), m => m.StartsWith("Starting job"));

				service.WaitForLog("Starting job: Nightly", 60);
				service.WaitForLog("Unable to load <Orders.xml> from repository. The affected step(s) cannot execute in Job <Nightly>.", 30);
				// The run did not happen before its due time, allowing one second.
				Assert.True(DateTime.Now >= due.AddSeconds(-1));
				Assert.DoesNotContain(service.Log(), m => m.Contains("Retired") && !m.StartsWith("Starting up jobs"));
			}
		}

		[Fact]
		public void PreProcessorParameters_WrittenForThePreProcessor_AreReadBackWithItsChanges()
		{
			Dictionary<string, string> parameters = new Dictionary<string, string> { { "Year", "2024" }, { "Customer", "A & \"B\" <C>" }, { "", "dropped" } };
			// Create writes the parameters to a new file and returns its path. The pair with an
			// empty key is left out, as the loaded result shows.
			string file = PreProcessorParameters.Create(parameters);
			string script = Path.GetTempFileName();
			try
			{
				// The file lies in a Marshal.Archiver folder under the machine's common
				// application data folder.
				Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RISE to Galletia Software", "Marshal.Archiver"), Path.GetDirectoryName(file));
				// A pre-processor gets the file as its one argument and may change the parameters in it.
				File.WriteAllText(script, "#!/bin/bash\nsed -i 's/ppp:Value=\"2024\"/ppp:Value=\"2025\"/' \"$1\"\n");
				Process.Start("chmod", "+x " + script).WaitForExit();
				Process p = Process.Start(new ProcessStartInfo(script, "\"" + file + "\"") { UseShellExecute = false });
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);

				// Load returns the changed value, and the text with &, quotes and angle brackets
				// comes back unchanged. A missing file loads as an empty dictionary.
				Assert.Equal(new Dictionary<string, string> { { "Year", "2025" }, { "Customer", "A & \"B\" <C>" } }, PreProcessorParameters.Load(file));
				Assert.Empty(PreProcessorParameters.Load(file + ".missing"));
			}
			finally
			{
				File.Delete(file);
				File.Delete(script);
			}
		}
	}
}
