/*
 * Stores catalog data in one zip archive. Named data streams go in as entries, product reference
 * and instruction images go under "images/", and each icon is stored as four entries under
 * "icons/", one per size. An instance either builds a new archive or reads an existing one, chosen
 * at construction. ZipArchive supports creating entries only in the first case and looking entries
 * up only in the second, and Dispose must run to finish a new archive.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace Welsaria.Peldenor.Core.Library.Catalog
{
    class ZipPersister : IPersister, IDisposable
    {
        #region Constants

        const string IMAGES_DIR = "images/";
        const string ICONS_DIR = "icons/";

        #endregion Constants

        #region Fields

        ZipArchive m_zip;

        #endregion Fields

        /// <summary>
        /// With create set, any existing file at the path is deleted first (File.Delete does
        /// nothing when there is none), so a new archive always starts empty.
        /// </summary>
        public ZipPersister(string zipFile, bool create)
        {
            Id = zipFile;
            if (create)
            {
                File.Delete(zipFile);
                m_zip = ZipFile.Open(zipFile, ZipArchiveMode.Create);
            }
            else
            {
                m_zip = ZipFile.OpenRead(zipFile);
            }
        }

        public string Id { get; }

        /// <summary>
        /// The caller must dispose the returned stream before creating another entry, because a
        /// create-mode ZipArchive allows only one open entry stream at a time.
        /// </summary>
        public Stream GetDataStorage(string name)
        {
            var file = m_zip.CreateEntry(name);
            return file.Open();
        }

        public void BackupDataStorage(string name)
        {
        }

        public void CleanDataStorageBackup(string name)
        {
        }

        /// <summary>
        /// Streams are opened lazily as the result is enumerated, and the caller must dispose each
        /// one.
        /// </summary>
        public IEnumerable<Stream> FindData(string pattern)
        {
            return FindEntry(pattern).Select(e => e.Open());
        }

        public IEnumerable<string> FindDataNames(string pattern)
        {
            return FindEntry(pattern).Select(e => e.Name);
        }

        /// <summary>
        /// Matches against the entry Name, the part after the last "/", with an unanchored,
        /// case-insensitive regex. For example, pattern "tiny" finds both "icons/lamp-tiny" and
        /// "icons/TINY-x".
        /// </summary>
        IEnumerable<ZipArchiveEntry> FindEntry(string pattern)
        {
            foreach (var e in m_zip.Entries.Where(e => Regex.IsMatch(e.Name, pattern, RegexOptions.IgnoreCase)))
            {
                yield return e;
            }
        }

        public void DeleteData(string stream)
        {
            var e = m_zip.GetEntry(stream);
            if (e != null)
            {
                e.Delete();
            }
        }

        public Stream GetData(string name)
        {
            var e = m_zip.GetEntry(name);
            if (e != null)
            {
                return e.Open();
            }
            return null;
        }

        /// <summary>
        /// Each size is a separate entry, such as "icons/lamp-small". SaveBytes skips sizes that
        /// are null, so LoadIcon later reads null for them.
        /// </summary>
        public void SaveIcon(Icon icon)
        {
            SaveBytes(ICONS_DIR + icon.Id + "-tiny", icon.ImageTiny);
            SaveBytes(ICONS_DIR + icon.Id + "-small", icon.ImageSmall);
            SaveBytes(ICONS_DIR + icon.Id + "-medium", icon.ImageMedium);
            SaveBytes(ICONS_DIR + icon.Id + "-large", icon.ImageLarge);
        }

        public void LoadIcon(Icon icon)
        {
            icon.ImageTiny = LoadBytes(ICONS_DIR + icon.Id + "-tiny");
            icon.ImageSmall = LoadBytes(ICONS_DIR + icon.Id + "-small");
            icon.ImageMedium = LoadBytes(ICONS_DIR + icon.Id + "-medium");
            icon.ImageLarge = LoadBytes(ICONS_DIR + icon.Id + "-large");
        }

        public void CleanIcons(IEnumerable<Icon> validIcons)
        {
        }

        public byte[] GetImage(ProductReference reference)
        {
            return LoadBytes(IMAGES_DIR + reference.Id);
        }

        public byte[] GetImage(Instruction instruction)
        {
            return LoadBytes(IMAGES_DIR + instruction.Id);
        }

        /// <summary>
        /// Returns null when the entry does not exist, otherwise the whole entry content as a new
        /// array.
        /// </summary>
        byte[] LoadBytes(string name)
        {
            MemoryStream str = new MemoryStream(1000);
            using (var s = GetData(name))
            {
                if (s != null)
                {
                    s.CopyTo(str);
                    return str.ToArray();
                }
            }
            return null;
        }

        public void SaveImage(ProductReference reference)
        {
            SaveBytes(IMAGES_DIR + reference.Id, reference.Image);
        }

        public void SaveImage(Instruction instruction)
        {
            SaveBytes(IMAGES_DIR + instruction.Id, instruction.Image);
        }

        /// <summary>
        /// Null data writes no entry at all, so a later load sees the item as missing.
        /// </summary>
        public void SaveBytes(string name, byte[] data)
        {
            if (data != null)
            {
                using (var img = GetDataStorage(name))
                {
                    img.Write(data, 0, data.Length);
                }
            }
        }

        public void DeleteImage(ProductReference reference)
        {
            DeleteData(IMAGES_DIR + reference.Id);
        }

        public void DeleteImage(Instruction instruction)
        {
            DeleteData(IMAGES_DIR + instruction.Id);
        }

        public void Clear()
        {
        }

        #region IDisposable Support

        /// <summary>
        /// Disposing the archive writes its central directory in create mode, so an archive that is
        /// never disposed is not a complete zip file.
        /// </summary>
        public void Dispose()
        {
            if (m_zip != null)
            {
                m_zip.Dispose();
            }
        }

        #endregion IDisposable Support
    }
}
