/*
 * Names six variable kinds: job or step date-time and name, Guid, or None.
 */
using System;

namespace Marshal.Archiver.Database.Config
{
	public enum eVariable { JobDateTime, JobName, StepDateTime, StepName, Guid, None }
}
