/*
 * Assigns group addresses in a main/middle/end layout. Each ordered floor owns main group index+1,
 * the descriptor gives a type to each of its eight middle groups, and each widget group reserves a
 * block of end addresses whose size depends on its type. GetValue first builds, once, the blocks
 * already placed on every link. It then sends a request to the general main-group-0 range, to a
 * typed block on a floor, or to that floor's Others middle groups, and falls back to the overflow
 * range above the last floor when a range runs out. UsedValues shares one sorted copy of the taken
 * addresses with every provider, and supervision addresses come from their own range.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Welsaria.EasyAdminConfiguration.Commons;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Exceptions;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.DataTypes;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Utilities.Resources;
using Welsaria.Peldenor.Core.Utilities;

namespace Welsaria.Peldenor.Core.Configuration
{
    public class StructuredGroupAddressValueStrategy : AbstractGroupAddressValueStrategy
    {
        /// <summary>
        /// Settings for the layout, replaceable as a whole through the constructor.
        /// </summary>
        public class StructureDescriptor
        {
            /// <summary>
            /// Maps the business category of a connected power device to a block type; "socket" and
            /// "lighting" both land in Lighting blocks.
            /// </summary>
            public IDictionary<string, AddressType> BusinessCategories { get; set; } = new Dictionary<string, AddressType>
            {
                { "lighting", AddressType.Lighting },
                { "socket", AddressType.Lighting },
                { "blind", AddressType.Blind }
            };
            /// <summary>
            /// Position i is middle group i of every floor, so this array should have at most eight
            /// entries because ParseGroupAddress keeps only three middle bits.
            /// </summary>
            public AddressType[] MiddleGroupTypes { get; set; } = new[] {
                AddressType.Lighting,
                AddressType.Lighting,
                AddressType.Blind,
                AddressType.Blind,
                AddressType.Thermostat,
                AddressType.Thermostat,
                AddressType.Others,
                AddressType.Others
            };
            /// <summary>
            /// Block width in end addresses: Lighting 5, Others 1, Blind and Thermostat 10. The
            /// same value is the step of each middle-group provider, so every value a provider
            /// hands out is the start of a block.
            /// </summary>
            public Func<AddressType, int> GetAddressTypeSize { get; set; } = (AddressType type) =>
            {
                switch (type)
                {
                    case AddressType.Lighting:
                        return 5;
                    case AddressType.Others:
                        return 1;
                    default:
                        return 10;
                }
            };
        }

        /// <summary>
        /// Starts at 1 so that default(AddressType), which is 0, can mark "no type" in
        /// BuildAddressBlock and in FloorValueProvider.
        /// </summary>
        public enum AddressType
        {
            Lighting = 1,
            Blind,
            Thermostat,
            Others
        }

        /// <summary>
        /// A reserved run of end addresses inside one middle group of one floor, tied to the
        /// selected widget group that claimed it and the link it was found on.
        /// </summary>
        private class AddressBlock
        {
            public AddressType Type { get; set; }
            public int FloorIndex { get; set; }
            public int MiddleAddress { get; set; }
            /// <summary>
            /// -1 means no place has been chosen yet; FloorValueProvider.GetValue picks one and
            /// writes MiddleAddress and BlockIndex back into this object.
            /// </summary>
            public int BlockIndex { get; set; } = -1;
            public Link Link { get; set; }
            public SelectedWidgetGroup Reference { get; set; }
        }

        /// <summary>
        /// Hands out addresses within one floor's main group, keeping one incremental helper for
        /// each typed middle group.
        /// </summary>
        private class FloorValueProvider
        {
            private StructureDescriptor m_descriptor;
            private IncrementalGroupAddressValueStrategyHelper[] m_providers;

            public Domain Floor { get; }

            public int Index { get; }

            /// <summary>
            /// Passes the same list to every helper; a slot is null when its middle-group type is
            /// the default.
            /// </summary>
            public List<int> UsedValues
            {
                set
                {
                    foreach (var provider in m_providers)
                    {
                        if (provider != null)
                            provider.UsedValues = value;
                    }
                }
            }

            public FloorValueProvider(Domain floor, int index, StructureDescriptor descriptor)
            {
                Floor = floor;
                Index = index;
                m_descriptor = descriptor;

                // The slots line up with MiddleGroupTypes, so a middle address can be used
                // directly as a slot index.
                m_providers = new IncrementalGroupAddressValueStrategyHelper[descriptor.MiddleGroupTypes.Length];
                for (int i = 0; i < m_providers.Length; i++)
                {
                    var type = descriptor.MiddleGroupTypes[i];
                    if (type != default(AddressType))
                    {
                        // For example, floor index 0 and middle 2 (Blind) give start
                        // (1<<11)+(2<<8) = 2560 and stop 2815, stepping by 10.
                        var start = ComposeAddress(index + 1, i, 0);
                        var stop = ComposeAddress(index + 1, i, 0xFF);
                        var step = m_descriptor.GetAddressTypeSize(type);
                        m_providers[i] = new IncrementalGroupAddressValueStrategyHelper(start, stop, step) { SortUsedValues = false };
                    }
                }
            }

            /// <summary>
            /// Used for functions without a structured block: returns the next free address from
            /// the first Others middle group that is not depleted, and moves to the next one when a
            /// helper throws.
            /// </summary>
            public int GetValue()
            {
                for (int i = 0; i < m_descriptor.MiddleGroupTypes.Length; i++)
                {
                    if (m_descriptor.MiddleGroupTypes[i] == AddressType.Others && !m_providers[i].IsDepleted)
                    {
                        try
                        {
                            return m_providers[i].GetValue();
                        }catch(NoMoreGroupAddressException ex)
                        {
                            continue;
                        }
                    }
                }
                throw new NoMoreGroupAddressException();
            }

            /// <summary>
            /// Returns the address of one widget datapoint inside the block: block start plus the
            /// datapoint's SupervisionId taken as an offset.
            /// </summary>
            public int GetValue(AddressBlock block, IEnumerable<GroupAddressDatapoint> datapoints)
            {
                // The datapoints that the block's widget type defines; a reference whose widget
                // type is not among the group definition's types makes First throw.
                var gaDatapoints = block.Reference.WidgetGroup.Def.Types.First(wgt => wgt.Type == block.Reference.WidgetType).Datapoints;
                BusFunction func;
                IEnumerable<GroupAddressDatapoint> dps;
                // A function reference keeps only the datapoints of that function, while a device
                // reference keeps those of any function on the device.
                if ((func = block.Reference.Item as BusFunction) != null)
                {
                    dps = datapoints.Where(dp => dp.Function.Id == func.Id);
                }
                else
                {
                    var functions = (block.Reference.Item as BusDevice).GetFunctions();
                    dps = datapoints.Where(dp => functions.Any(f => f.Id == dp.Function.Id));
                }
                // The first widget datapoint that matches a requested datapoint, with a null
                // ChannelId matching any channel; its SupervisionId is the offset within the
                // block.
                var swGADatapoint = gaDatapoints.First(wgtdp => dps.Any(dp => (wgtdp.ChannelId == null || dp.Function.Channel.Id == wgtdp.ChannelId)
                    && dp.Datapoint == wgtdp.Datapoint));
                var wdpSupvID = int.Parse(swGADatapoint.WidgetDatapoint.SupervisionId);

                // The block already has a place, either read from an existing address or chosen by
                // an earlier call.
                if (block.BlockIndex != -1)
                {
                    // For example, BlockIndex 3 in a Lighting block (size 5) with offset 2 gives
                    // end 17; on floor index 0, middle 1 that is 2048+256+17 = 2321.
                    var wdpOffset = block.BlockIndex * m_descriptor.GetAddressTypeSize(block.Type);
                    var ga = wdpOffset + wdpSupvID;
                    var ga2 = ComposeAddress(Index + 1, block.MiddleAddress, ga);

                    if (!m_providers[block.MiddleAddress].UsedValues.Contains(ga2))
                    {
                        return ga2;
                    }
                    else
                    {
                        throw new NotImplementedException("What to do with an existing block that is full?");
                    }
                }
                else
                {
                    // The first call for a block claims the next free block start from the first
                    // non-depleted middle group of the same type.
                    for (int i = 0; i < m_descriptor.MiddleGroupTypes.Length; i++)
                    {
                        if (m_descriptor.MiddleGroupTypes[i] == block.Type && !m_providers[i].IsDepleted)
                        {
                            try
                            {
                                var gaNo = m_providers[i].GetValue();
                                // Writing the place into the shared block object makes later
                                // datapoints of the same block take the branch above.
                                block.MiddleAddress = i;
                                (_, _, int endGA) = ParseGroupAddress(gaNo);
                                // For example, a Blind helper returning 2580 (end 20) gives
                                // BlockIndex 2, and offset 3 returns 2583.
                                block.BlockIndex = endGA / m_descriptor.GetAddressTypeSize(block.Type);
                                return gaNo + wdpSupvID;
                            }
                            catch(NoMoreGroupAddressException ex)
                            {
                                continue;
                            }
                        }
                    }
                    throw new NoMoreGroupAddressException();
                }
            }

            /// <summary>
            /// Packs main into bits 11 and up, middle into bits 8–10 and the end address into bits
            /// 0–7, with no masking; compose(2,3,5) = 4096+768+5 = 4869.
            /// </summary>
            public static int ComposeAddress(int main, int middle, int address)
            {
                return (main << 11) + (middle << 8) + address;
            }
        }
        private const int GA_START = 1;
        private const int GENERAL_STOP = 2047;
        private const int SUPERVISION_GA_START = 0x6000;
        private const int GA_STOP = 0x6800;
        private static readonly Dictionary<string, AddressType> WIDGET_BLOCK_SIZE = new Dictionary<string, AddressType>
        {
        };

        /// <summary>
        /// Also handed to every FloorValueProvider, so all floors use the same layout.
        /// </summary>
        private StructureDescriptor m_descriptor;
        private FloorValueProvider[] m_floorProviders;
        private IncrementalGroupAddressValueStrategyHelper m_generalProvider;
        private IncrementalGroupAddressValueStrategyHelper m_overflowProvider;
        private IncrementalGroupAddressValueStrategyHelper m_supervisionProvider;
        /// <summary>
        /// Null until the first GetValue call, which builds it from the addresses already present
        /// on the links.
        /// </summary>
        private List<AddressBlock> m_addressBlocks;
        private IEnumerable<Link> m_links;

        public override IEnumerable<int> UsedSupervisionValues
        {
            set
            {
                m_supervisionProvider.UsedValues = value;
            }
        }

        public override int GetSupervisionValue(BusFunction function, Datapoint datapoint, WidgetDatapoint widgetDatapoint)
        {
            return m_supervisionProvider.GetValue();
        }

        /// <summary>
        /// Sorts one copy of the given values and gives it to every helper; the helpers are built
        /// with SortUsedValues off, which matches this sort done here.
        /// </summary>
        public override IEnumerable<int> UsedValues
        {
            set
            {
                List<int> l = new List<int>(value);
                l.Sort();

                m_generalProvider.UsedValues = l;
                for (int i = 0; i < m_floorProviders.Length; i++)
                {
                    m_floorProviders[i].UsedValues = l;
                }
                m_overflowProvider.UsedValues = l;
            }
        }

        /// <summary>
        /// orderedFloors must hold at least one floor because the links are read from the first
        /// floor's installation, and floor i gets main group i+1.
        /// </summary>
        public StructuredGroupAddressValueStrategy(Domain[] orderedFloors, StructureDescriptor descriptor = null) : base(GA_START, 0x5FFF, SUPERVISION_GA_START, 0x67FF)
        {
            m_descriptor = descriptor ?? new StructureDescriptor();

            // Main group 0 (addresses 1 to 2047) is the general range.
            m_generalProvider = new IncrementalGroupAddressValueStrategyHelper(1, GENERAL_STOP, 1) { SortUsedValues = false };

            // Overflow starts at the first main group after the last floor; with three floors that
            // is compose(4,0,0) = 8192, and it runs to 0x5FFF.
            m_overflowProvider = new IncrementalGroupAddressValueStrategyHelper(FloorValueProvider.ComposeAddress(orderedFloors.Length + 1, 0, 0), 0x5FFF, 1) { SortUsedValues = false };
            m_supervisionProvider = new IncrementalGroupAddressValueStrategyHelper(SUPERVISION_GA_START, 0x67FF, 1);

            m_floorProviders = new FloorValueProvider[orderedFloors.Length];
            for (int i = 0; i < orderedFloors.Length; i++)
            {
                m_floorProviders[i] = new FloorValueProvider(orderedFloors[i], i, m_descriptor);
            }

            m_links = orderedFloors[0].Installation.GetLinks();
        }

        /// <summary>
        /// datapoints must contain at least one connectable datapoint, because First throws
        /// otherwise.
        /// </summary>
        public override int GetValue(IEnumerable<GroupAddressDatapoint> datapoints)
        {
            if(m_addressBlocks == null)
            {
                InitAddressBlocks();
            }

            try
            {
                var dp = datapoints.First(d => d.Datapoint.MainCC.IsConnectable);
                // The MainCC with Id 8 is sent to the general range and never to a floor.
                if (dp.Datapoint.MainCC.Id == 8)
                {
                    return m_generalProvider.GetValue();
                }
                else
                {
                    var linkedFunctions = datapoints.Select(d => d.Function.WithCache()).ToList();
                    var block = BuildAddressBlock(linkedFunctions);

                    // Functions that map to a structured block reuse a matching known block when
                    // there is one, so all datapoints of one widget group share a single block.
                    if(block != null) // has matching section
                    {
                        block.Link = m_links.First(l => l.Id == dp.LinkId);
                        var firstBlock = m_addressBlocks.FirstOrDefault(g => AreBlocksMatching(g, block));
                        if (firstBlock == null)
                        {
                            m_addressBlocks.Add(block);
                        }
                        else
                        {
                            block = firstBlock;
                        }

                        return m_floorProviders[block.FloorIndex].GetValue(block, datapoints);
                    }
                    else
                    {
                        // With no block, the floor comes from the lowest-Id actuator function, or
                        // else the lowest-Id functional one: the domain of the device behind its
                        // first connected function, or else its own device's domain.
                        linkedFunctions = GetOrderedFunctions(linkedFunctions).ToList();
                        var directPoweredFunction = linkedFunctions.FirstOrDefault(f => f.Direction == FunctionDirection.Actuator) ??
                            linkedFunctions.FirstOrDefault(f => f.Direction == FunctionDirection.Functional);
                        var domain = directPoweredFunction.GetConnectedFunctions().FirstOrDefault()?.Device.DomainId
                            ?? directPoweredFunction.Device.DomainId;
                        return m_floorProviders[GetFloorIndex(domain)].GetValue();
                    }
               }
            }
            catch (NoMoreGroupAddressException ex)
            {
                return m_overflowProvider.GetValue();
            }
        }

        /// <summary>
        /// Blocks on the same link match when they share the reference InstKey. Device blocks on
        /// different links also match when both links carry the same Id-ordered devices whose first
        /// structured widget group has b1's type, so identical device sets on different links reuse
        /// one block.
        /// </summary>
        private bool AreBlocksMatching(AddressBlock b1, AddressBlock b2)
        {
            if(b1.Reference.Item is BusDevice && b2.Reference.Item is BusDevice)
            {
                IEnumerable<BusDevice> bcf(AddressBlock block) => block.Link.WithCache().GetConfigurableDevices()
                    .Where(d => d.GetSelectedWidgetGroups(SupervisionType.StructuredAddressing).Select(swg => GetAddressType(swg)).FirstOrDefault() == b1.Type)
                    .OrderBy(d => d.Id);
                if(b1.Link.Id == b2.Link.Id) // on the same link
                {
                    return b1.Reference.InstKey == b2.Reference.InstKey; // if same reference, devices are identical
                }
                var devices1 = bcf(b1);
                var devices2 = bcf(b2);
                return devices1.SequenceEqual(devices2);
            }
            return b1.Link.Id == b2.Link.Id && b1.Reference.InstKey == b2.Reference.InstKey;
        }

        /// <summary>
        /// Sorting by Id makes the choice of function depend on Id and not on input order.
        /// </summary>
        static private IEnumerable<BusFunction> GetOrderedFunctions(IEnumerable<BusFunction> funcs)
        {
            return funcs.OrderBy(f => f.Id);
        }

        /// <summary>
        /// Walks the functions by Id and stops at the first one whose function or device has a
        /// structured-addressing widget group. It returns null when no type could be found.
        /// </summary>
        private AddressBlock BuildAddressBlock(IEnumerable<BusFunction> linkedFunctions)
        {
            var block = new AddressBlock
            {
                Type = default(AddressType)
            };

            foreach (var func in GetOrderedFunctions(linkedFunctions))
            {
                block.Reference = func.WithCache().GetSelectedWidgetGroups(SupervisionType.StructuredAddressing).FirstOrDefault();
                if (block.Reference != null)
                {
                    // When a power device is connected, its business category sets the type and
                    // floor. A missing or unmapped category skips this function entirely,
                    // including its device fallback.
                    var connectedPowerDevice = (PowerDevice)func.GetConnectedFunctions().FirstOrDefault();
                    if(connectedPowerDevice != null)
                    {
                        var businessCategory = FunctionDesigner.GetBusinessCategory(connectedPowerDevice);
                        if (businessCategory == null || !m_descriptor.BusinessCategories.TryGetValue(businessCategory, out AddressType type))
                        {
                            continue;
                        }
                        block.Type = type;
                        block.FloorIndex = GetFloorIndex(connectedPowerDevice.DomainId);
                    }
                    else
                    {
                        block.Type = GetAddressType(block.Reference);
                        block.FloorIndex = GetFloorIndex(func.Device.DomainId);
                    }
                    // Stops even when GetAddressType gave the default type, and then the method
                    // returns null.
                    break;
                }
                block.Reference = ((BusDevice)func.Device).GetSelectedWidgetGroups(SupervisionType.StructuredAddressing).FirstOrDefault();
                if(block.Reference != null)
                {
                    block.Type = GetAddressType(block.Reference);
                    block.FloorIndex = GetFloorIndex(func.Device.DomainId);
                    break;
                }
            }
            return block.Type == default(AddressType) ? null : block;
        }

        static private AddressType GetAddressType(SelectedWidgetGroup swg)
        {
            // Enum.Parse accepts either a member name such as "Blind" or its number such as "2".
            return swg.WidgetType != null ? (AddressType)Enum.Parse(typeof(AddressType), swg.WidgetType.SupervisionId)
                : default(AddressType);
        }

        private int GetFloorIndex(int domainId)
        {
            // -1 when the domain is not one of the ordered floors.
            return m_floorProviders.FirstOrDefault(f => f.Floor.Id == domainId)?.Index ?? -1;
        }

        /// <summary>
        /// Builds one block per link that already has a fitting address, so new requests reuse
        /// existing blocks.
        /// </summary>
        private void InitAddressBlocks()
        {
            m_addressBlocks = new List<AddressBlock>();
            foreach (Link link in m_links.OrderBy(l => l.Id))
            {
                AddressBlock block = BuildAddressBlock(link.WithCache().GetConfigurableFunctions());
                if(block != null)
                {
                    block.Link = link;
                    var groupAddress = block.Reference.Item is BusFunction func ? func.WithCache().GetGroupAddresses() : (block.Reference.Item as BusDevice).WithCache().GetGroupAddresses();
                    // Forced addresses and addresses on other links are ignored; the first address
                    // that matches the widget group sets the block's place.
                    foreach (var ga in groupAddress.Where(ga => !ga.IsForced && ga.LinkId == link.Id))
                    {
                        if(HasMatchingDatapoint(ga, block.Reference))
                        {
                            (int main, int middle, int endGA) = ParseGroupAddress(ga.Address);
                            // For example, 4631 parses to (2, 2, 23), giving FloorIndex 1, middle
                            // 2 and, with Blind size 10, BlockIndex 2. This replaces the floor
                            // taken from the domain.
                            block.FloorIndex = main - 1;
                            block.MiddleAddress = middle;
                            block.BlockIndex = endGA / m_descriptor.GetAddressTypeSize(block.Type);
                            m_addressBlocks.Add(block);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when a datapoint of the widget type has the same DpId and either no channel or the
        /// address function's channel.
        /// </summary>
        static private bool HasMatchingDatapoint(GroupAddress ga, SelectedWidgetGroup swg)
        {
            return swg.WidgetType != null && swg.WidgetGroup.Def.Types.First(wgt => wgt.Type == swg.WidgetType).Datapoints.Any(wgtdp =>
                (wgtdp.ChannelId == null || wgtdp.ChannelId == ga.Function.Channel.Id) && wgtdp.DpId == ga.DatapointId);
        }

        /// <summary>
        /// Reverses ComposeAddress using 5 main bits, 3 middle bits and 8 end bits, so 4869 gives
        /// (2, 3, 5).
        /// </summary>
        static private (int, int, int) ParseGroupAddress(int ga)
        {
            return ((ga >> 11) & 0x1F, (ga >> 8) & 0x07, ga & 0xFF);
        }
    }
}
