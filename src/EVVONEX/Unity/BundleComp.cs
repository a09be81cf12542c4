/*
 * Unpacks a zip archive on a thread-pool thread, and the caller polls the returned request. The
 * status starts at Pending and becomes Succeeded or Failed when the worker ends. Each extracted
 * path is added to outputFilenames as it is written, so that list should be read only after status
 * leaves Pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace EVVONEX.Unity
{
    public static class BundleComp
    {
        public enum UnpackResult
        {
            Pending,
            Succeeded,
            Failed
        }

        public class UnpackRequest
        {
            /// <summary>
            /// volatile makes a write on the worker thread visible to the thread that is polling.
            /// </summary>
            public volatile UnpackResult status;
            public string inputPath;
            public string outputPath;
            public List<string> outputFilenames = new List<string>();
        }

        public static UnpackRequest UnpackArchiveAsync(string inputPath, string outputPath)
        {
            var request = new UnpackRequest { inputPath = inputPath, outputPath = outputPath };
            ThreadPool.QueueUserWorkItem(state => Unpack(request));
            return request;
        }

        private static void Unpack(UnpackRequest request)
        {
            try
            {
                Directory.CreateDirectory(request.outputPath);
                using (ZipArchive archive = ZipFile.OpenRead(request.inputPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Directory entries have no name; a path inside the archive is not kept.
                        if (entry.Name.Length == 0) continue;
                        string path = Path.Combine(request.outputPath, entry.Name);
                        // Entries are flattened into one folder and extracted with overwrite on,
                        // so a later entry with the same name replaces an earlier one.
                        entry.ExtractToFile(path, true);
                        request.outputFilenames.Add(path);
                    }
                }
                request.status = UnpackResult.Succeeded;
            }
            catch (Exception)
            {
                // Any exception gives Failed; files already extracted stay on disk and stay in
                // outputFilenames.
                request.status = UnpackResult.Failed;
            }
        }
    }
}
