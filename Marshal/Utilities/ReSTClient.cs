using System;
using System.Net;

namespace Marshal.Utilities
{
	/// <summary>
	/// A WebClient whose requests time out after Timeout milliseconds.
	/// </summary>
	public class ReSTClient : WebClient
	{
		/// <summary>
		/// The request timeout in milliseconds. The default is WebRequest's own, 100 seconds.
		/// </summary>
		public int Timeout { get; set; } = 100000;

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			if (request != null)
				request.Timeout = Timeout;
			return request;
		}
	}
}
