using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Library.ChannelTypes
{
    /// <summary>
    /// Scene value controled by DPT number
    /// </summary>
    public enum SceneValueType
    {
        /// <summary>
        /// Zero: the function has no scene value type (SceneDesigner.GetSceneValueType returns 0).
        /// </summary>
        Undefined = 0,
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
