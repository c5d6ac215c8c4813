using System.Text;

namespace Marshal.Importing
{
    /// <summary>
    /// UTF-8 without a byte-order mark.
    /// </summary>
    public class UTF8EncodingWithoutPreamble : UTF8Encoding
    {
        private static byte[] _preamble = new byte[0];

        public override byte[] GetPreamble()
        {
            return _preamble;
        }
    }
}
