using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Design
{
	/// <summary>
	/// Allows automated composition of a panel : it inspects power devices and bus functions
	/// from panel and its building, performs connections and add new bus units if necessary.
	/// </summary>
	public class PanelBuilder
	{
		/// <summary>
		/// Panel.
		/// </summary>
		public Domain Panel { get; }

		/// <summary>
		/// Composition preferences.
		/// </summary>
		public PanelBuilderPreferences Preferences { get; }

		/// <summary>
		/// Device created during last composition.
		/// </summary>
		public IEnumerable<BusDevice> CreatedDevices => m_createdDevices;

		/// <summary>
		/// <see cref="PowerDevice"/>s with a type included in this are not connected by composition.
		/// "feller-interface-app" is excluded by default.
		/// </summary>
		public IEnumerable<string> ExcludedPowerDeviceTypes { get; set; } =
			new[] { "feller-interface-app" };

		/// <summary>
		/// <see cref="CatalogProduct"/>s whose reference is included in this are not added by composition.
		/// </summary>
		public IEnumerable<string> ExcludedCatalogProducts { get; set; } = Enumerable.Empty<string>();

		private IList<BusDevice> m_createdDevices;
		
		private PowerDeviceComparer m_powerDeviceComparer;
		private Line m_defaultLine;
		private CBusNetwork m_defaultCBusNetwork;

		/// <summary>
		/// Represents a <see cref="PowerDevice"/> that can be connected.
		/// </summary>
		private class ConnectablePowerDevice
		{
			/// <summary>
			/// Null for spares, see <see cref="PanelBuilderPreferences.Spares"/>
			/// </summary>
			public PowerDevice PowerDevice {  get; }

			/// <summary>
			/// Type as got from <see cref="PowerDesigner.GetPowerDeviceType(PowerDevice)"/>.
			/// </summary>
			public string PowerDeviceType { get; }

			/// <summary>
			/// <see cref="PowerDeviceType"/> but with blind and shutter assimilated.
			/// This is used to group devices with same type into <see cref="BusDevice"/>s.
			/// </summary>
			public string GroupingPowerDeviceType { get; }

			/// <summary>
			/// Type as Peldenor semantic yet it might be null if <see cref="PowerDevice"/> design is not complete,
			/// in that case <see cref="PowerDeviceType"/> equals null as well. When not null, <see cref="PowerDeviceType"/>
			/// equals semantic with 'dimmer' group name changed.
			/// </summary>
			public string Semantic { get; }
			
			/// <summary>
			/// True for spares, see <see cref="PanelBuilderPreferences.Spares"/>.
			/// </summary>
			public bool IsSpare => PowerDevice == null;

			/// <summary>
			/// Semantic is read through a null-conditional so a power device without a preset still
			/// gets a type and a null semantic.
			/// </summary>
			public ConnectablePowerDevice(PowerDevice pow)
				: this(PowerDesigner.GetPowerDeviceType(pow), pow.Preset?.Semantic)
			{
				PowerDevice = pow;
			}

			/// <summary>
			/// Used directly for spares, which carry a type but no power device.
			/// </summary>
			public ConnectablePowerDevice(string type, string semantic)
			{
				PowerDeviceType = type;
				// Shutters are grouped with blinds so both share the same bus devices and spare
				// counts.
				GroupingPowerDeviceType = PowerDeviceType?.Replace("shutter", "blind");
				Semantic = semantic;
			}
		}

		/// <summary>
		/// Represents a <see cref="BusFunction"/> that can be connected to.
		/// </summary>
		private class ConnectableBusFunction
		{
			/// <summary>
			/// Connectable <see cref="BusFunction"/>.
			/// </summary>
			public BusFunction BusFunction { get; }

			/// <summary>
			/// Null if <see cref="BusFunction"/> is not connectable.
			/// </summary>
			public IEnumerable<string> ConnectablePowerDevices {  get; }

			public ConnectableBusFunction(BusFunction func)
			{
				BusFunction = func;
				ConnectablePowerDevices = PowerDesigner.GetConnectablePowerDevices(func);
			}

			/// <summary>
			/// Equality is by bus function id so List.Remove in composition drops the matching
			/// entry even when it is a different wrapper instance.
			/// </summary>
			public override bool Equals(object obj)
			{
				ConnectableBusFunction func;
				return obj != null && (func = obj as ConnectableBusFunction).BusFunction.Id == BusFunction.Id;
			}

			public override int GetHashCode()
			{
				return BusFunction.Id.GetHashCode();
			}
		}

		/// <summary>
		/// Comparer used to sort <see cref="PowerDevice"/> by location (building then floor) and alphabetically
		/// (<see cref="PowerDevice.Name"/>).
		/// </summary>
		private class PowerDeviceComparer : IComparer<PowerDevice>
		{
			private IDictionary<int, int> m_domains;

			/// <summary>
			/// Numbers every domain depth-first: buildings and their direct children follow their
			/// stored order, deeper levels are sorted by name. Example: building A(1), floor F1(2),
			/// room R(3), floor F2(4).
			/// </summary>
			public PowerDeviceComparer(Installation inst)
			{
				m_domains = new Dictionary<int, int>();
				int order = 0;
				OrderDomains(ref order, inst.GetBuildings(), false);
			}

			private void OrderDomains(ref int order, IEnumerable<Domain> domains, bool byName)
			{
				IOrderedEnumerable<Domain> ordered = byName ?
					domains.OrderBy(d => d.Name) : domains.OrderBy(d => d.Order);

				foreach (Domain dom in ordered)
				{
					++order;
					m_domains.Add(dom.Id, order);
					OrderDomains(ref order, dom.GetChildren(), dom.DomainType != DomainType.Building);
				}
			}

			/// <summary>
			/// Devices whose domain was not numbered here throw on lookup; ties in location fall
			/// back to name.
			/// </summary>
			public int Compare(PowerDevice x, PowerDevice y)
			{
				int compare = m_domains[x.DomainId] - m_domains[y.DomainId];
				return compare == 0 ? x.Name.CompareTo(y.Name) : compare;
			}
		}

		/// <summary>
		/// Constructs a composer for a specified panel.
		/// </summary>
		/// <param name="panel">Panel.</param>
		/// <param name="preferences">Preferences.</param>
		/// <exception cref="ArgumentNullException"/>
		public PanelBuilder(Domain panel, PanelBuilderPreferences preferences)
		{
			Panel = panel ?? throw new ArgumentNullException(nameof(panel));
			Preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));

			m_createdDevices = new List<BusDevice>();
		}

		/// <summary>
		/// Performs composition for the specified panel using specified power device.
		/// Devices in other buildings than panel's are not considered.<br/>
		/// On return, <see cref="CreatedDevices"/> holds bus devices created by the composition.
		/// </summary>
		/// <param name="powerDevices">Grid's power devices.</param>
		/// <param name="cancel">The token to monitor for cancellation requests.</param>
		/// <param name="progress">Allows to track creation of new devices and connections, can be null.</param>
		public void Compose(IEnumerable<PowerDevice> powerDevices, CancellationToken cancel,
			IPanelCompositionProgress progress = null)
		{
			// Only devices from this run are reported, so repeated calls start fresh.
			m_createdDevices.Clear();
			
			// creation of comparer put off to save computations when checking non-connected
			// functions while powerDevices may have been modified after constructor call
			m_powerDeviceComparer = new PowerDeviceComparer(Panel.Installation);

			Dictionary<string, int> currentPowerDeviceTypesCounts = new Dictionary<string, int>();

			List<ConnectableBusFunction> busFunctions = new List<ConnectableBusFunction>();

			foreach (BusFunction f in Panel.GetBusDevices()
				.SelectMany(dev => dev.GetConfigurableFunctions())
				.Where(f => f.Channel.ShowInPanel))
			{
				if (f.IsConnected)
				{
					// Counting existing connections by type is needed only to size spares, so it
					// is skipped when no spare percentages are set.
					if (Preferences.Spares.Count > 0)
					{
						string type = new ConnectablePowerDevice((PowerDevice)f.GetConnectedFunctions().First()).GroupingPowerDeviceType;
						if(type != null)
						{
							currentPowerDeviceTypesCounts.TryGetValue(type, out int count);
							currentPowerDeviceTypesCounts[type] = count+1;
						}
					}
				}
				else
				{
					var connect = new ConnectableBusFunction(f);
					// Functions with no list of connectable power devices can never be targeted
					// and are left out.
					if (connect.ConnectablePowerDevices != null)
						busFunctions.Add(connect);
				}

				cancel.ThrowIfCancellationRequested();
			}

			// order by id so composition always begin with the bottom but devices adding
			// mangle with ids
			busFunctions.Sort((f1, f2) => f1.BusFunction.Id - f2.BusFunction.Id);

			IEnumerable<ConnectablePowerDevice> powerDevs = powerDevices
				.Select(p => new ConnectablePowerDevice(p))
				.Where(p => p.PowerDeviceType != null && !ExcludedPowerDeviceTypes.Contains(p.PowerDeviceType));

			// Spares are sized per grouping type, so blinds and shutters share one percentage
			// lookup keyed by the group key.
			foreach(var group in powerDevs.GroupBy(pow => pow.GroupingPowerDeviceType))
			{
				// Spares are appended after real devices so real loads get channels first.
				var spares = GetSpares(group.Key, group.First().Semantic,
					currentPowerDeviceTypesCounts, group.Count());

				List<ConnectablePowerDevice> powerDevsToConnect = group.OrderBy(pow => pow.PowerDevice, m_powerDeviceComparer)
					.Concat(spares).ToList();
				// Remaining count steers product choice towards one whose channel count best fits
				// what is left.
				int toConnect = powerDevsToConnect.Count;

				foreach (ConnectablePowerDevice pow in powerDevsToConnect)
				{
					ConnectableBusFunction func = FindMatchingBusFunction(pow, busFunctions);

					// if nothing matches then bus function device has to be created from product catalog,
					// use a null function to denote this case
					if (func == null)
					{
						BusDevice dev = CreateBusDevice(pow, toConnect);

						// unable to create product (no library or not enough pairs)
						if (dev == null)
							break;

						m_createdDevices.Add(dev);
						if (progress != null)
							progress.ReportCreatedDevice(dev);

						// once over, new functions can receive connections
						IEnumerable<ConnectableBusFunction> funcs = GetFreeConnectableFunctions(dev);
						busFunctions.AddRange(funcs);
						// Searches only the new device's functions so the load lands on the device
						// just made for it.
						func = FindMatchingBusFunction(pow, funcs);
					}

					Connect(pow, func, progress);
					--toConnect;
					// Removed after use so a channel is never connected twice.
					busFunctions.Remove(func);

					cancel.ThrowIfCancellationRequested();
				}
			}
		}

		/// <summary>
		/// Gets channels that are visible in panel's topology, do not have a connected <see cref="PowerDevice"/>
		/// and that allow to connect at least one.
		/// </summary>
		/// <param name="dev">Device, cannot be null.</param>
		/// <returns>Channels that can be connected.</returns>
		private static IEnumerable<ConnectableBusFunction> GetFreeConnectableFunctions(BusDevice dev)
		{
			return dev.GetConfigurableFunctions()
				.Where(f => f.Channel.ShowInPanel && !f.IsConnected)
				.Select(f => new ConnectableBusFunction(f))
				.Where(f => f.ConnectablePowerDevices != null);
		}

		/// <summary>
		/// Creates as many 'spare' <see cref="ConnectablePowerDevice"/> as <see cref="PanelBuilderPreferences.Spares"/>
		/// percentage value for specified type tell in consideration of already present <see cref="PowerDevice"/>s.
		/// </summary>
		/// <param name="type">Powder device's type for which spares should be created (<see cref="PowerDeviceType"/>).</param>
		/// <param name="semantic">Powder device's semantic for which spares should be created
		/// (<see cref="ConnectablePowerDevice.Semantic"/>).</param>
		/// <param name="currentPowerDeviceTypesCounts">Holds counts of <see cref="PowerDevice"/> by <see cref="PowerDeviceType"/>
		/// that are present at call time.</param>
		/// <param name="addedPowerDeviceTypeCount">Count of <see cref="PowerDevice"/> with specified type that are
		/// added during composition.</param>
		/// <returns>List that might contain no element.</returns>
		private IEnumerable<ConnectablePowerDevice> GetSpares(string type, string semantic,
			IDictionary<string, int> currentPowerDeviceTypesCounts, int addedPowerDeviceTypeCount)
		{
			// Spare count is the ceiling of existing plus added devices times percentage. Example:
			// 7 devices at 20 percent gives ceil(1.4) = 2 spares.
			List<ConnectablePowerDevice> spares = new List<ConnectablePowerDevice>();

			currentPowerDeviceTypesCounts.TryGetValue(type, out int count);
			count += addedPowerDeviceTypeCount;


			if(Preferences.Spares.TryGetValue(type, out int percentage))
			{
				int spareCount = (int)Math.Ceiling(count * percentage / 100.0);
				for (int i = 0; i < spareCount; ++i)
					spares.Add(new ConnectablePowerDevice(type, semantic));
			}

			return spares;
		}

		/// <summary>
		/// Gets the first <see cref="ConnectableBusFunction"/> that can be connected to specified power device.
		/// </summary>
		/// <param name="pow">Power device, cannot be null.</param>
		/// <param name="functions">Connectable bus functions to search in.</param>
		/// <returns>Bus function, can be null.</returns>
		private ConnectableBusFunction FindMatchingBusFunction(ConnectablePowerDevice pow,
			IEnumerable<ConnectableBusFunction> functions)
		{
			// Spares may use locked devices because they create no connection; real loads skip
			// functions of locked devices.
			return functions.FirstOrDefault(f => (pow.IsSpare ||
				!Preferences.LockedDevices.Contains(f.BusFunction.DeviceId)) &&
				PowerDesigner.IsConnectable(pow.PowerDeviceType, f.ConnectablePowerDevices));
		}

		/// <summary>
		/// Tries to create a <see cref="BusDevice"/> from catalog that can host specified
		/// <see cref="PowerDevice"/>.
		/// </summary>
		/// <param name="pow">Power device, cannot be null.</param>
		/// <param name="toConnect">Number of power device remaining to connect.</param>
		/// <returns>A bus device, or null if none creatable is found.</returns>
		private BusDevice CreateBusDevice(ConnectablePowerDevice pow, int toConnect)
		{
			// iterate over catalog
			List<Tuple<CatalogProduct, int>> busDeviceCreators = new List<Tuple<CatalogProduct, int>>();
			// Only DIN products not excluded are candidates; each is scored by how many of its
			// channels accept this load type.
			foreach (CatalogProduct prod in LibraryManager.CatalogWithoutDeprecated
				.Where(p => p.Mounting == Mounting.DIN && !ExcludedCatalogProducts.Contains(p.Id)))
			{
				int channelCount = prod.Channels.Count(c => PowerDesigner.IsConnectable(pow.PowerDeviceType,
					PowerDesigner.GetConnectablePowerDevices(c)));
				if (channelCount > 0)
					busDeviceCreators.Add(new Tuple<CatalogProduct, int>(prod, channelCount));
			}

			// select creator according to manufacturer preferences
			busDeviceCreators.Sort((prod1, prod2) =>
			{
				bool prod1Preffered = prod1.Item1.References.Any(r => Preferences.Manufacturers.Any(m => r.Manufacturer == m));
				bool prod2Preffered = prod2.Item1.References.Any(r => Preferences.Manufacturers.Any(m => r.Manufacturer == m));
				// if one channel is preferred .. this one comes first
				if (prod1Preffered != prod2Preffered)
					return prod1Preffered ? -1 : 1;

				bool prod1_can_create = prod1.Item2 >= toConnect;
				bool prod2_can_create = prod2.Item2 >= toConnect;
				// same test but if none can create, the one that can (we take the nearest count)
				// or lower would be preffered
				if(prod1_can_create != prod2_can_create)
					return prod1_can_create ? -1 : 1;

				// both equals => we need to place it later
				return Math.Abs(toConnect - prod1.Item2) - Math.Abs(toConnect - prod2.Item2);
			});

			CatalogProduct prod = busDeviceCreators.FirstOrDefault()?.Item1;
			if (prod != null)
			{
				// Throws if the product has no template reference.
				string model = prod.References.First(r => r.IsTemplate).Model;
				BusDevice device;
				switch (prod.BusType)
				{
					case BusType.SMode:
						// The first line and network are cached so later devices in the same run
						// share them; these throw when the installation has none.
						m_defaultLine = m_defaultLine ?? Panel.Installation.GetLines().First();
						device = DomainDesigner.CreateKnxDevice(Panel, prod, model, m_defaultLine, 1, 0);
						break;
					case BusType.Modbus:
						device = DomainDesigner.CreateModbusDevice(Panel, prod, model);
						break;
					case BusType.CBus:
						m_defaultCBusNetwork = m_defaultCBusNetwork ?? Panel.Installation.GetCBusNetworks().First();
						device = DomainDesigner.CreateCBusDevice(Panel, prod, model, m_defaultCBusNetwork, null);
						break;
					default:
						device = DomainDesigner.CreateBusDevice(Panel, prod, model);
						break;
				}
				ApplyToBusDevice(pow, device);

				return device;
			}

			return null;
		}

		/// <summary>
		/// Sets presets that might be needed.
		/// </summary>
		/// <param name="pow"></param>
		/// <param name="dev"></param>
		private static void ApplyToBusDevice(ConnectablePowerDevice pow, BusDevice dev)
		{
			// Applies the preset whose semantic matches the load, so the new device's channels
			// suit it; no match leaves the device unchanged.
			if (pow.Semantic != null)
			{
				ProductPreset preset = dev.Product.Presets.FirstOrDefault(p => p.Semantic == pow.Semantic);
				if (preset != null)
					BusDeviceDesigner.ApplyPreset(dev, preset);
			}
		}

		/// <summary>
		/// Creates a <see cref="PanelConnector"/> between <see cref="PowerDevice"/> and <see cref="BusFunction"/>
		/// that must be connectable.
		/// </summary>
		/// <param name="pow">Power device.</param>
		/// <param name="func">Bus function.</param>
		/// <param name="progress">Allows to track creation of new connections, can be null.</param>
		private void Connect(ConnectablePowerDevice pow, ConnectableBusFunction func,
			IPanelCompositionProgress progress = null)
		{
			// can happen when a connectable power device is found a for function with no connectable power devices
			if (pow.IsSpare)
				return;

			// Panel assignment, function setup and both connections commit or roll back together.
			Db.BeginTrans();
			try
			{
				PowerDesigner.SetPanel(pow.PowerDevice, Panel);
				PowerDesigner.ApplyToBusFunction(pow.PowerDevice, func.BusFunction);

				PanelConnector connector = PanelDesigner.CreatePanelConnector(Panel);
				PanelDesigner.CreateConnection(connector, pow.PowerDevice);
				PanelDesigner.CreateConnection(connector, func.BusFunction);
				Db.CommitTrans();

				// Reported only after commit, so listeners never see a rolled-back connection.
				progress?.ReportCreatedConnection(pow.PowerDevice, func.BusFunction);
			}
			catch (Exception)
			{
				Db.RollbackTrans();
				throw;
			}
		}
	}
}
