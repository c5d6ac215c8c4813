/*
 * Streams the files an export wrote into a session directory back to a caller in fixed-size
 * chunks, one chunk per Read call, across separate requests. Progress lives in an XML state file
 * in the session directory: the buffer length, the file being sent, the byte offset and the chunks
 * left. The three-argument constructor scans the tree, counts chunks and writes that file, and the
 * two-argument constructor reloads it before each Read. Read deletes each file once its last byte
 * is sent, saves the new state, and removes the whole session directory after the last chunk.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;

namespace Marshal.Integrator
{
    public class ExportManager
    {
        private const string _exportNS = "http://sylebex.com/Marshal.Integrator.IExport";
        /// <summary>
        /// State file name. FindFile and CountChunksRemaining skip any file whose path ends with
        /// it, at any depth, so it is never sent as data.
        /// </summary>
        private const string _exportManagerFile = "__exportManager.txt";
        private string _session = string.Empty;
        private string _exportDirectory = string.Empty;
        private string _currentFile = string.Empty;
        /// <summary>
        /// Byte offset into _currentFile of the next chunk; reset to 0 whenever a file is finished.
        /// </summary>
        private int _cursor = 0;
        private int _bufferLength = 0;
        private int _chunksRemaining = 0;

        /// <summary>
        /// Starts a new transfer. The session directory must already exist under the root with a
        /// GUID name. It picks the first data file and counts chunks before writing the state file,
        /// so a later two-argument construction can resume it.
        /// </summary>
        public ExportManager(string exportRootDirectory, string session, int bufferLength)
        {
            if (!Directory.Exists(exportRootDirectory))
            {
                throw new Exception("Export Root not found");
            }
            if (string.IsNullOrEmpty(session) || !Guid.TryParse(session, out Guid guid) || !Directory.Exists(exportRootDirectory + @"\" + session))
            {
                throw new Exception("Invalid session");
            }
            if (bufferLength <= 0)
            {
                throw new Exception("Invalid buffer length");
            }
            _session = session;
            _bufferLength = bufferLength;
            _exportDirectory = exportRootDirectory + @"\" + session;
            _currentFile = FindFile(_exportDirectory);
            _chunksRemaining = CountChunksRemaining(_exportDirectory);
            WriteManagerFile();
        }

        /// <summary>
        /// Resumes a transfer from the saved state file. It throws if that file is absent, for
        /// example after the final Read removed the session directory.
        /// </summary>
        public ExportManager(string exportRootDirectory, string session)
        {
            if (!Directory.Exists(exportRootDirectory))
            {
                throw new Exception("Export Root not found");
            }
            if (string.IsNullOrEmpty(session) || !Guid.TryParse(session, out Guid guid) || !Directory.Exists(exportRootDirectory + @"\" + session))
            {
                throw new Exception("Invalid session");
            }
            _session = session;
            _exportDirectory = exportRootDirectory + @"\" + session;
            if (!File.Exists(_exportDirectory + @"\" + _exportManagerFile))
            {
                throw new Exception("Export details not found");
            }
            ReadManagerFile();
        }

        public int ChunksRemaining
        {
            get
            {
                return _chunksRemaining;
            }
        }

        private void ReadManagerFile()
        {
            XmlDocument xdoc = new XmlDocument();
            // With no resolver, the load does not fetch external DTDs or entities.
            xdoc.XmlResolver = null;
            xdoc.Load(_exportDirectory + @"\" + _exportManagerFile);
            foreach (XmlNode xnode in xdoc.ChildNodes)
            {
                // Matched case-insensitively by name. WriteManagerFile uses a default namespace,
                // so no prefix appears in Name.
                if (string.Compare("IExport", xnode.Name, true) == 0)
                {
                    ReadManagerFile(xnode);
                    break;
                }
            }
        }

        private void ReadManagerFile(XmlNode node)
        {
            // Elements may come in any order. Unknown ones are ignored, missing ones keep their
            // field defaults, and Int32.Parse throws on non-numeric text.
            foreach (XmlNode xnode in node.ChildNodes)
            {
                if (string.Compare("BufferLength", xnode.Name, true) == 0)
                {
                    _bufferLength = Int32.Parse(xnode.InnerText);
                    if (_bufferLength <= 0)
                    {
                        throw new Exception("Invalid buffer length");
                    }
                }
                else if (string.Compare("CurrentFile", xnode.Name, true) == 0)
                {
                    _currentFile = xnode.InnerText;
                }
                else if (string.Compare("Cursor", xnode.Name, true) == 0)
                {
                    _cursor = Int32.Parse(xnode.InnerText);
                }
                else if (string.Compare("ChunksRemaining", xnode.Name, true) == 0)
                {
                    _chunksRemaining = Int32.Parse(xnode.InnerText);
                }
            }
        }

        private void WriteManagerFile()
        {
            // Overwrites the state file each time. It is called once at construction and after
            // every Read that leaves data still to send.
            XmlTextWriter writer = new XmlTextWriter(_exportDirectory + @"\" + _exportManagerFile, System.Text.Encoding.UTF8);
            writer.Formatting = Formatting.Indented;
            writer.WriteStartDocument();
            writer.WriteStartElement("IExport", _exportNS);
            writer.WriteElementString("BufferLength", _exportNS, _bufferLength.ToString());
            writer.WriteElementString("CurrentFile", _exportNS, _currentFile);
            writer.WriteElementString("Cursor", _exportNS, _cursor.ToString());
            writer.WriteElementString("ChunksRemaining", _exportNS, _chunksRemaining.ToString());
            writer.WriteEndElement();
            writer.WriteEndDocument();
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Searches depth-first, taking a directory's files before its subdirectories. It returns
        /// null when only the state file is left, which Read treats as the end of the export.
        /// </summary>
        private string FindFile(string exportDirectory)
        {
            foreach (string currentFile in Directory.GetFiles(exportDirectory))
            {
                if (!currentFile.ToLower().EndsWith(_exportManagerFile.ToLower()))
                {
                    return currentFile;
                }
            }
            foreach (string currentDirectory in Directory.GetDirectories(exportDirectory))
            {
                string file = FindFile(currentDirectory);
                if (!string.IsNullOrEmpty(file))
                {
                    return file;
                }
            }
            return null;
        }

        private int CountChunksRemaining(string exportDirectory)
        {
            int chunksRemaining = 0;
            foreach (string currentFile in Directory.GetFiles(exportDirectory))
            {
                if (!currentFile.ToLower().EndsWith(_exportManagerFile.ToLower()))
                {
                    FileInfo fileInfo = new FileInfo(currentFile);
                    // Chunks per file are ceiling(length / buffer), and an empty file still counts
                    // as one chunk. With buffer 4, 10 bytes gives 2 + 1 = 3, 8 bytes gives 2 + 0 =
                    // 2, and 0 bytes gives 0 + 1 = 1.
                    chunksRemaining += (int)(fileInfo.Length / _bufferLength) + (fileInfo.Length != 0 && fileInfo.Length % _bufferLength == 0 ? 0 : 1);
                }
            }
            foreach (string currentDirectory in Directory.GetDirectories(exportDirectory))
            {
                chunksRemaining += CountChunksRemaining(currentDirectory);
            }
            return chunksRemaining;
        }

        public exportRead Read()
        {
            exportRead exportRead = new exportRead();
            // Path relative to the session directory with leading separators removed, so the
            // caller can rebuild the tree.
            exportRead.FileName = _currentFile.Replace(_exportDirectory, "").TrimStart(new char[] { '\\', '/' });
            FileInfo fileInfo = new FileInfo(_currentFile);
            FileStream fileStream = File.OpenRead(_currentFile);
            // A full buffer unless fewer bytes remain. For a 10-byte file and buffer 4, reads are
            // 4, 4, then 10 - 8 = 2; an empty file yields a zero-length buffer.
            byte[] buf = new byte[fileInfo.Length > (_cursor + _bufferLength) ? _bufferLength : (fileInfo.Length - _cursor)];
            fileStream.Seek(_cursor, SeekOrigin.Begin);
            int bytesRead = fileStream.Read(buf, 0, buf.Length);
            fileStream.Close();
            fileStream.Dispose();
            // When the chunk reaches the end, the file is deleted before the next one is looked
            // up, so FindFile never returns it again.
            if (_cursor + bytesRead >= fileInfo.Length)
            {
                File.Delete(_currentFile);
                _currentFile = FindFile(_exportDirectory);
                _cursor = 0;
            }
            else
            {
                _cursor += bytesRead;
            }
            // One chunk per call, matching CountChunksRemaining, so the count must reach 0 exactly
            // when no file remains.
            _chunksRemaining--;
            if (string.IsNullOrEmpty(_currentFile))
            {
                if (_chunksRemaining != 0)
                {
                    throw new Exception("Chunks Remaining != 0");
                }
                exportRead.EndOfExport = true;
                // Removes the state file along with the session directory, so no further Read or
                // resume is possible for this session.
                Directory.Delete(_exportDirectory, true);
            }
            else
            {
                WriteManagerFile();
            }
            // True only when the chunk just returned finished its file, because _cursor was reset
            // to 0.
            exportRead.EndOfFile = _cursor == 0;
            exportRead.Buf = buf;
            exportRead.ChunksRemaining = _chunksRemaining;
            return exportRead;
        }
    }
}
