/*
 * Abstract base for strategies that choose numeric group address values. It holds a value range
 * and a separate supervision value range, both fixed at construction. Subclasses are given the
 * values already taken through write-only setters. They compute a value for a set of datapoints,
 * or a supervision value for one function and datapoint.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Configuration
{
    public abstract class AbstractGroupAddressValueStrategy
    {
        public Int32 MinValue { get; }
        public Int32 MaxValue { get; }
        public Int32 MinSupervisionValue { get; }
        public Int32 MaxSupervisionValue { get; }

        public AbstractGroupAddressValueStrategy(Int32 minValue, Int32 maxValue, Int32 minSupervisionValue, Int32 maxSupervisionValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            MinSupervisionValue = minSupervisionValue;
            MaxSupervisionValue = maxSupervisionValue;
        }

        public abstract IEnumerable<Int32> UsedValues { set; }
        public abstract IEnumerable<Int32> UsedSupervisionValues { set; }
        public abstract Int32 GetValue(IEnumerable<GroupAddressDatapoint> datapoints);
        public abstract Int32 GetSupervisionValue(BusFunction function, Datapoint datapoint, WidgetDatapoint widgetDatapoint);
    }

}
