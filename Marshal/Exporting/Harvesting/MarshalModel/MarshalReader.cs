/*
 * Runs a Marshal model export once, inside the constructor, and then yields the rows of its XML
 * output through the XmlReader base. In memory mode the export is written to a MemoryStream and
 * loaded straight away. Otherwise the export writes files, and the matching XML files are queued
 * so Read can load them one by one as each runs out of rows. Progress from the export is forwarded
 * to the caller, and any error it reports is rethrown. An export given neither a directory nor a
 * name gets a generated name in the parent directory, and that directory is deleted on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SYVAZO.Utilities;

namespace Marshal.Exporting.Harvesting.MarshalModel
{
    public class MarshalReader : Marshal.Exporting.Harvesting.XmlWS.XmlReader
    {
        private Marshal.Model.Structure _model;
        /// <summary>
        /// Files still to be read. Read consumes them from the front.
        /// </summary>
        private List<FileInfo> _resultFiles = new List<FileInfo>();
        private bool _runInMemory;
        /// <summary>
        /// True only for a file export given neither a directory nor a name; that output is treated
        /// as temporary.
        /// </summary>
        private bool _deleteExport;
        /// <summary>
        /// Set to the result's directory only when _deleteExport holds. Dispose deletes it.
        /// </summary>
        private DirectoryInfo _tmpDir;

        public MarshalReader(MarshalHarvester harvester, Marshal.Model.QueryElement element, Marshal.Model.Structure model, DirectoryInfo parentExportDir, string exportDir, string exportName, string exportFilter, bool runInMemory, ReportProgress progressCallback)
            : base(harvester, element)
        {
            this._model = model;
            this._runInMemory = runInMemory;
            this._deleteExport = !runInMemory && String.IsNullOrWhiteSpace(exportDir) && String.IsNullOrWhiteSpace(exportName);

            // A blank name becomes a new GUID string, so each temporary export gets a distinct
            // name.
            if (String.IsNullOrWhiteSpace(exportName))
                exportName = Guid.NewGuid().ToString();

            DirectoryInfo dir = null;
            // A rooted exportDir is used as given, and a relative one is combined with
            // parentExportDir. For example, "out" under C:\data gives C:\data\out. A blank
            // exportDir falls back to parentExportDir itself.
            if (!String.IsNullOrWhiteSpace(exportDir))
            {
                dir = Path.IsPathRooted(exportDir) ? new DirectoryInfo(exportDir) : new DirectoryInfo(Path.Combine(parentExportDir.FullName, exportDir));
            }
            else
            {
                dir = new DirectoryInfo(parentExportDir.FullName);
            }

            // Only file exports need the directory to exist on disk.
            if (!runInMemory && !System.IO.Directory.Exists(dir.FullName))
                System.IO.Directory.CreateDirectory(dir.FullName);

            // Reports through progressCallback and throws when the export reports an error, which
            // aborts export.Run and therefore this constructor. A Progress item with a blank
            // Message is ignored entirely, even when it carries an exception.
            var export = new Marshal.Exporting.Export((percentProgress, userState) =>
            {
                if (userState != null)
                {
                    if (userState is Marshal.Exporting.Statistics.Progress)
                    {
                        var progress = userState as Marshal.Exporting.Statistics.Progress;
                        if (!String.IsNullOrWhiteSpace(progress?.Message))
                        {
                            if (progress.IsException)
                            {
                                progressCallback?.Invoke(percentProgress, progress.Exception.Message);
                                throw progress.Exception;
                            }
                            else if (progress.Stats != null && progress.Stats.TotalCount.HasValue)
                            {
                                // Takes the first Structure key among the counters and shows its
                                // RowCount against TotalCount, each padded to seven digits. For
                                // example, 42 of 1000 gives "0000042/0001000".
                                var model = progress.Stats.Counters.Keys.FirstOrDefault(se => se is Marshal.Model.Structure) as Marshal.Model.Structure;
                                if (model != null)
                                {
                                    progressCallback?.Invoke(percentProgress, $"MarshalReader: {progress.Stats.Counters[model].RowCount:0000000}/{progress.Stats.TotalCount.Value:0000000} {progress.Message}");
                                }
                                else
                                    progressCallback?.Invoke(percentProgress, $"MarshalReader: {progress.Message}");
                            }
                            else
                                progressCallback?.Invoke(percentProgress, $"MarshalReader: {progress.Message}");
                        }
                    }
                    else if (userState is string)
                    {
                        progressCallback?.Invoke(percentProgress, (string)userState);
                    }
                    else if (userState is Exception)
                    {
                        var ex = userState as Exception;
                        progressCallback?.Invoke(percentProgress, ex.Message);
                        throw ex;
                    }
                }
            })
            { Filter = exportFilter };

            if (_runInMemory)
            {
                using (var result = new MemoryStream())
                {
                    export.Run(this._model, result);
                    // Rewound because Run leaves the stream positioned after the data it wrote,
                    // and ApplyXml must read from the start.
                    result.Position = 0;
                    this.ApplyXml(result, harvester.DataElement);
                }
            }
            else
            {
                var result = new FileInfo(export.Run(this._model, dir.FullName, exportName));

                // If Run returns a file named after its own directory, such as abc\abc.xml, only
                // that file is queued. Otherwise every matching file under its directory is
                // collected.
                if (String.Compare(result.Name, String.Format("{0}.xml", result.Directory.Name), true) == 0)
                    this._resultFiles.Add(result);
                else
                    Traverse(result.Directory, (f) =>
                    {
                        this._resultFiles.Add(f);
                    });

                if (_deleteExport)
                    _tmpDir = result.Directory;
            }
        }

        /// <summary>
        /// Walks depth-first, listing a directory's files before its subdirectories. Only files
        /// named after their own folder plus ".xml", ignoring case, are passed to cb.
        /// </summary>
        private static void Traverse(DirectoryInfo dir, Action<FileInfo> cb)
        {
            foreach (var file in dir.GetFiles("*.xml"))
            {
                if (String.Compare(file.Name, String.Format("{0}.xml", file.Directory.Name), true) == 0)
                {
                    cb(file);
                }
            }

            foreach (var d in dir.GetDirectories())
            {
                Traverse(d, cb);
            }
        }

        /// <summary>
        /// Drains the XML already loaded, then loads queued files in order, skipping any that yield
        /// no row. Each file is removed from the queue before it is opened, so none is read twice.
        /// Returns false once the queue is empty.
        /// </summary>
        public override bool Read()
        {
            if (base.Read())
                return true;

            while (this._resultFiles.Count > 0)
            {
                var fileName = this._resultFiles[0].FullName;
                this._resultFiles.RemoveAt(0);

                using (var fs = System.IO.File.OpenRead(fileName))
                {
                    this.ApplyXml(fs, this._harvester.DataElement);

                    if (base.Read())
                        return true;
                }
            }

            return false;
        }

        public override void Dispose()
        {
            // Deletes the temporary export directory only if it was marked for deletion and still
            // exists. Clearing _tmpDir makes a second Dispose skip the deletion, and base.Dispose
            // runs afterwards in every case.
            if (_deleteExport)
            {
                if (_tmpDir != null && System.IO.Directory.Exists(_tmpDir.FullName))
                    BFS.InsistOnDeletingDirectory(_tmpDir.FullName, true);
                _tmpDir = null;
            }

            base.Dispose();
        }
    }
}
