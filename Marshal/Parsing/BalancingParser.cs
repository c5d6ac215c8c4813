using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// Spreads rows evenly over a number of buckets: every Execute stores the next bucket number,
	/// round robin, so bucket numbers run 0, 1, ..., Buckets - 1, 0, 1, ... Used e.g. in folder
	/// naming to balance the files of an export over several folders.
	/// </summary>
	public class BalancingParser : Parser
	{
		#region Parameters

		protected int _buckets = 2;
		protected long _counter;

		[System.ComponentModel.DisplayName("Buckets")]
		[System.ComponentModel.Category("Settings")]
		[System.ComponentModel.Description("The number of buckets to spread the rows over.")]
		public int Buckets { get { return _buckets; } set { _buckets = value; Leaf.OnUpdateForm("BalancingParser.Buckets.Set", Leaf); } }

		#endregion

		public BalancingParser(Model.Leaf leaf) : base(leaf)
		{
			// Metadata
			_name = "Balancing";
			_description = "Returns a bucket number from 0 up to the number of buckets minus 1, taking turns for every row, so the rows are spread evenly over the buckets.";
		}

		public BalancingParser(Model.Leaf leaf, int buckets) : this(leaf)
		{
			_buckets = buckets;
		}

		public BalancingParser(Model.Leaf leaf, System.Xml.XmlNode xmlNode) : this(leaf)
		{
			LoadXml(xmlNode);
		}

		/// <summary>
		/// The copy starts again with bucket 0.
		/// </summary>
		public BalancingParser(BalancingParser copy) : this(copy._leaf, copy.Buckets)
		{
		}

		protected override void LoadXml(System.Xml.XmlNode xmlNode)
		{
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (string.Compare("Buckets", child.LocalName, true) == 0)
				{
					Buckets = Convert.ToInt32(child.InnerText);
				}
			}
		}

		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "BalancingParser", "http://www.sylebex.com/Marshal");
			writer.WriteElementString("Marshal", "Buckets", "http://www.sylebex.com/Marshal", Buckets.ToString());

			writer.WriteEndElement(); // type
		}

		public override void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			if (Buckets < 1)
				throw new Exception("BalancingParser: The number of buckets must be at least 1");

			BeforeExecute(data, parentData);
			long bucket = _counter % Buckets;
			_counter = bucket + 1;
			if (!data.ContainsKey(_leaf.DataID()))
				data.Add(_leaf.DataID(), new QryData(bucket));
			else
				data[_leaf.DataID()] = new QryData(bucket);
			AfterExecute(data, parentData);
		}

		public override string ToString()
		{
			return String.Join(", ", new string[] { Name, string.Format("Buckets = {0}", Buckets) });
		}
	}
}
