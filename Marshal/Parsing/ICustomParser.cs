namespace Marshal.Parsing
{
	/// <summary>
	/// Implemented by custom data processors. CustomParser calls Execute once per row.
	/// </summary>
	public interface ICustomParser
	{
		void Execute(ParserData data);
	}
}
