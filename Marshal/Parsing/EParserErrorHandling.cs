namespace Marshal.Parsing
{
	/// <summary>
	/// What a data processor does when it fails on a row. The names are saved in the model.
	/// </summary>
	public enum EParserErrorHandling
	{
		/// <summary>
		/// The failure is swallowed and the processor stores an empty value.
		/// </summary>
		Continue,
		/// <summary>
		/// The failure is thrown and ends the export.
		/// </summary>
		Throw
	}
}
