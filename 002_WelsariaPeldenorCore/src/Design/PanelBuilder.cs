/*
 * Assigns power devices to bus functions of one panel domain. It reuses free functions already on
 * the panel and adds catalog hardware where needed. Compose wraps and filters the input, appends
 * spare placeholders, then runs three passes in order: a non-creating match against free
 * functions, an Optimus pass that fills channels on existing or new Optimus masters and
 * extensions, and a final matching pass that may create standard DIN devices. Each pass returns
 * the devices it could not place, and the next pass takes those. Each real connection is written
 * by Connect in its own database transaction, and every created device is added to CreatedDevices
 * and reported to the optional progress sink.
 */
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// The default line and C-Bus network caches persist across Compose calls on one instance,
    /// while the created-device list and the comparer are replaced per call.
    /// </summary>
    public class PanelBuilder
    {
        /// <summary>
        /// Collects the standard devices, Optimus masters and extensions created during the latest
        /// Compose that had work to do.
        /// </summary>
        private readonly IList<BusDevice> m_createdDevices;

        /// <summary>
        /// Assigned in Compose before either pass sorts, and used by both passes to order devices
        /// within a group.
        /// </summary>
        private PowerDeviceComparer m_powerDeviceComparer;

        /// <summary>
        /// Set to the installation's first line the first time an S-Mode device or Optimus master
        /// is created, then reused for later creations by this instance.
        /// </summary>
        private Line m_defaultLine;
        /// <summary>
        /// Set to the installation's first C-Bus network on the first C-Bus creation, then reused.
        /// </summary>
        private CBusNetwork m_defaultCBusNetwork;

        /// <summary>
        /// Looked up once per builder. A null product means no new master or extension of that kind
        /// can be created, so ComposePowerDeviceType then only uses hardware already on the panel.
        /// </summary>
        private readonly CatalogProduct m_optimusMasterSwitchProduct = OptimusMaster.FindProduct(OptimusMasterType.Switch);
        private readonly CatalogProduct m_optimusExtensionSwitchProduct = OptimusExtension.FindProduct(OptimusExtensionType.Switch);
        private readonly CatalogProduct m_optimusMasterDimProduct = OptimusMaster.FindProduct(OptimusMasterType.Dim);
        private readonly CatalogProduct m_optimusExtensionDimProduct = OptimusExtension.FindProduct(OptimusExtensionType.Dim);

        public Domain Panel
        { get; }

        public PanelBuilderPreferences Preferences
        { get; }

        /// <summary>
        /// Returns the list itself, so it reflects the latest Compose.
        /// </summary>
        public IEnumerable<BusDevice> CreatedDevices => m_createdDevices;

        /// <summary>
        /// Compared against the raw power device type, not the grouping type, before any matching.
        /// </summary>
        public IEnumerable<string> ExcludedPowerDeviceTypes
        { get; set; } = new[] { "feller-interface-app" };

        /// <summary>
        /// Matched against catalog product ids when a new standard device is picked; Optimus
        /// products are left out by a separate check.
        /// </summary>
        public IEnumerable<string> ExcludedCatalogProducts
        { get; set; } = Enumerable.Empty<string>();

        public PanelBuilder(Domain panel, PanelBuilderPreferences preferences)
        {
            Panel = panel ?? throw new ArgumentNullException(nameof(panel));
            Preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            m_createdDevices = new List<BusDevice>();
        }

        /// <summary>
        /// Throws OperationCanceledException at any cancellation check. Connections made before
        /// that point stay, since each Connect commits its own transaction.
        /// </summary>
        public void Compose(IEnumerable<PowerDevice> powerDevices, CancellationToken cancel, IPanelCompositionProgress progress = null)
        {
            // Devices whose type is null or excluded are dropped here and never appear in any
            // remaining list.
            var connectablePowerDevices = powerDevices.Select(p => new ConnectablePowerDevice(p))
                                                      .Where(p => p.PowerDeviceType != null && !ExcludedPowerDeviceTypes.Contains(p.PowerDeviceType))
                                                      .ToList();
            // With nothing to place, the method returns before clearing CreatedDevices, so the
            // previous call's list is kept.
            if (connectablePowerDevices.Count == 0)
            {
                return;
            }

            m_createdDevices.Clear();
            // Built on each call, so domains added since an earlier call are numbered too.
            m_powerDeviceComparer = new PowerDeviceComparer(Panel.Installation);

            // Keyed by grouping type. It counts devices already connected on the panel, so spare
            // percentages apply to existing plus new devices.
            var connectedPowerDeviceTypeCounts = new Dictionary<string, int>();
            var freeBusFunctions = new List<ConnectableBusFunction>();
            // Optimus masters and extensions are left out here because ComposeOptimus handles
            // their channels through its own usage tracking.
            var panelFunctions = Panel.GetBusDevices(default(BusType))
                                      .Where(a => !OptimusDesigner.IsOptimusMaster(a) && !OptimusDesigner.IsOptimusExtension(a))
                                      .SelectMany(dev => dev.GetConfigurableFunctions())
                                      .Where(a => a.Channel.ShowInPanel);

            foreach (var func in panelFunctions)
            {
                // Free functions whose connectable type list is null are ignored.
                if (!func.IsConnected)
                {
                    var connectableFunc = new ConnectableBusFunction(func);
                    if (connectableFunc.ConnectablePowerDeviceTypes != null)
                    {
                        freeBusFunctions.Add(connectableFunc);
                    }
                }
                else if (Preferences.Spares.Count > 0)
                {
                    // Only counted when spare preferences exist, because the counts feed GetSpares
                    // alone. Only the first connected function is read, and it is cast to
                    // PowerDevice.
                    var connectedPowerDevice = (PowerDevice)func.GetConnectedFunctions().First();
                    var powerDeviceType = new ConnectablePowerDevice(connectedPowerDevice).GroupingPowerDeviceType;
                    if (powerDeviceType != null)
                    {
                        // TryGetValue leaves count at 0 for a new key, so the first device stores
                        // 1.
                        connectedPowerDeviceTypeCounts.TryGetValue(powerDeviceType, out var count);
                        connectedPowerDeviceTypeCounts[powerDeviceType] = count + 1;
                    }
                }

                cancel.ThrowIfCancellationRequested();
            }

            // Sorting by id makes FindMatchingBusFunction take the lowest-id compatible function
            // first. Functions of devices created later are appended after these.
            freeBusFunctions.Sort((f1, f2) => f1.BusFunction.Id - f2.BusFunction.Id);

            // add spares per power device group
            foreach (var group in connectablePowerDevices.GroupBy(pow => pow.GroupingPowerDeviceType))
            {
                // GroupBy buffers the whole list when enumeration starts, so appending spares to
                // the same list inside this loop does not change the groups. The semantic of the
                // group's first device becomes the semantic of all its spares.
                var spares = GetSpares(group.Key, group.First().PowerDevice?.Preset?.Semantic, connectedPowerDeviceTypeCounts, group.Count());
                connectablePowerDevices.AddRange(spares);
            }

            // The first pass uses only existing free functions. Devices it leaves go to Optimus,
            // and only what Optimus cannot take leads to new standard devices in the third pass,
            // which reuses the same free list.
            var remainingPowerDevices = ComposeNonOptimus(connectablePowerDevices, freeBusFunctions, false, cancel, progress);
            if (remainingPowerDevices.Count > 0)
            {
                remainingPowerDevices = ComposeOptimus(remainingPowerDevices, cancel, progress);
                if (remainingPowerDevices.Count > 0)
                {
                    ComposeNonOptimus(remainingPowerDevices, freeBusFunctions, true, cancel, progress);
                }
            }
        }

        /// <summary>
        /// Places devices group by group in comparer order, each on the first compatible free
        /// function. With createDevices set, a new standard device is created when nothing fits.
        /// freeBusFunctions is changed in place, and the devices left unplaced are returned.
        /// </summary>
        private IReadOnlyCollection<ConnectablePowerDevice> ComposeNonOptimus(IEnumerable<ConnectablePowerDevice> connectablePowerDevices, List<ConnectableBusFunction> freeBusFunctions, bool createDevices, CancellationToken cancel, IPanelCompositionProgress progress = null)
        {
            // A copy, so removals in the loop do not touch the caller's sequence. GroupBy below
            // buffers this list before any removal happens.
            var remainingPowerDevices = new List<ConnectablePowerDevice>(connectablePowerDevices);

            foreach (var group in remainingPowerDevices.GroupBy(pow => pow.GroupingPowerDeviceType))
            {
                // Real devices come first by domain order and name, spares last, so spares only
                // get functions the real devices left over.
                var groupPowerDevices = group.OrderBy(a => a, m_powerDeviceComparer).ToList();
                // Count still to place in this group; CreateStandardBusDevice uses it to favour a
                // product with enough channels.
                var toConnect = groupPowerDevices.Count;
                foreach (var pow in groupPowerDevices)
                {
                    var func = FindMatchingBusFunction(pow, freeBusFunctions);
                    if (func == null)
                    {
                        if (!createDevices)
                        {
                            // Stops the whole group at its first unmatched device; that device and
                            // all later ones in the group stay in the returned list.
                            break;
                        }

                        var dev = CreateStandardBusDevice(pow, toConnect);
                        if (dev == null)
                        {
                            // No catalog product can take this type, so the rest of the group
                            // stays unplaced.
                            break;
                        }

                        m_createdDevices.Add(dev);
                        progress?.ReportCreatedDevice(dev);

                        // GetFreeConnectableFunctions is a deferred query: AddRange runs it once
                        // and FindMatchingBusFunction runs it again, making new wrappers for the
                        // same functions. The Remove below still finds the listed entry because
                        // equality is by function id.
                        var newFunctions = GetFreeConnectableFunctions(dev);
                        freeBusFunctions.AddRange(newFunctions);
                        func = FindMatchingBusFunction(pow, newFunctions);
                    }

                    // Spares reach this call too; Connect does nothing for them, but their
                    // function is still removed from the free list, which reserves it.
                    Connect(pow, func.BusFunction, progress);
                    remainingPowerDevices.Remove(pow);
                    // Each placement lowers the target, so a device created later in the group is
                    // sized for what is left. Example: with 5 to place and 2 matched to free
                    // functions, a new device is sized for 3.
                    toConnect--;
                    freeBusFunctions.Remove(func);

                    cancel.ThrowIfCancellationRequested();
                }
            }

            return remainingPowerDevices;
        }

        /// <summary>
        /// Fills channels on Optimus masters and extensions for switch, blind and dim devices. It
        /// creates extensions, then masters, when existing ones are full and enough devices remain.
        /// Devices of other kinds pass through unchanged into the returned list.
        /// </summary>
        private IReadOnlyCollection<ConnectablePowerDevice> ComposeOptimus(IEnumerable<ConnectablePowerDevice> connectablePowerDevices, CancellationToken cancel, IPanelCompositionProgress progress = null)
        {
            var remainingPowerDevices = connectablePowerDevices.ToList();

            // analyse powerdevice groups
            var optimusPowerDevices = remainingPowerDevices.Where(a => IsOptimusPowerDevice(a)).ToList();
            var switchingPowerDevices = new List<ConnectablePowerDevice>();
            var blindPowerDevices = new List<ConnectablePowerDevice>();
            var dimPowerDevices = new List<ConnectablePowerDevice>();
            // Each device goes to the first list it qualifies for: switch, then blind, then dim.
            foreach (var pd in optimusPowerDevices)
            {
                if (IsSwitchPowerDevice(pd))
                {
                    switchingPowerDevices.Add(pd);
                }
                else if (IsBlindPowerDevice(pd))
                {
                    blindPowerDevices.Add(pd);
                }
                else if (IsDimPowerDevice(pd))
                {
                    dimPowerDevices.Add(pd);
                }
            }

            // Existing masters are read from the panel's S-Mode devices, and each wrapper marks
            // its already connected channels as used.
            var masters = (from d in Panel.GetBusDevices(BusType.SMode)
                           where OptimusDesigner.IsOptimusMaster(d)
                           select OptimusMaster.Create(d)).ToList();

            // Reads and changes the enclosing masters and remainingPowerDevices lists.
            // standardDeviceUsageThreshold is the count of remaining devices at or below which no
            // new Optimus hardware is created for this kind.
            void ComposePowerDeviceType(List<ConnectablePowerDevice> powerDevices, Func<ConnectablePowerDevice, string> getChannelFunction, OptimusMasterType masterType, OptimusExtensionType extType,
                                        int standardDeviceUsageThreshold,
                                        CatalogProduct masterProduct, CatalogProduct extProduct)
            {
                powerDevices.Sort(m_powerDeviceComparer);
                foreach (var pow in powerDevices)
                {
                    OptimusMaster master = null;
                    var chType = getChannelFunction(pow);

                    BusFunction func = null;
                    // Masters are tried in list order. A master's own channels are used only if
                    // its type matches; its extensions of the wanted type are tried whatever the
                    // master's own type.
                    foreach (var m in masters)
                    {
                        if (m.Type == masterType)
                        {
                            func = m.ActivateFreeFunction(chType);
                        }
                        if (func == null)
                        {
                            foreach (var ext in m.Extensions.Where(a => a?.Type == extType))
                            {
                                func = ext.ActivateFreeFunction(chType);
                                if (func != null)
                                {
                                    break;
                                }
                            }
                        }
                        if (func != null)
                        {
                            master = m;
                            break;
                        }
                    }

                    if (func == null)
                    {
                        // remainingPowerDevices holds non-Optimus devices and the current one too.
                        // With threshold 2, creation stops once two or fewer devices of any kind
                        // are left, and the return ends this kind entirely, leaving them for the
                        // standard pass. With threshold 0 this never returns, since the current
                        // device is still counted.
                        if (remainingPowerDevices.Count <= standardDeviceUsageThreshold)
                        {
                            return;
                        }

                        OptimusDevice ext = null;

                        // create new extension
                        if (extProduct != null)
                        {
                            // A new extension goes into the first empty slot of the first master
                            // whose type accepts this extension type.
                            foreach (var o in masters.Where(a => a.IsSupportingExtentionType(extType)))
                            {
                                for (int i = 0; i < o.Extensions.Length; i++)
                                {
                                    if (o.Extensions[i] == null)
                                    {
                                        // The template reference supplies the model; First throws
                                        // if the product has none.
                                        var temp = extProduct.References.First(r => r.IsTemplate).Model;
                                        var extDev = DomainDesigner.CreateExtensionDevice(Panel, extProduct, temp, o.Device, o.ActivationProcessor);
                                        // Storing it in the slot makes it available to later
                                        // devices in this loop.
                                        o.Extensions[i] = new OptimusExtension(o.Master, extDev, extType);
                                        ext = o.Extensions[i];
                                        master = o;

                                        m_createdDevices.Add(extDev);
                                        progress?.ReportCreatedDevice(extDev);
                                        break;
                                    }
                                }
                                if (ext != null)
                                {
                                    break;
                                }
                            }
                        }

                        // create new master
                        if (ext == null && masterProduct != null)
                        {
                            // A new master starts with no connected channels, so
                            // ActivateFreeFunction below takes its first channel.
                            var temp = masterProduct.References.First(r => r.IsTemplate).Model;
                            m_defaultLine = m_defaultLine ?? Panel.Installation.GetLines().First();
                            var masterDev = DomainDesigner.CreateKnxDevice(Panel, masterProduct, temp, m_defaultLine, 1, 0);

                            var newMaster = new OptimusMaster(masterDev, masterType);
                            masters.Add(newMaster);
                            ext = newMaster;
                            master = newMaster;

                            m_createdDevices.Add(masterDev);
                            progress?.ReportCreatedDevice(masterDev);
                        }

                        // activate function on master or extension
                        func = ext?.ActivateFreeFunction(chType);
                    }

                    // func stays null when no product was available or a new device had no free
                    // slot; the device then remains in remainingPowerDevices.
                    if (func != null)
                    {
                        // Activation is computed and committed on the master's processor before
                        // Connect, which is handed the same processor.
                        master.ActivationProcessor.ComputeActivation(true);
                        master.ActivationProcessor.Commit();

                        Connect(pow, func, progress, master.ActivationProcessor);
                        remainingPowerDevices.Remove(pow);
                    }

                    cancel.ThrowIfCancellationRequested();
                }
            }

            // Dims are placed first, and blinds before switches. Blinds need aligned channel
            // pairs, so a switch already on channel 0 would take pair 0-1 out of use for blinds
            // and leave channel 1 for single-channel functions.
            ComposePowerDeviceType(dimPowerDevices, pow => "dim", OptimusMasterType.Dim, OptimusExtensionType.Dim, 0, m_optimusMasterDimProduct, m_optimusExtensionDimProduct);
            // Grouping folds shutter types into blind230V, so the raw type decides: one starting
            // with blind230V gets a blind channel, any other gets a shutter channel.
            ComposePowerDeviceType(blindPowerDevices, pd => pd.PowerDeviceType.StartsWith("blind230V") ? "blind" : "shutter", OptimusMasterType.Switch, OptimusExtensionType.Switch,
                                   2, m_optimusMasterSwitchProduct, m_optimusExtensionSwitchProduct);
            ComposePowerDeviceType(switchingPowerDevices, pd => "switch", OptimusMasterType.Switch, OptimusExtensionType.Switch,
                                   2, m_optimusMasterSwitchProduct, m_optimusExtensionSwitchProduct);

            // A final compute and commit on every master, including masters that gained no
            // function.
            foreach (var m in masters)
            {
                m.ActivationProcessor.ComputeActivation(true);
                m.ActivationProcessor.Commit();
            }


            return remainingPowerDevices;
        }

        private static bool IsSwitchPowerDevice(ConnectablePowerDevice powerDevice)
        {
            // Compares grouping types, so only types that fold to these two strings count as
            // switches.
            return powerDevice.GroupingPowerDeviceType == "switching10A" || powerDevice.GroupingPowerDeviceType == "switching16A";
        }

        private static bool IsBlindPowerDevice(ConnectablePowerDevice powerDevice)
        {
            return powerDevice.GroupingPowerDeviceType == "blind230V";
        }

        private static bool IsDimPowerDevice(ConnectablePowerDevice powerDevice)
        {
            // Unlike the other checks, this one uses the raw type.
            return OptimusDesigner.DimmingPowerDeviceTypes.Contains(powerDevice.PowerDeviceType);
        }

        private static bool IsOptimusPowerDevice(ConnectablePowerDevice powerDevice)
        {
            return IsSwitchPowerDevice(powerDevice) || IsBlindPowerDevice(powerDevice) || IsDimPowerDevice(powerDevice);
        }

        /// <summary>
        /// A deferred query: each enumeration reads the device again and builds new wrappers.
        /// </summary>
        private static IEnumerable<ConnectableBusFunction> GetFreeConnectableFunctions(BusDevice dev)
        {
            return dev.GetConfigurableFunctions()
                      .Where(f => f.Channel.ShowInPanel && !f.IsConnected)
                      .Select(f => new ConnectableBusFunction(f))
                      .Where(f => f.ConnectablePowerDeviceTypes != null);
        }

        /// <summary>
        /// Builds placeholder devices for one group, with no PowerDevice, sized by the group's
        /// existing plus new device count.
        /// </summary>
        private IReadOnlyCollection<ConnectablePowerDevice> GetSpares(string groupingType, string semantic, IDictionary<string, int> currentPowerDeviceTypesCounts, int addedPowerDeviceTypeCount)
        {
            var spares = new List<ConnectablePowerDevice>();

            currentPowerDeviceTypesCounts.TryGetValue(groupingType, out var count);
            count += addedPowerDeviceTypeCount;

            if (Preferences.Spares.TryGetValue(groupingType, out var percentage))
            {
                // Rounds up, so any positive percentage of a non-empty group gives at least one
                // spare. Example: 3 connected plus 4 new is 7, and at 20% that is 1.4, rounded up
                // to 2.
                var spareCount = (int)Math.Ceiling((double)count * percentage / 100d);
                for (int i = 0; i < spareCount; i++)
                {
                    spares.Add(new ConnectablePowerDevice(groupingType, semantic));
                }
            }

            return spares;
        }

        /// <summary>
        /// Takes the first function in enumeration order that accepts the type. Functions on locked
        /// devices are skipped for real devices but allowed for spares.
        /// </summary>
        private ConnectableBusFunction FindMatchingBusFunction(ConnectablePowerDevice pow, IEnumerable<ConnectableBusFunction> functions)
        {
            return functions.FirstOrDefault(f => (pow.IsSpare || !Preferences.LockedDevices.Contains(f.BusFunction.DeviceId))
                                                 && PowerDesigner.IsConnectable(pow.PowerDeviceType, f.ConnectablePowerDeviceTypes));
        }

        /// <summary>
        /// Picks and creates one catalog device for pow's type, applies a matching preset, and
        /// returns null when no product has a connectable channel.
        /// </summary>
        private BusDevice CreateStandardBusDevice(ConnectablePowerDevice pow, int toConnect)
        {
            var candidates = new List<Tuple<CatalogProduct, int>>();
            var products = LibraryManager.CatalogWithoutDeprecated.Where(p => p.Mounting == Mounting.DIN
                                                                             && !ExcludedCatalogProducts.Contains(p.Id)
                                                                             && !OptimusDesigner.IsOptimusMaster(p)
                                                                             && !OptimusDesigner.IsOptimusExtension(p));

            foreach (var product in products)
            {
                // Counts only the channels that can take this particular power device type.
                var channelCount = product.Channels.Count(c => PowerDesigner.IsConnectable(pow.PowerDeviceType, PowerDesigner.GetConnectablePowerDevices(c)));
                if (channelCount > 0)
                {
                    candidates.Add(new Tuple<CatalogProduct, int>(product, channelCount));
                }
            }

            // Ranking: preferred manufacturer first, then products with enough channels for
            // toConnect, then channel count nearest toConnect, then the sort-order attribute
            // ascending. Example: toConnect 5 and counts 4, 6 and 12 with equal preference: 6 and
            // 12 are sufficient and 6 is nearer, so it wins. With toConnect 20 none is sufficient
            // and 12 is nearest.
            candidates.Sort((prod1, prod2) =>
            {
                var preferred1 = prod1.Item1.References.Any(r => Preferences.Manufacturers.Any(m => r.Manufacturer == m));
                var preferred2 = prod2.Item1.References.Any(r => Preferences.Manufacturers.Any(m => r.Manufacturer == m));
                if (preferred1 != preferred2)
                {
                    return preferred1 ? -1 : 1;
                }

                var sufficient1 = prod1.Item2 >= toConnect;
                var sufficient2 = prod2.Item2 >= toConnect;
                if (sufficient1 != sufficient2)
                {
                    return sufficient1 ? -1 : 1;
                }

                if (prod1.Item2 != prod2.Item2)
                {
                    // Both counts are on the same side of toConnect here, so the smaller distance
                    // wins.
                    return Math.Abs(toConnect - prod1.Item2) - Math.Abs(toConnect - prod2.Item2);
                }

                // List.Sort is unstable, so products tied at every step may come in any order.
                return GetProductSortOrder(prod1.Item1) - GetProductSortOrder(prod2.Item1);
            });

            var selectedProduct = candidates.Select(a => a.Item1).FirstOrDefault();
            if (selectedProduct == null)
            {
                return null;
            }

            // The template reference supplies the model; First throws if the product has none.
            var model = selectedProduct.References.First(r => r.IsTemplate).Model;
            BusDevice dev;
            switch (selectedProduct.BusType)
            {
                case BusType.SMode:
                    // S-Mode devices go on the cached first line of the installation.
                    m_defaultLine = m_defaultLine ?? Panel.Installation.GetLines().First();
                    dev = DomainDesigner.CreateKnxDevice(Panel, selectedProduct, model, m_defaultLine, 1, 0);
                    break;
                case BusType.Modbus:
                    dev = DomainDesigner.CreateModbusDevice(Panel, selectedProduct, model, null);
                    break;
                case BusType.CBus:
                    // C-Bus devices go on the cached first network; First throws if the
                    // installation has none.
                    m_defaultCBusNetwork = m_defaultCBusNetwork ?? Panel.Installation.GetCBusNetworks().First();
                    dev = DomainDesigner.CreateCBusDevice(Panel, selectedProduct, model, m_defaultCBusNetwork, null);
                    break;
                default:
                    dev = DomainDesigner.CreateBusDevice(Panel, selectedProduct, model);
                    break;
            }

            // Runs after creation so the preset acts on the new device.
            ApplyToBusDevice(pow, dev);
            return dev;
        }

        /// <summary>
        /// Products without the attribute sort as 1; int.Parse throws on a value that is not an
        /// integer.
        /// </summary>
        private static int GetProductSortOrder(CatalogProduct product)
        {
            if (product.Attributes.TryGetValue("panel-builder-sort-order", out var sortOrder))
            {
                return int.Parse(sortOrder);
            }
            return 1;
        }

        /// <summary>
        /// Leaves the device unchanged when the power device has no semantic or the product has no
        /// preset with that semantic.
        /// </summary>
        private static void ApplyToBusDevice(ConnectablePowerDevice pow, BusDevice dev)
        {
            if (pow.Semantic != null)
            {
                var preset = dev.Product.Presets.FirstOrDefault(p => p.Semantic == pow.Semantic);
                if (preset != null)
                {
                    BusDeviceDesigner.ApplyPreset(dev, preset, null, true);
                }
            }
        }

        /// <summary>
        /// Spares return at once, with no database change and no progress report. For real devices,
        /// the panel assignment, the new connector and both connections happen in one transaction,
        /// so a failure in any step rolls all of them back.
        /// </summary>
        private void Connect(ConnectablePowerDevice pow, BusFunction func, IPanelCompositionProgress progress = null, ActivationProcessor proc = null)
        {
            if (pow.IsSpare)
            {
                return;
            }

            Model.DB.Db.BeginTrans();
            try
            {
                PowerDesigner.SetPanel(pow.PowerDevice, Panel);
                var connector = PanelDesigner.CreatePanelConnector(Panel);
                PanelDesigner.CreateConnection(connector, func, proc);
                PanelDesigner.CreateConnection(connector, pow.PowerDevice, proc);
                progress?.ReportCreatedConnection(pow.PowerDevice, func);
                Model.DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                // Rethrows the original exception after undoing the partial work.
                Model.DB.Db.RollbackTrans();
                throw;
            }
        }

        #region OptimusDevice

        /// <summary>
        /// Tracks channel use of an Optimus master or extension in ChannelsUsed, where index 0 is
        /// channel 1, and activates functions on free channels through the master's device and
        /// activation processor.
        /// </summary>
        private abstract class OptimusDevice
        {
            public abstract OptimusMaster Master { get; }
            protected abstract string GetChannelId(int channelIndex, string channelFunction);
            protected abstract string GetChannelFunctionParamId(int channelIndex);

            public bool[] ChannelsUsed
            { get; protected set; }

            /// <summary>
            /// Master and ChannelsUsed must be set first. Connected channels are read from the
            /// master device's functions, and the prefix selects the master's own channels or one
            /// extension's. Example: prefix optimus.master with id optimus.master.blind3 marks
            /// indices 2 and 3.
            /// </summary>
            protected void InitializeChannelUsage(string channelPrefix)
            {
                var functions = Master.Device.Cache().GetConfigurableFunctions().Where(a => a.Channel.ShowInPanel && a.IsConnected);
                foreach (var f in functions)
                {
                    var channelId = f.Channel.Id;
                    if (channelId.StartsWith(channelPrefix + ".switch"))
                    {
                        // The number after the prefix is one-based, hence the minus one.
                        var switchIndex = int.Parse(channelId.Substring((channelPrefix + ".switch").Length));
                        ChannelsUsed[switchIndex - 1] = true;
                    }
                    else if (channelId.StartsWith(channelPrefix + ".shutter"))
                    {
                        var switchIndex = int.Parse(channelId.Substring((channelPrefix + ".shutter").Length));
                        ChannelsUsed[switchIndex - 1] = true;
                        // Two-channel functions take their own channel and the next one.
                        ChannelsUsed[switchIndex] = true;
                    }
                    else if (channelId.StartsWith(channelPrefix + ".blind"))
                    {
                        var switchIndex = int.Parse(channelId.Substring((channelPrefix + ".blind").Length));
                        ChannelsUsed[switchIndex - 1] = true;
                        ChannelsUsed[switchIndex] = true;
                    }
                    else if (channelId.StartsWith(channelPrefix + ".dim"))
                    {
                        var dimIndex = int.Parse(channelId.Substring((channelPrefix + ".dim").Length));
                        ChannelsUsed[dimIndex - 1] = true;
                    }
                }
            }

            /// <summary>
            /// Scans from the start for the first free slot: single channels for switch and dim,
            /// and pairs starting at even indices for blind and shutter. The slot is marked used
            /// before activation, and null comes back when none is free. Example: used
            /// [T,F,F,F,...] with blind: pair 0-1 is taken because index 0 is used, so indices 2
            /// and 3 are marked and channel 3 is set.
            /// </summary>
            public BusFunction ActivateFreeFunction(string channelFunction)
            {
                var offset = channelFunction == "blind" || channelFunction == "shutter" ? 2 : 1;
                for (int i = 0; i < ChannelsUsed.Length; i += offset)
                {
                    var used = false;
                    for (int j = 0; j < offset; j++)
                    {
                        used |= ChannelsUsed[i + j];
                    }
                    if (!used)
                    {
                        for (int j = 0; j < offset; j++)
                        {
                            ChannelsUsed[i + j] = true;
                        }
                        return SetChannelFunction(i, channelFunction);
                    }
                }
                return null;
            }

            private BusFunction SetChannelFunction(int channelIndex, string channelFunction)
            {
                // Position 0 stands for the master itself, and extensions pass their Position; the
                // channel number passed is one-based.
                var function = OptimusDesigner.SetChannelFunction(Master.Device, this is OptimusMaster ? 0 : ((OptimusExtension)this).Position,
                                                                  channelIndex + 1, channelFunction, Master.ActivationProcessor);
                function.IsActive = true;
                return function;
            }
        }

        /// <summary>
        /// Wraps a master device. It owns one lazily created ActivationProcessor shared with its
        /// extensions and a fixed array of extension slots, where null marks a free slot.
        /// </summary>
        private class OptimusMaster : OptimusDevice
        {
            public OptimusMasterType Type
            { get; }

            public BusDevice Device
            { get; }

            public OptimusExtension[] Extensions
            { get; }

            public override OptimusMaster Master => this;

            private ActivationProcessor activationProcessor;
            /// <summary>
            /// Created on first use and then reused, so functions on the master and its extensions
            /// all go through one processor.
            /// </summary>
            public ActivationProcessor ActivationProcessor => activationProcessor ?? (activationProcessor = new ActivationProcessor(Device));

            public OptimusMaster(BusDevice master, OptimusMasterType type)
            {
                Device = master;
                Type = type;

                // Switch masters track 8 channels and dim masters 2, and both get two extension
                // slots; any other type leaves both arrays null.
                switch (Type)
                {
                    case OptimusMasterType.Switch:
                        ChannelsUsed = new bool[8];
                        Extensions = new OptimusExtension[2];
                        break;
                    case OptimusMasterType.Dim:
                        ChannelsUsed = new bool[2];
                        Extensions = new OptimusExtension[2];
                        break;
                }

                // Must follow the allocation above, since it writes into ChannelsUsed.
                InitializeChannelUsage("optimus.master");

                var i = 0;
                // Existing extensions fill slots from index 0 in the order returned.
                foreach (var ext in OptimusDesigner.GetExtensions(Device))
                {
                    Extensions[i] = new OptimusExtension(this, ext, OptimusDesigner.GetExtensionType(ext));
                    i++;
                }
            }

            protected override string GetChannelId(int channelIndex, string channelFunction)
            {
                return OptimusDesigner.GetMasterChannelId(channelIndex + 1, channelFunction);
            }

            protected override string GetChannelFunctionParamId(int channelIndex)
            {
                return OptimusDesigner.GetMasterChannelFunctionParamId(channelIndex + 1);
            }

            /// <summary>
            /// The first non-deprecated catalog product of this type, or null.
            /// </summary>
            public static CatalogProduct FindProduct(OptimusMasterType type)
            {
                return LibraryManager.CatalogWithoutDeprecated.FirstOrDefault(a => OptimusDesigner.GetMasterType(a) == type);
            }

            /// <summary>
            /// Rejects devices whose master type is None with ArgumentException.
            /// </summary>
            public static OptimusMaster Create(BusDevice device)
            {
                var type = OptimusDesigner.GetMasterType(device);
                if (type == OptimusMasterType.None)
                {
                    throw new ArgumentException($"Unsupported master type {OptimusDesigner.GetMasterType(device)}");
                }
                return new OptimusMaster(device, type);
            }

            /// <summary>
            /// Switch masters accept only switch extensions, and masters of any other type accept
            /// any extension type.
            /// </summary>
            public bool IsSupportingExtentionType(OptimusExtensionType extType)
            {
                switch (Type)
                {
                    case OptimusMasterType.Switch:
                        return extType == OptimusExtensionType.Switch;
                    default:
                        return true;
                }
            }
        }

        /// <summary>
        /// An extension's channels are read and set through its master's device; its Position
        /// builds the channel prefix and is passed as the slot when functions are set.
        /// </summary>
        private class OptimusExtension : OptimusDevice
        {
            public override OptimusMaster Master
            { get; }
            public OptimusExtensionType Type
            { get; }
            public int Position
            { get; }

            public OptimusExtension(OptimusMaster master, BusDevice extension, OptimusExtensionType type)
            {
                Master = master;
                Type = type;

                // Switch extensions track 8 channels and dim extensions 2.
                switch (Type)
                {
                    case OptimusExtensionType.Switch:
                        ChannelsUsed = new bool[8];
                        break;
                    case OptimusExtensionType.Dim:
                        ChannelsUsed = new bool[2];
                        break;
                }

                // The direct cast throws InvalidCastException if the physical device is not an
                // ExtensionDevice. Position must be set before the next call, which uses it in the
                // prefix.
                Position = ((ExtensionDevice)extension.PhysicalDevice).Position;
                InitializeChannelUsage($"optimus.ext{Position}");
            }

            protected override string GetChannelId(int channelIndex, string channelFunction)
            {
                return OptimusDesigner.GetExtensionChannelId(Position, channelIndex + 1, channelFunction);
            }

            protected override string GetChannelFunctionParamId(int channelIndex)
            {
                return OptimusDesigner.GetExtensionChannelFunctionParamId(Position, channelIndex + 1);
            }

            public static CatalogProduct FindProduct(OptimusExtensionType type)
            {
                return LibraryManager.CatalogWithoutDeprecated.FirstOrDefault(a => OptimusDesigner.GetExtensionType(a) == type);
            }
        }

        #endregion

        #region Power devices

        /// <summary>
        /// Wraps either a real power device or, with PowerDevice null, a spare placeholder that
        /// only reserves a function.
        /// </summary>
        private class ConnectablePowerDevice
        {
            public PowerDevice PowerDevice
            { get; }
            public string PowerDeviceType
            { get; }
            public string GroupingPowerDeviceType
            { get; }
            public string Semantic
            { get; }

            public bool IsSpare => PowerDevice == null;

            public ConnectablePowerDevice(PowerDevice pow) : this(PowerDesigner.GetPowerDeviceType(pow), pow.Preset?.Semantic)
            {
                PowerDevice = pow;
            }

            public ConnectablePowerDevice(string type, string semantic)
            {
                PowerDeviceType = type;
                // Folds shutter into blind and drops simple, so for instance a type written
                // shutter230V or blindsimple230V groups as blind230V. A null type stays null
                // because ?. short-circuits the whole chain.
                GroupingPowerDeviceType = PowerDeviceType?.Replace("shutter", "blind").Replace("simple", "");
                Semantic = semantic;
            }
        }

        #endregion

        #region Bus functions

        /// <summary>
        /// Caches the function's connectable power device types; a null list marks a function that
        /// takes no power device.
        /// </summary>
        private class ConnectableBusFunction
        {
            public BusFunction BusFunction
            { get; }
            public IEnumerable<string> ConnectablePowerDeviceTypes
            { get; }

            public ConnectableBusFunction(BusFunction func)
            {
                BusFunction = func;
                ConnectablePowerDeviceTypes = PowerDesigner.GetConnectablePowerDeviceTypes(func);
            }

            public override bool Equals(object obj)
            {
                // Equality by function id lets List.Remove find an entry through a different
                // wrapper of the same function.
                return obj is ConnectableBusFunction f && f.BusFunction.Id == BusFunction.Id;
            }

            public override int GetHashCode()
            {
                return BusFunction.Id.GetHashCode();
            }
        }

        #endregion

        #region PowerDeviceComparer

        /// <summary>
        /// Orders real devices by their domain's place in the installation tree, then by name, with
        /// spares last.
        /// </summary>
        private class PowerDeviceComparer : IComparer<ConnectablePowerDevice>
        {
            private readonly IDictionary<int, int> m_domains;

            public PowerDeviceComparer(Installation inst)
            {
                m_domains = new Dictionary<int, int>();
                var order = 0;
                // Numbers domains from 1 in depth-first pre-order, starting from the buildings.
                OrderDomains(ref order, inst.GetBuildings(), false);
            }

            private void OrderDomains(ref int order, IEnumerable<Domain> domains, bool byName)
            {
                // Buildings and the direct children of buildings are sorted by Order, and children
                // of any other domain by Name. Example: building B with floors F1 and F2, F1
                // holding rooms Kitchen and Bath: B=1, F1=2, Bath=3, Kitchen=4, F2=5.
                var orderedDomains = byName ? domains.OrderBy(d => d.Name) : (IOrderedEnumerable<Domain>)domains.OrderBy(d => d.Order);
                foreach (var dom in orderedDomains)
                {
                    order++;
                    // Dictionary.Add throws if a domain id appears twice.
                    m_domains.Add(dom.Id, order);
                    OrderDomains(ref order, dom.GetChildren(), dom.DomainType != DomainType.Building);
                }
            }

            public int Compare(ConnectablePowerDevice x, ConnectablePowerDevice y)
            {
                // Spares sort after all real devices and tie with each other.
                if (x.IsSpare != y.IsSpare)
                {
                    return x.IsSpare ? 1 : -1;
                }
                else if (x.IsSpare)
                {
                    return 0;
                }

                // Each real device's DomainId must be in the map, or the indexer throws
                // KeyNotFoundException.
                var val = m_domains[x.PowerDevice.DomainId] - m_domains[y.PowerDevice.DomainId];
                if (val == 0)
                {
                    // Within one domain, string.CompareTo on the names decides, which is
                    // culture-sensitive.
                    return (x.PowerDevice.Name.CompareTo(y.PowerDevice.Name));
                }

                return val;
            }
        }

        #endregion
    }
}
