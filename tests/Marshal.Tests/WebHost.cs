/*
 * Starts a FastCGI Mono server for an application folder on one port, then nginx with the folder's
 * nginx.conf and a fresh temp prefix, and waits until both ports accept connections. Dispose stops
 * nginx with the same prefix and config, then kills the FastCGI process if it is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Marshal.Tests
{
	/// <summary>
	/// Serves an ASP.NET application folder as the README says: fastcgi-mono-server4 behind nginx,
	/// with the nginx.conf the folder ships. Stops both on Dispose.
	/// </summary>
	public sealed class WebHost : IDisposable
	{
		/// <summary>
		/// Two folders above this source file's folder, taken from the compile-time caller path.
		/// </summary>
		public static readonly string Root = FindRoot();
		readonly Process _fastCgi;
		readonly string _prefix = Path.Combine(Path.GetTempPath(), "marshal-nginx-" + Guid.NewGuid().ToString("N"));
		readonly string _conf;

		public WebHost(string appFolder, string virtualPath, int fastCgiPort, int httpPort)
		{
			string dir = Path.Combine(Root, appFolder);
			_conf = Path.Combine(dir, "nginx.conf");
			Directory.CreateDirectory(_prefix);
			ProcessStartInfo psi = new ProcessStartInfo("fastcgi-mono-server4", "/applications=" + virtualPath + ":" + dir + " /socket=tcp:127.0.0.1:" + fastCgiPort) { UseShellExecute = false };
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			_fastCgi = Process.Start(psi);
			// Waiting here covers only the launch command; readiness is checked by WaitFor.
			Process.Start("nginx", "-p " + _prefix + " -c " + _conf).WaitForExit();
			WaitFor(fastCgiPort);
			WaitFor(httpPort);
		}

		static void WaitFor(int port)
		{
			// Up to 100 tries 200 ms apart, about 20 seconds, before throwing TimeoutException.
			for (int i = 0; i < 100; i++)
			{
				try { using (new TcpClient("127.0.0.1", port)) return; }
				catch (SocketException) { Thread.Sleep(200); }
			}
			throw new TimeoutException("Nothing listens on port " + port);
		}

		static string FindRoot([CallerFilePath] string file = "")
		{
			return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));
		}

		public void Dispose()
		{
			Process.Start("nginx", "-p " + _prefix + " -c " + _conf + " -s stop").WaitForExit();
			if (!_fastCgi.HasExited) _fastCgi.Kill();
		}
	}
}
