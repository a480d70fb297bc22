using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration {
    /// <summary>
    /// Specifikace funkce
    /// </summary>
    class SpecFunction {
        /// <summary>
        /// This is the bus function the spec entry refers to.
        /// </summary>
        public BusFunction Func { get; set; }
        public ChannelType Type { get; set; }
    }
}
