using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Design {
    /// <summary>
    /// Preferences for the panel builder
    /// </summary>
    public class PanelBuilderPreferences {
        /// <summary>
        /// Gets allowed manufacturer keys
        /// </summary>
        public ICollection<string> Manufacturers { get; }

        /// <summary>
        /// Gets the number of spare device and their ratio
        /// </summary>
        public IDictionary<string, int> Spares { get; }

        /// <summary>
        /// Gets locked device ids
        /// </summary>
        public ICollection<long> LockedDevices { get; }

        /// <summary>
        /// Creates preferences to be used when building a panel in a new building
        /// </summary>
        public PanelBuilderPreferences() {
            // All three collections start empty and never null; the getters expose no setters, so
            // callers fill these instances after construction.
            Manufacturers = new List<string>();
            Spares = new Dictionary<string, int>();
            LockedDevices = new List<long>();
        }
    }
}
