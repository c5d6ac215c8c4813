/*
 * Two logging levels for a job: Full or ErrorsOnly.
 */
namespace Marshal.Archiver.Database.Config
{
	public enum eJobLogLevel { Full, ErrorsOnly }
}
