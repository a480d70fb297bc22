/*
 * Pairs a bus function with its channel type as one specification entry.
 */
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using System;

namespace Welsaria.Peldenor.Core.Configuration
{
    internal class SpecFunction
    {
        public Welsaria.Peldenor.Core.Model.BusFunction Func { get; set; }
        public ChannelType Type { get; set; }
    }
}
