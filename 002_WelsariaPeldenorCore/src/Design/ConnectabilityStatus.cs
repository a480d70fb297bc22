namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    ///     Status of the connectability of two devices
    /// </summary>
    public enum ConnectabilityStatus
    {
        /// <summary>
        /// Zero means the two devices can be connected; every other value names the reason they
        /// cannot.
        /// </summary>
        Connectable = 0,
        IncompatibleDirections,
        IncompatiblePowerDeviceType,
        IncompatibleDatapoints,
        /// <summary>
        /// The two devices can be connected once the function is adapted to the power device
        /// (an Optimus master channel changes its function, see PowerDesigner.AdaptFunctionToPowerDevice).
        /// </summary>
        ConnectableWithAdaptation
    }
}
