/*
 * Wraps one seat name of a license and writes it as a Seat element, the form License.LoadXml reads
 * back.
 */
using System.Xml;

namespace Marshal.Repository.Database
{
	public class LicenseSeat
	{
		public string Seat
		{
			get
			{
				return _seat;
			}
			set
			{
				_seat = value;
			}
		}

		private string _seat = "";

		public LicenseSeat(string seat)
		{
			_seat = seat;
		}

		public void WriteXml(System.Xml.XmlTextWriter writer)
		{
			writer.WriteElementString("Rep", "Seat", "http://www.sylebex.com/Marshal/Repository", Seat);
		}
	}
}
