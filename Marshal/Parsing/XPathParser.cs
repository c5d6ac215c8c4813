/*
 * Reads one value out of an xml document held in a row: Execute loads the source column's text
 * into an XmlDocument, evaluates the XPath expression on it and stores the text of the result
 * under this leaf's data ID, adding or overwriting the entry. SourceColumn and XPath notify the
 * leaf's form when set and round-trip through LoadXml and WriteXml as child elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;

namespace Marshal.Parsing
{
	/// <summary>
	/// Evaluates an XPath expression on the xml document held by the source column and stores the
	/// result under this leaf's data ID: the text of the first selected node, or the number,
	/// boolean or string the expression gives.
	/// </summary>
	public class XPathParser : Parser
	{
		#region Parameters

		protected string _sourceColumn;
		[System.ComponentModel.DisplayName("Source column")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("A column containing an xml document.")]
		public string SourceColumn { get { return _sourceColumn; } set { _sourceColumn = value; Leaf.OnUpdateForm("XPathParser.SourceColumn.Set", Leaf); } }

		/// <summary>
		/// The expression is compiled on each Execute, not when it is set, so a malformed one only
		/// shows up as an exception at run time.
		/// </summary>
		protected string _xpath;
		[System.ComponentModel.DisplayName("XPath")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The XPath expression to evaluate, e.g. /order/customer/@id")]
		public string XPath { get { return _xpath; } set { _xpath = value; Leaf.OnUpdateForm("XPathParser.XPath.Set", Leaf); } }

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf SourceLeaf { get { return _leaf.FindParentQueryElement().FindLeafByColumnName(SourceColumn); } }
		[System.ComponentModel.Browsable(false)]
		public string SourceLeafName { get { return SourceLeaf == null ? null : SourceLeaf.XmlElement; } }

		#endregion

		public XPathParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "XPath";
			_description = "Evaluates the XPath expression on the xml document in the source column. If a set of nodes is selected, the text of the first node is returned.";
		}

		public XPathParser(Model.Leaf leaf, string sourceColumn, string xpath) : this(leaf)
		{
			SourceColumn = sourceColumn;
			XPath = xpath;
		}

		public XPathParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public XPathParser(XPathParser copy) : this(copy._leaf, copy.SourceColumn, copy.XPath)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("SourceColumn", child.LocalName, true) == 0)
				{
					SourceColumn = child.InnerText;
				}
				else if (string.Compare("XPath", child.LocalName, true) == 0)
				{
					XPath = child.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "XPathParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "SourceColumn", "http://www.sylebex.com/Marshal", SourceColumn);
			writer.WriteElementString("Marshal", "XPath", "http://www.sylebex.com/Marshal", XPath);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			string SourceKey = string.IsNullOrEmpty(SourceColumn) ? Leaf.DataID() : SourceColumn.ToLower();

			// Both checks run before BeforeExecute, so a missing column or an empty expression
			// throws without the hooks running.
			if (!data.ContainsKey(SourceKey))
				throw new Exception("XPathParser: Source data missing for source column \"" + SourceKey + "\"");

			if (string.IsNullOrEmpty(XPath))
				throw new Exception("XPathParser: No XPath expression supplied");

			BeforeExecute(data, parentData);

			// An empty source gives null. Malformed xml or a malformed expression throws.
			string value = null;
			string xml = data[SourceKey].ValueAsString(false);
			if (!string.IsNullOrWhiteSpace(xml))
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(xml);
				// Evaluate returns a node iterator for a node set, and a double, bool or string
				// otherwise; those are converted with the invariant culture, so count(//item) over
				// three items gives "3" and a boolean gives "True" or "False".
				object result = doc.CreateNavigator().Evaluate(XPath);
				if (result is XPathNodeIterator)
				{
					XPathNodeIterator nodes = (XPathNodeIterator)result;
					// Only the first node in document order counts; its Value is its string value,
					// so an element gives all its descendant text joined, and an empty node set
					// leaves the result null.
					if (nodes.MoveNext())
						value = nodes.Current.Value;
				}
				else
					value = Convert.ToString(result, CultureInfo.InvariantCulture);
			}

			// When SourceColumn is unset, the result replaces the document it came from.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(value));
			else
				data[_leaf.DataID()] = new QryData(value);
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			if (!string.IsNullOrEmpty(SourceColumn))
				Values.Add(SourceColumn);
			if (!string.IsNullOrEmpty(XPath))
				Values.Add(XPath);

			return String.Join(", ", Values.ToArray());
		}
		public override void UpdateSourceColumn(string oldVal, string newVal)
		{
			// Renames match without regard to case; an unset column stays unset.
			if (!string.IsNullOrEmpty(_sourceColumn) && string.Compare(_sourceColumn, oldVal, true) == 0) SourceColumn = newVal;
		}
	}
}
