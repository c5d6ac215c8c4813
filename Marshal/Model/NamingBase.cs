/*
 * Holds the settings that turn format strings and column data into names the file system accepts,
 * plus the shared logic that applies them. CustomSafeName runs a name through HTML and URL
 * decoding, the regex cleaner, RemoveString and per-character mapping. SafeName then strips
 * characters the platform rejects, protects reserved device names and falls back to another name
 * or a GUID. Counters keyed by lowercased path number names until ResetCounter clears them. The
 * settings appear in a property grid through their attributes and go to and from XML through
 * LoadXml and WriteXml.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.ComponentModel;
using System.IO;

namespace Marshal.Model
{
	public class NamingBase
	{
		/// <summary>
		/// Reserved device names, compared against the lowercased name without its extension.
		/// </summary>
		public static HashSet<string> InvalidNames = new HashSet<string>(new[] { "con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9" });
		protected Structure _structure;
		/// <summary>
		/// Counter values per lowercased path; they are kept across calls, so each name in the same
		/// path can get the next number.
		/// </summary>
		protected Dictionary<string, int> _counter = new Dictionary<string, int>();
		/// <summary>
		/// A second per-path counter with the same rules, read and advanced through
		/// GetFallbackCounter.
		/// </summary>
		protected Dictionary<string, int> _fallbackCounter = new Dictionary<string, int>();

		#region Enumerations

		/// <summary>
		/// Lets the property grid offer the column names of the structure's leaves for ColumnName.
		/// The list is not exclusive, so other text can still be typed.
		/// </summary>
		protected class LeafConverter : StringConverter
		{
			public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				// Assumes the grid's Instance is a NamingBase whose Structure is set; otherwise
				// the loop dereferences null.
				var instance = context.Instance as NamingBase;

				var names = new List<string>();
				foreach (var leaf in instance.Structure.Leaves)
					names.Add(leaf.ColumnName);

				return new StandardValuesCollection(names);
			}

			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
			{
				return false;
			}
		}

		#endregion

		#region Properties

		[Browsable(false)]
		public Structure Structure
		{
			get { return _structure; }
		}

		/// <summary>
		/// FileNaming passes this as the fallback name and uses "Object" when it is empty.
		/// </summary>
		[DisplayName("Default column value"), Category("A - Basic configuration"), Description("This value is used for the folder name if the structure column does not contain a valid name.")]
		[RefreshProperties(RefreshProperties.All)]
		public string DefaultColumnValue { get; set; } = "Unknown";

		[DisplayName("Enabled"), Category("A - Basic configuration"), Description("Specify whether the naming should be used")]
		[RefreshProperties(RefreshProperties.All)]
		public bool Enabled { get; set; }

		/// <summary>
		/// FileNaming uses a limit of 32 when this is 0 or less.
		/// </summary>
		[DisplayName("Max name length"), Category("A - Basic configuration"), Description("The maximum number of characters in a folder name")]
		[RefreshProperties(RefreshProperties.All)]
		public int MaxNameLength { get; set; } = 40;

		[DisplayName("Remove string"), Category("A - Basic configuration"), Description("Removes all occurrences of the specified string from the folder names")]
		[RefreshProperties(RefreshProperties.All)]
		public string RemoveString { get; set; } = "";
		
		/// <summary>
		/// Read-only hint text shown in the property grid.
		/// </summary>
		[DisplayName("1 - Integer Counter"), Category("B - Parts"), Description("Use an integer counter to name your directory/file. Example NameFormat: {1:000000} gives you in integer number padded with zeros to six digits.")]
		[RefreshProperties(RefreshProperties.All)]
		public string CounterFormat { get; } = @"NameFormat example: {1:000000}";

		[DisplayName("2 - Date and Time"), Category("B - Parts"), Description("Use a DateTime to name your directory/file. Example NameFormat: {2:yyyy-MM-ddTHH:mm:ss}")]
		[RefreshProperties(RefreshProperties.All)]
		public string DateFormat { get; } = @"NameFormat example: {2:yyyy-MM-ddTHH:mm:ss}";

		[DisplayName("3 - GUID"), Category("B - Parts"), Description("Use a Globaly Unique IDentifier (GUID) to name your directory/file. Example NameFormat: {3} ")]
		[RefreshProperties(RefreshProperties.All)]
		public string GuidFormat { get; } = @"NameFormat example: {3}";

		[DisplayName("0 - Structure Column"), Category("B - Parts"), TypeConverter(typeof(LeafConverter)), Description("Use the content of a Structure node column to name the directory/file. Example NameFormat: {0}")]
		[RefreshProperties(RefreshProperties.All)]
		public string ColumnName { get; set; }

		/// <summary>
		/// An index above 3 in this format makes String.Format throw.
		/// </summary>
		[DisplayName("NameFormat"), Category("C - Format"), DefaultValue("{0}"), Description("Formatting string form the name. You can edit the formatting as you desire. Use {0} for column data, {1} for integer counter, {2} for DateTime and {3} for GUID or a combination of these.")]
		public string NameFormat { get; set; } = @"{0}";

		[DisplayName("Regular expression"), Category("D - Invalid characters"), Description("Replace any unwanted characters from the filename using regular expressions.")]
		[RefreshProperties(RefreshProperties.All)]
		public RegexFilenameCleaner RegexFilenameCleaner { get; set; } = new RegexFilenameCleaner(true);

		[DisplayName("Replace \\ with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapBackSlash { get; set; } = "-";

		[DisplayName("Replace / with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapSlash { get; set; } = @"-";

		[DisplayName("Replace : with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapColon { get; set; } = @"-";

		[DisplayName("Replace * with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapAsterisk { get; set; } = @"-";

		[DisplayName("Replace ? with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapQuestionMark { get; set; } = @"-";

		[DisplayName("Replace \" with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapQuotationMark { get; set; } = "-";

		[DisplayName("Replace < with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapLT { get; set; } = "-";

		[DisplayName("Replace > with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapGT { get; set; } = "-";

		[DisplayName("Replace | with"), Category("E - Invalid characters"), Description("Map characters that are not allowed in folder or file names")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapPipe { get; set; } = "-";

		[DisplayName("Replace # with"), Category("E - Invalid characters"), Description("The # character is allowed in file and folder names, however it will limit your possibilities to link to your files since # represents anchors in URI:s. We recommend that you remove # characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapHash { get; set; } = "-";
		
		[DisplayName("Replace [ with"), Category("F - Special characters"), DefaultValue("["), Description("The [ character is allowed in file and folder names, however we recommend that you remove [ characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapLBP { get; set; } = @"-";

		[DisplayName("Replace ] with"), Category("F - Special characters"), DefaultValue("]"), Description("The ] character is allowed in file and folder names, however we recommend that you remove ] characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapRBP { get; set; } = @"-";

		[DisplayName("Replace { with"), Category("F - Special characters"), DefaultValue("{"), Description("The { character is allowed in file and folder names, however we recommend that you remove { characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapLCP { get; set; } = @"-";

		[DisplayName("Replace } with"), Category("F - Special characters"), DefaultValue("}"), Description("The } character is allowed in file and folder names, however we recommend that you remove } characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapRCP { get; set; } = @"-";

		[DisplayName("Replace ampersand with"), Category("F - Special characters"), DefaultValue("&"), Description("The ampersand character is allowed in file and folder names, however we recommend that you remove ampersand characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapAMP { get; set; } = @"-";

		[DisplayName("Replace + with"), Category("F - Special characters"), DefaultValue("+"), Description("The + character is allowed in file and folder names, however we recommend that you remove + characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapPlus { get; set; } = @"-";

		[DisplayName("Replace % with"), Category("F - Special characters"), DefaultValue("%"), Description("The % character is allowed in file and folder names, however we recommend that you remove % characters from your file names.")]
		[RefreshProperties(RefreshProperties.All)]
		public string MapPercent { get; set; } = @"-";

		[Browsable(false)]
		public Dictionary<string, int> Counter { get { return _counter; } }

		[Browsable(false)]
		public Dictionary<string, int> FallbackCounter { get { return _fallbackCounter; } }
		#endregion

		#region Constructor

		public NamingBase(Structure structure)
		{
			_structure = structure;
		}

		/// <summary>
		/// Copies every setting and gets its own RegexFilenameCleaner copy. The Structure reference
		/// is shared, and the counters start empty, so numbering restarts for the copy.
		/// </summary>
		public NamingBase(NamingBase namingBase) : this(namingBase.Structure)
		{
			ColumnName = namingBase.ColumnName;
			NameFormat = namingBase.NameFormat;
			Enabled = namingBase.Enabled;
			DefaultColumnValue = namingBase.DefaultColumnValue;
			MapBackSlash = namingBase.MapBackSlash;
			MapSlash = namingBase.MapSlash;
			MapColon = namingBase.MapColon;
			MapAsterisk = namingBase.MapAsterisk;
			MapQuestionMark = namingBase.MapQuestionMark;
			MapQuotationMark = namingBase.MapQuotationMark;
			MapLT = namingBase.MapLT;
			MapGT = namingBase.MapGT;
			MapPipe = namingBase.MapPipe;
			MapHash = namingBase.MapHash;
			MapLBP = namingBase.MapLBP;
			MapRBP = namingBase.MapRBP;
			MapLCP = namingBase.MapLCP;
			MapRCP = namingBase.MapRCP;
			MapAMP = namingBase.MapAMP;
			MapPlus = namingBase.MapPlus;
			MapPercent = namingBase.MapPercent;
			MaxNameLength = namingBase.MaxNameLength;
			RemoveString = namingBase.RemoveString;
			RegexFilenameCleaner = new RegexFilenameCleaner(namingBase.RegexFilenameCleaner);
		}

		#endregion

		#region Static

		public static string HtmlDecode(string html)
		{
			// Null or empty input is returned unchanged, so a caller can get null back.
			if (string.IsNullOrEmpty(html))
				return html;
			// HTML entities are decoded before URL escapes, then all runs of whitespace become one
			// space, e.g. "a&amp;b%20 \r\n c" gives "a&b c".
			return new System.Text.RegularExpressions.Regex(@"\s+").Replace(System.Web.HttpUtility.UrlDecode(System.Web.HttpUtility.HtmlDecode(html)).Trim().Replace("\t", " ").Replace("\r", " ").Replace("\n", " "), " ");
		}

		public static string GetFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return "";
			else
				return (fileName.LastIndexOfAny(new[] { '\\', '/' }) > 0 ? fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1) : fileName).Trim();
		}

		public static string GetExtension(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return "";
			else
			{
				fileName = GetFileName(fileName);
				// The extension starts at the last dot, e.g. "a.tar.gz" gives ".gz" and ".profile"
				// gives ".profile". An extension of only dots, as in "name.", becomes empty.
				fileName = fileName.LastIndexOf('.') >= 0 ? fileName.Substring(fileName.LastIndexOf('.')).Trim() : "";
				return string.IsNullOrWhiteSpace(fileName.Replace(".", "")) ? "" : fileName;
			}
		}

		public static string GetNameWithoutExtension(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return "";
			else
			{
				fileName = GetFileName(fileName);
				// A dot at index 0 does not count, so ".profile" is kept whole while "a.b.c" gives
				// "a.b".
				return (fileName.LastIndexOf('.') > 0 ? fileName.Substring(0, fileName.LastIndexOf('.')) : fileName).Trim();
			}
		}

		public static string RemoveInvalidFileNameChars(string name)
		{
			if (!string.IsNullOrEmpty(name))
			{
				// Each character the platform forbids in file names is removed at every
				// occurrence, not replaced.
				foreach (var invalidChar in Path.GetInvalidFileNameChars())
				{
					int pos;
					while ((pos = name.IndexOf(invalidChar)) >= 0)
						name = name.Remove(pos, 1);
				}
			}
			return name;
		}

		public static string RemoveInvalidPathChars(string name)
		{
			if (!string.IsNullOrEmpty(name))
			{
				// Same as RemoveInvalidFileNameChars but with the set of characters forbidden in
				// paths, which leaves separators in place.
				foreach (var invalidChar in Path.GetInvalidPathChars())
				{
					int pos;
					while ((pos = name.IndexOf(invalidChar)) >= 0)
						name = name.Remove(pos, 1);
				}
			}
			return name;
		}
		
		public static string SafeName(string preferredName, string fallbackName, NamingMode mode, bool skipHtmlDecode)
		{
			// In File mode the extension is split off, so cleaning and the reserved-name check
			// apply to the base name alone, e.g. "a:b.txt" is handled as "a:b" and ".txt".
			var name = mode == NamingMode.File ? GetNameWithoutExtension(preferredName) : preferredName;
			var ext = mode == NamingMode.File ? GetExtension(preferredName) : "";
			if (!string.IsNullOrEmpty(preferredName))
			{
				// Callers that have already decoded pass true, so an escape left after the first
				// decode is not turned into another character.
				if (!skipHtmlDecode)
				{
					name = HtmlDecode(name);
					ext = HtmlDecode(ext);
				}

				name = RemoveInvalidFileNameChars(name);
				ext = RemoveInvalidFileNameChars(ext);

				// A reserved name gets "_" added, e.g. "con.txt" becomes "con_.txt"; that way the
				// base differs from the device name.
				if (InvalidNames.Contains(name.ToLower()))
					name = String.Format("{0}_", name);
			}
			// If only dots or whitespace remain, the fallback name is cleaned the same way but
			// with no further fallback. If that is empty too, the result is a new GUID plus that
			// name's extension. Otherwise surrounding whitespace and dots are trimmed, e.g.
			// "report..pdf" gives "report" and ".pdf".
			return string.IsNullOrWhiteSpace((name ?? "").Replace(".", "")) ? (!string.IsNullOrWhiteSpace(fallbackName) ? SafeName(fallbackName, null, mode, skipHtmlDecode) : String.Format("{0}{1}", Guid.NewGuid().ToString(), ext.Trim())) : String.Format("{0}{1}", name.Trim().Trim(new[] { '.' }), ext.Trim());
		}

		/// <summary>
		/// Uses File mode with decoding and no fallback, so an empty result becomes a GUID name.
		/// </summary>
		public static string SafeName(string preferredName)
		{
			return SafeName(preferredName, null, NamingMode.File, false);
		}

		public string CustomSafeName(string preferredName, string fallbackName, NamingMode mode)
		{
			// An empty preferred name is replaced by the fallback, which then goes through the
			// same steps. If both are empty, that empty value, possibly null, is returned.
			if (string.IsNullOrEmpty(preferredName))
				preferredName = fallbackName;


			if (!string.IsNullOrEmpty(preferredName))
			{
				preferredName = HtmlDecode(preferredName);

				// The regex cleaner and RemoveString see the decoded text before any character is
				// mapped, so a RemoveString containing "#" still matches.
				if (RegexFilenameCleaner != null)
					preferredName = RegexFilenameCleaner.Replace(preferredName);

				if (!string.IsNullOrEmpty(RemoveString))
					preferredName = preferredName.Replace(RemoveString, "");

				// Characters are replaced in the listed order, and a null mapping removes the
				// character. A replacement is itself subject to later steps: with MapSlash set to
				// "+", a "/" ends up as MapPlus's value. SafeName skips decoding because it was
				// done above.
				return SafeName(preferredName
					.Replace(@"\", MapBackSlash ?? "")
					.Replace(@"/", MapSlash ?? "")
					.Replace(@":", MapColon ?? "")
					.Replace(@"*", MapAsterisk ?? "")
					.Replace(@"?", MapQuestionMark ?? "")
					.Replace(@"""", MapQuotationMark ?? "")
					.Replace(@"<", MapLT ?? "")
					.Replace(@">", MapGT ?? "")
					.Replace(@"|", MapPipe ?? "")
					.Replace(@"#", MapHash ?? "")
					.Replace(@"[", MapLBP ?? "")
					.Replace(@"]", MapRBP ?? "")
					.Replace(@"{", MapLCP ?? "")
					.Replace(@"}", MapRCP ?? "")
					.Replace(@"+", MapPlus ?? "")
					.Replace(@"%", MapPercent ?? "")
					.Replace(@"&", MapAMP ?? "")
					, fallbackName, mode, true).Trim();
			}
			else
			{
				return preferredName;
			}
		}

		/// <summary>
		/// Gets the next available counter number to insert into the folder name format.
		/// </summary>
		/// <param name="path">The path name of the folder.</param>
		/// <param name="increment">Specify whether we should increment the counter for "path" by one bofore assigning a value.</param>
		/// <returns>Returns the current (or incremented) counter value for the “path“.</returns>
		protected int GetCounter(string path, bool increment = false)
		{
			// Keys are lowercased, so paths that differ only in case share one counter; path must
			// not be null.
			path = path.ToLower();

			// The first increment of an unseen path stores and returns 1, then 2, 3 and so on. A
			// read without increment never stores anything, so an unseen path reads as 1 and its
			// first increment still gives 1.
			if (increment)
			{
				if (Counter.ContainsKey(path))
					Counter[path]++;
				else
					Counter.Add(path, 1);
				return Counter[path];
			}
			else
			{
				return !Counter.ContainsKey(path) ? 1 : Counter[path];
			}
		}

		protected int GetFallbackCounter(string path, bool increment = false)
		{
			// Same rules as GetCounter on its own dictionary, so the two numberings advance
			// independently.
			path = path.ToLower();

			if (increment)
			{
				if (FallbackCounter.ContainsKey(path))
					FallbackCounter[path]++;
				else
					FallbackCounter.Add(path, 1);
				return FallbackCounter[path];
			}
			else
			{
				return !FallbackCounter.ContainsKey(path) ? 1 : FallbackCounter[path];
			}
		}

		#endregion

		public void ResetCounter()
		{
			// Clears both counters, so the next naming run numbers every path from 1 again.
			FallbackCounter.Clear();
			Counter.Clear();
		}

		#region Tests

		public virtual string DisplayName()
		{
			try
			{
				// ColumnName stands in for the column value and the counter is 1, then the full
				// cleanup runs. A malformed NameFormat throws FormatException, which is swallowed,
				// so an empty string is returned.
				return CustomSafeName(String.Format(NameFormat, ColumnName, 1, DateTime.Now, Guid.NewGuid().ToString()), null, NamingMode.File);
			}
			catch (Exception)
			{
			}

			return "";
		}
		#endregion

		#region IExportBase Members

		protected virtual void LoadXml(XmlNode xmlNode)
		{
			// The cleaner is reset first, so a document without a RegexFilenameCleaner element
			// gets the cleaner built with false instead of the property's default built with true.
			RegexFilenameCleaner = new RegexFilenameCleaner(false);
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				// Child elements are matched by local name, ignoring case and namespace. Unknown
				// elements are skipped, and missing ones keep their current values. Enabled and
				// MaxNameLength are parsed, so invalid text throws and stops loading.
				if (string.Compare("ColumnName", node.LocalName, true) == 0)
					ColumnName = node.InnerText;
				else if (string.Compare("NameFormat", node.LocalName, true) == 0)
					NameFormat = node.InnerText;
				else if (string.Compare("Enabled", node.LocalName, true) == 0)
					Enabled = Boolean.Parse(node.InnerText);
				else if (string.Compare("DefaultColumnValue", node.LocalName, true) == 0)
					DefaultColumnValue = node.InnerText;
				else if (string.Compare("MapBackSlash", node.LocalName, true) == 0)
					MapBackSlash = node.InnerText;
				else if (string.Compare("MapSlash", node.LocalName, true) == 0)
					MapSlash = node.InnerText;
				else if (string.Compare("MapColon", node.LocalName, true) == 0)
					MapColon = node.InnerText;
				else if (string.Compare("MapAsterisk", node.LocalName, true) == 0)
					MapAsterisk = node.InnerText;
				else if (string.Compare("MapQuestionMark", node.LocalName, true) == 0)
					MapQuestionMark = node.InnerText;
				else if (string.Compare("MapQuotationMark", node.LocalName, true) == 0)
					MapQuotationMark = node.InnerText;
				else if (string.Compare("MapLT", node.LocalName, true) == 0)
					MapLT = node.InnerText;
				else if (string.Compare("MapGT", node.LocalName, true) == 0)
					MapGT = node.InnerText;
				else if (string.Compare("MapPipe", node.LocalName, true) == 0)
					MapPipe = node.InnerText;
				else if (string.Compare("MapHash", node.LocalName, true) == 0)
					MapHash = node.InnerText;
				else if (string.Compare("MapLBP", node.LocalName, true) == 0)
					MapLBP = node.InnerText;
				else if (string.Compare("MapRBP", node.LocalName, true) == 0)
					MapRBP = node.InnerText;
				else if (string.Compare("MapLCP", node.LocalName, true) == 0)
					MapLCP = node.InnerText;
				else if (string.Compare("MapRCP", node.LocalName, true) == 0)
					MapRCP = node.InnerText;
				else if (string.Compare("MapAMP", node.LocalName, true) == 0)
					MapAMP = node.InnerText;
				else if (string.Compare("MapPlus", node.LocalName, true) == 0)
					MapPlus = node.InnerText;
				else if (string.Compare("MapPercent", node.LocalName, true) == 0)
					MapPercent = node.InnerText;
				else if (string.Compare("MaxNameLength", node.LocalName, true) == 0)
					MaxNameLength = Int32.Parse(node.InnerText);
				else if (string.Compare("RemoveString", node.LocalName, true) == 0)
					RemoveString = node.InnerText;
				else if (string.Compare("RegexFilenameCleaner", node.LocalName, true) == 0)
					RegexFilenameCleaner = new RegexFilenameCleaner(node);
			}
		}

		public virtual void WriteXml(XmlTextWriter writer)
		{
			// Each setting is written as one element with the Marshal prefix and namespace;
			// LoadXml accepts any order, so this order is not needed for reading back.
			writer.WriteElementString("Marshal", "ColumnName", "http://www.sylebex.com/Marshal", ColumnName);
			writer.WriteElementString("Marshal", "NameFormat", "http://www.sylebex.com/Marshal", NameFormat);
			// Written as lowercase "true" or "false", which Boolean.Parse in LoadXml accepts.
			writer.WriteElementString("Marshal", "Enabled", "http://www.sylebex.com/Marshal", Enabled.ToString().ToLower());
			writer.WriteElementString("Marshal", "DefaultColumnValue", "http://www.sylebex.com/Marshal", DefaultColumnValue);
			writer.WriteElementString("Marshal", "MapBackSlash", "http://www.sylebex.com/Marshal", MapBackSlash);
			writer.WriteElementString("Marshal", "MapSlash", "http://www.sylebex.com/Marshal", MapSlash);
			writer.WriteElementString("Marshal", "MapColon", "http://www.sylebex.com/Marshal", MapColon);
			writer.WriteElementString("Marshal", "MapAsterisk", "http://www.sylebex.com/Marshal", MapAsterisk);
			writer.WriteElementString("Marshal", "MapQuestionMark", "http://www.sylebex.com/Marshal", MapQuestionMark);
			writer.WriteElementString("Marshal", "MapQuotationMark", "http://www.sylebex.com/Marshal", MapQuotationMark);
			writer.WriteElementString("Marshal", "MapLT", "http://www.sylebex.com/Marshal", MapLT);
			writer.WriteElementString("Marshal", "MapGT", "http://www.sylebex.com/Marshal", MapGT);
			writer.WriteElementString("Marshal", "MapPipe", "http://www.sylebex.com/Marshal", MapPipe);
			writer.WriteElementString("Marshal", "MapHash", "http://www.sylebex.com/Marshal", MapHash);
			writer.WriteElementString("Marshal", "MapLBP", "http://www.sylebex.com/Marshal", MapLBP);
			writer.WriteElementString("Marshal", "MapRBP", "http://www.sylebex.com/Marshal", MapRBP);
			writer.WriteElementString("Marshal", "MapLCP", "http://www.sylebex.com/Marshal", MapLCP);
			writer.WriteElementString("Marshal", "MapRCP", "http://www.sylebex.com/Marshal", MapRCP);
			writer.WriteElementString("Marshal", "MapAMP", "http://www.sylebex.com/Marshal", MapAMP);
			writer.WriteElementString("Marshal", "MapPlus", "http://www.sylebex.com/Marshal", MapPlus);
			writer.WriteElementString("Marshal", "MapPercent", "http://www.sylebex.com/Marshal", MapPercent);
			writer.WriteElementString("Marshal", "MaxNameLength", "http://www.sylebex.com/Marshal", MaxNameLength.ToString());
			writer.WriteElementString("Marshal", "RemoveString", "http://www.sylebex.com/Marshal", RemoveString);
			RegexFilenameCleaner.WriteXml(writer);
		} 
		#endregion
	}
}
