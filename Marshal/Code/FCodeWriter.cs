namespace Marshal.Code
{
	/// <summary>
	/// Writes one or more lines into a CodeContainer.
	/// </summary>
	public delegate void FCodeWriter();
}
