using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Marshal.Utilities
{
    /// <summary>
    /// Guesses the character encoding of files and xml text.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The encoding of a text file: the one its byte-order mark names, else UTF-8 when the
        /// bytes are valid UTF-8, else ISO-8859-1.
        /// </summary>
        public static Encoding SuggestEncoding(FileInfo file)
        {
            byte[] data = File.ReadAllBytes(file.FullName);
            Encoding bom = EncodingFromPreamble(data);
            if (bom != null)
                return bom;
            try
            {
                new UTF8Encoding(false, true).GetString(data);
                return new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                return Encoding.GetEncoding("iso-8859-1");
            }
        }

        /// <summary>
        /// The encoding named by the xml declaration of the text, e.g. encoding="iso-8859-1";
        /// UTF-8 when there is none, or it names no known encoding.
        /// </summary>
        public static Encoding SuggestXMLEncoding(this string xml)
        {
            if (xml != null)
            {
                Match match = Regex.Match(xml, @"^\s*<\?xml[^>]*\bencoding\s*=\s*[""']([^""']+)[""']");
                if (match.Success)
                {
                    try
                    {
                        return Encoding.GetEncoding(match.Groups[1].Value);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
            return Encoding.UTF8;
        }

        /// <summary>
        /// The encoding of xml bytes: the one the byte-order mark names, else the one the xml
        /// declaration names, else UTF-8.
        /// </summary>
        public static Encoding SuggestXMLEncoding(this byte[] xml)
        {
            if (xml == null)
                return Encoding.UTF8;
            Encoding bom = EncodingFromPreamble(xml);
            if (bom != null)
                return bom;
            // The declaration is ASCII in every encoding an xml file may have without a mark.
            return Encoding.ASCII.GetString(xml, 0, Math.Min(xml.Length, 1024)).SuggestXMLEncoding();
        }

        private static Encoding EncodingFromPreamble(byte[] data)
        {
            foreach (Encoding enc in new Encoding[] { Encoding.UTF32, new UTF32Encoding(true, true), Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                byte[] preamble = enc.GetPreamble();
                if (data.Length >= preamble.Length && preamble.Length > 0)
                {
                    bool match = true;
                    for (int i = 0; i < preamble.Length && match; i++)
                        match = data[i] == preamble[i];
                    if (match)
                        return enc;
                }
            }
            return null;
        }
    }
}
