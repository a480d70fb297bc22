/*
 * Creates and extracts ZIP archives with SharpZipLib. Compress gathers the files matching each
 * search pattern under a directory and stores each one under its path relative to that directory,
 * with '/' separators and its last write time. File bytes are copied through a 16 KB buffer.
 * Decompress walks the archive entries, rejects any entry whose path would land outside the target
 * directory, creates the folders and files, and restores each entry's timestamp.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace Peldenor.Core.IO
{
    public class FileCompressor
    {
        private const int _streamBufferSize = 0x4000; // 16KB

        /// <summary>
        /// Passed to ZipOutputStream.SetLevel before any entry is written. SharpZipLib accepts 0
        /// (store only) to 9 (best compression).
        /// </summary>
        private int _compressionLevel = 5;
        public int CompressionLevel
        {
            get { return _compressionLevel; }
            set { _compressionLevel = value; }
        }

        public void Compress(string archiveFile, string dir, bool recurseSubdirs, params string[] searchPatterns)
        {
            var files = new System.Collections.Generic.List<string>();

            foreach (var searchPattern in searchPatterns)
            {
                if (recurseSubdirs)
                    files.AddRange(Directory.GetFiles(dir, searchPattern, SearchOption.AllDirectories));
                else
                    files.AddRange(Directory.GetFiles(dir, searchPattern));
            }

            using (ZipOutputStream outputStream = new ZipOutputStream(File.Open(archiveFile, FileMode.Create, FileAccess.Write)))
            {
                outputStream.SetLevel(CompressionLevel);

                byte[] buffer = new byte[_streamBufferSize];

                foreach (string filePath in files)
                {
                    FileInfo fileInfo = new FileInfo(filePath);

                    // The entry path is the part of filePath after dir. With dir "C:\data\" and
                    // file "C:\data\sub\a.txt", IndexOf gives 0, the trimmed "C:\data" adds 7 and
                    // the separator adds 1, so the entry becomes "sub/a.txt".
                    int startIndex = filePath.IndexOf(dir) + dir.TrimEnd(Path.DirectorySeparatorChar).Length + 1;
                    string entryPath = filePath.Substring(startIndex).Replace(Path.DirectorySeparatorChar, '/');

                    ZipEntry entry = new ZipEntry(entryPath);
                    // Stored so that Decompress can restore the file's last write time.
                    entry.DateTime = fileInfo.LastWriteTime;

                    outputStream.PutNextEntry(entry);

                    if (!entry.IsDirectory)
                    {
                        FileStream inputStream = null;

                        try
                        {
                            inputStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                            int sourceBytes;

                            // Reads until Read returns 0; the final zero-length Write adds nothing
                            // to the entry.
                            do
                            {
                                sourceBytes = inputStream.Read(buffer, 0, _streamBufferSize);
                                outputStream.Write(buffer, 0, sourceBytes);
                            }
                            while (sourceBytes != 0);
                        }
                        finally
                        {
                            // Close errors are ignored so that they cannot replace an exception
                            // thrown by the copy loop.
                            try { inputStream.Close(); }
                            catch (Exception) { }
                        }
                    }
                }

                // Finish writes the archive's central directory, without which the file cannot be
                // read as a ZIP.
                outputStream.Finish();
            }
        }

        public void Decompress(string archiveFile, string targetDir)
        {
            ZipEntry entry;
            // Create a ZIP input stream object, pointing to the original ZIP file.
            ZipInputStream zipStream = new ZipInputStream(File.OpenRead(archiveFile));

            try
            {
                byte[] buffer = new byte[_streamBufferSize];

                // Iterate through all the ZIP file entries...
                while ((entry = zipStream.GetNextEntry()) != null)
                {
                    // Create the resulting path of the entry.
                    string resultingPath = Path.Combine(targetDir, entry.Name);

                    // Checked before anything is created for the entry, so an entry such as
                    // "../x.txt" stops extraction with a ZipException. Entries extracted before it
                    // stay on disk.
                    EnsureWithinDirectory(targetDir, resultingPath, entry.Name);

                    string resultingDir = Path.GetDirectoryName(resultingPath);

                    if (entry.IsDirectory)
                    {
                        // The entry is a directory. Create a new folder.
                        DirectoryInfo di = new DirectoryInfo(resultingPath);
                        di.Create();
                        // Setting the time after Create applies it to the directory just made.
                        di.LastWriteTime = entry.DateTime;
                    }
                    else
                    {
                        // Parent folders are created for files whose directory entry is absent
                        // from the archive or comes later in it.
                        if (!string.IsNullOrEmpty(resultingDir) && !Directory.Exists(resultingDir))
                            Directory.CreateDirectory(resultingDir);

                        FileStream stream = new FileStream(resultingPath, FileMode.Create, FileAccess.Write, FileShare.None);

                        int sourceBytes;

                        // Read on ZipInputStream returns only the current entry's data, and 0 at
                        // the end of that entry.
                        while ((sourceBytes = zipStream.Read(buffer, 0, _streamBufferSize)) > 0)
                        {
                            stream.Write(buffer, 0, sourceBytes);
                        }

                        stream.Close();

                        FileInfo fi = new FileInfo(resultingPath);
                        // Set after Close, since writing to the file would replace its last write
                        // time.
                        fi.LastWriteTime = entry.DateTime;
                    }
                }
            }
            finally
            {
                zipStream.Close();
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and accepts the entry only if it lies under
        /// targetDir or is targetDir itself. With targetDir "out", "a/b.txt" resolves under
        /// "...\out\" and passes, while "../b.txt" resolves beside "out" and throws. An empty
        /// targetDir means the current directory, and the comparison ignores case.
        /// </summary>
        private static void EnsureWithinDirectory(string targetDir, string resultingPath, string entryName)
        {
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(targetDir) ? "." : targetDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string fullPath = Path.GetFullPath(string.IsNullOrEmpty(targetDir) ? Path.Combine(".", resultingPath) : resultingPath);

            // The separator appended to baseDir keeps a sibling folder such as "out2" from
            // matching "out".
            if (!fullPath.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar), baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ZipException(string.Format("Zip entry '{0}' resolves outside the target directory.", entryName));
            }
        }
    }
}
