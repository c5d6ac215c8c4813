/*
 * Links a model file to one license seat by holding a license GUID and seat name. It reads and
 * writes these as two child elements of a Service element.
 */
using System;
using System.Xml;

namespace Marshal.Repository.Database
{
	public class Service
	{
		public string LicenseGuid
		{
			get
			{
				return _licenseGuid;
			}
			set
			{
				_licenseGuid = value;
			}
		}
		public string LicenseSeat
		{
			get
			{
				return _licenseSeat;
			}
			set
			{
				_licenseSeat = value;
			}
		}

		private string _licenseGuid = "";
		private string _licenseSeat = "";

		public Service(string licenseGuid, string licenseSeat)
		{
			LicenseGuid = licenseGuid;
			LicenseSeat = licenseSeat;
		}

		public Service(XmlNode xmlNode)
		{
			LoadXml(xmlNode);
		}

		private void LoadXml(XmlNode xmlNode)
		{
			// Children are matched by local name, ignoring case. A missing child leaves its
			// property as an empty string.
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (String.Compare("LicenseGuid", child.LocalName, true) == 0)
				{
					LicenseGuid = child.InnerText;
				}
				else if (String.Compare("LicenseSeat", child.LocalName, true) == 0)
				{
					LicenseSeat = child.InnerText;
				}
			}
		}

		/// <summary>
		/// Writes the element names that LoadXml matches, so the two must change together.
		/// </summary>
		public void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Rep", "Service", "http://www.sylebex.com/Marshal/Repository");
			writer.WriteElementString("Rep", "LicenseGuid", "http://www.sylebex.com/Marshal/Repository", LicenseGuid);
			writer.WriteElementString("Rep", "LicenseSeat", "http://www.sylebex.com/Marshal/Repository", LicenseSeat);
			writer.WriteEndElement();
		}
	}
}
