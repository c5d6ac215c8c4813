using System;
using System.Xml;

namespace Marshal.Model
{
	public class CustomHarvesterCode : CustomCode
	{
		public override string Namespace { get { return "Marshal.Exporting.Harvesting.Custom"; } }
		public override string RootElementName { get { return "CustomHarvesterCode"; } }

		#region Constructor

		public CustomHarvesterCode()
		{
		}

		public CustomHarvesterCode(XmlNode xmlNode)
		{
			LoadXml(xmlNode);
		}

		#endregion

		/// <summary>
		/// Why the custom harvester code cannot run, checked in the same order as for custom data
		/// processors; "" when it can or when there is none.
		/// </summary>
		public override string GetState()
		{
			if (String.IsNullOrWhiteSpace(this.Code)) return "";
			if (!String.IsNullOrWhiteSpace(CompileErrors)) return string.Format("The model contains custom harvester code that does not compile.\r\n{0}", CompileErrors);
			if (!this.VerifySignature()) return "The model contains unsigned custom harvester code.";
			if (!this.VerifyMachine()) return string.Format("The model contains custom harvester code that is not signed to be used on this computer. The code is signed for: {0}, but is executed on: {1}.", this._machine, CustomCode.GetMachine());
			return "";
		}
	}
}
