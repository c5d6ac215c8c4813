/*
 * Reads an image's property items through System.Drawing and keeps, for each supported tag id, a
 * copy of the matching entry from the static tag table with the item's bytes rendered as text. The
 * constructor filters items through GetSupportedExifTag, keeps the first item seen for each id,
 * and hands its bytes to FormatValue. FormatValue decodes those bytes by their TIFF field type
 * code, and Rational turns each numerator and denominator pair into a decimal. After construction
 * the dictionary is only read, through the indexer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Marshal.Utilities.Exif
{
	/// <summary>
	/// The supported Exif tags found in an image, with their values as text, looked up by tag id.
	/// </summary>
	public class ExifTagCollection
	{
		/// <summary>
		/// The tags of the Exif standard (TIFF, Exif and GPS) that are read from images.
		/// </summary>
		private static readonly ExifTag[] SupportedExifTags = new ExifTag[]
		{
			new ExifTag(0x010E, "ImageDescription", "Image title", null),
			new ExifTag(0x010F, "Make", "Camera manufacturer", null),
			new ExifTag(0x0110, "Model", "Camera model", null),
			new ExifTag(0x0112, "Orientation", "Orientation of the image", null),
			new ExifTag(0x011A, "XResolution", "Horizontal resolution", null),
			new ExifTag(0x011B, "YResolution", "Vertical resolution", null),
			new ExifTag(0x0128, "ResolutionUnit", "Unit of the resolution", null),
			new ExifTag(0x0131, "Software", "Software used", null),
			new ExifTag(0x0132, "DateTime", "Date and time of the last change", null),
			new ExifTag(0x013B, "Artist", "Person who created the image", null),
			new ExifTag(0x0213, "YCbCrPositioning", "Position of chrominance to luminance", null),
			new ExifTag(0x8298, "Copyright", "Copyright holder", null),
			new ExifTag(0x829A, "ExposureTime", "Exposure time in seconds", null),
			new ExifTag(0x829D, "FNumber", "F number", null),
			new ExifTag(0x8822, "ExposureProgram", "Exposure program", null),
			new ExifTag(0x8824, "SpectralSensitivity", "Spectral sensitivity", null),
			new ExifTag(0x8827, "ISOSpeedRatings", "ISO speed rating", null),
			new ExifTag(0x9000, "ExifVersion", "Exif version", null),
			new ExifTag(0x9003, "DateTimeOriginal", "Date and time the original image was taken", null),
			new ExifTag(0x9004, "DateTimeDigitized", "Date and time the image was digitized", null),
			new ExifTag(0x9101, "ComponentsConfiguration", "Meaning of each component", null),
			new ExifTag(0x9102, "CompressedBitsPerPixel", "Image compression mode", null),
			new ExifTag(0x9201, "ShutterSpeedValue", "Shutter speed (APEX)", null),
			new ExifTag(0x9202, "ApertureValue", "Aperture (APEX)", null),
			new ExifTag(0x9203, "BrightnessValue", "Brightness (APEX)", null),
			new ExifTag(0x9204, "ExposureBiasValue", "Exposure bias (APEX)", null),
			new ExifTag(0x9205, "MaxApertureValue", "Maximum lens aperture (APEX)", null),
			new ExifTag(0x9206, "SubjectDistance", "Subject distance in meters", null),
			new ExifTag(0x9207, "MeteringMode", "Metering mode", null),
			new ExifTag(0x9208, "LightSource", "Light source", null),
			new ExifTag(0x9209, "Flash", "Flash", null),
			new ExifTag(0x920A, "FocalLength", "Lens focal length in mm", null),
			new ExifTag(0x9286, "UserComment", "User comment", null),
			new ExifTag(0x9290, "SubsecTime", "Fractions of seconds of DateTime", null),
			new ExifTag(0x9291, "SubsecTimeOriginal", "Fractions of seconds of DateTimeOriginal", null),
			new ExifTag(0x9292, "SubsecTimeDigitized", "Fractions of seconds of DateTimeDigitized", null),
			new ExifTag(0xA000, "FlashpixVersion", "Supported Flashpix version", null),
			new ExifTag(0xA001, "ColorSpace", "Color space", null),
			new ExifTag(0xA002, "PixelXDimension", "Valid image width", null),
			new ExifTag(0xA003, "PixelYDimension", "Valid image height", null),
			new ExifTag(0xA004, "RelatedSoundFile", "Related audio file", null),
			new ExifTag(0xA20E, "FocalPlaneXResolution", "Focal plane horizontal resolution", null),
			new ExifTag(0xA20F, "FocalPlaneYResolution", "Focal plane vertical resolution", null),
			new ExifTag(0xA210, "FocalPlaneResolutionUnit", "Focal plane resolution unit", null),
			new ExifTag(0xA215, "ExposureIndex", "Exposure index", null),
			new ExifTag(0xA217, "SensingMethod", "Sensing method", null),
			new ExifTag(0xA300, "FileSource", "File source", null),
			new ExifTag(0xA301, "SceneType", "Scene type", null),
			new ExifTag(0xA401, "CustomRendered", "Custom image processing", null),
			new ExifTag(0xA402, "ExposureMode", "Exposure mode", null),
			new ExifTag(0xA403, "WhiteBalance", "White balance", null),
			new ExifTag(0xA404, "DigitalZoomRatio", "Digital zoom ratio", null),
			new ExifTag(0xA405, "FocalLengthIn35mmFilm", "Focal length in 35 mm film", null),
			new ExifTag(0xA406, "SceneCaptureType", "Scene capture type", null),
			new ExifTag(0xA407, "GainControl", "Gain control", null),
			new ExifTag(0xA408, "Contrast", "Contrast", null),
			new ExifTag(0xA409, "Saturation", "Saturation", null),
			new ExifTag(0xA40A, "Sharpness", "Sharpness", null),
			new ExifTag(0xA40C, "SubjectDistanceRange", "Subject distance range", null),
			new ExifTag(0xA420, "ImageUniqueID", "Unique image ID", null),
			new ExifTag(0x0000, "GPSVersionID", "GPS tag version", null),
			new ExifTag(0x0001, "GPSLatitudeRef", "North or south latitude", null),
			new ExifTag(0x0002, "GPSLatitude", "Latitude (degrees, minutes, seconds)", null),
			new ExifTag(0x0003, "GPSLongitudeRef", "East or west longitude", null),
			new ExifTag(0x0004, "GPSLongitude", "Longitude (degrees, minutes, seconds)", null),
			new ExifTag(0x0005, "GPSAltitudeRef", "Altitude reference", null),
			new ExifTag(0x0006, "GPSAltitude", "Altitude in meters", null),
			new ExifTag(0x0007, "GPSTimeStamp", "GPS time (UTC)", null),
			new ExifTag(0x0008, "GPSSatellites", "GPS satellites used for measurement", null),
			new ExifTag(0x0009, "GPSStatus", "GPS receiver status", null),
			new ExifTag(0x000A, "GPSMeasureMode", "GPS measurement mode", null),
			new ExifTag(0x000B, "GPSDOP", "Measurement precision", null),
			new ExifTag(0x000C, "GPSSpeedRef", "Speed unit", null),
			new ExifTag(0x000D, "GPSSpeed", "Speed of GPS receiver", null),
			new ExifTag(0x000E, "GPSTrackRef", "Reference for direction of movement", null),
			new ExifTag(0x000F, "GPSTrack", "Direction of movement", null),
			new ExifTag(0x0010, "GPSImgDirectionRef", "Reference for direction of image", null),
			new ExifTag(0x0011, "GPSImgDirection", "Direction of image", null),
			new ExifTag(0x0012, "GPSMapDatum", "Geodetic survey data used", null),
			new ExifTag(0x001D, "GPSDateStamp", "GPS date", null),
		};

		/// <summary>
		/// Keyed by tag id and filled only in the constructor; each value is a fresh ExifTag, so
		/// the shared table entries keep their null values.
		/// </summary>
		private Dictionary<int, ExifTag> _tags = new Dictionary<int, ExifTag>();

		/// <summary>
		/// Reads the property items of the image. Items of tags that are not supported are skipped.
		/// </summary>
		public ExifTagCollection(Image image)
		{
			// PropertyItems is read once, and its items are visited in the order the image
			// supplies them.
			foreach (PropertyItem item in image.PropertyItems)
			{
				// Unsupported ids yield null here and are dropped, so the collection never holds a
				// tag outside SupportedExifTags.
				ExifTag supported = GetSupportedExifTag(item.Id);
				// When an image carries the same id twice, the first item wins; without this check
				// Dictionary.Add would throw on the second.
				if (supported == null || _tags.ContainsKey(item.Id))
					continue;
				// The name and description come from the table entry and the value comes from this
				// item's bytes.
				_tags.Add(item.Id, new ExifTag(supported.Id, supported.FieldName, supported.Description, FormatValue(item)));
			}
		}

		/// <summary>
		/// The supported tag with the id, without a value, or null when the id is not supported.
		/// </summary>
		public static ExifTag GetSupportedExifTag(int id)
		{
			// A linear scan of the table; the GPS ids (0x0000 to 0x001D) do not collide with the
			// TIFF and Exif ids listed, so at most one entry matches.
			return SupportedExifTags.FirstOrDefault(t => t.Id == id);
		}

		/// <summary>
		/// Throws KeyNotFoundException when the image has no such tag.
		/// </summary>
		public ExifTag this[int id]
		{
			// This is a plain dictionary lookup, so callers that are unsure whether a tag exists
			// must catch the exception.
			get { return _tags[id]; }
		}

		/// <summary>
		/// Values are written under invariant culture; several values of one tag are separated by
		/// ", ". Rationals are written as decimals, e.g. an exposure time of 1/125 as 0.008. Text
		/// loses its terminating zeros, and undefined bytes that are not printable are written as
		/// hex.
		/// </summary>
		private static string FormatValue(PropertyItem item)
		{
			// A null value is treated as no bytes. The numeric cases then give "", and the default
			// case also returns "" because All is true on an empty array.
			byte[] v = item.Value ?? new byte[0];
			List<string> values = new List<string>();
			// The cases are TIFF field type codes. Type codes without a case here, such as 6, 7
			// and 8, fall to the default branch.
			switch (item.Type)
			{
				case 1: // BYTE
					// Each byte becomes its own decimal entry. For example, GPSVersionID bytes 2,
					// 2, 0, 0 give "2, 2, 0, 0".
					foreach (byte b in v)
						values.Add(b.ToString(CultureInfo.InvariantCulture));
					break;
				case 2: // ASCII
					// Trailing NULs are cut first, then surrounding whitespace, so "Canon\0" gives
					// "Canon".
					return Encoding.ASCII.GetString(v).TrimEnd('\0').Trim();
				case 3: // SHORT
					// The loop guards drop an incomplete trailing element. With 5 bytes, two
					// SHORTs are read and the last byte is ignored. BitConverter reads in the
					// machine's byte order.
					for (int i = 0; i + 1 < v.Length; i += 2)
						values.Add(BitConverter.ToUInt16(v, i).ToString(CultureInfo.InvariantCulture));
					break;
				case 4: // LONG
					for (int i = 0; i + 3 < v.Length; i += 4)
						values.Add(BitConverter.ToUInt32(v, i).ToString(CultureInfo.InvariantCulture));
					break;
				case 5: // RATIONAL
					// Each RATIONAL takes 8 bytes, a numerator followed by a denominator, both
					// unsigned. For example, FNumber 28/10 gives "2.8".
					for (int i = 0; i + 7 < v.Length; i += 8)
						values.Add(Rational(BitConverter.ToUInt32(v, i), BitConverter.ToUInt32(v, i + 4)));
					break;
				case 9: // SLONG
					for (int i = 0; i + 3 < v.Length; i += 4)
						values.Add(BitConverter.ToInt32(v, i).ToString(CultureInfo.InvariantCulture));
					break;
				case 10: // SRATIONAL
					// Signed pairs keep their sign through the division, so an exposure bias of
					// -1/2 gives "-0.5".
					for (int i = 0; i + 7 < v.Length; i += 8)
						values.Add(Rational(BitConverter.ToInt32(v, i), BitConverter.ToInt32(v, i + 4)));
					break;
				default: // UNDEFINED and others
					// A user comment starts with an 8 byte character code, e.g. "ASCII\0\0\0".
					if (item.Id == 0x9286 && v.Length >= 8 && Encoding.ASCII.GetString(v, 0, 8).StartsWith("ASCII"))
						v = v.Skip(8).ToArray();
					// The bytes, after any user-comment prefix is removed, count as text only when
					// each one is NUL or printable ASCII (0x20 to 0x7E).
					if (v.All(b => b == 0 || (b >= 0x20 && b < 0x7F)))
						return Encoding.ASCII.GetString(v).TrimEnd('\0').Trim();
					return Globals.ToBinHexString(v);
			}
			// Several elements are joined in order. For example, a GPSLatitude of 52/1, 30/1, 0/1
			// gives "52, 30, 0".
			return string.Join(", ", values.ToArray());
		}

		/// <summary>
		/// The parameters are doubles so that both the uint and int pairs convert implicitly, and
		/// the division does not truncate as integer division would.
		/// </summary>
		private static string Rational(double numerator, double denominator)
		{
			// A zero denominator gives "0" instead of the infinity or NaN that the division would
			// produce.
			return denominator == 0 ? "0" : (numerator / denominator).ToString(CultureInfo.InvariantCulture);
		}
	}
}
