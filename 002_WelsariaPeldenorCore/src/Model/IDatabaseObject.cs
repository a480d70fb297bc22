using System.Linq;
using Welsaria.Peldenor.Core.Library;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Contract for objects persisted in the datastore under an instance key.
    /// </summary>
    public interface IDatabaseObject
    {
        /// <summary>
        /// KNX_INSTKEY unique instance identifier
        /// </summary>
        string InstKey { get; }

        /// <summary>
        /// Populates the internal fields from a recordset provided in the parameter
        /// </summary>
        /// <param name="rs"></param>
        void Load(Recordset rs);

        /// <summary>
        /// Saves the internal representation of the object to the datastore
        /// </summary>
        void Save();

        /// <summary>
        /// Deletes the item from the datastore
        /// </summary>
        void Delete();
    }
}
