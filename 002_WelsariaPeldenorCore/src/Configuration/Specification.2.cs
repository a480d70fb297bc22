using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Configuration {
    class Specification {
        /// <summary>
        /// Seznam linek n?kdy je list pouze jedna
        /// </summary>
        public Dictionary<int, SpecLink> Links { get; private set; }

        /// <summary>
        /// Keyed by an int id per function.
        /// </summary>
        public Dictionary<int, SpecFunction> Functions { get; private set; }

        /// <summary>
        /// Generovan?adresy
        /// </summary>
        public List<CandidateGroupAddress> Gas { get; private set; }

        /// <summary>
        /// Zachovan?a prost?len?adresy (p???stky jsou nav?zan? na t?to dopl?en? seznam)
        /// </summary>
        public List<SpecGroupAddress> SpecGas { get; private set; }

        /// <summary>
        /// All collections exist from construction, so callers can add to them without null checks.
        /// </summary>
        public Specification() {
            Links = new Dictionary<int, SpecLink>();
            Functions = new Dictionary<int, SpecFunction>();
            Gas = new List<CandidateGroupAddress>();
            SpecGas = new List<SpecGroupAddress>();
        }

        public bool HasLink(int linkId) {
            return Links.ContainsKey(linkId);
        }
    }
}
