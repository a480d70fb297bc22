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
        IncompatibleDatapoints
    }
}
