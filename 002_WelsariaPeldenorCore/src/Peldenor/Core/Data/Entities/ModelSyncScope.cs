namespace Peldenor.Core.Data.Entities
{
    /// <summary>
    /// Identifies the scope of the model sync preferences.
    /// </summary>
    public enum ModelSyncScope
    {
        /// <summary>
        /// No model sync preferences are used.
        /// </summary>
        None = 0,

        /// <summary>
        /// Model sync is configured at the group level.
        /// </summary>
        Group,

        /// <summary>
        /// Model sync is configured at group and store level.
        /// </summary>
        GroupAndStore
    }
}
