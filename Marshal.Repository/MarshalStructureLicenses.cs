using System;
using System.Globalization;

namespace Marshal.Repository
{
	/// <summary>
	/// A model licensed to a service and the expiry of that licence. ToString and Parse give the
	/// form the repository web service lists: the name, a '|' and the sortable expiry date.
	/// </summary>
	public class MarshalStructureLicenses
	{
		public string MarshalStructure { get; set; }
		public DateTime? ExpiryDate { get; set; }

		public MarshalStructureLicenses(string marshalStructure, DateTime? expiryDate)
		{
			MarshalStructure = marshalStructure;
			ExpiryDate = expiryDate;
		}

		public override string ToString()
		{
			return MarshalStructure + "|" + (ExpiryDate == null ? "" : ExpiryDate.Value.ToString("s", CultureInfo.InvariantCulture));
		}

		public static MarshalStructureLicenses Parse(string information)
		{
			int i = information.LastIndexOf('|');
			string date = information.Substring(i + 1);
			return new MarshalStructureLicenses(information.Substring(0, i), date.Length == 0 ? (DateTime?)null : DateTime.ParseExact(date, "s", CultureInfo.InvariantCulture));
		}
	}
}
