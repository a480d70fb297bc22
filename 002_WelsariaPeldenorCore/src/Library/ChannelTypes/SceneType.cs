namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    /// Type of scene configuration type
    /// </summary>
    public enum SceneType
    {
        /// <summary>
        /// Zero means no scene configuration is set, distinct from NoConfig.
        /// </summary>
        None = 0,
        SlotAndNumber,
        Slot,
        Number,
        NoConfig
    }
}
