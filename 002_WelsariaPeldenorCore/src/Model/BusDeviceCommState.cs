namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    ///     Etat de la communication
    /// </summary>
    public enum BusDeviceCommState
    {
        /// <summary>
        /// Uncomputed comes first: state is unknown until a computation has run.
        /// </summary>
        Uncomputed = 1,
        Unconfigured,
        Configured
    }
}
