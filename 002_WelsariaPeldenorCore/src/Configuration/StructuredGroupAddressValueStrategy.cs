using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Design;

namespace Welsaria.Peldenor.Core.Configuration
{
	/// <summary>
	/// Attribue group addresses using the following schema:
	/// 
	/// Main: floor
	/// Middle: lighting, lighting, blind, blind, climate, climate, others, others
	/// Address: actuator|functional ID
	/// 
	/// Each floor contains:
	/// - all types: managed limiting by 256 per type each floor
	/// 
	/// Addresses are attributed as blocks of 'type-values' based on the function
	/// related products and widgets. The block size is type-based and its slots can be
	/// completed afterwards by other managed functions.
	/// </summary>
	public class StructuredGroupAddressValueStrategy : AbstractGroupAddressValueStrategy
	{
		/// <summary>
		/// Addresses are main &lt;&lt; 11 + middle &lt;&lt; 8 + address, as in ComposeAddress.
		/// General addresses use main 0 (0/0/1 to 0/7/255, which is 2047). Supervision takes all of
		/// main 12, 24576 to 26623, because 3 * 8192 = 12 * 2048.
		/// </summary>
		private const int GA_START = 1;
		private const int GENERAL_STOP = 2047;
		private const int SUPERVISION_GA_START = 3 * 8192;
		private const int GA_STOP = 3 * 8192 + 2048;


		private StructureDescriptor m_descriptor;

		private FloorValueProvider[] m_floorProviders;
		private IncrementalGroupAddressValueStrategyHelper m_generalProvider;
		private IncrementalGroupAddressValueStrategyHelper m_overflowProvider;
		private IncrementalGroupAddressValueStrategyHelper m_supervisionProvider;

		/// <summary>
		/// Existing address blocks
		/// </summary>
		List<AddressBlock> m_addressBlocks;
		IEnumerable<Link> m_links;

		private static readonly Dictionary<string, AddressType> WIDGET_BLOCK_SIZE =
			new Dictionary<string, AddressType>();

		/// <summary>
		/// orderedFloors must hold at least one floor, because links are read from the first one
		/// and unknown floors fall back to index 0. Floor i gets main i + 1 and overflow starts at
		/// main n + 1. So n must stay below 11 for overflow to start before supervision at main 12.
		/// </summary>
		public StructuredGroupAddressValueStrategy(Domain[] orderedFloors,
			StructureDescriptor descriptor = null)
			:base(GA_START, SUPERVISION_GA_START - 1, SUPERVISION_GA_START, GA_STOP-1)
		{
			m_descriptor = descriptor ?? new StructureDescriptor();

			m_generalProvider = new IncrementalGroupAddressValueStrategyHelper(GA_START, GENERAL_STOP, GA_START) { SortUsedValues = false };

			m_overflowProvider = new IncrementalGroupAddressValueStrategyHelper(
				FloorValueProvider.ComposeAddress(orderedFloors.Length + 1, 0, 0), SUPERVISION_GA_START - 1, GA_START) { SortUsedValues = false };

			m_supervisionProvider = new IncrementalGroupAddressValueStrategyHelper(SUPERVISION_GA_START, GA_STOP-1, GA_START);

			m_floorProviders = new FloorValueProvider[orderedFloors.Length];
			for (int i = 0; i < orderedFloors.Length; i++)
			{
				m_floorProviders[i] = new FloorValueProvider(orderedFloors[i], i, m_descriptor);
			}

			m_links = orderedFloors[0].Installation.GetLinks(false);
		}

		#region AbstractGroupAddressValueStrategy
		public override IEnumerable<int> UsedSupervisionValues
		{
			set { m_supervisionProvider.UsedValues = value; }
		}

		public override int GetSupervisionValue(BusFunction function, Datapoint datapoint, WidgetDatapoint widgetDatapoint)
		{
			return m_supervisionProvider.GetValue();
		}

		public override IEnumerable<int> UsedValues
		{
			set
			{
				// The values are sorted once here and shared by every provider, which is why those
				// providers are built with SortUsedValues = false.
				var sorted = new List<int>(value);
				sorted.Sort();

				m_generalProvider.UsedValues = sorted;
				for (int i = 0; i < m_floorProviders.Length; i++)
				{
					m_floorProviders[i].UsedValues = sorted;
				}
				m_overflowProvider.UsedValues = sorted;
			}
		}

		public override int GetValue(IEnumerable<GroupAddressDatapoint> datapoints)
		{
			// Blocks are rebuilt from existing addresses only on the first call; later blocks are
			// added as they are assigned.
			if (m_addressBlocks == null)
				InitAddressBlocks();

			// A NoMoreGroupAddressException from a floor falls through to the overflow range,
			// including a taken slot in an existing block. Other failures propagate, such as no
			// connectable datapoint or a link id not in m_links.
			try
			{
				var dp = datapoints.First(d => d.Datapoint.MainCC.IsConnectable);
				if (dp.Datapoint.MainCC.Id == 8)
					// Switches datapoints are connected to general controls
					return m_generalProvider.GetValue();

				// Analyzes the first linked function to find the address slot for linked functions
				var linkedFunctions = datapoints.Select(d => d.Function.WithCache()).ToList();

				// If one of the linked function is already assigned, extract its block and assign
				// the get a new value in its block
				var block = BuildAddressBlock(linkedFunctions);

				if(block != null)
				{
					block.Link = m_links.First(l => l.Id == dp.LinkId);
					// A matching existing block is reused, so the datapoint lands at its offset
					// inside that block instead of opening a new one.
					var ab = m_addressBlocks.FirstOrDefault(g => AreBlocksMatching(g, block));
					if (ab == null)
						m_addressBlocks.Add(block);
					else
					{
						block = ab;
					}
					// Return a value within the floor block
					return m_floorProviders[block.FloorIndex].GetValue(block, datapoints);
				}

				// Gets one CC with a function which is device related

				// Orders linked functions to extract the function attached at the device interface,
				// or the configurable one.
				linkedFunctions = GetOrderedFunctions(linkedFunctions).ToList();

				// Actuators are placed at the device interface
				var busActuator = linkedFunctions.FirstOrDefault(f => f.Direction == FunctionDirection.Actuator);

				if(busActuator == null)
				{
					// Configurable functions
					busActuator = linkedFunctions.FirstOrDefault(f => f.Direction == FunctionDirection.Functional);
				}

				// The floor comes from the first connected device when there is one, otherwise
				// from the bus device itself.
				var domain = busActuator.GetConnectedFunctions()?.FirstOrDefault()?.Device.Domain 
					?? busActuator.Device.Domain;

				// Functions with no structured widget take any free address in this floor's Others
				// middle groups.
				return m_floorProviders[GetFloorIndex(domain)].GetValue();
			}
			catch(NoMoreGroupAddressException)
			{
				return m_overflowProvider.GetValue();
			}
		}

		/// <summary>
		/// Blocks on the same link match by InstKey. Bus devices on different links match when both
		/// links carry the same configurable devices, compared by Id, whose first widget group maps
		/// to b1's type.
		/// </summary>
		private bool AreBlocksMatching(AddressBlock b1, AddressBlock b2)
		{
			if(b1.Reference.Item is BusDevice && b2.Reference.Item is BusDevice)
			{
				if (b1.Link.Id == b2.Link.Id)
					return b1.Reference.InstKey == b2.Reference.InstKey;

				IEnumerable<BusDevice> bid(AddressBlock block) => block.Link.WithCache().GetConfigurableDevices()
					.Where(d => d.GetSelectedWidgetGroups(SupervisionType.StructuredAddressing, true)
					.Select(swg => GetAddressType(swg)).FirstOrDefault() == b1.Type).OrderBy(d => d.Id);

				var d1 = bid(b1);
				var d2 = bid(b2);

				return d1.SequenceEqual(d2);
			}

			return b1.Link.Id == b2.Link.Id && b1.Reference.InstKey == b2.Reference.InstKey;
		}

		private static IEnumerable<BusFunction> GetOrderedFunctions(IEnumerable<BusFunction> funcs)
		{
			return funcs.OrderBy(f => f.Id);
		}

		/// <summary>
		/// Builds the address block object for the first function 
		/// having a well known widget (SupervisionId=one of block types)
		/// </summary>
		private AddressBlock BuildAddressBlock(IEnumerable<BusFunction> linkedFunctions)
		{
			AddressBlock block = new AddressBlock()
			{
				Type = default(AddressType)
			};

			// Ordering by Id makes the same set of functions always yield the same reference.
			foreach (var busFunction in GetOrderedFunctions(linkedFunctions))
			{
				block.Reference = busFunction.WithCache().GetSelectedWidgetGroups(SupervisionType.StructuredAddressing, true).FirstOrDefault();

				if (block.Reference != null)
				{
					var pd = (PowerDevice)busFunction.GetConnectedFunctions().FirstOrDefault();
					// Case of an actuator

					if (pd != null)
					{
						var busCat = FunctionDesigner.GetBusinessCategory(pd);
						// A power device with no category, or one missing from BusinessCategories,
						// does not define the block, and the next function is tried.
						if (busCat == null || !m_descriptor.BusinessCategories.TryGetValue(busCat, out var type))
							continue;

						block.Type = type;
						block.FloorIndex = GetFloorIndex(pd.Domain);
					}
					else
					{
						// Case of a configurable function
						block.Type = GetAddressType(block.Reference);
						block.FloorIndex = GetFloorIndex(busFunction.Device.Domain);
					}

					break;
				}

				// Case of a configurable device
				block.Reference = ((BusDevice)busFunction.Device).GetSelectedWidgetGroups(SupervisionType.StructuredAddressing, true).FirstOrDefault();
				if (block.Reference != null)
				{
					block.Type = GetAddressType(block.Reference);
					block.FloorIndex = GetFloorIndex(busFunction.Device.Domain);
					break;
				}
			}

			// AddressType has no zero member, so the default value means no function supplied a
			// type and no block applies.
			if (block.Type == default(AddressType))
				return null;

			return block;
		}


		private static AddressType GetAddressType(SelectedWidgetGroup swg)
		{
			// Enum.Parse throws for a SupervisionId that is neither a member name nor a number.
			return swg.WidgetType == null ? default(AddressType)
				:
				(AddressType)System.Enum.Parse(typeof(AddressType), swg.WidgetType.SupervisionId);
		}

		/// <summary>
		/// Walks up the parents to the nearest Floor domain. With none, or with a floor not in the
		/// ordered list, it falls back to the first floor.
		/// </summary>
		private int GetFloorIndex(Domain domain)
		{
			var floor = FindParentFloor(domain);

			if(floor == null)
			{
				return m_floorProviders[0].Index;
			}

			var provider = m_floorProviders.FirstOrDefault(f => f.Floor.Id == floor.Id);
			return provider?.Index ?? m_floorProviders[0].Index;

			Domain FindParentFloor(Domain dom)
			{
				if (dom == null)
					return null;

				if (dom.DomainType == DomainType.Floor)
					return dom;

				return FindParentFloor(dom.Parent);
			}
		}

		/// <summary>
		/// Initializes blocks finding referenced groups
		/// </summary>
		private void InitAddressBlocks()
		{
			m_addressBlocks = new List<AddressBlock>();

			// Search group addresses referencing ConfigurableGroups
			foreach (var link in m_links.OrderBy(l => l.Id))
			{
				var block = BuildAddressBlock(link.WithCache().GetConfigurableFunctions());

				if (block != null)
				{
					block.Link = link;

					IReadOnlyCollection<GroupAddress> gas = null;
					if (block.Reference.Item is BusFunction bf)
						gas = bf.WithCache().GetGroupAddresses(false);
					else
						gas = ((BusDevice)block.Reference.Item).WithCache().GetGroupAddresses(false);

					//First looking for not forced
					foreach (var ga in gas.Where(ga => !ga.IsForced && ga.LinkId == link.Id))
					{
						// We should have found a group address in the right group which datapoint supervision
						// id matches the supervision ids of the attached datapoints.
						if (HasMatchingDatapoint(ga, block.Reference))
						{
							// Main is the floor index + 1. So 2/3/12 for Lighting (size 5) gives
							// FloorIndex 1, MiddleAddress 3 and BlockIndex 12 / 5 = 2.
							var parts = ParseGroupAddress(ga.Address);
							// Assigns bloc parameters
							block.FloorIndex = parts.Main - 1;
							block.MiddleAddress = parts.Middle;
							block.BlockIndex = parts.Address / m_descriptor.GetAddressTypeSize(block.Type);

							// Only the first matching non-forced address on the link defines the
							// block; a link without one keeps no block.
							m_addressBlocks.Add(block);
							break;
						}
					}				
				}
			}
		}

		private static bool HasMatchingDatapoint(GroupAddress ga, SelectedWidgetGroup swg)
		{
			return swg.WidgetType == null ? false : swg.WidgetGroup.Def.Types.First(wgt => wgt.Type == swg.WidgetType)
						.Datapoints.Any(wgtdp => (wgtdp.ChannelId == null || wgtdp.ChannelId == ga.Function.Channel.Id) &&
							wgtdp.DpId == ga.DatapointId);
		}

		private class GroupAddressParts
		{
			public int Main { get; set; }
			public int Middle { get; set; }
			public int Address { get; set; }
		}

		/// <summary>
		/// This is the inverse of ComposeAddress, with a 5-bit main, 3-bit middle and 8-bit
		/// address; 4869 gives 2/3/5.
		/// </summary>
		private static GroupAddressParts ParseGroupAddress(int ga)
		{
			return new GroupAddressParts
			{
				Main = (ga >> 11) & 0x1f,
				Middle = (ga >> 8) & 0x7,
				Address = ga & 0xff,
			};
		}
		#endregion

		#region Classes
		public class StructureDescriptor
		{
			public IDictionary<string, AddressType> BusinessCategories { get; set; } = new Dictionary<string, AddressType>()
			{
				{ "lighting", AddressType.Lighting },
				{ "socket", AddressType.Lighting },
				{ "blind", AddressType.Blind }
			};
			/// <summary>
			/// The index is the middle group number. Middle has 3 bits, so more than 8 entries
			/// would spill into the next main group. A default (zero) entry leaves its middle group
			/// without a provider.
			/// </summary>
			public AddressType[] MiddleGroupTypes { get; set; } = new AddressType[]
			{
				AddressType.Lighting,
				AddressType.Lighting,
				AddressType.Blind,
				AddressType.Blind,
				AddressType.Thermostat,
				AddressType.Thermostat,
				AddressType.Others,
				AddressType.Others,
			};
			/// <summary>
			/// The number of addresses in one block, also passed to each floor middle-group
			/// provider.
			/// </summary>
			public System.Func<AddressType, int> GetAddressTypeSize { get; set; } = type =>
			{
				switch(type)
				{
					case AddressType.Lighting: return 5;
					case AddressType.Others: return 1;
					default: return 10;
				}
			};
		}

		class AddressBlock
		{
			public AddressType Type { get; set; }
			/// <summary>
			/// An index into the floor providers, not the main group, which is one higher.
			/// </summary>
			public int FloorIndex { get; set; }
			public int MiddleAddress { get; set; }
			/// <summary>
			/// Stays -1 until the block has a place; InitAddressBlocks or the floor provider sets
			/// it.
			/// </summary>
			public int BlockIndex { get; set; } = -1;
			public Link Link { get; set; }
			
			public SelectedWidgetGroup Reference { get; set; }
		}
		#endregion

		public enum AddressType
		{
			Lighting = 1,
			Blind,
			Thermostat,
			Others,
		}

		class FloorValueProvider
		{
			StructureDescriptor m_descriptor;

			/// <summary>
			/// One per middle group address
			/// </summary>
			IncrementalGroupAddressValueStrategyHelper[] m_providers;

			public Domain Floor { get; }
			public int Index { get; }

			public List<int> UsedValues
			{
				set
				{
					foreach (var provider in m_providers)
						if (provider != null)
							provider.UsedValues = value;
				}
			}

			public FloorValueProvider(Domain floor, int index, StructureDescriptor descriptor)
			{
				Floor = floor;
				Index = index;
				m_descriptor = descriptor;
				// Entries of the default type stay null; the GetValue loops reach a provider only
				// after its type matched a defined one.
				m_providers = new IncrementalGroupAddressValueStrategyHelper[descriptor.MiddleGroupTypes.Length];
				for (int i = 0; i < m_providers.Length; i++)
				{
					var type = descriptor.MiddleGroupTypes[i];
					if (type == default(AddressType))
						continue;

					// Each middle group covers 256 addresses: floor index 1, middle 2 gives 2/2/0
					// to 2/2/255, which is 4608 to 4863.
					var s = ComposeAddress(index + 1, i, 0);
					var e = ComposeAddress(index + 1, i, 0xff);
					m_providers[i] = new IncrementalGroupAddressValueStrategyHelper(s, e, m_descriptor.GetAddressTypeSize(type)) { SortUsedValues = false };
				}
			}

			/// <summary>
			/// Gets any value in the supervision-free floor middle class
			/// </summary>
			/// <returns></returns>
			/// <exception cref="NoMoreGroupAddressException">When there is no more free GA in the floor</exception>
			public int GetValue()
			{
				// Only Others middle groups are tried, in order; a full one moves on to the next.
				for (int i = 0; i < m_descriptor.MiddleGroupTypes.Length; i++)
				{
					if (m_descriptor.MiddleGroupTypes[i] == AddressType.Others &&
						!m_providers[i].IsDepleted)
					{
						try
						{
							return m_providers[i].GetValue();
						}
						catch (NoMoreGroupAddressException) { continue; }
					}
				}

				throw new NoMoreGroupAddressException();
			}

			/// <summary>
			/// Finds free GA in already assigned groups, and return new values in other groups
			/// </summary>
			/// <exception cref="NoMoreGroupAddressException">When there is no more free GA in the floor</exception>
			public int GetValue(AddressBlock block, IEnumerable<GroupAddressDatapoint> datapoints)
			{
				// Gets the datapoint having its widget
				var widgetDatapoints = block.Reference.WidgetGroup.Def.Types.First(wgt => wgt.Type == block.Reference.WidgetType)
					.Datapoints;

				IEnumerable<GroupAddressDatapoint> gaDatapoints;
				if(block.Reference.Item is BusFunction func)
				{
					gaDatapoints = datapoints.Where(dp => dp.Function.Id == func.Id);
				}
				else
				{
					var funcs = ((BusDevice)block.Reference.Item).GetFunctions();
					gaDatapoints = datapoints.Where(dp => funcs.Any(f => f.Id == dp.Function.Id));
				}

				var gaDatapoint = widgetDatapoints.FirstOrDefault(wgtdp => gaDatapoints.Any(dp =>
					(wgtdp.ChannelId == null || dp.Function.Channel.Id == wgtdp.ChannelId) &&
					dp.Datapoint.Id == wgtdp.Datapoint.Id));

				// No widget datapoint matches these datapoints, so they get an Others address
				// instead of a block slot.
				if (gaDatapoint == null)
					return GetValue();

				// The widget datapoint's SupervisionId is its offset inside the block and must
				// parse as an integer.
				var sup = int.Parse(gaDatapoint.WidgetDatapoint.SupervisionId);

				// An existing block fixes the slot address. Lighting block 2 with offset 3 is
				// local address 2 * 5 + 3 = 13. A taken slot throws, so the caller uses the
				// overflow range.
				if (block.BlockIndex != -1)
				{
					// Block is already defined, try the increment into it
					int localAdd = block.BlockIndex * m_descriptor.GetAddressTypeSize(block.Type) + sup;
					int blockAdd = ComposeAddress(Index + 1, block.MiddleAddress, localAdd);
					if (!m_providers[block.MiddleAddress].UsedValues.Contains(blockAdd))
						return blockAdd;
					else
						throw new NoMoreGroupAddressException();
				}

				// We need to find the block place
				// Getting to here means that no match has been done, so we couldn't found references with same type

				for (int i = 0; i < m_descriptor.MiddleGroupTypes.Length; i++)
				{
					if (m_descriptor.MiddleGroupTypes[i] == block.Type && !m_providers[i].IsDepleted)
					{
						try
						{
							// The helper returns the block's first address. Caching MiddleAddress
							// and BlockIndex sends later datapoints of this block to the same
							// block; 2/0/10 for Lighting gives BlockIndex 2 and, with offset 3,
							// 2/0/13.
							var add = m_providers[i].GetValue();

							//Caching info
							block.MiddleAddress = i;
							var parts = ParseGroupAddress(add);
							block.BlockIndex = parts.Address / m_descriptor.GetAddressTypeSize(block.Type);

							// Add is also updated because of too close addresses
							return add + sup;
						}
						catch (NoMoreGroupAddressException) { continue; }
					}
				}

				throw new NoMoreGroupAddressException();
			}

			public static int ComposeAddress(int main, int middle, int address)
			{
				return (main << 11) + (middle << 8) + address;
			}
		}
	}
}
