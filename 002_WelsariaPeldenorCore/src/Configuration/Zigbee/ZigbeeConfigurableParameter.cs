/*
 * Describes one Zigbee configuration value: an id, an optional end point, a cluster id, two flags
 * and an integer value. Every constructor ends in the public one, which rejects a null id.
 */
using System;
using Welsaria.Peldenor.Core.Library.Products.Zigbee;

namespace Welsaria.Peldenor.Core.Configuration.Zigbee
{
    public class ZigbeeConfigurableParameter
    {
        public string Id { get; }
        /// <summary>
        /// The only settable property, and only internally, so the end point can be set after
        /// construction; null means none is set yet.
        /// </summary>
        public int? EndPoint { get; internal set; }
        public int ClusterId { get; }
        public bool IsManufacturerSpecific { get; }
        public bool NeedsAttributesUpdate { get; }
        public int Value { get; }


        public ZigbeeConfigurableParameter(string id, int? endPoint, int clusterId,
            bool isManufacturerSpecific, bool needsAttributesUpdate, int value)
        {
            Id = id ?? throw new ArgumentNullException(nameof(id));
            EndPoint = endPoint;
            ClusterId = clusterId;
            IsManufacturerSpecific = isManufacturerSpecific;
            NeedsAttributesUpdate = needsAttributesUpdate;
            Value = value;
        }

        /// <summary>
        /// A plain parameter known by its id only (no cluster, no flags), as an end point adds it.
        /// </summary>
        internal ZigbeeConfigurableParameter(string id, int value)
            : this(id, default(int?), 0, false, false, value)
        {
        }

        /// <summary>
        /// Takes the id from the parameter's BusId, so a null BusId throws ArgumentNullException;
        /// the end point starts null.
        /// </summary>
        internal ZigbeeConfigurableParameter(ZigbeeParameter zigbeeParameter, int value)
            : this(zigbeeParameter.BusId, default(int?), zigbeeParameter.ClusterId,
                  zigbeeParameter.IsManufacturerSpecific, zigbeeParameter.NeedsAttributesUpdate, value)
        {
        }
    }
}
