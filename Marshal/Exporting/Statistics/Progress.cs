using System;

namespace Marshal.Exporting.Statistics
{
    /// <summary>
    /// What an export reports through its ReportProgress callback: a message, or the exception
    /// that stopped it, with the statistics so far.
    /// </summary>
    public class Progress
    {
        public string Message { get; private set; }
        /// <summary>
        /// The exception that stopped the export; null for a plain message.
        /// </summary>
        public Exception Exception { get; set; }
        public Stats Stats { get; private set; }

        public bool IsException
        {
            get { return Exception != null; }
        }

        public Progress(string message, Stats stats)
        {
            Message = message;
            Stats = stats;
        }
    }
}
