using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Parsing
{
	/// <summary>
	/// The base of every data processor. A plain Parser is a leaf's "no data processor": it writes
	/// nothing to the model and leaves the row data as it is when executed.
	/// </summary>
	public class Parser
	{
		#region Parameters

		protected Model.Leaf _leaf;
		protected string _name;
		protected string _description;

		[System.ComponentModel.Browsable(false)]
		public Model.Leaf Leaf { get { return _leaf; } }

		[System.ComponentModel.DisplayName("Name")]
		[System.ComponentModel.Category("Data processor")]
		[System.ComponentModel.Description("The name of the data processor")]
		public string Name { get { return _name; } }

		[System.ComponentModel.DisplayName("Description")]
		[System.ComponentModel.Category("Data processor")]
		[System.ComponentModel.Description("What the data processor does")]
		public string Description { get { return _description; } }

		#endregion

		public Parser(Model.Leaf leaf)
		{
			_leaf = leaf;

			// Metadata
			_name = "None";
			_description = "No data processor. The value of the leaf is exported as harvested.";
		}

		protected virtual void LoadXml(XmlNode xmlNode)
		{
		}

		/// <summary>
		/// A plain Parser writes no element, so the leaf loads back with a plain Parser.
		/// </summary>
		public virtual void WriteXml(XmlTextWriter writer)
		{
		}

		/// <summary>
		/// A plain Parser leaves the data unchanged.
		/// </summary>
		public virtual void Execute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
			BeforeExecute(data, parentData);
			AfterExecute(data, parentData);
		}

		/// <summary>
		/// Called by every Execute before it changes the data. Override to add behaviour.
		/// </summary>
		protected virtual void BeforeExecute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
		}

		/// <summary>
		/// Called by every Execute once it has stored its result. Override to add behaviour.
		/// </summary>
		protected virtual void AfterExecute(Dictionary<string, QryData> data, Dictionary<string, QryData> parentData)
		{
		}

		public virtual void UpdateSourceColumn(string oldVal, string newVal)
		{
		}

		/// <summary>
		/// Every data processor has a copy constructor taking its own type, which makes the copy.
		/// The copy shares the leaf of the original.
		/// </summary>
		public virtual Parser Clone()
		{
			if (GetType() == typeof(Parser))
				return new Parser(_leaf);
			return (Parser)Activator.CreateInstance(GetType(), this);
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Encodes a password for the model file, the same way Harvester.Encode does.
		/// </summary>
		protected string Encode(string s)
		{
			return new Encryption(@"<ENCRYPTION_KEY>", @"<ENCRYPTION_IV>").Encrypt(Encryption.ToBase64(Guid.NewGuid().ToString() + s));
		}

		/// <summary>
		/// Reverses Encode. An empty string, as written for a model saved without a password,
		/// decodes to an empty string.
		/// </summary>
		protected string Decode(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";
			return Encryption.FromBase64(new Encryption(@"<ENCRYPTION_KEY>", @"<ENCRYPTION_IV>").Decrypt(s)).Substring(Guid.NewGuid().ToString().Length);
		}
	}
}
