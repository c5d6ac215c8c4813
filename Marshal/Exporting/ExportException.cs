/*
 * Exception for export failures that carries, besides the message, the export directory and file
 * concerned, with an optional inner exception holding the cause.
 */
using System;

namespace Marshal.Exporting
{
    public class ExportException : Exception
    {
        /// <summary>
        /// Set only by the constructors; there is no setter.
        /// </summary>
        private string _exportDirectory;
        public string ExportDirectory
        {
            get
            {
                return _exportDirectory;
            }
        }
        private string _exportFile;
        public string ExportFile
        {
            get
            {
                return _exportFile;
            }
        }

        public ExportException(string message, string exportDirectory, string exportFile)
            : base(message)
        {
            _exportDirectory = exportDirectory;
            _exportFile = exportFile;
        }

        public ExportException(string message, string exportDirectory, string exportFile, Exception innerException)
            : base(message, innerException)
        {
            _exportDirectory = exportDirectory;
            _exportFile = exportFile;
        }
    }
}
