using System;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Marshal.Model;

namespace Marshal
{
	/// <summary>
	/// Helpers shared by the whole engine: the event log, element name checks, model version checks
	/// and hashing.
	/// </summary>
	public class Globals
	{
		/// <summary>
		/// Writes to the "Application" event log under the source "Marshal", once a host has set
		/// LogEvents.
		/// </summary>
		public class EventLogger
		{
			public const string sSource = "Marshal";
			public const string sLog = "Application";
			public static bool LogEvents = false;

			public static void Log(string message, EventLogEntryType type)
			{
				if (LogEvents)
				{
					// Logging must never throw into the caller, so a missing right to create the
					// source, or any other failure, is swallowed.
					try
					{
						if (!EventLog.SourceExists(sSource))
							EventLog.CreateEventSource(sSource, sLog);
						EventLog.WriteEntry(sSource, message, type);
					}
					catch (Exception) { }
				}
			}
		}

		#region Versions

		/// <summary>
		/// Models saved by an engine before this version keep the ODBC settings on each query
		/// instead of in a harvester, and their blob leaves are not yet split into sections.
		/// </summary>
		public static readonly Version HarvestersAndBlobSections = new Version(1, 0, 0, 0);

		public static Version EngineVersion
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		/// <summary>
		/// A version that can't be read counts as not older, so nothing is changed on load.
		/// </summary>
		private static bool IsOlderThan(string modelVersion, Version version)
		{
			Version v;
			return Version.TryParse(modelVersion, out v) && v < version;
		}

		public static bool ShouldUpdateBlobs(string modelVersion)
		{
			return IsOlderThan(modelVersion, HarvestersAndBlobSections);
		}

		public static bool ShouldUpdateHarvesters(string modelVersion)
		{
			return IsOlderThan(modelVersion, HarvestersAndBlobSections);
		}

		public static bool IsModelNewerThanEngine(Structure structure)
		{
			Version v;
			return Version.TryParse(structure.LoadedModelVersion, out v) && v > EngineVersion;
		}

		#endregion

		public static bool IsValidXmlElementName(string name)
		{
			if (string.IsNullOrEmpty(name))
				return false;
			try
			{
				XmlConvert.VerifyNCName(name);
				return true;
			}
			catch (XmlException)
			{
				return false;
			}
		}

		#region Hashing and encoding

		/// <summary>
		/// The hash in BinHex.
		/// </summary>
		private static string Hash(HashAlgorithm algorithm, byte[] data)
		{
			using (algorithm)
			{
				return ToBinHexString(algorithm.ComputeHash(data));
			}
		}

		public static string CalculateMD5Hash(byte[] data)
		{
			return Hash(MD5.Create(), data);
		}

		public static string CalculateSHA1Hash(byte[] data)
		{
			return Hash(SHA1.Create(), data);
		}

		public static string CalculateSHA256Hash(byte[] data)
		{
			return Hash(SHA256.Create(), data);
		}

		public static string CalculateSHA384Hash(byte[] data)
		{
			return Hash(SHA384.Create(), data);
		}

		public static string CalculateSHA512Hash(byte[] data)
		{
			return Hash(SHA512.Create(), data);
		}

		/// <summary>
		/// BinHex as XML Schema's hexBinary writes it: two upper-case digits per byte.
		/// </summary>
		public static string ToBinHexString(byte[] data)
		{
			StringBuilder sb = new StringBuilder(data.Length * 2);
			foreach (byte b in data)
				sb.Append(b.ToString("X2"));
			return sb.ToString();
		}

		/// <summary>
		/// Reads either case; an odd number of digits or a non-hex character throws.
		/// </summary>
		public static byte[] FromBinHexString(string binHex)
		{
			if (binHex.Length % 2 != 0)
				throw new FormatException("A BinHex string must have an even number of digits.");
			byte[] data = new byte[binHex.Length / 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = Convert.ToByte(binHex.Substring(i * 2, 2), 16);
			return data;
		}

		#endregion
	}
}
