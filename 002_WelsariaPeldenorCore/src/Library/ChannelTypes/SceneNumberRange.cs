namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    /// Plage de valeur du numéro de scène
    /// </summary>
    public enum SceneNumberRange
    {
        /// <summary>
        /// Zero means no range; range limits are spelled out in each name.
        /// </summary>
        None=0,
        Range_0_7,
        Range_0_31,
        Range_0_63,
        Range_1_7,
        Range_1_16,
        Range_1_32,
        Range_1_63,
        Range_1_64
    }
}
