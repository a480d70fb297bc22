/*
 * Builds the configuration that a controller bus device needs from its installation. It produces
 * the Modbus devices with their register mappings, the group addresses the controller handles with
 * their KNX data type and unit, and the list of active widgets. ApplySuccess and ApplyFailure then
 * record the outcome as bus and communication states inside one database transaction. Installation
 * addresses and active widgets are loaded on first use and kept for the object's lifetime.
 * GetGroupAddresses and GetWidgets both read that same widget set, so changes to the installation
 * after the first read are not seen by this instance.
 */
using NLog;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.Modbus;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using Welsaria.Peldenor.Core.Model;
using static Welsaria.Peldenor.Core.Model.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Configuration.Controller
{
    public class ControllerConfigurator
    {
        /// <summary>
        /// Written to only by the data type lookup, when a datapoint's DPT has no matching
        /// controller data type.
        /// </summary>
        private static NLog.Logger LOG = NLog.LogManager.GetCurrentClassLogger();
        private BusDevice m_controller;
        private Installation m_inst;
        /// <summary>
        /// Filled on the first read of InstallationAddresses and never reset.
        /// </summary>
        private IEnumerable<GroupAddress> m_installationAddresses;
        /// <summary>
        /// Keyed by the bus device's item id followed by the channel id. It is emptied at the start
        /// of GetGroupAddresses.
        /// </summary>
        private IDictionary<string, BusFunction> m_deviceFunctionsCache;
        /// <summary>
        /// Built with GroupAddressComparer, so two GroupAddress objects with the same numeric
        /// Address share one cached entry.
        /// </summary>
        private IDictionary<GroupAddress, KnxDataType> m_groupAddressDataTypeCache;
        /// <summary>
        /// Maps each active widget group to its chosen datapoint and address pairs. A pair list may
        /// be empty when no address was found.
        /// </summary>
        private IDictionary<SelectedWidgetGroup, IEnumerable<Tuple<WidgetDatapoint, GroupAddress>>> m_activeWidgets;
        /// <summary>
        /// When set, GetGroupAddresses returns only routable addresses and does not read
        /// ActiveWidgets.
        /// </summary>
        internal bool SkipWidgetGroupAddresses { get; set; }

        /// <summary>
        /// Returns one entry for each Modbus bus device whose product is not a smartlink. A mapping
        /// is made only for a datapoint that has both a group address on the function and a
        /// register entry on the channel. The register BusId is read with int.Parse, so a
        /// non-numeric id throws FormatException.
        /// </summary>
        public IEnumerable<ControllerModbusDevice> GetModbusDevices()
        {
            var devices = new List<ControllerModbusDevice>();

            foreach (var busDevice in m_inst.GetBusDevices(BusType.Modbus))
            {
                var modDevice = (ModbusProduct)busDevice.Product.Extension;
                if (modDevice.IsSmartlink) continue;

                // A device with no address set gets slave 0 through GetValueOrDefault.
                var controllerDevice = new ControllerModbusDevice
                {
                    DeviceId = busDevice.Id,
                    Profile = modDevice.BusId,
                    Slave = ((ModbusDevice)busDevice.PhysicalDevice).Address.GetValueOrDefault(),
                    Name = busDevice.Name
                };

                var mappings = new List<ControllerModbusMapping>();
                // The list is attached before it is filled, so a device with no mappings is still
                // added with an empty list.
                controllerDevice.Mappings = mappings;

                foreach (var func in busDevice.GetFunctions().OfType<BusFunction>())
                {
                    var channel = (ModbusChannel)func.Channel.Extension;
                    var parameters = func.GetParameters(true);
                    var groupAddresses = func.GetGroupAddresses(false);

                    foreach (var dp in func.GetDatapoints(null))
                    {
                        // If several group addresses carry the same datapoint, only the first one
                        // is mapped.
                        var ga = groupAddresses.FirstOrDefault(a => (a.DatapointId == dp.Id));
                        if (ga != null)
                        {
                            var regDp = channel.Datapoints.FirstOrDefault(a => (a.Datapoint.Id == dp.Id));
                            if (regDp != null)
                            {
                                var mapping = new ControllerModbusMapping
                                {
                                    BusAddress = ga.Address,
                                    RegisterAddress = int.Parse(regDp.BusId),
                                };

                                // The routed parameter id is the datapoint id plus
                                // ROUTED_PARAMETER_SUFFIX. When that parameter exists, its value
                                // is parsed as an int into ValueDelta; otherwise ValueDelta keeps
                                // its default.
                                var param = parameters.FirstOrDefault(a => (a.DefinitionId == dp.Id + BusParameter.ROUTED_PARAMETER_SUFFIX));
                                if (param != null)
                                    mapping.ValueDelta = int.Parse(param.Value);

                                mappings.Add(mapping);
                            }
                        }
                    }
                }

                devices.Add(controllerDevice);
            }

            return devices;
        }

        private IEnumerable<GroupAddress> InstallationAddresses
        {
            get
            {
                if (this.m_installationAddresses == null)
                    this.m_installationAddresses = m_inst.GetGroupAddresses(false, true, true, false);
                return this.m_installationAddresses;
            }
        }

        /// <summary>
        /// Built once, on first read. Dictionary.Add throws ArgumentException if GetActiveWidgets
        /// yields an equal SelectedWidgetGroup twice.
        /// </summary>
        private IDictionary<SelectedWidgetGroup, IEnumerable<Tuple<WidgetDatapoint, GroupAddress>>> ActiveWidgets
        {
            get
            {
                if (this.m_activeWidgets == null)
                {
                    this.m_activeWidgets = new Dictionary<SelectedWidgetGroup, IEnumerable<Tuple<WidgetDatapoint, GroupAddress>>>();
                    foreach (var swg in GetActiveWidgets())
                    {
                        // Resolving the addresses uses m_deviceFunctionsCache and
                        // InstallationAddresses, so these must be available before this loop runs.
                        var groupAddresses = GetWidgetGroupAddresses(swg);
                        this.m_activeWidgets.Add(swg, groupAddresses);
                    }
                }
                return this.m_activeWidgets;
            }
        }

        /// <summary>
        /// The installation is read from the controller here, once. Every later query works on that
        /// installation.
        /// </summary>
        public ControllerConfigurator(BusDevice controller)
        {
            this.m_controller = controller;
            this.m_inst = m_controller.Installation;
            this.m_deviceFunctionsCache = new Dictionary<string, BusFunction>();
            this.m_groupAddressDataTypeCache = new Dictionary<GroupAddress, KnxDataType>(new GroupAddressComparer());
        }

        /// <summary>
        /// Routable addresses come first in the Union. Because the comparer matches by numeric
        /// address, a widget address equal to a routable one is dropped and the routable object is
        /// kept. For example, routable {100} with widget {100, 200} gives 100 and 200. ToList runs
        /// the data type and unit lookups right away.
        /// </summary>
        public IEnumerable<ControllerGroupAddress> GetGroupAddresses()
        {
            // The clear only affects a build of ActiveWidgets that happens during this call. Once
            // ActiveWidgets is cached, this cache is not read again.
            this.m_deviceFunctionsCache.Clear();

            IEnumerable<GroupAddress> iaAddresses = GetRoutableGroupAddresses().Select(group => group.First());
            IEnumerable<GroupAddress> guiAddresses = (SkipWidgetGroupAddresses) ? Enumerable.Empty<GroupAddress>() : ActiveWidgets.Values.SelectMany(gas => gas).Select(tuple => tuple.Item2);

            return iaAddresses.Union(guiAddresses, new GroupAddressComparer()).Select(ga => new ControllerGroupAddress(ga, GetGroupAddressDataType(ga), GetGroupAddressUnit(ga))).ToList();
        }

        /// <summary>
        /// Addresses are grouped by number. A group is kept when any of its members is on a virtual
        /// bus device, or when its members span more than one bus type. For example, address 10
        /// used by Modbus and virtual devices is kept, while an address used only by two Modbus
        /// devices is dropped.
        /// </summary>
        private IEnumerable<IGrouping<int, GroupAddress>> GetRoutableGroupAddresses()
        {
            return InstallationAddresses
                .GroupBy(ga => ga.Address)
                .Where(group => group.Any(ga => (ga.Device.BusType == BusType.Virtual)) || group.Select(ga => ga.Device.BusType).Distinct().Count() > 1);
        }

        /// <summary>
        /// Widget groups come from three sources: each bus device itself, its configurable
        /// functions that are linked or not shown in the panel, and power devices that are not
        /// linked and have a widget function. The device-level groups are placed before the others
        /// in the result.
        /// </summary>
        private IEnumerable<SelectedWidgetGroup> GetActiveWidgets()
        {
            //Get all active widgets
            var allDevices = m_inst.GetDevices(DeviceType.Bus).Cast<BusDevice>();

            var activeWidgets = new List<SelectedWidgetGroup>();
            foreach (var func in allDevices.SelectMany(d => d.GetConfigurableFunctions().Where(f => f.IsLinked || !f.Channel.ShowInPanel)))
            {
                var activeDeviceWidgets = GetActiveWidget(func);
                // When the function has a connected function, the first one is taken as the power
                // device and the function's widget groups are attached to it instead of to the
                // function.
                var pwd = (PowerDevice)func.GetConnectedFunctions().FirstOrDefault();
                if (pwd != null)
                {
                    foreach (var awg in activeDeviceWidgets)
                    {
                        awg.Item = pwd;
                        activeWidgets.Add(awg);
                    }
                }
                else
                {
                    activeWidgets.AddRange(activeDeviceWidgets);
                }
            }

            // These widget groups come from the power device's widget function, but are attached
            // to the power device itself.
            foreach (var pwd in m_inst.GetDevices(DeviceType.Power).Cast<PowerDevice>().Where(pow => (pow.IsLinked == false)))
            {
                var wgFunc = pwd.GetWidgetFunction();
                if (wgFunc != null)
                {
                    var activeWidgetGroups = GetActiveWidget(wgFunc);
                    foreach (var awg in activeWidgetGroups)
                    {
                        awg.Item = pwd;
                        activeWidgets.Add(awg);
                    }
                }
            }

            //Return widgets for devices and auxiliary function
            return allDevices.SelectMany(w => GetActiveWidget(w)).Concat(activeWidgets);
        }

        /// <summary>
        /// Only standard supervision groups are queried, and any group without a widget type id is
        /// discarded.
        /// </summary>
        private static IEnumerable<SelectedWidgetGroup> GetActiveWidget(IWithWidgetGroups withWidgetGroup)
        {
            return withWidgetGroup.GetSelectedWidgetGroups(SupervisionType.Standard, true).Where(s => s.WidgetTypeId != null);
        }

        /// <summary>
        /// Finds the widget type definition matching the selected type; with no match the result is
        /// empty. For each of its datapoints, the function is resolved from the kind of item. A
        /// datapoint with no function or no installation address is skipped, so the result can be
        /// shorter than the type's datapoint list.
        /// </summary>
        private IEnumerable<Tuple<WidgetDatapoint, GroupAddress>> GetWidgetGroupAddresses(SelectedWidgetGroup swg)
        {
            var tuples = new List<Tuple<WidgetDatapoint, GroupAddress>>();
            var wgType = swg.WidgetGroup.Def.Types.FirstOrDefault(t => (t.Type == swg.WidgetType));

            if (wgType != null)
            {
                foreach (var wgtdp in wgType.Datapoints)
                {
                    BusFunction func = null;
                    if (swg.ItemType == WidgetGroupItemType.BusDevice)
                    {
                        // For example, item id 42 and channel "ch1" give the key "42ch1". A null
                        // lookup result is cached too, so a missing function is not searched for
                        // again.
                        if (!this.m_deviceFunctionsCache.TryGetValue(swg.ItemId.ToString()+wgtdp.ChannelId, out func))
                        {
                            func = ((BusDevice)swg.Item).GetFunction(wgtdp.ChannelId);
                            this.m_deviceFunctionsCache.Add(swg.ItemId.ToString() + wgtdp.ChannelId, func);
                        }
                    }
                    else if (swg.ItemType == WidgetGroupItemType.BusFunction)
                    {
                        func = (BusFunction)swg.Item;
                    }
                    else if (swg.ItemType == WidgetGroupItemType.PowerDevice) //PowerDevice as link
                    {
                        func = ((PowerDevice)swg.Item).GetWidgetFunction();
                    }
                    if (func == null)
                        continue;

                    // Materialized because the list is searched twice: first for a supervision
                    // address, then for any address on that function and datapoint.
                    var gasForWidget = InstallationAddresses.Where(g => (g.FunctionId == func.Id && g.DatapointId == wgtdp.DpId)).ToList();
                    var ga = gasForWidget.FirstOrDefault(g => (g.IsSupervision));
                    if (ga == null)
                        ga = gasForWidget.FirstOrDefault();
                    if (ga != null)
                        tuples.Add(Tuple.Create(wgtdp.WidgetDatapoint, ga));
                }
            }

            return tuples;
        }

        /// <summary>
        /// By default, widget groups without any resolved address are left out. ToDictionary throws
        /// ArgumentException if two datapoints of a group share a SupervisionId.
        /// </summary>
        public IEnumerable<ControllerWidget> GetWidgets(bool withGroupAddressesOnly = true)
        {
            var widgets = new List<ControllerWidget>();
            var swgs = withGroupAddressesOnly ? ActiveWidgets.Where(kvp => kvp.Value.Any()) : ActiveWidgets;
            foreach (var kvp in swgs)
            {
                SelectedWidgetGroup swg = kvp.Key;
                IEnumerable<Tuple<WidgetDatapoint, GroupAddress>> gas = kvp.Value;
                var dpAddresses = gas.ToDictionary(ga => ga.Item1.SupervisionId, ga => ga.Item2.Address);

                ControllerWidget controllerWidget = new ControllerWidget(swg, dpAddresses);
                widgets.Add(controllerWidget);
            }

            return widgets;
        }

        /// <summary>
        /// Marks the controller as configured in both states. Modbus devices get only the
        /// communication state, virtual devices get both, and other bus types are left as they are.
        /// Any exception rolls back every change and is rethrown.
        /// </summary>
        public void ApplySuccess()
        {
            Db.BeginTrans();
            try
            {
                //BusDevice
                BusDeviceDesigner.SetBusState(m_controller, BusDeviceBusState.Configured, false);
                BusDeviceDesigner.SetCommState(m_controller, BusDeviceCommState.Configured, true);

                foreach (BusDevice d in m_inst.GetDevices(DeviceType.Bus))
                {
                    switch (d.BusType)
                    {
                        case BusType.Modbus:
                            BusDeviceDesigner.SetCommState(d, BusDeviceCommState.Configured, true);
                            break;

                        case BusType.Virtual:
                            BusDeviceDesigner.SetBusState(d, BusDeviceBusState.Configured, false);
                            BusDeviceDesigner.SetCommState(d, BusDeviceCommState.Configured, true);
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

        /// <summary>
        /// Mirrors ApplySuccess with Unconfigured states, using the same bus type rules and the
        /// same rollback on exception.
        /// </summary>
        public void ApplyFailure()
        {
            Db.BeginTrans();
            try
            {
                //BusDevice
                BusDeviceDesigner.SetBusState(m_controller, BusDeviceBusState.Unconfigured, false);
                BusDeviceDesigner.SetCommState(m_controller, BusDeviceCommState.Unconfigured, true);

                foreach (BusDevice d in m_inst.GetDevices(DeviceType.Bus))
                {
                    switch (d.BusType)
                    {
                        case BusType.Modbus:
                            BusDeviceDesigner.SetCommState(d, BusDeviceCommState.Unconfigured, true);
                            break;

                        case BusType.Virtual:
                            BusDeviceDesigner.SetBusState(d, BusDeviceBusState.Unconfigured, false);
                            BusDeviceDesigner.SetCommState(d, BusDeviceCommState.Unconfigured, true);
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

        /// <summary>
        /// A result is cached only when a DPT string was found. An unknown datapoint returns _255
        /// and is logged again on every call.
        /// </summary>
        private KnxDataType GetGroupAddressDataType(GroupAddress ga)
        {
            KnxDataType datatype;
            if (!this.m_groupAddressDataTypeCache.TryGetValue(ga, out datatype))
            {
                var dp = ga.Function.Channel.Type.Datapoints.FirstOrDefault(d => (d.Id == ga.DatapointId));
                var strType = dp?.MainCC?.DPT;

                if (strType != null)
                {
                    if (strType.StartsWith("17."))
                    {
                        datatype = KnxDataType._5; //All thermostat modes are send as percent
                    }
                    else
                    {
                        var pcs = strType.Split('.');
                        // The enum name is tried with both DPT parts and then with the main part
                        // alone. For example, "9.001" tries "_9001" first and then "_9". A DPT
                        // without a dot has only its main part.
                        var strKnxType = "_" + pcs[0] + (pcs.Length > 1 ? pcs[1] : "");
                        if (!Enum.TryParse(strKnxType, out datatype))
                        {
                            strKnxType = "_" + pcs[0];
                            if (!Enum.TryParse(strKnxType, out datatype))
                            {
                                // This fallback is stored in the cache below, so the error for
                                // this address is logged only once.
                                datatype = KnxDataType._255;
                                LOG.Error("No controller datatype found for the connection code " + dp.MainCC.Abbrev + " with DTP " + strType);
                            }
                        }
                    }

                    this.m_groupAddressDataTypeCache[ga] = datatype;
                }
                else
                {
                    datatype = KnxDataType._255;
                    LOG.Error(string.Format("No controller datatype found for the unknown datapoint {0}/{1} in function #{2} {3}/{4}", ga.Function.Channel.Type.Id, ga.DatapointId, ga.FunctionId, ga.Device.Name, ga.Function.Name));
                }
            }

            return datatype;
        }

        /// <summary>
        /// The unit parameter id is the datapoint id plus "-unit". For example, datapoint "temp"
        /// looks for "temp-unit". Null is returned when the channel type defines no such parameter.
        /// </summary>
        public static string GetGroupAddressUnit(GroupAddress ga)
        {
            var unitParamId = ga.DatapointId + "-unit";
            if (ga.Function.Channel.Type.Parameters.Any(p => (p.Id == unitParamId)))
                return Design.BusFunctionDesigner.GetParameterValue(ga.Function, unitParamId);

            return null;
        }

        /// <summary>
        /// Equality and hash depend only on the numeric Address, so different GroupAddress objects
        /// with the same number count as one.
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
    }
}
