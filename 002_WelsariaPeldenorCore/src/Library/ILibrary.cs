using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Welsaria.Peldenor.Core.Library
{
    /// <summary>
    /// A typed catalogue library: an observable item collection plus a way to write it to a stream.
    /// </summary>
    public interface ILibrary<T>
    {
        // Persist changes made on the library
        void Persist(IEnumerable<T> items, Stream data, bool prettyPrint = false, bool export = false);


        //
        // Collection of library item
        //
        ObservableCollection<T> Items { get; }
    }
}
