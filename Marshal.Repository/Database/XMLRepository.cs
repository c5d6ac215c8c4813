/*
 * Holds the whole repository: a list of model file entries and a list of licenses, loaded from and
 * written back to one root element. The Find methods search these lists linearly, comparing text
 * without regard to case. They join model files to licenses through each Service's GUID and seat.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Repository.Database
{
	public class XMLRepository
	{
		public List<MarshalStructure> MarshalStructures
		{
			get
			{
				return _marshalStructures;
			}
		}
		public List<License> Licenses
		{
			get
			{
				return _licenses;
			}
		}

		private List<MarshalStructure> _marshalStructures = new List<MarshalStructure>();
		private List<License> _licenses = new List<License>();

		public XMLRepository()
		{

		}

		public XMLRepository(XmlNode xmlNode)
		{
			LoadXml(xmlNode);
		}

		public MarshalStructure FindMarshalStructure(string name)
		{
			foreach (MarshalStructure m in MarshalStructures)
			{
				if (String.Compare(m.File, name, true) == 0)
				{
					return m;
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first model file that has any service matching both the license GUID and the
		/// seat, or null if none does.
		/// </summary>
		public MarshalStructure FindMarshalStructureByLicense(string license, string seat)
		{
			foreach (MarshalStructure m in MarshalStructures)
			{
				foreach (Service ms in m.Services)
				{
					if (String.Compare(license, ms.LicenseGuid, true) == 0 && String.Compare(seat, ms.LicenseSeat, true) == 0)
					{
						return m;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// For each service of m, this looks up its license and adds it once for every license seat
		/// whose name equals the service's seat. For example, a license with seats "PC1" and "pc1"
		/// is added twice for a service on seat PC1. Services whose license is missing or filtered
		/// out add nothing.
		/// </summary>
		public List<License> FindMarshalStructureLicenses(MarshalStructure m, bool includeExpired)
		{
			List<License> licenses = new List<License>();
			foreach (Service ms in m.Services)
			{
				License license = FindLicense(ms.LicenseGuid, includeExpired);

				if (license != null)
				{
					foreach (LicenseSeat seat in license.Seats)
					{
						if (String.Compare(seat.Seat, ms.LicenseSeat, true) == 0)
						{
							licenses.Add(license);
						}
					}
				}
			}
			return licenses;
		}

		public License FindLicense(string guid, bool includeExpired)
		{
			foreach (License l in Licenses)
			{
				if (String.Compare(l.Guid, guid, true) == 0)
				{
					// If an earlier license with the same GUID is expired and is excluded, the
					// search goes on to a later license with that GUID.
					if (includeExpired || !l.Expired)
					{
						return l;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Only MarshalModels and Licenses children of the root are read. Their Marshal and License
		/// children are appended to the lists.
		/// </summary>
		private void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode c in xmlNode.ChildNodes)
			{
				if (String.Compare("MarshalModels", c.LocalName, true) == 0)
				{
					foreach (XmlNode cc in c.ChildNodes)
					{
						if (String.Compare("Marshal", cc.LocalName, true) == 0)
						{
							MarshalStructures.Add(new MarshalStructure(cc));
						}
					}
				}
				else if (String.Compare("Licenses", c.LocalName, true) == 0)
				{
					foreach (XmlNode cc in c.ChildNodes)
					{
						if (String.Compare("License", cc.LocalName, true) == 0)
						{
							Licenses.Add(new License(cc));
						}
					}
				}
			}
		}

		public void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Rep", "MarshalRepository", "http://www.sylebex.com/Marshal/Repository");

			writer.WriteStartElement("Rep", "MarshalModels", "http://www.sylebex.com/Marshal/Repository");
			foreach (MarshalStructure m in MarshalStructures)
			{
				m.WriteXml(writer);
			}
			writer.WriteEndElement();

			writer.WriteStartElement("Rep", "Licenses", "http://www.sylebex.com/Marshal/Repository");
			foreach (License l in Licenses)
			{
				l.WriteXml(writer);
			}
			writer.WriteEndElement();

			writer.WriteEndElement();
		}
	}
}
