/*
 * Sets a leaf to a fixed text. Execute stores the Constant under the leaf's data ID between the
 * BeforeExecute and AfterExecute hooks, and LoadXml and WriteXml round-trip this single setting.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Stores the same constant text under this leaf's data ID on every row.
	/// </summary>
	public class ConstantParser : Parser
	{
		#region Parameters

		protected string _constant;
		[System.ComponentModel.DisplayName("Constant")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The constant value")]
		public string Constant { get { return _constant; } set { _constant = value; Leaf.OnUpdateForm("ConstantParser.Constant.Set", Leaf); } }

		#endregion

		public ConstantParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Constant";
			_description = "Returns a constant value.";
		}

		public ConstantParser(Model.Leaf leaf, string constant) : this(leaf)
		{
			// This goes through the setter, so the leaf's form is notified even during
			// construction.
			Constant = constant;
		}

		public ConstantParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		public ConstantParser(ConstantParser copy) : this(copy._leaf, copy.Constant)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				// The match is case-insensitive; a later Constant element replaces an earlier one.
				if (string.Compare("Constant", child.LocalName, true) == 0)
				{
					Constant = child.InnerText;
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "ConstantParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "Constant", "http://www.sylebex.com/Marshal", Constant);

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			BeforeExecute(data, parentData);
			// No source is read, so nothing can be missing; a null Constant is stored wrapped in
			// QryData as it is. Insert or overwrite means a repeated run replaces the value.
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(Constant));
			else
				data[_leaf.DataID()] = new QryData(Constant);
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			List<string> Values = new List<string>();

			Values.Add(Name);
			// An empty constant is left out, so the text shows only the name "Constant".
			if (!string.IsNullOrEmpty(Constant))
				Values.Add(Constant);

			return String.Join(", ", Values.ToArray());
		}
	}
}
