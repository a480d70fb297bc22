using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    /// Scene value controled by DPT number
    /// </summary>
    public enum SceneValueType
    {
        /// <summary>
        /// Starts at 1; NoValue is the explicit choice for scenes that send no value.
        /// </summary>
        OnOff = 1,
        Dimming,
        Shutter,
        ShutterSimple,
        Blind,
        HvacMode,
        NoValue
    }
}
