namespace Marshal
{
    /// <summary>
    /// Receives progress while a model runs: userState is a message string, a
    /// Marshal.Exporting.Statistics.Progress or an exception.
    /// </summary>
    public delegate void ReportProgress(int percentProgress, object userState);
}
