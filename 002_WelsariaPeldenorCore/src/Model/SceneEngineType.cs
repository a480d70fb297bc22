namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Selects whether scenes run through generic KNX or through a controller.
    /// </summary>
    internal enum SceneEngineType
    {
        /// <summary>
        /// Generic KNX moded installations
        /// </summary>
        Knx = 1,
        /// <summary>
        /// Non bus controller based installation
        /// </summary>
        Controller
    }
}
