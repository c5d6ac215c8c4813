namespace Marshal.Utilities.Exif
{
	/// <summary>
	/// One Exif tag: its numeric id, its name from the Exif standard, a readable description and,
	/// when read from an image, its value as text.
	/// </summary>
	public class ExifTag
	{
		public int Id { get; private set; }

		public string FieldName { get; private set; }

		public string Description { get; private set; }

		public string Value { get; private set; }

		public ExifTag(int id, string fieldName, string description, string value)
		{
			Id = id;
			FieldName = fieldName;
			Description = description;
			Value = value;
		}

		/// <summary>
		/// For example "DateTimeOriginal (0x9003)".
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} (0x{1:X4})", FieldName, Id);
		}
	}
}
