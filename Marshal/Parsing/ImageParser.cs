/*
 * Re-encodes an image held as bytes in a source column, one row at a time. Execute decodes the
 * bytes with System.Drawing, shrinks the picture by a single factor so it fits MaxWidth and
 * MaxHeight, saves it in the chosen format and stores the new bytes under the leaf's data ID.
 * Conversion runs only for byte-array values and, when both a condition column and a regular
 * expression are set, only for rows whose condition value matches the expression. Any other row,
 * and any failure caught with ThrowExceptions off, stores the source value unchanged. Settings are
 * loaded and saved as XML elements of the same names, and every setter raises OnUpdateForm on the
 * leaf.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Marshal.Model;

namespace Marshal.Parsing
{
	/// <summary>
	/// Parser step that converts an image held as a byte array in a source column: it scales the
	/// image down to fit the maximum size and saves it in the chosen format. The converted bytes go
	/// to this leaf's own data slot; a value that is not converted is stored unchanged.
	/// </summary>
	public class ImageParser : Parser
	{
		/// <summary>
		/// The values are saved by name.
		/// </summary>
		public enum EImageFormat : int
		{
			/// <summary>
			/// ToImageFormat maps each of these five formats to a System.Drawing format, and Jpeg
			/// is the default.
			/// </summary>
			Jpeg = 0, Png = 1, Gif = 2, Bmp = 3, Tiff = 4
		}

		/// <summary>
		/// A pattern for file names ending in a common image extension, e.g. "photo.png"; with the
		/// IgnoreCase option that Execute uses for conditions, "PHOTO.JPG" matches too.
		/// </summary>
		public const string SuggestRegEx = @".+\.(jpg|jpeg|png|gif|bmp|tif|tiff)$";

		protected string _sourceColumn;
		/// <summary>
		/// The condition column and the expression only take effect together; if either is empty,
		/// every byte-array value is converted.
		/// </summary>
		protected string _conditionColumn;
		protected string _conditionRegex;
		/// <summary>
		/// False by default, so conversion errors are swallowed and the original value is kept.
		/// </summary>
		protected bool _throwExceptions;
		/// <summary>
		/// Zero in either limit means that side is not checked.
		/// </summary>
		protected int _maxWidth;
		protected int _maxHeight;
		protected EImageFormat _format = EImageFormat.Jpeg;

		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing the image to convert. The source column should be a BLOB.")]
		public string SourceColumn
		{
			get { return _sourceColumn; }
			set
			{
				_sourceColumn = value;
				Leaf.OnUpdateForm("ImageParser.SourceColumn.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Maximum width")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The maximum width in pixels. Wider images are scaled down, keeping the aspect ratio. 0 = no limit.")]
		public int MaxWidth
		{
			get { return _maxWidth; }
			set
			{
				_maxWidth = value;
				Leaf.OnUpdateForm("ImageParser.MaxWidth.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Maximum height")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The maximum height in pixels. Higher images are scaled down, keeping the aspect ratio. 0 = no limit.")]
		public int MaxHeight
		{
			get { return _maxHeight; }
			set
			{
				_maxHeight = value;
				Leaf.OnUpdateForm("ImageParser.MaxHeight.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Image format")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The format of the converted image")]
		public EImageFormat ImageFormat
		{
			get { return _format; }
			set
			{
				_format = value;
				Leaf.OnUpdateForm("ImageParser.ImageFormat.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Throw exceptions")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("False = any exception occurring during conversion is caught and the image is stored unconverted. True = any exceptions are thrown and execution is aborted.")]
		public bool ThrowExceptions
		{
			get { return _throwExceptions; }
			set
			{
				_throwExceptions = value;
				Leaf.OnUpdateForm("ImageParser.ThrowExceptions.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Condition column")]
		[System.ComponentModel.Category("Conversion condition")]
		[System.ComponentModel.Description("If you select a condition column and specify a regular expression, conversion will only take place if the value of the condition column matches the regular expression.")]
		public string ConditionColumn
		{
			get { return _conditionColumn; }
			set
			{
				_conditionColumn = value;
				Leaf.OnUpdateForm("ImageParser.ConditionColumn.Set", Leaf);
			}
		}

		[System.ComponentModel.DisplayName("Regular expression")]
		[System.ComponentModel.Category("Conversion condition")]
		[System.ComponentModel.Description("If you specify a regular expression and select a condition column, conversion will only take place if the value of the condition column matches the regular expression.")]
		public string RegularExpression
		{
			get { return _conditionRegex; }
			set
			{
				_conditionRegex = value;
				Leaf.OnUpdateForm("ImageParser.RegularExpression.Set", Leaf);
			}
		}

		/// <summary>
		/// Looks up the leaf of the enclosing query element named by SourceColumn on every read;
		/// hidden from the property grid.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public Leaf SourceLeaf
		{
			get
			{
				return _leaf.FindParentQueryElement().FindLeafByColumnName(this.SourceColumn);
			}
		}

		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName
		{
			get
			{
				if (SourceLeaf == null)
					return null;
				return SourceLeaf.XmlElement;
			}
		}

		public ImageParser(Leaf leaf)
			: base(leaf)
		{
			_name = "Image converter";
			_description = "Scales images down to a maximum size and converts them to the selected image format.";
		}

		/// <summary>
		/// Every value goes through its setter, so each one raises OnUpdateForm.
		/// </summary>
		public ImageParser(Leaf leaf, string sourceColumn, int maxWidth, int maxHeight, EImageFormat format, string conditionColumn, string regex, bool throwExceptions)
			: this(leaf)
		{
			this.SourceColumn = sourceColumn;
			this.MaxWidth = maxWidth;
			this.MaxHeight = maxHeight;
			this.ImageFormat = format;
			this.ConditionColumn = conditionColumn;
			this.RegularExpression = regex;
			this.ThrowExceptions = throwExceptions;
		}

		public ImageParser(Leaf leaf, XmlNode xmlNode)
			: this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// Copies by passing every setting to the full constructor; the copy keeps the same leaf.
		/// </summary>
		public ImageParser(ImageParser copy)
			: this(copy._leaf, copy.SourceColumn, copy.MaxWidth, copy.MaxHeight, copy.ImageFormat, copy.ConditionColumn, copy.RegularExpression, copy.ThrowExceptions)
		{
		}

		/// <summary>
		/// int.Parse, bool.Parse and Enum.Parse throw on text they cannot read, which aborts
		/// loading; element names compare without regard to case.
		/// </summary>
		protected override void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", node.LocalName, true) == 0)
					this.SourceColumn = node.InnerText;
				else if (string.Compare("MaxWidth", node.LocalName, true) == 0)
					this.MaxWidth = int.Parse(node.InnerText);
				else if (string.Compare("MaxHeight", node.LocalName, true) == 0)
					this.MaxHeight = int.Parse(node.InnerText);
				else if (string.Compare("ImageFormat", node.LocalName, true) == 0)
					this.ImageFormat = (EImageFormat)Enum.Parse(typeof(EImageFormat), node.InnerText);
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
			writer.WriteStartElement("Marshal", "ImageParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", this.SourceColumn);
			writer.WriteElementString("Marshal", "MaxWidth", "http://www.sylebex.com/Marshal", this.MaxWidth.ToString());
			writer.WriteElementString("Marshal", "MaxHeight", "http://www.sylebex.com/Marshal", this.MaxHeight.ToString());
			writer.WriteElementString("Marshal", "ImageFormat", "http://www.sylebex.com/Marshal", this.ImageFormat.ToString());
			// The flag is saved in lower case, and bool.Parse reads either case back.
			writer.WriteElementString("Marshal", "ThrowExceptions", "http://www.sylebex.com/Marshal", this.ThrowExceptions.ToString().ToLower());
			writer.WriteElementString("Marshal", "ConditionColumn", "http://www.sylebex.com/Marshal", this.ConditionColumn);
			writer.WriteElementString("Marshal", "RegularExpression", "http://www.sylebex.com/Marshal", this.RegularExpression);
			writer.WriteEndElement();
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			// With no source column the leaf's own value is converted in place; a named column is
			// looked up in lower case.
			string sourceColumn = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();
			// This check comes before the try, so a missing source column throws even with
			// ThrowExceptions off.
			if (!data.ContainsKey(sourceColumn))
				throw new Exception("ImageParser: Source data missing for source column \"" + sourceColumn + "\"");
			BeforeExecute(data, parentData);

			// The result starts as the unchanged source value, which is what gets stored for
			// non-image values, unmatched conditions and caught errors.
			object returnValue = data[sourceColumn].Value;

			try
			{
				// Anything that is not a byte array, DBNull included, gives null and skips
				// conversion. The condition column is read by indexer, so a row without it throws
				// KeyNotFoundException inside the try, and an invalid expression throws
				// ArgumentException there too; both then follow ThrowExceptions.
				byte[] sourceValue = data[sourceColumn].Value as byte[];

				// The condition applies only when both the column and the regex are set.
				if (sourceValue != null && (string.IsNullOrEmpty(ConditionColumn) || string.IsNullOrEmpty(RegularExpression) ||
					new Regex(RegularExpression, RegexOptions.IgnoreCase).Match(data[ConditionColumn.ToLower()].ValueAsString(false)).Success))
				{
					// Image.FromStream needs its stream open for the life of the image, which is
					// why the input stream's using encloses the image's.
					using (MemoryStream input = new MemoryStream(sourceValue))
					using (Image img = Image.FromStream(input))
					{
						// The scale keeps the aspect ratio and never enlarges the image.
						double scale = 1.0;
						// Example: 4000 by 3000 with both limits at 800 gives 0.2 from the width
						// and about 0.267 from the height, and the smaller, 0.2, yields 800 by
						// 600. An image already within the limits keeps scale 1 but is still
						// re-encoded.
						if (MaxWidth > 0 && img.Width > MaxWidth)
							scale = Math.Min(scale, (double)MaxWidth / img.Width);
						if (MaxHeight > 0 && img.Height > MaxHeight)
							scale = Math.Min(scale, (double)MaxHeight / img.Height);

						// Max(1, ...) keeps each side at least one pixel: 10000 by 2 with MaxWidth
						// 100 gives scale 0.01, so the height rounds to 0 and then becomes 1.
						using (Bitmap bmp = new Bitmap(img, Math.Max(1, (int)Math.Round(img.Width * scale)), Math.Max(1, (int)Math.Round(img.Height * scale))))
						using (MemoryStream output = new MemoryStream())
						{
							// ToArray copies the encoded bytes out before the stream is disposed.
							bmp.Save(output, ToImageFormat(ImageFormat));
							returnValue = output.ToArray();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// When the exception is rethrown, the leaf's value is not written and AfterExecute
				// does not run for this row.
				if (ThrowExceptions)
					throw ex;
			}

			// Adds or replaces the leaf's value; when the leaf is its own source, this overwrites
			// the original bytes.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(returnValue));
			else
				data[_leaf.DataID()] = new QryData(returnValue);

			AfterExecute(data, parentData);
		}

		/// <summary>
		/// Maps the saved choice to a System.Drawing format; Jpeg and any value outside the named
		/// cases fall to the default.
		/// </summary>
		private static System.Drawing.Imaging.ImageFormat ToImageFormat(EImageFormat format)
		{
			switch (format)
			{
				case EImageFormat.Png: return System.Drawing.Imaging.ImageFormat.Png;
				case EImageFormat.Gif: return System.Drawing.Imaging.ImageFormat.Gif;
				case EImageFormat.Bmp: return System.Drawing.Imaging.ImageFormat.Bmp;
				case EImageFormat.Tiff: return System.Drawing.Imaging.ImageFormat.Tiff;
				default: return System.Drawing.Imaging.ImageFormat.Jpeg;
			}
		}

		/// <summary>
		/// Lists the name, the source column if set and the format, e.g. "Image converter, Photo,
		/// Png".
		/// </summary>
		public override string ToString()
		{
			List<string> desc = new List<string>();
			desc.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				desc.Add(SourceColumn);
			desc.Add(ImageFormat.ToString());
			return String.Join(", ", desc.ToArray());
		}

		/// <summary>
		/// Replaces the source column when it matches oldVal without regard to case; an unset
		/// source column stays unset.
		/// </summary>
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
