using System.Collections.Generic;
using System.IO;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    /// Owns all storage of library resources, images and icons; callers go through it rather than
    /// files directly.
    /// </summary>
    public interface IPersister
    {
        // Persister identifier
        string Id { get; }

        //
        // Library resource operations
        // Library resource handling is delegated to the persister
        //

        /// <summary>
        ///     Retrieve the readable and writable stream of the data source
        ///     The stream lock remains until disposal
        ///     If the stream is closed, behaviour of subsequent operations is unspecified
        ///     If modifications are unsuccessfully made on the stream, underlaying data is corrupted
        /// </summary>
        /// <param name="name">resource name</param>
        /// <returns>stream</returns>
        Stream GetDataStorage(string name);


        /// <summary>
        ///     Copy the stream to a resource backup
        /// </summary>
        /// <param name="name">data resource name</param>
        void BackupDataStorage(string name);

        /// <summary>
        ///     Delete the stream to a resource backup
        /// </summary>
        /// <param name="name">data resource name</param>
        void CleanDataStorageBackup(string name);


        /// <summary>
        ///     Retrieve a readable stream of the data source
        ///     The stream lock is free after opening, but data may be changed in the meantime
        /// </summary>
        /// <param name="name">resource name</param>
        /// <returns>stream</returns>
        Stream GetData(string name);

        /// <summary>
        ///     Retrieve a readable streams of the data source matching the given name pattern (simple regular expression)
        ///     The stream lock is free after opening, but data may be changed in the meantime
        /// </summary>
        /// <param name="pattern">resource name</param>
        /// <returns>stream</returns>
        IEnumerable<Stream> FindData(string pattern);

        /// <summary>
        ///     Retrieve a list of resources matching the given name pattern (simple regular expression)
        /// </summary>
        /// <param name="pattern">resource name</param>
        /// <returns>stream/resource name pairs</returns>
        IEnumerable<string> FindDataNames(string pattern);

        /// <summary>
        ///     Delete a data resource if exist
        /// </summary>
        /// <param name="name"></param>
        void DeleteData(string name);

        /// <summary>
        ///     Delete all streams and resource files currently owned by the library persister
        ///     except MUI and design version
        /// </summary>
        void Clear();

        /// <summary>
        ///     Get product or instruction image
        /// </summary>
        /// <param name="reference"></param>
        byte[] GetImage(ProductReference reference);

        /// <summary>
        /// Same retrieval as the product overload, for the image attached to an instruction.
        /// </summary>
        byte[] GetImage(Instruction instruction);

        /// <summary>
        ///     Save product image
        /// </summary>
        /// <param name="reference"></param>
        void SaveImage(ProductReference reference);

        /// <summary>
        /// Stores the image attached to an instruction, like the product overload does.
        /// </summary>
        void SaveImage(Instruction instruction);

        /// <summary>
        ///     Delete product image
        /// </summary>
        /// <param name="reference"></param>
        void DeleteImage(ProductReference reference);

        /// <summary>
        /// Removes the image attached to an instruction, like the product overload does.
        /// </summary>
        void DeleteImage(Instruction instruction);

        /// <summary>
        ///     Retrieve icon content
        /// </summary>
        /// <param name="icon">the icon</param>
        void LoadIcon(Icon icon);

        /// <summary>
        ///     Save icon content
        /// </summary>
        /// <param name="icon">the icon</param>
        void SaveIcon(Icon icon);

        /// <summary>
        ///     Removes any icon files that are unused by the library
        ///     where usage is defined by iterating over the validIcons parameter
        /// </summary>
        /// <param name="validIcons">used to determine all valid icon files in the library</param>
        void CleanIcons(IEnumerable<Icon> validIcons);
    }
}
