using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Marks the binary value of this leaf to be embedded in the xml as a Base64 string, which the
	/// import reads back into bytes. Execute leaves the bytes in the row as they are, because
	/// other leaves of the row (size and hash of the original) read the same column after it; the
	/// export writes them as Base64.
	/// </summary>
	public class EmbedBase64Parser : Parser
	{
		public EmbedBase64Parser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Embed Base64";
			_description = "Embeds the binary data of the leaf in the xml document as a Base64 encoded string.";
		}

		public EmbedBase64Parser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public EmbedBase64Parser(EmbedBase64Parser copy) : this(copy._leaf)
		{
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "EmbedBase64Parser", "http://www.sylebex.com/Marshal");

			writer.WriteEndElement(); // type
		}
	}
}
