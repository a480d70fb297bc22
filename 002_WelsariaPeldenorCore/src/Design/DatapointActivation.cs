using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Holds the old and new activation status of a product datapoint, so callers can tell whether
    /// activation changed.
    /// </summary>
    internal class DatapointActivation
    {
        public ProductDatapoint Datapoint { get; set; }

        /// <summary>
        /// Gets or sets the new activation status of the datapoint.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Gets or sets the old activation status of the datapoint.
        /// </summary>
        public bool OldIsActive { get; set; }
    }
}
