/*
 * Writes messages to the Windows event log under the service's event source, creating that source
 * in the Application log if it does not exist yet. The exception overload flattens an exception
 * chain into one message and passes it to the string overload. LogEvents switches logging off, and
 * any failure while writing is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Marshal.Archiver
{
	public class EventLogger
	{
		public const string sLog = "Application";
		public static bool LogEvents = true;

		public static void Log(string message, EventLogEntryType type = EventLogEntryType.Error)
		{
			if (LogEvents)
			{ 
				try
				{
					if (!EventLog.SourceExists(MarshalArchiver.EventSource))
					{
						EventLog.CreateEventSource(MarshalArchiver.EventSource, sLog);
					}
					EventLog.WriteEntry(MarshalArchiver.EventSource, message, type);
				}
				catch (Exception) { }
			}
		}

		public static void Log(Exception ex, bool includeStacktrace = false, EventLogEntryType type = EventLogEntryType.Error)
		{
			List<string> eventMessage = new List<string>();
			eventMessage.Add("### Exception ###");
			// Walks the InnerException chain outermost first; each part ends in CRLF and is joined
			// with another CRLF, so entries are separated by a blank line.
			while (ex != null)
			{
				eventMessage.Add(string.Format("{0}\r\n", ex.Message ?? ""));
				if (includeStacktrace && !string.IsNullOrWhiteSpace(ex.StackTrace))
				{
					eventMessage.Add(string.Format("Stack trace: {0}\r\n", ex.StackTrace));
				}
				if (ex.InnerException != null)
				{
					eventMessage.Add("Inner exception: ");
				}
				ex = ex.InnerException;
			}
			Log(string.Join("\r\n", eventMessage.ToArray()), type);
		}
	}
}
