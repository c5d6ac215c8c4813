using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Marshal.Repository.Database
{
	/// <summary>
	/// Checks shared by the repository classes.
	/// </summary>
	public static class Globals
	{
		/// <summary>
		/// A licence key is the SHA-256 digest, in hexadecimal, of the licence's guid, service name,
		/// expiry date (sortable pattern) and seat count. Any change to one of them makes the key fail.
		/// </summary>
		public static bool ValiateLicenseKey(string guid, string serviceName, DateTime expiry, int seats, string key)
		{
			if (String.IsNullOrEmpty(key)) return false;
			string text = String.Join("|", (guid ?? "").ToUpperInvariant(), serviceName ?? "", expiry.ToString("s", CultureInfo.InvariantCulture), seats.ToString(CultureInfo.InvariantCulture));
			using (SHA256 sha = SHA256.Create())
			{
				byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
				StringBuilder sb = new StringBuilder();
				foreach (byte b in hash) sb.Append(b.ToString("x2"));
				return String.Compare(sb.ToString(), key.Trim(), true) == 0;
			}
		}
	}
}
