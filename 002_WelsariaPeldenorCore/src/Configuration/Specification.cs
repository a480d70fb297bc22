/*
 * Holds the working state of a group address computation: links and functions keyed by integer id,
 * plus the computed candidate addresses and the existing ones. The constructor creates all four
 * collections empty, so none starts out null, and callers fill them.
 */
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Configuration
{
    internal class Specification
    {
        public Dictionary<int, SpecLink> Links { get; private set; }
        public Dictionary<int, SpecFunction> Functions { get; private set; }
        public List<CandidateGroupAddress> ComputedGroupAddresses { get; private set; }
        public List<SpecGroupAddress> ExistingGroupAddresses { get; private set; }

        public Specification()
        {
            Links = new Dictionary<int, SpecLink>();
            Functions = new Dictionary<int, SpecFunction>();
            ComputedGroupAddresses = new List<CandidateGroupAddress>();
            ExistingGroupAddresses = new List<SpecGroupAddress>();
        }

        public bool HasLink(int linkId)
        {
            return Links.ContainsKey(linkId);
        }
    }
}
