/*
 * Holds one license record: its GUID, service name, optional expiry, key and the list of seat
 * names it covers. A record is built either from values or from an XML element, and WriteXml
 * writes the same element shape back, so the two must stay in step. The status properties compare
 * the expiry with the local clock. A 60-day window after expiry counts as grace. IsValid and
 * IsValidated also pass the GUID, service name, expiry, seat count and key to
 * Globals.ValiateLicenseKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;

namespace Marshal.Repository.Database
{
	public class License
	{
		public string Guid
		{
			get
			{
				return _guid;
			}
			set
			{
				_guid = value;
			}
		}
		public string ServiceName
		{
			get
			{
				return _serviceName;
			}
			set
			{
				_serviceName = value;
			}
		}
		public DateTime? ExpiryDate
		{
			get
			{
				return _expiryDate;
			}
			set
			{
				_expiryDate = value;
			}
		}
		public string Key
		{
			get
			{
				return _key;
			}
			set
			{
				_key = value;
			}
		}
		public List<LicenseSeat> Seats
		{
			get
			{
				return _seats;
			}
		}
		public bool Expired
		{
			get
			{
				// A license with no expiry date counts as expired. Otherwise it counts as expired
				// once the local time is past the expiry.
				if (_expiryDate != null) return _expiryDate < DateTime.Now;
				return true;
			}
		}
		public bool IsInGracePeriod
		{
			get
			{
				if (ExpiryDate != null)
				{
					DateTime eDate = ExpiryDate.Value;
					// Grace applies only after the expiry has passed. For example, with an expiry
					// of 1 March, the limit is 30 April: on 15 April this returns true, and on 5
					// May it returns false.
					if (eDate.CompareTo(DateTime.Now) < 0)
					{
						eDate = ExpiryDate.Value;
						eDate = eDate.AddDays(60);
						return eDate.CompareTo(DateTime.Now) > 0;
					}
				}
				return false;
			}
		}
		public bool IsValid
		{
			get
			{
				if (ExpiryDate != null)
				{
					DateTime eDate = ExpiryDate.Value;
					eDate = eDate.AddDays(60);
					int seats = Seats.Count();
					// True only while the time is within expiry plus 60 days and the key check
					// passes. The seat count is one of the checked inputs, so adding or removing
					// seats changes what is checked.
					return eDate.CompareTo(DateTime.Now) > 0 && Globals.ValiateLicenseKey(Guid, ServiceName, ExpiryDate.Value, seats, Key);
				}
				return false;
			}
		}
		public bool IsValidated
		{
			get
			{
				if (ExpiryDate != null)
				{
					int seats = Seats.Count();
					// The same key check as IsValid, but with no date window, so an old license
					// can still be validated.
					return Globals.ValiateLicenseKey(Guid, ServiceName, ExpiryDate.Value, seats, Key);
				}
				return false;
			}
		}

		private string _guid = "";
		private string _serviceName = "";
		private DateTime? _expiryDate;
		private string _key = "";
		/// <summary>
		/// The value-taking constructor replaces this list with the caller's list reference.
		/// LoadXml appends to the empty default.
		/// </summary>
		private List<LicenseSeat> _seats = new List<LicenseSeat>();

		public License(string guid, string serviceName, DateTime? expiryDate, string key, List<LicenseSeat> seats)
		{
			_guid = guid;
			_serviceName = serviceName;
			_expiryDate = expiryDate;
			_key = key;
			_seats = seats;
		}

		public License(XmlNode xmlNode)
		{
			LoadXml(xmlNode);
		}

		public LicenseSeat FindSeat(string seat)
		{
			foreach (LicenseSeat ls in Seats)
			{
				// Seat names match without regard to case, and the first match is returned.
				// Returns null when no seat matches.
				if (String.Compare(ls.Seat, seat, true) == 0)
				{
					return ls;
				}
			}
			return null;
		}

		public override string ToString()
		{
			if (ExpiryDate != null) return ServiceName + " - " + ExpiryDate.ToString();
			return ServiceName;
		}

		private void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode c in xmlNode.ChildNodes)
			{
				// Children are matched by local name, ignoring case and namespace. Unknown
				// elements are skipped, and a repeated element overwrites the earlier value.
				if (String.Compare("LicenseGuid", c.LocalName, true) == 0)
				{
					Guid = c.InnerText;
				}
				else if (String.Compare("ServiceName", c.LocalName, true) == 0)
				{
					ServiceName = c.InnerText;
				}
				else if (String.Compare("ExpiryDate", c.LocalName, true) == 0)
				{
					// Expects the sortable "s" format, for example 2020-01-31T08:00:00, under the
					// invariant culture. Empty text gives null, and any other format makes
					// ParseExact throw a FormatException.
					ExpiryDate = String.IsNullOrEmpty(c.InnerText) ? (DateTime?)null : DateTime.ParseExact(c.InnerText, "s", System.Globalization.CultureInfo.InvariantCulture);
				}
				else if (String.Compare("Key", c.LocalName, true) == 0)
				{
					Key = c.InnerText;
				}
				else if (String.Compare("Seats", c.LocalName, true) == 0)
				{
					foreach (XmlNode cc in c.ChildNodes)
					{
						if (String.Compare("Seat", cc.LocalName, true) == 0)
						{
							Seats.Add(new LicenseSeat(cc.InnerText));
						}
					}
				}
			}
		}

		public void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Rep", "License", "http://www.sylebex.com/Marshal/Repository");
			writer.WriteElementString("Rep", "LicenseGuid", "http://www.sylebex.com/Marshal/Repository", Guid);
			writer.WriteElementString("Rep", "ServiceName", "http://www.sylebex.com/Marshal/Repository", ServiceName);
			// A null expiry is written with no text. LoadXml reads that empty text back as null.
			writer.WriteElementString("Rep", "ExpiryDate", "http://www.sylebex.com/Marshal/Repository", ExpiryDate == null ? null : ExpiryDate.Value.ToString("s", System.Globalization.CultureInfo.InvariantCulture));
			writer.WriteElementString("Rep", "Key", "http://www.sylebex.com/Marshal/Repository", Key);
			writer.WriteStartElement("Rep", "Seats", "http://www.sylebex.com/Marshal/Repository");
			foreach (LicenseSeat seat in Seats)
			{
				seat.WriteXml(writer);
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
		}
	}
}
