namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Adds an integer identifier, which also lets the object be loaded by id alone.
    /// </summary>
    public interface IDatabaseObjectWithIntId : IDatabaseObject
    {
        /// <summary>
        /// KNX_ID unique integer identifier
        /// </summary>
        int Id { get; }

        /// <summary>
        /// Loads the object identified by the given integer id.
        /// </summary>
        void LoadFromId(int id);
    }
}
