/*
 * Runs a loopback HTTP server for tests. It finds a free port by briefly binding a TcpListener to
 * port 0, and HttpListener then serves that URL. A background thread passes each request to the
 * handler and writes back its content type and body, answering 404 for a null answer and 500 if
 * the handler throws.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Marshal.Tests
{
	/// <summary>
	/// An HTTP server on 127.0.0.1 and a free port, answering each request with the handler's
	/// content type and body. Url ends with '/'.
	/// </summary>
	public sealed class TestHttpServer : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		public string Url { get; private set; }

		public TestHttpServer(Func<HttpListenerRequest, Tuple<string, byte[]>> handler)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = "http://127.0.0.1:" + port + "/";
			_listener.Prefixes.Add(Url);
			_listener.Start();
			new Thread(() =>
			{
				while (_listener.IsListening)
				{
					HttpListenerContext context;
					// GetContext throws once Dispose closes the listener, which ends the thread.
					try { context = _listener.GetContext(); }
					catch (Exception) { return; }
					try
					{
						Tuple<string, byte[]> answer = handler(context.Request);
						if (answer == null) context.Response.StatusCode = 404;
						else
						{
							context.Response.ContentType = answer.Item1;
							context.Response.OutputStream.Write(answer.Item2, 0, answer.Item2.Length);
						}
					}
					catch (Exception) { context.Response.StatusCode = 500; }
					context.Response.Close();
				}
			}) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}
}
