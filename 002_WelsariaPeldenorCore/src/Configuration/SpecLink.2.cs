using System.Collections.Generic;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration {
    /// <summary>
    /// Wraps a model Link together with the functions attached to it.
    /// </summary>
    class SpecLink {
        public Link Link { get; private set; }

        /// <summary>
        /// Funkce navÃÇzan? na spot?ebu?ov? kan?l linky
        /// </summary>
        public List<SpecLinkedFunction> Functions { get; private set; }

        public SpecLink(Link link) {
            Link = link;
            // The list is created empty and is filled by the caller.
            Functions = new List<SpecLinkedFunction>();
        }
    }
}
