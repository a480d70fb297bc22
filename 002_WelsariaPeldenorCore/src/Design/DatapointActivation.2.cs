using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Stores the activation of a product datapoint
    /// </summary>
    internal class DatapointActivation
    {
        /// <summary>
        /// The actual datapoint
        /// </summary>
        public ProductDatapoint Datapoint { get; set; }

        /// <summary>
        /// The new active status
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// The previous active status
        /// </summary>
        public bool OldIsActive { get; set; } 

    }
}
