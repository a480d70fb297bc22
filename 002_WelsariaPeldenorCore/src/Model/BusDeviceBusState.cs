using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    ///     Etat de la configuration par le busmonitor
    /// </summary>
    public enum BusDeviceBusState
    {
        /// <summary>
        /// Values start at 1 and advance as configuration progresses from unconfigured to
        /// configured.
        /// </summary>
        Unconfigured = 1,
        Localized,
        Configured
    }
}
