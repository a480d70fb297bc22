/*
 * Packs the files of a directory that match the search patterns into a zip archive with
 * SharpZipLib, and unpacks an archive into a target directory. Both directions copy data through a
 * 16 KB buffer and carry each entry's last-write time across. Every extracted path is resolved and
 * checked by GetEntryPath, which stops entries from landing outside the target directory.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;

namespace Peldenor.Core.IO
{
	internal class FileCompressor
	{
		private const int _streamBufferSize = 16384;

		/// <summary>
		/// This is passed to SetLevel without checking; 5 sits on deflate's 0 to 9 scale.
		/// </summary>
		private int _compressionLevel = 5;

		public int CompressionLevel
		{
			get
			{
				return _compressionLevel;
			}
			set
			{
				_compressionLevel = value;
			}
		}

		public void Compress(string archiveFile, string dir, bool recurseSubdirs, params string[] searchPatterns)
		{
			List<string> list = new List<string>();
			string[] array = searchPatterns;
			// Results of all patterns are appended in order, so a file matched by two patterns is
			// listed, and archived, twice.
			for (int i = 0; i < array.Length; i++)
			{
				string searchPattern = array[i];
				if (recurseSubdirs)
				{
					list.AddRange(Directory.GetFiles(dir, searchPattern, SearchOption.AllDirectories));
				}
				else
				{
					list.AddRange(Directory.GetFiles(dir, searchPattern));
				}
			}
			// FileMode.Create replaces any bytes already in the file with the new zip stream.
			using (ZipOutputStream zipOutputStream = new ZipOutputStream(File.Open(archiveFile, FileMode.Create, FileAccess.Write)))
			{
				zipOutputStream.SetLevel(this.CompressionLevel);

				byte[] buffer = new byte[_streamBufferSize];
				foreach (string path in list)
				{
					FileInfo fileInfo = new FileInfo(path);
					// Entry names are relative to dir. With dir "C:\data\" and path
					// "C:\data\sub\a.txt", the trimmed dir is 7 characters long, so the name
					// starts at index 8 and becomes "sub/a.txt".
					int nameStart = path.IndexOf(dir) + dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1;
					string name = path.Substring(nameStart).Replace(Path.DirectorySeparatorChar, '/');
					ZipEntry entry = new ZipEntry(name);
					entry.DateTime = fileInfo.LastWriteTime;
					zipOutputStream.PutNextEntry(entry);
					if (!entry.IsDirectory)
					{
						using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							int count;
							while ((count = fileStream.Read(buffer, 0, _streamBufferSize)) != 0)
							{
								zipOutputStream.Write(buffer, 0, count);
							}
						}
					}
				}
				// Finish writes the zip's central directory; disposing the stream afterwards
				// closes the file.
				zipOutputStream.Finish();
			}
		}

		public void Decompress(string archiveFile, string targetDir)
		{
			byte[] buffer = new byte[_streamBufferSize];
			using (ZipInputStream zipInputStream = new ZipInputStream(File.OpenRead(archiveFile)))
			{
				ZipEntry nextEntry;
				while ((nextEntry = zipInputStream.GetNextEntry()) != null)
				{
					// Throws IOException, before anything is written, for an entry whose resolved
					// path leaves targetDir.
					string text = GetEntryPath(targetDir, nextEntry.Name);
					string directoryName = System.IO.Path.GetDirectoryName(text);
					if (nextEntry.IsDirectory)
					{
						DirectoryInfo directoryInfo = new DirectoryInfo(text);
						directoryInfo.Create();
						directoryInfo.LastWriteTime = nextEntry.DateTime;
					}
					else
					{
						if (!Directory.Exists(directoryName))
						{
							Directory.CreateDirectory(directoryName);
						}
						FileStream fileStream = new FileStream(text, FileMode.Create, FileAccess.Write, FileShare.None);
						int count;
						while ((count = zipInputStream.Read(buffer, 0, _streamBufferSize)) != 0)
						{
							fileStream.Write(buffer, 0, count);
						}
						fileStream.Close();
						// The timestamp is set only after the stream is closed, so no later write
						// can overwrite it.
						new FileInfo(text).LastWriteTime = nextEntry.DateTime;
					}
				}
			}
		}

		/// <summary>
		/// Resolves the entry under the full target path and requires the result to be that
		/// directory or lie inside it, compared without regard to case. With targetDir "out",
		/// "a/b.txt" resolves inside it, while "../x.txt" resolves beside it and throws. An empty
		/// targetDir means the current directory.
		/// </summary>
		private static string GetEntryPath(string targetDir, string entryName)
		{
			char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			string baseDir = Path.GetFullPath(string.IsNullOrEmpty(targetDir) ? "." : targetDir).TrimEnd(separators);
			string fullPath = Path.GetFullPath(Path.Combine(baseDir + Path.DirectorySeparatorChar, entryName));
			if (!string.Equals(fullPath.TrimEnd(separators), baseDir, StringComparison.OrdinalIgnoreCase)
				&& !fullPath.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException(string.Format("Archive entry '{0}' lies outside the target directory.", entryName));
			}
			return fullPath;
		}
	}
}
