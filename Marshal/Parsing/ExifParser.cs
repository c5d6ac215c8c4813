/*
 * Pulls one Exif tag out of an image held as bytes in a row's data and stores the tag's text under
 * the leaf's own data ID. Settings are set through properties whose setters notify the leaf's
 * form, and they round-trip through LoadXml and WriteXml. Execute reads the byte array and, when
 * both a condition column and a regex are set, goes on only if they match. It then parses the
 * tags, reusing a parsed collection from a shared MemoryCache entry keyed by the image's hash, and
 * looks up the chosen tag. Failures inside extraction leave a null result unless ThrowExceptions
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Text.RegularExpressions;
using System.IO;
using System.Xml;
using Marshal.Model;
using Marshal.Utilities.Exif;

namespace Marshal.Parsing
{	
	public class ExifParser : Parser
	{
		/// <summary>
		/// Matches file names ending in a JPEG or TIFF extension; for example "photo.jpg" matches
		/// and "photo.png" does not.
		/// </summary>
		public const string SuggestRegEx = @".+\.(jpg|jpeg|tif|tiff)$";

		protected string _sourceColumn;
		protected string _conditionColumn;
		protected string _conditionRegex;
		protected bool _throwExceptions;
		/// <summary>
		/// Stays null until set, because the one-argument constructor does not assign it.
		/// </summary>
		protected ExifTag _tag;

		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing the image holding Exif data. The source column should be a BLOB.")]
		public string SourceColumn
		{
			get { return _sourceColumn; }
			set
			{
				_sourceColumn = value;
				// Each setter passes the leaf's form a key naming the property that changed.
				Leaf.OnUpdateForm("ExifParser.SourceColumn.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Exif tag")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The exif tag to extract")]
		public ExifTag ExifTag
		{
			get { return this._tag; }
			set
			{
				this._tag = value;
				Leaf.OnUpdateForm("ExifParser.ExifTag.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Throw exceptions")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("False = any exception occurring during exif tag extraction is caught. True = any exceptions are thrown and execution is aborted.")]
		public bool ThrowExceptions
		{
			get { return _throwExceptions; }
			set
			{
				_throwExceptions = value;
				Leaf.OnUpdateForm("ExifParser.ThrowExceptions.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Condition column")]
		[System.ComponentModel.Category("Conversion condition")]
		[System.ComponentModel.Description("If you select a condition column and specify a regular expression, exif tag extraction will only take place if the value of the condition column matches the regular expression.")]
		public string ConditionColumn
		{
			get { return _conditionColumn; }
			set
			{
				_conditionColumn = value;
				Leaf.OnUpdateForm("ExifParser.ConditionColumn.Set", Leaf);
			}
		}
				
		[System.ComponentModel.DisplayName("Regular expression")]
		[System.ComponentModel.Category("Conversion condition")]
		[System.ComponentModel.Description("If you specify a regular expression and select a condition column, exif tag extraction will only take place if the value of the condition column matches the regular expression.")]
		public string RegularExpression
		{
			get { return _conditionRegex; }
			set
			{
				_conditionRegex = value;
				Leaf.OnUpdateForm("ExifParser.RegularExpression.Set", Leaf);
			}
		}

		[System.ComponentModel.Browsable(false)]
		public Leaf SourceLeaf
		{
			get
			{
				// Resolved anew on each read from the parent query element's leaves, so no leaf
				// reference is stored.
				return _leaf.FindParentQueryElement().FindLeafByColumnName(this.SourceColumn);
			}
		}

		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName
		{
			get
			{
				// Yields null when no leaf in the parent query element has the configured column
				// name.
				if (SourceLeaf == null)
					return null;
				return SourceLeaf.XmlElement;
			}
		}

		[System.ComponentModel.Browsable(false)]
		public Leaf ConditionLeaf
		{
			get
			{
				return _leaf.FindParentQueryElement().FindLeafByColumnName(this.ConditionColumn);
			}
		}

		[System.ComponentModel.Browsable(false)]
		public string ConditionLeafName
		{
			get
			{
				if (ConditionLeaf == null)
					return null;
				return ConditionLeaf.XmlElement;
			}
		}
				
		public ExifParser(Leaf leaf)
			: base(leaf)
		{
			_name = "Exif tag extractor";
			_description = "Extracts Exif metadata from images.";
		}

		/// <summary>
		/// Assigns through the setters, so each of the five values fires its own form update.
		/// </summary>
		public ExifParser(Leaf leaf, string sourceColumn, ExifTag tag, string conditionColumn, string regex, bool throwExceptions)
			: this(leaf)
		{
			this.SourceColumn = sourceColumn;
			this.ExifTag = tag;
			this.ConditionColumn = conditionColumn;
			this.RegularExpression = regex;
			this.ThrowExceptions = throwExceptions;
		}

		public ExifParser(Leaf leaf, XmlNode xmlNode)
			: this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The copy is bound to the same leaf as the original.
		/// </summary>
		public ExifParser(ExifParser copy)
			: this(copy._leaf, copy.SourceColumn, copy.ExifTag, copy.ConditionColumn, copy.RegularExpression, copy.ThrowExceptions)
		{
		}

		/// <summary>
		/// Child element names are compared case-insensitively and unknown elements are ignored; a
		/// missing element leaves its setting unchanged, and text that int.Parse or bool.Parse
		/// rejects throws out of this method.
		/// </summary>
		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", node.LocalName, true) == 0)
					this.SourceColumn = node.InnerText;
				else if (string.Compare("ExifTag", node.LocalName, true) == 0)
					this.ExifTag = ExifTagCollection.GetSupportedExifTag(int.Parse(node.InnerText));
				else if (string.Compare("ThrowExceptions", node.LocalName, true) == 0)
					this.ThrowExceptions = bool.Parse(node.InnerText);
				else if (string.Compare("ConditionColumn", node.LocalName, true) == 0)
					this.ConditionColumn = node.InnerText;
				else if (string.Compare("RegularExpression", node.LocalName, true) == 0)
					this.RegularExpression = node.InnerText;
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "ExifParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", this.SourceColumn);
			// The tag element is left out when no tag is set, so reloading leaves ExifTag null
			// again.
			if (this.ExifTag != null)
				writer.WriteElementString("Marshal", "ExifTag", "http://www.sylebex.com/Marshal", this.ExifTag.Id.ToString());
			// Written in lower case ("true" or "false"), which bool.Parse in LoadXml accepts.
			writer.WriteElementString("Marshal", "ThrowExceptions", "http://www.sylebex.com/Marshal", this.ThrowExceptions.ToString().ToLower());
			writer.WriteElementString("Marshal", "ConditionColumn", "http://www.sylebex.com/Marshal", this.ConditionColumn);
			writer.WriteElementString("Marshal", "RegularExpression", "http://www.sylebex.com/Marshal", this.RegularExpression);
			writer.WriteEndElement();
		}
		
		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// Data keys are looked up in lower case; with no source column the parser reads the
			// leaf's own value and later overwrites it with the result.
			string sourceColumn = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();
			// Checked before the try block, so a missing source column throws whatever
			// ThrowExceptions says.
			if (!data.ContainsKey(sourceColumn))
				throw new Exception("ExifParser: Source data missing for source column \"" + sourceColumn + "\"");
			BeforeExecute(data, parentData);

			string returnValue = null;

			try
			{
				// A value that is not a byte array, such as null or text, skips extraction and
				// stores null.
				byte[] sourceValue = data[sourceColumn].Value as byte[];

				if (sourceValue != null)
				{
					// For example, with RegularExpression "^image/" a condition value "image/jpeg"
					// extracts, while "text/plain" skips and stores null; a condition column
					// absent from data throws inside the try and is handled like any other
					// failure.
					if (
						//conversion condition is not set
						string.IsNullOrEmpty(ConditionColumn) || string.IsNullOrEmpty(RegularExpression) ||

						//or it is set and the condition is met
						new Regex(RegularExpression, RegexOptions.IgnoreCase)
						.Match(data[ConditionColumn.ToLower()].ValueAsString(false)).Success
						)
					{
						// The key comes from the array's contents, so only the same image finds an
						// earlier cache entry, and entries in MemoryCache.Default are shared across
						// all steps in the process.
						string key = "ExifParser." + Globals.CalculateMD5Hash(sourceValue);

						MemoryCache cache = MemoryCache.Default;

						// The one-second sliding expiration keeps an entry only while the same
						// image is read again within a second of its last read.
						if (cache.Get(key) == null)
						{
							// Mono's libgdiplus reads the Exif tags of an image loaded from a file
							// only, not from a stream, so the bytes go through a temporary file.
							string tempFile = Path.GetTempFileName();
							try
							{
								File.WriteAllBytes(tempFile, sourceValue);
								using (System.Drawing.Image img = System.Drawing.Image.FromFile(tempFile))
								{
									cache.Set(key, new ExifTagCollection(img), new CacheItemPolicy()
									{
										SlidingExpiration = new TimeSpan(0, 0, 1),
										UpdateCallback = (CacheEntryUpdateArguments arg) =>
										{
											return;
									    }}, null);
								}
							}
							finally
							{
								// Runs after the using block has disposed the image, which
								// releases the file before deletion, and runs even when loading
								// fails.
								File.Delete(tempFile);
							}
						}
						try
						{
							// Any failure here, such as a tag the image lacks, is swallowed by the
							// inner catch, so it leaves null even when ThrowExceptions is true;
							// whitespace-only text is also turned into null.
							returnValue = (cache.Get(key) as ExifTagCollection)[ExifTag.Id].Value;
							if (string.IsNullOrWhiteSpace(returnValue))
								returnValue = null;
						}
						catch (Exception) { }
					}
				}
			}
			catch (Exception ex)
			{
				// Only this outer catch honours ThrowExceptions; otherwise the result stays null.
				if (ThrowExceptions)
					throw ex;
			}

			// Replaces any earlier value under the leaf's data ID, so a failed extraction still
			// overwrites it with null.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(returnValue));
			else
				data[_leaf.DataID()] = new QryData(returnValue);
			
			// Not reached when an exception propagates.
			AfterExecute(data, parentData);
		}

		/// <summary>
		/// For example, "Exif tag extractor, Photo" followed by the tag's text when a tag is set.
		/// </summary>
		public override string ToString()
		{
			List<string> desc = new List<string>();
			desc.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				desc.Add(SourceColumn);
			// ExifTag is null, for example, when it was loaded from XML that had no ExifTag element.
			if (ExifTag != null)
				desc.Add(ExifTag.ToString());
			return String.Join(", ", desc.ToArray());
		}

		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Renames case-insensitively; only the source column takes part.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
