namespace Marshal.Model
{
	/// <summary>
	/// The engine's Globals as seen from the model namespace.
	/// </summary>
	public class Globals : Marshal.Globals
	{
	}
}
