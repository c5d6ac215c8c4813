/*
 * Leaf holds one value slot of a query: its database column settings (name, type, size,
 * nullability, key flags), how it appears in XML (element, attribute or parent inner text), and
 * the parser that produces or transforms its value. LoadXml fills it from a definition node by
 * matching child element names, and WriteXml writes the same vocabulary back. Each property setter
 * raises OnUpdateForm with a tag string naming the property. A column rename goes through
 * ChangeColumnName, which first pushes the old and new names into the parent query's relations,
 * conditions, sibling parser bindings and placeholders, then stores the new name. The tree, status
 * and image methods all derive from the validation messages in NodeStatusToolTip.
 */
namespace Marshal.Model
{
	using System;
	using System.Xml;
	using System.Windows.Forms;
	
	using Marshal.Parsing;
	
	/// <summary>
	/// XmlElement, Description, XmlExport, Creation, Namespace, Prefix, Parent, _parent and _id are
	/// inherited and are not declared in this class.
	/// </summary>
	public class Leaf : StructureElement
	{
		/// <summary>
		/// Defaults to String, so a new leaf reports its ColumnSize until another type is chosen.
		/// </summary>
		private LeafDataType _dataType = LeafDataType.String;
		private string _columnName;
		/// <summary>
		/// Kept as text. The ColumnSize getter hides it for types other than String and Decimal,
		/// but the field keeps its value across type changes.
		/// </summary>
		private string _columnSize = "50";
		private bool _primaryKey;
		/// <summary>
		/// New leaves allow nulls unless the definition says otherwise.
		/// </summary>
		private bool _nullable = true;
		private string _defaultValue;
		private bool _isUnique;
		/// <summary>
		/// Element is the default and also the fallback when an XmlType value fails to parse.
		/// </summary>
		private LeafXmlType _xmlType = LeafXmlType.Element;
		private string _blobNameNode;
		
		/// <summary>
		/// Starts as a base Parser bound to this leaf. LoadXml replaces it when the definition
		/// contains a parser element.
		/// </summary>
		private Parsing.Parser _parser;
		
		public Leaf()
		{
			// Creating the default parser here means Parser is non-null before any loading or
			// editing happens.
			_parser = new Marshal.Parsing.Parser(this);
		}

		/// <summary>
		/// this() runs first so a default parser exists. _parent is set before LoadXml because the
		/// ColumnName setter propagates through Parent, and the Prefix branch resolves namespaces.
		/// </summary>
		public Leaf(ContainerElement parent, XmlNode xmlNode):this()
		{
			_parent = parent;
			LoadXml(xmlNode);
		}

		/// <summary>
		/// Matching ignores case, unknown elements are skipped, and a repeated element overwrites
		/// the earlier one, so the last parser element wins. Values go through the property
		/// setters, so document order matters. For example, PrimaryKey "true" forces IsUnique true,
		/// but a later IsUnique "false" clears PrimaryKey again. Boolean.Parse and the Creation
		/// Enum.Parse throw on bad text, whereas DataType and XmlType fall back to defaults.
		/// </summary>
		private void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (string.Compare("XmlElement", node.LocalName, true) == 0)
					XmlElement = node.InnerText;

				else if (string.Compare("Description", node.LocalName, true) == 0)
					Description = node.InnerText;

				else if (string.Compare("XmlExport", node.LocalName, true) == 0)
					XmlExport = Boolean.Parse(node.InnerText);
				
				else if (string.Compare("Creation", node.LocalName, true) == 0)
					Creation = (eCreation)Enum.Parse(typeof(eCreation), node.InnerText);
				
				else if (string.Compare("ColumnName", node.LocalName, true) == 0)
					ColumnName = node.InnerText;
				
				else if (string.Compare("PrimaryKey", node.LocalName, true) == 0)
					PrimaryKey = Boolean.Parse(node.InnerText);
				
				else if (string.Compare("IsUnique", node.LocalName, true) == 0)
					IsUnique = Boolean.Parse(node.InnerText);
				
				else if (string.Compare("DataType", node.LocalName, true) == 0)
					DataType = DataTypeFromString(node.InnerText);
				
				else if (string.Compare("ColumnSize", node.LocalName, true) == 0)
					ColumnSize = node.InnerText;
				
				else if (string.Compare("Nullable", node.LocalName, true) == 0)
					Nullable = Boolean.Parse(node.InnerText);
				
				else if (string.Compare("DefaultValue", node.LocalName, true) == 0)
					DefaultValue = node.InnerText;
				
				else if (string.Compare("BlobNameNode", node.LocalName, true) == 0)
					BlobNameNode = node.InnerText;
				
				else if (string.Compare("Prefix", node.LocalName, true) == 0)
				{
					// A Namespace already set takes precedence over Prefix. A Namespace element
					// appearing later still replaces whatever this branch chose.
					if (this.Namespace == null)
					{
						// Empty prefix text means the root's prefix. The prefix is looked up among
						// the namespaces aggregated for this element.
						Namespace namespc = AggregateNamespaces().GetNamespaceByPrefix(string.IsNullOrEmpty(node.InnerText) ? FindRoot().Prefix : node.InnerText);
						// An unknown prefix yields an empty Namespace rather than null, so later
						// Namespace calls such as WriteXml have an object to use.
						this.Namespace = namespc == null ? new Namespace() : namespc;
					}
				}

				else if (string.Compare("XmlType", node.LocalName, true) == 0)
					try { XmlType = (LeafXmlType)Enum.Parse(typeof(LeafXmlType), node.InnerText); }
					catch (Exception) { XmlType = LeafXmlType.Element; }
				
				else if (string.Compare("ConstantParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.ConstantParser(this, node);
				
				else if (string.Compare("CounterParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.CounterParser(this, node);
				
				else if (string.Compare("DateTimeParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.DateTimeParser(this, node);
				
				else if (string.Compare("EmbedBase64Parser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.EmbedBase64Parser(this, node);
				
				else if (string.Compare("LanFileParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.LanFileParser(this, node);
				
				else if (string.Compare("MD5SumParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.MD5SumParser(this, node);
				
				else if (string.Compare("RegExParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.RegExParser(this, node);
				
				else if (string.Compare("SaveAsFileParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.SaveAsFileParser(this, node);
				
				else if (string.Compare("SizeParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.SizeParser(this, node);
				
				else if (string.Compare("XPathParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.XPathParser(this, node);
				
				else if (string.Compare("SHA1SumParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.SHA1SumParser(this, node);

				else if (string.Compare("SHA256SumParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.SHA256SumParser(this, node);
				
				else if (string.Compare("SHA384SumParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.SHA384SumParser(this, node);
				
				else if (string.Compare("SHA512SumParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.SHA512SumParser(this, node);
				
				else if (string.Compare("GuidParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.GuidParser(this, node);
				
				else if (string.Compare("ParentParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.ParentParser(this, node);
				
				else if (string.Compare("FormatParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.FormatParser(this, node);
				
				else if (string.Compare("RegExReplaceParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.RegExReplaceParser(this, node);
				
				else if (string.Compare("EmbedXmlParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.EmbedXmlParser(this, node);
				
				else if (string.Compare("VoidParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.VoidParser(this, node);

				else if (string.Compare("MapXmlParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.MapXmlParser(this, node);
				
				else if (string.Compare("MapListParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.MapListParser(this, node);
				
				else if (string.Compare("TextToBinaryParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.TextToBinaryParser(this, node);
				
				else if (string.Compare("ImageParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.ImageParser(this, node);
				
				else if (string.Compare("ExifParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.ExifParser(this, node);
				
				else if (string.Compare("DateTimeValidationParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.DateTimeValidationParser(this, node);
				
				else if (string.Compare("PatternValidationParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.PatternValidationParser(this, node);
				
				else if (string.Compare("BalancingParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.BalancingParser(this, node);
				
				else if (string.Compare("OdbcParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.OdbcParser(this, node);
				
				else if (string.Compare("UrlEncodingParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.UrlEncodingParser(this, node);
				
				else if (string.Compare("SequenceParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.SequenceParser(this, node);
				
				else if (string.Compare("UriToTextParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.UriToTextParser(this, node);

				else if (string.Compare("BinaryToTextParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.BinaryToTextParser(this, node);

				else if (string.Compare("FindFileParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.FindFileParser(this, node);

				else if (string.Compare("CustomParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.CustomParser(this, node);

				else if (string.Compare("TransformParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.TransformParser(this, node);
				
				else if (string.Compare("Base64EncodeParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.Base64EncodeParser(this, node);

				else if (string.Compare("BinHexEncodeParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.BinHexEncodeParser(this, node);

				else if (string.Compare("ExternalParser", node.LocalName, true) == 0)
					Parser = new Marshal.Parsing.ExternalParser(this, node);

				else if (string.Compare("Namespace", node.LocalName, true) == 0)
					Namespace = new Namespace(node);

				else if (string.Compare("ExcludeIfEmpty", node.LocalName, true) == 0)
					ExcludeIfEmpty = Boolean.Parse(node.InnerText);
			}
		}

		/// <summary>
		/// Returns the column name in lower case, or the inherited _id when no column name is set.
		/// For example, "OrderID" gives "orderid".
		/// </summary>
		public string DataID()
		{
			return string.IsNullOrEmpty(_columnName) ? _id : _columnName.ToLower(); 
		}
		
		/// <summary>
		/// The setter accepts any parser instance and raises a refresh; it does not check for null.
		/// </summary>
		public Parsing.Parser Parser
		{
			get { return _parser; }
			set 
			{
				_parser = value;
				OnUpdateForm("CLeaf.Parser.Set", this);
			}
		}

		/// <summary>
		/// Forwards the rename to the parent first, then to each placeholder under it. This
		/// requires Parent to be a QueryElement, because its PlaceHolders are iterated.
		/// </summary>
		public override void UpdateRelations(string oldVal, string newVal)
		{
			Parent.UpdateRelations(oldVal, newVal);
			foreach (PlaceHolder placeholder in (Parent as QueryElement).PlaceHolders)
				placeholder.UpdateRelations(oldVal, newVal);
		}
		
		/// <summary>
		/// Same route as UpdateRelations, but for condition column references.
		/// </summary>
		public override void UpdateConditions(string oldVal, string newVal)
		{
			Parent.UpdateConditions(oldVal, newVal);
			foreach (PlaceHolder placeholder in (Parent as QueryElement).PlaceHolders)
				placeholder.UpdateConditions(oldVal, newVal);
		}
		
		/// <summary>
		/// The order runs from sibling parser bindings, to the parent's own binding, to the
		/// placeholders beneath. ParentParser leaves are excluded here;
		/// PlaceHolder.UpdateColumnBindings rewrites them in child queries instead. The sibling
		/// loop also includes this leaf.
		/// </summary>
		public override void UpdateColumnBindings(string oldVal, string newVal)
		{
			// Update the columns referenced by all the parsers that reference other leaves.
			foreach (Leaf leaf in (Parent as QueryElement).Leaves)
				if (leaf.Parser != null && !(leaf.Parser is Marshal.Parsing.ParentParser))
					leaf.Parser.UpdateSourceColumn(oldVal, newVal);
			
			// Now update the column referenced by our binding
			Parent.UpdateColumnBindings(oldVal, newVal);
			
			// Update the column referenced by our placeholder Condition and Relation elements
			foreach (PlaceHolder placeholder in (Parent as QueryElement).PlaceHolders)
				placeholder.UpdateColumnBindings(oldVal, newVal);
		}

		/// <summary>
		/// Does nothing without a parent, for example on a leaf built by the parameterless
		/// constructor, so such a leaf can be renamed in isolation.
		/// </summary>
		public void ColumnNameChanged(string oldVal, string newVal)
		{
			if (Parent != null)
			{
				UpdateRelations(oldVal, newVal);
				UpdateConditions(oldVal, newVal);
				UpdateColumnBindings(oldVal, newVal);
			}
		}

		/// <summary>
		/// Renames only when the names differ and this leaf currently uses oldVal, compared
		/// case-sensitively. With ColumnName "price", ("price","cost") propagates and stores
		/// "cost". ("amount","cost") and ("Price","cost") change nothing. The same guard lets
		/// PlaceHolder call this on many leaves and touch only the matching ones.
		/// </summary>
		public void ChangeColumnName(string oldVal, string newVal)
		{
			if (string.Compare(oldVal, newVal) != 0 && string.Compare(ColumnName, oldVal) == 0)
			{
				// Propagation runs before the field is assigned, with _columnName equal to oldVal
				// at this point.
				ColumnNameChanged(_columnName, newVal);
				_columnName = newVal;
			}
		}
		
		public string ColumnName 
		{
			get { return _columnName; }
			set 
			{
				// The current name is passed as the old value, so only assigning the same name is
				// ignored. The refresh below fires either way.
				ChangeColumnName(_columnName, value);
				OnUpdateForm("CLeaf.ColumnName.Set", this);
			}
		}

		public LeafDataType DataType
		{
			get { return _dataType; }
			set 
			{ 
				_dataType = value;
				OnUpdateForm("CLeaf.DataType.Set", this);
			}
		}
		
		/// <summary>
		/// For example, an Int leaf reports "" even if "50" is stored.
		/// </summary>
		public string ColumnSize
		{
			get 
			{	// The col size is only relevant for strings and decimals
				return DataType == LeafDataType.String || DataType == LeafDataType.Decimal ? _columnSize : "";
			}
			
			set 
			{	
				// Stores the size whatever the current type is.
				_columnSize = value;
				OnUpdateForm("CLeaf.ColumnSize.Set", this);
			}
		}
		
		/// <summary>
		/// Returns null when the visible size is not an integer. "50" gives 50, while "10,2", or
		/// any type whose ColumnSize is "", gives null.
		/// </summary>
		public int? ColumnSizeInt
		{
			get 
			{
				try { return Convert.ToInt32(ColumnSize); }
				catch (Exception) { return null; }
			}
		}

		public bool Nullable
		{
			get { return _nullable; }
			set 
			{ 
				_nullable = value;
				OnUpdateForm("CLeaf.Nullable.Set", this);
			}
		}
		
		public string DefaultValue
		{
			get { return _defaultValue; }
			set 
			{ 
				_defaultValue = value;
				OnUpdateForm("CLeaf.DefaultValue.Set", this);
			}
		}
		
		public string BlobNameNode
		{
			get { return _blobNameNode; }
			set 
			{ 
				_blobNameNode = value;
				OnUpdateForm("CLeaf.BlobNameNode.Set", this);
			}
		}

		/// <summary>
		/// Setting true also sets IsUnique true, so a primary key always counts as unique. This
		/// does not loop, because IsUnique only calls back when set false.
		/// </summary>
		public bool PrimaryKey 
		{
			get { return _primaryKey; }
			set 
			{
				_primaryKey = value;
				OnUpdateForm("CLeaf.PrimaryKey.Set", this);
				if (value)
					IsUnique = true;
			}
		}
		
		/// <summary>
		/// Clearing uniqueness also clears PrimaryKey, keeping the rule that a key implies unique.
		/// </summary>
		public bool IsUnique
		{
			get { return _isUnique; }
			set 
			{ 
				_isUnique = value;
				OnUpdateForm("CLeaf.IsUnique.Set", this);
				if (!value)
					PrimaryKey = false;
			}
		}
		
		public LeafXmlType XmlType
		{
			get { return _xmlType; }
			set 
			{
				_xmlType = value;
				OnUpdateForm("CStructureElement.XmlType.Set", this);
			}
		}
		
		/// <summary>
		/// Backing field declared next to its property rather than with the other fields.
		/// </summary>
		private bool _excludeIfEmpty;
		public bool ExcludeIfEmpty
		{
			get { return _excludeIfEmpty; }
			set 
			{
				_excludeIfEmpty = value;
				OnUpdateForm("CLeaf.ExcludeIfEmpty.Set", this);
			}
		}
		
		/// <summary>
		/// Element order and the lower-case booleans match what LoadXml reads back.
		/// </summary>
		public override void WriteXml(XmlTextWriter writer)
		{
			// Scalar settings come first, then the Namespace and Parser elements, all inside one
			// Leaf element.
			writer.WriteStartElement("Marshal", "Leaf", "http://www.sylebex.com/Marshal");
			
			writer.WriteElementString("Marshal", "XmlElement", "http://www.sylebex.com/Marshal", XmlElement);
			writer.WriteElementString("Marshal", "XmlExport", "http://www.sylebex.com/Marshal",  XmlExport.ToString().ToLower());
			writer.WriteElementString("Marshal", "Creation", "http://www.sylebex.com/Marshal",  Creation.ToString());
			writer.WriteElementString("Marshal", "ColumnName", "http://www.sylebex.com/Marshal",  ColumnName);
			writer.WriteElementString("Marshal", "PrimaryKey", "http://www.sylebex.com/Marshal", PrimaryKey.ToString().ToLower());
			writer.WriteElementString("Marshal", "IsUnique", "http://www.sylebex.com/Marshal", IsUnique.ToString().ToLower());
			writer.WriteElementString("Marshal", "DataType", "http://www.sylebex.com/Marshal", DataType.ToString());
			// Writes the getter's value, so a non-String, non-Decimal leaf saves an empty size,
			// and reloading it stores "".
			writer.WriteElementString("Marshal", "ColumnSize", "http://www.sylebex.com/Marshal", ColumnSize);
			writer.WriteElementString("Marshal", "Nullable", "http://www.sylebex.com/Marshal", Nullable.ToString().ToLower());
			writer.WriteElementString("Marshal", "DefaultValue", "http://www.sylebex.com/Marshal", DefaultValue);
			writer.WriteElementString("Marshal", "XmlType", "http://www.sylebex.com/Marshal", XmlType.ToString());
			writer.WriteElementString("Marshal", "Description", "http://www.sylebex.com/Marshal", Description);
			writer.WriteElementString("Marshal", "ExcludeIfEmpty", "http://www.sylebex.com/Marshal", ExcludeIfEmpty.ToString().ToLower());
			writer.WriteElementString("Marshal", "BlobNameNode", "http://www.sylebex.com/Marshal", BlobNameNode);
			
			// The Namespace element written here is read back through LoadXml's Namespace branch,
			// not through Prefix.
			Namespace.WriteXml(writer);
			// The parser writes its own element, which a parser branch in LoadXml must recognise
			// when the file is reloaded.
			Parser.WriteXml(writer);
			writer.WriteEndElement();
		}

		/// <summary>
		/// Adds a single childless node. Tag keeps the leaf so a selected node can be mapped back
		/// to it. The image and tooltip reflect the state at creation time only.
		/// </summary>
		public override void LoadTree(TreeNodeCollection parentCollection)
		{
			TreeNode thisNode = new TreeNode(XmlElement);
			thisNode.ImageKey = NodeImage();
			thisNode.SelectedImageKey = NodeImage();
			thisNode.ToolTipText = NodeStatusToolTip();
			thisNode.Tag = this;
			
			parentCollection.Add(thisNode);
		}
		
		/// <summary>
		/// Checks run in order and the first failure's message is returned; an empty string means
		/// no problem. The two Auto export checks are skipped entirely when the parser is a
		/// VoidParser.
		/// </summary>
		public override string NodeStatusToolTip()
		{
			if (!Globals.IsValidXmlElementName(XmlElement))
				return "The xml node name is not valid";
			
			// Special check here...
			if (!(Parser is Marshal.Parsing.VoidParser))
			{
				// Any leaf which exports Auto and is a Blob type must say how its binary data is handled, we should warn them...
				if (XmlExport && Creation == eCreation.Auto && DataType == LeafDataType.Blob && !(Parser is FileParser) && !(Parser is EmbedBase64Parser))
					return "You must specify how to handle the binary data.\r\nYou must either add a Save As File data processor or an Embed Base64 data processor.";
			
				// For any leaf that creates or exports auto, they need to connect the column name so we can pull the values
				if (XmlExport && Creation == eCreation.Auto && string.IsNullOrEmpty(ColumnName))
					return "Leaves with creation type Auto must have a column name. The values of these leaves are harvested based on the column name (see the source properties of the leaf).";
			}
			
			return "";
		}
		
		/// <summary>
		/// Precedence: a leaf that is not exported is Red even if invalid; otherwise any validation
		/// message gives Yellow, a non-Auto creation gives Blue, and the rest are Green.
		/// </summary>
		public override eNodeStatus NodeStatus()
		{
			if (!XmlExport)
				return eNodeStatus.Red;
			else if (!string.IsNullOrEmpty(NodeStatusToolTip()))
				return eNodeStatus.Yellow;
			else if (Creation != eCreation.Auto)
				return eNodeStatus.Blue;
			else
				return eNodeStatus.Green;
		}
		
		/// <summary>
		/// Unlike NodeStatus, a disabled export picks the "_forbidden" variant of the same colour.
		/// For example, a valid Auto attribute leaf with XmlExport false gives
		/// "column_attribute_green_forbidden.png". An XmlType outside the three handled values
		/// falls through to the plain yellow image.
		/// </summary>
		public override string NodeImage()
		{
			if (XmlType == LeafXmlType.Element)
			{
				if (!string.IsNullOrEmpty(NodeStatusToolTip()))
					return XmlExport ? "column_yellow.png" : "column_yellow_forbidden.png";
				else if (Creation != eCreation.Auto)
					return XmlExport ? "column_blue.png" : "column_blue_forbidden.png";
				else
					return XmlExport ? "column_green.png" : "column_green_forbidden.png";
			}
			else if (XmlType == LeafXmlType.Attribute)
			{
				if (!string.IsNullOrEmpty(NodeStatusToolTip()))
					return XmlExport ? "column_attribute_yellow.png" : "column_attribute_yellow_forbidden.png";
				else if (Creation != eCreation.Auto)
					return XmlExport ? "column_attribute_blue.png" : "column_attribute_blue_forbidden.png";
				else
					return XmlExport ? "column_attribute_green.png" : "column_attribute_green_forbidden.png";
			}
			else if (XmlType == LeafXmlType.ParentInnerText)
			{
				if (!string.IsNullOrEmpty(NodeStatusToolTip()))
					return XmlExport ? "column_innertext_yellow.png" : "column_innertext_yellow_forbidden.png";
				else if (Creation != eCreation.Auto)
					return XmlExport ? "column_innertext_blue.png" : "column_innertext_blue_forbidden.png";
				else
					return XmlExport ? "column_innertext_green.png" : "column_innertext_green_forbidden.png";
			}

			return "column_yellow.png";
		}
		
		/// <summary>
		/// A leaf has no children, so it reports either itself or nothing.
		/// </summary>
		public override StructureElement FindErrors()
		{
			return string.IsNullOrEmpty(NodeStatusToolTip()) ? null : this;
		}

		public static string DataTypeToString(LeafDataType dt) { return dt.ToString(); }
		/// <summary>
		/// Parsing is case-sensitive and any failure, including null, yields String. "Int" gives
		/// Int, while "int" or "Integer" gives String.
		/// </summary>
		public static LeafDataType DataTypeFromString(string type)
		{
			try { return (LeafDataType)Enum.Parse(typeof(LeafDataType), type); }
			catch (Exception) { return LeafDataType.String; }
		}
		
		/// <summary>
		/// Int maps to Int64 and Float to Double; String and Text both map to String.
		/// </summary>
		public Type SystemDataType()
		{
			switch (DataType)
			{
				case LeafDataType.Blob: return typeof(Byte[]);
				case LeafDataType.Bool: return typeof(System.Boolean);
				case LeafDataType.DateTime: return typeof(System.DateTime);
				case LeafDataType.Decimal: return typeof(System.Decimal);
				case LeafDataType.Float: return typeof(System.Double);
				case LeafDataType.Int: return typeof(System.Int64);
				case LeafDataType.String: return typeof(System.String);
				case LeafDataType.Text: return typeof(System.String);
				case LeafDataType.UniqueIdentifier: return typeof(System.Guid);
				default: return typeof(string);
			}
		}
		
		/// <summary>
		/// This is not the inverse of SystemDataType. A System.String maps to Text through the
		/// final fallback, as does any unlisted type. Short, int and Int64 all map to Int.
		/// </summary>
		public LeafDataType FromSystemDataType(Type type)
		{
			if (typeof(Byte[])== type) return LeafDataType.Blob;
			else if (typeof(Boolean)== type || typeof(bool) == type) return LeafDataType.Bool;
			else if (typeof(DateTime) == type) return LeafDataType.DateTime;
			else if (typeof(Decimal)== type || typeof(decimal)== type) return LeafDataType.Decimal;
			else if (typeof(Double)== type || typeof(double)== type || typeof(float) == type) return LeafDataType.Float;
			else if (typeof(short)== type || typeof(short)== type || typeof(int)== type || typeof(Int64)== type) return LeafDataType.Int;
			else if (typeof(Guid) == type) return LeafDataType.UniqueIdentifier;
			return LeafDataType.Text;
		}

		public override void UpdateImportStatements(string oldVal, string newVal)
		{
			// Only import bindings whose source is This and whose element name equals oldVal
			// exactly (case-sensitive) are renamed, after which the parent continues the update.
			if (Parent is QueryElement)
			{
				// Import rules live on the parent query, so this leaf edits its parent's
				// statements.
				foreach (ImportStatement statement in (Parent as QueryElement).ImportRules.Statements)
					foreach (ImportBoundElement impElem in statement.BoundElements)
						if (impElem.Source == eSource.This && string.Compare(impElem.Element, oldVal) == 0)
							impElem.Element = newVal;
				Parent.UpdateImportStatements(oldVal, newVal);
			}
		}

		/// <summary>
		/// Renaming the XML element only affects import bindings; column relations and conditions
		/// are keyed by ColumnName and are left alone.
		/// </summary>
		public override void XmlElementChange(string oldVal, string newVal)
		{
			UpdateImportStatements(oldVal, newVal);
		}
		
		public override string ToString()
		{
			return XmlElement;
		}

		/// <summary>
		/// Size appears only for Decimal and String. Element "Price", Decimal, size "18", not
		/// nullable gives "Price (Decimal (18), not null)". A nullable Int "Qty" gives "Qty (Int,
		/// null)".
		/// </summary>
		public string DescriptiveName()
		{
			return 
				String.Format("{0} ({1}{2}{3})", 
				              XmlElement, 
				              DataType.ToString(),
				              DataType == LeafDataType.Decimal ? " (" + ColumnSize + ")" 
				              : (DataType == LeafDataType.String ? " (" + ColumnSize + ")" : ""),
				              Nullable ? ", null" : ", not null");
		}

		/// <summary>
		/// A Comparison suitable for List.Sort that orders by raw column name. string.Compare
		/// places null names first and is case-sensitive.
		/// </summary>
		public static int SortByColumn(Leaf a, Leaf b)
		{
			return string.Compare(a._columnName, b._columnName);
		}
		
		/// <summary>
		/// Attributes in the parent's namespace are written without a prefix. Only a differing
		/// namespace returns this leaf's Prefix.
		/// </summary>
		public string AttributePrefix()
		{
			if (!Namespace.IsMatch(Parent.Namespace))
				return Prefix;
			return "";
		}
	}
}
