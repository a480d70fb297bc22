/*
 * Holds the group addresses bound to one datapoint id, keyed by numeric address, and hands them
 * out sorted by address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration.Zigbee
{
    public class ZigbeeConfigurableDatapoint
    {
        public string Id { get; }

        public IReadOnlyCollection<GroupAddress> GroupAddresses => _groupAddresses.Values.OrderBy(a => a.Address).ToList();

        private readonly Dictionary<int, GroupAddress> _groupAddresses = new Dictionary<int, GroupAddress>();

        public ZigbeeConfigurableDatapoint(string id)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
        }

        internal void AddGroupAddress(GroupAddress ga)
        {
            // A second group address with the same Address replaces the first, so each address
            // appears once.
            _groupAddresses[ga.Address] = ga;
        }
    }
}
