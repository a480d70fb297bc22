/*
 * Collects the group addresses and widgets a controller device is configured with, and records the
 * outcome of that configuration on the controller and on the installation's Modbus and virtual bus
 * devices. GetGroupAddresses merges addresses shared across bus types with the addresses chosen
 * for active widgets, and pairs each one with a data type and a unit. The installation's addresses
 * and the active widgets with their addresses are built on first use and then kept for the life of
 * the instance, so GetGroupAddresses and GetWidgets see the same widget selection. ApplySuccess
 * and ApplyFailure each run in one database transaction that is rolled back and rethrown on any
 * error.
 */
using NLog;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration.Controller
{
    public class ControllerConfigurator
    {
        private static Logger LOG = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Two GroupAddress objects count as equal when their numeric Address matches, whatever
        /// device or function they belong to, so the union and the data-type cache work per address
        /// number.
        /// </summary>
        private class GroupAddressComparer : IEqualityComparer<GroupAddress>
        {
            public bool Equals(GroupAddress x, GroupAddress y)
            {
                return x.Address == y.Address;
            }

            public int GetHashCode(GroupAddress obj)
            {
                return obj.Address;
            }
        }

        private BusDevice m_controller;
        private Installation m_inst;
        private IEnumerable<GroupAddress> m_installationAddresses;
        private IDictionary<string, BusFunction> m_deviceFunctionsCache;
        private IDictionary<GroupAddress, KnxDataType> m_groupAddressDataTypeCache;
        private IDictionary<SelectedWidgetGroup, IEnumerable<Tuple<WidgetDatapoint, GroupAddress>>> m_activeWidgets;

        /// <summary>
        /// Fetched from the installation once, on first read, and reused afterwards; the flags are
        /// passed as they stand.
        /// </summary>
        private IEnumerable<GroupAddress> InstallationAddresses => m_installationAddresses ?? (m_installationAddresses = m_inst.GetGroupAddresses(false, true, true, false));
        /// <summary>
        /// Built on the first read only, so widget changes made after that are not seen by this
        /// instance; keys must be distinct because Add throws on a repeat.
        /// </summary>
        private IDictionary<SelectedWidgetGroup, IEnumerable<Tuple<WidgetDatapoint, GroupAddress>>> ActiveWidgets
        {
            get
            {
                if (m_activeWidgets == null)
                {
                    m_activeWidgets = new Dictionary<SelectedWidgetGroup, IEnumerable<Tuple<WidgetDatapoint, GroupAddress>>>();

                    foreach (var widget in GetActiveWidgets())
                    {
                        var gas = GetWidgetGroupAddresses(widget);
                        m_activeWidgets.Add(widget, gas);
                    }
                }
                return m_activeWidgets;
            }
        }
        /// <summary>
        /// When set, GetGroupAddresses leaves widget addresses out and never builds the widget
        /// cache.
        /// </summary>
        internal bool SkipWidgetGroupAddresses { get; set; }

        public ControllerConfigurator(BusDevice controller)
        {
            m_controller = controller;
            m_inst = m_controller.Installation;
            m_deviceFunctionsCache = new Dictionary<string, BusFunction>();
            // With the comparer, objects sharing an address number share one cached data type.
            m_groupAddressDataTypeCache = new Dictionary<GroupAddress, KnxDataType>(new GroupAddressComparer());
        }

        public IEnumerable<ControllerGroupAddress> GetGroupAddresses()
        {
            // Drops function lookups kept by GetWidgetGroupAddresses before the widget cache may
            // be built below.
            m_deviceFunctionsCache.Clear();

            // Keeps one object per routable address number, the first of its group.
            var normal = GetRoutableGroupAddresses().Select(group => group.First());
            var widged = SkipWidgetGroupAddresses ? Enumerable.Empty<GroupAddress>() : ActiveWidgets.Values.SelectMany(gas => gas).Select(tuple => tuple.Item2);

            // The union compares address numbers only, so a widget object whose number is already
            // routable is dropped and its data type and unit come from the routable object; ToList
            // runs the query once here.
            var result = from ga in normal.Union(widged, new GroupAddressComparer())
                         let dataType = GetGroupAddressDataType(ga)
                         let unit = GetGroupAddressUnit(ga)
                         select new ControllerGroupAddress(ga, dataType, unit);
            return result.ToList();
        }

        private IEnumerable<IGrouping<int, GroupAddress>> GetRoutableGroupAddresses()
        {
            // A number qualifies when any of its objects sits on a virtual device, or its objects
            // span more than one bus type; a number used only on Modbus devices does not qualify.
            return InstallationAddresses.GroupBy(ga => ga.Address).Where(group => group.Any(ga => ga.Device.BusType == BusType.Virtual) || group.Select(ga => ga.Device.BusType).Distinct().Count() > 1);
        }
        /// <summary>
        /// Gathers widget groups from three sources: bus-device functions that are linked or hidden
        /// from the panel, unlinked power devices through their widget function, and the bus
        /// devices themselves; device-level widgets come first in the result.
        /// </summary>
        private IEnumerable<SelectedWidgetGroup> GetActiveWidgets()
        {
            var inputOutputWidgetDevices = m_inst.GetDevices(DeviceType.Bus).Cast<BusDevice>();
            var torev = new List<SelectedWidgetGroup>();
            foreach (var func in inputOutputWidgetDevices.SelectMany(d => d.GetConfigurableFunctions().Where(f => f.IsLinked || !f.Channel.ShowInPanel)))
            {
                var active = GetActiveWidget(func);
                // When the function has a connected function, the first is taken as a PowerDevice
                // and each of the function's widgets is pointed at it before being added.
                var pow = (PowerDevice)func.GetConnectedFunctions().FirstOrDefault();
                if (pow != null)
                {
                    foreach (var item in active)
                    {
                        item.Item = pow;
                        torev.Add(item);
                    }
                }
                else
                    torev.AddRange(active);
            }

            // Power devices without a widget function add nothing.
            foreach (var pow in m_inst.GetDevices(DeviceType.Power).Cast<PowerDevice>().Where(pow => !pow.IsLinked))
            {
                var func = pow.GetWidgetFunction();

                if (func == null)
                    continue;

                var active = GetActiveWidget(func);
                foreach (var item in active)
                {
                    item.Item = pow;
                    torev.Add(item);
                }
            }

            // Every bus device is cast to IWithWidgetGroups; this sequence is lazy and runs when
            // the result is enumerated.
            var activeOthers = inputOutputWidgetDevices.Cast<IWithWidgetGroups>().SelectMany(w => GetActiveWidget(w));
            return activeOthers.Concat(torev);
        }
        private static IEnumerable<SelectedWidgetGroup> GetActiveWidget(IWithWidgetGroups withWidgetGroup)
        {
            // Only standard supervision groups are read, and groups without a widget type id are
            // dropped.
            return withWidgetGroup.GetSelectedWidgetGroups(SupervisionType.Standard, true).Where(s => s.WidgetTypeId != null);
        }
        /// <summary>
        /// For each datapoint of the group's definition entry matching the selected widget type,
        /// finds the function by item kind, then an installation address on that function and
        /// datapoint. Datapoints with no function or no address are left out, so the list can be
        /// shorter than the datapoints or empty.
        /// </summary>
        private IEnumerable<Tuple<WidgetDatapoint, GroupAddress>> GetWidgetGroupAddresses(SelectedWidgetGroup swg)
        {
            var withWidgetGroupAddresses = new List<Tuple<WidgetDatapoint, GroupAddress>>();
            var widgetGroupType = swg.WidgetGroup.Def.Types.FirstOrDefault(t => t.Type == swg.WidgetType);
            if (widgetGroupType != null)
            {
                foreach (var wgtdp in widgetGroupType.Datapoints)
                {
                    BusFunction func = null;
                    if (swg.ItemType == WidgetGroupItemType.BusDevice)
                    {
                        // The key joins item id and channel id into one string; a null function is
                        // cached too, so a missing channel is looked up once.
                        if (!m_deviceFunctionsCache.TryGetValue(swg.ItemId + wgtdp.ChannelId, out func))
                        {
                            func = ((BusDevice)swg.Item).GetFunction(wgtdp.ChannelId);
                            m_deviceFunctionsCache.Add(swg.ItemId + wgtdp.ChannelId, func);
                        }
                    }
                    else if (swg.ItemType == WidgetGroupItemType.BusFunction)
                    {
                        func = (BusFunction)swg.Item;
                    }
                    else if (swg.ItemType == WidgetGroupItemType.PowerDevice)
                    {
                        func = ((PowerDevice)swg.Item).GetWidgetFunction();
                    }

                    // Any other item type, or a channel the device does not have, leaves func
                    // null, and the datapoint is skipped.
                    if (func == null)
                        continue;
                    var groupAddresses = InstallationAddresses.Where(g => g.FunctionId == func.Id && g.DatapointId == wgtdp.DpId)
                                                              .ToList();
                    // A supervision object wins; for example, with a plain object listed before a
                    // supervision object for the same datapoint, the supervision object is used.
                    var gaObject = groupAddresses.FirstOrDefault(g => g.IsSupervision) ?? groupAddresses.FirstOrDefault();
                    if (gaObject != null)
                        withWidgetGroupAddresses.Add(Tuple.Create(wgtdp.WidgetDatapoint, gaObject));
                }
            }

            return withWidgetGroupAddresses;
        }

        /// <summary>
        /// By default widgets with no resolved address are left out; passing false returns every
        /// active widget, some with empty Objects.
        /// </summary>
        public IEnumerable<ControllerWidget> GetWidgets(bool withGroupAddressesOnly = true)
        {
            var widgets = new List<ControllerWidget>();
            var showWidgets = withGroupAddressesOnly ? ActiveWidgets.Where(kvp => kvp.Value.Any()) : ActiveWidgets;
            foreach (var kvp in showWidgets)
            {
                var swg = kvp.Key;
                var gasList = kvp.Value;

                // Maps each datapoint's SupervisionId to its address number; ToDictionary throws
                // if two datapoints of one widget share a SupervisionId.
                var objects = gasList.ToDictionary(ga => ga.Item1.SupervisionId, ga => ga.Item2.Address);

                var widget = new ControllerWidget(swg, objects);
                widgets.Add(widget);
            }
            return widgets;
        }

        /// <summary>
        /// Marks the controller configured, then sets Modbus devices' comm state, and both bus and
        /// comm state on virtual devices; other bus types are left untouched. Bus state is set with
        /// force false and comm state with force true.
        /// </summary>
        public void ApplySuccess()
        {
            Db.BeginTrans();
            try
            {
                BusDeviceDesigner.SetBusState(m_controller, BusDeviceBusState.Configured, force: false);
                BusDeviceDesigner.SetCommState(m_controller, BusDeviceCommState.Configured, force: true);

                foreach (BusDevice busDevice in m_inst.GetDevices(DeviceType.Bus))
                {
                    switch (busDevice.BusType)
                    {
                        case BusType.Modbus:
                            BusDeviceDesigner.SetCommState(busDevice, BusDeviceCommState.Configured, force: true);
                            break;
                        case BusType.Virtual:
                            BusDeviceDesigner.SetBusState(busDevice, BusDeviceBusState.Configured, force: false);
                            BusDeviceDesigner.SetCommState(busDevice, BusDeviceCommState.Configured, force: true);
                            break;
                    }
                }
                // Committing only after every device is updated keeps the change all-or-nothing.
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }
        /// <summary>
        /// Same steps as ApplySuccess, setting every state to Unconfigured instead.
        /// </summary>
        public void ApplyFailure()
        {
            Db.BeginTrans();
            try
            {
                BusDeviceDesigner.SetBusState(m_controller, BusDeviceBusState.Unconfigured, force: false);
                BusDeviceDesigner.SetCommState(m_controller, BusDeviceCommState.Unconfigured, force: true);

                foreach (BusDevice busDevice in m_inst.GetDevices(DeviceType.Bus))
                {
                    switch (busDevice.BusType)
                    {
                        case BusType.Modbus:
                            BusDeviceDesigner.SetCommState(busDevice, BusDeviceCommState.Unconfigured, force: true);
                            break;
                        case BusType.Virtual:
                            BusDeviceDesigner.SetBusState(busDevice, BusDeviceBusState.Unconfigured, force: false);
                            BusDeviceDesigner.SetCommState(busDevice, BusDeviceCommState.Unconfigured, force: true);
                            break;
                    }
                }
                Db.CommitTrans();
            }
            catch (Exception)
            {
                Db.RollbackTrans();
                throw;
            }
        }

        #region DataType
        /// <summary>
        /// Derives the type from the DPT of the datapoint's main connection code. For "9.001" it
        /// tries "_9001", then "_9"; if neither is an enum member it uses _255 and logs an error.
        /// Results are cached only when a DPT exists, so a missing DPT is logged again on each
        /// call.
        /// </summary>
        private KnxDataType GetGroupAddressDataType(GroupAddress ga)
        {
            KnxDataType dataType;
            if (!m_groupAddressDataTypeCache.TryGetValue(ga, out dataType))
            {
                var datapoint = ga.Function.Channel.Type.Datapoints.FirstOrDefault(d => d.Id == ga.DatapointId);
                var dpt = datapoint?.MainCC?.DPT;
                if (dpt != null)
                {
                    var splitss = dpt.Split('.');
                    // A DPT without a dot leaves only one part, so only the main number is
                    // tried.
                    var dts = "_" + splitss[0] + (splitss.Length > 1 ? splitss[1] : "");
                    if (!Enum.TryParse(dts, out dataType))
                    {
                        dts = "_" + splitss[0];
                        if (!Enum.TryParse(dts, out dataType))
                        {
                            // _255 is the fallback whenever no member matches.
                            dataType = KnxDataType._255;
                            LOG.Error($"No controller datatype found for the connection code {datapoint.MainCC.Abbrev} with DTP {dpt}");
                        }
                    }
                    m_groupAddressDataTypeCache[ga] = dataType;
                }
                else
                {
                    dataType = KnxDataType._255;
                    LOG.Error($"No controller datatype found for the unknown datapoint {ga.Function.Channel.Type.Id}/{ga.DatapointId} in function #{ga.FunctionId} {ga.Device.Name}/{ga.Function.Name}");
                }
            }
            return dataType;
        }
        #endregion DataType

        #region Unit
        /// <summary>
        /// Returns the function's value for a parameter named as the datapoint id plus "-unit",
        /// when the channel type declares one; otherwise null, for example when the channel has no
        /// such parameter.
        /// </summary>
        public static string GetGroupAddressUnit(GroupAddress ga)
        {
            var unitParamId = ga.DatapointId + "-unit";
            if (ga.Function.Channel.Type.Parameters.Any(p => p.Id == unitParamId))
                return BusFunctionDesigner.GetParameterValue(ga.Function, unitParamId);
            return null;
        }

        #endregion Unit
    }
}
