/*
 * A library that can also persist items localized for one language to a stream.
 */
using System.Collections.Generic;
using System.IO;

namespace Welsaria.Peldenor.Core.Library
{
    public interface ILibraryL10N<T> : ILibrary<T>
    {
        void PersistL10N(string lang, IEnumerable<T> items, Stream data, bool prettyPrint = false );
    }
}
