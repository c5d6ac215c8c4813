// Stands in for SYVAZO.Utilities.BFS of the SYVAZO utility library, which can't be had: only the
// member Marshal calls, deleting a folder that may still be held open for a moment.
using System;
using System.IO;
using System.Threading;

namespace SYVAZO.Utilities
{
    public static class BFS
    {
        /// <summary>
        /// Deletes the directory, clearing read-only attributes and retrying for a few seconds
        /// while files in it are still in use. The last failure is thrown.
        /// </summary>
        public static void InsistOnDeletingDirectory(string path, bool recursive)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (!Directory.Exists(path))
                        return;
                    if (recursive)
                    {
                        foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                            File.SetAttributes(file, FileAttributes.Normal);
                    }
                    Directory.Delete(path, recursive);
                    return;
                }
                catch (Exception ex)
                {
                    if (attempt >= 10 || !(ex is IOException || ex is UnauthorizedAccessException))
                        throw;
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }
}
